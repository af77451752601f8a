// Stand-in of the CraftStudio project server: one project held in memory (settings, members, game controls, whiteboard, entries, rooms, transfers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.Project;
using CraftStudioCommon.ProjectData;
using CraftStudioMasterCommon;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using NuclearOT;

namespace CraftStudioServer
{
    // A member in a room (asset, home tab or administrators); IsLive once it holds the asset's current data
    class Subscriber
    {
        public Peer Peer;
        public Vector3 CameraPosition;
        public Quaternion CameraOrientation = Quaternion.Identity;
        public int CaretStart;
        public int CaretEnd;
        public bool IsLive;
    }

    class Upload
    {
        public ushort TicketId;
        public int Length;
        public MemoryStream Data = new MemoryStream();
    }

    partial class ServerProject
    {
        const ushort NoId = ushort.MaxValue;
        const ushort WhiteboardId = ushort.MaxValue;

        public readonly Server Server;
        public readonly CraftStudioCommon.ProjectData.Project Meta;
        public readonly List<Peer> Peers = new List<Peer>();

        readonly Dictionary<ushort, Asset> maAssets = new Dictionary<ushort, Asset>();
        readonly Dictionary<ushort, Dictionary<ushort, byte[]>> maRevisions = new Dictionary<ushort, Dictionary<ushort, byte[]>>();
        readonly Dictionary<ushort, Dictionary<int, DocTransform>> maTransformHistories = new Dictionary<ushort, Dictionary<int, DocTransform>>();
        readonly List<GameControl> mlGameControls = new List<GameControl>();
        Document mWhiteboard = new Document(WhiteboardId);
        readonly Dictionary<int, List<Subscriber>> maRooms = new Dictionary<int, List<Subscriber>>();
        readonly Dictionary<Peer, Dictionary<ushort, MapStream>> maMapStreams = new Dictionary<Peer, Dictionary<ushort, MapStream>>();
        readonly Dictionary<Peer, Dictionary<ushort, Upload>> maUploads = new Dictionary<Peer, Dictionary<ushort, Upload>>();

        public ServerProject(Server _server, CraftStudioCommon.ProjectData.Project _meta)
        {
            Server = _server;
            Meta = _meta;
        }

        //----------------------------------------------------------------------
        // Sending
        NetOutgoingMessage CreateMessage(ServerMessageType _type) { return Server.CreateMessage(_type); }

        NetOutgoingMessage CreateAssetMessage(ServerMessageType _type, ushort _uiAssetId)
        {
            NetOutgoingMessage msg = Server.CreateMessage(_type);
            msg.Write(_uiAssetId);
            return msg;
        }

        void Send(Peer _peer, NetOutgoingMessage _msg) { Server.Send(_peer, _msg); }

        void SendToProject(NetOutgoingMessage _msg, Peer _except = null)
        {
            foreach (Peer peer in Peers) if (peer != _except) Send(peer, _msg);
        }

        static int GetRoomKey(MessageRoomType _roomType, ushort _uiChannelId) { return ((int)_roomType << 16) | _uiChannelId; }

        List<Subscriber> GetRoom(MessageRoomType _roomType, ushort _uiChannelId)
        {
            List<Subscriber> room;
            return maRooms.TryGetValue(GetRoomKey(_roomType, _uiChannelId), out room) ? room : new List<Subscriber>();
        }

        // Edits go only to the subscribers holding the asset's current data (the others get it in their download)
        void SendToAsset(ushort _uiAssetId, NetOutgoingMessage _msg)
        {
            foreach (Subscriber subscriber in GetRoom(MessageRoomType.Asset, _uiAssetId)) if (subscriber.IsLive) Send(subscriber.Peer, _msg);
        }

        // Bits of _from from _lStart to its end (fields after a bool need not be byte-aligned)
        static void CopyBits(NetBuffer _from, long _lStart, NetBuffer _to)
        {
            _from.Position = _lStart;
            while (_from.LengthBits - _from.Position >= 8) _to.Write(_from.ReadByte());
            while (_from.Position < _from.LengthBits) _to.Write(_from.ReadBoolean());
        }

        //----------------------------------------------------------------------
        // Members
        public ProjectMember AddMember(string _strUsername, ProjectMember.MemberRole _role, UserAccountType _accountType)
        {
            ushort uiId = 0;
            while (Meta.MembersById.ContainsKey(uiId)) uiId++;
            ProjectMember member = new ProjectMember(uiId, _strUsername, _role, _accountType);
            Meta.MembersById[uiId] = member;
            Meta.MembersByName[_strUsername] = member;
            MarkDirty();
            return member;
        }

        void AddMemberAndAnnounce(Peer _peer, ProjectMember.MemberRole _role)
        {
            ProjectMember member = AddMember(_peer.Username, _role, _peer.AccountType);
            NetOutgoingMessage msg = CreateMessage(ServerMessageType.AddProjectMember);
            member.Serialize(msg, false);
            SendToProject(msg);
        }

        void UpdatePresence(ProjectMember _member)
        {
            ProjectMember.MemberPresence presence = Peers.Any(x => x.Member == _member) ? ProjectMember.MemberPresence.Online : ProjectMember.MemberPresence.Offline;
            if (presence == _member.Presence) return;
            _member.Presence = presence;
            NetOutgoingMessage msg = CreateMessage(ServerMessageType.SetProjectMemberPresence);
            msg.Write(_member.Id);
            msg.Write((byte)presence);
            SendToProject(msg);
        }

        static bool IsModerator(ProjectMember _member) { return _member.Role == ProjectMember.MemberRole.Moderator || _member.Role == ProjectMember.MemberRole.Administrator; }

        void DisconnectMember(ProjectMember _member, string _strReason)
        {
            foreach (Peer peer in Peers.Where(x => x.Member == _member).ToList()) peer.Connection.Disconnect(_strReason);
        }

