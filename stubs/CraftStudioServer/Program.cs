// Stand-in of the CraftStudio project server: a console program on 127.0.0.1 (port of ServerManagerSettings.cfg) holding its projects in memory and saving them to the projects folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.Project;
using CraftStudioMasterCommon;
using Lidgren.Network;

namespace CraftStudioServer
{
    //--------------------------------------------------------------------------
    // One client connection: a query connection (project list) or a project connection once it sent OpenProject
    class Peer
    {
        public NetConnection Connection;
        public string Username;
        public UserAccountType AccountType;
        public bool IsLoggedIn;
        public bool IsServerAdministrator;
        public bool IsQueryListener;
        public ServerProject Project;
        public ProjectMember Member;
        public bool IsWaitingForMembershipRequest;
    }

    class Server
    {
        public const ushort ProtocolVersion = 62;
        public const ushort LatestScriptAPIVersion = 5; // what the client's project pane assumes before the metadata arrives

        public readonly ServerSettings Settings;
        public readonly NetServer NetServer;
        public readonly Dictionary<Guid, ServerProject> ProjectsByGuid = new Dictionary<Guid, ServerProject>();
        readonly Dictionary<NetConnection, Peer> maPeers = new Dictionary<NetConnection, Peer>();

        public Server(ServerSettings _settings)
        {
            Settings = _settings;
            NetPeerConfiguration config = new NetPeerConfiguration("CraftStudio");
            config.Port = _settings.Port;
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            NetServer = new NetServer(config);
        }

        public IEnumerable<Peer> Peers { get { return maPeers.Values; } }

