/*
 * Builds and drives the project administration tab: a button strip swaps five panes (general
 * settings, game controls, members, import/export, recycle bin) inside one container, and an
 * administrator chat appears beside them only for moderators and administrators. The project pane
 * forwards network events (connection changes, metadata, entry and member updates, chat) into the
 * On* methods, which refresh the widgets, and user edits go back out through the project pane's
 * client. OnOwnRoleUpdated swaps read-only labels and editors whenever the local member's role
 * changes. Export and import are asynchronous, ticket-driven chains. Export downloads the selected
 * assets one at a time into a zip, and import creates every selected asset and its folders on the
 * server before uploading data with remapped references. Both chains share the package, zip, queue
 * and ticket fields, which a cancel handler or the final step clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NuclearWinter.UI;
using CraftStudio.Project;
using CraftStudio.Project.Popups;
using CraftStudioCommon;
using CraftStudioCommon.Project;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioMasterCommon;
using Ionic.Zip;

namespace CraftStudio.Project
{
    /// <summary>
    /// Holds one tab's widgets and transfer state. It is created once per project pane, and the
    /// pane calls its On* methods as events arrive.
    /// </summary>
    class AdminTab
    {
        /// <summary>
        /// Owner of this tab: gives access to the project model, the network client, the shared UI
        /// manager and the notebook this tab is added to.
        /// </summary>
        public Panes.ProjectPane ProjectPane { get; private set; }
        public NotebookTab NotebookTab { get; private set; }

        /// <summary>
        /// Two-column grid with one row per project setting. Column 0 holds the captions and column
        /// 1 holds either a read-only label or its editor, depending on the local role.
        /// </summary>
        GridGroup mSettingsGrid;

        Label mProjectNameLabel;
        Label mProjectDescriptionLabel;
        Label mProjectTypeLabel;
        Label mProjectStartupSceneLabel;
        BoxGroup mProjectScriptAPIVersionBoxGroup;
        Button mProjectScriptAPIVersioningMoreInfoButton;
        Label mProjectScriptAPIVersionLabel;
        DropDownBox mProjectScriptAPIVersionDropDownBox;
        Label mProjectMembershipPolicyLabel;
        Label mProjectDefaultMemberRoleLabel;

        EditBox mProjectNameEditBox;
        EditBox mProjectDescriptionEditBox;
        RadioButtonSet mProjectTypeButtonSet;
        BoxGroup mProjectStartupSceneBoxGroup;
        DropDownBox mProjectMembershipPolicyDropDownBox;
        DropDownBox mProjectDefaultMemberRoleDropDownBox;

        /// <summary>
        /// Maps each assignable role to its item index in the member role drop-downs, which list
        /// Spectator, Member, Moderator and Administrator in that order. Requester and Blacklisted
        /// have no entry, so callers check for those roles before looking one up.
        /// </summary>
        static Dictionary<ProjectMember.MemberRole, int> MemberRoleMappings = new Dictionary<ProjectMember.MemberRole, int>()
		{
			{ CraftStudioCommon.ProjectMember.MemberRole.Spectator, 0 },
			{ CraftStudioCommon.ProjectMember.MemberRole.Member, 1 },
			{ CraftStudioCommon.ProjectMember.MemberRole.Moderator, 2 },
			{ CraftStudioCommon.ProjectMember.MemberRole.Administrator, 3 }
		};

        MemberList mMemberList;
        Panel mMemberPanel;
        Group mMemberGroup;
        Image mGamerPicture;
        Label mMemberUsernameLabel;
        DropDownBox mMemberRoleDropDownBox;
        Label mMemberRoleLabel;
        BoxGroup mMemberActionGroup;
        Button mBlacklistMemberButton;
        Button mDeleteMemberButton;
        Button mApproveMemberRequestButton;
        /// <summary>
        /// Member currently shown in the member panel. Set by the tree selection and cleared when
        /// that member is removed, it is the target of the role, blacklist, remove and approve
        /// actions.
        /// </summary>
        ProjectMember mSelectedMember = null;

        TrashedProjectEntryList mTrashEntryList;
        AssetPreviewPanel mTrashAssetPreview;

        /// <summary>
        /// Index of each pane in mPanes. The order must match the buttons added in the constructor,
        /// because the button index is used directly as the pane index. Count sizes the array.
        /// </summary>
        enum AdminPane
        {
            General,
            Controls,
            Members,
            ImportExport,
            RecycleBin,
            Count
        }
        Panel[] mPanes;

        Splitter mPaneAndChatSplitter;
        Group mPaneContainer;
        ChatRoom mChatRoom;

        ProjectEntryList mExportProjectEntryList;
        AssetPreviewPanel mExportAssetPreview;
        Label mExportInfoLabel;

        /// <summary>
        /// Ticket of the export download in progress. InvalidTicketId means no download is
        /// expected, and any reply carrying another ticket is dropped.
        /// </summary>
        private ushort muiAssetDownloadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;
        /// <summary>
        /// Ticket of the current import request, used both for asset creation and for the later
        /// data upload. Callbacks carrying a different ticket are ignored.
        /// </summary>
        private ushort muiAssetUploadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;
        /// <summary>
        /// Id, inside the package, of the asset whose server copy is being created. It is paired
        /// with the new id when creation is confirmed, and holds the InvalidTicketId sentinel when
        /// idle.
        /// </summary>
        private ushort muiPreparedAssetId = CraftStudioCommon.Network.Client.InvalidTicketId;

        /// <summary>
        /// Number of unread notifications this tab has added to the project pane's total, so
        /// exactly that many can be subtracted when the tab is read.
        /// </summary>
        private int miUnreadMessage = 0;

        /// <summary>
        /// Assets ticked in the export list, kept in step by the check handler and emptied on
        /// reconnect. Its count feeds the export info label.
        /// </summary>
        private List<ProjectAssetEntry> mlSelectedAssetsForExport;
        /// <summary>
        /// Ids still to download during an export, or to create and then upload during an import.
        /// Null when no transfer is running.
        /// </summary>
        private Queue<ushort> mlAssetsToExport;
        private string mstrSavedExportedAssetsFilename;
        /// <summary>
        /// Package metadata (entries and root entries by type) being built for export or read for
        /// import. Setting it to null is how cancellation is signalled to late callbacks.
        /// </summary>
        private DataPackage mDataPackage;
        /// <summary>
        /// Zip archive shared by export (being filled) and import (being read). Whichever step
        /// finishes or cancels a transfer disposes it and sets it to null.
        /// </summary>
        private ZipFile mPackageZipFile;

        private List<ushort> mlSelectedAssetsForImport;
        private Queue<ushort> mlAssetsToImport;
        /// <summary>
        /// Maps package ids (assets and folders) to the ids the server assigned to their imported
        /// copies. Null outside an import, which folder callbacks check to detect cancellation.
        /// </summary>
        private Dictionary<ushort, ushort> maEntryMappings;

        public GameControlsEditor GameControlsEditor { get; private set; }

        /// <summary>
        /// True while this tab's page is in the project notebook's tab list.
        /// </summary>
        bool IsOpen { get { return this.ProjectPane.Notebook.Tabs.Contains(NotebookTab); } }

        /// <summary>
        /// Builds every pane up front so switching only re-parents an existing panel. The admin
        /// chat splitter is created here but only attached once OnOwnRoleUpdated sees a moderator
        /// or administrator role.
        /// </summary>
        public AdminTab(Panes.ProjectPane _projectPane)
        {
            ProjectPane = _projectPane;
            this.NotebookTab = new NotebookTab(this.ProjectPane.Notebook, i18n.Common.Administration, null);
            // Each unread signal adds 1 to the pane total and to the local counter. Marking the
            // tab read removes the whole accumulated amount, so three unread messages subtract 3
            // at once.
            this.NotebookTab.OnUnreadStatusChanged = delegate(bool _bUnread)
            {
                if (_bUnread)
                {
                    ProjectPane.ChangeUnreadMessageCount(1);
                    miUnreadMessage++;
                }
                else
                {
                    ProjectPane.ChangeUnreadMessageCount(-miUnreadMessage);
                    miUnreadMessage = 0;
                }
            };

            // Dropdown
            List<Button> lButtons = new List<Button>();
			lButtons.Add(new Button(this.NotebookTab.Screen, i18n.Common.General, null, 0, "", null));
			lButtons.Add(new Button(this.NotebookTab.Screen, i18n.Common.GameControls, null, 0, "", null));
			lButtons.Add(new Button(this.NotebookTab.Screen, i18n.Common.Members, null, 0, "", null));
			lButtons.Add(new Button(this.NotebookTab.Screen, i18n.Common.ImportExport, null, 0, "", null));
			lButtons.Add(new Button(this.NotebookTab.Screen, i18n.Common.RecycleBin, null, 0, "", null));

            // The five buttons follow the AdminPane order, so button index 2 (Members) shows
            // mPanes[2].
            RadioButtonSet lDropDownBox = new RadioButtonSet(this.NotebookTab.Screen, lButtons, 0, true);
            lDropDownBox.AnchoredRect = AnchoredRect.CreateTopAnchored(10, 10, 10, 40);
            lDropDownBox.ClickHandler = (_buttonSet, _iSelectedButtonIndex) =>
            {
                // Only one pane is ever a child of the container. Clearing first prevents panes
                // from stacking.
                this.mPaneContainer.Clear();
                this.mPaneContainer.AddChild(mPanes[_iSelectedButtonIndex]);
            };

            this.NotebookTab.PageGroup.AddChild(lDropDownBox);
            this.mPaneContainer = new Group(this.NotebookTab.Screen);
            // Leaves a 50-pixel top band for the pane selector strip above. OnOwnRoleUpdated
            // restores this same rectangle when the chat splitter is removed.
            this.mPaneContainer.AnchoredRect = AnchoredRect.CreateFull(10, 10 + 50, 10, 10);
            this.NotebookTab.PageGroup.AddChild(this.mPaneContainer);

            // Chat
            this.mChatRoom = new ChatRoom(this.ProjectPane);
            this.mChatRoom.ChatMessageHandler = (_strText) =>
            {
                // Chat commands are handled locally first. Only text the project pane does not
                // consume as a command goes to the Administrator message room.
                if (!ProjectPane.HandleChatCommand(_strText, mChatRoom)) ProjectPane.Client.SendChatMessage(_strText, MessageRoomType.Administrator);
            };

            this.mPaneAndChatSplitter = new Splitter(this.NotebookTab.Screen, Direction.Horizontal, false);
            // The splitter is sized here but stays detached until the local member is a moderator
            // or administrator. The container then becomes its first pane and the chat its second.
            this.mPaneAndChatSplitter.AnchoredRect = AnchoredRect.CreateFull(10, 10 + this.NotebookTab.Screen.Style.DefaultButtonHeight, 10, 10);
            this.mPaneAndChatSplitter.FirstPaneMinSize = 200;
            this.mPaneAndChatSplitter.SecondPane = this.mChatRoom;
            this.mChatRoom.ToggleChat(true);

            // Panes are stored by AdminPane index. The General pane is shown first, matching the
            // selector's initial index 0.
            this.mPanes = new Panel[(int)AdminPane.Count];
            this.mPanes[(int)AdminPane.General] = this.CreateGeneralPane();
            this.mPanes[(int)AdminPane.Controls] = this.CreateControlsPane();
            this.mPanes[(int)AdminPane.Members] = this.CreateMembersPane();
            this.mPanes[(int)AdminPane.ImportExport] = this.CreateImportExportPane();
            this.mPanes[(int)AdminPane.RecycleBin] = this.CreateRecycleBinPane();

            this.mPaneContainer.AddChild(this.mPanes[(int)AdminPane.General]);
        }

        /// <summary>
        /// Builds the scrollable settings page: a title panel over a clear panel holding the
        /// settings grid. Both a label and an editor are created for each setting, but only the
        /// label goes in the grid here, so the page starts read-only until OnOwnRoleUpdated
        /// promotes it for administrators.
        /// </summary>
        private Panel CreateGeneralPane()
        {
            Panel lResultPanel = new Panel(this.NotebookTab.Screen, this.ProjectPane.Manager.ContainerPanelTex, this.NotebookTab.Screen.Style.PanelCornerSize);
            lResultPanel.DoClipping = true;
            lResultPanel.EnableScrolling = true;

            BoxGroup lPanelBoxGroup = new BoxGroup(this.NotebookTab.Screen, Orientation.Vertical, 0, Anchor.Center);
            lResultPanel.AddChild(lPanelBoxGroup);

            // Container
            Group lContainerGroup = new Group(this.NotebookTab.Screen);
            lContainerGroup.Padding = new Box(0, 0, 2, 0);

            // Grid
            int iRowCount = 7;
            // Seven rows, one for each setting added below (name, description, type, startup
            // scene, script API version, membership policy, default member role). The row count
            // also sets the panel height.
            this.mSettingsGrid = new GridGroup(this.NotebookTab.Screen, 2, iRowCount, false);

            // Grid panel
            Panel lSettingsPanel = new Panel(this.NotebookTab.Screen,
                                             this.ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Panels/ClearPanel"),
                                             this.NotebookTab.Screen.Style.PanelCornerSize);
            // Height reserves a 30-pixel top margin plus one default button height per row. With a
            // 24-pixel button height, for example, that is 30 + 7 × 24 = 198.
            lSettingsPanel.AnchoredRect = AnchoredRect.CreateTopAnchored(2, 30, 2,
                                                                         30 + iRowCount * this.NotebookTab.Screen.Style.DefaultButtonHeight);
            lContainerGroup.AddChild(lSettingsPanel);
            lSettingsPanel.AddChild(this.mSettingsGrid);

            Panel lTitlePanel = new Panel(this.NotebookTab.Screen,
                                          this.ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Panels/TitlePanel"),
                                          this.NotebookTab.Screen.Style.PanelCornerSize);
            lTitlePanel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 50);
            lContainerGroup.AddChild(lTitlePanel);

            Label lTitleLabel = new Label(this.NotebookTab.Screen, i18n.Common.ProjectSettings, Anchor.Center);
            lTitleLabel.Color = Color.Black * 0.8f;
            lTitleLabel.WrapText = false;
            lTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(10, 0, 10, 40);
            lContainerGroup.AddChild(lTitleLabel);

            // Settings

            int iRowOffset = 0;

            // iRowOffset advances once per setting, so each label and editor lands on its own grid
            // row in the order listed.
            this.mSettingsGrid.AddChildAt(
                new Label(this.NotebookTab.Screen, i18n.Common.ProjectName, Anchor.Center),
                0, iRowOffset);
            this.mProjectNameLabel = new Label(this.NotebookTab.Screen, this.ProjectPane.Project.Name, Anchor.Center);
            this.mSettingsGrid.AddChildAt(this.mProjectNameLabel, 1, iRowOffset);
            this.mProjectNameEditBox = new EditBox(this.NotebookTab.Screen, this.ProjectPane.Project.Name);
            this.mProjectNameEditBox.MaxLength = 100;
            // Applies the insertion to the current text and marks the frame invalid when the
            // result would be empty or only whitespace, giving live feedback before validation.
            this.mProjectNameEditBox.TextInsertedHandler = (_editBox, _iIndex, _strValue) =>
            {
                this.mProjectNameEditBox.Frame = _editBox.Text.Insert(_iIndex, _strValue).Trim().Length == 0 ? this.ProjectPane.Manager.EditBoxInvalidFrame :
                                                                                                               this.NotebookTab.Screen.Style.EditBoxFrame;
            };
            // Same check for deletions: removing the last non-space characters switches the frame
            // to the invalid style.
            this.mProjectNameEditBox.TextRemovedHandler = (_editBox, _iIndex, _iCount) =>
            {
                this.mProjectNameEditBox.Frame = _editBox.Text.Remove(_iIndex, _iCount).Trim().Length == 0 ? this.ProjectPane.Manager.EditBoxInvalidFrame :
                                                                                                              this.NotebookTab.Screen.Style.EditBoxFrame;
            };
            // The same handler runs on validation and on losing focus, so leaving the field also
            // commits the name. Nothing is sent while offline.
            this.mProjectNameEditBox.ValidateHandler = this.mProjectNameEditBox.BlurHandler = (_editBox) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                // A blank or whitespace-only name is never sent, and the edit box keeps its
                // invalid frame instead.
                if (mProjectNameEditBox.Text.Trim().Length > 0) ProjectPane.Client.SetProjectName(mProjectNameEditBox.Text);
            };

            iRowOffset++;
            this.mSettingsGrid.AddChildAt(
                new Label(this.NotebookTab.Screen, i18n.Common.ProjectDescription, Anchor.Center),
                0, iRowOffset);
            this.mProjectDescriptionLabel = new Label(this.NotebookTab.Screen, this.ProjectPane.Project.Description, Anchor.Center);
            this.mSettingsGrid.AddChildAt(this.mProjectDescriptionLabel, 1, iRowOffset);
            this.mProjectDescriptionEditBox = new EditBox(this.NotebookTab.Screen, this.ProjectPane.Project.Description);
            this.mProjectDescriptionEditBox.MaxLength = 500;
            // Description commits on validation or blur. Only a non-empty text is sent, so
            // whitespace-only descriptions are accepted while an empty field sends nothing.
            this.mProjectDescriptionEditBox.ValidateHandler = this.mProjectDescriptionEditBox.BlurHandler = (_editBox) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                if (this.mProjectDescriptionEditBox.Text.Length > 0) ProjectPane.Client.SetProjectDescription(this.mProjectDescriptionEditBox.Text);
            };

            iRowOffset++;
            this.mSettingsGrid.AddChildAt(
                new Label(this.NotebookTab.Screen, i18n.Common.ProjectType, Anchor.Center),
                0, iRowOffset);

            // Project Type
            this.mProjectTypeLabel = new Label(this.NotebookTab.Screen, "", Anchor.Center);
            // Starts empty; OnProjectTypeChanged fills it with the selected type button's caption.
            this.mSettingsGrid.AddChildAt(this.mProjectTypeLabel, 1, iRowOffset);

            List<Button> lButtons = new List<Button>();
            lButtons.Add(new Button(this.NotebookTab.Screen, i18n.Common.Game, null, 0, "", ProjectType.Game));
            lButtons.Add(new Button(this.NotebookTab.Screen, i18n.Common.Movie, null, 0, "", ProjectType.Movie));

            // Each button's Tag carries its ProjectType, and OnProjectTypeChanged selects buttons
            // by the type's integer value, so button order must follow the enum values.
            this.mProjectTypeButtonSet = new RadioButtonSet(this.NotebookTab.Screen, lButtons, 0, true);
            this.mProjectTypeButtonSet.ClickHandler = (_buttonSet, _iSelectedIndex) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                // Sends the type stored in the clicked button's tag.
                ProjectPane.Client.SetProjectType((ProjectType)mProjectTypeButtonSet.Buttons[_iSelectedIndex].Tag);
            };

            // Project Startup Scene
            iRowOffset++;
            this.mSettingsGrid.AddChildAt(new Label(this.NotebookTab.Screen, i18n.Common.StartupScene, Anchor.Center), 0, iRowOffset);

            this.mProjectStartupSceneLabel = new Label(this.NotebookTab.Screen, i18n.Common.NoSceneSelected, Anchor.Center);
            this.mSettingsGrid.AddChildAt(this.mProjectStartupSceneLabel, 1, iRowOffset);

            this.mProjectStartupSceneBoxGroup = new BoxGroup(this.NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Left);
            // Button placed in front of the startup scene label when an administrator is editing.
            // Clicking it asks the project pane to clear the startup scene by passing null.
            Button lRemoveStartUpSceneButton = new Button(this.NotebookTab.Screen, "", this.ProjectPane.Manager.AddOrRemoveIconTex);
            this.mProjectStartupSceneBoxGroup.AddChild(lRemoveStartUpSceneButton);
            lRemoveStartUpSceneButton.ClickHandler = (_button) =>
            {
                this.ProjectPane.SetupStartUpScene(null);
            };

            // Project Script API Version
            iRowOffset++;
            this.mSettingsGrid.AddChildAt(new Label(this.NotebookTab.Screen, i18n.Common.ScriptAPIVersion, Anchor.Center), 0, iRowOffset);

            // This row's box group is kept in the grid for every role. OnOwnRoleUpdated only swaps
            // its first child between the version label and the drop-down, and the more-info
            // button stays after it.
            this.mProjectScriptAPIVersionBoxGroup = new BoxGroup(this.NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Left);
            this.mSettingsGrid.AddChildAt(this.mProjectScriptAPIVersionBoxGroup, 1, iRowOffset);

            this.mProjectScriptAPIVersionLabel = new Label(this.NotebookTab.Screen, "", Anchor.Center);
            this.mProjectScriptAPIVersionBoxGroup.AddChild(this.mProjectScriptAPIVersionLabel, true);

            this.mProjectScriptAPIVersioningMoreInfoButton = new Button(this.NotebookTab.Screen, i18n.Common.ScriptAPIVersioningMoreInfo);
            this.mProjectScriptAPIVersioningMoreInfoButton.ClickHandler = (_button) =>
            {
                CraftStudioClient.OpenURL(i18n.Common.ScriptAPIVersioningAddress);
            };
            this.mProjectScriptAPIVersionBoxGroup.AddChild(this.mProjectScriptAPIVersioningMoreInfoButton);

            List<DropDownItem> lAPIVersionDropDownItems = new List<DropDownItem>();
            // The first item is version 5 with the "latest" caption. Versions 4 down to 0 follow,
            // so item index equals 5 minus the version: version 3 sits at index 2.
            lAPIVersionDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, string.Format(i18n.Common.ScriptAPIVersionLatest, (ushort)5), (ushort)5));
            for (int i = 4; i >= 0; i--) lAPIVersionDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i.ToString(), (ushort)i));
            this.mProjectScriptAPIVersionDropDownBox = new DropDownBox(this.NotebookTab.Screen, lAPIVersionDropDownItems);
            this.mProjectScriptAPIVersionDropDownBox.ChangeHandler = (_dropDownBox) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                // Sends the version stored in the selected item's tag, not its index.
                ProjectPane.Client.SetProjectScriptAPIVersion((ushort)mProjectScriptAPIVersionDropDownBox.SelectedItem.Tag);
            };

            // Project Membership Policy
            iRowOffset++;
            this.mSettingsGrid.AddChildAt(new Label(this.NotebookTab.Screen, i18n.Common.ProjectMembershipPolicy, Anchor.Center), 0, iRowOffset);

            this.mProjectMembershipPolicyLabel = new Label(this.NotebookTab.Screen, "", Anchor.Center);
            this.mSettingsGrid.AddChildAt(this.mProjectMembershipPolicyLabel, 1, iRowOffset);

            // Items carry no tag. The selected index is cast directly to ProjectMembershipPolicy,
            // so this order (request, closed, open) must follow the enum's numeric values 0, 1, 2.
            List<DropDownItem> lMembershipPolicyDropDownItems = new List<DropDownItem>();
            lMembershipPolicyDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.ProjectMembershipPolicyMembershipRequest, null));
            lMembershipPolicyDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.ProjectMembershipPolicyClosed, null));
            lMembershipPolicyDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.ProjectMembershipPolicyOpen, null));

            this.mProjectMembershipPolicyDropDownBox = new DropDownBox(this.NotebookTab.Screen, lMembershipPolicyDropDownItems);
            this.mProjectMembershipPolicyDropDownBox.ChangeHandler = (_dropDownBox) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                ProjectPane.Client.SetProjectMembershipPolicy((ProjectMembershipPolicy)this.mProjectMembershipPolicyDropDownBox.SelectedItemIndex);
            };

            // Project Default Member Role
            iRowOffset++;
            this.mSettingsGrid.AddChildAt(new Label(this.NotebookTab.Screen, i18n.Common.ProjectDefaultMemberRole, Anchor.Center), 0, iRowOffset);

            this.mProjectDefaultMemberRoleLabel = new Label(this.NotebookTab.Screen, "", Anchor.Center);
            this.mSettingsGrid.AddChildAt(this.mProjectDefaultMemberRoleLabel, 1, iRowOffset);

            // Tags hold the roles for sending. Display uses the role's numeric value minus one as
            // index (see OnProjectDefaultMemberRoleChanged), so the order here must track the
            // enum.
            List<DropDownItem> lMemberRoleDropDownItems = new List<DropDownItem>();
            lMemberRoleDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.MemberRoleSpectator, ProjectMember.MemberRole.Spectator));
            lMemberRoleDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.MemberRoleMember, ProjectMember.MemberRole.Member));
            lMemberRoleDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.MemberRoleModerator, ProjectMember.MemberRole.Moderator));
            lMemberRoleDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.MemberRoleAdministrator, ProjectMember.MemberRole.Administrator));

            this.mProjectDefaultMemberRoleDropDownBox = new DropDownBox(this.NotebookTab.Screen, lMemberRoleDropDownItems);
            this.mProjectDefaultMemberRoleDropDownBox.ChangeHandler = (_dropDownBox) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                ProjectPane.Client.SetProjectDefaultMemberRole((ProjectMember.MemberRole)mProjectDefaultMemberRoleDropDownBox.SelectedItem.Tag);
            };

            iRowOffset++;

            // Lets the container grow to its content so the outer vertical box group, and with it
            // the scrolling panel, see the full settings height.
            lContainerGroup.HasDynamicHeight = true;
            lPanelBoxGroup.AddChild(lContainerGroup);
            return lResultPanel;
        }

        /// <summary>
        /// Wraps the game controls editor in a container panel. The editor is exposed through
        /// GameControlsEditor so the project pane can feed it.
        /// </summary>
        private Panel CreateControlsPane()
        {
            Panel lResultPanel = new Panel(this.NotebookTab.Screen, this.ProjectPane.Manager.ContainerPanelTex,
                                           this.NotebookTab.Screen.Style.PanelCornerSize);

            this.GameControlsEditor = new GameControlsEditor(this.ProjectPane, this.NotebookTab.Screen);
            lResultPanel.AddChild(this.GameControlsEditor);

            return lResultPanel;
        }

        /// <summary>
        /// Splits a member list (left) from the detail panel of the selected member (right). The
        /// list is filled immediately if the project pane already has the members, otherwise it
        /// shows a spinner until OnMemberListReceived.
        /// </summary>
        private Panel CreateMembersPane()
        {
            Panel lResultPanel = new Panel(this.NotebookTab.Screen, this.ProjectPane.Manager.ContainerPanelTex,
                                           this.NotebookTab.Screen.Style.PanelCornerSize);

            Splitter lSplitter = new Splitter(this.NotebookTab.Screen, Direction.Vertical, false);
            lResultPanel.AddChild(lSplitter);

            this.mMemberList = new MemberList(this.ProjectPane, this.NotebookTab.Screen);
            if (this.ProjectPane.HasReceivedProjectMemberList) this.OnMemberListReceived(this.ProjectPane.Project.MembersById.Values);
            else this.mMemberList.ShowSpinningWheel();
            lSplitter.FirstPane = this.mMemberList;
            lSplitter.FirstPaneMinSize = 200;
            lSplitter.SplitterOffset = 250;
            // Every selection first empties the detail panel. It is only repopulated when the
            // selected node's tag is a ProjectMember, so group or empty selections leave it blank.
            this.mMemberList.TreeView.SelectHandler = (e) =>
            {
                this.mMemberPanel.Clear();

                if (this.mMemberList.TreeView.SelectedNode == null) return;
                ProjectMember lProjectMember = this.mMemberList.TreeView.SelectedNode.Tag as ProjectMember;
                if (lProjectMember == null) return;
                mSelectedMember = lProjectMember;

                // The local member's role, looked up by the client's member id, decides which
                // controls SetupMemberUI shows.
                this.SetupMemberUI(lProjectMember.Username,
                                   lProjectMember.Role,
                                   this.ProjectPane.Project.MembersById[this.ProjectPane.Client.MemberId].Role);
            };

            this.mMemberPanel = new Panel(this.NotebookTab.Screen, this.NotebookTab.Screen.Style.Panel,
                                          this.NotebookTab.Screen.Style.PanelCornerSize);
            lSplitter.SecondPane = mMemberPanel;
            lSplitter.SecondPaneMinSize = 400;

            // Builds the reusable detail widgets once. SetupMemberUI then rearranges them for each
            // selected member.
            this.CreateMemberUI();

            return lResultPanel;
        }

        /// <summary>
        /// Recycle bin page: a list of trashed entries on the left and an asset preview on the
        /// right.
        /// </summary>
        Panel CreateRecycleBinPane()
        {
            Panel lResultPanel = new Panel(this.NotebookTab.Screen, this.ProjectPane.Manager.ContainerPanelTex,
                                           this.NotebookTab.Screen.Style.PanelCornerSize);

            Splitter lSplitter = new Splitter(this.NotebookTab.Screen, Direction.Vertical, false);
            lResultPanel.AddChild(lSplitter);
            lSplitter.SplitterOffset = 350;

            this.mTrashEntryList = new TrashedProjectEntryList(this.ProjectPane, this.ProjectPane.Screen);
            lSplitter.FirstPaneMinSize = 350;
            lSplitter.FirstPane = this.mTrashEntryList;
            // Filter changes can hide the previewed entry, so the preview is cleared.
            this.mTrashEntryList.AssetFilterChangeHandler = () =>
            {
                this.mTrashAssetPreview.ClearAssetPreview();
            };
            // The old preview is always cleared first. A new one is only requested while connected
            // and only for asset entries, since folders have nothing to preview.
            this.mTrashEntryList.EntrySelectHandler = (_entry) =>
            {
                this.mTrashAssetPreview.ClearAssetPreview();
                if (_entry == null || !this.ProjectPane.Client.IsConnected) return;
                ProjectAssetEntry lEntry = _entry as ProjectAssetEntry;
                if (lEntry != null) this.mTrashAssetPreview.SetupAssetPreview(lEntry);
            };

            Group lSecondPanel = new Group(this.NotebookTab.Screen);
            lSplitter.SecondPane = lSecondPanel;

            this.mTrashAssetPreview = new AssetPreviewPanel(this.NotebookTab.Screen, this.ProjectPane.Manager, this.ProjectPane.Client);
            this.mTrashAssetPreview.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
            lSecondPanel.AddChild(this.mTrashAssetPreview);

            return lResultPanel;
        }

        /// <summary>
        /// Import/export page: an entry list with checkboxes for choosing export assets, and on the
        /// right a header with the selection count and the export and import buttons, above an
        /// asset preview.
        /// </summary>
        Panel CreateImportExportPane()
        {
            Panel lResultPanel = new Panel(this.NotebookTab.Screen, this.ProjectPane.Manager.ContainerPanelTex,
                                           this.NotebookTab.Screen.Style.PanelCornerSize);

            Splitter lSplitter = new Splitter(this.NotebookTab.Screen, Direction.Vertical, false);
            lResultPanel.AddChild(lSplitter);
            lSplitter.SplitterOffset = 350;

            this.mExportProjectEntryList = new ProjectEntryList(this.ProjectPane, this.ProjectPane.Screen, true, true, true);
            lSplitter.FirstPane = this.mExportProjectEntryList;
            lSplitter.FirstPaneMinSize = 350;
            this.mExportProjectEntryList.AssetFilterChangeHandler = () =>
            {
                this.mExportAssetPreview.ClearAssetPreview();
            };
            this.mExportProjectEntryList.EntrySelectHandler = (_entry) =>
            {
                this.mExportAssetPreview.ClearAssetPreview();
                if (_entry == null || !this.ProjectPane.Client.IsConnected) return;
                ProjectAssetEntry lEntry = _entry as ProjectAssetEntry;
                if (lEntry != null) this.mExportAssetPreview.SetupAssetPreview(lEntry);
            };
            // Opening an asset entry from this list opens its editor tab in the project pane;
            // folders are ignored.
            this.mExportProjectEntryList.EntryOpenHandler = (_entry) =>
            {
                ProjectAssetEntry lEntry = _entry as ProjectAssetEntry;
                if (lEntry != null) this.ProjectPane.OpenAssetTab(lEntry);
            };
            this.mlSelectedAssetsForExport = new List<ProjectAssetEntry>();
            // Keeps mlSelectedAssetsForExport in step with the checkboxes and refreshes the count
            // label after each change, for example "3" after ticking three assets.
            this.mExportProjectEntryList.AssetCheckHandler = (_entry, _bChecked) =>
            {
                if (_bChecked)
                {
                    this.mlSelectedAssetsForExport.Add(_entry);
                }
                else
                {
                    this.mlSelectedAssetsForExport.Remove(_entry);
                }
                this.mExportInfoLabel.Text = String.Format(i18n.Common.AssetsSelectedForExport, this.mlSelectedAssetsForExport.Count);
            };

            Group lSecondPanel = new Group(this.NotebookTab.Screen);
            lSplitter.SecondPane = lSecondPanel;

            BoxGroup lInfoGroup = new BoxGroup(this.NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Left);
            lInfoGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, this.NotebookTab.Screen.Style.DefaultButtonHeight);
            lSecondPanel.AddChild(lInfoGroup);

            this.mExportInfoLabel = new Label(this.NotebookTab.Screen, String.Format(i18n.Common.AssetsSelectedForExport, 0), Anchor.Left);
            lInfoGroup.AddChild(this.mExportInfoLabel, true);

            Button lExportButton = new Button(this.NotebookTab.Screen, "", this.ProjectPane.Manager.ExportIcon, 0, i18n.Common.Export, null);
            lExportButton.Padding = new Box(0);
            lExportButton.ClickHandler = (_button) =>
            {
                this.ChooseAssetExportDestination();
            };
            lInfoGroup.AddChild(lExportButton);

            Button lImportButton = new Button(this.NotebookTab.Screen, "", this.ProjectPane.Manager.ImportIcon, 0, i18n.Common.Import, null);
            lImportButton.Padding = new Box(0);
            lImportButton.ClickHandler = (_button) =>
            {
                this.PrepareSelectAssetPackageToImport();
            };
            lInfoGroup.AddChild(lImportButton);

            this.mExportAssetPreview = new AssetPreviewPanel(this.NotebookTab.Screen, this.ProjectPane.Manager, this.ProjectPane.Client);
            this.mExportAssetPreview.AnchoredRect = AnchoredRect.CreateFull(0, this.NotebookTab.Screen.Style.DefaultButtonHeight, 0, 0);
            lSecondPanel.AddChild(this.mExportAssetPreview);

            return lResultPanel;
        }

        /// <summary>
        /// Adds the tab to the notebook only once; repeated calls while it is open do nothing.
        /// </summary>
        public void Open()
        {
            if (this.IsOpen) return;
            this.ProjectPane.Notebook.Tabs.Add(this.NotebookTab);
        }

        /// <summary>
        /// Rearranges the tab for the local member's role. Moderators and administrators get the
        /// chat splitter and the Administrator room subscription. Administrators also get editors
        /// in the settings grid, and everyone else gets labels. Each swap checks the widget's
        /// parent first, so calling this repeatedly with the same role changes nothing.
        /// </summary>
        void OnOwnRoleUpdated(ProjectMember.MemberRole _role)
        {
            bool bIsModeratorOrAdmin = _role == ProjectMember.MemberRole.Administrator || _role == ProjectMember.MemberRole.Moderator;
            bool bIsAdmin = _role == ProjectMember.MemberRole.Administrator;

            if (bIsModeratorOrAdmin)
            {
                // The splitter has no parent only on the first promotion. The container is moved
                // out of the page into the splitter's first pane, filling it fully instead of
                // keeping the selector margin.
                if (this.mPaneAndChatSplitter.Parent == null)
                {
                    this.NotebookTab.PageGroup.RemoveChild(this.mPaneContainer);
                    this.mPaneContainer.AnchoredRect = AnchoredRect.Full;
                    this.mPaneAndChatSplitter.FirstPane = this.mPaneContainer;
                    this.NotebookTab.PageGroup.AddChild(this.mPaneAndChatSplitter);
                }
                // Subscribes on every call for a moderator or administrator role, not only when
                // the splitter is first attached.
                this.ProjectPane.Client.SubscribeToRoom(MessageRoomType.Administrator);
            }
            else if (this.mPaneAndChatSplitter.Parent != null)
            {
                // Demotion undoes the promotion: the container is detached from the splitter and
                // put back directly on the page with its original margins.
                this.mPaneAndChatSplitter.FirstPane = null;
                this.NotebookTab.PageGroup.RemoveChild(this.mPaneAndChatSplitter);
                this.mPaneContainer.AnchoredRect = AnchoredRect.CreateFull(10, 10 + 50, 10, 10);
                this.NotebookTab.PageGroup.AddChild(this.mPaneContainer);
            }

            if (bIsAdmin)  // Settings can be changed
            {
                int iRowOffset = 0;

                // Project Name
                if (this.mProjectNameEditBox.Parent == null)
                {
                    // Each row removes the read-only label and puts the editor at the same grid
                    // cell. iRowOffset tracks the row exactly as in CreateGeneralPane.
                    this.mSettingsGrid.RemoveChild(this.mProjectNameLabel);
                    this.mSettingsGrid.AddChildAt(this.mProjectNameEditBox, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Description
                if (this.mProjectDescriptionEditBox.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectDescriptionLabel);
                    this.mSettingsGrid.AddChildAt(this.mProjectDescriptionEditBox, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Type
                if (this.mProjectTypeButtonSet.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectTypeLabel);
                    this.mSettingsGrid.AddChildAt(this.mProjectTypeButtonSet, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Startup Scene
                if (this.mProjectStartupSceneBoxGroup.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectStartupSceneLabel);
                    // The startup scene label is moved inside the box group after the remove
                    // button (position 0 with the button shifted), so administrators see the scene
                    // name and the remove action together.
                    this.mProjectStartupSceneBoxGroup.AddChild(this.mProjectStartupSceneLabel, 0, true);
                    this.mSettingsGrid.AddChildAt(this.mProjectStartupSceneBoxGroup, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Script API Version
                if (this.mProjectScriptAPIVersionDropDownBox.Parent == null)
                {
                    // The box group is cleared and refilled so the drop-down replaces the label
                    // while the more-info button stays after it.
                    this.mProjectScriptAPIVersionBoxGroup.Clear();
                    this.mProjectScriptAPIVersionBoxGroup.AddChild(this.mProjectScriptAPIVersionDropDownBox, true);
                    this.mProjectScriptAPIVersionBoxGroup.AddChild(this.mProjectScriptAPIVersioningMoreInfoButton);
                }
                iRowOffset++;

                // Project Membership Policy
                if (this.mProjectMembershipPolicyDropDownBox.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectMembershipPolicyLabel);
                    this.mSettingsGrid.AddChildAt(this.mProjectMembershipPolicyDropDownBox, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Default Member Role
                if (this.mProjectDefaultMemberRoleDropDownBox.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectDefaultMemberRoleLabel);
                    this.mSettingsGrid.AddChildAt(this.mProjectDefaultMemberRoleDropDownBox, 1, iRowOffset);
                }
                iRowOffset++;
            }
            else
            {
                // Reverse swap for non-administrators: each editor is removed and its label
                // returned to the same cell.
                int iRowOffset = 0;

                // Project Name
                if (this.mProjectNameLabel.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectNameEditBox);
                    this.mSettingsGrid.AddChildAt(this.mProjectNameLabel, 1, 0);
                }
                iRowOffset++;

                // Project Description
                if (this.mProjectDescriptionLabel.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectDescriptionEditBox);
                    this.mSettingsGrid.AddChildAt(this.mProjectDescriptionLabel, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Type
                if (this.mProjectTypeLabel.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectTypeButtonSet);
                    this.mSettingsGrid.AddChildAt(this.mProjectTypeLabel, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Startup Scene
                if (this.mProjectStartupSceneLabel.Parent != this.mSettingsGrid)
                {
                    // This row tests the label's parent against the grid rather than null, because
                    // for administrators the label sits inside the box group. It must be taken out
                    // of that group before it can return to the grid.
                    this.mSettingsGrid.RemoveChild(this.mProjectStartupSceneBoxGroup);
                    this.mProjectStartupSceneBoxGroup.RemoveChild(this.mProjectStartupSceneLabel);
                    this.mSettingsGrid.AddChildAt(this.mProjectStartupSceneLabel, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Script API Version
                if (this.mProjectScriptAPIVersionLabel.Parent == null)
                {
                    this.mProjectScriptAPIVersionBoxGroup.Clear();
                    this.mProjectScriptAPIVersionBoxGroup.AddChild(this.mProjectScriptAPIVersionLabel, true);
                    this.mProjectScriptAPIVersionBoxGroup.AddChild(this.mProjectScriptAPIVersioningMoreInfoButton);
                }
                iRowOffset++;

                // Project Membership Policy
                if (this.mProjectMembershipPolicyLabel.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectMembershipPolicyDropDownBox);
                    this.mSettingsGrid.AddChildAt(this.mProjectMembershipPolicyLabel, 1, iRowOffset);
                }
                iRowOffset++;

                // Project Default Member Role
                if (this.mProjectDefaultMemberRoleLabel.Parent == null)
                {
                    this.mSettingsGrid.RemoveChild(this.mProjectDefaultMemberRoleDropDownBox);
                    this.mSettingsGrid.AddChildAt(this.mProjectDefaultMemberRoleLabel, 1, iRowOffset);
                }
                iRowOffset++;
            }
        }

        /// <summary>
        /// Creates the member detail widgets once: a picture, the username, a role drop-down, an
        /// alternative role label, and a bottom row for action buttons. The label and the three
        /// action buttons are not attached here; SetupMemberUI picks which ones to show.
        /// </summary>
        void CreateMemberUI()
        {
            this.mMemberGroup = new Group(this.NotebookTab.Screen);

            Group lMemberPicGroup = new Group(this.NotebookTab.Screen);
            lMemberPicGroup.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, 60, 60);
            this.mMemberGroup.AddChild(lMemberPicGroup);
            // Loads the default user picture; nothing in this class replaces it for a particular
            // member.
            this.mGamerPicture = new Image(this.NotebookTab.Screen, this.ProjectPane.Manager.Content.Load<Texture2D>("Sprites/UserPictures/Default"));
            this.mGamerPicture.Stretch = true;
            lMemberPicGroup.AddChild(this.mGamerPicture);

            this.mMemberUsernameLabel = new Label(this.NotebookTab.Screen, "", Anchor.Center);
            this.mMemberUsernameLabel.Font = this.NotebookTab.Screen.Style.LargeFont;
            this.mMemberUsernameLabel.Color = Color.Black * 0.75f;
            this.mMemberUsernameLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(60, -24, 0, 80);
            this.mMemberGroup.AddChild(this.mMemberUsernameLabel);

            List<DropDownItem> lMemberRoleDropDownItems = new List<DropDownItem>();
            lMemberRoleDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.MemberRoleSpectator, ProjectMember.MemberRole.Spectator));
            lMemberRoleDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.MemberRoleMember, ProjectMember.MemberRole.Member));
            lMemberRoleDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.MemberRoleModerator, ProjectMember.MemberRole.Moderator));
            lMemberRoleDropDownItems.Add(new DropDownItem(this.NotebookTab.Screen, i18n.Common.MemberRoleAdministrator, ProjectMember.MemberRole.Administrator));
            this.mMemberRoleDropDownBox = new DropDownBox(this.NotebookTab.Screen, lMemberRoleDropDownItems);
            // Sends the picked role for the currently selected member, using the role stored in
            // the item's tag.
            this.mMemberRoleDropDownBox.ChangeHandler = (_dropDownBox) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                ProjectPane.Client.SetProjectMemberRole(this.mSelectedMember.Id, (ProjectMember.MemberRole)mMemberRoleDropDownBox.SelectedItem.Tag);
            };
            this.mMemberRoleDropDownBox.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, 300, this.NotebookTab.Screen.Style.DefaultButtonHeight);
            this.mMemberGroup.AddChild(this.mMemberRoleDropDownBox);

            // Occupies the same top-right rectangle as the role drop-down; SetupMemberUI shows
            // only one of the two.
            this.mMemberRoleLabel = new Label(this.NotebookTab.Screen, "", Anchor.Right);
            this.mMemberRoleLabel.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, 300, this.NotebookTab.Screen.Style.DefaultButtonHeight);

            this.mMemberActionGroup = new BoxGroup(this.NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Right);
            this.mMemberActionGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0,
                                                                        this.NotebookTab.Screen.Style.DefaultButtonHeight);
            this.mMemberGroup.AddChild(this.mMemberActionGroup);

            this.mBlacklistMemberButton = new Button(this.NotebookTab.Screen, i18n.Common.Blacklist);
            // One button toggles: a blacklisted member is whitelisted, anyone else is blacklisted.
            // SetupMemberUI sets the caption to match.
            this.mBlacklistMemberButton.ClickHandler = (_button) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                if (mSelectedMember.Role == ProjectMember.MemberRole.Blacklisted) ProjectPane.Client.WhitelistProjectMember(this.mSelectedMember.Id);
                else ProjectPane.Client.BlacklistProjectMember(this.mSelectedMember.Id);
            };

            // Caption is set per case in SetupMemberUI ("Ignore" for a request, "Remove"
            // otherwise). Either way the click removes the member from the project.
            this.mDeleteMemberButton = new Button(this.NotebookTab.Screen, "");
            this.mDeleteMemberButton.ClickHandler = (_button) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                ProjectPane.Client.RemoveProjectMember(mSelectedMember.Id);
            };

            // Approving a membership request whitelists the requester.
            this.mApproveMemberRequestButton = new Button(this.NotebookTab.Screen, i18n.Common.Approve);
            this.mApproveMemberRequestButton.ClickHandler = (_button) =>
            {
                if (!this.ProjectPane.Client.IsConnected) return;
                ProjectPane.Client.WhitelistProjectMember(mSelectedMember.Id);
            };
        }

        /// <summary>
        /// Shows the selected member's details. Role controls and action buttons appear only when
        /// the editor's role may edit the member's role. The drop-down and label are detached and
        /// the action row emptied first, so switching between members never leaves controls from
        /// the previous one.
        /// </summary>
        void SetupMemberUI(string _strUsername, ProjectMember.MemberRole _role, ProjectMember.MemberRole _editorRole)
        {
            this.mMemberUsernameLabel.Text = _strUsername;

            if (this.mMemberRoleDropDownBox.Parent != null) this.mMemberGroup.RemoveChild(this.mMemberRoleDropDownBox);
            if (this.mMemberRoleLabel.Parent != null) this.mMemberGroup.RemoveChild(this.mMemberRoleLabel);
            this.mMemberActionGroup.Clear();

            if (this.CanEditMemberRole(_role, _editorRole))
            {
                switch (_role)
                {
                    // A pending request shows a status label and the blacklist, ignore and approve
                    // actions; there is no role drop-down.
                    case ProjectMember.MemberRole.Requester:
                        this.mMemberRoleLabel.Text = i18n.Common.ProjectMembershipRequest;
                        this.mMemberGroup.AddChild(this.mMemberRoleLabel);
                        this.mBlacklistMemberButton.Text = i18n.Common.Blacklist;
                        this.mDeleteMemberButton.Text = i18n.Common.Ignore;
                        this.mMemberActionGroup.AddChild(this.mBlacklistMemberButton);
                        this.mMemberActionGroup.AddChild(this.mDeleteMemberButton);
                        this.mMemberActionGroup.AddChild(this.mApproveMemberRequestButton);
                        break;
                    // Blacklisted members get an unblacklist action (the toggle button) and a
                    // remove action.
                    case ProjectMember.MemberRole.Blacklisted:
                        this.mMemberRoleLabel.Text = i18n.Common.ProjectBlacklisted;
                        this.mMemberGroup.AddChild(this.mMemberRoleLabel);
                        this.mBlacklistMemberButton.Text = i18n.Common.Unblacklist;
                        this.mDeleteMemberButton.Text = i18n.Common.Remove;
                        this.mMemberActionGroup.AddChild(this.mBlacklistMemberButton);
                        this.mMemberActionGroup.AddChild(this.mDeleteMemberButton);
                        break;
                    // Ordinary roles get the drop-down preset through MemberRoleMappings, e.g.
                    // Moderator selects index 2, plus blacklist and remove.
                    default:
                        this.mMemberRoleDropDownBox.SelectedItemIndex = MemberRoleMappings[_role];
                        this.mMemberGroup.AddChild(this.mMemberRoleDropDownBox);
                        this.mBlacklistMemberButton.Text = i18n.Common.Blacklist;
                        this.mDeleteMemberButton.Text = i18n.Common.Remove;
                        this.mMemberActionGroup.AddChild(this.mBlacklistMemberButton);
                        this.mMemberActionGroup.AddChild(this.mDeleteMemberButton);
                        break;
                }
            }
            // The member panel is cleared on each selection, so the group must be re-added; the
            // parent check avoids adding it twice.
            if (this.mMemberGroup.Parent == null) this.mMemberPanel.AddChild(this.mMemberGroup);
        }

        /// <summary>
        /// Administrators may edit anyone. Moderators may edit anyone except administrators, so a
        /// moderator viewing a requester gets true. Every other editor role gets false.
        /// </summary>
        public bool CanEditMemberRole(ProjectMember.MemberRole _roleToEdit, ProjectMember.MemberRole _editorRole)
        {
            switch (_editorRole)
            {
                case ProjectMember.MemberRole.Administrator:
                    return true;
                case ProjectMember.MemberRole.Moderator:
                    return _roleToEdit != ProjectMember.MemberRole.Administrator;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Stops every loading spinner, because no more data will come on this connection. It then
        /// writes a dimmed disconnect notice to the admin chat, adding the reason when one is
        /// given.
        /// </summary>
        internal void OnDisconnected(string _strReason)
        {
            this.GameControlsEditor.HideSpinningWheel();
            this.mMemberList.HideSpinningWheel();
            this.mTrashEntryList.HideSpinningWheel();
            this.mTrashAssetPreview.HideAssetPreviewSpinningWheel();

            this.mExportProjectEntryList.HideSpinningWheel();
            this.mExportAssetPreview.HideAssetPreviewSpinningWheel();

            string strMessage = i18n.Common.YouHaveBeenDisconnected;
            // With a reason, the notice becomes the disconnect message, a space, then the
            // formatted reason; with null only the base message is shown.
            if (_strReason != null) strMessage += " " + String.Format(i18n.Common.Reason, _strReason);
            this.mChatRoom.AppendToChat(strMessage, this.NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
        }

        /// <summary>
        /// Resets the tab before a new connection: lists, previews and the export selection are
        /// emptied. The role is dropped to Spectator so the labels replace the editors and the chat
        /// is hidden until the member list reports the real role.
        /// </summary>
        internal void OnConnecting()
        {
            this.GameControlsEditor.ClearGameControls();
            this.mMemberList.ClearMembers();
            this.mTrashEntryList.ClearAssets();
            this.mTrashAssetPreview.ClearAssetPreview();

            this.mExportProjectEntryList.ClearAssets();
            this.mlSelectedAssetsForExport.Clear();
            this.mExportInfoLabel.Text = String.Format(i18n.Common.AssetsSelectedForExport, 0);
            this.mExportAssetPreview.ClearAssetPreview();

            // Spectator is neither moderator nor administrator, so this detaches the chat splitter
            // and puts read-only labels in every settings row.
            this.OnOwnRoleUpdated(ProjectMember.MemberRole.Spectator);
        }

        /// <summary>
        /// Shows spinners on every list that will be refilled by incoming data and notes the
        /// connection in the chat.
        /// </summary>
        internal void OnConnected()
        {
            this.GameControlsEditor.ShowSpinningWheel();
            this.mMemberList.ShowSpinningWheel();
            this.mTrashEntryList.ShowSpinningWheel();

            this.mExportProjectEntryList.ShowSpinningWheel();

            this.mChatRoom.AppendToChat(i18n.Common.YouAreNowConnected, this.NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
        }

        /// <summary>
        /// Refreshes every settings label and editor from the project model. It runs after each
        /// full entry list, so the startup scene name can be looked up among the received entries.
        /// </summary>
        void SetupProjectMetadata()
        {
            this.OnProjectNameChanged();
            this.OnProjectTypeChanged();
            this.OnProjectStartupSceneChanged();
            this.OnProjectScriptAPIVersionChanged();
            this.OnProjectMembershipPolicyChanged();
            this.OnProjectDefaultMemberRoleChanged();
            this.OnProjectDescriptionChanged();
        }

        // Project metadata setup

        internal void OnProjectTypeChanged()
        {
            // The button index is the type's integer value, and the read-only label copies the
            // selected button's caption.
            this.mProjectTypeButtonSet.SelectedButtonIndex = (int)this.ProjectPane.Project.Type;
            this.mProjectTypeLabel.Text = this.mProjectTypeButtonSet.SelectedButton.Text;
        }

        internal void OnProjectNameChanged()
        {
            // Updates both the label and the edit box so whichever one the role shows is current.
            this.mProjectNameLabel.Text = this.mProjectNameEditBox.Text = this.ProjectPane.Project.Name;
        }

        internal void OnProjectStartupSceneChanged()
        {
            // InvalidTicketId marks "no startup scene". Any other id is resolved through the
            // project's entries to show the scene's name.
            if (this.ProjectPane.Project.StartupSceneId != CraftStudioCommon.Network.Client.InvalidTicketId)
            {
                this.mProjectStartupSceneLabel.Text = this.ProjectPane.Project.EntriesById[this.ProjectPane.Project.StartupSceneId].Name;
            }
            else
            {
                this.mProjectStartupSceneLabel.Text = i18n.Common.NoSceneSelected;
            }
        }

        internal void OnProjectScriptAPIVersionChanged()
        {
            // Version 5 is shown with the "latest" caption and any other version as its plain
            // number. The drop-down index is 5 minus the version, so version 5 selects index 0 and
            // version 0 selects index 5.
            if (this.ProjectPane.Project.ScriptAPIVersion > 5) this.mProjectScriptAPIVersionLabel.Text = this.ProjectPane.Project.ScriptAPIVersion.ToString();
            else if (this.ProjectPane.Project.ScriptAPIVersion == 5) this.mProjectScriptAPIVersionLabel.Text = String.Format(i18n.Common.ScriptAPIVersionLatest, this.ProjectPane.Project.ScriptAPIVersion);
            else this.mProjectScriptAPIVersionLabel.Text = this.ProjectPane.Project.ScriptAPIVersion.ToString();
            this.mProjectScriptAPIVersionDropDownBox.SelectedItemIndex = (5 - this.ProjectPane.Project.ScriptAPIVersion);
        }

        internal void OnProjectMembershipPolicyChanged()
        {
            // The policy's integer value is the item index, and the label copies that item's
            // caption so both views agree.
            this.mProjectMembershipPolicyDropDownBox.SelectedItemIndex = (int)this.ProjectPane.Project.MembershipPolicy;
            this.mProjectMembershipPolicyLabel.Text = this.mProjectMembershipPolicyDropDownBox.SelectedItem.Text;
        }

        internal void OnProjectDefaultMemberRoleChanged()
        {
            // Index is the role's numeric value minus one: a role whose value is 3 selects the
            // third item. The label then mirrors the selected item's text.
            this.mProjectDefaultMemberRoleDropDownBox.SelectedItemIndex = (int)this.ProjectPane.Project.DefaultMemberRole - 1;
            this.mProjectDefaultMemberRoleLabel.Text = this.mProjectDefaultMemberRoleDropDownBox.SelectedItem.Text;
        }

        /// <summary>
        /// Updates both widgets, as for the name.
        /// </summary>
        internal void OnProjectDescriptionChanged()
        {
            this.mProjectDescriptionLabel.Text = this.mProjectDescriptionEditBox.Text = this.ProjectPane.Project.Description;
        }

        // Project entry list

        public void OnProjectEntryListPackReceived(List<ProjectEntry> _lProjectEntries)
        {
            // Every entry list change is forwarded to both the recycle bin list and the export
            // list, which each keep their own tree.
            this.mTrashEntryList.OnProjectEntryListPackReceived(_lProjectEntries);
            this.mExportProjectEntryList.OnProjectEntryListPackReceived(_lProjectEntries);
        }

        public void OnProjectEntryListReceived(List<ProjectEntry> _lProjectEntries)
        {
            this.mTrashEntryList.OnProjectEntryListReceived(_lProjectEntries);
            this.mExportProjectEntryList.OnProjectEntryListReceived(_lProjectEntries);
            // Metadata is refreshed only for the complete list, not for partial packs.
            this.SetupProjectMetadata();
        }

        public void OnProjectEntryAdded(ProjectEntry _projectEntry)
        {
            this.mTrashEntryList.OnProjectEntryAdded(_projectEntry);
            this.mExportProjectEntryList.OnProjectEntryAdded(_projectEntry);
        }

        public void OnProjectEntryNameChanged(ushort _uiAssetId, string _strName)
        {
            this.mTrashEntryList.OnProjectEntryNameChanged(_uiAssetId, _strName);
            this.mExportProjectEntryList.OnProjectEntryNameChanged(_uiAssetId, _strName);
        }

        public void OnProjectEntryParentChanged(ushort _uiAssetId, ushort _uiParentAssetId, ushort _uiInsertIndex)
        {
            this.mTrashEntryList.OnProjectEntryParentChanged(_uiAssetId, _uiParentAssetId, _uiInsertIndex);
            this.mExportProjectEntryList.OnProjectEntryParentChanged(_uiAssetId, _uiParentAssetId, _uiInsertIndex);
        }

        /// <summary>
        /// Trashing moves an entry between the two views; each list's own handler decides whether
        /// it shows or hides it.
        /// </summary>
        public void OnAssetTrashed(ushort _uiAssetId)
        {
            this.mTrashEntryList.OnAssetTrashed(_uiAssetId);
            this.mExportProjectEntryList.OnAssetTrashed(_uiAssetId);
        }

        public void OnAssetUntrashed(ushort _uiAssetId)
        {
            this.mTrashEntryList.OnAssetUntrashed(_uiAssetId);
            this.mExportProjectEntryList.OnAssetUntrashed(_uiAssetId);
        }

        public void OnProjectEntryDeleted(ushort _uiAssetId)
        {
            this.mTrashEntryList.OnProjectEntryDeleted(_uiAssetId);
            this.mExportProjectEntryList.OnProjectEntryDeleted(_uiAssetId);
        }

        public void OnProjectEntryLockUpdated(ushort _uiEntryId, bool _bIsLocked)
        {
            this.mTrashEntryList.OnProjectEntryLockUpdated(_uiEntryId, _bIsLocked);
            this.mExportProjectEntryList.OnProjectEntryLockUpdated(_uiEntryId, _bIsLocked);
        }

        public void OnAssetSubscriberListReceived(ushort _uiAssetId, List<ushort> _lSubscribers)
        {
            // Subscriber information is only shown in the export list, so the trash list is not
            // notified.
            this.mExportProjectEntryList.OnProjectEntrySubscriberListReceived(_uiAssetId, _lSubscribers);
        }

        public void OnAssetSubscribed(ushort _uiAssetId, ushort _uiMemberId)
        {
            this.mExportProjectEntryList.OnProjectEntrySubscribed(_uiAssetId, _uiMemberId);
        }

        public void OnAssetUnsubscribed(ushort _uiAssetId, ushort _uiMemberId)
        {
            this.mExportProjectEntryList.OnProjectEntryUnsubscribed(_uiAssetId, _uiMemberId);
        }

        // Project member list

        public void OnMemberListPackReceived(List<ProjectMember> _lMembers)
        {
            // Partial member data goes straight to the member list; the own role is only applied
            // once the complete list arrives.
            this.mMemberList.OnMemberListPackReceived(_lMembers);
        }

        public void OnMemberListReceived(ICollection<ProjectMember> _lMembers)
        {
            // After the list is loaded, the local member's entry (found by the client's member id)
            // gives the role that sets up labels, editors and chat.
            this.mMemberList.OnMemberListReceived(_lMembers);
            this.OnOwnRoleUpdated(this.ProjectPane.Project.MembersById[this.ProjectPane.Client.MemberId].Role);
        }

        public void OnMemberAdded(ProjectMember _newMember)
        {
            this.mMemberList.OnMemberAdded(_newMember);
        }

        public void OnMemberRemoved(ushort _uiMemberId)
        {
            // If the removed member is on display, the detail panel is emptied before the list
            // drops its node, so no action can target a member that no longer exists.
            if (mSelectedMember != null && mSelectedMember.Id == _uiMemberId)
            {
                this.mSelectedMember = null;
                this.mMemberPanel.Clear();
            }
            this.mMemberList.OnMemberRemoved(_uiMemberId);
        }

        public void OnMemberPresenceUpdated(ushort _uiMemberId, ProjectMember.MemberPresence _presence)
        {
            this.mMemberList.OnMemberPresenceUpdated(_uiMemberId, _presence);
        }

        public void OnMemberRoleUpdated(ushort _uiMemberId, ProjectMember.MemberRole _role)
        {
            this.mMemberList.OnMemberRoleUpdated(_uiMemberId, _role);

            // Editor role defaults to the local member's stored role. When the update is about the
            // local member, the incoming role is used instead, so the detail panel reflects the
            // new rights immediately.
            ProjectMember.MemberRole lEditorRole = this.ProjectPane.Project.MembersById[this.ProjectPane.Client.MemberId].Role;
            if (this.ProjectPane.Client.MemberId == _uiMemberId) lEditorRole = _role;

            if (this.mSelectedMember != null && this.mSelectedMember.Id == _uiMemberId)
            {
                // Requester and Blacklisted have no drop-down index in MemberRoleMappings, so only
                // the other roles preselect an item.
                if (_role != ProjectMember.MemberRole.Requester && _role != ProjectMember.MemberRole.Blacklisted)
                {
                    this.mMemberRoleDropDownBox.SelectedItemIndex = MemberRoleMappings[_role];
                }
                this.SetupMemberUI(this.mSelectedMember.Username, _role, lEditorRole);
            }
            // A change to the local member's own role also reshapes the whole tab through
            // OnOwnRoleUpdated.
            if (this.ProjectPane.Client.MemberId == _uiMemberId)
            {
                OnOwnRoleUpdated(_role);
            }
        }

        public void OnMemberAccountTypeUpdated(ushort _uiMemberId, UserAccountType _accountType)
        {
            this.mMemberList.OnMemberAccountTypeUpdated(_uiMemberId, _accountType);
        }



        /// Asset Import/Export

        public bool IsReadyForExport
        {
            get
            {
                // Export requires a connection, the entry list, a premium account, asset edit
                // rights for the local member, and at least one ticked asset.
                return this.ProjectPane.Client.IsConnected && this.ProjectPane.HasReceivedProjectEntryList &&
                       this.ProjectPane.Manager.Game.Authentication.IsPremium &&
                       this.ProjectPane.Project.MembersById[this.ProjectPane.Client.MemberId].CanEditAssets &&
                       this.mlSelectedAssetsForExport.Count > 0;
            }
        }

        public bool IsReadyForImport
        {
            get
            {
                // Import has the same conditions as export except the selection, which is made
                // later in the package popup.
                return this.ProjectPane.Client.IsConnected && this.ProjectPane.HasReceivedProjectEntryList &&
                       this.ProjectPane.Manager.Game.Authentication.IsPremium &&
                       this.ProjectPane.Project.MembersById[this.ProjectPane.Client.MemberId].CanEditAssets;
            }
        }

        /// <summary>
        /// Shows the premium popup to non-premium users. The readiness check then returns, since it
        /// also requires premium, and the save dialog opens only when every condition holds.
        /// </summary>
        void ChooseAssetExportDestination()
        {
            if (!this.ProjectPane.Manager.Game.Authentication.IsPremium)
            {
                this.ProjectPane.Manager.PremiumPopup.Setup(i18n.Common.ExportPremiumAccountRequired);
                this.ProjectPane.Manager.PremiumPopup.Open();
            }
            if (!this.IsReadyForExport) return;

            ChooseAssetExportDestinationWindows();
        }

        private void ChooseAssetExportDestinationWindows()
        {
            // Windows Forms save dialog that asks before overwriting and appends the default
            // package extension when the user types none. It starts in the user's documents
            // folder.
            System.Windows.Forms.SaveFileDialog lFileDialog = new System.Windows.Forms.SaveFileDialog();
            lFileDialog.OverwritePrompt = true;
            lFileDialog.Filter = i18n.Common.AssetPackageFilter;
            lFileDialog.DefaultExt = "cspack";
            lFileDialog.AddExtension = true;
            lFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            System.Windows.Forms.DialogResult lResult = lFileDialog.ShowDialog();
            if (lResult != System.Windows.Forms.DialogResult.OK) return;

            // The destination is stored and only written by EndAssetExport, once every asset has
            // been downloaded.
            this.mstrSavedExportedAssetsFilename = lFileDialog.FileName;

            this.DoAssetExport();
        }

        /// <summary>
        /// Starts an export. It builds the package metadata for the selected assets and their
        /// ancestor folders, queues their ids, installs a cancel handler, then requests the first
        /// download and opens the progress popup. Each download reply triggers the next request
        /// until EndAssetExport writes the zip.
        /// </summary>
        void DoAssetExport()
        {
            // UTF-8 is used for the names of entries stored in the zip archive.
            this.mPackageZipFile = new ZipFile(Encoding.UTF8);
            this.mlAssetsToExport = new Queue<ushort>();
            this.mDataPackage = new DataPackage();

            // Setup selected assets
            foreach (ProjectAssetEntry lEntry in this.mlSelectedAssetsForExport)
            {
                this.mlAssetsToExport.Enqueue(lEntry.Id);
                // The packaged entry is a fresh copy carrying the same id, parent, name and type,
                // so the package tree does not share nodes with the live project tree.
                ProjectAssetEntry lNewEntry = new ProjectAssetEntry(lEntry.Id, lEntry.ParentId, lEntry.Name, lEntry.Type, false);
                this.mDataPackage.EntriesById[lEntry.Id] = lNewEntry;

                // Package assets with parent folders if possible

                if (lEntry.ParentId != Client.InvalidTicketId)
                {
                    // The loop climbs from the asset through each ancestor, reusing folder copies
                    // already in the package and creating missing ones from the project. Each step
                    // links the current node into its parent's children. Example: asset A in F1 in
                    // root folder F0 yields F0 (root) containing F1 containing A; a later asset B
                    // in F1 reuses both folders.
                    ProjectEntry lLastAdded = lNewEntry;
                    ProjectEntry lFolderEntry;

                    for (ProjectEntry lParentEntry = lLastAdded; lParentEntry.ParentId != Client.InvalidTicketId; lParentEntry = lFolderEntry)
                    {
                        // A folder copy created for an earlier asset is reused, so siblings end up
                        // under one shared folder node.
                        if (!this.mDataPackage.EntriesById.TryGetValue(lParentEntry.ParentId, out lFolderEntry))
                        {
                            ProjectEntry lOriginalEntry = this.ProjectPane.Project.EntriesById[lParentEntry.ParentId];
                            lFolderEntry = new ProjectFolderEntry(lOriginalEntry.Id, lOriginalEntry.ParentId, lOriginalEntry.Name, lOriginalEntry.Type, false);
                            this.mDataPackage.EntriesById[lFolderEntry.Id] = lFolderEntry;

                            // Only a topmost folder is registered as a root entry for its type;
                            // lower folders are reached through their parents.
                            if (lFolderEntry.ParentId == Client.InvalidTicketId) this.mDataPackage.RootEntriesByType[lFolderEntry.Type].Add(lFolderEntry);
                        }
                        ProjectFolderEntry lFolder = (ProjectFolderEntry)lFolderEntry;
                        // The containment check keeps a folder from listing the same child twice
                        // when a later asset walks through an existing chain.
                        if (!lFolder.Children.Contains(lParentEntry)) lFolder.Children.Add(lParentEntry);
                    }
                }
                else
                {
                    // Assets without a parent are roots themselves.
                    this.mDataPackage.RootEntriesByType[lNewEntry.Type].Add(lNewEntry);
                }
            }

            // Cancelling drops the package, disposes the zip and resets the download ticket. Any
            // download reply or map chunk arriving afterwards then fails the null or ticket check
            // and is ignored.
            this.ProjectPane.Manager.ProgressPopup.CancelHandler = () =>
            {
                this.mDataPackage = null;
                if (this.mPackageZipFile != null)
                {
                    this.mPackageZipFile.Dispose();
                    this.mPackageZipFile = null;
                }
                this.mlAssetsToExport = null;
                this.muiAssetDownloadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;
                this.mstrSavedExportedAssetsFilename = null;
                return true;
            };
            this.muiAssetDownloadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;

            // The first request dequeues one id before the popup opens, so the popup's maximum is
            // the remaining count. With three selected assets it opens with a maximum of 2. The
            // position argument of the first message is the queue count minus itself, i.e. 0.
            ushort uiAssetId = this.RequestNextExportAssetData();
            this.ProjectPane.Manager.ProgressPopup.Open(
                    i18n.Common.ExportInProgress,
                    mlAssetsToExport.Count,
                    string.Format(
                            i18n.Common.DownloadingAsset,
                            mDataPackage.EntriesById[uiAssetId].Name,
                            this.mlAssetsToExport.Count - this.mlAssetsToExport.Count,
                            this.mlAssetsToExport.Count));
        }

        /// <summary>
        /// Downloads the next queued asset and returns its id. When the export was cancelled
        /// (package null) it returns InvalidTicketId without doing anything. When the queue is
        /// empty it finishes the export and also returns InvalidTicketId, which callers use to skip
        /// the progress text.
        /// </summary>
        ushort RequestNextExportAssetData()
        {
            if (this.mDataPackage == null) return CraftStudioCommon.Network.Client.InvalidTicketId;

            if (this.mlAssetsToExport.Count > 0)
            {
                ushort uiAssetId = this.mlAssetsToExport.Dequeue();
                // Storing the new ticket makes replies to any older request fail the ticket check
                // in OnExportedAssetDataReceived.
                this.muiAssetDownloadTicketId = this.ProjectPane.Client.DownloadAsset(uiAssetId, null, OnExportedAssetDataReceived);
                return uiAssetId;
            }
            else
            {
                this.EndAssetExport();
                return CraftStudioCommon.Network.Client.InvalidTicketId;
            }
        }

        /// <summary>
        /// Handles one downloaded asset. The raw bytes are stored in the zip under Assets/&lt;type
        /// directory&gt;/&lt;id&gt;.&lt;extension&gt;. A map also needs its chunks, which are
        /// streamed over a channel and stored as a second entry before the next download starts;
        /// every other asset moves on immediately.
        /// </summary>
        private void OnExportedAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
        {
            // Drops replies after cancellation or for a superseded ticket.
            if (this.mDataPackage == null || this.muiAssetDownloadTicketId != _uiTicketId) return;

            // Deserialized only to find out whether the asset is a map; the zip stores the
            // original bytes.
            Asset lAsset = Asset.Deserialize(_uiAssetId, _data, true);
            ProjectEntry lEntry = this.mDataPackage.EntriesById[_uiAssetId];
            string strAssetFilename = lEntry.Id.ToString() + "." + CraftStudioCommon.ProjectData.Asset.AssetTypeExtensions[lEntry.Type];
            string strFolderPath = System.IO.Path.Combine("Assets", CraftStudioCommon.ProjectData.Asset.AssetTypeDirectories[lEntry.Type]);

            // DotNetZip reads a stream given to AddEntry when the archive is saved, so this stream
            // stays open until EndAssetExport calls Save.
            MemoryStream lInputMemoryStream = new MemoryStream(_data);

            this.mPackageZipFile.AddEntry(System.IO.Path.Combine(strFolderPath, strAssetFilename), lInputMemoryStream);
            CraftStudioCommon.ProjectData.Map lMap = lAsset as CraftStudioCommon.ProjectData.Map;
            if (lMap != null)  // Send map chunks
            {
                // Prepares the chunk table that the streamed chunks are written into.
                lMap.SetupEmptyChunks();
                ushort uiMapStreamingChannelId = Client.InvalidTicketId;
                // The lambda captures this local variable, so chunk callbacks that run after the
                // call returns see the channel id it assigns.
                uiMapStreamingChannelId = ProjectPane.Client.CreateMapStreamingChannel(lMap.Id, Client.InvalidTicketId, IntVector3.Zero, IntVector3.Zero,
                (_chunkLocation, _compressedChunkData, _uiQueueLength) =>
                {
                    // The export may be cancelled while chunks are still streaming; in that case
                    // the channel is closed once and the chunk is dropped.
                    if (this.mDataPackage == null || this.muiAssetDownloadTicketId != _uiTicketId)
                    {
                        if (uiMapStreamingChannelId != Client.InvalidTicketId)
                        {
                            ProjectPane.Client.CancelMapStreamingChannel(uiMapStreamingChannelId);
                            uiMapStreamingChannelId = Client.InvalidTicketId;
                        }
                        return;
                    }
                    // An empty payload means an empty chunk; otherwise the chunk is built from its
                    // compressed data.
                    MapChunk lChunk = new MapChunk(_compressedChunkData.Length == 0);
                    if (_compressedChunkData.Length > 0) lChunk.SetupFromCompressedData(_compressedChunkData, 2, true);

                    lMap.Chunks[_chunkLocation] = lChunk;

                    // A queue length of 0 marks the last chunk of this map: the channel is closed,
                    // the chunks are written as an extra zip entry, and the export advances.
                    if (_uiQueueLength == 0)
                    {
                        ProjectPane.Client.CancelMapStreamingChannel(uiMapStreamingChannelId);

                        MemoryStream lMemoryStream = new MemoryStream(1 << 10);
                        BinaryWriter lMemoryStreamWriter = new BinaryWriter(lMemoryStream);
                        lMap.Chunks.Serialize(lMemoryStreamWriter);
                        // The stream is rewound so the zip reads the serialized chunks from the
                        // start when it saves.
                        lMemoryStream.Position = 0;

                        // The chunk entry uses the asset file name with "chunks" appended;
                        // ImportNextAsset reads it back under the same name.
                        this.mPackageZipFile.AddEntry(System.IO.Path.Combine(strFolderPath, strAssetFilename + "chunks"), lMemoryStream);

                        ushort uiNextId = this.RequestNextExportAssetData();
                        // Progress text uses MaxProgress minus the remaining count as position and
                        // MaxProgress + 1 as total. For three assets the second asset's message
                        // reads 2 − 1 = 1 and 2 + 1 = 3. An empty message is passed after the last
                        // asset.
                        this.ProjectPane.Manager.ProgressPopup.IncrementProgress(
                                        uiNextId != CraftStudioCommon.Network.Client.InvalidTicketId ?
                                        string.Format(
                                                i18n.Common.DownloadingAsset,
                                                mDataPackage.EntriesById[uiNextId].Name,
                                                this.ProjectPane.Manager.ProgressPopup.MaxProgress - this.mlAssetsToExport.Count,
                                                this.ProjectPane.Manager.ProgressPopup.MaxProgress + 1) :
                                        "");
                    }
                });
            }
            else
            {
                // Non-map assets advance right away, with the same progress text as the map path.
                ushort uiNextId = this.RequestNextExportAssetData();
                this.ProjectPane.Manager.ProgressPopup.IncrementProgress(
                                uiNextId != CraftStudioCommon.Network.Client.InvalidTicketId ?
                                string.Format(
                                        i18n.Common.DownloadingAsset,
                                        mDataPackage.EntriesById[uiNextId].Name,
                                        this.ProjectPane.Manager.ProgressPopup.MaxProgress - this.mlAssetsToExport.Count,
                                        this.ProjectPane.Manager.ProgressPopup.MaxProgress + 1) :
                                "");
            }
        }

        /// <summary>
        /// Serializes the package metadata into DataPackage.dat and saves the zip to the chosen
        /// file. It then disposes the zip, clears all export state and closes the progress popup.
        /// </summary>
        void EndAssetExport()
        {
            // Save must happen inside this using block, because the zip reads the metadata stream
            // only during Save.
            using (MemoryStream lMemoryStream = new MemoryStream())
            using (BinaryWriter lMemoryStreamWriter = new BinaryWriter(lMemoryStream))
            {
                this.mDataPackage.Serialize(lMemoryStreamWriter);

                lMemoryStream.Position = 0;
                this.mPackageZipFile.AddEntry("DataPackage.dat", lMemoryStream);

                this.mPackageZipFile.Save(this.mstrSavedExportedAssetsFilename);
            }

            this.mPackageZipFile.Dispose();
            this.mPackageZipFile = null;
            this.mDataPackage = null;
            this.mlAssetsToExport = null;
            this.mstrSavedExportedAssetsFilename = null;
            this.muiAssetDownloadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;

            this.ProjectPane.Manager.ProgressPopup.Close();
        }

        // Import

        void PrepareSelectAssetPackageToImport()
        {
            // The premium popup reuses the export caption. The readiness check then stops
            // non-premium users and any other unready state.
            if (!this.ProjectPane.Manager.Game.Authentication.IsPremium)
            {
                this.ProjectPane.Manager.PremiumPopup.Setup(i18n.Common.ExportPremiumAccountRequired);
                this.ProjectPane.Manager.PremiumPopup.Open();
            }
            if (!this.IsReadyForImport) return;

            PrepareSelectAssetPackageToImportWindows();
        }

        private void PrepareSelectAssetPackageToImportWindows()
        {
            // Windows Forms open dialog filtered to asset packages and starting in the user's
            // documents folder.
            System.Windows.Forms.OpenFileDialog lFileDialog = new System.Windows.Forms.OpenFileDialog();
            lFileDialog.Filter = i18n.Common.AssetPackageFilter;
            lFileDialog.DefaultExt = "cspack";
            lFileDialog.AddExtension = true;
            lFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            System.Windows.Forms.DialogResult lResult = lFileDialog.ShowDialog();
            if (lResult != System.Windows.Forms.DialogResult.OK) return;

            SelectAssetPackageToImport(lFileDialog.FileName);
        }

        /// <summary>
        /// Opens a package for import. An unreadable zip or a missing or corrupt DataPackage.dat
        /// ends silently, with the zip disposed in the second case. On success a selection popup
        /// lists the package entries. Importing goes to DoAssetImport, and cancelling clears every
        /// import field.
        /// </summary>
        void SelectAssetPackageToImport(string strFilename)
        {
            // Load zip file
            try
            {
                // On success the zip stays open, since the selection popup and the later upload
                // phase read from it.
                this.mPackageZipFile = ZipFile.Read(strFilename);
            }
            catch
            {
                return;
            }

            // Read data package
            try
            {
                using (MemoryStream lDataPackageMemoryStream = new MemoryStream(1 << 10))
                {
                    // Indexing the zip by entry name fails when the file has no DataPackage.dat,
                    // which the catch below handles the same as a corrupt package.
                    this.mPackageZipFile["DataPackage.dat"].Extract(lDataPackageMemoryStream);
                    lDataPackageMemoryStream.Position = 0;

                    using (BinaryReader lDataPackageMemoryStreamReader = new BinaryReader(lDataPackageMemoryStream))
                    {
                        this.mDataPackage = DataPackage.Deserialize(lDataPackageMemoryStreamReader);
                    }
                }
            }
            catch
            {
                this.mPackageZipFile.Dispose();
                this.mPackageZipFile = null;
                this.mDataPackage = null;
                return;
            }

            // The popup gets both the metadata and the open zip.
            PackageImportSelectPopup lPopup = new PackageImportSelectPopup(this.ProjectPane, this.mDataPackage, this.mPackageZipFile);
            lPopup.Open(this.mDataPackage.EntriesById.Values);

            lPopup.ImportHandler = this.DoAssetImport;
            lPopup.CancelHandler = () =>
            {
                this.mDataPackage = null;
                if (this.mPackageZipFile != null)
                {
                    this.mPackageZipFile.Dispose();
                    this.mPackageZipFile = null;
                }
                this.mlSelectedAssetsForImport = null;
                this.mlAssetsToImport = null;
                this.maEntryMappings = null;
                this.muiAssetUploadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;
                this.muiPreparedAssetId = CraftStudioCommon.Network.Client.InvalidTicketId;
            };
        }

        /// <summary>
        /// Starts an import of the ids chosen in the popup, provided the import is allowed and the
        /// selection is not empty. Phase one (PrepareNextAsset, OnAssetReadyForUpload) creates
        /// every asset and the folders it needs, recording package ids against new server ids.
        /// Phase two (ImportNextAsset, OnAssetUploaded) uploads each asset once the full mapping
        /// exists, so references between imported assets can be rewritten.
        /// </summary>
        void DoAssetImport(List<ushort> _lSelectedAssetIds)
        {
            if (!this.IsReadyForImport || _lSelectedAssetIds.Count == 0) return;

            // Cancelling stops queued uploads on the server connection if still connected, then
            // clears all import state. maEntryMappings becomes null, which pending folder
            // callbacks check before continuing.
            this.ProjectPane.Manager.ProgressPopup.CancelHandler = () =>
            {
                if (this.ProjectPane.Client.IsConnected) this.ProjectPane.Client.CancelPendingAssetUploads();

                this.mDataPackage = null;
                if (this.mPackageZipFile != null)
                {
                    this.mPackageZipFile.Dispose();
                    this.mPackageZipFile = null;
                }
                this.mlSelectedAssetsForImport = null;
                this.mlAssetsToImport = null;
                this.maEntryMappings = null;
                this.muiAssetUploadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;
                this.muiPreparedAssetId = CraftStudioCommon.Network.Client.InvalidTicketId;
                return true;
            };
            // The progress maximum is the number of selected assets; only the upload phase
            // advances it.
            this.ProjectPane.Manager.ProgressPopup.Open(i18n.Common.ImportInProgress, _lSelectedAssetIds.Count, "");

            this.mlSelectedAssetsForImport = _lSelectedAssetIds;
            this.mlAssetsToImport = new Queue<ushort>(this.mlSelectedAssetsForImport);
            // A fresh mapping per import, so ids from an earlier package cannot leak into this
            // one.
            this.maEntryMappings = new Dictionary<ushort, ushort>();

            // Start asset preparation
            PrepareNextAsset();
        }

        /// <summary>
        /// Creates the server copy of the next queued asset and returns its package id. The asset's
        /// folder chain is created first when it has a parent. Only one asset is handled at a time;
        /// the next starts from OnAssetReadyForUpload, so a folder shared by several assets is
        /// created once and then found in the mapping.
        /// </summary>
        ushort PrepareNextAsset()
        {
            this.muiPreparedAssetId = this.mlAssetsToImport.Dequeue();

            // Selected ids are expected to be asset entries, since the cast would fail on a folder
            // id.
            ProjectAssetEntry lEntry = (ProjectAssetEntry)this.mDataPackage.EntriesById[this.muiPreparedAssetId];

            if (lEntry.ParentId != Client.InvalidTicketId)
            {
                this.EnsureImportedFolderExists(this.mDataPackage.EntriesById[lEntry.ParentId],
                                                (_uiNewParentId) =>
                {
                    // Runs once the whole folder chain exists, with the new id of the direct
                    // parent folder.
                    this.muiAssetUploadTicketId =
                        this.ProjectPane.Client.CreateAssetForUpload(_uiNewParentId, lEntry.Name, lEntry.Type,
                                                                     OnAssetReadyForUpload);
                });
            }
            else
            {
                // Root assets are created with InvalidTicketId as parent, the same sentinel the
                // package uses for "no parent".
                this.muiAssetUploadTicketId = this.ProjectPane.Client.CreateAssetForUpload(Client.InvalidTicketId,
                                                                                    lEntry.Name, lEntry.Type,
                                                                                    OnAssetReadyForUpload);
            }

            return this.muiPreparedAssetId;
        }

        /// <summary>
        /// Recursively makes sure the imported copy of a folder exists, then calls back with its
        /// new id. A folder already in the mapping answers at once. Otherwise its parent is ensured
        /// first, and this folder is then created inside the parent's new copy. Example: F1 inside
        /// F0, neither imported yet: F0 is created at the root, then F1 inside it, and the callback
        /// receives F1's new id.
        /// </summary>
        void EnsureImportedFolderExists(ProjectEntry _entry, Action<ushort> _callback)
        {
            ushort uiNewParentId;
            if (this.maEntryMappings.TryGetValue(_entry.Id, out uiNewParentId))
            {
                _callback(uiNewParentId);
            }
            else
            {
                if (_entry.ParentId != Client.InvalidTicketId)
                {
                    this.EnsureImportedFolderExists(this.mDataPackage.EntriesById[_entry.ParentId],
                                                    (_uiNewParentId) =>
                    {
                        this.ProjectPane.Client.CreateProjectFolderEntry(_uiNewParentId, _entry.Name, _entry.Type,
                            (_uiTicketId, _uiNewId) =>
                        {
                            // A null mapping means the import was cancelled while the server was
                            // creating the folder, so the chain stops here.
                            if (this.maEntryMappings == null) return;
                            // Recording folder ids too means later assets in the same folders
                            // reuse them, and the mapping handed to UpdateAssetReferences also
                            // covers folders.
                            this.maEntryMappings[_entry.Id] = _uiNewId;
                            _callback(_uiNewId);
                        });
                    });
                }
                else
                {
                    this.ProjectPane.Client.CreateProjectFolderEntry(Client.InvalidTicketId, _entry.Name, _entry.Type,
                        (_uiTicketId, _uiNewId) =>
                    {
                        if (this.maEntryMappings == null) return;
                        this.maEntryMappings[_entry.Id] = _uiNewId;
                        _callback(_uiNewId);
                    });
                }
            }
        }

        /// <summary>
        /// Records the new id of the asset just created, then either prepares the next asset or,
        /// when all exist, restarts the queue from the original selection to begin the upload
        /// phase. Replies whose ticket no longer matches, for example after cancellation, are
        /// ignored.
        /// </summary>
        void OnAssetReadyForUpload(ushort _uiAssetUploadTicketId, ushort _uiNewAssetId)
        {
            if (this.muiAssetUploadTicketId != _uiAssetUploadTicketId) return;

            this.maEntryMappings[this.muiPreparedAssetId] = _uiNewAssetId;

            if (this.mlAssetsToImport.Count > 0)
            {
                this.PrepareNextAsset();
            }
            else
            {
                // The queue was emptied by phase one, so it is rebuilt from the selection in the
                // same order for phase two.
                this.mlAssetsToImport = new Queue<ushort>(this.mlSelectedAssetsForImport);
                this.muiAssetUploadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;
                this.muiPreparedAssetId = CraftStudioCommon.Network.Client.InvalidTicketId;

                this.ImportNextAsset();
            }
        }

        /// <summary>
        /// Uploads the next queued asset. Its bytes are read from the zip, and every reference is
        /// rewritten from package ids to new server ids through the mapping. The asset is
        /// serialized again, and a map's chunk entry is appended after the asset data. The bytes
        /// are sent to the asset created in phase one, and the package id is returned for the
        /// progress text.
        /// </summary>
        ushort ImportNextAsset()
        {
            ushort uiSourceEntityId = this.mlAssetsToImport.Dequeue();

            // Setup asset
            ProjectAssetEntry lEntry = (ProjectAssetEntry)this.mDataPackage.EntriesById[uiSourceEntityId];
            string strAssetFilename = lEntry.Id.ToString() + "." + CraftStudioCommon.ProjectData.Asset.AssetTypeExtensions[lEntry.Type];
            string strFolderPath = System.IO.Path.Combine("Assets", CraftStudioCommon.ProjectData.Asset.AssetTypeDirectories[lEntry.Type]);
            byte[] aData;
            using (MemoryStream lAssetReadMemoryStream = new MemoryStream(1 << 10))
            {
                // The zip path must match the one export used: Assets/<type
                // directory>/<id>.<extension>.
                this.mPackageZipFile[System.IO.Path.Combine(strFolderPath, strAssetFilename)].Extract(lAssetReadMemoryStream);
                aData = lAssetReadMemoryStream.ToArray();
            }

            // The package's own asset id no longer applies, so the sentinel is used while
            // references are remapped.
            Asset lSourceAsset = Asset.Deserialize(CraftStudioCommon.Network.Client.InvalidTicketId, aData, true);
            lSourceAsset.UpdateAssetReferences(this.maEntryMappings);
            using (MemoryStream lMemoryStream = new MemoryStream(aData.Length))
            {
                using (BinaryWriter lMemoryStreamWriter = new BinaryWriter(lMemoryStream))
                {
                    // After serializing, the stream position is at its end, so the extracted chunk
                    // data is written right after the asset data.
                    lSourceAsset.Serialize(lMemoryStreamWriter);
                    CraftStudioCommon.ProjectData.Map lSourceMap = lSourceAsset as CraftStudioCommon.ProjectData.Map;
                    if (lSourceMap != null)  // Add map chunk data
                    {
                        this.mPackageZipFile[System.IO.Path.Combine(strFolderPath, strAssetFilename + "chunks")].Extract(lMemoryStream);
                    }

                    aData = lMemoryStream.ToArray();
                }
            }

            // Phase one guarantees every selected asset has a mapping entry before any upload
            // starts.
            ushort uiNewId = this.maEntryMappings[uiSourceEntityId];
            this.muiAssetUploadTicketId = this.ProjectPane.Client.UploadAsset(uiNewId, aData, this.OnAssetUploaded);

            return uiSourceEntityId;
        }

        /// <summary>
        /// Each confirmed upload starts the next one and advances the progress popup. After the
        /// last one all import state is cleared, the zip disposed and the popup closed. Stale
        /// tickets are ignored.
        /// </summary>
        void OnAssetUploaded(ushort _uiAssetUploadTicketId, ushort _uiAssetId)
        {
            if (this.muiAssetUploadTicketId != _uiAssetUploadTicketId) return;

            if (this.mlAssetsToImport.Count > 0)
            {
                ushort uiSourceEntityId = this.ImportNextAsset();
                // Same progress formula as export: with three assets MaxProgress is 3, and the
                // message after the first upload uses 3 − 1 = 2 and 3 + 1 = 4.
                this.ProjectPane.Manager.ProgressPopup.IncrementProgress(
                                uiSourceEntityId != CraftStudioCommon.Network.Client.InvalidTicketId ?
                                string.Format(
                                        i18n.Common.UploadingAsset,
                                        mDataPackage.EntriesById[uiSourceEntityId].Name,
                                        this.ProjectPane.Manager.ProgressPopup.MaxProgress - this.mlAssetsToImport.Count,
                                        this.ProjectPane.Manager.ProgressPopup.MaxProgress + 1) :
                                "");
            }
            else
            {
                this.mlSelectedAssetsForImport = null;
                this.mlAssetsToImport = null;
                this.muiAssetUploadTicketId = CraftStudioCommon.Network.Client.InvalidTicketId;
                this.maEntryMappings = null;
                this.mDataPackage = null;
                if (this.mPackageZipFile != null)
                {
                    this.mPackageZipFile.Dispose();
                    this.mPackageZipFile = null;
                }

                this.ProjectPane.Manager.ProgressPopup.Close();
            }
        }

        // Moderation

        public void OnModeratorSubscriberListReceived(List<AssetSubscriber> _lSubscribers)
        {
            // A full subscriber list replaces the chat's user list rather than merging into it.
            this.mChatRoom.ClearUserList();
            foreach (AssetSubscriber lSubscriber in _lSubscribers) this.mChatRoom.AddUserToList(lSubscriber.MemberId);
        }

        public void OnModeratorSubscribed(AssetSubscriber _subscriber)
        {
            this.mChatRoom.AddUserToList(_subscriber.MemberId);
        }

        public void OnModeratorUnsubscribed(ushort _uiMemberId)
        {
            this.mChatRoom.RemoveUserFromList(_uiMemberId);
        }

        /// <summary>
        /// Adds a chat line and flags unread state. An empty username marks a system notice shown
        /// dimmed; otherwise the line is prefixed with the local time (HH:mm) and the sender, e.g.
        /// "[14:05] &lt;name&gt; text".
        /// </summary>
        public void OnChatMessageReceived(string _strUsername, string _strText)
        {
            if (_strUsername != "")
            {
                this.mChatRoom.AppendToChat(String.Format("[{0}] <{1}> ", DateTime.Now.ToString("HH:mm"), _strUsername) + _strText);
            }
            else
            {
                this.mChatRoom.AppendToChat(_strText, this.NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
            }

            // The tab is flagged unread unless the main menu's active entry is this project and
            // this tab is the active one.
            if (this.ProjectPane.Manager.MainMenu.ActiveProjectEntry == null ||
                this.ProjectPane.Manager.MainMenu.ActiveProjectEntry.Address.ProjectGUID != this.ProjectPane.Project.GUID ||
                !this.NotebookTab.IsActive)
            {
                // Setting IsUnread triggers OnUnreadStatusChanged, which adds one to the project
                // pane's unread count.
                this.NotebookTab.IsUnread = true;
            }

            // Check if the window is not focus and user would want to flash window on new message
            if (!this.ProjectPane.Manager.Game.IsActive && this.ProjectPane.Manager.Game.Settings.FlashOnNewMessage)
            {
                FlashWindow.Flash(this.ProjectPane.Manager.Game.Window.Handle);
            }
        }
    }
}