        //----------------------------------------------------------------------
        // Opening: metadata, whiteboard, members, membership, game controls, entries
        public void Open(Peer _peer)
        {
            ProjectMember member;
            if (!Meta.MembersByName.TryGetValue(_peer.Username, out member))
            {
                if (_peer.IsServerAdministrator) AddMemberAndAnnounce(_peer, ProjectMember.MemberRole.Administrator);
                else if (Meta.MembershipPolicy == ProjectMembershipPolicy.Open) AddMemberAndAnnounce(_peer, Meta.DefaultMemberRole);
                else if (Meta.MembershipPolicy == ProjectMembershipPolicy.MembershipRequest)
                {
                    _peer.Project = this;
                    _peer.IsWaitingForMembershipRequest = true;
                    Send(_peer, CreateMessage(ServerMessageType.ProjectMembershipRequestRequired));
                    return;
                }
                else
                {
                    _peer.Connection.Disconnect("This project is closed to new members");
                    return;
                }
                member = Meta.MembersByName[_peer.Username];
            }
            else if (member.Role == ProjectMember.MemberRole.Blacklisted)
            {
                _peer.Connection.Disconnect("You have been blacklisted from this project");
                return;
            }
            else if (member.Role == ProjectMember.MemberRole.Requester)
            {
                _peer.Connection.Disconnect("Your membership request has not been approved yet");
                return;
            }

            _peer.Project = this;
            _peer.Member = member;
            Peers.Add(_peer);
            bool bWasOffline = member.Presence == ProjectMember.MemberPresence.Offline;
            member.Presence = ProjectMember.MemberPresence.Online;
            if (member.AccountType != _peer.AccountType)
            {
                member.AccountType = _peer.AccountType;
                NetOutgoingMessage accountMsg = CreateMessage(ServerMessageType.SetProjectMemberAccountType);
                accountMsg.Write(member.Id);
                accountMsg.Write((byte)member.AccountType);
                SendToProject(accountMsg, _peer);
            }
            Server.Log(_peer.Username + " opened project " + Meta.Name);

            NetOutgoingMessage msg = CreateMessage(ServerMessageType.OpenProject);
            Meta.Serialize(msg);
            Send(_peer, msg);

            msg = CreateMessage(ServerMessageType.SetProjectWhiteboard);
            msg.Write(GetAssetData(mWhiteboard, false));
            Send(_peer, msg);

            msg = CreateMessage(ServerMessageType.ProjectMemberList);
            msg.Write((ushort)Meta.MembersById.Count);
            foreach (ProjectMember projectMember in Meta.MembersById.Values) projectMember.Serialize(msg, true);
            Send(_peer, msg);

            msg = CreateMessage(ServerMessageType.ProjectMembershipSuccess);
            msg.Write(member.Id);
            Send(_peer, msg);

            msg = CreateMessage(ServerMessageType.GameControlsList);
            msg.Write((ushort)mlGameControls.Count);
            foreach (GameControl control in mlGameControls) control.Serialize(msg);
            Send(_peer, msg);

            List<ProjectEntry> lEntries = GetOrderedEntries();
            msg = CreateMessage(ServerMessageType.ProjectEntryList);
            msg.Write((ushort)lEntries.Count);
            foreach (ProjectEntry entry in lEntries) entry.Serialize(msg);
            Send(_peer, msg);
            Send(_peer, CreateMessage(ServerMessageType.ProjectEntryListProcessed));

            // Who is on which asset (entry tree indicators)
            foreach (KeyValuePair<int, List<Subscriber>> room in maRooms)
            {
                if ((MessageRoomType)(room.Key >> 16) == MessageRoomType.Asset && room.Value.Count > 0) SendSubscriberList(_peer, room.Key, room.Value);
            }
            if (!bWasOffline) return;

            msg = CreateMessage(ServerMessageType.SetProjectMemberPresence);
            msg.Write(member.Id);
            msg.Write((byte)ProjectMember.MemberPresence.Online);
            SendToProject(msg, _peer);
        }

        public void OnPeerLeft(Peer _peer)
        {
            Peers.Remove(_peer);
            maMapStreams.Remove(_peer);
            maUploads.Remove(_peer);
            foreach (KeyValuePair<int, List<Subscriber>> room in maRooms.ToList())
            {
                if (room.Value.RemoveAll(x => x.Peer == _peer) > 0 && _peer.Member != null && !room.Value.Any(x => x.Peer.Member == _peer.Member)) AnnounceSubscriber(ServerMessageType.SubscriberRemoved, room.Key, _peer.Member.Id);
            }
            if (_peer.Member != null) UpdatePresence(_peer.Member);
        }

        void SendSubscriberList(Peer _peer, int _iRoomKey, List<Subscriber> _room)
        {
            NetOutgoingMessage msg = CreateMessage(ServerMessageType.SubscriberList);
            msg.Write((byte)(_iRoomKey >> 16));
            msg.Write((ushort)(_iRoomKey & 0xffff));
            // One entry per member (a member may be there from two connections)
            List<Subscriber> lSubscribers = _room.GroupBy(x => x.Peer.Member).Select(x => x.Last()).ToList();
            msg.Write((ushort)lSubscribers.Count);
            foreach (Subscriber subscriber in lSubscribers)
            {
                msg.Write(subscriber.Peer.Member.Id);
                msg.Write(subscriber.CameraPosition);
                msg.WriteRotation(subscriber.CameraOrientation, 8);
                msg.Write(subscriber.CaretStart);
                msg.Write(subscriber.CaretEnd);
            }
            Send(_peer, msg);
        }

        // Asset rooms are shown to every member (who's on which asset); the administrators' room only to its own
        void AnnounceSubscriber(ServerMessageType _type, int _iRoomKey, ushort _uiMemberId, Peer _except = null)
        {
            NetOutgoingMessage msg = CreateMessage(_type);
            msg.Write((byte)(_iRoomKey >> 16));
            msg.Write((ushort)(_iRoomKey & 0xffff));
            msg.Write(_uiMemberId);
            if ((MessageRoomType)(_iRoomKey >> 16) == MessageRoomType.Asset) SendToProject(msg, _except);
            else foreach (Subscriber subscriber in maRooms[_iRoomKey]) if (subscriber.Peer != _except) Send(subscriber.Peer, msg);
        }

