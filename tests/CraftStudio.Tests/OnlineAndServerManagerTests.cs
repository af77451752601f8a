using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using CraftStudioCommon;
using CraftStudioMasterCommon;
using NuclearWinter;
using Xunit;
using static CraftStudio.Tests.TestHelpers;

namespace CraftStudio.Tests
{
    // The client's MasterClient against the master stand-in (child process on a free loopback port), and the server manager's
    // local server. Every client has its own data folder (AppData = $XDG_CONFIG_HOME under Mono).
    [Collection("AppData")]
    public class OnlineAndServerManagerTests : IDisposable
    {
        readonly string mstrAppData = Path.Combine(Path.GetTempPath(), "craftstudio-online-" + Guid.NewGuid().ToString("N"));
        readonly string mstrMasterPort = FreePort().ToString();
        /// <summary>
        /// Every client created is kept here so that PumpUntil and Dispose reach all of them.
        /// </summary>
        readonly List<CraftStudioClient> mlGames = new List<CraftStudioClient>();
        Process mMasterProcess;

        /// <summary>
        /// Records roster callbacks so a test can wait on their counts; removals and presence
        /// updates are ignored.
        /// </summary>
        class RosterRecorder : IRosterHandler
        {
            public List<RosterEntry> Added = new List<RosterEntry>();
            public List<long> Confirmed = new List<long>();
            public List<string> Messages = new List<string>();
            public void OnRosterEntryAdded(RosterEntry _entry, UserPresence _presence) { Added.Add(_entry); }
            public void OnRosterEntryConfirmed(long _userId) { Confirmed.Add(_userId); }
            public void OnRosterEntryRemoved(long _userId) { }
            public void OnUserPresenceUpdated(long _userId, UserPresence _presence) { }
            /// <summary>
            /// The entry id is kept in the text, so assertions can check which roster entry a
            /// message came through.
            /// </summary>
            public void OnChatMessageReceived(long _rosterEntryId, string _strUsername, string _strText) { Messages.Add(_rosterEntryId + " " + _strUsername + " " + _strText); }
        }

