// Stand-in of the CraftStudio master (sign-in) server: checks the stored credentials, answers an unpaid account type,
// keeps each user's roster (friends and group chats) in memory, relays chat and lists the live projects of a plain file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CraftStudioMasterCommon;
using CraftStudioMasterCommon.Network;
using Lidgren.Network;

namespace CraftStudioMasterServer
{
    class Program
    {
        class User
        {
            public string Name;
            public string Password;
            public NetConnection Connection;
            public Dictionary<long, Link> LinksByEntryId = new Dictionary<long, Link>();
        }

        // One roster entry: a friend (Other, with the Other's own entry OtherEntryId) or a group chat (Group)
        class Link
        {
            public RosterEntry Entry;
            public User Other;
            public long OtherEntryId;
            public bool IsRequested;
            public string Group;
        }

        static readonly Dictionary<string, User> saUsers = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        static readonly byte[] saKeySecret = Guid.NewGuid().ToByteArray();
        static NetServer sServer;
        static string sstrLiveProjectsPath;
        static readonly Dictionary<string, long> saLaunchTicksByGuid = new Dictionary<string, long>();
        static long slNextEntryId = 1;

        static int Main(string[] _args)
        {
            string strDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CraftStudio");
            string strAccountsPath = Path.Combine(strDataPath, "MasterAccounts.txt");
            sstrLiveProjectsPath = Path.Combine(strDataPath, "MasterLiveProjects.txt");
            int iPort = 4231;

            foreach (string strArg in _args)
            {
                if (strArg.StartsWith("--port=")) iPort = int.Parse(strArg.Substring(7));
                else if (strArg.StartsWith("--accounts=")) strAccountsPath = strArg.Substring(11);
                else if (strArg.StartsWith("--live-projects=")) sstrLiveProjectsPath = strArg.Substring(16);
            }

            if (!File.Exists(strAccountsPath))
            {
                Console.Error.WriteLine("No accounts file: " + strAccountsPath + " (one 'username password' per line)");
                return 1;
            }

            foreach (string strLine in File.ReadAllLines(strAccountsPath))
            {
                string[] parts = strLine.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2) saUsers[parts[0]] = new User { Name = parts[0], Password = parts[1] };
            }

            NetPeerConfiguration config = new NetPeerConfiguration("CraftStudioMaster") { Port = iPort };
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            sServer = new NetServer(config);
            sServer.Start();
            Console.WriteLine("CraftStudio master server stand-in listening on 127.0.0.1:" + sServer.Port + " with " + saUsers.Count + " accounts");

            while (true)
            {
                NetIncomingMessage msg;
                while ((msg = sServer.ReadMessage()) != null)
                {
                    try { Handle(msg); }
                    catch (Exception e) { Console.Error.WriteLine("Dropped a malformed message: " + e.Message); }
                }
                Thread.Sleep(5);
            }
        }

        static User UserOf(NetConnection _connection) { return (User)_connection.Tag; }

        static void Send(User _user, Action<NetOutgoingMessage> _write)
        {
            if (_user.Connection == null) return;
            NetOutgoingMessage msgOut = sServer.CreateMessage();
            _write(msgOut);
            sServer.SendMessage(msgOut, _user.Connection, NetDeliveryMethod.ReliableOrdered);
        }

        static UserPresence PresenceOf(Link _link)
        {
            return _link.Other != null && _link.Other.Connection != null ? UserPresence.Online : UserPresence.Offline;
        }

        static Link AddLink(User _user, string _strName, RosterEntryType _type, RosterEntryStatus _status)
        {
            Link link = new Link { Entry = new RosterEntry(slNextEntryId++, _strName, _type, _status) };
            _user.LinksByEntryId[link.Entry.Id] = link;
            return link;
        }

        static void PushAdded(User _user, Link _link)
        {
            Send(_user, m => { m.Write((byte)MasterServerMessageType.AddedRosterEntry); _link.Entry.Serialize(m); m.Write((byte)PresenceOf(_link)); });
        }

        //----------------------------------------------------------------------
        static void Handle(NetIncomingMessage _msg)
        {
            switch (_msg.MessageType)
            {
                case NetIncomingMessageType.ConnectionApproval:
                    string strUsername = _msg.ReadString();
                    string strPassword = _msg.ReadString();
                    User user;
                    if (!saUsers.TryGetValue(strUsername, out user) || user.Password != strPassword)
                    {
                        _msg.SenderConnection.Deny("Invalid username or password");
                        break;
                    }
                    if (user.Connection != null) user.Connection.Disconnect("Logged in from another place");
                    user.Connection = _msg.SenderConnection;
                    _msg.SenderConnection.Tag = user;

                    NetOutgoingMessage hail = sServer.CreateMessage();
                    hail.Write((ushort)Protocol.Release);
                    hail.Write((byte)UserAccountType.Free);
                    _msg.SenderConnection.Approve(hail);
                    break;

                case NetIncomingMessageType.StatusChanged:
                    NetConnectionStatus status = (NetConnectionStatus)_msg.ReadByte();
                    User changedUser = UserOf(_msg.SenderConnection);
                    if (changedUser == null) break;
                    if (status == NetConnectionStatus.Disconnected)
                    {
                        if (changedUser.Connection != _msg.SenderConnection) break;
                        changedUser.Connection = null;
                    }
                    else if (status != NetConnectionStatus.Connected) break;

                    UserPresence presence = status == NetConnectionStatus.Connected ? UserPresence.Online : UserPresence.Offline;
                    foreach (Link link in changedUser.LinksByEntryId.Values.Where(x => x.Other != null))
                    {
                        Send(link.Other, m => { m.Write((byte)MasterServerMessageType.UpdatedRosterEntry); m.Write(link.OtherEntryId); m.Write((byte)presence); });
                    }
                    break;

                case NetIncomingMessageType.Data:
                    HandleData(UserOf(_msg.SenderConnection), (MasterServerMessageType)_msg.ReadByte(), _msg.ReadUInt16(), _msg);
                    break;
            }
        }