        //----------------------------------------------------------------------
        public void HandleMessage(Peer _peer, ClientMessageType _type, NetIncomingMessage _msg)
        {
            if (_peer.Member == null)
            {
                if (_type == ClientMessageType.RequestProjectMembership && _peer.IsWaitingForMembershipRequest) RequestMembership(_peer, _msg);
                return;
            }

            ProjectMember member = _peer.Member;
            switch (_type)
            {
                // Settings (administrators), applied by every member on the echo
                case ClientMessageType.SetProjectType:
                case ClientMessageType.SetProjectName:
                case ClientMessageType.SetProjectStartupScene:
                case ClientMessageType.SetProjectScriptAPIVersion:
                case ClientMessageType.SetProjectMembershipPolicy:
                case ClientMessageType.SetProjectDefaultMemberRole:
                case ClientMessageType.SetProjectDescription:
                    SetSetting(_peer, _type, _msg);
                    MarkDirty();
                    break;

                case ClientMessageType.MutateProjectWhiteboard:
                    {
                        DocTransform transform = DocTransform.Deserialize(_msg);
                        if (!member.CanEditAssets) break;
                        RebaseAndApply(WhiteboardId, transform, ref mWhiteboard.LatestStateIndex, ref mWhiteboard.Content);
                        MarkDirty();
                        NetOutgoingMessage msg = CreateMessage(ServerMessageType.MutateProjectWhiteboard);
                        msg.Write(member.Id);
                        transform.Serialize(msg);
                        SendToProject(msg);
                    }
                    break;

                case ClientMessageType.SetProjectMemberRole:
                case ClientMessageType.WhitelistProjectMember:
                case ClientMessageType.BlacklistProjectMember:
                case ClientMessageType.RemoveProjectMember:
                    ManageMember(_peer, _type, _msg);
                    MarkDirty();
                    break;

                case ClientMessageType.AddGameControl:
                case ClientMessageType.RemoveGameControl:
                case ClientMessageType.SetGameControlOrder:
                case ClientMessageType.SetGameControlName:
                case ClientMessageType.SetGameControlType:
                case ClientMessageType.SetGameControlSource:
                case ClientMessageType.SetGameControlKey:
                case ClientMessageType.SetGameControlButtonIndex:
                case ClientMessageType.SetGameControlJoystickIndex:
                case ClientMessageType.SetGameControlJoystickAxisIndex:
                case ClientMessageType.SetGameControlJoystickAxisDeadZone:
                case ClientMessageType.SetGameControlAxisSensitivity:
                case ClientMessageType.SetGameControlAxisGravity:
                case ClientMessageType.SetGameControlAxisSnap:
                    if (member.CanEditAssets) EditGameControl(_type, _msg);
                    MarkDirty();
                    break;

                case ClientMessageType.Subscribe:
                case ClientMessageType.Unsubscribe:
                case ClientMessageType.SendChatMessage:
                case ClientMessageType.UpdateCamera:
                case ClientMessageType.UpdateDocumentSubscriberCaret:
                    HandleRoomMessage(_peer, _type, _msg);
                    break;

                case ClientMessageType.CreateProjectEntry:
                case ClientMessageType.DuplicateProjectEntry:
                case ClientMessageType.SetProjectEntryName:
                case ClientMessageType.SetProjectEntryParent:
                case ClientMessageType.SetProjectEntryLock:
                case ClientMessageType.TrashProjectEntry:
                case ClientMessageType.UntrashProjectEntry:
                case ClientMessageType.DeleteProjectEntry:
                case ClientMessageType.CreateProjectEntryRevision:
                case ClientMessageType.RestoreProjectEntryRevision:
                    HandleEntryMessage(_peer, _type, _msg);
                    MarkDirty();
                    break;

                case ClientMessageType.CreateProjectEntryDownloadTicket:
                case ClientMessageType.CloseProjectEntryDownloadTicket:
                case ClientMessageType.CreateProjectEntryUploadTicket:
                case ClientMessageType.CreateProjectEntryRevisionUploadTicket:
                case ClientMessageType.AssetUploadChunk:
                case ClientMessageType.CancelAssetStreaming:
                case ClientMessageType.RequestMapStreaming:
                case ClientMessageType.MoveMapStreamingChannel:
                case ClientMessageType.StopMapStreaming:
                    HandleTransferMessage(_peer, _type, _msg);
                    break;

                default:
                    HandleAssetEdit(_peer, _type, _msg);
                    break;
            }
        }

        void RequestMembership(Peer _peer, NetIncomingMessage _msg)
        {
            ushort uiTicket = _msg.ReadUInt16();
            _peer.IsWaitingForMembershipRequest = false;
            if (!Meta.MembersByName.ContainsKey(_peer.Username)) AddMemberAndAnnounce(_peer, ProjectMember.MemberRole.Requester);
            Server.Log(_peer.Username + " requested membership of " + Meta.Name);

            NetOutgoingMessage msg = CreateMessage(ServerMessageType.RequestProjectMembership);
            msg.Write(uiTicket);
            msg.Write(Guid.NewGuid().ToByteArray());
            Send(_peer, msg);
        }

        void SetSetting(Peer _peer, ClientMessageType _type, NetIncomingMessage _msg)
        {
            if (_peer.Member.Role != ProjectMember.MemberRole.Administrator) return;

            long lPayload = _msg.Position;
            ServerMessageType echoType;
            switch (_type)
            {
                case ClientMessageType.SetProjectType: Meta.Type = (ProjectType)_msg.ReadByte(); echoType = ServerMessageType.SetProjectType; break;
                case ClientMessageType.SetProjectName: Meta.Name = _msg.ReadString(); echoType = ServerMessageType.SetProjectName; break;
                case ClientMessageType.SetProjectStartupScene: Meta.StartupSceneId = _msg.ReadUInt16(); echoType = ServerMessageType.SetProjectStartupScene; break;
                case ClientMessageType.SetProjectScriptAPIVersion: Meta.ScriptAPIVersion = _msg.ReadUInt16(); echoType = ServerMessageType.SetProjectScriptAPIVersion; break;
                case ClientMessageType.SetProjectMembershipPolicy: Meta.MembershipPolicy = (ProjectMembershipPolicy)_msg.ReadByte(); echoType = ServerMessageType.SetProjectMembershipPolicy; break;
                case ClientMessageType.SetProjectDefaultMemberRole: Meta.DefaultMemberRole = (ProjectMember.MemberRole)_msg.ReadByte(); echoType = ServerMessageType.SetProjectDefaultMemberRole; break;
                default: Meta.Description = _msg.ReadString(); echoType = ServerMessageType.SetProjectDescription; break;
            }
            NetOutgoingMessage msg = CreateMessage(echoType);
            CopyBits(_msg, lPayload, msg);
            SendToProject(msg);
        }

