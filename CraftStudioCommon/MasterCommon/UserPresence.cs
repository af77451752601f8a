namespace CraftStudioMasterCommon
{
    // Sent as one byte; also an index into the two presence icons.
    public enum UserPresence : byte
    {
        Offline,
        Online,
    }
}
