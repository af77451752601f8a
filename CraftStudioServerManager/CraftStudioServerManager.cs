/*
 * Hosts the server manager's UI in a game window that can hide into the Windows system tray. The
 * constructor resolves the executable and per-user data folders, loads the server settings, and
 * takes the UI language from the client settings file before creating the tray icon. Tray clicks
 * and pipe message 0 only raise a pending-activation flag, which Update consumes on its next frame
 * to restore the window. Initialize creates the MainMenuManager that Update, Draw and OnExiting
 * call into. Settings are written back to the same file on exit or on request.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon;
using System.Reflection;
using NuclearWinter;
using NuclearWinter.UI;
using Color = Microsoft.Xna.Framework.Color;

namespace CraftStudio
{
    class CraftStudioServerManager : NuclearGame
    {
        /// <summary>
        /// Folder holding the executing assembly; the tray icon file is loaded from here.
        /// </summary>
        public readonly string ServerManagerPath;
        public readonly string DataPath;
        public string Username{get; private set;}
        public CraftStudioCommon.ServerSettings Settings{get; private set;}
        public string SettingsFilePath{get{return Path.Combine(DataPath, "ServerManagerSettings.cfg");}}
        public string ClientSettingsFilePath{get{return Path.Combine(DataPath, "Settings.cfg");}}
        /// <summary>
        /// Declared as object but always holds the NotifyIcon set in SetupSystrayIcon. The casts in
        /// the balloon and hide methods rely on the constructor having run that method.
        /// </summary>
        private object SystrayIcon = null;
        private MainMenuManager mMainMenuManager;
        public Style UIStyle{get; private set;}
        public UIFont MediumMonoFont{get; private set;}
        /// <summary>
        /// Set by the tray menu, tray double-click and pipe message 0, and cleared in Update after
        /// the window is shown. Several requests before one frame therefore produce a single
        /// activation.
        /// </summary>
        private bool mbPendingActivation = false;

        public CraftStudioServerManager(string _strUsername)
            : base(false)
        {
            Username = _strUsername;
            ServerManagerPath = Path.GetDirectoryName(Uri.UnescapeDataString(new Uri(Assembly.GetExecutingAssembly().CodeBase).AbsolutePath));
            DataPath = Path.Combine(NuclearWinter.NuclearGame.ApplicationDataFolderPath, "CraftStudio");
            // Creating the folder first matters because SetCurrentDirectory throws on a missing
            // directory. CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(DataPath);
            Directory.SetCurrentDirectory(DataPath);
            Settings = new CraftStudioCommon.ServerSettings();
            Settings.ReadFromFile(SettingsFilePath);
            string strLanguageCode = null;
            // The client settings file begins with a UInt16 that is skipped, followed by a
            // length-prefixed language code string. Only a missing file is tolerated and leaves
            // the code null. A truncated or unreadable file still throws out of the constructor.
            try
            {
                using(FileStream clientSettingsStream = File.OpenRead(ClientSettingsFilePath))
                {
                    using(BinaryReader reader = new BinaryReader(clientSettingsStream))
                    {
                        reader.ReadUInt16();
                        strLanguageCode = reader.ReadString();
                    }
                }
            }
            catch(FileNotFoundException){}
            // A null or empty code falls back to the system UI culture. Otherwise
            // GetCultureInfo("fr"), for example, yields French, and an unknown code throws. The
            // chosen culture is applied to this program's string tables and to the library's.
            var userCulture = string.IsNullOrEmpty(strLanguageCode) ? System.Globalization.CultureInfo.CurrentUICulture : System.Globalization.CultureInfo.GetCultureInfo(strLanguageCode);
            i18n.Common.Culture = userCulture;
            i18n.Strings.Culture = userCulture;
            NuclearWinter.i18n.Common.Culture = userCulture;//override default culture

            // Runs after the culture is set, so the menu item captions are created in the chosen
            // language.
            SetupSystrayIcon();

            // Content
            Content.RootDirectory = "Content";

            // Graphics
            Graphics.IsFullScreen = false;
        }

        private void SetupSystrayIcon()
        {
            NotifyIcon icon = new NotifyIcon();
            SystrayIcon = icon;

            icon.Text = "CraftStudio Server Manager";
            // The icon is requested at 40 by 40 pixels from the executable's folder, not from the
            // data folder that is now the current directory.
            icon.Icon = new System.Drawing.Icon(Path.Combine(ServerManagerPath, "CraftStudioServerManager.ico"), 40, 40);
            icon.Visible = true;

            // Show Manager only raises the activation flag. Exit ends the game, which leads to
            // OnExiting.
            var menuItems = new MenuItem[]{
                new MenuItem(i18n.Strings.ShowManager, (object _sender, EventArgs _e)=>{mbPendingActivation = true;}),
                new MenuItem(i18n.Common.Exit, (object _sender, EventArgs _e)=>{Exit();})
            };
            icon.ContextMenu = new ContextMenu(menuItems);

            icon.DoubleClick += (object _sender, EventArgs _e)=>{
                mbPendingActivation = true;
            };
        }
        /// <summary>
        /// Type 0 requests the window be restored and type 1 shows the tray balloon. Any other
        /// value is ignored.
        /// </summary>
        public void HandlePipeMessage(byte _msgType)
        {
            switch(_msgType)
            {
            case 0:
                mbPendingActivation = true;
                break;
            case 1:
                ShowMinimizedToTrayBalloon();
                break;
            }
        }

        private void ShowMinimizedToTrayBalloon()
        {
            ShowMinimizedToTrayBalloonWindows();
        }

        private void ShowMinimizedToTrayBalloonWindows()
        {
            NotifyIcon icon = (NotifyIcon)SystrayIcon;
            icon.BalloonTipTitle = i18n.Strings.MinimizedToTray;
            icon.BalloonTipText = i18n.Strings.RunningInTheBackground;
            // The balloon timeout is given in milliseconds.
            icon.ShowBalloonTip(5000);
        }

        /// <summary>
        /// The menu manager must exist, so exiting assumes Initialize has already run. The tray
        /// icon is hidden before the settings are saved back to the same file they were loaded
        /// from.
        /// </summary>
        protected override void OnExiting(object _sender, EventArgs _args)
        {
            mMainMenuManager.OnExiting();
            HideSystrayIcon();

            Settings.WriteToFile(SettingsFilePath);

            base.OnExiting(_sender, _args);
        }

        private void HideSystrayIcon()
        {
            ((NotifyIcon)SystrayIcon).Visible = false;
        }

        /// <summary>
        /// Writes to the same path as OnExiting, so an explicit save and the exit save never
        /// diverge.
        /// </summary>
        public void SaveSettings()
        {
            Settings.WriteToFile(SettingsFilePath);
        }

        protected override void Initialize()
        {
            IsMouseVisible = true;

            base.Initialize();

            mMainMenuManager = new MainMenuManager(this);

            // When started minimized, the window is hidden at once and no balloon is shown.
            if(Program.StartMinimized)
            {
                Form.WindowState = FormWindowState.Minimized;
                Form.Hide();
            }
            // Captured by the Resize handler below, so it persists across minimizes. The balloon
            // appears only on the first user minimize, and never when the program starts
            // minimized. Every minimize hides the window, so it leaves the taskbar and only the
            // tray icon remains.
            bool bFirstMinimize = !Program.StartMinimized;
            Form.Resize += (object _sender, EventArgs _e)=>{
                if(Form.WindowState == FormWindowState.Minimized)
                {
                    Form.Hide();
                    if(bFirstMinimize)
                    {
                        bFirstMinimize = false;
                        ShowMinimizedToTrayBalloon();
                    }
                }
            };
            // Asks for confirmation only while the local server runs; answering No cancels the
            // close.
            Form.FormClosing += (Object _sender, FormClosingEventArgs _e)=>{
                if(mMainMenuManager.IsLocalServerRunning)
                {
                    if(MessageBox.Show(i18n.Strings.AreYouSureExit, i18n.Strings.LocalServerIsRunning, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    {
                        _e.Cancel = true;
                    }
                }
            };
            // Starts the server after the closing guard is attached, so an auto-started server is
            // still protected from an accidental close.
            if(Program.AutoStartLocalServer)
            {
                mMainMenuManager.StartLocalServer();
            }
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            UIStyle = new Style();
            UIStyle.SmallFont = new UIFont(Content.Load<SpriteFont>("Fonts/SmallFont"), 12,-2);
            UIStyle.MediumFont = new UIFont(Content.Load<SpriteFont>("Fonts/MediumFont"), 16,-1);
            UIStyle.ParagraphFont = new UIFont(Content.Load<SpriteFont>("Fonts/ParagraphFont"),18,-2);
            UIStyle.LargeFont = new UIFont(Content.Load<SpriteFont>("Fonts/LargeFont"), 22, -5);
            UIStyle.ExtraLargeFont = new UIFont(Content.Load<SpriteFont>("Fonts/ExtraLargeFont"), 28, -8);
            MediumMonoFont = new UIFont(Content.Load<SpriteFont>("Fonts/MediumMonoFont"), 18, -2);//uses same base-line as ParagraphFont above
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

            // Radio buttons reuse the button corner size, so the two stay matched if that value
            // changes.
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
            // Edit boxes reuse the button hover overlay texture rather than loading their own.
            UIStyle.EditBoxHoverOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonHoverOverlay");
            // Color is a struct, so this copies the current default color. Later changes to
            // DefaultTextColor do not reach edit boxes.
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

            UIStyle.RichTextAreaFrame = Content.Load<Texture2D>("Sprites/Panels/ClearPanel");
            UIStyle.RichTextAreaPadding = new Box(15);
            UIStyle.RichTextAreaIndentOffset = 20;
            UIStyle.RichTextAreaScissorOffset = 6;
        }

        protected override void Update(GameTime _time)
        {
            // The window is shown before being set to Normal so that a hidden, minimized form
            // reappears restored. It is then activated to take focus, and the flag is cleared only
            // after these steps.
            if(mbPendingActivation)
            {
                Form.Show();
                Form.WindowState = FormWindowState.Normal;
                Form.Activate();
                mbPendingActivation=false;
            }
            // Frame time in seconds; at 60 frames per second this is about 0.0167.
            float fElapsedTime = (float)(_time.ElapsedGameTime.TotalSeconds);

            mMainMenuManager.Update(fElapsedTime);

            base.Update(_time);
        }

        protected override void Draw(GameTime _time)
        {
            // The menu UI draws before the base class finishes the frame.
            mMainMenuManager.Draw();            
            
            base.Draw(_time);
        }
    }
}
