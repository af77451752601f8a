using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using CraftStudioCommon;
using CraftStudioMasterCommon;

namespace CraftStudio
{
	/// <summary>
	/// Left column of the menu screen: navigation buttons, the project list, the friends list
	/// (shown only while connected) and the footer. It also receives master server roster events as
	/// the IRosterHandler.
	/// </summary>
	class MainMenu: Group, IRosterHandler
	{
		public enum ProjectConnectionState
		{
			Closed,
			Disconnected,
			Connecting,
			Connected,

			/// <summary>
			/// Sizes the icon array, so it must stay the last member.
			/// </summary>
			Count
		};

		// -----------------------------------------------------------------------------

		private UIManager							mManager;

		/// <summary>
		/// Every entry in Game.ProjectEntries must have a row here. Most methods below index this
		/// dictionary without checking.
		/// </summary>
		private Dictionary<Guid, ListViewRow>		maProjectListViewRowsByGUID    = new Dictionary<Guid, ListViewRow>();
		private Dictionary<long, ListViewRow>		maFriendsListViewRowsById      = new Dictionary<long, ListViewRow>();
		/// <summary>
		/// Chat popups outlive reconnects. They are dropped only when their roster entry
		/// disappears.
		/// </summary>
		private readonly Dictionary<long, Popups.ChatPopup>	maChatPopupsByRosterEntryId    = new Dictionary<long, Popups.ChatPopup>();

		// -----------------------------------------------------------------------------

		private ListView							mProjectListView;
		private ArrowTipImage						mProjectListArrowTipImage;
		private Button								mRemoveProjectButton;

		// -----------------------------------------------------------------------------

		private Splitter							mFriendsListSplitter;
		private Group								mFriendsListContainer;
		private ListView							mFriendsListView;
		private SpinningWheel						mFriendsListSpinningWheel;
		private Button								mRemoveFriendButton;
		private Button								mConfirmFriendButton;
		private Roster								mRoster;
		/// <summary>
		/// Online friends are always the first rows. This counts them and is the index where the
		/// next online row is inserted.
		/// </summary>
		private int									miOnlineRosterEntries = 0;

		// -----------------------------------------------------------------------------

		private Label								mOnlinePlayersLabel;
		private Texture2D							mMasterServerConnectingTex;
		private Texture2D							mMasterServerConnectedTex;
		private Texture2D							mMasterServerDisconnectedTex;
		private Texture2D							mMasterServerDisabledTex;
		private Button								mMasterConnectionButton;

		// -----------------------------------------------------------------------------

		public ProjectListEntry						ActiveProjectEntry
		{
			get
			{
				return mActiveProjectEntry;
			}
			set
			{
				// Setting an entry opens its pane, creating it once per GUID, and selects its row.
				// The row must already exist. Setting null only clears the selection, so callers
				// open another pane first.
				mActiveProjectEntry = value;
				if (mActiveProjectEntry != null)
				{
					Panes.ProjectPane	projectPane;

					if (!mManager.ProjectPanes.TryGetValue(ActiveProjectEntry.Address.ProjectGUID, out projectPane))
					{
						projectPane = new Panes.ProjectPane(mManager, mActiveProjectEntry);
						mManager.ProjectPanes[ActiveProjectEntry.Address.ProjectGUID] = projectPane;
					}
					projectPane.Open();

					mProjectListView.SelectedRow = maProjectListViewRowsByGUID[mActiveProjectEntry.Address.ProjectGUID];
					// The trash button is hidden on the selected row because that project now has
					// an open pane.
					if (mProjectListView.HoveredRow == mProjectListView.SelectedRow)
						ToggleProjectListTrashButton(false);
				}
				else
					mProjectListView.SelectedRow = null;
			}
		}
		private ProjectListEntry					mActiveProjectEntry;

		private Texture2D[]							maProjectConnectionStateIcons;
		private Texture2D[]							maUserPresenceIcons;
		/// <summary>
		/// Only the reply to the latest roster request is applied.
		/// </summary>
		private UInt16                              muiLastFriendsListTicketId = 0;

		/// <summary>
		/// Filled from picture download callbacks on other threads. Textures are made from the
		/// buffers in Update on the game thread.
		/// </summary>
		private List<Tuple<ListViewImageCell, byte[]>>	mlFriendsPictureBuffers = new List<Tuple<ListViewImageCell, byte[]>>();

		// -----------------------------------------------------------------------------