        void ManageMember(Peer _peer, ClientMessageType _type, NetIncomingMessage _msg)
        {
            ProjectMember actor = _peer.Member;
            ProjectMember member;
            if (!Meta.MembersById.TryGetValue(_msg.ReadUInt16(), out member)) return;
            ProjectMember.MemberRole role = _type == ClientMessageType.SetProjectMemberRole ? (ProjectMember.MemberRole)_msg.ReadByte()
                : _type == ClientMessageType.WhitelistProjectMember ? Meta.DefaultMemberRole : ProjectMember.MemberRole.Blacklisted;
            bool bActorIsAdministrator = actor.Role == ProjectMember.MemberRole.Administrator;
            if (!IsModerator(actor) || member == actor) return;
            if (!bActorIsAdministrator && (member.Role == ProjectMember.MemberRole.Administrator || role == ProjectMember.MemberRole.Administrator)) return;

            if (_type == ClientMessageType.RemoveProjectMember)
            {
                Meta.MembersById.Remove(member.Id);
                Meta.MembersByName.Remove(member.Username);
                NetOutgoingMessage removeMsg = CreateMessage(ServerMessageType.RemoveProjectMember);
                removeMsg.Write(member.Id);
                SendToProject(removeMsg);
                DisconnectMember(member, "You have been removed from this project");
                return;
            }

            member.Role = role;
            NetOutgoingMessage msg = CreateMessage(ServerMessageType.SetProjectMemberRole);
            msg.Write(member.Id);
            msg.Write((byte)role);
            SendToProject(msg);
            if (role == ProjectMember.MemberRole.Blacklisted) DisconnectMember(member, "You have been blacklisted from this project");
        }

        void EditGameControl(ClientMessageType _type, NetIncomingMessage _msg)
        {
            if (_type == ClientMessageType.AddGameControl)
            {
                GameControl newControl = new GameControl();
                while (mlGameControls.Any(x => x.Id == newControl.Id)) newControl.Id++;
                newControl.Name = _msg.ReadString();
                newControl.Type = (GameControl.ControlType)_msg.ReadByte();
                mlGameControls.Add(newControl);
                NetOutgoingMessage addedMsg = CreateMessage(ServerMessageType.GameControlAdded);
                newControl.Serialize(addedMsg);
                SendToProject(addedMsg);
                return;
            }

            long lPayload = _msg.Position;
            ushort uiControlId = _msg.ReadUInt16();
            GameControl control = mlGameControls.FirstOrDefault(x => x.Id == uiControlId);
            if (control == null) return;

            ServerMessageType echoType;
            switch (_type)
            {
                case ClientMessageType.RemoveGameControl: mlGameControls.Remove(control); echoType = ServerMessageType.GameControlRemoved; break;
                case ClientMessageType.SetGameControlOrder:
                    mlGameControls.Remove(control);
                    mlGameControls.Insert(Math.Min((int)_msg.ReadUInt16(), mlGameControls.Count), control);
                    echoType = ServerMessageType.GameControlOrderSet;
                    break;
                case ClientMessageType.SetGameControlName: control.Name = _msg.ReadString(); echoType = ServerMessageType.GameControlNameSet; break;
                case ClientMessageType.SetGameControlType: control.Type = (GameControl.ControlType)_msg.ReadByte(); echoType = ServerMessageType.GameControlTypeSet; break;
                case ClientMessageType.SetGameControlSource: control.Source = (GameControl.ControlSource)_msg.ReadByte(); echoType = ServerMessageType.GameControlSourceSet; break;
                case ClientMessageType.SetGameControlKey:
                    {
                        bool bPositive = _msg.ReadBoolean();
                        Microsoft.Xna.Framework.Input.Keys key = (Microsoft.Xna.Framework.Input.Keys)_msg.ReadByte();
                        if (bPositive) control.PositiveKey = key; else control.NegativeKey = key;
                        echoType = ServerMessageType.GameControlKeySet;
                        break;
                    }
                case ClientMessageType.SetGameControlButtonIndex:
                    {
                        bool bPositive = _msg.ReadBoolean();
                        byte uiIndex = _msg.ReadByte();
                        if (bPositive) control.PositiveButtonIndex = uiIndex; else control.NegativeButtonIndex = uiIndex;
                        echoType = ServerMessageType.GameControlJoystickButtonIndexSet;
                        break;
                    }
                case ClientMessageType.SetGameControlJoystickIndex: control.JoystickIndex = _msg.ReadByte(); echoType = ServerMessageType.GameControlJoystickIndexSet; break;
                case ClientMessageType.SetGameControlJoystickAxisIndex: control.JoystickAxisIndex = _msg.ReadByte(); echoType = ServerMessageType.GameControlJoystickAxisIndexSet; break;
                case ClientMessageType.SetGameControlJoystickAxisDeadZone: control.JoystickAxisDeadZone = _msg.ReadSingle(); echoType = ServerMessageType.GameControlJoystickAxisDeadZoneSet; break;
                case ClientMessageType.SetGameControlAxisSensitivity: control.AxisSensitivity = _msg.ReadSingle(); echoType = ServerMessageType.GameControlAxisSensitivitySet; break;
                case ClientMessageType.SetGameControlAxisGravity: control.AxisGravity = _msg.ReadSingle(); echoType = ServerMessageType.GameControlAxisGravitySet; break;
                default: control.AxisSnap = _msg.ReadBoolean(); echoType = ServerMessageType.GameControlAxisSnapSet; break;
            }
            NetOutgoingMessage msg = CreateMessage(echoType);
            CopyBits(_msg, lPayload, msg);
            SendToProject(msg);
        }

