/*
 * Byte-backed room kinds: HomeTab 0, Administrator 1, Asset 2.
 */
namespace CraftStudioCommon.Network
{
    public enum MessageRoomType : byte
    {
        HomeTab,
        Administrator,
        Asset,
    }
}
