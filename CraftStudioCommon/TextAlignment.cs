/*
 * Three alignments stored in one byte, implicitly numbered 0, 1 and 2.
 */
namespace CraftStudioCommon
{
    public enum TextAlignment : byte
    {
        Left,
        Center,
        Right,
    }
}
