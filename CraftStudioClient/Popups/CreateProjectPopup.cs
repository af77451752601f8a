/*
 * Shows a dialog for creating a new project on the connected server, with its name, description,
 * game or movie type, membership policy, default member role and template. The constructor lays
 * out the rows, and Open pushes the dialog, sizes it and refills the template list from the server
 * asynchronously. Create validates the name, sends the request through the query client and shows
 * a waiting message. That message's cancel button invalidates the pending ticket, so only a reply
 * matching the ticket closes both popups and reports the new project through
 * ProjectCreatedHandler. Back dismisses the dialog and calls BackHandler.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using CraftStudioCommon;

namespace CraftStudio.Popups
{
    class CreateProjectPopup : Popup<UIManager>
    {
        /// <summary>
        /// Kept as a field because Open rebuilds its items on every opening, while the other
        /// controls stay local to the constructor.
        /// </summary>
        DropDownBox mProjectTemplateDropDownBox;

        /// <summary>
        /// Invoked without a null check once creation succeeds, so it must be set before a Create
        /// request can complete.
        /// </summary>
        public Action<ProjectListEntry> ProjectCreatedHandler;

        /// <summary>
        /// Invoked without a null check from Dismiss, so it must be set before the dialog is
        /// dismissed.
        /// </summary>
        public Action BackHandler;


        public CreateProjectPopup(UIManager _uiManager, string _strTitle, string _strProjectName = "") : base(_uiManager)
        {
            var titleLabel = new Label(Screen, _strTitle, Anchor.Center);
            titleLabel.Font = Screen.Style.LargeFont;
            titleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);

            AddChild(titleLabel);

            var containerPanel = new NuclearWinter.UI.Panel(Screen, Manager.ContainerPanelTex, Screen.Style.PanelCornerSize );
            // Fills the popup except for a band of button height plus 10 at the top, for the
            // title, and at the bottom, for the action buttons.
            containerPanel.AnchoredRect = AnchoredRect.CreateFull(0, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight + 10);
            containerPanel.Padding = new Box( 6 );

            AddChild(containerPanel);

            // Each settings row is placed at rowIndex times the button height, so row 2 starts at
            // 2 * DefaultButtonHeight. Labels take the left 250 pixels and controls fill the rest
            // from x = 250.
            int rowIndex = 0;

            var mainGroup = new Group(Screen);
            mainGroup.AnchoredRect = AnchoredRect.CreateFull(4);

            containerPanel.AddChild(mainGroup);

            // project name

            var nameLabel = new Label(Screen, i18n.Common.ProjectName, Anchor.Center);
            nameLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, rowIndex * Screen.Style.DefaultButtonHeight, 250, Screen.Style.DefaultButtonHeight );
            mainGroup.AddChild(nameLabel);

            var projectNameEditBox = new EditBox(Screen, _strProjectName, null);
            projectNameEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(250, rowIndex * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight );

            mainGroup.AddChild(projectNameEditBox);

            projectNameEditBox.MaxLength = 100;
            projectNameEditBox.SelectAll();
            // Each handler rebuilds the text as it stands after the change by applying the insert
            // or removal to _editBox.Text. It then shows the invalid frame when that text would be
            // empty or whitespace.
            projectNameEditBox.TextInsertedHandler = ( ( _editBox, _iIndex, _strValue ) => { projectNameEditBox.Frame = string.IsNullOrWhiteSpace(_editBox.Text.Insert(_iIndex, _strValue)) ? Manager.EditBoxInvalidFrame : Screen.Style.EditBoxFrame; } );
            projectNameEditBox.TextRemovedHandler = ( ( _editBox, _iIndex, _iCount ) => { projectNameEditBox.Frame = string.IsNullOrWhiteSpace(_editBox.Text.Remove(_iIndex, _iCount)) ? Manager.EditBoxInvalidFrame : Screen.Style.EditBoxFrame; } );

            ++rowIndex;

            // project description

            var descriptionLabel = new Label(Screen, i18n.Common.ProjectDescription, Anchor.Center);
            descriptionLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, rowIndex * Screen.Style.DefaultButtonHeight, 250, Screen.Style.DefaultButtonHeight);
            mainGroup.AddChild(descriptionLabel);

            var projectDescriptionEditBox = new EditBox(Screen, "", null);
            projectDescriptionEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(250, rowIndex * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(projectDescriptionEditBox);

            projectDescriptionEditBox.MaxLength = 500;
            
            ++rowIndex;

            // project type

            var typeLabel = new Label(Screen, i18n.Common.ProjectType, Anchor.Center);
            typeLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, rowIndex * Screen.Style.DefaultButtonHeight, 250, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(typeLabel);

            var projectTypeButtons = new List<Button>();
            projectTypeButtons.Add(new Button(Screen, i18n.Common.Game,  null, Anchor.Center, "", ProjectType.Game ));
            projectTypeButtons.Add(new Button(Screen, i18n.Common.Movie, null, Anchor.Center, "", ProjectType.Movie ));
            
            // Index 0 preselects Game; each button's tag is the ProjectType read back on Create.
            var projectTypeButtonSet = new RadioButtonSet(Screen, projectTypeButtons, 0, true);
            projectTypeButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(250, rowIndex * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(projectTypeButtonSet);

            ++rowIndex;

            // project membership policy

            var projectMemberShipPolicyLabel = new Label(Screen, i18n.Common.ProjectMembershipPolicy, Anchor.Center);
            projectMemberShipPolicyLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, rowIndex * Screen.Style.DefaultButtonHeight, 250, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(projectMemberShipPolicyLabel);

            var projectMembershipPolicyItems = new List<DropDownItem>();

            projectMembershipPolicyItems.Add(new DropDownItem(Screen, i18n.Common.ProjectMembershipPolicyMembershipRequest, CraftStudioCommon.Project.ProjectMembershipPolicy.MembershipRequest));
            projectMembershipPolicyItems.Add(new DropDownItem(Screen, i18n.Common.ProjectMembershipPolicyClosed, CraftStudioCommon.Project.ProjectMembershipPolicy.Closed));
            projectMembershipPolicyItems.Add(new DropDownItem(Screen, i18n.Common.ProjectMembershipPolicyOpen, CraftStudioCommon.Project.ProjectMembershipPolicy.Open));
            
            // Index 0 preselects MembershipRequest.
            var projectMembershipPolicyDropDownBox = new DropDownBox(Screen, projectMembershipPolicyItems, 0);
            projectMembershipPolicyDropDownBox.AnchoredRect = AnchoredRect.CreateTopAnchored(250, rowIndex * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(projectMembershipPolicyDropDownBox);

            ++rowIndex;

            // project default member role

            var projectDefaultMemberRoleLabel = new Label(Screen, i18n.Common.ProjectDefaultMemberRole, Anchor.Center);
            projectDefaultMemberRoleLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, rowIndex * Screen.Style.DefaultButtonHeight, 250, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(projectDefaultMemberRoleLabel);

            var defaultMemberRoleItems = new List<DropDownItem>();
            defaultMemberRoleItems.Add(new DropDownItem(Screen, i18n.Common.MemberRoleSpectator,     ProjectMember.MemberRole.Spectator));
            defaultMemberRoleItems.Add(new DropDownItem(Screen, i18n.Common.MemberRoleMember,        ProjectMember.MemberRole.Member));
            defaultMemberRoleItems.Add(new DropDownItem(Screen, i18n.Common.MemberRoleModerator,     ProjectMember.MemberRole.Moderator));
            defaultMemberRoleItems.Add(new DropDownItem(Screen, i18n.Common.MemberRoleAdministrator, ProjectMember.MemberRole.Administrator));
            
            // Index 0 preselects Spectator.
            var defaultMemberRoleDropDownBox = new DropDownBox(Screen, defaultMemberRoleItems, 0);
            defaultMemberRoleDropDownBox.AnchoredRect = AnchoredRect.CreateTopAnchored(250, rowIndex * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(defaultMemberRoleDropDownBox);

            ++rowIndex;

            // project template

            var projectTemplateLabel = new Label(Screen, i18n.Common.ProjectTemplate, Anchor.Center);
            projectTemplateLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, rowIndex * Screen.Style.DefaultButtonHeight, 250, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(projectTemplateLabel);

            var projectTemplatesItems = new List<DropDownItem>();
            // Starts with no items; Open fills it each time the dialog opens.
            mProjectTemplateDropDownBox = new DropDownBox( Screen, projectTemplatesItems, 0 );
            mProjectTemplateDropDownBox.AnchoredRect = AnchoredRect.CreateTopAnchored(250, rowIndex * Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight);

            mainGroup.AddChild(mProjectTemplateDropDownBox);

            ++rowIndex;


            // create and back buttons

            var mainButtonGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.End);
            mainButtonGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);

            AddChild(mainButtonGroup);

            var createButton = new Button(Screen, i18n.Common.Create, null, Anchor.Center, "");
            mainButtonGroup.AddChild(createButton);

            createButton.ClickHandler = delegate(Button e)
            {
                // An empty or whitespace name only marks the box invalid and stops; no request is
                // sent.
                if (string.IsNullOrWhiteSpace(projectNameEditBox.Text))
                {
                    projectNameEditBox.Frame = Manager.EditBoxInvalidFrame;

                    return;
                }

                ProjectType projectType = (ProjectType)projectTypeButtonSet.SelectedButton.Tag;
                string strProjectName = projectNameEditBox.Text;

                // ushort.MaxValue means no pending request until CreateProject returns the issued
                // ticket.
                ushort uiTicketId = ushort.MaxValue;

                // Every selection is unboxed from its item tag, so the tags must keep the types
                // set above; the template tag is "" for the empty template. The reply callback
                // compares its ticket with this captured variable, which the cancel button may
                // have reset.
                uiTicketId = Manager.QueryClient.CreateProject(projectType, strProjectName, projectDescriptionEditBox.Text, (CraftStudioCommon.Project.ProjectMembershipPolicy)projectMembershipPolicyDropDownBox.SelectedItem.Tag, (ProjectMember.MemberRole)defaultMemberRoleDropDownBox.SelectedItem.Tag, (string)mProjectTemplateDropDownBox.SelectedItem.Tag, delegate(ushort _uiTicketId, System.Guid _projectGuid)
                    {
                        // Only the reply to the current request acts. After cancel the variable
                        // holds ushort.MaxValue, and the issued ticket no longer matches.
                        if (_uiTicketId == uiTicketId)
                        {
                            Manager.MessagePopup.Close();

                            Close();

                            // The new project's address joins the query client's host and port
                            // with the Guid returned in the reply. The type and name come from
                            // values captured before the request.
                            ProjectCreatedHandler( new ProjectListEntry(new ProjectAddress(Manager.QueryClient.Hostname, Manager.QueryClient.Port, _projectGuid), projectType, strProjectName ) );
                        }
                    });

                // The waiting message is set up after the request is sent. Its cancel action only
                // forgets the ticket and sends nothing through the query client.
                Manager.MessagePopup.Setup(i18n.Common.CreatingProject, "", i18n.Common.Cancel, true, delegate { uiTicketId = ushort.MaxValue; });
                Manager.MessagePopup.Open(600, 250);
            };

            var backButton = new Button(Screen, i18n.Common.Back, null, Anchor.Center, "");
            mainButtonGroup.AddChild(backButton);

            backButton.ClickHandler = delegate(Button e)
            {
                // Dismiss is overridden below to also call BackHandler.
                Dismiss();
            };
        }

        public void Open ()
        {
            Manager.PushPopup ( this );

            AnchoredRect.Width = 800;
            // The width is 800. The height covers the frame corners, two button rows, 20 pixels of
            // margin and 260 for the settings rows.
            AnchoredRect.Height = Screen.Style.PopupFrameCornerSize * 2 + Screen.Style.DefaultButtonHeight * 2 + 20 + 260;

            // Focus goes to the first focusable control found searching downward.
            Screen.Focus ( GetFirstFocusableDescendant ( Direction.Down ) );

            // Clearing first keeps repeated opens from stacking duplicate templates, and the
            // empty-template entry tagged "" is always first.
            mProjectTemplateDropDownBox.Items.Clear();

            mProjectTemplateDropDownBox.Items.Add ( new DropDownItem ( Screen, i18n.Common.ProjectTemplateEmpty, "" ) );

            // Server templates are appended after the empty entry when the reply arrives. Each is
            // tagged with its own name, which Create passes back to the server.
            Manager.QueryClient.GetTemplateList(delegate(List<string> _templates)
            {
                foreach (string projectTemplate in _templates)
                {
                    mProjectTemplateDropDownBox.Items.Add(new DropDownItem(Screen, projectTemplate, projectTemplate));
                }
            });
        }

        protected override void Dismiss ()
        {
            // The base dismissal runs before the caller's BackHandler.
            base.Dismiss();

            BackHandler();
        }
    }
}