        //----------------------------------------------------------------------
        // Rooms: subscription, chat (channel 2), camera and caret relays
        void HandleRoomMessage(Peer _peer, ClientMessageType _type, NetIncomingMessage _msg)
        {
            ProjectMember member = _peer.Member;
            switch (_type)
            {
                case ClientMessageType.Subscribe:
                    {
                        MessageRoomType roomType = (MessageRoomType)_msg.ReadByte();
                        ushort uiChannelId = _msg.ReadUInt16();
                        if (roomType == MessageRoomType.Asset && !maAssets.ContainsKey(uiChannelId)) break;
                        if (roomType == MessageRoomType.Administrator && !IsModerator(member)) break;

                        int iKey = GetRoomKey(roomType, uiChannelId);
                        List<Subscriber> room;
                        if (!maRooms.TryGetValue(iKey, out room)) maRooms[iKey] = room = new List<Subscriber>();
                        if (room.Any(x => x.Peer == _peer)) break;
                        bool bIsMemberNew = !room.Any(x => x.Peer.Member == member);
                        room.Add(new Subscriber { Peer = _peer, IsLive = roomType != MessageRoomType.Asset });

                        SendSubscriberList(_peer, iKey, room);
                        if (bIsMemberNew) AnnounceSubscriber(ServerMessageType.SubscriberAdded, iKey, member.Id, _peer);
                    }
                    break;

                case ClientMessageType.Unsubscribe:
                    {
                        int iKey = GetRoomKey((MessageRoomType)_msg.ReadByte(), _msg.ReadUInt16());
                        List<Subscriber> room;
                        if (maRooms.TryGetValue(iKey, out room) && room.RemoveAll(x => x.Peer == _peer) > 0 && !room.Any(x => x.Peer.Member == member)) AnnounceSubscriber(ServerMessageType.SubscriberRemoved, iKey, member.Id);
                    }
                    break;

                case ClientMessageType.SendChatMessage:
                    {
                        MessageRoomType roomType = (MessageRoomType)_msg.ReadByte();
                        ushort uiChannelId = _msg.ReadUInt16();
                        string strText = _msg.ReadString();
                        NetOutgoingMessage msg = CreateMessage(ServerMessageType.SendChatMessage);
                        msg.Write((byte)roomType);
                        msg.Write(uiChannelId);
                        msg.Write(_peer.Username);
                        msg.Write(strText);
                        if (roomType == MessageRoomType.HomeTab) SendToProject(msg);
                        else foreach (Subscriber subscriber in GetRoom(roomType, uiChannelId)) Send(subscriber.Peer, msg);
                    }
                    break;

                case ClientMessageType.UpdateCamera:
                    {
                        ushort uiAssetId = _msg.ReadUInt16();
                        Subscriber self = GetRoom(MessageRoomType.Asset, uiAssetId).FirstOrDefault(x => x.Peer == _peer);
                        if (self == null) break;
                        self.CameraPosition = _msg.ReadVector3();
                        self.CameraOrientation = _msg.ReadRotation(8);
                        NetOutgoingMessage msg = CreateAssetMessage(ServerMessageType.AssetCameraUpdate, uiAssetId);
                        msg.Write(member.Id);
                        msg.Write(self.CameraPosition);
                        msg.WriteRotation(self.CameraOrientation, 8);
                        foreach (Subscriber subscriber in GetRoom(MessageRoomType.Asset, uiAssetId)) if (subscriber != self && subscriber.IsLive) Send(subscriber.Peer, msg);
                    }
                    break;

                case ClientMessageType.UpdateDocumentSubscriberCaret:
                    {
                        ushort uiAssetId = _msg.ReadUInt16();
                        Subscriber self = GetRoom(MessageRoomType.Asset, uiAssetId).FirstOrDefault(x => x.Peer == _peer);
                        if (self == null) break;
                        _msg.ReadInt32(); // state index of the caret
                        long lPayload = _msg.Position;
                        self.CaretStart = _msg.ReadInt32();
                        self.CaretEnd = _msg.ReadInt32();
                        bool bIsDocument = maAssets[uiAssetId] is Document;
                        NetOutgoingMessage msg = CreateAssetMessage(bIsDocument ? ServerMessageType.MemberCaretChanged : ServerMessageType.UpdateCaretPosition, uiAssetId);
                        msg.Write(member.Id);
                        CopyBits(_msg, lPayload, msg);
                        foreach (Subscriber subscriber in GetRoom(MessageRoomType.Asset, uiAssetId)) Send(subscriber.Peer, msg);
                    }
                    break;
            }
        }

        //----------------------------------------------------------------------
        // Project entries (assets and folders; folders per asset type)
        List<ProjectEntry> GetSiblings(ProjectEntry _entry)
        {
            ProjectEntry parent;
            if (_entry.ParentId != ProjectEntry.kuiRootEntryId && Meta.EntriesById.TryGetValue(_entry.ParentId, out parent) && parent is ProjectFolderEntry)
                return ((ProjectFolderEntry)parent).Children;
            return Meta.RootEntriesByType[_entry.Type];
        }

        List<ProjectEntry> GetOrderedEntries()
        {
            List<ProjectEntry> lEntries = new List<ProjectEntry>();
            Action<ProjectEntry> addEntry = null;
            addEntry = (_entry) =>
            {
                lEntries.Add(_entry);
                if (_entry is ProjectFolderEntry) foreach (ProjectEntry child in ((ProjectFolderEntry)_entry).Children) addEntry(child);
            };
            foreach (List<ProjectEntry> roots in Meta.RootEntriesByType.Values) foreach (ProjectEntry root in roots) addEntry(root);
            return lEntries;
        }

        // The root or a folder of the same type, not _movedEntry nor inside it
        bool IsValidParent(ushort _uiParentId, ProjectEntryType _type, ProjectEntry _movedEntry)
        {
            if (!Meta.RootEntriesByType.ContainsKey(_type)) return false;
            for (ushort uiId = _uiParentId; uiId != ProjectEntry.kuiRootEntryId;)
            {
                ProjectEntry parent;
                if (!Meta.EntriesById.TryGetValue(uiId, out parent) || !(parent is ProjectFolderEntry) || parent.Type != _type || parent == _movedEntry) return false;
                uiId = parent.ParentId;
            }
            return true;
        }

        static bool CanEdit(ProjectMember _member, ProjectEntry _entry)
        {
            return _member.CanEditAssets && !_entry.IsTrashed && (!_entry.IsLocked || _member.CanManageLockedAssets);
        }

        ProjectEntry AddEntry(ProjectEntry _entry, Asset _asset)
        {
            Meta.EntriesById[_entry.Id] = _entry;
            GetSiblings(_entry).Add(_entry);
            if (_asset != null) maAssets[_entry.Id] = _asset;
            if (_asset != null) MarkDirty(_entry.Id);
            NetOutgoingMessage msg = CreateMessage(ServerMessageType.AddProjectEntry);
            _entry.Serialize(msg);
            SendToProject(msg);
            return _entry;
        }

