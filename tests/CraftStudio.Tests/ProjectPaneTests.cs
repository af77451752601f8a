using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CraftStudio.Panes;
using CraftStudio.Project;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using Lidgren.Network;
using Xunit;
using static CraftStudio.Tests.TestHelpers;

namespace CraftStudio.Tests
{
    // The project client (Client.cs) and ProjectPane, driven headless against a bare Lidgren server that plays the project server.
    public class ProjectPaneTests : IDisposable
    {
        NetServer mServer = StartBareServer();
        NetConnection mConnection;
        CraftStudio.Project.Client mClient;

        public void Dispose()
        {
            if (mClient != null) mClient.Reset();
            mServer.Shutdown("");
        }

        void PumpUntil(Func<bool> _condition, List<NetIncomingMessage> _lMessages = null)
        {
            TestHelpers.PumpUntil(mServer, mClient, _condition, _lMessages);
        }

        void Send(Action<NetOutgoingMessage> _write)
        {
            NetOutgoingMessage msg = mServer.CreateMessage();
            _write(msg);
            mConnection.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, 0);
        }

        NetIncomingMessage Request(Action _send, ClientMessageType _expectedType)
        {
            _send();
            List<NetIncomingMessage> lMessages = new List<NetIncomingMessage>();
            PumpUntil(() => lMessages.Count > 0, lMessages);
            Assert.Equal(_expectedType, (ClientMessageType)lMessages[0].ReadByte());
            return lMessages[0];
        }

        // Connects as a server administrator (the login and AuthenticationRequest handshake of protocol §2.1)
        void Connect(IProjectHandler _projectHandler)
        {
            CraftStudioClient game = (CraftStudioClient)FormatterServices.GetUninitializedObject(typeof(CraftStudioClient));
            SignInOffline(game, "alice");
            mClient = new CraftStudio.Project.Client(_projectHandler, game);
            bool? bIsAdministrator = null;
            mClient.ConnectedHandler = (_bIsAdministrator) => { bIsAdministrator = _bIsAdministrator; };
            mClient.Connect("127.0.0.1", mServer.Port);

            List<NetIncomingMessage> lLogin = new List<NetIncomingMessage>();
            PumpUntil(() => lLogin.Count > 0, lLogin);
            mConnection = mServer.Connections[0];
            Assert.Equal("alice", lLogin[0].ReadString());

            Send(_msg => { _msg.Write((byte)ServerMessageType.AuthenticationRequest); _msg.Write((byte)1); });
            PumpUntil(() => bIsAdministrator.HasValue);
            Assert.True(bIsAdministrator.Value);
        }

        [Fact]
        public void CreateProjectOnServer()
        {
            Connect(null);
            Guid projectGuid = Guid.Empty;
            NetIncomingMessage msg = Request(() => mClient.CreateProject(ProjectType.Game, "My Game", "A test", CraftStudioCommon.Project.ProjectMembershipPolicy.Open,
                ProjectMember.MemberRole.Member, "", (_uiTicket, _guid) => { projectGuid = _guid; }), ClientMessageType.CreateProject);

            ushort uiTicket = msg.ReadUInt16();
            Assert.Equal(ProjectType.Game, (ProjectType)msg.ReadByte());
            Assert.Equal("My Game", msg.ReadString());
            Assert.Equal("A test", msg.ReadString());
            Assert.Equal(CraftStudioCommon.Project.ProjectMembershipPolicy.Open, (CraftStudioCommon.Project.ProjectMembershipPolicy)msg.ReadByte());
            Assert.Equal(ProjectMember.MemberRole.Member, (ProjectMember.MemberRole)msg.ReadByte());
            Assert.Equal("", msg.ReadString());

            Guid newGuid = Guid.NewGuid();
            Send(_msg => { _msg.Write((byte)ServerMessageType.CreateProject); _msg.Write(uiTicket); _msg.Write(newGuid.ToByteArray()); });
            PumpUntil(() => projectGuid != Guid.Empty);
            Assert.Equal(newGuid, projectGuid);
        }