        public OnlineAndServerManagerTests()
        {
            Environment.SetEnvironmentVariable("CRAFTSTUDIO_MASTER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("CRAFTSTUDIO_MASTER_PORT", mstrMasterPort);
        }

        public void Dispose()
        {
            foreach (CraftStudioClient game in mlGames) game.Dispose();
            foreach (CraftStudioClient game in mlGames) game.MasterClient.Disconnect();
            Stop(mMasterProcess);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("CRAFTSTUDIO_MASTER_HOST", null);
            Environment.SetEnvironmentVariable("CRAFTSTUDIO_MASTER_PORT", null);
            try { Directory.Delete(mstrAppData, true); } catch (IOException) { }
        }

        void StartMaster()
        {
            string strAccounts = Path.Combine(mstrAppData, "accounts.txt");
            Directory.CreateDirectory(mstrAppData);
            // Each line holds a user name and a password, separated by a space.
            File.WriteAllLines(strAccounts, new[] { "alice pw-a", "bob pw-b" });
            // The accounts path is quoted so that spaces in the temp path stay in one argument.
            mMasterProcess = StartStandIn("CraftStudioMasterServer.exe", "--port=" + mstrMasterPort + " --accounts=\"" + strAccounts + "\"");
        }

        // A user's client program, started online in its own data folder
        CraftStudioClient NewGame(string _strUsername, string _strPassword)
        {
            string strAppData = Path.Combine(mstrAppData, _strUsername);
            CreateDataFolder(strAppData, _strUsername, _strPassword);
            // The variable is set just before each client is built, so that the client gets this
            // user's data folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", strAppData);
            // False starts the client online, so it connects to the master.
            CraftStudioClient game = new CraftStudioClient(false);
            mlGames.Add(game);
            return game;
        }

        // The master clients of programs not run, updated by hand
        void PumpUntil(Func<bool> _condition, float _fElapsedTime = 0.05f)
        {
            Until(() =>
            {
                // Each pass updates every master client, so an exchange between two users moves
                // forward on both sides.
                foreach (CraftStudioClient game in mlGames) game.MasterClient.Update(_fElapsedTime);
                return _condition();
            });
        }

        [Fact]
        public void SignInGivesTheAccountTypeTheMasterAnswers()
        {
            StartMaster();
            CraftStudioClient game = NewGame("alice", "pw-a");
            // Set to Premium beforehand, so that a Free result can only come from the master's
            // answer.
            game.Authentication.AccountType = UserAccountType.Premium;
            Run(game, () =>
            {
                Until(() => game.MasterClient.IsConnected && !game.Authentication.IsPremium);
                Assert.False(game.MasterClient.OfflineMode);
                Assert.Equal(UserAccountType.Free, game.Authentication.AccountType);
            });
        }

        [Fact]
        public void FriendRequestConfirmationAndChatReachTheOtherUser()
        {
            StartMaster();
            var aliceRoster = new RosterRecorder();
            var bobRoster = new RosterRecorder();
            MasterClient alice = NewGame("alice", "pw-a").MasterClient;
            MasterClient bob = NewGame("bob", "pw-b").MasterClient;
            alice.RosterHandler = aliceRoster;
            bob.RosterHandler = bobRoster;
            // Both users must be signed in before one of them can send a request.
            PumpUntil(() => alice.IsConnected && bob.IsConnected);

            bool? bAdded = null;
            alice.AddRosterEntry(RosterEntryType.Friend, "bob", (_ticket, _bSuccess) => bAdded = _bSuccess);
            // Waits for the request callback and for the new entry on both sides.
            PumpUntil(() => bAdded != null && bobRoster.Added.Count == 1 && aliceRoster.Added.Count == 1);
            Assert.True(bAdded);
            RosterEntry bobsEntry = bobRoster.Added[0];
            RosterEntry alicesEntry = aliceRoster.Added[0];
            Assert.Equal("alice", bobsEntry.Name);
            Assert.Equal(RosterEntryStatus.Pending, bobsEntry.Status);

            // The receiver confirms the pending entry by its own id, and the sender is then
            // notified with the id of its own entry.
            bob.ConfirmRosterEntry(bobsEntry.Id, (_ticket, _lId) => { });
            PumpUntil(() => aliceRoster.Confirmed.Count == 1);
            Assert.Equal(alicesEntry.Id, aliceRoster.Confirmed[0]);

            alice.SendChatMessage(alicesEntry.Id, "hello bob", (_ticket, _bDelivered) => { });
            PumpUntil(() => bobRoster.Messages.Count == 1);
            // The receiver sees the message under its own entry id for the sender.
            Assert.Equal(bobsEntry.Id + " alice hello bob", bobRoster.Messages[0]);
        }

        [Fact]
        public void ThreeFailedAttemptsGoOffline()
        {
            // No master is started in this test, so connection attempts find nothing listening.
            bool bWentOffline = false;
            MasterClient client = NewGame("alice", "pw-a").MasterClient;
            client.GoOfflineHandler = () => bWentOffline = true;

            // A large elapsed time on each update moves through any retry waits quickly.
            PumpUntil(() => bWentOffline, 100f);
            Assert.True(client.OfflineMode);
        }

        static bool IsListening(int _iPort)
        {
            // A successful TCP connect means something is listening on the port.
            try { using (new TcpClient("127.0.0.1", _iPort)) return true; }
            catch (SocketException) { return false; }
        }

        // The project server that the manager started: a child of this process running CraftStudioServer.exe
        static Process LocalServer()
        {
            string strParentId = Process.GetCurrentProcess().Id.ToString();
            foreach (string strFolder in Directory.GetDirectories("/proc"))
            {
                // Processes can exit or be unreadable during the scan; those errors skip the
                // entry.
                try
                {
                    // In /proc/<pid>/stat the command name sits in parentheses and may contain
                    // spaces. Reading past the last ')' plus a space leaves the state at index 0
                    // and the parent pid at index 1.
                    string strStat = File.ReadAllText(Path.Combine(strFolder, "stat"));
                    if (strStat.Substring(strStat.LastIndexOf(')') + 2).Split(' ')[1] == strParentId && File.ReadAllText(Path.Combine(strFolder, "cmdline")).Contains("CraftStudioServer.exe"))
                        return Process.GetProcessById(int.Parse(Path.GetFileName(strFolder)));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }
            // Null while no such child exists yet, so callers keep polling through Until.
            return null;
        }

        [Fact]
        public void LocalServerStartsIsRestartedWhenItDiesAndStopsOnExit()
        {
            // The local server reads its port from AppData/CraftStudio/ServerManagerSettings.cfg
            string strDataPath = CreateDataFolder(mstrAppData, "alice");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mstrAppData);
            int iPort = FreePort();
            new ServerSettings { Port = iPort }.WriteToFile(Path.Combine(strDataPath, "ServerManagerSettings.cfg"));

            // The manager's own game, started as --local-server starts it (its types are internal: their public members are used by name)
            Assembly serverManager = Assembly.Load("CraftStudioServerManager");
            // The type is internal, so reflection is used. AutoStartLocalServer is static, so the
            // target passed below is null.
            FieldInfo autoStartLocalServer = serverManager.GetType("CraftStudio.Program", true).GetField("AutoStartLocalServer");
            autoStartLocalServer.SetValue(null, true);
            // The current directory is saved here and restored in the finally block.
            string strCurrentDirectory = Environment.CurrentDirectory;
            Process first = null, second = null;
            // The manager is built with the user name as its only constructor argument.
            using (NuclearGame game = (NuclearGame)Activator.CreateInstance(serverManager.GetType("CraftStudio.CraftStudioServerManager", true), "alice"))
            {
                try
                {
                    Run(game, () =>
                    {
                        Answer("Yes"); // On exit: the server is running, exit anyway
                        // Waits until the first server process exists and is accepting connections
                        // on the port.
                        Until(() => (first = LocalServer()) != null && IsListening(iPort));
                        first.Kill();
                        // Waiting for the exit first means that a different process id proves a
                        // restart, not the same process found again.
                        first.WaitForExit(5000);
                        Until(() => (second = LocalServer()) != null && second.Id != first.Id && IsListening(iPort));
                    });
                }
                finally
                {
                    // The static flag is reset even if the run throws.
                    autoStartLocalServer.SetValue(null, false);
                    Environment.CurrentDirectory = strCurrentDirectory;
                }
            }
            // Once the manager is disposed, the restarted server has exited and nothing listens on
            // the port.
            Assert.True(second.HasExited);
            Assert.False(IsListening(iPort));
        }
    }
}