        ushort GetNextEntryId()
        {
            ushort uiId = 0;
            while (Meta.EntriesById.ContainsKey(uiId)) uiId++;
            return uiId;
        }

        void SendTicketReply(Peer _peer, ServerMessageType _type, ushort _uiTicket, ushort _uiEntryId, bool _bWithRevision = false)
        {
            NetOutgoingMessage msg = CreateMessage(_type);
            msg.Write(_uiTicket);
            msg.Write(_uiEntryId);
            if (_bWithRevision) msg.Write((ushort)0);
            Send(_peer, msg);
        }

        void SendTicketFailure(Peer _peer, ushort _uiTicket)
        {
            NetOutgoingMessage msg = CreateMessage(ServerMessageType.ProjectEntryTicketCreationFailed);
            msg.Write(_uiTicket);
            msg.Write((ushort)0);
            msg.Write((uint)0);
            Send(_peer, msg);
        }

        void HandleEntryMessage(Peer _peer, ClientMessageType _type, NetIncomingMessage _msg)
        {
            ProjectMember member = _peer.Member;
            if (_type == ClientMessageType.CreateProjectEntry)
            {
                ushort uiTicket = _msg.ReadUInt16();
                ushort uiParentId = _msg.ReadUInt16();
                string strName = _msg.ReadString();
                ProjectEntryType type = (ProjectEntryType)_msg.ReadByte();
                bool bIsFolder = _msg.ReadBoolean();
                if (!member.CanEditAssets || !IsValidParent(uiParentId, type, null))
                {
                    SendTicketFailure(_peer, uiTicket);
                    return;
                }
                ushort uiId = GetNextEntryId();
                if (bIsFolder) AddEntry(new ProjectFolderEntry(uiId, uiParentId, strName, type, false), null);
                else AddEntry(new ProjectAssetEntry(uiId, uiParentId, strName, type, false), CreateAsset(uiId, type, _msg));
                SendTicketReply(_peer, ServerMessageType.CreateProjectEntry, uiTicket, uiId);
                return;
            }

            if (_type == ClientMessageType.DuplicateProjectEntry)
            {
                ushort uiTicket = _msg.ReadUInt16();
                ushort uiSourceId = _msg.ReadUInt16();
                string strName = _msg.ReadString();
                Asset source;
                ProjectEntry sourceEntry = Meta.EntriesById[uiSourceId];
                if (!member.CanEditAssets || !maAssets.TryGetValue(uiSourceId, out source))
                {
                    SendTicketFailure(_peer, uiTicket);
                    return;
                }
                ushort uiId = GetNextEntryId();
                AddEntry(new ProjectAssetEntry(uiId, sourceEntry.ParentId, strName, sourceEntry.Type, false), LoadAsset(uiId, GetAssetData(source, true)));
                SendTicketReply(_peer, ServerMessageType.DuplicateProjectEntry, uiTicket, uiId);
                return;
            }

            long lPayload = _msg.Position;
            ushort uiEntryId = _msg.ReadUInt16();
            ProjectEntry entry;
            if (!Meta.EntriesById.TryGetValue(uiEntryId, out entry) || !member.CanEditAssets) return;
            ProjectAssetEntry assetEntry = entry as ProjectAssetEntry;
            bool bCanEdit = !entry.IsLocked || member.CanManageLockedAssets;

            ServerMessageType echoType;
            switch (_type)
            {
                case ClientMessageType.SetProjectEntryName:
                    if (!bCanEdit) return;
                    entry.Name = _msg.ReadString();
                    echoType = ServerMessageType.SetProjectEntryName;
                    break;
                case ClientMessageType.SetProjectEntryParent:
                    {
                        ushort uiParentId = _msg.ReadUInt16();
                        ushort uiIndex = _msg.ReadUInt16();
                        if (!bCanEdit || !IsValidParent(uiParentId, entry.Type, entry)) return;
                        GetSiblings(entry).Remove(entry);
                        entry.ParentId = uiParentId;
                        List<ProjectEntry> siblings = GetSiblings(entry);
                        siblings.Insert(Math.Min((int)uiIndex, siblings.Count), entry);
                        echoType = ServerMessageType.SetProjectEntryParent;
                        break;
                    }
                case ClientMessageType.SetProjectEntryLock:
                    if (!member.CanManageLockedAssets) return;
                    entry.IsLocked = _msg.ReadBoolean();
                    echoType = ServerMessageType.SetProjectEntryLock;
                    break;
                case ClientMessageType.TrashProjectEntry:
                case ClientMessageType.UntrashProjectEntry:
                    if (assetEntry == null || !bCanEdit) return;
                    entry.IsTrashed = _type == ClientMessageType.TrashProjectEntry;
                    echoType = entry.IsTrashed ? ServerMessageType.TrashProjectEntry : ServerMessageType.UntrashProjectEntry;
                    break;
                case ClientMessageType.DeleteProjectEntry:
                    if (!member.CanDeleteAssets) return;
                    DeleteEntry(entry);
                    return;
                case ClientMessageType.CreateProjectEntryRevision:
                    {
                        string strName = _msg.ReadString();
                        if (assetEntry == null) return;
                        Dictionary<ushort, byte[]> revisions;
                        if (!maRevisions.TryGetValue(uiEntryId, out revisions)) maRevisions[uiEntryId] = revisions = new Dictionary<ushort, byte[]>();
                        ushort uiRevisionId = (ushort)(revisions.Count == 0 ? 0 : revisions.Keys.Max() + 1);
                        revisions[uiRevisionId] = GetAssetData(maAssets[uiEntryId], true);
                        WriteFile(GetAssetPath(entry.Type, uiEntryId, uiRevisionId), revisions[uiRevisionId]);
                        assetEntry.Revisions[uiRevisionId] = strName;
                        NetOutgoingMessage revisionMsg = CreateMessage(ServerMessageType.CreateProjectEntryRevision);
                        revisionMsg.Write(uiEntryId);
                        revisionMsg.Write(uiRevisionId);
                        revisionMsg.Write(strName);
                        SendToProject(revisionMsg);
                        return;
                    }
                default:
                    {
                        byte[] data;
                        if (!bCanEdit || !maRevisions.ContainsKey(uiEntryId) || !maRevisions[uiEntryId].TryGetValue(_msg.ReadUInt16(), out data)) return;
                        ReplaceAsset(uiEntryId, LoadAsset(uiEntryId, data));
                        return;
                    }
            }
            NetOutgoingMessage msg = CreateMessage(echoType);
            CopyBits(_msg, lPayload, msg);
            SendToProject(msg);
        }