        [Fact]
        public void CreateMapSendsItsTileSet()
        {
            Connect(null);
            ushort uiNewEntryId = 0;
            NetIncomingMessage msg = Request(() => mClient.CreateProjectEntry(ProjectEntry.kuiRootEntryId, "Map", ProjectEntryType.Map, (ushort)12, (_uiTicket, _uiEntryId) => { uiNewEntryId = _uiEntryId; }),
                ClientMessageType.CreateProjectEntry);

            ushort uiTicket = msg.ReadUInt16();
            Assert.Equal(ProjectEntry.kuiRootEntryId, msg.ReadUInt16());
            Assert.Equal("Map", msg.ReadString());
            Assert.Equal(ProjectEntryType.Map, (ProjectEntryType)msg.ReadByte());
            Assert.False(msg.ReadBoolean());
            Assert.Equal((ushort)12, msg.ReadUInt16());

            Send(_msg => { _msg.Write((byte)ServerMessageType.CreateProjectEntry); _msg.Write(uiTicket); _msg.Write((ushort)7); });
            PumpUntil(() => uiNewEntryId != 0);
            Assert.Equal((ushort)7, uiNewEntryId);
        }

        [Fact]
        public void ImportedAssetUploadTicketGivesTheNewAsset()
        {
            Connect(null);
            ushort uiCallbackTicket = 0, uiNewAssetId = 0;
            ushort uiRequestTicket = 0;
            NetIncomingMessage msg = Request(() => uiRequestTicket = mClient.CreateAssetForUpload(ProjectEntry.kuiRootEntryId, "Imported", ProjectEntryType.Model,
                (_uiTicket, _uiAssetId) => { uiCallbackTicket = _uiTicket; uiNewAssetId = _uiAssetId; }), ClientMessageType.CreateProjectEntryUploadTicket);
            Assert.Equal(uiRequestTicket, msg.ReadUInt16());

            Send(_msg => { _msg.Write((byte)ServerMessageType.CreateProjectEntryUploadTicket); _msg.Write(uiRequestTicket); _msg.Write((ushort)42); _msg.Write((ushort)0); });
            PumpUntil(() => uiNewAssetId != 0);
            Assert.Equal(uiRequestTicket, uiCallbackTicket);
            Assert.Equal((ushort)42, uiNewAssetId);
        }

        [Fact]
        public void MemberRoleChangeIsSent()
        {
            Connect(null);
            NetIncomingMessage msg = Request(() => mClient.SetProjectMemberRole(3, ProjectMember.MemberRole.Moderator), ClientMessageType.SetProjectMemberRole);
            Assert.Equal((ushort)3, msg.ReadUInt16());
            Assert.Equal(ProjectMember.MemberRole.Moderator, (ProjectMember.MemberRole)msg.ReadByte());
        }

        [Fact]
        public void AssetRevisionIsDownloaded()
        {
            Connect(null);
            byte[] revisionData = null;
            ushort uiRevisionId = 0;
            NetIncomingMessage msg = Request(() => mClient.DownloadAssetRevision(5, 2, (_uiAssetId, _uiRevisionId, _data, _uiTicket) => { revisionData = _data; uiRevisionId = _uiRevisionId; }),
                ClientMessageType.CreateProjectEntryDownloadTicket);
            ushort uiTicket = msg.ReadUInt16();
            Assert.Equal((ushort)5, msg.ReadUInt16());
            Assert.Equal((ushort)2, msg.ReadUInt16());

            Send(_msg => { _msg.Write((byte)ServerMessageType.CreateProjectEntryDownloadTicket); _msg.Write(uiTicket); _msg.Write(3); _msg.Write(new byte[] { 1, 2, 3 }); });
            PumpUntil(() => revisionData != null);
            Assert.Equal(new byte[] { 1, 2, 3 }, revisionData);
            Assert.Equal((ushort)2, uiRevisionId);
        }

        class ChatChannel : AssetChannel
        {
            public List<string> Lines = new List<string>();
            public ChatChannel(ProjectPane _projectPane, ProjectAssetEntry _entry) : base(_projectPane, _entry) { }
            public override void OnAssetRevisionCreated(ushort _uiRevisionId, string _strRevisionName) { Lines.Add("revision " + _strRevisionName); }
            public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
            {
                if (_msgType == ServerMessageType.ChatMessage) Lines.Add(_msg.ReadString() + ": " + _msg.ReadString());
            }
        }

        static ProjectPane CreateBarePane(out ChatChannel _channel)
        {
            ProjectPane pane = (ProjectPane)FormatterServices.GetUninitializedObject(typeof(ProjectPane));
            CraftStudioCommon.ProjectData.Project project = new CraftStudioCommon.ProjectData.Project();
            ProjectAssetEntry entry = new ProjectAssetEntry(9, ProjectEntry.kuiRootEntryId, "Level", ProjectEntryType.Map, false);
            project.EntriesById[9] = entry;
            SetProperty(pane, "Project", project);
            _channel = new ChatChannel(pane, entry);
            SetProperty(pane, "AssetChannels", new Dictionary<ushort, AssetChannel> { { 9, _channel } });
            return pane;
        }