        public static void Log(string _strText)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + _strText);
        }

        //----------------------------------------------------------------------
        public void Run()
        {
            if (Directory.Exists(ServerProject.ProjectsPath))
            {
                foreach (string strFolderPath in Directory.GetDirectories(ServerProject.ProjectsPath))
                {
                    try
                    {
                        ServerProject project = ServerProject.Load(this, strFolderPath);
                        ProjectsByGuid[project.Meta.GUID] = project;
                    }
                    catch (Exception e)
                    {
                        Log("Could not load the project in " + strFolderPath + ": " + e.Message);
                    }
                }
            }
            Log(ProjectsByGuid.Count + " project(s) loaded from " + ServerProject.ProjectsPath);

            NetServer.Start();
            DateTime nextSaveTime = DateTime.Now;
            Log("CraftStudio server stand-in listening on 127.0.0.1:" + NetServer.Port);

            while (true)
            {
                NetIncomingMessage im;
                while ((im = NetServer.ReadMessage()) != null)
                {
                    try
                    {
                        HandleMessage(im);
                    }
                    catch (Exception e)
                    {
                        Log("Error handling a message: " + e);
                    }
                }

                foreach (ServerProject project in ProjectsByGuid.Values.ToList())
                {
                    try
                    {
                        project.UpdateMapStreams();
                    }
                    catch (Exception e)
                    {
                        Log("Error streaming a map: " + e);
                    }
                }
                if (DateTime.Now >= nextSaveTime)
                {
                    nextSaveTime = DateTime.Now.AddSeconds(2);
                    foreach (ServerProject project in ProjectsByGuid.Values)
                    {
                        try
                        {
                            project.Save();
                        }
                        catch (Exception e)
                        {
                            Log("Error saving project " + project.Meta.Name + ": " + e.Message);
                        }
                    }
                }
                Thread.Sleep(5);
            }
        }

        void HandleMessage(NetIncomingMessage _msg)
        {
            switch (_msg.MessageType)
            {
                case NetIncomingMessageType.ConnectionApproval:
                    if (_msg.LengthBits < 16 || _msg.ReadUInt16() != ProtocolVersion)
                    {
                        _msg.SenderConnection.Deny("Client version mismatch: please update CraftStudio");
                        break;
                    }
                    NetOutgoingMessage hail = NetServer.CreateMessage();
                    hail.Write(Settings.ClientAuthentication);
                    hail.WritePadBits();
                    if (Settings.ClientAuthentication)
                    {
                        hail.Write("127.0.0.1");
                        hail.Write(Guid.NewGuid().ToString());
                    }
                    _msg.SenderConnection.Approve(hail);
                    break;

                case NetIncomingMessageType.StatusChanged:
                    NetConnectionStatus status = (NetConnectionStatus)_msg.ReadByte();
                    if (status == NetConnectionStatus.Connected)
                    {
                        maPeers[_msg.SenderConnection] = new Peer { Connection = _msg.SenderConnection };
                    }
                    else if (status == NetConnectionStatus.Disconnected)
                    {
                        Peer peer;
                        if (maPeers.TryGetValue(_msg.SenderConnection, out peer))
                        {
                            maPeers.Remove(_msg.SenderConnection);
                            if (peer.Project != null) peer.Project.OnPeerLeft(peer);
                            if (peer.IsLoggedIn) Log(peer.Username + " disconnected");
                        }
                    }
                    break;

                case NetIncomingMessageType.Data:
                    {
                        Peer peer;
                        if (!maPeers.TryGetValue(_msg.SenderConnection, out peer)) break;
                        if (!peer.IsLoggedIn) LogIn(peer, _msg);
                        else HandleClientMessage(peer, (ClientMessageType)_msg.ReadByte(), _msg);
                    }
                    break;
            }
        }

        // The client's first message has no type: username, account type [, authentication key]
        void LogIn(Peer _peer, NetIncomingMessage _msg)
        {
            _peer.Username = _msg.ReadString();
            _peer.AccountType = (UserAccountType)_msg.ReadByte();
            if (Settings.ClientAuthentication && (_msg.Position >= _msg.LengthBits || _msg.ReadString() == ""))
            {
                _peer.Connection.Disconnect("Authentication key required");
                return;
            }
            if (_peer.Username == "")
            {
                _peer.Connection.Disconnect("A username is required");
                return;
            }

            _peer.IsLoggedIn = true;
            _peer.IsServerAdministrator = Settings.Administrators.Count == 0 || Settings.Administrators.Any(x => string.Equals(x, _peer.Username, StringComparison.OrdinalIgnoreCase));
            Log(_peer.Username + " connected from " + _peer.Connection.RemoteEndPoint + (_peer.IsServerAdministrator ? " (server administrator)" : ""));

            NetOutgoingMessage msg = CreateMessage(ServerMessageType.AuthenticationRequest);
            msg.Write((byte)(_peer.IsServerAdministrator ? 1 : 0));
            Send(_peer, msg);
        }

        //----------------------------------------------------------------------
        public NetOutgoingMessage CreateMessage(ServerMessageType _type)
        {
            NetOutgoingMessage msg = NetServer.CreateMessage();
            msg.Write((byte)_type);
            return msg;
        }

        public void Send(Peer _peer, NetOutgoingMessage _msg)
        {
            NetServer.SendMessage(_msg, _peer.Connection, NetDeliveryMethod.ReliableOrdered, 0);
        }

        void WriteProjectListEntry(NetOutgoingMessage _msg, ServerProject _project)
        {
            _msg.Write(_project.Meta.GUID.ToByteArray());
            _msg.Write((byte)_project.Meta.Type);
            _msg.Write(_project.Meta.Name);
            _msg.Write(_project.Meta.Description);
            _msg.Write((byte)_project.Meta.MembershipPolicy);
            _msg.Write((ushort)_project.Meta.MembersById.Values.Count(x => x.Presence == ProjectMember.MemberPresence.Online));
            _msg.Write((ushort)_project.Meta.MembersById.Count);
        }

        //----------------------------------------------------------------------
        void HandleClientMessage(Peer _peer, ClientMessageType _type, NetIncomingMessage _msg)
        {
            switch (_type)
            {
                case ClientMessageType.QueryProjectList:
                    {
                        _peer.IsQueryListener = true;
                        NetOutgoingMessage msg = CreateMessage(ServerMessageType.ProjectList);
                        List<ServerProject> lProjects = ProjectsByGuid.Values.Take(255).ToList();
                        msg.Write((byte)lProjects.Count);
                        foreach (ServerProject project in lProjects) WriteProjectListEntry(msg, project);
                        Send(_peer, msg);
                    }
                    break;

                case ClientMessageType.QueryProjectTemplateList:
                    {
                        // No templates: the client offers the empty project itself
                        NetOutgoingMessage msg = CreateMessage(ServerMessageType.ProjectTemplateList);
                        msg.Write((byte)0);
                        Send(_peer, msg);
                    }
                    break;

                case ClientMessageType.CreateProject:
                    {
                        ushort uiTicket = _msg.ReadUInt16();
                        CraftStudioCommon.ProjectData.Project meta = new CraftStudioCommon.ProjectData.Project();
                        meta.GUID = Guid.NewGuid();
                        meta.Type = (ProjectType)_msg.ReadByte();
                        meta.Name = _msg.ReadString();
                        meta.Description = _msg.ReadString();
                        meta.MembershipPolicy = (ProjectMembershipPolicy)_msg.ReadByte();
                        meta.DefaultMemberRole = (ProjectMember.MemberRole)_msg.ReadByte();
                        meta.ScriptAPIVersion = LatestScriptAPIVersion;
                        _msg.ReadString(); // template: none are offered
                        if (!_peer.IsServerAdministrator) break;

                        ServerProject project = new ServerProject(this, meta);
                        project.AddMember(_peer.Username, ProjectMember.MemberRole.Administrator, _peer.AccountType);
                        ProjectsByGuid[meta.GUID] = project;
                        Log(_peer.Username + " created project " + meta.Name + " (" + meta.GUID + ")");

                        NetOutgoingMessage msg = CreateMessage(ServerMessageType.CreateProject);
                        msg.Write(uiTicket);
                        msg.Write(meta.GUID.ToByteArray());
                        Send(_peer, msg);

                        NetOutgoingMessage addedMsg = CreateMessage(ServerMessageType.ProjectAdded);
                        WriteProjectListEntry(addedMsg, project);
                        foreach (Peer listener in Peers.Where(x => x.IsQueryListener)) Send(listener, addedMsg);
                    }
                    break;

                case ClientMessageType.DeleteProject:
                    {
                        ServerProject project;
                        if (!ProjectsByGuid.TryGetValue(new Guid(_msg.ReadBytes(16)), out project)) break;
                        ProjectMember member;
                        bool bIsProjectAdministrator = project.Meta.MembersByName.TryGetValue(_peer.Username, out member) && member.Role == ProjectMember.MemberRole.Administrator;
                        if (!_peer.IsServerAdministrator && !bIsProjectAdministrator) break;

                        ProjectsByGuid.Remove(project.Meta.GUID);
                        if (Directory.Exists(project.FolderPath)) Directory.Delete(project.FolderPath, true);
                        foreach (Peer peer in project.Peers.ToList()) peer.Connection.Disconnect("The project has been deleted");
                        Log(_peer.Username + " deleted project " + project.Meta.Name);

                        NetOutgoingMessage msg = CreateMessage(ServerMessageType.ProjectRemoved);
                        msg.Write(project.Meta.GUID.ToByteArray());
                        foreach (Peer listener in Peers.Where(x => x.IsQueryListener)) Send(listener, msg);
                    }
                    break;

                case ClientMessageType.ListProjects:
                    break;

                case ClientMessageType.OpenProject:
                    {
                        ServerProject project;
                        if (_peer.Project != null) break;
                        if (!ProjectsByGuid.TryGetValue(new Guid(_msg.ReadBytes(16)), out project))
                        {
                            _peer.Connection.Disconnect("This project does not exist on this server");
                            break;
                        }
                        project.Open(_peer);
                    }
                    break;

                default:
                    if (_peer.Project != null) _peer.Project.HandleMessage(_peer, _type, _msg);
                    break;
            }
        }
    }

    static class Program
    {
        static void Main(string[] _args)
        {
            ServerSettings settings = new ServerSettings();
            settings.ReadFromFile(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CraftStudio"), "ServerManagerSettings.cfg"));
            new Server(settings).Run();
        }
    }
}
