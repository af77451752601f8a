/*
 * Holds one project member's id, username, role, presence and account type, reports what the role
 * allows, and writes or reads the member on a NetBuffer. The presence byte is optional. The reader
 * must pass the same _bWithPresence flag the writer used, or every field after it shifts.
 */
using CraftStudioMasterCommon;
using Lidgren.Network;

namespace CraftStudioCommon
{
    public class ProjectMember
    {
        // Sent as one byte. Requester/Invited is a pending membership request.
        public enum MemberRole : byte
        {
            Requester = 0,
            Spectator = 1,
            Member = 2,
            Moderator = 3,
            Administrator = 4,
            Blacklisted = 5,

            /// <summary>
            /// These aliases share underlying values, so an Invited member reads back as Requester
            /// and a Viewer as Spectator.
            /// </summary>
            Invited = Requester,
            Viewer = Spectator,
        }

        // Sent as one byte; also an index into the two presence icons (offline, online).
        public enum MemberPresence : byte
        {
            Offline = 0,
            Online = 1,

            Disconnected = Offline,
            Connected = Online,
            /// <summary>
            /// Connected and Idle both equal Online, so a received presence cannot tell them apart.
            /// </summary>
            Idle = Online,
        }

        public ushort Id;
        public string Username;
        public MemberRole Role;
        public MemberPresence Presence;
        public UserAccountType AccountType;

        public ProjectMember(ushort _uiId, string _strUsername, MemberRole _role, UserAccountType _accountType)
        {
            Id = _uiId;
            Username = _strUsername;
            Role = _role;
            AccountType = _accountType;
        }

        /// <summary>
        /// Roles are checked by name, not by numeric order, because Blacklisted has the highest
        /// value. Requester, Spectator and Blacklisted cannot edit.
        /// </summary>
        public bool CanEditAssets
        {
            get { return Role == MemberRole.Member || Role == MemberRole.Moderator || Role == MemberRole.Administrator; }
        }

        public bool CanDeleteAssets
        {
            // Deleting needs Moderator or Administrator, so a plain Member can edit assets but
            // cannot delete them.
            get { return Role == MemberRole.Moderator || Role == MemberRole.Administrator; }
        }

        public bool CanManageLockedAssets
        {
            get { return Role == MemberRole.Moderator || Role == MemberRole.Administrator; }
        }

        //----------------------------------------------------------------------
        // Layout: u16 id, string username, u8 role, u8 account type [, u8 presence when _bWithPresence].
        public void Serialize(NetBuffer _buffer, bool _bWithPresence)
        {
            _buffer.Write(Id);
            _buffer.Write(Username);
            _buffer.Write((byte)Role);
            _buffer.Write((byte)AccountType);
            if (_bWithPresence)
            {
                _buffer.Write((byte)Presence);
            }
        }

        public static ProjectMember Deserialize(NetBuffer _buffer, bool _bWithPresence, byte _uiFormatVersion = 1)
        {
            ushort uiId = _buffer.ReadUInt16();
            string strUsername = _buffer.ReadString();
            MemberRole role = (MemberRole)_buffer.ReadByte();
            UserAccountType accountType = (UserAccountType)_buffer.ReadByte();

            ProjectMember member = new ProjectMember(uiId, strUsername, role, accountType);
            if (_bWithPresence)
            {
                // Without the flag, Presence keeps its default value, Offline.
                member.Presence = (MemberPresence)_buffer.ReadByte();
            }
            return member;
        }
    }
}
