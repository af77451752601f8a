/*
 * Defines a roster item (id, name, kind and confirmation status) and its NetBuffer form. Serialize
 * and Deserialize mirror each other field for field.
 */
using Lidgren.Network;

namespace CraftStudioMasterCommon
{
    public enum RosterEntryType : byte
    {
        FriendList,
        MultiPersonChat,

        /// <summary>
        /// Friend is a second name for value 0, so a byte of 0 reads back as FriendList, which
        /// equals Friend.
        /// </summary>
        Friend = FriendList,
    }

    public enum RosterEntryStatus : byte
    {
        Pending,
        Confirmed,
    }

    // A friend or a group chat in a user's roster.
    public class RosterEntry
    {
        public long Id;
        public string Name;
        public RosterEntryType EntryType;
        public RosterEntryStatus Status;

        public RosterEntry(long _lId, string _strName, RosterEntryType _entryType, RosterEntryStatus _status)
        {
            Id = _lId;
            Name = _strName;
            EntryType = _entryType;
            Status = _status;
        }

        //----------------------------------------------------------------------
        // Layout: i64 id, string name, u8 type, u8 status.
        public void Serialize(NetBuffer _buffer)
        {
            _buffer.Write(Id);
            _buffer.Write(Name);
            _buffer.Write((byte)EntryType);
            _buffer.Write((byte)Status);
        }

        /// <summary>
        /// This record has no presence byte, unlike each record in Roster's BinaryWriter form. The
        /// two layouts must not be mixed.
        /// </summary>
        public static RosterEntry Deserialize(NetBuffer _buffer)
        {
            long lId = _buffer.ReadInt64();
            string strName = _buffer.ReadString();
            RosterEntryType entryType = (RosterEntryType)_buffer.ReadByte();
            RosterEntryStatus status = (RosterEntryStatus)_buffer.ReadByte();
            return new RosterEntry(lId, strName, entryType, status);
        }
    }
}