        // Folders go with their content, children first
        void DeleteEntry(ProjectEntry _entry)
        {
            ProjectFolderEntry folder = _entry as ProjectFolderEntry;
            if (folder != null) foreach (ProjectEntry child in folder.Children.ToList()) DeleteEntry(child);
            DeleteAssetFiles(_entry);
            GetSiblings(_entry).Remove(_entry);
            Meta.EntriesById.Remove(_entry.Id);
            maAssets.Remove(_entry.Id);
            maRevisions.Remove(_entry.Id);
            maTransformHistories.Remove(_entry.Id);
            maRooms.Remove(GetRoomKey(MessageRoomType.Asset, _entry.Id));
            NetOutgoingMessage msg = CreateMessage(ServerMessageType.RemoveProjectEntry);
            msg.Write(_entry.Id);
            SendToProject(msg);
        }

        // A new asset; after the entry fields come: Map u16 tile set id, TileSet u16 tile size, Script bool visual
        static Asset CreateAsset(ushort _uiId, ProjectEntryType _type, NetIncomingMessage _msg)
        {
            Asset asset = Asset.Create(_uiId, _type);
            switch (_type)
            {
                case ProjectEntryType.Map:
                    ((Map)asset).TileSetId = _msg.ReadUInt16();
                    break;
                case ProjectEntryType.TileSet:
                    {
                        TileSet tileSet = (TileSet)asset;
                        tileSet.TileSize = Math.Max((ushort)1, _msg.ReadUInt16());
                        tileSet.Texture = new AssetTexture((ushort)(tileSet.TileSize * 16), (ushort)(tileSet.TileSize * 16));
                        for (int i = 0; i < TileSet.BlockTypeCount; i++)
                        {
                            tileSet.BlockTypes[i].SetupUVQuads(BlockUVUnwrapMode.Collapsed, new Point((i % 16) * tileSet.TileSize, (i / 16) * tileSet.TileSize), tileSet.TileSize);
                        }
                        break;
                    }
                case ProjectEntryType.Script:
                    ((Script)asset).IsVisual = _msg.ReadBoolean();
                    break;
            }
            return asset;
        }

