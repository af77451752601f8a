/*
 * Runs the CraftStudio client as an XNA game. The constructor resolves the client and data
 * folders, reads settings, applies one UI culture to every resource set and loads the saved
 * project list. Initialize then builds the UIManager and wires the MasterClient callbacks, and
 * LoadContent fills the UI style. Code on other threads hands work to the main thread: the pipe
 * handler sets URIToOpen and mbPendingActivation, while the disconnect, offline, download and
 * process-exit callbacks queue actions with RunOnMainThread. Update drains both each frame before
 * updating MasterClient and UIManager, and exiting writes settings and the project list back
 * before disconnecting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon;
using CraftStudioMasterCommon;
using NuclearWinter;
using NuclearWinter.UI;

namespace CraftStudio
{
    class CraftStudioClient : NuclearGame
    {
        /// <summary>
        /// Written as the first field of Projects.dat; LoadProjectList reads past it without
        /// checking the value.
        /// </summary>
        public const UInt16 ProjectListFormatVersion = 1;

        /// <summary>
        /// Folder holding the running assembly; StartServerManager looks for
        /// CraftStudioServerManager.exe here.
        /// </summary>
        public readonly string ClientPath;
        /// <summary>
        /// Per-user folder under the application data path, created in the constructor if absent;
        /// settings, the project list and extracted games under its Games subfolder live here.
        /// </summary>
        public readonly string DataPath;
        public string SettingsFilePath { get { return Path.Combine(DataPath, "Settings.cfg"); } }
        public string ProjectListFilePath { get { return Path.Combine(DataPath, "Projects.dat"); } }

        public Settings Settings { get; private set; }
        public Authentication Authentication { get; private set; }
        public MasterClient MasterClient { get; private set; }
        public UIManager UIManager { get; private set; }

        public List<ProjectListEntry> ProjectEntries { get; private set; }
        /// <summary>
        /// Index of ProjectEntries by project GUID, rebuilt by LoadProjectList and updated by
        /// OpenURI alongside the list, so code that adds or removes entries has to change both to
        /// keep lookups in step.
        /// </summary>
        public Dictionary<Guid, ProjectListEntry> ProjectEntriesByGuid { get; private set; }

        public Style UIStyle { get; private set; }
        public UIFont MediumMonoFont { get; private set; }
        public UIFont MediumBoldFont { get; private set; }

        // Set from the pipe thread, read on the main thread
        string mstrURIToOpen;
        /// <summary>
        /// Update takes the value with Interlocked.Exchange, which clears it too, so each URI is
        /// opened once; a second URI set before the next frame replaces the first.
        /// </summary>
        public string URIToOpen { get { return mstrURIToOpen; } set { mstrURIToOpen = value; } }

        /// <summary>
        /// True when Settings.cfg did not exist at startup; Initialize then opens the welcome
        /// popup.
        /// </summary>
        bool mbFirstRun;
        /// <summary>
        /// Set by HandlePipeMessage on the pipe thread; volatile so the main thread's Update sees
        /// the write, and Update clears it before restoring and activating the window.
        /// </summary>
        volatile bool mbPendingActivation;
        /// <summary>
        /// Actions queued from any thread by RunOnMainThread, guarded by locking this list and
        /// drained once per Update.
        /// </summary>
        readonly List<Action> mlMainThreadActions = new List<Action>();

        public CraftStudioClient(bool _bStartOffline)
            : base(false)
        {
            // CodeBase is a file URI whose path is percent-encoded, so unescaping turns sequences
            // such as %20 back into spaces before the directory is taken.
            ClientPath = Path.GetDirectoryName(Uri.UnescapeDataString(new Uri(Assembly.GetExecutingAssembly().CodeBase).AbsolutePath));
            DataPath = Path.Combine(NuclearGame.ApplicationDataFolderPath, "CraftStudio");
            Directory.CreateDirectory(DataPath);

            // Settings
            mbFirstRun = !File.Exists(SettingsFilePath);
            Settings = new Settings();
            Settings.ReadFromFile(SettingsFilePath);

            // An empty CultureName follows the system UI culture; otherwise GetCultureInfo looks
            // the name up and throws for a name it doesn't know. The same culture is pushed to
            // every resource class below so all strings come out in one language.
            var userCulture = string.IsNullOrEmpty(Settings.CultureName) ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo(Settings.CultureName);
            i18n.Common.Culture = userCulture;
            i18n.BlockShapeFaces.Culture = userCulture;
            i18n.BlockTypeShapes.Culture = userCulture;
            i18n.GameControls.Culture = userCulture;
            i18n.GameObjectComponents.Culture = userCulture;
            i18n.Physics.Culture = userCulture;
            i18n.VisualScripting.Culture = userCulture;
            NuclearWinter.i18n.Common.Culture = userCulture;

            // Projects
            LoadProjectList();

            // Account
            Authentication = new Authentication(DataPath);
            // Gets this client and the offline flag passed to the constructor; its handlers are
            // assigned later in Initialize, once UIManager exists.
            MasterClient = new MasterClient(this, _bStartOffline);

            // Content
            Content.RootDirectory = "Content";

            // Graphics
            Graphics.IsFullScreen = false;
        }

        //----------------------------------------------------------------------
        // My Projects list

        void LoadProjectList()
        {
            // A fresh list each call, so a truncated file keeps the entries read so far and a
            // missing file falls back to the featured projects.
            ProjectEntries = new List<ProjectListEntry>();

            try
            {
                using (FileStream fs = File.OpenRead(ProjectListFilePath))
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    // Format version, read only to move past it. After it come a count and that
                    // many records of hostname, port, 16 GUID bytes, type byte and name, in the
                    // same order SaveProjectList writes them.
                    reader.ReadUInt16();
                    int iCount = reader.ReadInt32();
                    for (int i = 0; i < iCount; i++)
                    {
                        string strHostname = reader.ReadString();
                        int iPort = reader.ReadInt32();
                        Guid projectGuid = new Guid(reader.ReadBytes(16));
                        ProjectType projectType = (ProjectType)reader.ReadByte();
                        string strName = reader.ReadString();
                        ProjectEntries.Add(new ProjectListEntry(new ProjectAddress(strHostname, iPort, projectGuid), projectType, strName));
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // No saved list yet, so the featured projects are the starting list.
                ProjectEntries.AddRange(ProjectListEntry.FeaturedProjects);
            }
            catch (EndOfStreamException)
            {
                // Truncated list: keep the entries read so far
            }

            // Built after reading so it covers whichever entries were kept; when two entries share
            // a GUID, the later one wins here while both stay in ProjectEntries.
            ProjectEntriesByGuid = new Dictionary<Guid, ProjectListEntry>();
            foreach (ProjectListEntry entry in ProjectEntries)
                ProjectEntriesByGuid[entry.Address.ProjectGUID] = entry;
        }

        public void SaveProjectList()
        {
            // File.Create truncates any older file, so the whole list is rewritten each time.
            using (FileStream fs = File.Create(ProjectListFilePath))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                writer.Write(ProjectListFormatVersion);
                writer.Write(ProjectEntries.Count);
                foreach (ProjectListEntry entry in ProjectEntries)
                {
                    writer.Write(entry.Address.Hostname);
                    writer.Write(entry.Address.Port);
                    writer.Write(entry.Address.ProjectGUID.ToByteArray());
                    writer.Write((byte)entry.CachedType);
                    // A null cached name is stored as an empty string, since BinaryWriter throws
                    // when given a null string.
                    writer.Write(entry.CachedName ?? "");
                }
            }
        }

        public void SaveSettings()
        {
            Settings.WriteToFile(SettingsFilePath);
        }

        //----------------------------------------------------------------------
        // Start

        protected override void Initialize()
        {
            IsMouseVisible = true;

            // In XNA, base.Initialize calls LoadContent, so UIStyle and the fonts are loaded
            // before the UIManager below is created.
            base.Initialize();

            Window.Title = "CraftStudio";
            InputMgr.ActiveShortcutKey = Settings.Controls.ShortcutKeySetting;

            UIManager = new UIManager(this, Content);

            // The MasterClient callbacks refer to UIManager, so they are wired only after it
            // exists.
            MasterClient.RosterHandler = UIManager.MainMenu;
            MasterClient.ConnectingHandler = UIManager.OnMasterClientConnecting;
            // Called directly, unlike the two handlers below; the account type is recorded before
            // the UI is told.
            MasterClient.ConnectedHandler = (UserAccountType _accountType) =>
            {
                Authentication.AccountType = _accountType;
                UIManager.OnMasterClientConnected();
            };
            // These two are also called from the host name resolution thread
            MasterClient.DisconnectedHandler = (string _strReason, bool _bWasConnected) => RunOnMainThread(() =>
            {
                // Stop the client so that MasterClient.Update tries again (a failed resolution leaves it running)
                MasterClient.Disconnect();
                // Whether disconnected or switched offline, the account falls back to the offline
                // type.
                Authentication.AccountType = Authentication.OfflineAccountType;
                UIManager.OnMasterClientDisconnected(_strReason, _bWasConnected, MasterClient.OfflineMode);
            });
            MasterClient.GoOfflineHandler = () => RunOnMainThread(() =>
            {
                Authentication.AccountType = Authentication.OfflineAccountType;
                UIManager.OnMasterClientDisabled();
            });

            // When the client starts offline, the UI gets its disabled state at once, the same
            // call GoOfflineHandler makes.
            if (MasterClient.OfflineMode)
                UIManager.OnMasterClientDisabled();

            if (mbFirstRun)
                new Popups.WelcomePopup(UIManager).Open();

            // Passing true adds the local-server and start-minimized flags to the server manager's
            // arguments.
            if (Settings.AutoStartLocalServer)
                StartServerManager(true);
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            // Fonts and textures load from the Content folder set in the constructor, named by
            // path without extension.
            UIStyle = new Style();
            UIStyle.SmallFont = new UIFont(Content.Load<SpriteFont>("Fonts/SmallFont"), 12, -2);
            UIStyle.MediumFont = new UIFont(Content.Load<SpriteFont>("Fonts/MediumFont"), 16, -1);
            UIStyle.ParagraphFont = new UIFont(Content.Load<SpriteFont>("Fonts/ParagraphFont"), 18, -2);
            UIStyle.LargeFont = new UIFont(Content.Load<SpriteFont>("Fonts/LargeFont"), 22, -5);
            UIStyle.ExtraLargeFont = new UIFont(Content.Load<SpriteFont>("Fonts/ExtraLargeFont"), 28, -8);
            MediumMonoFont = new UIFont(Content.Load<SpriteFont>("Fonts/MediumMonoFont"), 18, -2);
            MediumBoldFont = new UIFont(Content.Load<SpriteFont>("Fonts/MediumBoldFont"), 16, -1);
            // Text color as RGB bytes; the edit box text color below reuses it.
            UIStyle.DefaultTextColor = new Color(69, 65, 57);
            UIStyle.DefaultLinkColor = NuclearWinter.Utils.ColorFromHex("4a3ec7");
            UIStyle.DefaultButtonHeight = 40;

            UIStyle.Panel = Content.Load<Texture2D>("Sprites/Panels/SimplePanel");
            UIStyle.PanelCornerSize = 10;

            UIStyle.LabelPadding = new Box(5);

            UIStyle.ButtonCornerSize = 10;
            UIStyle.ButtonVerticalPadding = 0;
            UIStyle.ButtonHorizontalPadding = 10;
            UIStyle.ButtonFrame = Content.Load<Texture2D>("Sprites/Buttons/Button");
            UIStyle.ButtonDownFrame = Content.Load<Texture2D>("Sprites/Buttons/ButtonDown");
            UIStyle.ButtonHoverOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonHoverOverlay");
            UIStyle.ButtonFocusOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonFocusOverlay");
            UIStyle.ButtonDownOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonDownOverlay");

            // Radio buttons reuse the button corner size, so changing ButtonCornerSize above
            // changes both.
            UIStyle.RadioButtonCornerSize = UIStyle.ButtonCornerSize;
            UIStyle.RadioButtonFrameOffset = 5;
            UIStyle.ButtonFrameLeft = Content.Load<Texture2D>("Sprites/Buttons/ButtonLeft");
            UIStyle.ButtonDownFrameLeft = Content.Load<Texture2D>("Sprites/Buttons/ButtonDownLeft");
            UIStyle.ButtonFrameMiddle = Content.Load<Texture2D>("Sprites/Buttons/ButtonMiddle");
            UIStyle.ButtonDownFrameMiddle = Content.Load<Texture2D>("Sprites/Buttons/ButtonDownMiddle");
            UIStyle.ButtonFrameRight = Content.Load<Texture2D>("Sprites/Buttons/ButtonRight");
            UIStyle.ButtonDownFrameRight = Content.Load<Texture2D>("Sprites/Buttons/ButtonDownRight");

            UIStyle.EditBoxFrame = Content.Load<Texture2D>("Sprites/EditBox");
            UIStyle.EditBoxCornerSize = 15;
            // The edit box reuses the button hover overlay texture.
            UIStyle.EditBoxHoverOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonHoverOverlay");
            UIStyle.EditBoxTextColor = UIStyle.DefaultTextColor;
            UIStyle.EditBoxPadding = new Box(10);

            UIStyle.TooltipFrame = Content.Load<Texture2D>("Sprites/Menu/TooltipFrame");

            UIStyle.DropDownBoxEntryHoverOverlay = Content.Load<Texture2D>("Sprites/ListView/ListRowHoverOverlay");
            UIStyle.DropDownBoxPadding = new Box(10);
            UIStyle.DropDownBoxTextPadding = new Box(5);
            UIStyle.DropDownArrow = Content.Load<Texture2D>("Sprites/Menu/DropDownArrow");

            UIStyle.CheckBoxChecked = Content.Load<Texture2D>("Sprites/CheckBox/Checked");
            UIStyle.CheckBoxUnchecked = Content.Load<Texture2D>("Sprites/CheckBox/Unchecked");
            UIStyle.CheckBoxFrame = Content.Load<Texture2D>("Sprites/CheckBox/CheckBoxFrame");
            UIStyle.CheckBoxFrameHover = Content.Load<Texture2D>("Sprites/CheckBox/CheckBoxFrameHoverOverlay");

            UIStyle.VerticalScrollbar = Content.Load<Texture2D>("Sprites/Menu/VerticalScrollbar");
            UIStyle.VerticalScrollbarCornerSize = 5;

            UIStyle.SplitterSize = 12;
            UIStyle.SplitterFrame = Content.Load<Texture2D>("Sprites/SplitterFrame");
            UIStyle.SplitterFrameCornerSize = 6;
            UIStyle.SplitterCollapseArrow = Content.Load<Texture2D>("Sprites/SplitterCollapseArrow");
            UIStyle.SplitterDragHandle = Content.Load<Texture2D>("Sprites/SplitterDragHandle");

            UIStyle.TextAreaFrame = Content.Load<Texture2D>("Sprites/Panels/ClearPanel");
            UIStyle.TextAreaPadding = new Box(15);
            UIStyle.TextAreaGutterFrame = Content.Load<Texture2D>("Sprites/Menu/TextAreaGutterFrame");
            UIStyle.TextAreaGutterCornerSize = 15;
            UIStyle.TextAreaScissorOffset = 6;

            // Rich text areas use the same clear panel texture and padding as plain text areas.
            UIStyle.RichTextAreaFrame = Content.Load<Texture2D>("Sprites/Panels/ClearPanel");
            UIStyle.RichTextAreaPadding = new Box(15);
            UIStyle.RichTextAreaIndentOffset = 20;
            UIStyle.RichTextAreaScissorOffset = 6;

            UIStyle.SpinningWheel = Content.Load<Texture2D>("Sprites/Menu/SpinningWheel");
            UIStyle.ListViewStyle.ListViewFrame = Content.Load<Texture2D>("Sprites/ListView/ListViewFrame");
            UIStyle.ListViewStyle.ListViewFrameCornerSize = 10;
            UIStyle.NotebookStyle.TabClose = Content.Load<Texture2D>("Sprites/Notebook/TabClose");
        }

        //----------------------------------------------------------------------
        // Frame

        protected override void Update(GameTime _time)
        {
            // Frame time in seconds, handed to MasterClient and UIManager.
            float fElapsedTime = (float)_time.ElapsedGameTime.TotalSeconds;

            List<Action> lActions;
            // Copy and clear under the lock, then run outside it: an action that queues another
            // doesn't change the list being walked, and the new action runs next frame.
            lock (mlMainThreadActions)
            {
                lActions = new List<Action>(mlMainThreadActions);
                mlMainThreadActions.Clear();
            }
            lActions.ForEach(_action => _action());

            // Restores a minimized window before activating it, as a second instance asks through
            // the pipe.
            if (mbPendingActivation)
            {
                mbPendingActivation = false;
                Form.WindowState = FormWindowState.Normal;
                Form.Activate();
            }

            // Exchange reads and clears in one step, so a URI the pipe thread writes between a
            // separate read and clear can't be lost.
            string strURI = Interlocked.Exchange(ref mstrURIToOpen, null);
            if (strURI != null)
                OpenURI(strURI);

            // Queued callbacks have already run this frame, so these updates see their changes.
            MasterClient.Update(fElapsedTime);
            UIManager.Update(fElapsedTime);

            base.Update(_time);
        }

        protected override void Draw(GameTime _time)
        {
            UIManager.Draw();

            base.Draw(_time);
        }

        protected override void OnExiting(object _sender, EventArgs _args)
        {
            // Settings and the project list are written before the master connection is closed.
            SaveSettings();
            SaveProjectList();
            MasterClient.Disconnect();

            base.OnExiting(_sender, _args);
        }

        /// <summary>
        /// Callable from any thread; the action runs at the start of a later Update on the main
        /// thread.
        /// </summary>
        void RunOnMainThread(Action _action)
        {
            lock (mlMainThreadActions)
                mlMainThreadActions.Add(_action);
        }

        void ShowMessage(string _strTitle, string _strMessage)
        {
            // Closing the message popup when it is on top lets the new message replace the one
            // shown, as PlayGame does when moving from downloading to started.
            if (UIManager.TopMostPopup == UIManager.MessagePopup)
                UIManager.MessagePopup.Close();

            UIManager.MessagePopup.Setup(_strTitle, _strMessage, i18n.Common.Close, false, null);
            UIManager.MessagePopup.Open(600, 250);
        }

        //----------------------------------------------------------------------
        // Second instance (called from the pipe thread)

        public void HandlePipeMessage(ClientPipeMessageType _msgType, BinaryReader _reader)
        {
            // Runs on the pipe thread, so it only sets fields that Update reads; message types not
            // listed are ignored.
            switch (_msgType)
            {
                case ClientPipeMessageType.OpenURI:
                    // The URI is read from the message body, and the window is raised as well so
                    // the result is visible.
                    URIToOpen = _reader.ReadString();
                    mbPendingActivation = true;
                    break;
                case ClientPipeMessageType.BringToFront:
                    mbPendingActivation = true;
                    break;
            }
        }

        // Project links: craftstudio://host:port/projectGuid[/name]
        static ProjectListEntry ParseProjectURI(string _strURI)
        {
            // Returns null for anything that isn't an absolute craftstudio URI or whose first path
            // segment isn't a GUID.
            Uri uri;
            if (!Uri.TryCreate(_strURI, UriKind.Absolute, out uri) || uri.Scheme != "craftstudio")
                return null;

            // Trimming slashes then splitting turns /G/My%20Game into G and My%20Game; an empty
            // path gives one empty segment, which fails the GUID parse.
            string[] astrSegments = uri.AbsolutePath.Trim('/').Split('/');
            Guid projectGuid;
            if (!Guid.TryParse(astrSegments[0], out projectGuid))
                return null;

            // Without a second segment the host doubles as the display name. A URI with no port
            // gets 4232, and the type is always Game.
            string strName = astrSegments.Length > 1 ? Uri.UnescapeDataString(astrSegments[1]) : uri.Host;
            return new ProjectListEntry(new ProjectAddress(uri.Host, uri.IsDefaultPort ? 4232 : uri.Port, projectGuid), ProjectType.Game, strName);
        }

        void OpenURI(string _strURI)
        {
            ProjectListEntry entry = ParseProjectURI(_strURI);
            if (entry == null)
                return;

            ProjectListEntry existingEntry;
            // A project already in the list is just selected, with no prompt.
            if (ProjectEntriesByGuid.TryGetValue(entry.Address.ProjectGUID, out existingEntry))
            {
                UIManager.MainMenu.ActiveProjectEntry = existingEntry;
                return;
            }

            // Asks before adding; the callback checks the GUID again because the list may have
            // changed while the popup was open.
            UIManager.MessagePopup.Setup(i18n.Common.ConfirmAddProjectPopupTitle, string.Format(i18n.Common.ConfirmAddProject, entry.CachedName), i18n.Common.Add, NuclearWinter.i18n.Common.Cancel, (bool _bConfirmed) =>
            {
                if (!_bConfirmed || ProjectEntriesByGuid.ContainsKey(entry.Address.ProjectGUID))
                    return;

                ProjectEntries.Add(entry);
                ProjectEntriesByGuid[entry.Address.ProjectGUID] = entry;
                UIManager.MainMenu.AppendProjectEntry(entry);
                UIManager.MainMenu.ActiveProjectEntry = entry;
            });
            // Height from style values: with DefaultButtonHeight 40 this is 140 plus twice
            // PopupFrameCornerSize.
            UIManager.MessagePopup.Open(500, UIStyle.PopupFrameCornerSize * 2 + UIStyle.DefaultButtonHeight * 3 + 20);
        }

        //----------------------------------------------------------------------
        // Child programs

        public static void OpenURL(string _strURL)
        {
            Shell.OpenURL(_strURL);
        }

        // .NET programs run through Mono where Windows doesn't run them itself
        public static ProcessStartInfo CreateStartInfo(string _strExePath, string _strArgs)
        {
            // Mono is chosen when its runtime type exists and the OS isn't Windows NT; the exe
            // path is then quoted and handed to the mono command, so /a b/x.exe with args -v
            // becomes mono "/a b/x.exe" -v.
            bool bMono = Type.GetType("Mono.Runtime") != null && Environment.OSVersion.Platform != PlatformID.Win32NT;
            return bMono ? new ProcessStartInfo("mono", "\"" + _strExePath + "\" " + _strArgs) : new ProcessStartInfo(_strExePath, _strArgs);
        }

        static void StartProgram(string _strExePath, string _strArgs, bool _bRaiseEvents, Action<int> _exitedHandler)
        {
            var process = new Process();
            process.StartInfo = CreateStartInfo(_strExePath, _strArgs);
            // With shell execution off, the file and arguments run directly; the working directory
            // is the exe's folder, so relative paths inside the program resolve there.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(_strExePath);
            if (_bRaiseEvents)
            {
                process.EnableRaisingEvents = true;
                // Exited is raised off the main thread, so the handler must hand UI work over, as
                // PlayGame does with RunOnMainThread. Events are enabled only when _bRaiseEvents
                // is true, which is when _exitedHandler is used.
                process.Exited += (_sender, _e) => _exitedHandler(process.ExitCode);
            }
            process.Start();
        }

        public void StartServerManager(bool _bAutoStart)
        {
            // The username is quoted so spaces survive; autostart appends --local-server and
            // --start-minimized.
            string strArgs = "--username=\"" + Authentication.Username + "\"" + (_bAutoStart ? " --local-server --start-minimized" : "");
            try
            {
                StartProgram(Path.Combine(ClientPath, "CraftStudioServerManager.exe"), strArgs, false, null);
            }
            catch (Exception)
            {
                // Any failure to start, including a missing exe, shows a message instead of
                // propagating.
                ShowMessage(i18n.Common.CouldNotStartServerManagerTitle, i18n.Common.CouldNotStartServerManager);
            }
        }

        public void PlayGame(string _strSlug, string _strTitle)
        {
            // Each game extracts into its own folder, named by its slug, under DataPath/Games.
            string strGamePath = Path.Combine(DataPath, "Games", _strSlug);
            ShowMessage(_strTitle, i18n.Common.DownloadingGame);

            var webClient = new WebClient();
            // A null proxy makes WebClient connect directly, without proxy detection.
            webClient.Proxy = null;
            // Completion may arrive on another thread, so all handling, zip extraction included,
            // runs as a queued main-thread action.
            webClient.DownloadDataCompleted += (_sender, _e) => RunOnMainThread(() =>
            {
                try
                {
                    // Rethrowing sends download errors to the same catch as extraction and launch
                    // errors.
                    if (_e.Error != null)
                        throw _e.Error;

                    // Existing files are overwritten, so a repeated download replaces the older
                    // copy.
                    using (var zipFile = Ionic.Zip.ZipFile.Read(new MemoryStream(_e.Result)))
                        zipFile.ExtractAll(strGamePath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);

                    // The first .exe found anywhere under the game folder is launched; if there is
                    // none, First throws into the catch below.
                    string strExePath = Directory.GetFiles(strGamePath, "*.exe", SearchOption.AllDirectories).First();
                    // Exit code 0 reports a proper exit; any other code is shown in the message.
                    StartProgram(strExePath, "", true, (int _iExitCode) => RunOnMainThread(() =>
                        ShowMessage(_strTitle, _iExitCode == 0 ? i18n.Common.GameExitedProperly : string.Format(i18n.Common.GameExitedWithStatusCode, _iExitCode))));
                    ShowMessage(_strTitle, i18n.Common.GameStarted);
                }
                catch (Exception _exception)
                {
                    ShowMessage(_strTitle, i18n.Common.ErrorDownloadingGame + "\n" + _exception.Message);
                }
            });
            // The archive path repeats the slug as folder and file name.
            webClient.DownloadDataAsync(new Uri("https://store.games-portal.example/games/" + _strSlug + "/" + _strSlug + ".zip"));
        }
    }
}
