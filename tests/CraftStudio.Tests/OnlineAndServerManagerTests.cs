using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using CraftStudioCommon;
using CraftStudioMasterCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using Xunit;
using static CraftStudio.Tests.TestHelpers;

namespace CraftStudio.Tests
{
    // The client's MasterClient against the master stand-in (child process on a free loopback port), and the server manager's
    // local server. Runs in ClientStartTests' (implicit) collection: both set XDG_CONFIG_HOME, which the local server reads.
    [Collection("AppData")]
    public class OnlineAndServerManagerTests : IDisposable
    {
        readonly string mstrTempPath = Path.Combine(Path.GetTempPath(), "craftstudio-online-" + Guid.NewGuid().ToString("N"));
        readonly string mstrOldHost = Environment.GetEnvironmentVariable("CRAFTSTUDIO_MASTER_HOST");
        readonly string mstrOldPort = Environment.GetEnvironmentVariable("CRAFTSTUDIO_MASTER_PORT");
        readonly List<MasterClient> mlClients = new List<MasterClient>();
        object mServerManager;
        Process mMasterProcess;

        class RosterRecorder : IRosterHandler
        {
            public List<RosterEntry> Added = new List<RosterEntry>();
            public List<long> Confirmed = new List<long>();
            public List<string> Messages = new List<string>();
            public void OnRosterEntryAdded(RosterEntry _entry, UserPresence _presence) { Added.Add(_entry); }
            public void OnRosterEntryConfirmed(long _userId) { Confirmed.Add(_userId); }
            public void OnRosterEntryRemoved(long _userId) { }
            public void OnUserPresenceUpdated(long _userId, UserPresence _presence) { }
            public void OnChatMessageReceived(long _rosterEntryId, string _strUsername, string _strText) { Messages.Add(_rosterEntryId + " " + _strUsername + " " + _strText); }
        }

        public OnlineAndServerManagerTests()
        {
            Directory.CreateDirectory(mstrTempPath);
            Environment.SetEnvironmentVariable("CRAFTSTUDIO_MASTER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("CRAFTSTUDIO_MASTER_PORT", FreePort().ToString());
        }

        public void Dispose()
        {
            foreach (MasterClient client in mlClients) client.Disconnect();
            if (mMasterProcess != null && !mMasterProcess.HasExited)
            {
                mMasterProcess.Kill();
                mMasterProcess.WaitForExit(5000);
            }
            if (mServerManager != null) Call(mServerManager, "OnExiting");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("CRAFTSTUDIO_MASTER_HOST", mstrOldHost);
            Environment.SetEnvironmentVariable("CRAFTSTUDIO_MASTER_PORT", mstrOldPort);
            try { Directory.Delete(mstrTempPath, true); } catch (IOException) { }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        void StartMaster()
        {
            string strAccounts = Path.Combine(mstrTempPath, "accounts.txt");
            File.WriteAllLines(strAccounts, new[] { "alice pw-a", "bob pw-b" });
            string strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CraftStudioMasterServer.exe");
            string strArgs = "--port=" + Environment.GetEnvironmentVariable("CRAFTSTUDIO_MASTER_PORT") + " --accounts=\"" + strAccounts + "\"";
            bool bMono = Type.GetType("Mono.Runtime") != null;
            var startInfo = bMono ? new ProcessStartInfo("mono", "\"" + strExe + "\" " + strArgs) : new ProcessStartInfo(strExe, strArgs);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            mMasterProcess = Process.Start(startInfo);
            var readLine = mMasterProcess.StandardOutput.ReadLineAsync();
            Assert.True(readLine.Wait(10000) && readLine.Result != null && readLine.Result.Contains("listening"), "master stand-in did not start");
        }

        MasterClient NewClient(string _strUsername, string _strPassword, IRosterHandler _rosterHandler = null)
        {
            string strDataPath = Path.Combine(mstrTempPath, _strUsername);
            Directory.CreateDirectory(strDataPath);
            File.WriteAllLines(Path.Combine(strDataPath, Authentication.FileName), new[] { _strUsername, _strPassword });
            CraftStudioClient game = (CraftStudioClient)FormatterServices.GetUninitializedObject(typeof(CraftStudioClient));
            SetProperty(game, "Authentication", new Authentication(strDataPath));
            var client = new MasterClient(game, false) { RosterHandler = _rosterHandler };
            mlClients.Add(client);
            return client;
        }

        void PumpUntil(Func<bool> _condition, float _fElapsedTime = 0.05f)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!_condition() && stopwatch.ElapsedMilliseconds < 10000)
            {
                foreach (MasterClient client in mlClients) client.Update(_fElapsedTime);
                Thread.Sleep(10);
            }
            Assert.True(_condition());
        }

        [Fact]
        public void SignInAnswersTheUnpaidAccountType()
        {
            StartMaster();
            UserAccountType? accountType = null;
            MasterClient client = NewClient("alice", "pw-a");
            client.ConnectedHandler = _type => accountType = _type;

            PumpUntil(() => accountType != null);
            Assert.Equal(UserAccountType.Free, accountType);
            Assert.True(client.IsConnected);
            Assert.False(client.OfflineMode);
        }

