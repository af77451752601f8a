namespace CraftStudioCommon.Network
{
    public static class Client
    {
        // Also "none" for a parent entry id or the startup scene id.
        public const ushort InvalidTicketId = 65535;
    }
}
