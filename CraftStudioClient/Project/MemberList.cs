namespace CraftStudio.Project
{
    using System.Collections.Generic;
        using CraftStudio.Panes;
    using CraftStudioCommon;
    using CraftStudioCommon.ProjectData;
    using CraftStudioCommon.ProjectData.Components;
    using CraftStudioMasterCommon;
    using Microsoft.Xna.Framework.Graphics;
    using NuclearWinter.UI;

    /// <summary>
    /// Displays the members of a project in a <see cref="TreeView"/>, grouped by role.
    /// </summary>
    internal class MemberList : Group
    {
        private SpinningWheel mSpinningWheel;
        private Label mLoadProgressLabel;

        private Dictionary<ushort, TreeViewNode> maMemberTreeViewNodes;
        private Dictionary<CraftStudioCommon.ProjectMember.MemberRole, TreeViewNode> maContainerNodesPerRole;
        private Dictionary<CraftStudioCommon.ProjectMember.MemberRole, int> maiOnlineMembersPerRoleCount;

        private int miLoadProgress;

        /// <summary>
        /// Initializes a new instance of the <see cref="MemberList"/> class.
        /// </summary>
        public MemberList(ProjectPane _projectPane, Screen _screen) : base(_screen)
        {
            // The six role containers are created once and reused; ClearMembers detaches them and
            // the parenting logic reattaches them, so they must never be recreated.
            ProjectPane = _projectPane;

            TreeView = new TreeView(_screen);
            AddChild(TreeView);

            mSpinningWheel = new SpinningWheel(_screen, _screen.Style.SpinningWheel);
            mSpinningWheel.Color = _screen.Style.DefaultTextColor * 0.3f;
            mLoadProgressLabel = new Label(Screen, "", Anchor.Start) { };

            // Role counts are filled with zeros only by ClearMembers, so a per-role insert before
            // the first ClearMembers throws on the count lookup.
            maContainerNodesPerRole = new Dictionary<CraftStudioCommon.ProjectMember.MemberRole, TreeViewNode>();
            maiOnlineMembersPerRoleCount = new Dictionary<CraftStudioCommon.ProjectMember.MemberRole, int>();
            // The index passed here orders the role groups. UpdateContainerNodeParenting compares
            // top-level Tags as ints, so every top-level node must carry an int Tag.
            maContainerNodesPerRole[ProjectMember.MemberRole.Administrator] = new TreeViewNode(TreeView, i18n.Common.ProjectAdministrators, 0);
            maContainerNodesPerRole[ProjectMember.MemberRole.Moderator] = new TreeViewNode(TreeView, i18n.Common.ProjectModerators, 1);
            maContainerNodesPerRole[ProjectMember.MemberRole.Member] = new TreeViewNode(TreeView, i18n.Common.ProjectMembers, 2);
            maContainerNodesPerRole[ProjectMember.MemberRole.Spectator] = new TreeViewNode(TreeView, i18n.Common.ProjectSpectators, 3);
            maContainerNodesPerRole[ProjectMember.MemberRole.Invited] = new TreeViewNode(TreeView, i18n.Common.ProjectRequests, 4);
            maContainerNodesPerRole[ProjectMember.MemberRole.Blacklisted] = new TreeViewNode(TreeView, i18n.Common.ProjectBlacklisted, 5);
            // Containers always show as groups, even while they are empty or detached.
            foreach (KeyValuePair<CraftStudioCommon.ProjectMember.MemberRole, TreeViewNode> kvp in maContainerNodesPerRole)
            {
                kvp.Value.DisplayAsContainer = true;
            }

            maMemberTreeViewNodes = new Dictionary<ushort, TreeViewNode>();
        }

        /// <summary>
        /// Acknowledges reception of pack of members.
        /// Displays reception progress.
        /// </summary>
        /// <param name="_lMembers">List of members corresponding to the received pack.</param>
        public void OnMemberListPackReceived(List<ProjectMember> _lMembers)
        {
            // This running total is reset only by HideSpinningWheel, and only while the wheel is
            // attached, so packs that arrive without the wheel shown keep adding to it.
            miLoadProgress += _lMembers.Count;
            mLoadProgressLabel.Text = miLoadProgress.ToString();
        }

        /// <summary>
        /// Acknowledges reception of member list.
        /// Starts building node tree to represent member list in UI.
        /// </summary>
        /// <param name="_lMembers">Member list.</param>
        public void OnMemberListReceived(ICollection<ProjectMember> _lMembers)
        {
            // Reset loading UI.
            HideSpinningWheel();

            // Start from scratch.
            ClearMembers();

            // Regroup members per role.
            Dictionary<CraftStudioCommon.ProjectMember.MemberRole, List<TreeViewNode>> lMemberTreeViewNodesPerRole = new Dictionary<CraftStudioCommon.ProjectMember.MemberRole, List<TreeViewNode>>();
            // One list per enum value. Every member's role must still be one of the six container
            // roles, or the count lookup below throws.
            foreach (CraftStudioCommon.ProjectMember.MemberRole role in System.Enum.GetValues(typeof(CraftStudioCommon.ProjectMember.MemberRole)))
            {
                lMemberTreeViewNodesPerRole[role] = new List<TreeViewNode>();
            }

            // Populate UI tree with new member nodes.
            foreach (ProjectMember member in _lMembers)
            {
                // The presence icon array is indexed by the enum's integer value, so it needs one
                // entry per presence.
                TreeViewNode memberNode = new TreeViewNode(TreeView, member.Username, ProjectPane.Manager.MemberPresenceIcons[(int)member.Presence], member);
                SetupMemberIndicators(memberNode, member, member.AccountType);
                maMemberTreeViewNodes[member.Id] = memberNode;

                // Order online members first.
                lMemberTreeViewNodesPerRole[member.Role].Insert(maiOnlineMembersPerRoleCount[member.Role], memberNode);
                if (member.Presence == ProjectMember.MemberPresence.Online)
                {
                    maiOnlineMembersPerRoleCount[member.Role]++;
                }
            }

            // Attach new member nodes to container nodes per role.
            foreach (KeyValuePair<CraftStudioCommon.ProjectMember.MemberRole, List<TreeViewNode>> kvp in lMemberTreeViewNodesPerRole)
            {
                // Roles with no members stay detached from the tree, because ClearMembers removed
                // every container.
                if (kvp.Value.Count > 0)
                {
                    TreeViewNode roleContainerNode = maContainerNodesPerRole[kvp.Key];
                    // Attach before filling. UpdateContainerNodeParenting only acts while the
                    // container has no children, so attaching after ReplaceChildren would be
                    // skipped.
                    UpdateContainerNodeParenting(roleContainerNode, true);
                    roleContainerNode.ReplaceChildren(kvp.Value);
                }
            }
        }

        /// <summary>
        /// Acknowledges member adding.
        /// Adds new member node to faciliate UI update.
        /// </summary>
        /// <param name="_newMember">Newly added member.</param>
        public void OnMemberAdded(ProjectMember _newMember)
        {
            TreeViewNode newMemberNode = new TreeViewNode(TreeView, _newMember.Username, ProjectPane.Manager.MemberPresenceIcons[(int)_newMember.Presence], _newMember);
            SetupMemberIndicators(newMemberNode, _newMember, _newMember.AccountType);
            maMemberTreeViewNodes[_newMember.Id] = newMemberNode;

            TreeViewNode parentNode = maContainerNodesPerRole[_newMember.Role];
            // This must run before the insert, while the container may still be empty and so not
            // yet in the tree.
            UpdateContainerNodeParenting(parentNode, true);

            // Order online members first.
            parentNode.Children.Insert(maiOnlineMembersPerRoleCount[_newMember.Role], newMemberNode);
            if (_newMember.Presence == ProjectMember.MemberPresence.Online)
            {
                maiOnlineMembersPerRoleCount[_newMember.Role]++;
            }
        }

        /// <summary>
        /// Indicators are cleared first, so a repeated call replaces the premium icon instead of
        /// stacking it. A null texture means no indicator.
        /// </summary>
        private void SetupMemberIndicators(TreeViewNode _node, ProjectMember _member, UserAccountType _accountType)
        {
            _node.Indicators.Clear();
            Texture2D premiumIconTexture = ProjectPane.Manager.GetPremiumIconForMember(_member.Username, _accountType);
            if (premiumIconTexture != null)
            {
                _node.Indicators.Add(new TreeViewIndicator(TreeView.Screen, "", premiumIconTexture, null));
            }
        }

        /// <summary>
        /// This only acts on an empty container. On add, the container is inserted before the first
        /// top-level node with a larger Tag, which keeps role order, or appended at the end. On
        /// remove, the emptied container is detached. Callers attach before adding a child and
        /// detach after removing one.
        /// </summary>
        private void UpdateContainerNodeParenting(TreeViewNode _containerNode, bool _bAdd)
        {
            if (_containerNode.Children.Count == 0)
            {
                if (_bAdd)
                {
                    bool bAdded = false;
                    for (int i = 0; i < TreeView.Nodes.Count; ++i)
                    {
                        if ((int)TreeView.Nodes[i].Tag > (int)_containerNode.Tag)
                        {
                            TreeView.Nodes.Insert(i, _containerNode);
                            bAdded = true;
                            break;
                        }
                    }
                    if (!bAdded)
                    {
                        TreeView.Nodes.Add(_containerNode);
                    }
                }
                else
                {
                    TreeView.Nodes.Remove(_containerNode);
                }
            }
        }

        /// <summary>
        /// Acknowledges member removal.
        /// Removes member node to faciliate UI update.
        /// </summary>
        /// <param name="_uiMemberId">ID of the removed member.</param>
        public void OnMemberRemoved(ushort _uiMemberId)
        {
            TreeViewNode memberNode = maMemberTreeViewNodes[_uiMemberId];
            TreeViewNode parentNode = (TreeViewNode)memberNode.Parent;

            // The member must still be in MembersById here. Its stored presence decides whether
            // the online count drops.
            ProjectMember member = ProjectPane.Project.MembersById[_uiMemberId];

            if (member.Presence == ProjectMember.MemberPresence.Online)
            {
                maiOnlineMembersPerRoleCount[member.Role]--;
            }
            parentNode.Children.Remove(memberNode);
            // Runs after the removal so that an emptied role group leaves the tree.
            UpdateContainerNodeParenting(parentNode, false);

            maMemberTreeViewNodes.Remove(_uiMemberId);
        }

        /// <summary>
        /// Acknowledges member presence changed and updates node accordingly.
        /// </summary>
        /// <param name="_uiMemberId">ID of the updated member.</param>
        /// <param name="_presence">New member presence.</param>
        public void OnMemberPresenceUpdated(ushort _uiMemberId, ProjectMember.MemberPresence _presence)
        {
            TreeViewNode memberNode = maMemberTreeViewNodes[_uiMemberId];
            TreeViewNode parentNode = (TreeViewNode)memberNode.Parent;

            // member.Presence must still hold the old presence. The counter is adjusted from the
            // old value against the new one.
            ProjectMember member = ProjectPane.Project.MembersById[_uiMemberId];

            if (member.Presence == ProjectMember.MemberPresence.Online && _presence == ProjectMember.MemberPresence.Offline)
            {
                // The count drops before the reinsert, so a member going offline lands in the
                // first offline slot.
                maiOnlineMembersPerRoleCount[member.Role]--;
            }

            // Reparent member node.
            parentNode.Children.Remove(memberNode);
            memberNode.Icon = ProjectPane.Manager.MemberPresenceIcons[(int)_presence];
            parentNode.Children.Insert(maiOnlineMembersPerRoleCount[member.Role], memberNode);

            if (member.Presence == ProjectMember.MemberPresence.Offline && _presence == ProjectMember.MemberPresence.Online)
            {
                // The count rises after the reinsert, so a member coming online lands at the end
                // of the online block.
                maiOnlineMembersPerRoleCount[member.Role]++;
            }
        }

        /// <summary>
        /// Acknowledges member role changed and updates node accordingly.
        /// </summary>
        /// <param name="_uiMemberId">ID of the updated member.</param>
        /// <param name="_role">New member role.</param>
        public void OnMemberRoleUpdated(ushort _uiMemberId, ProjectMember.MemberRole _role)
        {
            TreeViewNode memberNode = maMemberTreeViewNodes[_uiMemberId];
            TreeViewNode parentNode = (TreeViewNode)memberNode.Parent;

            // member.Role must still be the old role. The old role's online count is decremented
            // from it.
            ProjectMember member = ProjectPane.Project.MembersById[_uiMemberId];

            if (member.Presence == ProjectMember.MemberPresence.Online)
            {
                maiOnlineMembersPerRoleCount[member.Role]--;
            }

            // Remove node from old parent.
            parentNode.Children.Remove(memberNode);
            // Detaches the old container if this was its last member.
            UpdateContainerNodeParenting(parentNode, false);

            // Add node to new parent.
            parentNode = maContainerNodesPerRole[_role];
            // The new container is attached before the insert, while it may still be empty.
            UpdateContainerNodeParenting(parentNode, true);

            // Order online members first.
            parentNode.Children.Insert(maiOnlineMembersPerRoleCount[_role], memberNode);
            if (member.Presence == ProjectMember.MemberPresence.Online)
            {
                maiOnlineMembersPerRoleCount[_role]++;
            }
        }

        /// <summary>
        /// Acknowledges member account type changed and updates node accordingly.
        /// </summary>
        /// <param name="_uiMemberId">ID of the updated member.</param>
        /// <param name="_accountType">New member account type.</param>
        public void OnMemberAccountTypeUpdated(ushort _uiMemberId, UserAccountType _accountType)
        {
            TreeViewNode memberNode = maMemberTreeViewNodes[_uiMemberId];
            // The account type comes from the argument, not from the stored member.
            SetupMemberIndicators(memberNode, ProjectPane.Project.MembersById[_uiMemberId], _accountType);
        }

        /// <summary>
        /// Removes all members stored in the user interface.
        /// </summary>
        public void ClearMembers()
        {
            // Reset container nodes.
            foreach (KeyValuePair<CraftStudioCommon.ProjectMember.MemberRole, TreeViewNode> kvp in maContainerNodesPerRole)
            {
                kvp.Value.Children.Clear();
                TreeView.Nodes.Remove(kvp.Value);
                // This is also where every role's count entry is created.
                maiOnlineMembersPerRoleCount[kvp.Key] = 0;
            }

            // Clear reference dictionaries.
            maMemberTreeViewNodes.Clear();
        }

        /// <summary>
        /// Displays a spinning wheel and loading progress label to notify that a member list is being downloaded.
        /// </summary>
        public void ShowSpinningWheel()
        {
            // The Parent check keeps the wheel and label from being added twice.
            if (mSpinningWheel.Parent == null)
            {
                mSpinningWheel.Reset();
                AddChild(mSpinningWheel);
                AddChild(mLoadProgressLabel);
            }
        }

        /// <summary>
        /// Hides the spinning wheel and loading progress label meaning that it is completed.
        /// </summary>
        public void HideSpinningWheel()
        {
            if (mSpinningWheel.Parent != null)
            {
                RemoveChild(mSpinningWheel);
                RemoveChild(mLoadProgressLabel);
                mLoadProgressLabel.Text = "";
                // Clearing the counter here makes the next load count from zero.
                miLoadProgress = 0;
            }
        }

        public ProjectPane ProjectPane { get; private set; }
        public TreeView TreeView { get; private set; }
    }
}