        [Fact]
        public void FriendRequestConfirmationAndChatReachTheOtherUser()
        {
            StartMaster();
            var aliceRoster = new RosterRecorder();
            var bobRoster = new RosterRecorder();
            MasterClient alice = NewClient("alice", "pw-a", aliceRoster);
            MasterClient bob = NewClient("bob", "pw-b", bobRoster);
            PumpUntil(() => alice.IsConnected && bob.IsConnected);

            bool? bAdded = null;
            alice.AddRosterEntry(RosterEntryType.Friend, "bob", (_ticket, _bSuccess) => bAdded = _bSuccess);
            PumpUntil(() => bAdded != null && bobRoster.Added.Count == 1 && aliceRoster.Added.Count == 1);
            Assert.True(bAdded);
            RosterEntry bobsEntry = bobRoster.Added[0];
            RosterEntry alicesEntry = aliceRoster.Added[0];
            Assert.Equal("alice", bobsEntry.Name);
            Assert.Equal(RosterEntryStatus.Pending, bobsEntry.Status);

            bob.ConfirmRosterEntry(bobsEntry.Id, (_ticket, _lId) => { });
            PumpUntil(() => aliceRoster.Confirmed.Count == 1);
            Assert.Equal(alicesEntry.Id, aliceRoster.Confirmed[0]);

            alice.SendChatMessage(alicesEntry.Id, "hello bob", (_ticket, _bDelivered) => { });
            PumpUntil(() => bobRoster.Messages.Count == 1);
            Assert.Equal(bobsEntry.Id + " alice hello bob", bobRoster.Messages[0]);
        }

        [Fact]
        public void ThreeFailedAttemptsGoOffline()
        {
            bool bWentOffline = false;
            MasterClient client = NewClient("alice", "pw-a");
            client.GoOfflineHandler = () => bWentOffline = true;

            PumpUntil(() => bWentOffline, 100f);
            Assert.True(client.OfflineMode);
        }
    
        static object Call(object _target, string _strName, params object[] _args)
        {
            return _target.GetType().GetMethod(_strName).Invoke(_target, _args);
        }

        static bool IsListening(int _iPort)
        {
            try { using (new TcpClient("127.0.0.1", _iPort)) return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void LocalServerStartsIsRestartedWhenItDiesAndStops()
        {
            // The local server reads its port from AppData/CraftStudio/ServerManagerSettings.cfg
            string strDataPath = Path.Combine(mstrTempPath, "CraftStudio");
            Directory.CreateDirectory(strDataPath);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mstrTempPath);
            var settings = new ServerSettings { Port = FreePort() };
            settings.WriteToFile(Path.Combine(strDataPath, "ServerManagerSettings.cfg"));

            Type gameType = Type.GetType("CraftStudio.CraftStudioServerManager, CraftStudioServerManager", true);
            object game = FormatterServices.GetUninitializedObject(gameType);
            UIFont font = new UIFont(new ContentManager(null).Load<SpriteFont>("Fonts/MediumFont"), 20, 0);
            SetField(game, "ServerManagerPath", AppDomain.CurrentDomain.BaseDirectory);
            SetField(game, "DataPath", strDataPath);
            SetProperty(game, "Settings", settings);
            SetProperty(game, "MediumMonoFont", font);
            SetProperty(game, "UIStyle", new Style() { SmallFont = font, MediumFont = font, LargeFont = font });
            // A device with a viewport only, for the screen's layout
            var graphics = (GraphicsDeviceManager)FormatterServices.GetUninitializedObject(typeof(GraphicsDeviceManager));
            var device = (GraphicsDevice)FormatterServices.GetUninitializedObject(typeof(GraphicsDevice));
            device.Viewport = new Viewport(0, 0, 800, 600);
            SetProperty(graphics, "GraphicsDevice", device);
            SetField(game, "GraphicsManager", graphics);
            object manager = mServerManager = Activator.CreateInstance(gameType.Assembly.GetType("CraftStudio.MainMenuManager", true), game);
            Func<bool> isRunning = () => (bool)manager.GetType().GetProperty("IsLocalServerRunning").GetValue(manager);

            Call(manager, "StartLocalServer");
            Process first = (Process)GetField(manager, "mServerProcess");
            PumpUntil(() => IsListening(settings.Port));

            first.Kill();
            first.WaitForExit(5000);
            var stopwatch = Stopwatch.StartNew();
            while (!(isRunning() && IsListening(settings.Port)) && stopwatch.ElapsedMilliseconds < 10000)
            {
                Call(manager, "Update", 0.1f);
                Thread.Sleep(50);
            }
            Process second = (Process)GetField(manager, "mServerProcess");
            Assert.NotEqual(first.Id, second.Id);
            Assert.True(IsListening(settings.Port));

            Call(manager, "StopLocalServer");
            Assert.True(second.HasExited);
            Assert.False(isRunning());
        }
    }
}