		public MainMenu(UIManager _manager)
		: base(_manager.MenuScreen)
		{
			mManager = _manager;

			// Load all icon textures
			maProjectConnectionStateIcons = new Texture2D[(int)ProjectConnectionState.Count];
			maProjectConnectionStateIcons[(int)ProjectConnectionState.Closed]			= mManager.Content.Load<Texture2D>("Sprites/Icons/ProjectConnectionStatus/Closed");
			maProjectConnectionStateIcons[(int)ProjectConnectionState.Connecting]		= mManager.Content.Load<Texture2D>("Sprites/Icons/ProjectConnectionStatus/Connecting");
			maProjectConnectionStateIcons[(int)ProjectConnectionState.Disconnected]		= mManager.Content.Load<Texture2D>("Sprites/Icons/ProjectConnectionStatus/Disconnected");
			maProjectConnectionStateIcons[(int)ProjectConnectionState.Connected]		= mManager.Content.Load<Texture2D>("Sprites/Icons/ProjectConnectionStatus/Connected");

			// Indexed by UserPresence, so Online and Offline must have the values 0 and 1.
			maUserPresenceIcons = new Texture2D[2];
			maUserPresenceIcons[(int)UserPresence.Online] = mManager.Content.Load<Texture2D>("Sprites/Icons/ProjectConnectionStatus/Connected");
			maUserPresenceIcons[(int)UserPresence.Offline] = mManager.Content.Load<Texture2D>("Sprites/Icons/ProjectConnectionStatus/Disconnected");

			// Home button
			Texture2D	homeIcon = mManager.Content.Load<Texture2D>("Sprites/Icons/FancyHome");
			string		homeTooltip = i18n.Common.Home;
			Button		homeButton = new Button(Screen, "", homeIcon, 0, homeTooltip, null);
			// The three navigation buttons are 85 + 84 + 85 = 254 px wide and 56 px tall.
			homeButton.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, 85, 56);
			homeButton.Style.Frame = mManager.Content.Load<Texture2D>("Sprites/Buttons/BlueFancyButton");
			homeButton.Style.DownFrame = mManager.Content.Load<Texture2D>("Sprites/Buttons/BlueFancyButtonDown");
			homeButton.Style.FocusOverlay = mManager.Content.Load<Texture2D>("Sprites/Buttons/FancyButtonFocusOverlay");
			homeButton.Style.DownOverlay = mManager.Content.Load<Texture2D>("Sprites/Buttons/FancyButtonDownOverlay");
			homeButton.Style.CornerSize = 10;
			homeButton.ClickHandler = (_button) => {
				mManager.HomePane.Open();
				ActiveProjectEntry = null;
			};
			AddChild(homeButton);

			// Community button
			Texture2D	communityIcon = mManager.Content.Load<Texture2D>("Sprites/Icons/FancyCommunity");
			string		communityTooltip = i18n.Common.Community;
			Button		communityButton = new Button(Screen, "", communityIcon, 0, communityTooltip, null);
			communityButton.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(85, 0, 84, 56);
			communityButton.Style.Frame = mManager.Content.Load<Texture2D>("Sprites/Buttons/OrangeFancyButton");
			communityButton.Style.DownFrame = mManager.Content.Load<Texture2D>("Sprites/Buttons/OrangeFancyButtonDown");
			communityButton.Style.FocusOverlay = mManager.Content.Load<Texture2D>("Sprites/Buttons/FancyButtonFocusOverlay");
			communityButton.Style.DownOverlay = mManager.Content.Load<Texture2D>("Sprites/Buttons/FancyButtonDownOverlay");
			communityButton.Style.CornerSize = 10;
			communityButton.ClickHandler = (_button) => {
				mManager.CommunityPane.Open();
				ActiveProjectEntry = null;
			};
			AddChild(communityButton);

			// Help button
			Texture2D	helpIcon = mManager.Content.Load<Texture2D>("Sprites/Icons/FancyHelp");
			string		helpTooltip = i18n.Common.HelpAndResources;
			Button		helpButton = new Button(Screen, "", helpIcon, 0, helpTooltip, null);
			helpButton.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(169, 0, 85, 56);
			helpButton.Style.Frame = mManager.Content.Load<Texture2D>("Sprites/Buttons/YellowFancyButton");
			helpButton.Style.DownFrame = mManager.Content.Load<Texture2D>("Sprites/Buttons/YellowFancyButtonDown");
			helpButton.Style.FocusOverlay = mManager.Content.Load<Texture2D>("Sprites/Buttons/FancyButtonFocusOverlay");
			helpButton.Style.DownOverlay = mManager.Content.Load<Texture2D>("Sprites/Buttons/FancyButtonDownOverlay");
			helpButton.Style.CornerSize = 10;
			helpButton.ClickHandler = (_button) => {
				CraftStudioClient.OpenURL("http://learn.example/");
			};
			AddChild(helpButton);

			// ProjectPane list view
			mFriendsListSplitter = new Splitter(Screen, Direction.Vertical, false);
			// 58 px at the top clears the 56 px navigation buttons. 70 px at the bottom holds the
			// 40 px bottom buttons and the 30 px footer.
			mFriendsListSplitter.AnchoredRect = AnchoredRect.CreateFull(0, 58, 0, 70);
			mFriendsListSplitter.SplitterOffset = 170;
			mFriendsListSplitter.SecondPaneMinSize = 50;

			mProjectListView = new ListView(Screen);
			// While the friends list is hidden, the project list uses the splitter's rectangle
			// directly, and HideFriendsList restores it from there.
			mProjectListView.AnchoredRect = mFriendsListSplitter.AnchoredRect;

			AddChild(mProjectListView);
			mProjectListView.SelectHandler = OnProjectSelected;
			mProjectListView.DragNDropHandler = (_row, _iIndex) => {
				ReorderProjectEntry((ProjectListEntry)_row.Tag, _iIndex);
				return (false);
			};
			mProjectListView.DisplayColumnHeaders = false;
			mProjectListView.MergeColumns = true;
			mProjectListView.SelectFocusedRow = false;
			mProjectListView.Style.RowHeight = 40;
			mProjectListView.Style.ActionButtonsRightPadding = 5;
			mProjectListView.Style.CellHorizontalPadding = 0;
			mProjectListView.Style.IndicatorVerticalPadding = 10;

