/*
 * Lists the kinds of project entry, with fixed values because each kind is sent as a single byte.
 */
namespace CraftStudioCommon
{
    // Sent as one byte.
    public enum ProjectEntryType : byte
    {
        Model = 0,
        Map = 1,
        Scene = 2,
        TileSet = 3,
        Document = 4,
        Sprite = 5,
        ModelAnimation = 6,
        Script = 7,
        Sound = 8,
        Font = 9,
        Database = 10,
        Folder = 11,
    }
}