        static void HandleData(User _user, MasterServerMessageType _type, ushort _uiTicket, NetIncomingMessage _msg)
        {
            switch (_type)
            {
                case MasterServerMessageType.LiveProjectListRequest:
                    ProjectFilter filter = (ProjectFilter)_msg.ReadByte();
                    List<string[]> lProjects = ReadLiveProjects(filter);
                    Send(_user, m =>
                    {
                        m.Write((byte)MasterServerMessageType.LiveProjectList);
                        m.Write(_uiTicket);
                        m.Write((ushort)0);
                        m.Write((byte)lProjects.Count);
                        foreach (string[] project in lProjects)
                        {
                            m.Write(new Guid(project[0]).ToByteArray());
                            m.Write(project[1]);
                            m.Write(int.Parse(project[2]));
                            m.Write(saLaunchTicksByGuid[project[0]]);
                            m.Write(byte.Parse(project[3]));
                            m.Write(project[4]);
                            m.Write(byte.Parse(project[5]));
                            m.Write(project.Length > 9 ? project[9] : "");
                            m.Write(ushort.Parse(project[7]));
                            m.Write(ushort.Parse(project[8]));
                        }
                    });
                    break;

                case MasterServerMessageType.ServerIntroduction:
                    // No NAT introduction here: the client connects directly
                    Send(_user, m => { m.Write((byte)MasterServerMessageType.ServerIntroduction); m.Write(_uiTicket); m.Write((byte)0); });
                    break;

                case MasterServerMessageType.ServerAuthenticationKey:
                    IPEndPoint serverEndPoint = _msg.ReadIPEndPoint();
                    string strServerToken = _msg.ReadString();
                    string strKey;
                    using (HMACSHA256 hmac = new HMACSHA256(saKeySecret))
                    {
                        strKey = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(_user.Name + "|" + serverEndPoint + "|" + strServerToken))).Replace("-", "");
                    }
                    Send(_user, m => { m.Write((byte)MasterServerMessageType.ServerAuthenticationKey); m.Write(_uiTicket); m.Write((byte)1); m.Write(strKey); });
                    break;

                case MasterServerMessageType.OnlinePlayersCount:
                    uint uiCount = (uint)saUsers.Values.Count(x => x.Connection != null);
                    Send(_user, m => { m.Write((byte)MasterServerMessageType.OnlinePlayersCount); m.Write(_uiTicket); m.Write(uiCount); });
                    break;

                case MasterServerMessageType.FetchRoster:
                    Roster roster = new Roster();
                    foreach (Link link in _user.LinksByEntryId.Values)
                    {
                        roster.Entries.Add(link.Entry);
                        roster.PresencesById[link.Entry.Id] = PresenceOf(link);
                    }
                    MemoryStream stream = new MemoryStream();
                    roster.Serialize(new BinaryWriter(stream));
                    byte[] rosterBytes = stream.ToArray();
                    Send(_user, m => { m.Write((byte)MasterServerMessageType.FetchRosterResponse); m.Write(_uiTicket); m.Write(rosterBytes.Length); m.Write(rosterBytes); });
                    break;

                case MasterServerMessageType.AddRosterEntry:
                    RosterEntryType entryType = (RosterEntryType)_msg.ReadByte();
                    string strName = _msg.ReadString();
                    bool bAdded = AddRosterEntry(_user, entryType, strName);
                    Send(_user, m => { m.Write((byte)MasterServerMessageType.AddRosterEntryResponse); m.Write(_uiTicket); m.Write(bAdded); });
                    break;

                case MasterServerMessageType.ConfirmRosterEntry:
                    long lConfirmedId = _msg.ReadInt64();
                    Link confirmed;
                    if (_user.LinksByEntryId.TryGetValue(lConfirmedId, out confirmed) && confirmed.IsRequested && confirmed.Other != null)
                    {
                        confirmed.IsRequested = false;
                        confirmed.Entry.Status = RosterEntryStatus.Confirmed;
                        Link otherLink = confirmed.Other.LinksByEntryId[confirmed.OtherEntryId];
                        otherLink.Entry.Status = RosterEntryStatus.Confirmed;
                        Send(_user, m => { m.Write((byte)MasterServerMessageType.ConfirmedRosterEntry); m.Write(lConfirmedId); });
                        Send(confirmed.Other, m => { m.Write((byte)MasterServerMessageType.ConfirmedRosterEntry); m.Write(otherLink.Entry.Id); });
                    }
                    Send(_user, m => { m.Write((byte)MasterServerMessageType.ConfirmRosterEntryResponse); m.Write(_uiTicket); m.Write(lConfirmedId); });
                    break;

