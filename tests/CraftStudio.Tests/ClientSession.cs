using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using CraftStudio.Panes;
using CraftStudio.Project;
using CraftStudioCommon;
using CraftStudioCommon.Project;
using CraftStudioCommon.ProjectData;
using NuclearWinter.UI;
using static CraftStudio.Tests.TestHelpers;
using Forms = System.Windows.Forms;

namespace CraftStudio.Tests
{
    // A data folder (AppData = $XDG_CONFIG_HOME under Mono) whose user is alice, the project server stand-in started on its
    // settings, and the client started in it: a test runs the client with RunClient and acts from its frames.
    public abstract class ClientSession : IDisposable
    {
        /// <summary>
        /// A fresh folder per session; the "N" format gives 32 hex digits with no dashes, so the
        /// name is one plain path segment.
        /// </summary>
        protected readonly string mstrAppData = Path.Combine(Path.GetTempPath(), "craftstudio-" + Guid.NewGuid().ToString("N"));
        readonly int miPort = FreePort();
        readonly Process mServerProcess;
        internal readonly CraftStudioClient mGame;
        internal ProjectPane mPane;

        protected ClientSession()
        {
            string strDataPath = CreateDataFolder(mstrAppData, "alice");
            new ServerSettings { Port = miPort }.WriteToFile(Path.Combine(strDataPath, "ServerManagerSettings.cfg"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mstrAppData);
            mServerProcess = StartStandIn("CraftStudioServer.exe");
            mGame = new CraftStudioClient(true);
        }

        public void Dispose()
        {
            mGame.Dispose();
            Stop(mServerProcess);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            // A file still held open must not fail the test, so a delete that throws IOException
            // is ignored.
            try { Directory.Delete(mstrAppData, true); } catch (IOException) { }
        }

        protected void RunClient(Action _test)
        {
            Run(mGame, _test);
        }

        // A project created on the server as the browse-server and create-project popups do, opened as the main menu opens a listed project
        protected void OpenNewProject()
        {
            UIManager manager = mGame.UIManager;
            bool bConnected = false;
            // Set before Connect, so an answer that comes quickly is not missed.
            manager.QueryClient.ConnectedHandler = _bIsAdministrator => bConnected = true;
            manager.QueryClient.Connect("127.0.0.1", miPort);
            Until(() => bConnected);
            // Guid.Empty stands for "no answer yet", so the wait below ends only once the server
            // has given the new project's Guid.
            Guid projectGuid = Guid.Empty;
            manager.QueryClient.CreateProject(ProjectType.Game, "Test", "", ProjectMembershipPolicy.Open, ProjectMember.MemberRole.Member, "", (_uiTicket, _guid) => projectGuid = _guid);
            Until(() => projectGuid != Guid.Empty);

            ProjectListEntry entry = new ProjectListEntry(new ProjectAddress("127.0.0.1", miPort, projectGuid), ProjectType.Game, "Test");
            mGame.ProjectEntries.Add(entry);
            // Both the list and its Guid index are filled, as the client keeps them side by side.
            mGame.ProjectEntriesByGuid[projectGuid] = entry;
            manager.MainMenu.AppendProjectEntry(entry);
            // Setting the active entry is what adds the pane that the next line looks up by Guid;
            // the indexer throws if it is not there.
            manager.MainMenu.ActiveProjectEntry = entry;
            mPane = manager.ProjectPanes[projectGuid];
            Until(() => mPane.HasReceivedProjectEntryList && mPane.CanEditAssets);
        }

        // A new asset created as the create-asset popup does
        protected ushort CreateAsset(ProjectEntryType _type, string _strName, object _data = null)
        {
            // ushort.MaxValue stands for "no answer yet".
            ushort uiAssetId = ushort.MaxValue;
            mPane.Client.CreateProjectEntry(ProjectEntry.kuiRootEntryId, _strName, _type, _data, (_uiTicket, _uiEntryId) => uiAssetId = _uiEntryId);
            // Also waits for the entry in the local project, so a caller can look it up by id as
            // soon as this returns.
            Until(() => uiAssetId != ushort.MaxValue && mPane.Project.EntriesById.ContainsKey(uiAssetId));
            return uiAssetId;
        }

        // The asset's tab, opened as the asset tree opens it, once its data has come
        internal T OpenAsset<T>(ushort _uiAssetId, Func<T, bool> _isLoaded) where T : AssetTabChannel
        {
            mPane.OpenAssetTab((ProjectAssetEntry)mPane.Project.EntriesById[_uiAssetId]);
            // OpenAssetTab has added the channel under the asset's id; the cast fails if T is not
            // that tab's type.
            T tab = (T)mPane.AssetChannels[_uiAssetId];
            Until(() => _isLoaded(tab));
            return tab;
        }

        // The server's current data of the asset, as a second download gets it
        internal T Download<T>(ushort _uiAssetId) where T : Asset
        {
            byte[] data = null;
            mPane.Client.DownloadAsset(_uiAssetId, null, (_uiId, _uiRevisionId, _data, _uiTicket) => data = _data);
            Until(() => data != null);
            return (T)Asset.Deserialize(_uiAssetId, data);
        }

        // The widgets of the top-most popup, or else of the screen, that a click reaches
        internal IEnumerable<T> Shown<T>() where T : Widget
        {
            // A popup takes every click, so while one is shown only its widgets count.
            return Widgets<T>(mGame.UIManager.TopMostPopup ?? (Widget)mGame.UIManager.MenuScreen.Root);
        }

        // The first shown widget that matches, once the frames have laid it out
        internal T Find<T>(Func<T, bool> _match) where T : Widget
        {
            T widget = null;
            // The search is run again each frame until layout has produced a match.
            Until(() => (widget = Shown<T>().FirstOrDefault(_match)) != null);
            return widget;
        }

        // Runs _action in the next frame where input is handled: after the network is read, before the widgets update
        internal void InFrame(Action _action)
        {
            FrameAction frameAction = new FrameAction(mGame.UIManager.MenuScreen, _action);
            // Added as the root's first child, ahead of the widgets already there.
            mGame.UIManager.MenuScreen.Root.AddChild(frameAction, 0);
            // The widget removes itself when it runs, so a null Parent means the action has been
            // done.
            Until(() => frameAction.Parent == null);
        }

        class FrameAction : Widget
        {
            readonly Action mAction;

            public FrameAction(Screen _screen, Action _action) : base(_screen)
            {
                mAction = _action;
                // Hidden so that it is never drawn.
                Visible = false;
            }

            public override void Update(float _fElapsedTime)
            {
                // Removed before the action runs, so it runs only once, and the wait in InFrame
                // still ends if the action throws.
                Parent.RemoveChild(this);
                mAction();
            }
        }

        internal void Say(string _strText)
        {
            // Found by its placeholder in the current culture, so this follows a change of
            // language.
            EditBox chatEditBox = Find<EditBox>(x => x.PlaceholderText == i18n.Common.TypeToChat);
            chatEditBox.Text = _strText;
            // Calls the handler directly, as pressing Enter would.
            chatEditBox.ValidateHandler(chatEditBox);
        }

        // Bob: a second member with his own client program (not run, shown nothing), his project client running with alice's frames
        internal CraftStudio.Project.Client ConnectBob()
        {
            string strBobAppData = Path.Combine(mstrAppData, "bob");
            CreateDataFolder(strBobAppData, "bob");
            // Switched only around bob's constructor, so his client reads his own folder; it is
            // switched back right away so alice's side keeps hers.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", strBobAppData);
            CraftStudioClient bobGame = new CraftStudioClient(true);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mstrAppData);

            // The proxy answers every IProjectHandler call with a null return and no out
            // arguments, so bob's client shows nothing.
            CraftStudio.Project.Client bob = new CraftStudio.Project.Client((IProjectHandler)new ShownNothing().GetTransparentProxy(), bobGame);
            bob.ConnectedHandler = _bIsAdministrator => bob.OpenProject(mPane.Project.GUID);
            bob.Connect("127.0.0.1", miPort, mPane.Project.GUID);
            // A Windows Forms timer ticks on the thread that created it, so bob's client updates
            // on the thread running alice's frames; 10 ms matches the 0.01 s passed to Update.
            Forms.Timer timer = new Forms.Timer { Interval = 10 };
            timer.Tick += (_sender, _args) => bob.Update(0.01f);
            timer.Start();
            // Stopped on alice's exit, because nothing else disposes bob's timer, client or
            // program.
            mGame.Exiting += (_sender, _args) => { timer.Dispose(); bob.Reset(); bobGame.Dispose(); };
            // Waits for bob to be listed and for his client to know the same member id, so that
            // both sides agree on who he is.
            Until(() => mPane.Project.MembersByName.ContainsKey("bob") && bob.MemberId == mPane.Project.MembersByName["bob"].Id);
            return bob;
        }

        class ShownNothing : RealProxy
        {
            public ShownNothing() : base(typeof(IProjectHandler)) { }

            public override IMessage Invoke(IMessage _msg)
            {
                return new ReturnMessage(null, null, 0, null, (IMethodCallMessage)_msg);
            }
        }
    }
}
