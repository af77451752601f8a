/*
 * Presents one open project: it owns a project network client, a local copy of the project
 * (metadata, members, entry tree, game controls) and a notebook of tabs. As IProjectHandler it
 * updates that copy from server callbacks and forwards each change to the home tab, the admin tab,
 * the search popup and any open select popups. SetConnectionState moves the pane between
 * connecting, connected and disconnected, while CloseProject sets closed, and keeps the main menu
 * in step. The entry tree is rebuilt only when the entry list completes, and many actions wait for
 * that. It also runs the project in a child runtime process and exports it to disk one asset at a
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using NuclearOT;
using CraftStudio.i18n;
using CraftStudio.Project;
using CraftStudio.Project.Popups;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioMasterCommon;

namespace CraftStudio.Panes
{
    class ProjectPane : ManagerPane<UIManager>, IProjectHandler
    {
        public static int siCommunityHubTrashedAssets;

        public CraftStudio.Project.Client Client { get; private set; }
        public CraftStudioCommon.ProjectData.Project Project { get; private set; }
        public ProjectListEntry ListEntry { get; private set; }
        public Notebook Notebook { get; private set; }
        public HomeTab HomeTab { get; private set; }
        public AdminTab AdminTab { get; private set; }
        public RuntimeReportTab RuntimeReportTab { get; private set; }
        public SearchAssetPopup SearchAssetPopup { get; private set; }
        public List<SelectAssetPopup> SelectAssetPopupList { get; private set; }

        /// <summary>
        /// Open asset channels (the asset tabs among them) keyed by asset id; subscriber lists are
        /// keyed by the same id, then by member id, and OnRoomSubscriberListReceived looks up both
        /// with the room's channel id.
        /// </summary>
        public Dictionary<ushort, AssetChannel> AssetChannels { get; private set; }
        public Dictionary<ushort, Dictionary<ushort, AssetSubscriber>> AssetSubscribersByChannel { get; private set; }

        /// <summary>
        /// These three flags are cleared in OnConnecting and set as each list finishes arriving on
        /// the new connection.
        /// </summary>
        public bool HasReceivedProjectEntryList { get; private set; }
        public bool HasReceivedProjectMemberList { get; private set; }
        public bool HasReceivedGameControlsList { get; private set; }
        /// <summary>
        /// Replaced wholesale when the list arrives; the game-control update handlers below index
        /// it directly, so they need that list to have arrived.
        /// </summary>
        Dictionary<ushort, GameControl> mGameControlsById = new Dictionary<ushort, GameControl>();

        /// <summary>
        /// False until connected, with the member list received and this client's own member found
        /// with edit rights.
        /// </summary>
        public bool CanEditAssets
        {
            get
            {
                ProjectMember member;
                return Client.IsConnected && HasReceivedProjectMemberList && Project.MembersById.TryGetValue(Client.MemberId, out member) && member.CanEditAssets;
            }
        }

        /// <summary>
        /// Starts as Disconnected, which is the only state in which Open connects automatically.
        /// </summary>
        MainMenu.ProjectConnectionState mConnectionState = MainMenu.ProjectConnectionState.Disconnected;
        /// <summary>
        /// Entry packs collect here until OnProjectEntryListComplete builds the tree from them.
        /// </summary>
        List<ProjectEntry> mlReceivedEntries = new List<ProjectEntry>();
        Button mConnectButton;

        /// <summary>
        /// At most one runtime runs at a time. Its output lines arrive on reader threads into the
        /// concurrent queue, and the exit flag is set from the Exited event; Update drains both on
        /// the main thread.
        /// </summary>
        Process mRuntimeProcess;
        ConcurrentQueue<string> mlRuntimeOutput = new ConcurrentQueue<string>();
        volatile bool mbRuntimeExited;

        /// <summary>
        /// An export is in progress while mExportPackage is non-null. Assets are downloaded one
        /// after another from the queue, and only the callback carrying muiExportTicketId is acted
        /// on.
        /// </summary>
        Queue<ushort> mlAssetsToExport;
        DataPackage mExportPackage;
        string mstrExportDirectory;
        ushort muiExportTicketId = CraftStudio.Project.Client.InvalidTicketId;

        //----------------------------------------------------------------------
        public ProjectPane(UIManager _manager, ProjectListEntry _projectEntry)
            : base(_manager)
        {
            // The project starts with the cached name and type from the list entry so they show
            // before connecting. InvalidTicketId as startup scene means none; the script API
            // version stays 5 until metadata arrives.
            ListEntry = _projectEntry;
            Project = new CraftStudioCommon.ProjectData.Project();
            Project.GUID = _projectEntry.Address.ProjectGUID;
            Project.Name = _projectEntry.CachedName;
            Project.Type = _projectEntry.CachedType;
            Project.Description = "";
            Project.StartupSceneId = CraftStudio.Project.Client.InvalidTicketId;
            Project.ScriptAPIVersion = 5;
            // Gives every entry type an empty root list, so GetSiblings can index any type before
            // the first list arrives.
            ResetEntries();

            // The client receives this pane as its IProjectHandler, so all server events come back
            // into the methods below.
            Client = new CraftStudio.Project.Client(this, Manager.Game);
            Client.ConnectedHandler = OnConnected;
            Client.DisconnectedHandler = OnDisconnected;

            AssetChannels = new Dictionary<ushort, AssetChannel>();
            AssetSubscribersByChannel = new Dictionary<ushort, Dictionary<ushort, AssetSubscriber>>();
            SelectAssetPopupList = new List<SelectAssetPopup>();

            // Action bar across the top, one button height tall; the notebook below starts 5 units
            // under it.
            BoxGroup actionsGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Start);
            actionsGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            AddChild(actionsGroup);

            Button runButton = new Button(Screen, Common.RunProject, Manager.PlayIcon, Anchor.Start, "");
            runButton.ClickHandler = (Button _button) => { RunProject(); };
            actionsGroup.AddChild(runButton);

            Button updateConnectionButton = new Button(Screen, Common.UpdateProjectConnectionDetails);
            updateConnectionButton.ClickHandler = (Button _button) =>
            {
                // Does nothing unless the master server is connected.
                if (Manager.Game.MasterClient.IsConnected) new UpdateConnectionInfoPopup(this).Open();
            };
            actionsGroup.AddChild(updateConnectionButton);

            // Starts with the Disconnect label; SetConnectionState sets the right label on the
            // first state change.
            mConnectButton = new Button(Screen, Common.Disconnect);
            mConnectButton.ClickHandler = (Button _button) =>
            {
                // Connects only from Disconnected; from any other state, including Closed, the
                // click disconnects.
                if (mConnectionState == MainMenu.ProjectConnectionState.Disconnected) Connect();
                else Disconnect(null);
            };
            actionsGroup.AddChild(mConnectButton);

            Button closeButton = new Button(Screen, Common.CloseProject);
            closeButton.ClickHandler = (Button _button) => { CloseProject(); };
            actionsGroup.AddChild(closeButton);

            Notebook = new Notebook(Screen);
            Notebook.AnchoredRect = AnchoredRect.CreateFull(0, Screen.Style.DefaultButtonHeight + 5, 0, 0);
            Notebook.TabClosedHandler = OnTabClosed;
            AddChild(Notebook);

            HomeTab = new HomeTab(this);
            // The home tab is the active tab at start.
            Notebook.SetActiveTab(HomeTab.NotebookTab);
            AdminTab = new AdminTab(this);
            RuntimeReportTab = new RuntimeReportTab(this);
            SearchAssetPopup = new SearchAssetPopup(this);
        }

        //----------------------------------------------------------------------
        public void Open()
        {
            // Replaces whatever the right pane was showing with this project.
            Manager.RightPane.Clear();
            Manager.RightPane.AddChild(this);

            // Auto-connects only when disconnected with a stopped client, so reopening a connected
            // or closed project does not reconnect.
            if (mConnectionState == MainMenu.ProjectConnectionState.Disconnected && Client.IsStopped) Connect();
        }

        public void Connect()
        {
            // The client is reset and local state cleared in OnConnecting before connecting, so
            // packs from the new connection never mix with old data.
            Client.Reset();
            OnConnecting();

            ProjectAddress address = ListEntry.Address;
            Client.Connect(address.Hostname, address.Port, address.ProjectGUID);
        }

        /// <summary>
        /// The only method that changes the connection state while keeping the button label and
        /// main menu in step; CloseProject sets Closed without it and leaves the label unchanged.
        /// </summary>
        void SetConnectionState(MainMenu.ProjectConnectionState _state)
        {
            mConnectionState = _state;
            mConnectButton.Text = (_state == MainMenu.ProjectConnectionState.Disconnected) ? Common.Connect : Common.Disconnect;
            Manager.MainMenu.UpdateProjectStatus(Project.GUID, _state);
        }

        /// <summary>
        /// Clears the received flags, buffered entries, members and subscriber lists. EntriesById
        /// is kept, so open tabs still find their entries until the new list completes.
        /// </summary>
        void OnConnecting()
        {
            HasReceivedProjectEntryList = HasReceivedProjectMemberList = HasReceivedGameControlsList = false;
            mlReceivedEntries.Clear();
            Project.MembersById.Clear();
            Project.MembersByName.Clear();
            AssetSubscribersByChannel.Clear();
            SetConnectionState(MainMenu.ProjectConnectionState.Connecting);

            HomeTab.OnConnecting();
            AdminTab.OnConnecting();
            foreach (AssetTabChannel tab in AssetChannels.Values.OfType<AssetTabChannel>()) tab.OnConnecting();
        }

        /// <summary>
        /// The project is opened only once connected; its metadata, members and entries then arrive
        /// through the handler methods below.
        /// </summary>
        void OnConnected(bool _bIsServerAdministrator)
        {
            SetConnectionState(MainMenu.ProjectConnectionState.Connected);
            Client.OpenProject(Project.GUID);

            HomeTab.OnConnected();
            AdminTab.OnConnected();
            foreach (AssetTabChannel tab in AssetChannels.Values.OfType<AssetTabChannel>()) tab.OnConnected();
        }

        void OnDisconnected(string _strReason, bool _bWasConnected)
        {
            // Server-side disconnects take the same path as a user disconnect, passing the
            // server's reason on.
            Disconnect(_strReason);
        }

        void Disconnect(string _strReason)
        {
            // The client is reset even when already disconnected; the early return only prevents
            // notifying the tabs twice.
            Client.Reset();
            if (mConnectionState == MainMenu.ProjectConnectionState.Disconnected) return;
            SetConnectionState(MainMenu.ProjectConnectionState.Disconnected);

            HomeTab.OnDisconnected(_strReason);
            AdminTab.OnDisconnected(_strReason);
            // Channels stay registered and their tabs stay open, but lose their subscribers;
            // OnProjectEntryListComplete subscribes them again after a reconnect.
            foreach (AssetChannel channel in AssetChannels.Values)
            {
                channel.ClearSubscriberList();
                if (channel is AssetTabChannel) ((AssetTabChannel)channel).OnDisconnected(_strReason);
            }
            AssetSubscribersByChannel.Clear();
        }

        /// <summary>
        /// Removes every asset tab and project tab and calls OnTabClosed for each itself. The loop
        /// runs over a copy because tabs are removed from the notebook while iterating.
        /// </summary>
        void CloseProject()
        {
            Client.Reset();
            foreach (NotebookTab tab in Notebook.Tabs.ToList())
            {
                if (tab is AssetNotebookTab || tab.Tag is IProjectTab)
                {
                    Notebook.Tabs.Remove(tab);
                    OnTabClosed(tab);
                }
            }
            mConnectionState = MainMenu.ProjectConnectionState.Closed;
            Manager.MainMenu.UpdateProjectStatus(Project.GUID, MainMenu.ProjectConnectionState.Closed);
        }

        /// <summary>
        /// An asset tab closes its channel and drops that asset's subscriber list; other project
        /// tabs get OnClosed. Tabs that are neither get nothing.
        /// </summary>
        void OnTabClosed(NotebookTab _tab)
        {
            AssetNotebookTab assetTab = _tab as AssetNotebookTab;
            if (assetTab != null)
            {
                assetTab.AssetTabChannel.OnTabClosed();
                AssetSubscribersByChannel.Remove(assetTab.AssetTabChannel.AssetEntry.Id);
            }
            else if (_tab.Tag is IProjectTab)
            {
                ((IProjectTab)_tab.Tag).OnClosed();
            }
        }

        protected override void OnKeyPress(Microsoft.Xna.Framework.Input.Keys _key)
        {
            // With the shortcut key held, the quote key toggles the main menu and O opens asset
            // search, but only when no popup is open and the entry list has arrived; any other key
            // falls through to the base pane.
            if (Manager.Game.InputMgr.IsShortcutKeyDown())
            {
                if (_key == Microsoft.Xna.Framework.Input.Keys.OemQuotes)
                {
                    Manager.ToggleMainMenu();
                    return;
                }
                if (_key == Microsoft.Xna.Framework.Input.Keys.O && Manager.TopMostPopup == null && HasReceivedProjectEntryList)
                {
                    SearchAssetPopup.Open();
                    return;
                }
            }

            base.OnKeyPress(_key);
        }

        public void ChangeUnreadMessageCount(int _iUnreadCount)
        {
            // The unread count is routed to the main menu by project GUID.
            Manager.MainMenu.ChangeProjectUnreadCount(Project.GUID, _iUnreadCount);
        }

        //----------------------------------------------------------------------
        // Tabs
        public void ShowAdminTab()
        {
            AdminTab.Open();
            Notebook.SetActiveTab(AdminTab.NotebookTab);
        }

        public void OpenAssetTab(ProjectAssetEntry _entry)
        {
            // Ignored for a null entry, before the entry list arrives, or while disconnected.
            if (_entry == null || !HasReceivedProjectEntryList || !Client.IsConnected) return;

            AssetChannel channel;
            // An asset that already has a tab just brings that tab forward instead of opening a
            // second one.
            if (AssetChannels.TryGetValue(_entry.Id, out channel) && channel is AssetTabChannel)
            {
                Notebook.SetActiveTab(((AssetTabChannel)channel).NotebookTab);
                return;
            }

            AssetTabChannel tab;
            switch (_entry.Type)
            {
                case ProjectEntryType.Model:    tab = new CraftStudio.Project.Model.ModelTab(this, _entry); break;
                case ProjectEntryType.Map:      tab = new CraftStudio.Project.Map.MapTab(this, _entry); break;
                case ProjectEntryType.Scene:    tab = new CraftStudio.Project.Scene.SceneTab(this, _entry); break;
                case ProjectEntryType.Script:   tab = new CraftStudio.Project.Script.ScriptTab(this, _entry); break;
                case ProjectEntryType.Document: tab = new CraftStudio.Project.Document.DocumentTab(this, _entry); break;
                case ProjectEntryType.Sound:    tab = new CraftStudio.Project.Sound.SoundTab(this, _entry); break;
                case ProjectEntryType.Font:     tab = new CraftStudio.Project.Font.FontTab(this, _entry); break;
                default:
                    // Unsupported asset types only get a dimmed note in the home chat, at half the
                    // default text colour.
                    HomeTab.AppendToChat(Common.AssetCannotBeOpened, Notebook.Screen.Style.DefaultTextColor * 0.5f);
                    return;
            }

            // Registering the channel lets OnAssetChannelMessageReceived route this asset's server
            // messages to the new tab.
            AssetChannels[_entry.Id] = tab;
            Notebook.Tabs.Add(tab.NotebookTab);
            Notebook.SetActiveTab(tab.NotebookTab);
        }

        void CloseAssetTab(ushort _uiAssetId)
        {
            AssetChannel channel;
            // No-op for assets without an open tab, including channels that are not tabs.
            if (!AssetChannels.TryGetValue(_uiAssetId, out channel) || !(channel is AssetTabChannel)) return;

            AssetNotebookTab tab = ((AssetTabChannel)channel).NotebookTab;
            Notebook.Tabs.Remove(tab);
            OnTabClosed(tab);
        }

        public void SetupStartUpScene(Action _closeCallback)
        {
            // Needs the entry list and a connection; otherwise the popup is not shown.
            if (!HasReceivedProjectEntryList || !Client.IsConnected) return;

            List<ushort> luiSelection = new List<ushort>();
            if (Project.StartupSceneId != CraftStudio.Project.Client.InvalidTicketId) luiSelection.Add(Project.StartupSceneId);

            SelectAssetPopup popup = new SelectAssetPopup(this);
            // The current startup scene is preselected. Choosing a scene sets it; deselecting
            // sends InvalidTicketId, which clears the startup scene. Nothing is sent if the
            // connection dropped meanwhile.
            popup.Open(Common.SelectStartUpScene, ProjectEntryType.Scene, Common.CreateScene, false, luiSelection, null, (ushort _uiSceneId, bool _bAdded) =>
            {
                if (Client.IsConnected) Client.SetProjectStartupSceneId(_bAdded ? _uiSceneId : CraftStudio.Project.Client.InvalidTicketId);
            }, _closeCallback);
        }

        //----------------------------------------------------------------------
        // Chat
        public bool HandleChatCommand(string _strText, IChatRoom _chatRoom)
        {
            // Returns false for plain text and unknown commands so the caller treats them as chat,
            // and true for a known command even when it fails. Example: "/open My Map" splits into
            // "/open" and the argument "My Map".
            if (!_strText.StartsWith("/")) return false;

            string[] astrWords = _strText.Split(new char[] { ' ' }, 2);
            string strArgument = (astrWords.Length > 1) ? astrWords[1].Trim() : "";
            ushort uiAssetId;
            ProjectEntry entry;

            switch (astrWords[0])
            {
                case "/search":
                    foreach (ProjectAssetEntry assetEntry in Project.EntriesById.Values.OfType<ProjectAssetEntry>())
                    {
                        // Case-insensitive substring match that skips trashed assets; an empty
                        // argument matches every name, since IndexOf of an empty string returns 0.
                        if (!assetEntry.IsTrashed && assetEntry.Name.IndexOf(strArgument, StringComparison.CurrentCultureIgnoreCase) != -1)
                            _chatRoom.AppendToChat(string.Format("/search: {0} ({1}, {2})", assetEntry.Name, assetEntry.Type, assetEntry.Id));
                    }
                    return true;
                case "/open":
                    // A number matching an existing entry id wins, even if that asset is trashed;
                    // otherwise the first non-trashed asset with that exact name (case ignored).
                    // If the result is a folder or nothing, the mismatch message is shown.
                    entry = ushort.TryParse(strArgument, out uiAssetId) && Project.EntriesById.ContainsKey(uiAssetId) ? Project.EntriesById[uiAssetId]
                        : Project.EntriesById.Values.FirstOrDefault(_entry => _entry is ProjectAssetEntry && !((ProjectAssetEntry)_entry).IsTrashed && string.Equals(_entry.Name, strArgument, StringComparison.CurrentCultureIgnoreCase));
                    if (entry is ProjectAssetEntry) OpenAssetTab((ProjectAssetEntry)entry);
                    else _chatRoom.AppendToChat("/open: " + Common.AssetCriteriaMismatch);
                    return true;
                case "/restore":
                    // Only a trashed asset given by numeric id can be restored; names are not
                    // accepted here.
                    if (ushort.TryParse(strArgument, out uiAssetId) && Project.EntriesById.TryGetValue(uiAssetId, out entry) && entry is ProjectAssetEntry && ((ProjectAssetEntry)entry).IsTrashed)
                        Client.UntrashAsset(uiAssetId);
                    else _chatRoom.AppendToChat("/restore: " + Common.AssetCriteriaMismatch);
                    return true;
                case "/projectlink":
                    // Produces a link in the form ParseProjectURI reads, without a name segment,
                    // so a client importing it uses the host as the project's name.
                    _chatRoom.AppendToChat(string.Format("/projectlink: craftstudio://{0}:{1}/{2}", ListEntry.Address.Hostname, ListEntry.Address.Port, Project.GUID));
                    return true;
                case "/projectguid":
                    _chatRoom.AppendToChat("/projectguid: " + Project.GUID);
                    return true;
                case "/deleteproject":
                    // Sends the delete request for this project's GUID; the command text is the
                    // only step before it.
                    Client.DeleteProject(Project.GUID);
                    return true;
            }
            return false;
        }

        public string CompleteUsername(string _strLookup, IEnumerable<string> _lstrUsernames, string _strText, out List<string> _lstrMatches)
        {
            // Example: lookup "bl" among blue1, bluebird, red gives the matches blue1, bluebird
            // (digits sort before letters) and the common prefix "blue". A single match "red" for
            // "re" returns "red: " when the message is only the name, else "red ". No match
            // returns the lookup unchanged.
            _lstrMatches = _lstrUsernames.Where(_strName => _strName.StartsWith(_strLookup, StringComparison.CurrentCultureIgnoreCase)).OrderBy(_strName => _strName, StringComparer.OrdinalIgnoreCase).ToList();
            if (_lstrMatches.Count == 0) return _strLookup;
            if (_lstrMatches.Count == 1) return _lstrMatches[0] + (_strText.Trim() == _strLookup ? ": " : " ");

            string strPrefix = _lstrMatches[0];
            foreach (string strName in _lstrMatches)
            {
                int iLength = 0;
                while (iLength < strPrefix.Length && iLength < strName.Length && char.ToLowerInvariant(strPrefix[iLength]) == char.ToLowerInvariant(strName[iLength])) iLength++;
                strPrefix = strPrefix.Substring(0, iLength);
            }
            // Falls back to the typed text so the result is never shorter than the lookup.
            return strPrefix.Length >= _strLookup.Length ? strPrefix : _strLookup;
        }

        //----------------------------------------------------------------------
        // Runtime
        void RunProject()
        {
            // A second run is ignored until Update has seen the first runtime exit and cleared the
            // field.
            if (mRuntimeProcess != null) return;
            RuntimeReportTab.Open();

            string strRuntimePath = Path.Combine(Manager.Game.ClientPath, "CraftStudioRuntime.exe");
            // Example: --server=host:4232 --project=<guid> --username="name", using this project's
            // list address and the account's username.
            string strArgs = string.Format("--server={0}:{1} --project={2} --username=\"{3}\"", ListEntry.Address.Hostname, ListEntry.Address.Port, Project.GUID, Manager.Game.Authentication.Username);
            ProcessStartInfo startInfo = CraftStudioClient.CreateStartInfo(strRuntimePath, strArgs);
            startInfo.UseShellExecute = false;
            // Both output streams are redirected so they end up in the runtime report tab, and no
            // console window is shown.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;

            try
            {
                mbRuntimeExited = false;
                mRuntimeProcess = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                // These events fire on background threads, so lines only go into the concurrent
                // queue; null Data marks the end of a stream and is skipped.
                mRuntimeProcess.OutputDataReceived += (_sender, _e) => { if (_e.Data != null) mlRuntimeOutput.Enqueue(_e.Data); };
                mRuntimeProcess.ErrorDataReceived += (_sender, _e) => { if (_e.Data != null) mlRuntimeOutput.Enqueue(_e.Data); };
                // The parameterless WaitForExit also waits for the redirected streams to finish,
                // so every output line is queued before the exit flag is seen.
                mRuntimeProcess.Exited += (_sender, _e) => { mRuntimeProcess.WaitForExit(); mbRuntimeExited = true; };
                mRuntimeProcess.Start();
                mRuntimeProcess.BeginOutputReadLine();
                mRuntimeProcess.BeginErrorReadLine();
                RuntimeReportTab.AppendToLog(Common.GameStarted);
            }
            catch (Exception _exception)
            {
                // Cleared on failure so the run button can try again.
                mRuntimeProcess = null;
                RuntimeReportTab.AppendToLog(_exception.Message, Color.Red);
            }
        }

        public override void Update(float _fElapsedTime)
        {
            string strLine;
            while (mlRuntimeOutput.TryDequeue(out strLine)) RuntimeReportTab.AppendToLog(strLine);

            if (mbRuntimeExited)
            {
                while (mlRuntimeOutput.TryDequeue(out strLine)) RuntimeReportTab.AppendToLog(strLine);
                int iExitCode = mRuntimeProcess.ExitCode;
                RuntimeReportTab.AppendToLog(iExitCode == 0 ? Common.GameExitedProperly : string.Format(Common.GameExitedWithStatusCode, iExitCode));
                mRuntimeProcess.Dispose();
                mRuntimeProcess = null;
                mbRuntimeExited = false;
            }

            base.Update(_fElapsedTime);
        }

        //----------------------------------------------------------------------
        // Project export
        public void ExportProject()
        {
            // Export needs a premium account: Free, Basic and BetaTester accounts get the premium
            // popup instead. It also needs a connection, the entry list and no export already
            // running.
            if (!Manager.Game.Authentication.IsPremium)
            {
                Manager.PremiumPopup.Setup(Common.ExportPremiumAccountRequired);
                Manager.PremiumPopup.Open();
                return;
            }
            if (!Client.IsConnected || !HasReceivedProjectEntryList || mExportPackage != null) return;

            System.Windows.Forms.SaveFileDialog fileDialog = new System.Windows.Forms.SaveFileDialog();
            // Two filters, both matching any name; FilterIndex is 1-based, so index 1 (desktop)
            // also copies the runtime executable into the export, and the web choice does not.
            fileDialog.Filter = Common.ProjectExportFilterDesktop + "|*|" + Common.ProjectExportFilterWeb + "|*";
            fileDialog.FileName = Project.Name;
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            try
            {
                // The chosen file name is used as a directory that receives the whole export.
                mstrExportDirectory = fileDialog.FileName;
                Directory.CreateDirectory(mstrExportDirectory);
                string strRuntimePath = Path.Combine(Manager.Game.ClientPath, "CraftStudioRuntime.exe");
                if (fileDialog.FilterIndex == 1 && File.Exists(strRuntimePath)) File.Copy(strRuntimePath, Path.Combine(mstrExportDirectory, "CraftStudioRuntime.exe"), true);
            }
            catch
            {
                Manager.MessagePopup.Setup(Common.CannotExportProject, Common.CantCreateProjectExportDirectory, Common.Close, false, null);
                Manager.MessagePopup.Open(600, 250);
                return;
            }

            mExportPackage = new DataPackage();
            mlAssetsToExport = new Queue<ushort>();
            // GetOrderedEntries lists parents before children, so a folder's copy is already in
            // the package when its children are attached. Trashed assets are skipped; an entry
            // whose parent is not in the package goes to its type's root list.
            foreach (ProjectEntry entry in GetOrderedEntries())
            {
                ProjectAssetEntry assetEntry = entry as ProjectAssetEntry;
                if (assetEntry != null && assetEntry.IsTrashed) continue;

                // Fresh copies are built so the package tree never shares children lists with the
                // live project tree.
                ProjectEntry copy = (assetEntry != null) ? (ProjectEntry)new ProjectAssetEntry(entry.Id, entry.ParentId, entry.Name, entry.Type, false) : new ProjectFolderEntry(entry.Id, entry.ParentId, entry.Name, entry.Type, false);
                mExportPackage.EntriesById[copy.Id] = copy;
                ProjectEntry parent;
                if (mExportPackage.EntriesById.TryGetValue(entry.ParentId, out parent)) ((ProjectFolderEntry)parent).Children.Add(copy);
                else mExportPackage.RootEntriesByType[copy.Type].Add(copy);
                // Only assets are queued for download; folders exist only in the package tree.
                if (assetEntry != null) mlAssetsToExport.Enqueue(entry.Id);
            }

            // Cancelling only clears the export state; downloads in flight then see a null package
            // and stop.
            Manager.ProgressPopup.CancelHandler = () => { EndProjectExport(); return true; };
            Manager.ProgressPopup.Open(Common.ExportInProgress, mlAssetsToExport.Count + 1, "");
            ExportNextAsset();
        }

        void ExportNextAsset()
        {
            // Each asset is exported from the previous asset's download callback (or, for maps,
            // after their last chunk), so the assets are fetched one at a time. A null package
            // means the export was cancelled or has ended.
            if (mExportPackage == null) return;
            if (mlAssetsToExport.Count == 0)
            {
                try
                {
                    // Once the queue is empty the package tree is written; a failure is only noted
                    // in the chat, and the export still ends and the progress popup closes.
                    using (FileStream stream = File.Create(Path.Combine(mstrExportDirectory, "DataPackage.dat")))
                    using (BinaryWriter writer = new BinaryWriter(stream)) mExportPackage.Serialize(writer);
                }
                catch
                {
                    HomeTab.AppendToChat(Common.CannotExportProject, Notebook.Screen.Style.DefaultTextColor * 0.5f);
                }
                EndProjectExport();
                Manager.ProgressPopup.Close();
                return;
            }

            ushort uiAssetId = mlAssetsToExport.Dequeue();
            ProjectEntry entry = mExportPackage.EntriesById[uiAssetId];
            Manager.ProgressPopup.IncrementProgress(entry.Name);
            // The ticket is stored so a callback from an earlier or cancelled request is ignored
            // by the check below.
            muiExportTicketId = Client.DownloadAsset(uiAssetId, null, (_uiAssetId, _uiRevisionId, _data, _uiTicketId) =>
            {
                if (mExportPackage == null || _uiTicketId != muiExportTicketId || _data == null) return;

                // Files go to Assets/<type folder>/<asset id>.<type extension> under the export
                // directory.
                string strFolderPath = Path.Combine(mstrExportDirectory, "Assets", Asset.AssetTypeDirectories[entry.Type]);
                string strFilePath = Path.Combine(strFolderPath, entry.Id + "." + Asset.AssetTypeExtensions[entry.Type]);
                Directory.CreateDirectory(strFolderPath);
                File.WriteAllBytes(strFilePath, _data);

                // Only maps need extra work; for any other asset type the chain moves on at once.
                CraftStudioCommon.ProjectData.Map map = Asset.Deserialize(_uiAssetId, _data, true) as CraftStudioCommon.ProjectData.Map;
                if (map == null)
                {
                    ExportNextAsset();
                    return;
                }

                // The map's chunk slots are prepared before the streaming channel starts filling
                // them.
                map.SetupEmptyChunks();
                ushort uiChannelId = CraftStudio.Project.Client.InvalidTicketId;
                // Chunks are streamed over a temporary channel; empty data makes an empty chunk.
                // When the reported queue length reaches 0, the channel is cancelled, the chunks
                // are written next to the asset file with "chunks" appended to its name, and the
                // next asset starts.
                uiChannelId = Client.CreateMapStreamingChannel(map.Id, CraftStudio.Project.Client.InvalidTicketId, IntVector3.Zero, IntVector3.Zero, (_chunkLocation, _compressedChunkData, _uiQueueLength) =>
                {
                    if (mExportPackage == null) return;
                    MapChunk chunk = new MapChunk(_compressedChunkData.Length == 0);
                    if (_compressedChunkData.Length > 0) chunk.SetupFromCompressedData(_compressedChunkData, 2, true);
                    map.Chunks[_chunkLocation] = chunk;
                    if (_uiQueueLength != 0) return;

                    Client.CancelMapStreamingChannel(uiChannelId);
                    using (FileStream stream = File.Create(strFilePath + "chunks"))
                    using (BinaryWriter writer = new BinaryWriter(stream)) map.Chunks.Serialize(writer);
                    ExportNextAsset();
                });
            });
        }

        void EndProjectExport()
        {
            // Clearing the package is what makes pending download and streaming callbacks return
            // without doing anything.
            mExportPackage = null;
            mlAssetsToExport = null;
            muiExportTicketId = CraftStudio.Project.Client.InvalidTicketId;
        }

        //----------------------------------------------------------------------
        // Project entries
        void ResetEntries()
        {
            // Clears the tree and gives each ProjectEntryType value a new empty root list.
            Project.EntriesById.Clear();
            Project.RootEntriesByType.Clear();
            foreach (ProjectEntryType type in Enum.GetValues(typeof(ProjectEntryType))) Project.RootEntriesByType[type] = new List<ProjectEntry>();
        }

        List<ProjectEntry> GetSiblings(ProjectEntry _entry)
        {
            ProjectEntry parent;
            // The parent folder's children list, or the root list of the entry's type when the
            // parent is the root, unknown, or not a folder.
            if (_entry.ParentId != ProjectEntry.kuiRootEntryId && Project.EntriesById.TryGetValue(_entry.ParentId, out parent) && parent is ProjectFolderEntry)
                return ((ProjectFolderEntry)parent).Children;
            return Project.RootEntriesByType[_entry.Type];
        }

        void AttachEntry(ProjectEntry _entry, int _iIndex)
        {
            List<ProjectEntry> siblings = GetSiblings(_entry);
            // The index is clamped: inserting at 10 among 3 siblings appends at position 3.
            siblings.Insert(Math.Min(Math.Max(_iIndex, 0), siblings.Count), _entry);
        }

        List<ProjectEntry> GetOrderedEntries()
        {
            List<ProjectEntry> lEntries = new List<ProjectEntry>();
            Action<ProjectEntry> addEntry = null;
            // Depth-first, parents before children; the lambda is declared null first so it can
            // call itself. Root groups follow the dictionary's enumeration order of types.
            addEntry = (_entry) =>
            {
                lEntries.Add(_entry);
                if (_entry is ProjectFolderEntry) foreach (ProjectEntry child in ((ProjectFolderEntry)_entry).Children) addEntry(child);
            };
            foreach (List<ProjectEntry> roots in Project.RootEntriesByType.Values) foreach (ProjectEntry root in roots) addEntry(root);
            return lEntries;
        }

        //----------------------------------------------------------------------
        // IProjectHandler: metadata
        public void OnProjectMembershipRequestRequired()
        {
            Manager.MessagePopup.Setup(Common.MembershipRequestPopupTitle, Common.MembershipRequestRequired, Common.ProjectMembershipRequest, Common.Cancel, (bool _bConfirmed) =>
            {
                // Declining, or having lost the connection, disconnects. Confirming sends the
                // request; its reply is noted in the chat and the pane disconnects, since the
                // request has to be accepted before the member can join.
                if (!_bConfirmed || !Client.IsConnected)
                {
                    Disconnect(null);
                    return;
                }
                Client.RequestProjectMembership(Project.GUID, (ushort _uiTicketId) =>
                {
                    HomeTab.AppendToChat(Common.ProjectMembershipRequest + ": " + Project.Name, Notebook.Screen.Style.DefaultTextColor * 0.5f);
                    Disconnect(null);
                });
            });
            Manager.MessagePopup.Open(600, 250);
        }

        public void OnProjectMetadataReceived(NetIncomingMessage _msg)
        {
            // Fields are read in the order the server writes them: 16 GUID bytes, type byte, name,
            // description, policy byte, role byte, startup scene id, script API version.
            Project.GUID = new Guid(_msg.ReadBytes(16));
            Project.Type = (ProjectType)_msg.ReadByte();
            Project.Name = _msg.ReadString();
            Project.Description = _msg.ReadString();
            Project.MembershipPolicy = (CraftStudioCommon.Project.ProjectMembershipPolicy)_msg.ReadByte();
            Project.DefaultMemberRole = (ProjectMember.MemberRole)_msg.ReadByte();
            Project.StartupSceneId = _msg.ReadUInt16();
            Project.ScriptAPIVersion = _msg.ReadUInt16();

            Manager.MainMenu.UpdateProjectMetadata(Project);
        }

        public void OnProjectTypeChanged(ProjectType _type)
        {
            Project.Type = _type;
            Manager.MainMenu.UpdateProjectMetadata(Project);
            AdminTab.OnProjectTypeChanged();
        }

        public void OnProjectNameChanged(string _strName)
        {
            Project.Name = _strName;
            Manager.MainMenu.UpdateProjectMetadata(Project);
            AdminTab.OnProjectNameChanged();
        }

        public void OnProjectStartupSceneChanged(ushort _uiSceneId)
        {
            Project.StartupSceneId = _uiSceneId;
            // The admin tab is refreshed only once the entry list is known.
            if (HasReceivedProjectEntryList) AdminTab.OnProjectStartupSceneChanged();
        }

        public void OnProjectScriptAPIVersionChanged(ushort _uiScriptAPIVersion)
        {
            Project.ScriptAPIVersion = _uiScriptAPIVersion;
            AdminTab.OnProjectScriptAPIVersionChanged();
        }

        public void OnProjectMembershipPolicyChanged(CraftStudioCommon.Project.ProjectMembershipPolicy _membershipPolicy)
        {
            Project.MembershipPolicy = _membershipPolicy;
            AdminTab.OnProjectMembershipPolicyChanged();
        }

        public void OnProjectDefaultMemberRoleChanged(ProjectMember.MemberRole _role)
        {
            Project.DefaultMemberRole = _role;
            AdminTab.OnProjectDefaultMemberRoleChanged();
        }

        public void OnProjectDescriptionChanged(string _strDescription)
        {
            Project.Description = _strDescription;
            AdminTab.OnProjectDescriptionChanged();
        }

        public void OnProjectWhiteboardReceived(byte[] _data)
        {
            HomeTab.OnWhiteboardDataReceived(_data);
        }

        public void OnProjectWhiteboardMutated(ushort _uiMemberId, DocTransform _transform)
        {
            HomeTab.OnWhiteboardMutated(_uiMemberId, _transform);
        }

        //----------------------------------------------------------------------
        // IProjectHandler: members
        public void OnMemberListPackReceived(List<ProjectMember> _lMembers)
        {
            // Packs only fill the id and name maps and notify the tabs; OnMemberListComplete then
            // sets the flag that CanEditAssets needs.
            foreach (ProjectMember member in _lMembers)
            {
                Project.MembersById[member.Id] = member;
                Project.MembersByName[member.Username] = member;
            }
            HomeTab.OnMemberListPackReceived(_lMembers);
            AdminTab.OnMemberListPackReceived(_lMembers);
        }

        public void OnMemberListComplete()
        {
            HasReceivedProjectMemberList = true;
            HomeTab.OnMemberListReceived(Project.MembersById.Values.ToList());
            AdminTab.OnMemberListReceived(Project.MembersById.Values);
        }

        public void OnMemberAdded(ProjectMember _member)
        {
            Project.MembersById[_member.Id] = _member;
            Project.MembersByName[_member.Username] = _member;
            HomeTab.OnMemberAdded(_member);
            AdminTab.OnMemberAdded(_member);
        }

        public void OnMemberRemoved(ushort _uiMemberId)
        {
            ProjectMember member;
            // Unknown ids are ignored. The tabs are notified while the member is still in both
            // maps, and only then is it removed.
            if (!Project.MembersById.TryGetValue(_uiMemberId, out member)) return;
            HomeTab.OnMemberRemoved(_uiMemberId);
            AdminTab.OnMemberRemoved(_uiMemberId);
            Project.MembersById.Remove(_uiMemberId);
            Project.MembersByName.Remove(member.Username);
        }

        public void OnMemberPresenceUpdated(ushort _uiMemberId, ProjectMember.MemberPresence _presence)
        {
            // The tabs are called before the stored presence changes, so while they run Project
            // still holds the old value.
            if (!Project.MembersById.ContainsKey(_uiMemberId)) return;
            HomeTab.OnMemberPresenceUpdated(_uiMemberId, _presence);
            AdminTab.OnMemberPresenceUpdated(_uiMemberId, _presence);
            Project.MembersById[_uiMemberId].Presence = _presence;
        }

        public void OnMemberRoleUpdated(ushort _uiMemberId, ProjectMember.MemberRole _role)
        {
            // The tabs are called before the stored role changes, so while they run Project still
            // holds the old role.
            if (!Project.MembersById.ContainsKey(_uiMemberId)) return;
            HomeTab.OnMemberRoleUpdated(_uiMemberId, _role);
            AdminTab.OnMemberRoleUpdated(_uiMemberId, _role);
            Project.MembersById[_uiMemberId].Role = _role;
        }

        public void OnMemberAccountTypeUpdated(ushort _uiMemberId, UserAccountType _accountType)
        {
            if (!Project.MembersById.ContainsKey(_uiMemberId)) return;
            // Unlike presence and role, the account type is stored before the tabs are notified.
            Project.MembersById[_uiMemberId].AccountType = _accountType;
            HomeTab.OnMemberAccountTypeUpdated(_uiMemberId, _accountType);
            AdminTab.OnMemberAccountTypeUpdated(_uiMemberId, _accountType);
        }

        //----------------------------------------------------------------------
        // IProjectHandler: entries
        public void OnProjectEntryListPackReceived(List<ProjectEntry> _lEntries)
        {
            // Packs are buffered for the tree build and also passed to the tabs as they arrive.
            mlReceivedEntries.AddRange(_lEntries);
            HomeTab.OnProjectEntryListPackReceived(_lEntries);
            AdminTab.OnProjectEntryListPackReceived(_lEntries);
        }

        public void OnProjectEntryListComplete()
        {
            // Two passes: first every entry is indexed and folder children cleared, then each is
            // attached through GetSiblings. A child listed before its parent still finds the
            // parent, and each folder's children come only from this list, in the order received.
            ResetEntries();
            foreach (ProjectEntry entry in mlReceivedEntries)
            {
                Project.EntriesById[entry.Id] = entry;
                if (entry is ProjectFolderEntry) ((ProjectFolderEntry)entry).Children.Clear();
            }
            foreach (ProjectEntry entry in mlReceivedEntries) GetSiblings(entry).Add(entry);
            mlReceivedEntries.Clear();
            HasReceivedProjectEntryList = true;

            List<ProjectEntry> lEntries = GetOrderedEntries();
            HomeTab.OnProjectEntryListReceived(lEntries);
            AdminTab.OnProjectEntryListReceived(lEntries);
            SearchAssetPopup.OnProjectEntryListReceived(lEntries);
            foreach (SelectAssetPopup popup in SelectAssetPopupList.ToList()) popup.OnProjectEntryListReceived(lEntries);

            // Re-subscribe the channels left open by a previous connection
            foreach (KeyValuePair<ushort, AssetChannel> pair in AssetChannels.ToList())
            {
                ProjectEntry entry;
                if (!Project.EntriesById.TryGetValue(pair.Key, out entry))
                {
                    CloseAssetTab(pair.Key);
                    continue;
                }
                if (pair.Value is AssetTabChannel) ((AssetTabChannel)pair.Value).OnAssetEntryChanged((ProjectAssetEntry)entry);
                pair.Value.Subscribe();
            }
        }

        public void OnProjectEntryAdded(ProjectEntry _entry)
        {
            Project.EntriesById[_entry.Id] = _entry;
            // New entries go at the end of their siblings.
            GetSiblings(_entry).Add(_entry);

            HomeTab.OnProjectEntryAdded(_entry);
            AdminTab.OnProjectEntryAdded(_entry);
            SearchAssetPopup.OnProjectEntryAdded(_entry);
            foreach (SelectAssetPopup popup in SelectAssetPopupList.ToList()) popup.OnProjectEntryAdded(_entry);
        }

        public void OnAssetTrashed(ushort _uiEntryId)
        {
            ProjectEntry entry;
            if (!Project.EntriesById.TryGetValue(_uiEntryId, out entry) || !(entry is ProjectAssetEntry)) return;
            ((ProjectAssetEntry)entry).IsTrashed = true;
            CloseAssetTab(_uiEntryId);

            HomeTab.OnAssetTrashed(_uiEntryId);
            AdminTab.OnAssetTrashed(_uiEntryId);
            SearchAssetPopup.OnProjectEntryTrashed(_uiEntryId);
            foreach (SelectAssetPopup popup in SelectAssetPopupList.ToList()) popup.OnProjectEntryTrashed(_uiEntryId);
        }

        public void OnAssetUntrashed(ushort _uiAssetId)
        {
            ProjectEntry entry;
            if (!Project.EntriesById.TryGetValue(_uiAssetId, out entry) || !(entry is ProjectAssetEntry)) return;
            ((ProjectAssetEntry)entry).IsTrashed = false;

            HomeTab.OnAssetUntrashed(_uiAssetId);
            AdminTab.OnAssetUntrashed(_uiAssetId);
            SearchAssetPopup.OnAssetUntrashed(_uiAssetId);
            foreach (SelectAssetPopup popup in SelectAssetPopupList.ToList()) popup.OnAssetUntrashed(_uiAssetId);
        }

        public void OnProjectEntryDeleted(ushort _uiEntryId)
        {
            ProjectEntry entry;
            if (!Project.EntriesById.TryGetValue(_uiEntryId, out entry)) return;
            // Everyone is notified while the entry is still in the tree; it is removed from its
            // siblings and the index afterwards.
            CloseAssetTab(_uiEntryId);

            HomeTab.OnProjectEntryDeleted(_uiEntryId);
            AdminTab.OnProjectEntryDeleted(_uiEntryId);
            SearchAssetPopup.OnProjectEntryDeleted(_uiEntryId);
            foreach (SelectAssetPopup popup in SelectAssetPopupList.ToList()) popup.OnProjectEntryDeleted(_uiEntryId);

            GetSiblings(entry).Remove(entry);
            Project.EntriesById.Remove(_uiEntryId);
        }

        public void OnProjectEntryNameChanged(ushort _uiEntryId, string _strEntryName)
        {
            ProjectEntry entry;
            if (!Project.EntriesById.TryGetValue(_uiEntryId, out entry)) return;
            entry.Name = _strEntryName;

            HomeTab.OnProjectEntryNameChanged(_uiEntryId, _strEntryName);
            AdminTab.OnProjectEntryNameChanged(_uiEntryId, _strEntryName);
            SearchAssetPopup.OnProjectEntryNameChanged(_uiEntryId, _strEntryName);
            foreach (SelectAssetPopup popup in SelectAssetPopupList.ToList()) popup.OnProjectEntryNameChanged(_uiEntryId, _strEntryName);

            AssetChannel channel;
            if (AssetChannels.TryGetValue(_uiEntryId, out channel) && channel is AssetTabChannel) ((AssetTabChannel)channel).OnAssetEntryChanged((ProjectAssetEntry)entry);
        }

        public void OnProjectEntryParentChanged(ushort _uiEntryId, ushort _uiParentId, ushort _uiInsertIndex)
        {
            ProjectEntry entry;
            if (!Project.EntriesById.TryGetValue(_uiEntryId, out entry)) return;
            // The order matters: GetSiblings uses ParentId, so the entry is detached under its old
            // parent before ParentId changes, then attached at the clamped index under the new
            // one.
            GetSiblings(entry).Remove(entry);
            entry.ParentId = _uiParentId;
            AttachEntry(entry, _uiInsertIndex);

            HomeTab.OnProjectEntryParentChanged(_uiEntryId, _uiParentId, _uiInsertIndex);
            AdminTab.OnProjectEntryParentChanged(_uiEntryId, _uiParentId, _uiInsertIndex);
            SearchAssetPopup.OnProjectEntryParentChanged(_uiEntryId, _uiParentId, _uiInsertIndex);
            foreach (SelectAssetPopup popup in SelectAssetPopupList.ToList()) popup.OnProjectEntryParentChanged(_uiEntryId, _uiParentId, _uiInsertIndex);
        }

        public void OnProjectEntryLockUpdated(ushort _uiEntryId, bool _bIsLocked)
        {
            ProjectEntry entry;
            if (!Project.EntriesById.TryGetValue(_uiEntryId, out entry)) return;
            entry.IsLocked = _bIsLocked;

            HomeTab.OnProjectEntryLockUpdated(_uiEntryId, _bIsLocked);
            AdminTab.OnProjectEntryLockUpdated(_uiEntryId, _bIsLocked);
            SearchAssetPopup.OnProjectEntryLockUpdated(_uiEntryId, _bIsLocked);
            foreach (SelectAssetPopup popup in SelectAssetPopupList.ToList()) popup.OnProjectEntryLockUpdated(_uiEntryId, _bIsLocked);
        }

        //----------------------------------------------------------------------
        // IProjectHandler: game controls
        public void OnGameControlsListReceived(List<GameControl> _lGameControls)
        {
            HasReceivedGameControlsList = true;
            // ToDictionary throws if the list holds the same id twice.
            mGameControlsById = _lGameControls.ToDictionary(x => x.Id);
            AdminTab.GameControlsEditor.OnGameControlsListReceived(_lGameControls);
        }

        public void OnGameControlAdded(GameControl _gameControl) { mGameControlsById[_gameControl.Id] = _gameControl; AdminTab.GameControlsEditor.OnGameControlAdded(_gameControl); }
        public void OnGameControlRemoved(ushort _uiGameControlId) { mGameControlsById.Remove(_uiGameControlId); AdminTab.GameControlsEditor.OnGameControlRemoved(_uiGameControlId); }
        /// <summary>
        /// Only the editor is told; the id dictionary has no order to update.
        /// </summary>
        public void OnGameControlReordered(ushort _uiGameControlId, ushort _uiIndex) { AdminTab.GameControlsEditor.OnGameControlReordered(_uiGameControlId, _uiIndex); }
        public void OnGameControlNameUpdated(ushort _uiGameControlId, string _strName) { mGameControlsById[_uiGameControlId].Name = _strName; AdminTab.GameControlsEditor.OnGameControlNameUpdated(_uiGameControlId, _strName); }
        public void OnGameControlTypeUpdated(ushort _uiGameControlId, GameControl.ControlType _type) { mGameControlsById[_uiGameControlId].Type = _type; AdminTab.GameControlsEditor.OnGameControlTypeUpdated(_uiGameControlId, _type); }
        public void OnGameControlSourceUpdated(ushort _uiGameControlId, GameControl.ControlSource _source) { mGameControlsById[_uiGameControlId].Source = _source; AdminTab.GameControlsEditor.OnGameControlSourceUpdated(_uiGameControlId, _source); }
        public void OnGameControlKeyUpdated(ushort _uiGameControlId, bool _bPositive, Microsoft.Xna.Framework.Input.Keys _key) { if (_bPositive) mGameControlsById[_uiGameControlId].PositiveKey = _key; else mGameControlsById[_uiGameControlId].NegativeKey = _key; AdminTab.GameControlsEditor.OnGameControlKeyUpdated(_uiGameControlId, _bPositive, _key); }
        public void OnGameControlButtonIndexUpdated(ushort _uiGameControlId, bool _bPositive, byte _uiButtonIndex) { if (_bPositive) mGameControlsById[_uiGameControlId].PositiveButtonIndex = _uiButtonIndex; else mGameControlsById[_uiGameControlId].NegativeButtonIndex = _uiButtonIndex; AdminTab.GameControlsEditor.OnGameControlButtonIndexUpdated(_uiGameControlId, _bPositive, _uiButtonIndex); }
        public void OnGameControlJoystickIndexUpdated(ushort _uiGameControlId, byte _uiJoystickIndex) { mGameControlsById[_uiGameControlId].JoystickIndex = _uiJoystickIndex; AdminTab.GameControlsEditor.OnGameControlJoystickIndexUpdated(_uiGameControlId, _uiJoystickIndex); }
        public void OnGameControlJoystickAxisIndexUpdated(ushort _uiGameControlId, byte _uiJoystickAxisIndex) { mGameControlsById[_uiGameControlId].JoystickAxisIndex = _uiJoystickAxisIndex; AdminTab.GameControlsEditor.OnGameControlJoystickAxisIndexUpdated(_uiGameControlId, _uiJoystickAxisIndex); }
        public void OnGameControlJoystickAxisDeadZoneUpdated(ushort _uiGameControlId, float _fDeadZone) { mGameControlsById[_uiGameControlId].JoystickAxisDeadZone = _fDeadZone; AdminTab.GameControlsEditor.OnGameControlJoystickAxisDeadZoneUpdated(_uiGameControlId, _fDeadZone); }
        public void OnGameControlAxisSensitivityUpdated(ushort _uiGameControlId, float _fSensitivity) { mGameControlsById[_uiGameControlId].AxisSensitivity = _fSensitivity; AdminTab.GameControlsEditor.OnGameControlAxisSensitivityUpdated(_uiGameControlId, _fSensitivity); }
        public void OnGameControlAxisGravityUpdated(ushort _uiGameControlId, float _fGravity) { mGameControlsById[_uiGameControlId].AxisGravity = _fGravity; AdminTab.GameControlsEditor.OnGameControlAxisGravityUpdated(_uiGameControlId, _fGravity); }
        public void OnGameControlAxisSnapUpdated(ushort _uiGameControlId, bool _bSnap) { mGameControlsById[_uiGameControlId].AxisSnap = _bSnap; AdminTab.GameControlsEditor.OnGameControlAxisSnapUpdated(_uiGameControlId, _bSnap); }

        //----------------------------------------------------------------------
        // IProjectHandler: rooms and chat
        public void OnRoomSubscriberListReceived(MessageRoomType _roomType, ushort _uiChannelId, List<AssetSubscriber> _lSubscribers)
        {
            // Administrator room lists go to the admin tab; rooms other than asset rooms are
            // ignored.
            if (_roomType == MessageRoomType.Administrator)
            {
                AdminTab.OnModeratorSubscriberListReceived(_lSubscribers);
                return;
            }
            if (_roomType != MessageRoomType.Asset) return;

            // A member listed twice (a stale connection on the server) counts once
            Dictionary<ushort, AssetSubscriber> subscribers = new Dictionary<ushort, AssetSubscriber>();
            // When a member is listed twice, the last entry for that member is the one kept.
            foreach (AssetSubscriber subscriber in _lSubscribers) subscribers[subscriber.MemberId] = subscriber;

            AssetChannel channel;
            // Subscriber lists are stored only for channels this pane has open.
            if (AssetChannels.TryGetValue(_uiChannelId, out channel))
            {
                AssetSubscribersByChannel[_uiChannelId] = subscribers;
                channel.OnSubscriberListReceived(subscribers.Values);
            }
            // Home and admin tabs get member ids only for listed, non-trashed assets.
            if (IsListedAsset(_uiChannelId))
            {
                List<ushort> luiMemberIds = subscribers.Keys.ToList();
                HomeTab.OnAssetSubscriberListReceived(_uiChannelId, luiMemberIds);
                AdminTab.OnAssetSubscriberListReceived(_uiChannelId, luiMemberIds);
            }
        }

        public void OnRoomSubscriberAdded(MessageRoomType _roomType, ushort _uiChannelId, ushort _uiMemberId)
        {
            if (_roomType == MessageRoomType.Administrator)
            {
                // Administrator-room joins and leaves are forwarded only when this member is a
                // moderator or administrator.
                if (IsModerator) AdminTab.OnModeratorSubscribed(new AssetSubscriber(_uiMemberId));
                return;
            }
            if (_roomType != MessageRoomType.Asset) return;

            Dictionary<ushort, AssetSubscriber> subscribers;
            AssetChannel channel;
            // Applied only after a list for that channel was received; a member already listed is
            // not added again.
            if (AssetSubscribersByChannel.TryGetValue(_uiChannelId, out subscribers) && !subscribers.ContainsKey(_uiMemberId) && AssetChannels.TryGetValue(_uiChannelId, out channel))
            {
                AssetSubscriber subscriber = new AssetSubscriber(_uiMemberId);
                subscribers[_uiMemberId] = subscriber;
                channel.OnMemberSubscribed(subscriber);
            }
            if (IsListedAsset(_uiChannelId))
            {
                HomeTab.OnAssetSubscribed(_uiChannelId, _uiMemberId);
                AdminTab.OnAssetSubscribed(_uiChannelId, _uiMemberId);
            }
        }

        public void OnRoomSubscriberRemoved(MessageRoomType _roomType, ushort _uiChannelId, ushort _uiMemberId)
        {
            if (_roomType == MessageRoomType.Administrator)
            {
                if (IsModerator) AdminTab.OnModeratorUnsubscribed(_uiMemberId);
                return;
            }
            if (_roomType != MessageRoomType.Asset) return;

            Dictionary<ushort, AssetSubscriber> subscribers;
            AssetChannel channel;
            // Remove returns false for a member not listed, and then the channel is not told.
            if (AssetSubscribersByChannel.TryGetValue(_uiChannelId, out subscribers) && subscribers.Remove(_uiMemberId) && AssetChannels.TryGetValue(_uiChannelId, out channel))
                channel.OnMemberUnsubscribed(_uiMemberId);
            if (IsListedAsset(_uiChannelId))
            {
                HomeTab.OnAssetUnsubscribed(_uiChannelId, _uiMemberId);
                AdminTab.OnAssetUnsubscribed(_uiChannelId, _uiMemberId);
            }
        }

        bool IsModerator
        {
            get
            {
                ProjectMember member;
                // False when this client's own member is not known yet.
                return Project.MembersById.TryGetValue(Client.MemberId, out member) && (member.Role == ProjectMember.MemberRole.Moderator || member.Role == ProjectMember.MemberRole.Administrator);
            }
        }

        bool IsListedAsset(ushort _uiAssetId)
        {
            ProjectEntry entry;
            // False before the entry list arrives, for folders, and for trashed assets.
            return HasReceivedProjectEntryList && Project.EntriesById.TryGetValue(_uiAssetId, out entry) && entry is ProjectAssetEntry && !((ProjectAssetEntry)entry).IsTrashed;
        }

        public void OnAssetRevisionCreated(ushort _uiAssetId, ushort _uiRevisionId, string _strRevisionName)
        {
            ProjectEntry entry;
            // The revision is stored on the entry if it is known, and the open channel is told
            // even when the entry is not.
            if (Project.EntriesById.TryGetValue(_uiAssetId, out entry) && entry is ProjectAssetEntry) ((ProjectAssetEntry)entry).Revisions[_uiRevisionId] = _strRevisionName;

            AssetChannel channel;
            if (AssetChannels.TryGetValue(_uiAssetId, out channel)) channel.OnAssetRevisionCreated(_uiRevisionId, _strRevisionName);
        }

        public void OnChatMessageReceived(MessageRoomType _roomType, ushort _uiChannelId, string _strUsername, string _strText)
        {
            // Administrator room chat goes to the admin tab; chat from every other room goes to
            // the home tab.
            if (_roomType == MessageRoomType.Administrator) AdminTab.OnChatMessageReceived(_strUsername, _strText);
            else HomeTab.OnChatMessageReceived(_strUsername, _strText);
        }

        public void OnAssetChannelMessageReceived(ushort _uiAssetId, ServerMessageType _msgType, NetIncomingMessage _msg)
        {
            AssetChannel channel;
            // Messages for assets without an open channel are dropped.
            if (AssetChannels.TryGetValue(_uiAssetId, out channel)) channel.OnAssetMessageReceived(_msgType, _msg);
        }
    }
}