                case MasterServerMessageType.RemoveRosterEntry:
                    long lRemovedId = _msg.ReadInt64();
                    Link removed;
                    if (_user.LinksByEntryId.TryGetValue(lRemovedId, out removed))
                    {
                        _user.LinksByEntryId.Remove(lRemovedId);
                        Send(_user, m => { m.Write((byte)MasterServerMessageType.RemovedRosterEntry); m.Write(lRemovedId); });
                        if (removed.Other != null && removed.Other.LinksByEntryId.Remove(removed.OtherEntryId))
                        {
                            Send(removed.Other, m => { m.Write((byte)MasterServerMessageType.RemovedRosterEntry); m.Write(removed.OtherEntryId); });
                        }
                    }
                    Send(_user, m => { m.Write((byte)MasterServerMessageType.RemoveRosterEntryResponse); m.Write(_uiTicket); m.Write(lRemovedId); });
                    break;

                case MasterServerMessageType.SendChatMessage:
                    long lEntryId = _msg.ReadInt64();
                    string strText = _msg.ReadString();
                    Link chatLink;
                    bool bDelivered = false;
                    if (_user.LinksByEntryId.TryGetValue(lEntryId, out chatLink) && chatLink.Entry.Status == RosterEntryStatus.Confirmed)
                    {
                        List<KeyValuePair<User, long>> lRecipients = new List<KeyValuePair<User, long>> { new KeyValuePair<User, long>(_user, lEntryId) };
                        if (chatLink.Other != null) lRecipients.Add(new KeyValuePair<User, long>(chatLink.Other, chatLink.OtherEntryId));
                        if (chatLink.Group != null)
                        {
                            lRecipients = saUsers.Values.SelectMany(u => u.LinksByEntryId.Values.Where(l => l.Group == chatLink.Group).Select(l => new KeyValuePair<User, long>(u, l.Entry.Id))).ToList();
                        }

                        foreach (KeyValuePair<User, long> recipient in lRecipients)
                        {
                            bDelivered |= recipient.Key != _user && recipient.Key.Connection != null;
                            Send(recipient.Key, m => { m.Write((byte)MasterServerMessageType.ChatMessageReceived); m.Write(recipient.Value); m.Write(_user.Name); m.Write(strText); });
                        }
                    }
                    Send(_user, m => { m.Write((byte)MasterServerMessageType.SendChatMessageResponse); m.Write(_uiTicket); m.Write(bDelivered); });
                    break;
            }
        }

        static bool AddRosterEntry(User _user, RosterEntryType _type, string _strName)
        {
            if (_type == RosterEntryType.MultiPersonChat)
            {
                if (string.IsNullOrWhiteSpace(_strName) || _user.LinksByEntryId.Values.Any(x => x.Group == _strName)) return false;
                Link groupLink = AddLink(_user, _strName, _type, RosterEntryStatus.Confirmed);
                groupLink.Group = _strName;
                PushAdded(_user, groupLink);
                return true;
            }

            User friend;
            if (!saUsers.TryGetValue(_strName, out friend) || friend == _user || _user.LinksByEntryId.Values.Any(x => x.Other == friend)) return false;

            Link link = AddLink(_user, friend.Name, _type, RosterEntryStatus.Pending);
            Link friendLink = AddLink(friend, _user.Name, _type, RosterEntryStatus.Pending);
            link.Other = friend;
            link.OtherEntryId = friendLink.Entry.Id;
            friendLink.Other = _user;
            friendLink.OtherEntryId = link.Entry.Id;
            friendLink.IsRequested = true;
            PushAdded(_user, link);
            PushAdded(friend, friendLink);
            return true;
        }

        // Each line of the live projects file: guid|host|port|project type byte|name|membership policy byte|featured 0/1|online members|members|description
        static List<string[]> ReadLiveProjects(ProjectFilter _filter)
        {
            List<string[]> lProjects = new List<string[]>();
            if (!File.Exists(sstrLiveProjectsPath)) return lProjects;

            foreach (string strLine in File.ReadAllLines(sstrLiveProjectsPath))
            {
                string[] project = strLine.Split('|');
                if (project.Length < 9) continue;
                if (!saLaunchTicksByGuid.ContainsKey(project[0])) saLaunchTicksByGuid[project[0]] = DateTime.UtcNow.Ticks;
                bool bKeep = _filter == ProjectFilter.All || _filter == ProjectFilter.None
                    || (_filter == ProjectFilter.Featured && project[6] == "1")
                    || (_filter == ProjectFilter.Game && project[3] == "0")
                    || (_filter == ProjectFilter.Movie && project[3] == "1");
                if (bKeep && lProjects.Count < 255) lProjects.Add(project);
            }
            return lProjects;
        }
    }
}
