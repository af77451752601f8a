/*
 * Lets the user pick a server, connect to it through the manager's query client, and then browse
 * and create projects on it, all within one popup. The popup has two pages: a connect page (either
 * the local server with the port from the settings file, or a custom hostname and port) and a
 * project list page. The constructor builds both pages once. Open or OpenProjectListPage then
 * clears the popup and attaches one of them. DoConnect installs the connect and disconnect
 * handlers and then connects; on connection the list is queried, and three callbacks keep the
 * GUID-to-panel dictionary in step with the panels shown. Widgets are shown or hidden by adding or
 * removing them as children, and a null Parent is the test for "not shown".
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudio;
using NuclearWinter;
using NuclearWinter.UI;
using ProjectListEntryPanel = CraftStudio.Project.ProjectListEntryPanel;
using LiveProjectListEntry = CraftStudio.Project.LiveProjectListEntry;
using ServerSettings = CraftStudioCommon.ServerSettings;
using System.IO;

namespace CraftStudio.Popups
{
    class BrowseServerPopup : Popup<UIManager>
    {
        Group                               mConnectPage;

        /// <summary>
        /// Holds the form rows. The hostname and port rows show either the two fixed labels or the
        /// two edit boxes, depending on the selected server type, never both at once.
        /// </summary>
        Group                               mServerFormGroup;
        RadioButtonSet                      mServerTypeButtonSet;
        Label                               mMyServerHostnameLabel;
        Label                               mMyServerPortLabel;
        EditBox                             mServerHostnameEditBox;
        EditBox                             mServerPortEditBox;
        /// <summary>
        /// Filled from ServerManagerSettings.cfg each time Open runs, and used as the port when the
        /// local server is selected.
        /// </summary>
        int                                 miMyServerPort;
        /// <summary>
        /// Set by DoConnect before every connect attempt. It is reused for the project list title
        /// and the create-project popup title, so it always names the last server tried.
        /// </summary>
        string                              mstrCurrentHostname;

        Group                               mProjectListPage;
        Label                               mProjectListTitleLabel;
        Panel                               mProjectsPanel;
        BoxGroup                            mProjectsBoxGroup;
        SpinningWheel                       mProjectsSpinningWheel;
        BoxGroup                            mProjectActionsGroup;
        Button                              mCreateProjectButton;

        /// <summary>
        /// Lets OnProjectListEntryRemoved find the panel for a GUID. It is emptied only when a full
        /// list arrives in OnProjectListReceived.
        /// </summary>
        Dictionary<Guid, ProjectListEntryPanel> maProjectEntryPanelsByGuid = new Dictionary<Guid, ProjectListEntryPanel>();

        /// <summary>
        /// Non-null only from the Create Project click until OpenProjectListPage runs again.
        /// DisconnectedHandler checks it to decide which popup to close.
        /// </summary>
        CreateProjectPopup                  mCreateProjectPopup;

        /// <summary>
        /// Builds every widget for both pages once. Neither page is attached here, because Open and
        /// OpenProjectListPage attach exactly one page after clearing the popup.
        /// </summary>
        public BrowseServerPopup(UIManager _manager) : base(_manager)
        {
            mConnectPage = new Group(Screen);

            Label connectTitleLabel = new Label(Screen, CraftStudio.i18n.Common.EnterServerDetails, Anchor.Start);
            connectTitleLabel.Font = Screen.Style.LargeFont;
            connectTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            mConnectPage.AddChild(connectTitleLabel);

            Panel formDelimiter = new Panel(Screen, Manager.ContainerPanelTex, Screen.Style.PanelCornerSize);
            formDelimiter.Padding = new Box(6);
            // The frame starts one button row plus 10 below the top and is tall enough for three
            // form rows plus 20. For example, with a button height of 40 it sits at 50 and is 140
            // tall.
            formDelimiter.AnchoredRect = AnchoredRect.CreateTopAnchored(0, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight * 3 + 20);
            mConnectPage.AddChild(formDelimiter);

            mServerFormGroup = new Group(Screen);
            mServerFormGroup.AnchoredRect = AnchoredRect.CreateFull(4);
            formDelimiter.AddChild(mServerFormGroup);

            int iFormRow = 0;

            Label serverTypeLabel = new Label(Screen, CraftStudio.i18n.Common.Server, Anchor.Start);
            serverTypeLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, iFormRow * Screen.Style.DefaultButtonHeight, 200, Screen.Style.DefaultButtonHeight);
            mServerFormGroup.AddChild(serverTypeLabel);

            // Order matters: index 0 is the local server and index 1 the custom one.
            // OnServerTypeChanged, DoConnect and the reopen callbacks all test for index 1.
            List<Button> aServerTypeButtons = new List<Button>{ new Button(Screen, CraftStudio.i18n.Common.MyServer), new Button(Screen, CraftStudio.i18n.Common.CustomServer) };

            mServerTypeButtonSet = new RadioButtonSet(Screen, aServerTypeButtons, true);
            mServerTypeButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(200, iFormRow * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);
            mServerFormGroup.AddChild(mServerTypeButtonSet);
            mServerTypeButtonSet.ClickHandler = (RadioButtonSet _buttonSet, int _iSelectedButtonIndex) => { OnServerTypeChanged(_iSelectedButtonIndex == 1); };

            ++iFormRow;

            Label serverHostnameLabel = new Label(Screen, CraftStudio.i18n.Common.HostnameOrIPAddress, Anchor.Start);
            serverHostnameLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, iFormRow * Screen.Style.DefaultButtonHeight, 200, Screen.Style.DefaultButtonHeight);
            mServerFormGroup.AddChild(serverHostnameLabel);

            mMyServerHostnameLabel = new Label(Screen, "127.0.0.1 (localhost)", Anchor.Start);
            mMyServerHostnameLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(200, iFormRow * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);
            mServerFormGroup.AddChild(mMyServerHostnameLabel);

            // The edit boxes are not added to the form here; OnServerTypeChanged inserts them in
            // place of the labels when the custom server is chosen.
            mServerHostnameEditBox = new EditBox(Screen, "");
            mServerHostnameEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(200, iFormRow * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);
            mServerHostnameEditBox.SelectAll();
            mServerHostnameEditBox.ValidateHandler = (EditBox e) => { DoConnect(); };

            ++iFormRow;

            Label serverPortLabel = new Label(Screen, CraftStudio.i18n.Common.UDPPort, Anchor.Start);
            serverPortLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, iFormRow * Screen.Style.DefaultButtonHeight, 200, Screen.Style.DefaultButtonHeight);
            mServerFormGroup.AddChild(serverPortLabel);

            // Shows 4232 only until Open replaces it with the port read from the settings file.
            mMyServerPortLabel = new Label(Screen, 4232.ToString(), Anchor.Start);
            mMyServerPortLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(200, iFormRow * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);
            mServerFormGroup.AddChild(mMyServerPortLabel);

            mServerPortEditBox = new EditBox(Screen, 4232.ToString());
            mServerPortEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(200, iFormRow * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);
            // The validator filters typed characters, but DoConnect still parses the text and
            // rejects empty or non-positive values.
            mServerPortEditBox.TextEnteredHandler = EditBox.IntegerValidator;
            mServerPortEditBox.ValidateHandler = (EditBox e) => { DoConnect(); };

            ++iFormRow;

            BoxGroup buttonGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.End);
            buttonGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            mConnectPage.AddChild(buttonGroup);

            Button okButton = new Button(Screen, CraftStudio.i18n.Common.Connect);
            okButton.ClickHandler = (Button e) => { DoConnect(); };
            buttonGroup.AddChild(okButton);

            Button cancelButton = new Button(Screen, CraftStudio.i18n.Common.Cancel);
            cancelButton.ClickHandler = (Button e) => { Dismiss(); };
            buttonGroup.AddChild(cancelButton);

            //
            // Project List Page
            //

            mProjectListPage = new Group(Screen);

            mProjectListTitleLabel = new Label(Screen, "", Anchor.Start);
            mProjectListTitleLabel.Font = Screen.Style.LargeFont;
            mProjectListTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            mProjectListPage.AddChild(mProjectListTitleLabel);

            mProjectsPanel = new Panel(Screen, Manager.ContainerPanelTex, Screen.Style.PanelCornerSize);
            mProjectsPanel.Padding = new Box(6);
            // Fills the page minus a band of button height plus 10 at the top for the title and at
            // the bottom for the action buttons.
            mProjectsPanel.AnchoredRect = AnchoredRect.CreateFull(0, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight + 10);
            mProjectsPanel.DoClipping = true;
            mProjectsPanel.EnableScrolling = true;
            mProjectListPage.AddChild(mProjectsPanel);

            mProjectsBoxGroup = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Start);
            mProjectsBoxGroup.Padding = new Box(4);
            mProjectsPanel.AddChild(mProjectsBoxGroup);

            // Not attached yet; ShowProjectsSpinningWheel adds it while the project list is
            // awaited.
            mProjectsSpinningWheel = new SpinningWheel(Screen, Screen.Style.SpinningWheel);

            mProjectActionsGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.End);
            mProjectActionsGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            mProjectListPage.AddChild(mProjectActionsGroup);

            mCreateProjectButton = new Button(Screen, CraftStudio.i18n.Common.CreateProject);
            // This popup is closed before the create popup opens. A created project reopens the
            // list scrolled to the bottom, where OnProjectListEntryAdded appends new panels; Back
            // reopens it unscrolled.
            mCreateProjectButton.ClickHandler = (Button e) =>
            {
                Close();

                mCreateProjectPopup = new CreateProjectPopup(Manager, string.Format(CraftStudio.i18n.Common.CreateProjectOnServer, mstrCurrentHostname), "");
                mCreateProjectPopup.ProjectCreatedHandler = (CraftStudioCommon.ProjectListEntry _entry) => { OpenProjectListPage(true); };
                mCreateProjectPopup.BackHandler = () => { OpenProjectListPage(); };
                mCreateProjectPopup.Open();
            };
            
            mProjectActionsGroup.AddChild(mCreateProjectButton);

            Button closeButton = new Button(Screen, CraftStudio.i18n.Common.Close);
            closeButton.ClickHandler = (Button e) => { Dismiss(); };
            mProjectActionsGroup.AddChild(closeButton);
        }

        /// <summary>
        /// Shows the connect page with the given server type preselected, sized to the title, the
        /// three form rows and the button row. The settings file is read on every call, so the
        /// local port label matches the file's current contents.
        /// </summary>
        public void Open(bool _bCustomServer)
        {
            Manager.PushPopup(this);

            AnchoredRect.Width = 600;
            AnchoredRect.Height = Screen.Style.PopupFrameCornerSize * 2 + Screen.Style.DefaultButtonHeight * 5 + 20 + 20;

            ServerSettings serverSettings = new ServerSettings();
            serverSettings.ReadFromFile(Path.Combine(Manager.Game.DataPath, "ServerManagerSettings.cfg"));
            miMyServerPort = serverSettings.Port;
            mMyServerPortLabel.Text = miMyServerPort.ToString();

            mServerTypeButtonSet.SelectedButtonIndex = _bCustomServer ? 1 : 0;
            // Applied directly so the form rows match the index just set, whichever type was shown
            // before.
            OnServerTypeChanged(_bCustomServer);

            // Removes whichever page was attached before, for example the list page when reopening
            // after a disconnect.
            Clear();
            AddChild(mConnectPage);
            
            Screen.Focus(GetFirstFocusableDescendant(NuclearWinter.UI.Direction.Down));
        }

        /// <summary>
        /// Swaps the labels for the edit boxes or back. The Parent test makes repeated calls with
        /// the same value do nothing, so the widgets are never added twice.
        /// </summary>
        void OnServerTypeChanged(bool bCustomServer)
        {
            if (bCustomServer)
            {
                if (mServerHostnameEditBox.Parent == null)
                {
                    mServerFormGroup.RemoveChild(mMyServerHostnameLabel);
                    mServerFormGroup.RemoveChild(mMyServerPortLabel);

                    mServerFormGroup.AddChild(mServerHostnameEditBox);
                    mServerFormGroup.AddChild(mServerPortEditBox);
                }
            }
            else
            {
                if (mServerHostnameEditBox.Parent != null)
                {
                    mServerFormGroup.RemoveChild(mServerHostnameEditBox);
                    mServerFormGroup.RemoveChild(mServerPortEditBox);

                    mServerFormGroup.AddChild(mMyServerHostnameLabel);
                    mServerFormGroup.AddChild(mMyServerPortLabel);
                }
            }
        }

        /// <summary>
        /// Resetting the query client first means closing the popup from either page drops any
        /// connection or pending connect.
        /// </summary>
        protected override void Dismiss()
        {
            Manager.QueryClient.Reset();

            base.Dismiss();
        }

        /// <summary>
        /// Prepares the list page for a newly connected server: sets the title, shows Create
        /// Project only to administrators, and shows the spinner until OnProjectListReceived hides
        /// it.
        /// </summary>
        void SetupProjectListPage(string _strServerHostname, bool _bIsServerAdministrator)
        {
            mProjectListTitleLabel.Text = string.Format(CraftStudio.i18n.Common.JoinOrCreateProjectsOnServer, _strServerHostname);

            if (_bIsServerAdministrator)
            {
                // Show Create Project button.
                if (mCreateProjectButton.Parent == null)
                {
                    // Inserted at index 0 so Create Project stays to the left of Close.
                    mProjectActionsGroup.AddChild(mCreateProjectButton, 0);
                }
            }
            else
            {
                // Hide Create Project button.
                if (mCreateProjectButton.Parent != null)
                {
                    mProjectActionsGroup.RemoveChild(mCreateProjectButton);
                }
            }

            ShowProjectsSpinningWheel();
        }

        /// <summary>
        /// Pushes and enlarges the popup to 950 by 600 and attaches the list page. It is used both
        /// after connecting and when the create-project popup finishes, which is why it clears
        /// mCreateProjectPopup.
        /// </summary>
        public void OpenProjectListPage(bool _bScrollToBottom = false)
        {
            Manager.PushPopup(this);

            AnchoredRect.Width = 950;
            AnchoredRect.Height = 600;

            Clear();
            AddChild(mProjectListPage);

            Screen.Focus(GetFirstFocusableDescendant(NuclearWinter.UI.Direction.Down));

            mCreateProjectPopup = null;

            if (_bScrollToBottom)
            {
                // Jumps to the current end now. The ScrollToBottom flag keeps the panel at the end
                // until OnProjectListReceived turns it off.
                mProjectsPanel.Scrollbar.Offset = mProjectsPanel.Scrollbar.Max;
                mProjectsPanel.Scrollbar.ScrollToBottom = true;
            }
        }

        /// <summary>
        /// Fills only the custom-server fields. The selected server type is left unchanged.
        /// </summary>
        public void SetConnectionInfo(string _strIpAdddress, int _iPort)
        {
            mServerHostnameEditBox.Text = _strIpAdddress;
            mServerPortEditBox.Text = _iPort.ToString();
        }

        public void DoConnect()
        {
            int iPort = 4232;

            if (mServerTypeButtonSet.SelectedButtonIndex == 1)
            {
                mstrCurrentHostname = mServerHostnameEditBox.Text;

                if (!int.TryParse(mServerPortEditBox.Text, out iPort) || iPort <= 0)
                {
                    return;
                }
            }
            else
            {
                mstrCurrentHostname = "127.0.0.1";
                iPort = miMyServerPort;
            }

            // The connect page is replaced by a "connecting" message. Its Cancel resets the client
            // and reopens the connect page with the same server type.
            Close();

            Manager.MessagePopup.Setup(CraftStudio.i18n.Common.ConnectingToServer, "", CraftStudio.i18n.Common.Cancel, true, () =>
            {
                Manager.QueryClient.Reset();
                Open(mServerTypeButtonSet.SelectedButtonIndex == 1);
            });
            Manager.MessagePopup.Open(400, 220);

            // Both handlers are assigned before Connect is called, so the callbacks for this
            // attempt are in place when it starts.
            Manager.QueryClient.ConnectedHandler = (bool _bIsServerAdministrator) =>
            {
                // Old panels are dropped before the new query, so entries from a previous server
                // never mix with this one's list.
                mProjectsBoxGroup.Clear();

                Manager.QueryClient.QueryProjectList(
                    OnProjectListReceived,
                    OnProjectListEntryAdded,
                    OnProjectListEntryRemoved
                );

                Manager.MessagePopup.Close();

                SetupProjectListPage(mstrCurrentHostname, _bIsServerAdministrator);
                OpenProjectListPage();
            };

            // Works out which popup is on top so the right one is closed. If the create-project
            // popup is open, any message popup over it is closed too. Otherwise either the
            // connecting message or this popup is closed. It then shows the reason, and its Close
            // reopens the connect page with the same server type.
            Manager.QueryClient.DisconnectedHandler = (string _strReason, bool _bIsReachable) =>
            {
                Manager.QueryClient.Reset();

                if (mCreateProjectPopup != null)
                {
                    if (Manager.TopMostPopup == Manager.MessagePopup)
                    {
                        Manager.MessagePopup.Close();
                    }

                    mCreateProjectPopup.Close();
                    mCreateProjectPopup = null;
                }
                else if (Manager.TopMostPopup == Manager.MessagePopup)
                {
                    Manager.MessagePopup.Close();
                }
                else
                {
                    Close();
                }
                
                Manager.MessagePopup.Setup(CraftStudio.i18n.Common.CouldNotConnectToServer, string.Format(CraftStudio.i18n.Common.Reason, _strReason), CraftStudio.i18n.Common.Close, false, () => { Open(mServerTypeButtonSet.SelectedButtonIndex == 1); });
                Manager.MessagePopup.Open(600, 250);
            };

            Manager.QueryClient.Connect(mstrCurrentHostname, iPort, null);
        }

        /// <summary>
        /// Adds the wheel to the projects panel unless it is already there, so calling it twice is
        /// harmless.
        /// </summary>
        void ShowProjectsSpinningWheel()
        {
            if (mProjectsSpinningWheel.Parent == null)
            {
                mProjectsPanel.AddChild(mProjectsSpinningWheel);
            }
        }

        /// <summary>
        /// Resets the wheel before detaching it; does nothing when it is already hidden.
        /// </summary>
        void HideProjectsSpinningWheel()
        {
            if (mProjectsSpinningWheel.Parent != null)
            {
                mProjectsSpinningWheel.Reset();
                mProjectsPanel.RemoveChild(mProjectsSpinningWheel);
            }
        }

        /// <summary>
        /// Handles the full list sent after QueryProjectList. The box group was already cleared in
        /// ConnectedHandler, so only the dictionary is cleared here before each entry is added in
        /// order.
        /// </summary>
        public void OnProjectListReceived(List<LiveProjectListEntry> _lProjectListEntries)
        {
            maProjectEntryPanelsByGuid.Clear();

            HideProjectsSpinningWheel();

            // Stops pinning the view to the bottom, so a scroll requested earlier does not keep
            // following later additions.
            mProjectsPanel.Scrollbar.ScrollToBottom = false;

            foreach (LiveProjectListEntry entry in _lProjectListEntries)
            {
                OnProjectListEntryAdded(entry);
            }
        }

        /// <summary>
        /// Appends a panel for the entry to the end of the list. The dictionary keeps only the most
        /// recently added panel for each project GUID.
        /// </summary>
        public void OnProjectListEntryAdded(LiveProjectListEntry _entry)
        {
            ProjectListEntryPanel entryPanel = new ProjectListEntryPanel(_entry, Screen, Manager);

            maProjectEntryPanelsByGuid[_entry.Address.ProjectGUID] = entryPanel;

            mProjectsBoxGroup.AddChild(entryPanel);
        }

        /// <summary>
        /// Removes the panel for the GUID from both the dictionary and the list. A GUID with no
        /// recorded panel is ignored.
        /// </summary>
        public void OnProjectListEntryRemoved(Guid _projectGuid)
        {
            ProjectListEntryPanel entryPanel;

            if (maProjectEntryPanelsByGuid.TryGetValue(_projectGuid, out entryPanel))
            {
                maProjectEntryPanelsByGuid.Remove(_projectGuid);

                mProjectsBoxGroup.RemoveChild(entryPanel);
            }
        }
    }
}
