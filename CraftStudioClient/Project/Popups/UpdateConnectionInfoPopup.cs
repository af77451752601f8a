/*
 * Lets the user re-point the current project at a server listing the same project GUID, then
 * reconnect. On construction the dialog shows a spinner and asks the master client for public
 * projects. The response replaces the spinner with rows for matching entries, and the row whose
 * host and port equal the stored address is checked. Confirming with a row selected copies that
 * entry's name, type and address into the project and its saved entry, then connects. The stored
 * request id ties a response to this popup, and Close invalidates it so a late reply is ignored.
 */
using System;
using CraftStudio.Panes;
using CraftStudioCommon;
using CraftStudioMasterCommon.Network;
using NuclearWinter.UI;

namespace CraftStudio.Project.Popups
{
    internal class UpdateConnectionInfoPopup : MessagePopup
    {
        public ProjectPane ProjectPane
        {
            get;
            private set;
        }

        private ushort muiTicketId;
        private ListView mProjectAddressesListView;
        private SpinningWheel mWheel;

        public UpdateConnectionInfoPopup(ProjectPane _projectPane) : base(_projectPane.Manager)
        {
            ProjectPane = _projectPane;

            AnchoredRect.Width = 850;
            AnchoredRect.Height = 400;
            Setup(i18n.Common.UpdateProjectConnectionDetails, null, i18n.Common.Update, i18n.Common.Close,
                _bConfirm =>
                {
                    // Close button: nothing changes.
                    if (!_bConfirm)
                        return;

                    // Confirming with no row selected does nothing.
                    var row = mProjectAddressesListView.SelectedRow;
                    if (row != null)
                    {
                        // Each row's tag is the LiveProjectListEntry it was built from.
                        var liveProject = (LiveProjectListEntry)row.Tag;

                        _projectPane.Project.Name = liveProject.CachedName;
                        _projectPane.Project.Type = liveProject.CachedType;
                        // The saved address changes before Connect, so the connection uses the
                        // chosen host and port. Project metadata also changes before the main menu
                        // is refreshed.
                        _projectPane.Manager.Game.ProjectEntriesByGuid[_projectPane.Project.GUID].Address = liveProject.Address;
                        _projectPane.Manager.MainMenu.UpdateProjectMetadata(_projectPane.Project);
                        _projectPane.Connect();
                    }
                }
            );

            mProjectAddressesListView = new ListView(Screen)
            {
                DisplayColumnHeaders = false,
                MergeColumns = true,
                ColSpacing = 0
            };

            mProjectAddressesListView.Style.RowHeight = 40;
            mProjectAddressesListView.Style.CellHorizontalPadding = 0;

            // Columns: type icon, project name, hostname, port and a check marking the current
            // address.
            mProjectAddressesListView.AddColumn("", 40, Anchor.Left);
            mProjectAddressesListView.AddColumn("", 460, Anchor.Expand);
            mProjectAddressesListView.AddColumn("", 200, Anchor.Expand);
            mProjectAddressesListView.AddColumn("", 50, Anchor.Expand);
            mProjectAddressesListView.AddColumn("", 40, Anchor.Left);

            ContentGroup.AddChild(mProjectAddressesListView);

            mWheel = new SpinningWheel(Screen, Screen.Style.SpinningWheel);
            ContentGroup.AddChild(mWheel);
            // The returned id is compared with the one passed back to the callback.
            muiTicketId = ProjectPane.Manager.Game.MasterClient.RequestPublicProjects(ProjectFilter.None,
                (_uiTicketId, _lEntries) =>
                {
                    // Responses from an older or cancelled request are dropped.
                    if (muiTicketId != _uiTicketId)
                        return;

                    ContentGroup.RemoveChild(mWheel);

                    // The project must still have an entry in ProjectEntriesByGuid when the
                    // response arrives.
                    var sameAddress = _projectPane.Manager.Game.ProjectEntriesByGuid[_projectPane.Project.GUID].Address;
                    foreach (var liveProject in _lEntries)
                    {
                        // Only servers hosting this project's GUID are listed. Other public
                        // projects are skipped.
                        if (liveProject.Address.ProjectGUID == _projectPane.Project.GUID)
                        {
                            // Both hostname and port must match. The same host on another port is
                            // not treated as current.
                            var sameProject = (liveProject.Address.Hostname == sameAddress.Hostname && liveProject.Address.Port == sameAddress.Port);
                            mProjectAddressesListView.Rows.Add(new ListViewRow(new ListViewCell[] {
                                new ListViewImageCell(mProjectAddressesListView, (liveProject.CachedType == ProjectType.Script ? ((UIManager)Manager).GameIconTex : ((UIManager)Manager).MovieIconTex)),
                                new ListViewTextCell(mProjectAddressesListView, liveProject.CachedName),
                                new ListViewTextCell(mProjectAddressesListView, liveProject.Address.Hostname),
                                new ListViewTextCell(mProjectAddressesListView, liveProject.Address.Port.ToString()),
                                new ListViewImageCell(mProjectAddressesListView, (sameProject ? Screen.Style.CheckBoxChecked : Screen.Style.CheckBoxUnchecked))
                            }, liveProject));
                        }
                    }

                    // With no matches a message label is added. The empty list stays in place.
                    if (mProjectAddressesListView.Rows.Count == 0)
                    {
                        var noServerFoundLabel = new Label(Screen, i18n.Common.NoServerMatchingProjectFound);
                        ContentGroup.AddChild(noServerFoundLabel);
                    }
                }
            );
        }

        public void Open()
        {
            Manager.PushPopup(this);
            Screen.Focus(GetFirstFocusableDescendant(Direction.Down));
        }

        public override void Close()
        {
            // UInt16.MaxValue marks the request as abandoned, so the check in the response
            // callback rejects it.
            muiTicketId = UInt16.MaxValue;
            base.Close();
        }
    }
}
