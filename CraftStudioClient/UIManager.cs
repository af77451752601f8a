/*
 * Builds and holds the client's top-level menu interface: it loads shared textures, icon button
 * styles and the script editor's text style, then creates the popups and panes and lays out a
 * background panel holding a splitter with the main menu on the left and RightPane on the right.
 * The home pane is opened once that layout exists. Each frame, Update advances the query client
 * and every project pane's network client before the base menu manager updates. Master-server
 * connection events are passed on to the main menu and home pane, and DisconnectAll resets the
 * same clients that Update drives.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudio.Project;
using CraftStudio.Panes;
using CraftStudio.Popups;
using CraftStudio.i18n;
using NuclearWinter;
using NuclearWinter.UI;
using static NuclearWinter.UI.Button;
using CraftStudioCommon.Network;
using CraftStudioCommon;
using CraftStudioMasterCommon;


namespace CraftStudio
{
    /// <summary>
    /// Every UI piece shared across panes and popups is owned here and created once, in the
    /// constructor; the properties have private setters, so other code can read them but only this
    /// class assigns them.
    /// </summary>
    class UIManager : NuclearWinter.UI.MenuManager<CraftStudioClient>
    {
        public const float  SelectionOffsetAnimationSpeed = 0.25f;
        /// <summary>
        /// Width in pixels of each dash in SelectionTex; LoadResources builds a texture twice this
        /// wide, half black and half white.
        /// </summary>
        public const int    SelectionDashSize = 4;

        /// <summary>
        /// Kept so ToggleMainMenu can collapse or expand the left menu after construction.
        /// </summary>
        NuclearWinter.UI.Splitter mMainMenuSplitter;

        public MainMenu MainMenu { get; private set; }
        public HomePane HomePane { get; private set; }
        public CommunityPane CommunityPane { get; private set; }
        /// <summary>
        /// Open project panes keyed by Guid; empty when constructed. Update and DisconnectAll walk
        /// it, so each entry's Client must be non-null.
        /// </summary>
        public Dictionary<Guid, ProjectPane> ProjectPanes { get; private set; }
        public CraftStudio.Project.Client QueryClient { get; private set; }

        public Texture2D GameIconTex { get; private set; }
        public Texture2D MovieIconTex { get; private set; }
        public Texture2D DefaultUserPicture { get; private set; }
        /// <summary>
        /// Index 0 is the offline icon and index 1 the online icon, following the order they are
        /// loaded in LoadResources.
        /// </summary>
        public Texture2D[] MemberPresenceIcons { get; private set; }
        public Dictionary<ProjectEntryType, Texture2D> AssetIcons { get; private set; }
        public Texture2D AddOrRemoveIconTex { get; private set; }
        public Texture2D ClearPanelTex { get; private set; }
        public Texture2D ToolPanelTex { get; private set; }
        public Texture2D ViewPanelTex { get; private set; }
        public Texture2D ContainerPanelTex { get; private set; }
        public Texture2D EditBoxInvalidFrame { get; private set; }

        public NuclearWinter.UI.Panel RightPane { get; private set; }

        public BrowseServerPopup BrowseServerPopup { get; private set; }
        public AddFriendOrGroupPopup AddFriendOrGroupPopup { get; private set; }
        public AboutPopup AboutPopup { get; private set; }
        
        public ProgressPopup ProgressPopup { get; private set; }
        public EditBoxPopup EditBoxPopup { get; private set; }
        public ColorSelectPopup ColorSelectPopup { get; private set; }
        public PremiumPopup PremiumPopup { get; private set; }

        public Texture2D RenameIcon { get; private set; }
        public Texture2D RenameIconHover { get; private set; }
        public Texture2D RenameIconDown { get; private set; }
        public NuclearWinter.UI.Button.ButtonStyle RenameIconStyle { get; private set; }

        public Texture2D TrashIcon { get; private set; }
        public Texture2D TrashIconHover { get; private set; }
        public Texture2D TrashIconDown { get; private set; }
        public NuclearWinter.UI.Button.ButtonStyle TrashIconStyle { get; private set; }

        public Texture2D RestoreIcon { get; private set; }
        public Texture2D RestoreIconHover { get; private set; }
        public Texture2D RestoreIconDown { get; private set; }
        public NuclearWinter.UI.Button.ButtonStyle RestoreIconStyle { get; private set; }

        public Texture2D LockIcon { get; private set; }
        public Texture2D LockIconHover { get; private set; }
        public Texture2D LockIconDown { get; private set; }
        public NuclearWinter.UI.Button.ButtonStyle LockIconStyle { get; private set; }

        public Texture2D UnlockIcon { get; private set; }
        public Texture2D UnlockIconHover { get; private set; }
        public Texture2D UnlockIconDown { get; private set; }
        public NuclearWinter.UI.Button.ButtonStyle UnlockIconStyle { get; private set; }

        public Texture2D DeleteIcon { get; private set; }
        public Texture2D DeleteIconHover { get; private set; }
        public Texture2D DeleteIconDown { get; private set; }
        public NuclearWinter.UI.Button.ButtonStyle DeleteIconStyle { get; private set; }

        public Texture2D ConfirmIcon { get; private set; }
        public Texture2D ConfirmIconHover { get; private set; }
        public Texture2D ConfirmIconDown { get; private set; }
        public NuclearWinter.UI.Button.ButtonStyle ConfirmIconStyle { get; private set; }
        
        public Texture2D PlayButtonTex { get; private set; }
        public Texture2D PauseButtonTex { get; private set; }
        public Texture2D StopButtonTex { get; private set; }

        public Texture2D AdministrationIcon { get; private set; }
        public Texture2D PlayIcon { get; private set; }
        public Texture2D ExportIcon { get; private set; }
        public Texture2D ImportIcon { get; private set; }

        /// <summary>
        /// None means "no icon": PremiumIcons has no entry for it, and GetPremiumIconForMember
        /// returns null instead of looking it up.
        /// </summary>
        public enum PremiumIconType
        {
            None,
            Star,
            Lightning,
            Skull,
            Heart,
            Cube,
            FreeWeekEnd
        }
        public Dictionary<PremiumIconType, Texture2D> PremiumIcons { get; private set; }

        public Texture2D SelectionTex { get; private set; }
        
        public TextAreaStyle ScriptTextAreaStyle { get; private set; }

        /// <summary>
        /// Edit box frames indexed 0, 1 and 2, loaded as the red, green and blue frames; the array
        /// has exactly three slots.
        /// </summary>
        public Texture2D[] TransformFieldFrames = new Texture2D[3];
        
        public UIManager(CraftStudioClient _game, ContentManager _content):
            base(_game, _game.UIStyle, _content)
        {
            // Resources are loaded before any popup or pane is built, so every texture and style
            // property already holds its value when those constructors receive this manager.
            LoadResources();

            // A project client made with a null first argument, kept apart from the per-project
            // clients in ProjectPanes; both kinds are advanced by Update and reset by
            // DisconnectAll.
            QueryClient = new CraftStudio.Project.Client(null, Game);

            BrowseServerPopup = new BrowseServerPopup(this);
            AddFriendOrGroupPopup = new AddFriendOrGroupPopup(this);
            AboutPopup = new AboutPopup(this);
            ProgressPopup = new ProgressPopup(this);
            EditBoxPopup = new EditBoxPopup(this);
            ColorSelectPopup = new ColorSelectPopup(this);
            PremiumPopup = new PremiumPopup(this);
            
            HomePane = new HomePane(this);
            CommunityPane = new CommunityPane(this);
            // Starts empty; no project pane is open when the manager is first shown.
            ProjectPanes = new Dictionary<Guid, ProjectPane>();

            // Add background panel.
            Panel BackgroundPanel = new Panel(MenuScreen, Content.Load<Texture2D>("Sprites/Panels/Background"), 30);
            // The background panel is the single child of the screen root, and every later element
            // hangs below it.
            MenuScreen.Root.AddChild(BackgroundPanel);
            BackgroundPanel.Padding = new Box(5);

            // Create main menu splitter.
            mMainMenuSplitter = new NuclearWinter.UI.Splitter(MenuScreen, Direction.Left, true);
            BackgroundPanel.AddChild(mMainMenuSplitter);
            // Sets the divider 260 pixels in, which fixes the initial width of the left menu.
            mMainMenuSplitter.SplitterOffset = 260;

            // Create left side menu.
            MainMenu = new MainMenu(this);
            MainMenu.AnchoredRect = AnchoredRect.CreateFull(3);
            // The main menu fills the splitter's first pane with an anchor margin of 3.
            mMainMenuSplitter.FirstPane = MainMenu;

            // Create right content pane.
            RightPane = new NuclearWinter.UI.Panel(MenuScreen, Content.Load<Texture2D>("Sprites/Panels/MainContentFrame"), 55);
            RightPane.Padding = new Box(5);
            // RightPane is the content area; it is exposed publicly as the second pane of the
            // splitter.
            mMainMenuSplitter.SecondPane = RightPane;

            // Open Home pane
            HomePane.Open();
        }

        /// <summary>
        /// Loads every texture and builds every style this manager exposes; it runs once, from the
        /// constructor, before anything that receives this manager is created.
        /// </summary>
        private void LoadResources()
        {
            GameIconTex = Content.Load<Texture2D>("Sprites/Icons/ProjectTypeGame");
            MovieIconTex = Content.Load<Texture2D>("Sprites/Icons/ProjectTypeMovie");
            DefaultUserPicture = Content.Load<Texture2D>("Sprites/UserPictures/Default");
            MemberPresenceIcons = new Texture2D[]
            {
                Content.Load<Texture2D>("Sprites/Icons/MemberPresence/Offline"),
                Content.Load<Texture2D>("Sprites/Icons/MemberPresence/Online"),
            };
            // Maps each listed asset type to its icon; a type missing from this list would throw
            // KeyNotFoundException when looked up with the indexer.
            AssetIcons = new Dictionary<ProjectEntryType, Texture2D> {
                { ProjectEntryType.Model, Content.Load<Texture2D>("Sprites/Icons/Assets/Model") },
                { ProjectEntryType.ModelAnimation, Content.Load<Texture2D>("Sprites/Icons/Assets/ModelAnimation") },
                { ProjectEntryType.Map, Content.Load<Texture2D>("Sprites/Icons/Assets/Map") },
                { ProjectEntryType.TileSet, Content.Load<Texture2D>("Sprites/Icons/Assets/TileSet") },
                { ProjectEntryType.Scene, Content.Load<Texture2D>("Sprites/Icons/Assets/Scene") },
                { ProjectEntryType.Script, Content.Load<Texture2D>("Sprites/Icons/Assets/Script") },
                { ProjectEntryType.Document, Content.Load<Texture2D>("Sprites/Icons/Assets/Document") },
                { ProjectEntryType.Sound, Content.Load<Texture2D>("Sprites/Icons/Assets/Sound") },
                { ProjectEntryType.Font, Content.Load<Texture2D>("Sprites/Icons/Assets/Font") },
            };

            AddOrRemoveIconTex = Content.Load<Texture2D>("Sprites/Menu/Icons/AddOrRemove");
            ClearPanelTex = Content.Load<Texture2D>("Sprites/Panels/ClearPanel");
            ToolPanelTex = Content.Load<Texture2D>("Sprites/Panels/ToolPanel");
            ViewPanelTex = Content.Load<Texture2D>("Sprites/Panels/ViewPanel");
            ContainerPanelTex = Content.Load<Texture2D>("Sprites/Panels/EmbossedPanel");

            TransformFieldFrames[0] = Content.Load<Texture2D>("Sprites/RedEditBox");
            TransformFieldFrames[1] = Content.Load<Texture2D>("Sprites/GreenEditBox");
            TransformFieldFrames[2] = Content.Load<Texture2D>("Sprites/BlueEditBox");
            EditBoxInvalidFrame = Content.Load<Texture2D>("Sprites/EditBoxInvalid");

            // Holds six icons, one per PremiumIconType value other than None.
            PremiumIcons = new Dictionary<PremiumIconType, Texture2D>()
            {
                { PremiumIconType.Star, Content.Load<Texture2D>("Sprites/Menu/Icons/Premium/StarIcon") },
                { PremiumIconType.Lightning, Content.Load<Texture2D>("Sprites/Menu/Icons/Premium/LightningIcon") },
                { PremiumIconType.Skull, Content.Load<Texture2D>("Sprites/Menu/Icons/Premium/SkullIcon") },
                { PremiumIconType.Heart, Content.Load<Texture2D>("Sprites/Menu/Icons/Premium/HeartIcon") },
                { PremiumIconType.Cube, Content.Load<Texture2D>("Sprites/Menu/Icons/Premium/CubeIcon") },
                { PremiumIconType.FreeWeekEnd, Content.Load<Texture2D>("Sprites/Menu/Icons/Premium/FreeWeekEndIcon") },
            };
            
            RenameIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/RenameIcon");
            RenameIconHover = Content.Load<Texture2D>("Sprites/Menu/Icons/RenameIconHover");
            RenameIconDown = Content.Load<Texture2D>("Sprites/Menu/Icons/RenameIconDown");
            // Each of the seven icon styles below is built the same way, with the matching hover
            // and down textures as the only difference; the plain icon texture is stored
            // separately.
            RenameIconStyle = new ButtonStyle(5, null, null, RenameIconHover, RenameIconDown, null, 0, 0); 

            TrashIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/TrashIcon");
            TrashIconHover = Content.Load<Texture2D>("Sprites/Menu/Icons/TrashIconHover");
            TrashIconDown = Content.Load<Texture2D>("Sprites/Menu/Icons/TrashIconDown");
            TrashIconStyle = new ButtonStyle(5, null, null, TrashIconHover, TrashIconDown, null, 0, 0); 

            RestoreIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/RestoreIcon");
            RestoreIconHover = Content.Load<Texture2D>("Sprites/Menu/Icons/RestoreIconHover");
            RestoreIconDown = Content.Load<Texture2D>("Sprites/Menu/Icons/RestoreIconDown");
            RestoreIconStyle = new ButtonStyle(5, null, null, RestoreIconHover, RestoreIconDown, null, 0, 0); 

            LockIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/LockIcon");
            LockIconHover = Content.Load<Texture2D>("Sprites/Menu/Icons/LockIconHover");
            LockIconDown = Content.Load<Texture2D>("Sprites/Menu/Icons/LockIconDown");
            LockIconStyle = new ButtonStyle(5, null, null, LockIconHover, LockIconDown, null, 0, 0);

            UnlockIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/UnlockIcon");
            UnlockIconHover = Content.Load<Texture2D>("Sprites/Menu/Icons/UnlockIconHover");
            UnlockIconDown = Content.Load<Texture2D>("Sprites/Menu/Icons/UnlockIconDown");
            UnlockIconStyle = new ButtonStyle(5, null, null, UnlockIconHover, UnlockIconDown, null, 0, 0);

            DeleteIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/DeleteIcon");
            DeleteIconHover = Content.Load<Texture2D>("Sprites/Menu/Icons/DeleteIconHover");
            DeleteIconDown = Content.Load<Texture2D>("Sprites/Menu/Icons/DeleteIconDown");
            DeleteIconStyle = new ButtonStyle(5, null, null, DeleteIconHover, DeleteIconDown, null, 0, 0);

            ConfirmIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/ConfirmIcon");
            ConfirmIconHover = Content.Load<Texture2D>("Sprites/Menu/Icons/ConfirmIconHover");
            ConfirmIconDown = Content.Load<Texture2D>("Sprites/Menu/Icons/ConfirmIconDown");
            ConfirmIconStyle = new ButtonStyle(5, null, null, ConfirmIconHover, ConfirmIconDown, null, 0, 0);

            PlayButtonTex = Content.Load<Texture2D>("Sprites/Menu/Icons/TimeControls/Play");
            PauseButtonTex = Content.Load<Texture2D>("Sprites/Menu/Icons/TimeControls/Pause");
            StopButtonTex = Content.Load<Texture2D>("Sprites/Menu/Icons/TimeControls/Stop");

            AdministrationIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/Administration");
            PlayIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/Play");
            ExportIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/Export");
            ImportIcon = Content.Load<Texture2D>("Sprites/Menu/Icons/Import");

            // A one-pixel-high strip of alternating dashes. With SelectionDashSize = 4 the texture
            // is 8 pixels wide: pixels 0-3 are black and pixels 4-7 are white, set by the loop
            // below in a single pass.
            SelectionTex = new Texture2D(Game.GraphicsDevice, SelectionDashSize*2, 1);
            Color[] lColors = new Color[SelectionDashSize*2];
            for (int i=0; i < SelectionDashSize; ++i)
            {
                // Fills both halves in each iteration: i goes into the black half and
                // SelectionDashSize + i into the white half.
                lColors[i] = Color.Black;
                lColors[SelectionDashSize+i] = Color.White;
            }
            // SetData needs exactly width times height colors; the array length matches
            // SelectionDashSize*2 by construction.
            SelectionTex.SetData(lColors);

            // Text style for the script editor, using the game's medium monospace font; strings
            // and numbers get the same hex color, and keywords and custom keywords both stay
            // non-bold.
            ScriptTextAreaStyle = new TextAreaStyle();
            ScriptTextAreaStyle.Font = Game.MediumMonoFont;
            ScriptTextAreaStyle.KeywordColor = Utils.ColorFromHex("1817b7");
            ScriptTextAreaStyle.KeywordBold = false;
            ScriptTextAreaStyle.StringColor = Utils.ColorFromHex("aa2222");
            ScriptTextAreaStyle.NumberColor = Utils.ColorFromHex("aa2222");
            ScriptTextAreaStyle.CustomKeywordColor = Utils.ColorFromHex("007777");
            ScriptTextAreaStyle.CustomKeywordBold = false;
            // Words highlighted with CustomKeywordColor, covering scripting globals and the
            // engine's API type names.
            ScriptTextAreaStyle.CustomKeywords = new string[]
            {
                "print", "ipairs", "pairs", "string", "math", "self", "table",
                "CS", "CraftStudio", "Vector3", "Quaternion", "Ray", "Plane",
                "GameObject", "Behavior", "Transform", "Camera", "ModelRenderer",
                "MapRenderer", "TextRenderer", "Physics", "NetworkSync", "Model",
                "ModelAnimation", "Map", "TileSet", "Scene", "Sound",
                "SoundInstance", "Document"
            };
        }

        /// <summary>
        /// Per-frame update: every network client is advanced before the base menu manager updates,
        /// so UI handled in base.Update can see this frame's client state.
        /// </summary>
        public override void Update(float _fElapsedTime)
        {
            if (QueryClient != null)
                QueryClient.Update(_fElapsedTime);

            // Iterates Values directly, so a project pane must not be added to or removed from
            // ProjectPanes inside a client's Update, or the enumeration throws.
            foreach (var pane in ProjectPanes.Values)
                pane.Client.Update(_fElapsedTime);

            base.Update(_fElapsedTime);
        }

        /// <summary>
        /// Forwards the connecting event first to the main menu, then to the home pane.
        /// </summary>
        public void OnMasterClientConnecting()
        {
            MainMenu.OnMasterClientConnecting();
            HomePane.OnMasterClientConnecting();
        }

        public void OnMasterClientConnected()
        {
            MainMenu.OnMasterClientConnected();
            HomePane.OnMasterClientConnected();
        }

        /// <summary>
        /// Only the main menu receives the offline-mode flag; the home pane gets the reason and
        /// whether a connection had been made.
        /// </summary>
        public void OnMasterClientDisconnected(string _strReason, bool _bWasConnected, bool _bOfflineMode)
        {
            MainMenu.OnMasterClientDisconnected(_strReason, _bWasConnected, _bOfflineMode);
            HomePane.OnMasterClientDisconnected(_strReason, _bWasConnected);
        }

        /// <summary>
        /// The home pane is notified through its disconnection handler with true for the "was
        /// connected" argument, since it has no handler of its own for this event.
        /// </summary>
        public void OnMasterClientDisabled()
        {
            MainMenu.OnMasterClientDisabled();
            HomePane.OnMasterClientDisconnected(Common.OfflineModeEnabled, true);
        }

        /// <summary>
        /// Resets the query client and every open project pane's client; the panes stay in
        /// ProjectPanes.
        /// </summary>
        public void DisconnectAll()
        {
            QueryClient.Reset();

            foreach(var pane in ProjectPanes)
                pane.Value.Client.Reset();
        }

        /// <summary>
        /// Chooses the premium icon to show beside a member, or returns null. A match on one of the
        /// listed usernames takes precedence; only if none matches is the account type checked. For
        /// example, an unlisted username with PremiumRustySpike gives Lightning, while an account
        /// type not named in the switch gives null.
        /// </summary>
        public Texture2D GetPremiumIconForMember(string _strUsername, UserAccountType _accountType)
        {
            var eIconType = PremiumIconType.None;
            switch(_strUsername)
            {
            case "member_one":   eIconType = PremiumIconType.Heart; break;
            case "member_two":   eIconType = PremiumIconType.Skull; break;
            case "member_three": eIconType = PremiumIconType.Cube; break;
            }

            // Account types are checked only when no username override was found, so an overridden
            // member keeps their icon whatever their account type.
            if(eIconType == PremiumIconType.None)
            switch(_accountType)
            {
            case UserAccountType.PremiumIndieDev:
            case UserAccountType.PremiumIronNugget:
                eIconType = PremiumIconType.Star;
                break;

            case UserAccountType.PremiumRustySpike:
            case UserAccountType.PremiumSapphireGaze:
            case UserAccountType.PremiumCrownJewel:
            case UserAccountType.PremiumCrownJewel2012:
                eIconType = PremiumIconType.Lightning;
                break;

            case UserAccountType.PremiumFree2WeeksTesting:
                eIconType = PremiumIconType.FreeWeekEnd;
                break;
            }

            // PremiumIcons has no None key, so returning early here avoids a KeyNotFoundException
            // from the indexer below.
            if(eIconType == PremiumIconType.None)
                return null;
            
            return PremiumIcons[eIconType];
        }

        /// <summary>
        /// Collapses the left main menu or expands it again, toggling the splitter kept from
        /// construction.
        /// </summary>
        internal void ToggleMainMenu()
        {
            mMainMenuSplitter.ToggleCollapse();
        }
    }
}
