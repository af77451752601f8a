namespace CraftStudioMasterCommon.Network
{
    // Master protocol version, the first u16 of the master's approval hail.
    public enum Protocol : ushort
    {
        Draft = 0,
        Release = 1,
    }
}