        [Fact]
        public void AssetChatAndRevisionsReachTheAssetTab()
        {
            ChatChannel channel;
            ProjectPane pane = CreateBarePane(out channel);
            Connect(pane);

            Send(_msg => { _msg.Write((byte)ServerMessageType.SendChatMessage); _msg.Write((byte)MessageRoomType.Asset); _msg.Write((ushort)9); _msg.Write("bob"); _msg.Write("nice map"); });
            Send(_msg => { _msg.Write((byte)ServerMessageType.CreateProjectEntryRevision); _msg.Write((ushort)9); _msg.Write((ushort)1); _msg.Write("Before lunch"); });
            PumpUntil(() => channel.Lines.Count == 2);

            Assert.Equal(new[] { "bob: nice map", "revision Before lunch" }, channel.Lines);
            Assert.Equal("Before lunch", ((ProjectAssetEntry)pane.Project.EntriesById[9]).Revisions[1]);
        }

        [Fact]
        public void GameControlEditsReachTheControlShownOnSelection()
        {
            ProjectPane pane = (ProjectPane)FormatterServices.GetUninitializedObject(typeof(ProjectPane));
            SetField(pane, "mGameControlsById", new Dictionary<ushort, GameControl>());
            AdminTab adminTab = (AdminTab)FormatterServices.GetUninitializedObject(typeof(AdminTab));
            GameControlsEditor editor = (GameControlsEditor)FormatterServices.GetUninitializedObject(typeof(GameControlsEditor));
            SetField(editor, "mTreeView", new NuclearWinter.UI.TreeView(null));
            SetField(editor, "maTreeViewNodesByGameControlId", new Dictionary<ushort, NuclearWinter.UI.TreeViewNode>());
            SetProperty(adminTab, "GameControlsEditor", editor);
            SetProperty(pane, "AdminTab", adminTab);

            GameControl control = new GameControl { Id = 4, Name = "Jump" };
            pane.OnGameControlAdded(control);
            pane.OnGameControlAxisSensitivityUpdated(4, 3f);
            pane.OnGameControlAxisSnapUpdated(4, true);
            pane.OnGameControlKeyUpdated(4, false, Microsoft.Xna.Framework.Input.Keys.Space);

            Assert.Equal(3f, control.AxisSensitivity);
            Assert.True(control.AxisSnap);
            Assert.Equal(Microsoft.Xna.Framework.Input.Keys.Space, control.NegativeKey);
        }

        class ChatLog : IChatRoom
        {
            public List<string> Lines = new List<string>();
            public void AppendToChat(string _strText) { Lines.Add(_strText); }
            public void AppendToChat(string _strText, Microsoft.Xna.Framework.Color _color) { Lines.Add(_strText); }
            public void ClearChat() { Lines.Clear(); }
        }

        [Fact]
        public void ChatCommandsAreHandledLocally()
        {
            ProjectPane pane = CreateBarePane(out _);
            ChatLog chatLog = new ChatLog();

            Assert.False(pane.HandleChatCommand("hello /search", chatLog));
            Assert.True(pane.HandleChatCommand("/search lev", chatLog));
            Assert.True(pane.HandleChatCommand("/projectguid", chatLog));
            Assert.False(pane.HandleChatCommand("/emptyrecyclebin", chatLog));

            Assert.Equal(2, chatLog.Lines.Count);
            Assert.Contains("Level", chatLog.Lines[0]);
            Assert.Equal("/projectguid: " + pane.Project.GUID, chatLog.Lines[1]);
        }

        [Fact]
        public void ChatNameCompletion()
        {
            ProjectPane pane = (ProjectPane)FormatterServices.GetUninitializedObject(typeof(ProjectPane));
            string[] astrUsers = { "Alice", "alfred", "bob" };
            List<string> lMatches;

            Assert.Equal("bob: ", pane.CompleteUsername("b", astrUsers, "b", out lMatches));
            Assert.Equal("bob ", pane.CompleteUsername("b", astrUsers, "hi b", out lMatches));
            Assert.Equal("al", pane.CompleteUsername("a", astrUsers, "a", out lMatches));
            Assert.Equal(2, lMatches.Count);
            Assert.Equal("zed", pane.CompleteUsername("zed", astrUsers, "zed", out lMatches));
            Assert.Empty(lMatches);
        }
    }
}