			mProjectListView.Style.SelectedCellFrame = mManager.Content.Load<Texture2D>("Sprites/ListView/ListRowSelectedArrow");
			mProjectListView.TextColor = mManager.Game.UIStyle.DefaultTextColor;

			mProjectListView.AddColumn("", 40, 0);
			mProjectListView.AddColumn("", 190, Anchor.Center);
			mProjectListView.AddColumn("", 10, 0);
			mProjectListView.NewRowText = i18n.Common.OpenAddProjectPopup;

			mRemoveProjectButton = new Button(Screen, mManager.TrashIconStyle, "", mManager.TrashIcon, 0, i18n.Common.Remove, null);
			mRemoveProjectButton.Padding = new Box(0);
			mRemoveProjectButton.ClickHandler = (_button) =>
			{
				ListViewRow		row = mProjectListView.HoveredRow;
				ProjectListEntry projectEntry = (ProjectListEntry)mProjectListView.HoveredRow.Tag;

				mManager.MessagePopup.Setup(i18n.Common.RemoveProject, string.Format(i18n.Common.AreYouSureRemoveProject, projectEntry.CachedName), i18n.Common.Remove, NuclearWinter.i18n.Common.Cancel, (bool _bRemoved) => {
					if (_bRemoved)
						RemoveProjectEntry(projectEntry);
				});
				mManager.MessagePopup.Open(500, Screen.Style.PopupFrameCornerSize * 2 + Screen.Style.DefaultButtonHeight * 3 + 20);
			};

			mProjectListView.HoverHandler = (_listView) => {
				ProjectListEntry projectEntry = (ProjectListEntry)mProjectListView.HoveredRow.Tag;
				// The trash button shows only for projects without an open pane. A row with no
				// entry hides it.
				ToggleProjectListTrashButton(projectEntry == null ? false : (!mManager.ProjectPanes.ContainsKey(projectEntry.Address.ProjectGUID)));
			};
			mProjectListView.NewRowClickedHandler = (_listView) => {
				mManager.BrowseServerPopup.Open(false);
			};

			// Fill the project list from the cached data
			mManager.Game.ProjectEntries.ForEach(x => AppendProjectEntry(x));

			// Add the arrow-tip that points to the currently selected project
			mProjectListArrowTipImage = new ArrowTipImage(this, mManager.Content.Load<Texture2D>("Sprites/ListView/ListRowSelectedArrowTip"));
			mProjectListArrowTipImage.AnchoredRect = AnchoredRect.CreateFixed(242, 0, 25, 40);

			AddChild(mProjectListArrowTipImage);

			// Friends list
			mFriendsListContainer = new Group(Screen);
			mFriendsListSplitter.SecondPane = mFriendsListContainer;

			mFriendsListView = new ListView(Screen);
			mFriendsListView.DisplayColumnHeaders = false;
			mFriendsListView.Style.RowHeight = 40;
			mFriendsListView.Style.ActionButtonsRightPadding = 5;
			mFriendsListView.Style.CellHorizontalPadding = 0;
			mFriendsListView.Style.IndicatorVerticalPadding = 10;
			mFriendsListView.SelectFocusedRow = false;
			mFriendsListView.MergeColumns = true;
			mFriendsListView.AddColumn("", 40, 0);
			mFriendsListView.AddColumn("", 190, Anchor.Center);
			mFriendsListView.AddColumn("", 10, 0);
			// The action buttons sit in the name column.
			mFriendsListView.ActionButtonsColumn = 1;
			mFriendsListView.NewRowClickedHandler = (_listView) => 
			{
				mManager.AddFriendOrGroupPopup.Open();
			};

			mFriendsListContainer.AddChild(mFriendsListView);
			mFriendsListView.SelectHandler = OnFriendOrGroupChatSelected;

			// Friend actions
			mRemoveFriendButton = new Button(Screen, mManager.TrashIconStyle, "", mManager.TrashIcon, 0, i18n.Common.Remove, null);
			mRemoveFriendButton.Padding = new Box(0);
			mRemoveFriendButton.ClickHandler = (_button) =>
			{
				ListViewRow row = mFriendsListView.HoveredRow;
				RosterEntry entry = (RosterEntry)mFriendsListView.HoveredRow.Tag;

				string removeFriendTitle = entry.EntryType == RosterEntryType.FriendList ? i18n.Common.RemoveFriend : i18n.Common.LeaveGroupChat;
				string removeFriendMessage = entry.EntryType == RosterEntryType.FriendList ? i18n.Common.AreYouSureRemoveFriend : i18n.Common.AreYouSureLeaveGroupChat;

				mManager.MessagePopup.Setup(removeFriendTitle, string.Format(removeFriendMessage, entry.Name), i18n.Common.Remove, NuclearWinter.i18n.Common.Cancel, (bool _bRemoved) =>
				{
					if (_bRemoved)
						mManager.Game.MasterClient.RemoveRosterEntry(entry.Id, (t,m) =>
						{
						});
				});
				mManager.MessagePopup.Open(500, Screen.Style.PopupFrameCornerSize * 2 + Screen.Style.DefaultButtonHeight * 3 + 20);
			};

