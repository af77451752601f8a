namespace CraftStudioMasterCommon.Network
{
    // Which live projects the master lists, sent as one byte.
    public enum ProjectFilter : byte
    {
        None,
        All,
        Featured,
        Game,
        Movie,
    }
}