        // Byte form of an asset; with _bWithMapChunks a map's chunks follow (upload form)
        static byte[] GetAssetData(Asset _asset, bool _bWithMapChunks)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                _asset.Serialize(writer);
                Map map = _asset as Map;
                if (_bWithMapChunks && map != null) map.Chunks.Serialize(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        static Asset LoadAsset(ushort _uiId, byte[] _data)
        {
            Asset asset = Asset.Deserialize(_uiId, _data, true);
            Map map = asset as Map;
            if (map != null && map.Chunks == null) map.SetupEmptyChunks();
            return asset;
        }

        // The asset or one of its revisions (null when there is none)
        Asset GetAsset(ushort _uiAssetId, ushort _uiRevisionId)
        {
            Asset asset;
            Dictionary<ushort, byte[]> revisions;
            byte[] revisionData;
            if (!maAssets.TryGetValue(_uiAssetId, out asset) || _uiRevisionId == NoId) return asset;
            return maRevisions.TryGetValue(_uiAssetId, out revisions) && revisions.TryGetValue(_uiRevisionId, out revisionData) ? LoadAsset(_uiAssetId, revisionData) : null;
        }

        // Restored or uploaded data: the subscribers download it again (tile sets and animations are plain channels)
        void ReplaceAsset(ushort _uiId, Asset _asset)
        {
            Asset oldAsset = maAssets[_uiId];
            if (_asset is Script && oldAsset is Script) ((Script)_asset).LatestStateIndex = ((Script)oldAsset).LatestStateIndex;
            if (_asset is Document && oldAsset is Document) ((Document)_asset).LatestStateIndex = ((Document)oldAsset).LatestStateIndex;
            maAssets[_uiId] = _asset;
            maTransformHistories.Remove(_uiId);
            MarkDirty(_uiId);

            bool bIsPlainChannel = _asset is TileSet || _asset is ModelAnimation;
            NetOutgoingMessage msg = CreateAssetMessage(bIsPlainChannel ? ServerMessageType.ForceAssetReload : ServerMessageType.AssetEdited, _uiId);
            foreach (Subscriber subscriber in GetRoom(MessageRoomType.Asset, _uiId))
            {
                Send(subscriber.Peer, msg);
                subscriber.IsLive = false;
            }
        }

        //----------------------------------------------------------------------
        // Operational transform: rebases a transform made on an older state onto the latest one and applies it
        void RebaseAndApply(ushort _uiId, DocTransform _transform, ref int _iLatestStateIndex, ref string _strContent)
        {
            Dictionary<int, DocTransform> history;
            if (!maTransformHistories.TryGetValue(_uiId, out history)) maTransformHistories[_uiId] = history = new Dictionary<int, DocTransform>();
            for (int i = Math.Max(0, _transform.ParentStateIndex); i < _iLatestStateIndex; i++)
            {
                DocTransform other;
                if (!history.TryGetValue(i, out other)) continue;
                // A copy: the history must stay as it was applied
                NetBuffer copy = new NetBuffer();
                other.Serialize(copy);
                _transform.Transform(DocTransform.Deserialize(copy));
            }
            _transform.ParentStateIndex = _iLatestStateIndex;
            _strContent = _transform.Apply(_strContent);
            history[_iLatestStateIndex] = _transform;
            _iLatestStateIndex++;
        }

        //----------------------------------------------------------------------
        // Downloads, uploads (channel 1) and map streaming
        void HandleTransferMessage(Peer _peer, ClientMessageType _type, NetIncomingMessage _msg)
        {
            switch (_type)
            {
                case ClientMessageType.CreateProjectEntryDownloadTicket:
                    {
                        ushort uiTicket = _msg.ReadUInt16();
                        ushort uiAssetId = _msg.ReadUInt16();
                        ushort uiRevisionId = _msg.ReadUInt16();
                        Asset asset = GetAsset(uiAssetId, uiRevisionId);
                        if (asset == null) break;

                        byte[] data = GetAssetData(asset, false);
                        NetOutgoingMessage msg = CreateMessage(ServerMessageType.CreateProjectEntryDownloadTicket);
                        msg.Write(uiTicket);
                        msg.Write(data.Length);
                        msg.Write(data);
                        Send(_peer, msg);

                        Subscriber self = GetRoom(MessageRoomType.Asset, uiAssetId).FirstOrDefault(x => x.Peer == _peer);
                        if (self != null && uiRevisionId == NoId) self.IsLive = true;
                    }
                    break;

                case ClientMessageType.CloseProjectEntryDownloadTicket:
                    break;

                case ClientMessageType.CreateProjectEntryUploadTicket:
                    {
                        ushort uiTicket = _msg.ReadUInt16();
                        ushort uiParentId = _msg.ReadUInt16();
                        string strName = _msg.ReadString();
                        ProjectEntryType type = (ProjectEntryType)_msg.ReadByte();
                        if (!_peer.Member.CanEditAssets || !IsValidParent(uiParentId, type, null) || !Asset.AssetTypeExtensions.ContainsKey(type))
                        {
                            SendTicketFailure(_peer, uiTicket);
                            break;
                        }
                        ushort uiId = GetNextEntryId();
                        AddEntry(new ProjectAssetEntry(uiId, uiParentId, strName, type, false), Asset.Create(uiId, type));
                        SendTicketReply(_peer, ServerMessageType.CreateProjectEntryUploadTicket, uiTicket, uiId, true);
                    }
                    break;

                case ClientMessageType.CreateProjectEntryRevisionUploadTicket:
                    {
                        ushort uiTicket = _msg.ReadUInt16();
                        ushort uiAssetId = _msg.ReadUInt16();
                        int iLength = _msg.ReadInt32();
                        ProjectEntry entry;
                        if (!Meta.EntriesById.TryGetValue(uiAssetId, out entry) || !maAssets.ContainsKey(uiAssetId) || !CanEdit(_peer.Member, entry)) break;
                        if (!maUploads.ContainsKey(_peer)) maUploads[_peer] = new Dictionary<ushort, Upload>();
                        maUploads[_peer][uiAssetId] = new Upload { TicketId = uiTicket, Length = iLength };
                    }
                    break;

                case ClientMessageType.AssetUploadChunk:
                    {
                        ushort uiAssetId = _msg.ReadUInt16();
                        Upload upload;
                        if (!maUploads.ContainsKey(_peer) || !maUploads[_peer].TryGetValue(uiAssetId, out upload)) break;
                        byte[] chunk = _msg.ReadBytes(_msg.LengthBytes - _msg.PositionInBytes);
                        upload.Data.Write(chunk, 0, chunk.Length);
                        if (upload.Data.Length < upload.Length) break;

                        maUploads[_peer].Remove(uiAssetId);
                        ReplaceAsset(uiAssetId, LoadAsset(uiAssetId, upload.Data.ToArray()));
                        SendTicketReply(_peer, ServerMessageType.CreateProjectEntryUploadTicket, upload.TicketId, uiAssetId, true);
                    }
                    break;

                case ClientMessageType.CancelAssetStreaming:
                    maUploads.Remove(_peer);
                    break;

                case ClientMessageType.RequestMapStreaming:
                    {
                        ushort uiChannelId = _msg.ReadUInt16();
                        ushort uiMapId = _msg.ReadUInt16();
                        ushort uiRevisionId = _msg.ReadUInt16();
                        IntVector3 center = new IntVector3(_msg.ReadInt32(), _msg.ReadInt32(), _msg.ReadInt32());
                        IntVector3 distance = new IntVector3(_msg.ReadInt32(), _msg.ReadInt32(), _msg.ReadInt32());
                        Map map = GetAsset(uiMapId, uiRevisionId) as Map;
                        if (map == null) break;
                        MapStream stream = new MapStream(map.Chunks);
                        stream.SetupChunkQueue(center, distance);
                        if (!maMapStreams.ContainsKey(_peer)) maMapStreams[_peer] = new Dictionary<ushort, MapStream>();
                        maMapStreams[_peer][uiChannelId] = stream;
                    }
                    break;

                case ClientMessageType.MoveMapStreamingChannel:
                    {
                        MapStream stream;
                        if (!maMapStreams.ContainsKey(_peer) || !maMapStreams[_peer].TryGetValue(_msg.ReadUInt16(), out stream)) break;
                        IntVector3 center = new IntVector3(_msg.ReadInt32(), _msg.ReadInt32(), _msg.ReadInt32());
                        stream.SetupChunkQueue(center, new IntVector3(_msg.ReadInt32(), _msg.ReadInt32(), _msg.ReadInt32()));
                    }
                    break;

                case ClientMessageType.StopMapStreaming:
                    if (maMapStreams.ContainsKey(_peer)) maMapStreams[_peer].Remove(_msg.ReadUInt16());
                    break;
            }
        }

        // Each chunk is followed by the count of chunks still queued on its channel (0 for the last one)
        public void UpdateMapStreams()
        {
            foreach (KeyValuePair<Peer, Dictionary<ushort, MapStream>> peerStreams in maMapStreams)
            {
                foreach (KeyValuePair<ushort, MapStream> channel in peerStreams.Value)
                {
                    if (channel.Value.IsChunkQueueEmpty) continue;
                    NetOutgoingMessage msg = CreateMessage(ServerMessageType.MapStreamingChunks);
                    msg.Write(channel.Key);
                    for (int i = 0; !channel.Value.IsChunkQueueEmpty && (Server.Settings.StreamingQueueSize <= 0 || i < Server.Settings.StreamingQueueSize); i++)
                    {
                        MapChunk chunk;
                        IntVector3 location = channel.Value.GetChunkFromQueue(out chunk);
                        byte[] data = chunk != null ? chunk.CompressedChunkData : new byte[0];
                        msg.Write(location.X);
                        msg.Write(location.Y);
                        msg.Write(location.Z);
                        msg.Write((uint)data.Length);
                        msg.Write(data);
                        msg.Write(channel.Value.ChunkQueueSize);
                    }
                    Send(peerStreams.Key, msg);
                }
            }
        }
    }
}