			mConfirmFriendButton = new Button(Screen, mManager.ConfirmIconStyle, "", mManager.ConfirmIcon, 0, i18n.Common.Confirm, null);
			mConfirmFriendButton.Padding = new Box(0);
			mConfirmFriendButton.ClickHandler = (_button) =>
			{
				ListViewRow row = mFriendsListView.HoveredRow;
				RosterEntry entry = (RosterEntry)mFriendsListView.HoveredRow.Tag;

				mManager.Game.MasterClient.ConfirmRosterEntry(entry.Id, (t,m) =>
				{
				});
			};

			mFriendsListView.HoverHandler = (_listView) =>
			{
				UpdateFriendsListViewActionButtons();
			};

			// While connecting, display a spinning wheel
			mFriendsListSpinningWheel = new SpinningWheel(Screen, Screen.Style.SpinningWheel);
			mFriendsListSpinningWheel.Color = Screen.Style.DefaultTextColor * 0.3f;

			// Bottom buttons
			BoxGroup	bottomButtonsGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, 0);
			bottomButtonsGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 30, 0, 40);
			AddChild(bottomButtonsGroup);

			Button	settingsButton = new Button(Screen, i18n.Common.Settings, null, 0, "", null);
			bottomButtonsGroup.AddChild(settingsButton, true);
			settingsButton.ClickHandler = (_button) => {
				Popups.SettingsPopup	settingsPopup = new Popups.SettingsPopup(mManager);
				settingsPopup.Open();
			};

			Button	myServerButton = new Button(Screen, i18n.Common.MyServer, null, 0, "", null);
			myServerButton.ClickHandler = (_button) =>
			{
				mManager.Game.StartServerManager(false);
			};

			bottomButtonsGroup.AddChild(myServerButton, true);

			// Footer
			BoxGroup	footerGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, 0);
			footerGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 30);
			AddChild(footerGroup);

			// Master client status button
			mMasterServerConnectingTex		= mManager.Content.Load<Texture2D>("Sprites/Icons/MasterServer/Connecting");
			mMasterServerConnectedTex		= mManager.Content.Load<Texture2D>("Sprites/Icons/MasterServer/Connected");
			mMasterServerDisconnectedTex	= mManager.Content.Load<Texture2D>("Sprites/Icons/MasterServer/Disconnected");
			mMasterServerDisabledTex		= mManager.Content.Load<Texture2D>("Sprites/Icons/MasterServer/Disabled");

			Button.ButtonStyle	connectButtonStyle = new Button.ButtonStyle(5, null, null, Screen.Style.ButtonHoverOverlay, null, null, 5, 5);
			mMasterConnectionButton = new Button(Screen, connectButtonStyle, "", mMasterServerConnectingTex, 0, "", null);
			footerGroup.AddChild(mMasterConnectionButton);
			mMasterConnectionButton.ClickHandler = (_button) =>
			{
				if (mManager.Game.MasterClient.OfflineMode)
					mManager.Game.MasterClient.GoOnline();
				else
					mManager.Game.MasterClient.GoOffline();
			};

			// Players counter
			mOnlinePlayersLabel = new Label(Screen, "", Anchor.Center);
			mOnlinePlayersLabel.ClickHandler = (_label) =>
			{
				RefreshOnlinePlayersCounter();
			};
			footerGroup.AddChild(mOnlinePlayersLabel, true);

			// Version number
			string		version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
			Label		versionLabel = new Label(Screen, string.Format("v{0}", version), Anchor.End);
			versionLabel.ClickHandler = ((_label) => {
				mManager.AboutPopup.Open();
			});
			footerGroup.AddChild(versionLabel);

			// Initial focus
			Screen.Focus(homeButton);
		}

		public override void Update(float _fElapsedTime)
		{
			// Drained under the lock so callbacks adding buffers at the same time are not lost.
			lock (mlFriendsPictureBuffers)
			{
				while (mlFriendsPictureBuffers.Count > 0)
				{
					Tuple<ListViewImageCell, byte[]>	entry = mlFriendsPictureBuffers[mlFriendsPictureBuffers.Count - 1];
					mlFriendsPictureBuffers.RemoveAt(mlFriendsPictureBuffers.Count - 1);
					entry.Item1.Image = Texture2D.FromStream(mManager.Game.GraphicsDevice, new System.IO.MemoryStream(entry.Item2));
				}
			}
			base.Update(_fElapsedTime);
		}

		private void ToggleProjectListTrashButton(bool _bEnabled)
		{
			// Checked both ways so the button is never added twice or removed when absent.
			if (_bEnabled && !mProjectListView.ActionButtons.Contains(mRemoveProjectButton))
				mProjectListView.ActionButtons.Add(mRemoveProjectButton);
			else if (!_bEnabled && mProjectListView.ActionButtons.Contains(mRemoveProjectButton))
				mProjectListView.ActionButtons.Remove(mRemoveProjectButton);
		}

		private void UpdateFriendsListViewActionButtons()
		{
			// Rebuilt on each hover. Pending entries get the confirm button, and every entry gets
			// the remove button.
			mFriendsListView.ActionButtons.Clear();
			if (mFriendsListView.HoveredRow != null)
			{
				RosterEntry	entry = (RosterEntry)mFriendsListView.HoveredRow.Tag;
				if (entry != null && entry.Status == RosterEntryStatus.Pending)
					mFriendsListView.ActionButtons.Add(mConfirmFriendButton);
				if (entry != null)
					mFriendsListView.ActionButtons.Add(mRemoveFriendButton);
			}
		}

		// -----------------------------------------------------------------------------
		// Master client events

		private void RefreshOnlinePlayersCounter()
		{
			// While connected, this re-queries the count. While offline, a click on the label goes
			// online instead.
			if (mManager.Game.MasterClient.IsConnected)
			{
				mOnlinePlayersLabel.Text = "...";
				mManager.Game.MasterClient.GetOnlinePlayersCount((_uiTicketId, _uiOnlinePlayersCount) =>
				{
					mOnlinePlayersLabel.Text = String.Format(i18n.Common.MasterOnlinePlayers, _uiOnlinePlayersCount);
				});
			}
			else if (mManager.Game.MasterClient.OfflineMode)
				mManager.Game.MasterClient.GoOnline();
		}

		public void OnMasterClientConnecting()
		{
			mMasterConnectionButton.Icon = mMasterServerConnectingTex;
			mMasterConnectionButton.TooltipText = i18n.Common.ClickToGoOffline;

			mOnlinePlayersLabel.Text = i18n.Common.ConnectingToMasterServer;

			// The friends list is shown empty with a spinner until the roster reply arrives.
			ShowFriendsList();
			mFriendsListView.Rows.Clear();
			mFriendsListView.NewRowText = null;
			if (mFriendsListSpinningWheel.Parent == null)
				mFriendsListContainer.AddChild(mFriendsListSpinningWheel);
		}

		public void OnMasterClientConnected()
		{
			mMasterConnectionButton.Icon = mMasterServerConnectedTex;
			mMasterConnectionButton.TooltipText = i18n.Common.ClickToGoOffline;

			RefreshOnlinePlayersCounter();

			// Usernames containing "@" get no roster, and the friends list is hidden.
			if (!mManager.Game.Authentication.Username.Contains("@"))
			{
				muiLastFriendsListTicketId = mManager.Game.MasterClient.GetRoster((_uiTicketId, _roster) => {
					if (_uiTicketId != muiLastFriendsListTicketId) return;
					mRoster = _roster;
					// The online count is reset along with the rows, because AppendRosterEntry
					// rebuilds both.
					miOnlineRosterEntries = 0;
					mFriendsListView.Rows.Clear();
					mFriendsListView.NewRowText = i18n.Common.OpenAddFriendPopup;

					if (mFriendsListSpinningWheel.Parent != null)
						mFriendsListContainer.RemoveChild(mFriendsListSpinningWheel);

					// Every roster entry must have a presence in PresencesById, or the lookup
					// throws.
					_roster.Entries.ForEach(x => AppendRosterEntry(x, _roster.PresencesById[x.Id]));

					// Delete all chat popups for roster entries we don't know anymore
					List<long>	removedChatPopups = maChatPopupsByRosterEntryId.Keys.Where(x => !_roster.EntriesById.ContainsKey(x)).ToList();
					foreach (long id in removedChatPopups)
						maChatPopupsByRosterEntryId.Remove(id);
				});
			}
			else
			{
				mFriendsListView.Rows.Clear();
				mFriendsListView.NewRowText = null;

				if (mFriendsListSpinningWheel.Parent != null)
					mFriendsListContainer.RemoveChild(mFriendsListSpinningWheel);

				HideFriendsList();
			}
		}

		public void OnMasterClientDisconnected(string _strReason, bool _bWasConnected, bool _bOfflineMode)
		{
			mMasterConnectionButton.Icon = _bOfflineMode ? mMasterServerDisabledTex : mMasterServerDisconnectedTex;
			mMasterConnectionButton.TooltipText = _bOfflineMode ? i18n.Common.ClickToGoOnline : i18n.Common.ClickToGoOffline;

			if (_bOfflineMode)
				mOnlinePlayersLabel.Text = i18n.Common.ClickToGoOnline;
			else
				mOnlinePlayersLabel.Text = _strReason;

			mFriendsListView.Rows.Clear();
			mFriendsListView.NewRowText = null;
			if (mFriendsListSpinningWheel.Parent != null)
				mFriendsListContainer.RemoveChild(mFriendsListSpinningWheel);

			HideFriendsList();
		}

		public void OnMasterClientDisabled()
		{
			mMasterConnectionButton.Icon = mMasterServerDisabledTex;
			mMasterConnectionButton.TooltipText = i18n.Common.ClickToGoOnline;
			mOnlinePlayersLabel.Text = i18n.Common.ClickToGoOnline;

			mFriendsListView.Rows.Clear();
			mFriendsListView.NewRowText = null;
			if (mFriendsListSpinningWheel.Parent != null)
				mFriendsListContainer.RemoveChild(mFriendsListSpinningWheel);

			HideFriendsList();
		}

		private void ShowFriendsList()
		{
			if (mFriendsListSplitter.Parent == null)
			{
				// The project list moves into the splitter's first pane. The arrow tip is added
				// back last so it stays the final child.
				RemoveChild(mProjectListArrowTipImage);
				RemoveChild(mProjectListView);

				// Change the size of the ProjectPane list since the FriendPane list will take the rest of the space
				mProjectListView.AnchoredRect = AnchoredRect.Full;

				mFriendsListSplitter.FirstPane = mProjectListView;
				AddChild(mFriendsListSplitter);

				AddChild(mProjectListArrowTipImage);
			}
		}

		private void HideFriendsList()
		{
			if (mFriendsListSplitter.Parent != null)
			{
				RemoveChild(mProjectListArrowTipImage);
				RemoveChild(mFriendsListSplitter);

				// Give the ProjectPane list its original size back
				mFriendsListSplitter.FirstPane = null;
				// The splitter still holds the list's original rectangle.
				mProjectListView.AnchoredRect = mFriendsListSplitter.AnchoredRect;

				AddChild(mProjectListView);
				AddChild(mProjectListArrowTipImage);
			}
		}

		// -----------------------------------------------------------------------------
		// Project management

		private void OnProjectSelected(ListView _listView)
		{
			ActiveProjectEntry = (ProjectListEntry)mProjectListView.SelectedRow.Tag;
		}

		// Add a new project to the list

		public void AppendProjectEntry(ProjectListEntry _projectEntry)
		{
			// Pick the correct project state icon
			ProjectConnectionState	projectState = ProjectConnectionState.Closed;
			// A project with a pane starts as Disconnected, and any other project as Closed.
			if (mManager.ProjectPanes.ContainsKey(_projectEntry.Address.ProjectGUID))
				projectState = ProjectConnectionState.Disconnected;

			// Create the cells
			ListViewRow				row = new ListViewRow(new ListViewCell[] {
				new ListViewImageCell(mProjectListView, (_projectEntry.CachedType == ProjectType.Game)? mManager.GameIconTex : mManager.MovieIconTex, 0),
				new ListViewTextCell(mProjectListView, _projectEntry.CachedName),
				new ListViewImageCell(mProjectListView, maProjectConnectionStateIcons[(int)projectState], 0)
			}, _projectEntry);

			maProjectListViewRowsByGUID[_projectEntry.Address.ProjectGUID] = row;
			mProjectListView.Rows.Add(row);

			// Update the "control panel" count
			mManager.HomePane.UpdateAccountDetails();
		}

		public void RemoveProjectEntry(ProjectListEntry _projectEntry)
		{
			ListViewRow				row = maProjectListViewRowsByGUID[_projectEntry.Address.ProjectGUID];

			// If this entry is open, close them
			Panes.ProjectPane		projectPane;
			if (mManager.ProjectPanes.TryGetValue(_projectEntry.Address.ProjectGUID, out projectPane))
			{
				if (ActiveProjectEntry != null && ActiveProjectEntry.Address.ProjectGUID == projectPane.Project.GUID)
				{
					mManager.HomePane.Open();
					ActiveProjectEntry = null;
				}

				// The client is reset before the pane is dropped from ProjectPanes.
				projectPane.Client.Reset();

				// Remove our Pane
				mManager.ProjectPanes.Remove(_projectEntry.Address.ProjectGUID);
			}

			// Remove the cells
			mProjectListView.Rows.Remove(row);
			maProjectListViewRowsByGUID.Remove(_projectEntry.Address.ProjectGUID);

			// Remove our cache
			mManager.Game.ProjectEntriesByGuid.Remove(_projectEntry.Address.ProjectGUID);
			// Removed from both caches so the next SaveProjectList leaves it out.
			mManager.Game.ProjectEntries.Remove(_projectEntry);

			// Update the "control panel" count
			mManager.HomePane.UpdateAccountDetails();
		}

		public void ReorderProjectEntry(ProjectListEntry _projectEntry, int _iIndex)
		{
			// Moves the row and the cached entry to the same index, keeping the saved order equal
			// to the display. _iIndex counts after the removal.
			ListViewRow				row = maProjectListViewRowsByGUID[_projectEntry.Address.ProjectGUID];

			bool					bIsSelected = (mProjectListView.SelectedRow == row);

			mProjectListView.Rows.Remove(row);
			mProjectListView.Rows.Insert(_iIndex, row);
			mManager.Game.ProjectEntries.Remove(_projectEntry);
			mManager.Game.ProjectEntries.Insert(_iIndex, _projectEntry);

			// The selection is reapplied because the row was taken out of the list.
			if (bIsSelected)
				mProjectListView.SelectedRow = row;
		}

		// Updating display

		public void UpdateProjectStatus(Guid _projectGuid, ProjectConnectionState _state)
		{
			ListViewRow				row = maProjectListViewRowsByGUID[_projectGuid];
			row.Cells[2].Image = maProjectConnectionStateIcons[(int)_state];

			// Closing a project clears its unread badge, drops its pane, and returns to home if it
			// was active.
			if (_state == ProjectConnectionState.Closed)
			{
				// Clear unread count
				row.Cells[1].Indicators.Clear();

				// Close project
				mManager.ProjectPanes.Remove(_projectGuid);
				if (ActiveProjectEntry != null && ActiveProjectEntry.Address.ProjectGUID == _projectGuid)
				{
					mManager.HomePane.Open();
					ActiveProjectEntry = null;
				}
			}
		}

		public void ChangeProjectUnreadCount(Guid _projectGuid, int _iUnread)
		{
			ListViewRow				row = maProjectListViewRowsByGUID[_projectGuid];

			// The project's unread badge is the first indicator on the name cell, and its Tag
			// holds the count.
			ListViewCellIndicator	indicator = (row.Cells[1].Indicators.Count > 0)? row.Cells[1].Indicators[0] : null;
			if (indicator == null)
			{
				if (_iUnread > 0)
				{
					indicator = new ListViewCellIndicator(Screen, _iUnread.ToString(), null, _iUnread);
					indicator.Frame = mManager.Content.Load<Texture2D>("Sprites/Menu/IndicatorFrame");
					indicator.FrameCornerSize = 5;
					row.Cells[1].Indicators.Add(indicator);
				}
			}
			else
			{
				// _iUnread is a delta: 3 plus -3 removes the badge. A delta of zero or less does
				// nothing when there is no badge.
				int				iUnread = (int)indicator.Tag;
				iUnread += _iUnread;
				if (iUnread > 0)
				{
					indicator.Tag = iUnread;
					indicator.Text = iUnread.ToString();
				}
				else
					row.Cells[1].Indicators.Clear();
			}
		}

		public void UpdateProjectMetadata(CraftStudioCommon.ProjectData.Project _project)
		{
			ProjectListEntry	projectEntry = mManager.Game.ProjectEntriesByGuid[_project.GUID];
			projectEntry.CachedType = _project.Type;
			projectEntry.CachedName = _project.Name;

			ListViewRow			row = maProjectListViewRowsByGUID[_project.GUID];
			row.Cells[0].Image = (projectEntry.CachedType == ProjectType.Game)? mManager.GameIconTex : mManager.MovieIconTex;
			row.Cells[1].Text = projectEntry.CachedName;
		}

		// -----------------------------------------------------------------------------
		// Friends management

		public class ArrowTipImage: Widget
		{
			private MainMenu			mMainMenu;
			private Texture2D			mTex;

			public ArrowTipImage(MainMenu _mainMenu, Texture2D _tex)
			: base(_mainMenu.mManager.MenuScreen)
			{
				mMainMenu = _mainMenu;
				mTex = _tex;
			}

			public override void Draw()
			{
				if (mMainMenu.mActiveProjectEntry == null)
					return;

				// Clip the arrow tip image if it goes outside the listview's rect
				int iOffset = mMainMenu.mProjectListView.SelectedRowIndex * (mMainMenu.mProjectListView.Style.RowHeight + mMainMenu.mProjectListView.Style.RowSpacing) - (int)mMainMenu.mProjectListView.Scrollbar.LerpOffset;
				// The tip is not drawn once it reaches 3 px past the top or bottom of the list's
				// inner area.
				bool bOutsideClipRect = (iOffset <= -3 || iOffset + mTex.Height >= mMainMenu.mProjectListView.LayoutRect.Height - mMainMenu.mProjectListView.Padding.Vertical + 3);
				if (!bOutsideClipRect)
					Screen.Game.SpriteBatch.Draw(mTex, new Vector2(mMainMenu.LayoutRect.X + 244, mMainMenu.LayoutRect.Y + 63 + iOffset), Color.White);
			}
		}

		public void OnRosterEntryAdded(RosterEntry _entry, UserPresence _presence)
		{
			AppendRosterEntry(_entry, _presence);
		}

		public void OnRosterEntryConfirmed(long _entryId)
		{
			ListViewRow	row = maFriendsListViewRowsById[_entryId];
			RosterEntry entry = (RosterEntry)row.Tag;

			entry.Status = RosterEntryStatus.Confirmed;
			// Only the "Request" indicator is removed. An unread badge, which has an int tag,
			// stays.
			row.Cells[1].Indicators.RemoveAll(_x => (_x.Tag as string == "Request"));

			UpdateFriendsListViewActionButtons();
		}

		public void OnRosterEntryRemoved(long _entryId)
		{
			RemoveRosterEntry(_entryId);
		}

		private void AppendRosterEntry(RosterEntry _entry, UserPresence _presence)
		{
			// Create the cell
			var imageCell = new ListViewImageCell(mFriendsListView, mManager.DefaultUserPicture, 30);

			var nameCell = new ListViewTextCell(mFriendsListView, _entry.Name);
			ListViewImageCell	stateCell = new ListViewImageCell(mProjectListView, maUserPresenceIcons[(int)_presence], 0);
			ListViewRow			row = new ListViewRow(new ListViewCell[]
				{
					imageCell,
					nameCell,
					stateCell
				}, _entry);
			
			// A new online row goes at the end of the online block, and an offline row goes at the
			// very end.
			if (_presence == UserPresence.Online)
			{
				mFriendsListView.Rows.Insert(miOnlineRosterEntries, row);
				miOnlineRosterEntries++;
			}
			else
			{
				mFriendsListView.Rows.Add(row);
			}
			maFriendsListViewRowsById[_entry.Id] = row;
			// Recorded so later presence changes know whether the row was online.
			mRoster.PresencesById[_entry.Id] = _presence;

			switch (_entry.Status)
			{
			case RosterEntryStatus.Pending:
				{
					// The string tag "Request" tells this indicator apart from the unread badge,
					// whose tag is an int.
					ListViewCellIndicator indicator = new ListViewCellIndicator(Screen,
																				i18n.Common.FriendsListUnconfirmedIndicator,
																				null, "Request");
					nameCell.Indicators.Add(indicator);
					indicator.Frame = mManager.Content.Load<Texture2D>("Sprites/Menu/IndicatorFrame");
					indicator.FrameCornerSize = 5;
				}
				break;
			}

			// Retrieve picture from master server
			UserAccount.GetPicture(_entry.Name, (_buffer) =>
				{
					if (_buffer == null)
						return;
					lock (mlFriendsPictureBuffers)
						mlFriendsPictureBuffers.Add(new Tuple<ListViewImageCell, byte[]>(imageCell, _buffer));
				}
			);
		}

		private void RemoveRosterEntry(long _entryId)
		{
			ListViewRow row;
			if (maFriendsListViewRowsById.TryGetValue(_entryId, out row))
			{
				// The online count is decremented before the presence is removed, so the online
				// block keeps its size right.
				bool wasOnline = mRoster.PresencesById[_entryId] == UserPresence.Online;
				if (wasOnline)
					miOnlineRosterEntries--;
				mRoster.PresencesById.Remove(_entryId);
				mRoster.EntriesById.Remove(_entryId);
				mRoster.Entries.Remove((RosterEntry)row.Tag);
				maFriendsListViewRowsById.Remove(_entryId);
				mFriendsListView.Rows.Remove(row);
			}
			// The chat popup is dropped even when no row was found.
			maChatPopupsByRosterEntryId.Remove(_entryId);
		}

		// -----------------------------------------------------------------------------
		// Event handlers

		public void OnUserPresenceUpdated(long _userId, UserPresence _presence)
		{
			ListViewRow row;
			if (maFriendsListViewRowsById.TryGetValue(_userId, out row))
				row.Cells[2].Image = maUserPresenceIcons[(int)_presence];

			UserPresence presenceBefore;
			// Only entries in the roster are moved. Going online, the row joins the end of the
			// online block. Going offline, the count drops first so the row lands just after it:
			// with 3 online, it goes to index 2.
			if (mRoster.PresencesById.TryGetValue(_userId, out presenceBefore))
			{
				bool wasOnline = presenceBefore == UserPresence.Online;
				mRoster.PresencesById[_userId] = _presence;
				if (_presence == UserPresence.Online && !wasOnline)
				{
					mFriendsListView.Rows.Remove(row);
					mFriendsListView.Rows.Insert(miOnlineRosterEntries, row);
					miOnlineRosterEntries++;
				}
				else if (_presence == UserPresence.Offline && wasOnline)
				{
					miOnlineRosterEntries--;
					mFriendsListView.Rows.Remove(row);
					mFriendsListView.Rows.Insert(miOnlineRosterEntries, row);
				}
			}
		}

		private Popups.ChatPopup GetOrCreateChatPopup(RosterEntry _entry)
		{
			Popups.ChatPopup chatPopup;
			if (!maChatPopupsByRosterEntryId.TryGetValue(_entry.Id, out chatPopup))
			{
				chatPopup = new Popups.ChatPopup(mManager, _entry);
				// Clear the friends list selection right after closing the chat popup
				chatPopup.CloseHandler = delegate
				{
					mFriendsListView.SelectedRow = null;
					mFriendsListView.FocusedRow = null;
				};

				maChatPopupsByRosterEntryId[_entry.Id] = chatPopup;
			}
			return chatPopup;
		}

		private void OnFriendOrGroupChatSelected(ListView _friendsListView)
		{
			if (mFriendsListView.SelectedRow == null)
				return;

			var entry = (RosterEntry)mFriendsListView.SelectedRow.Tag;
			Popups.ChatPopup chatPopup = GetOrCreateChatPopup(entry);
			chatPopup.Open();

			var cell = mFriendsListView.SelectedRow.Cells[1];
			// The int-tagged indicator is the unread badge, and opening the chat clears it.
			var existingIndicator = cell.Indicators.FirstOrDefault(x => x.Tag is int);
			if (existingIndicator != null)
				cell.Indicators.Remove(existingIndicator);
		}

		public void OnChatMessageReceived(long _rosterEntryId, string _strUsername, string _strText)
		{
			var entry = (RosterEntry)maFriendsListViewRowsById[_rosterEntryId].Tag;
			Popups.ChatPopup chatPopup = GetOrCreateChatPopup(entry);

			chatPopup.OnChatMessageReceived(_strUsername, _strText);

			// Unread counting and window flashing happen only while the chat popup is closed.
			if (!chatPopup.IsOpen)
			{
				ChangeRosterEntryUnreadCount(_rosterEntryId, +1);
				if (mManager.Game.Settings.FlashOnNewMessage)
					FlashWindow.Flash(mManager.Game.Window.Handle);
			}
		}

		public void ChangeRosterEntryUnreadCount(long _rosterEntryId, int _iUnread)
		{
			var row = maFriendsListViewRowsById[_rosterEntryId];
			var cell = row.Cells[1];

			var indicator = cell.Indicators.FirstOrDefault(x => x.Tag is int);
			if (indicator == null)
			{
				if (_iUnread > 0)
				{
					indicator = new ListViewCellIndicator(Screen, _iUnread.ToString(), null, _iUnread);
					indicator.Frame = mManager.Content.Load<Texture2D>("Sprites/Menu/IndicatorFrame");
					indicator.FrameCornerSize = 5;
					cell.Indicators.Add(indicator);

					// Move the row to the top of the online roster
					UserPresence presence;
					if (mRoster.PresencesById.TryGetValue(_rosterEntryId, out presence)
						&& presence == UserPresence.Online)
					{
						mFriendsListView.Rows.Remove(row);
						mFriendsListView.Rows.Insert(0, row);
						return;
					}
				}
			}
			else
			{
				int iUnread = (int)indicator.Tag;
				iUnread += _iUnread;
				if (iUnread > 0)
				{
					indicator.Tag = iUnread;
					indicator.Text = iUnread.ToString();
				}
				else
					cell.Indicators.Remove(indicator);
			}
		}
	}
}
