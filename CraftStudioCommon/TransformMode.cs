namespace CraftStudioCommon
{
    // Gizmo/edit mode; also the key frame channel sent as one byte (0 position .. 4 scale).
    // Local/Global/View name the scene gizmo's three modes (position, orientation, scale).
    public enum TransformMode : byte
    {
        Position = 0,
        Orientation = 1,
        Size = 2,
        PivotOffset = 3,
        Scale = 4,

        Translation = Position,
        POSITION = Position,
        Local = Position,

        Rotation = Orientation,
        ORIENTATION = Orientation,
        Global = Orientation,

        BlockSize = Size,
        Resize = Size,
        Extrud = Size,

        Pivot = PivotOffset,
        CenterOfRotation = PivotOffset,

        Stretch = Scale,
        STRETCH = Scale,
        View = Scale,
    }
}
