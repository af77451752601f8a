/*
 * Builds a project browser panel that keeps one tree view per asset type and shows the one picked
 * in a row of radio filter buttons. The constructor lays out the filter bar, an optional
 * create/folder/duplicate toolbar and a container whose first child is always the visible tree
 * view; every lookup of the current tree reads that child. Server-driven On… methods mirror the
 * project model into the trees through a per-type map from entry id to node, so each map and its
 * tree must always change together. Rename, trash, lock and drag-and-drop only send requests
 * through ProjectPane.Client and leave the trees alone; the trees change when the matching On…
 * method is later called.
 */
using System;
using System.Collections.Generic;
using CraftStudioCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using CraftStudio.Panes;
using CraftStudio.Popups;

namespace CraftStudio.Project
{
    /// <summary>
    /// Derives from Group so the filter bar, toolbar and tree container are placed as its children
    /// by their anchored rectangles.
    /// </summary>
    class ProjectEntryList : Group
    {
        /// <summary>
        /// Passed with mIndicatorFrame to every lock and subscriber-count indicator so all
        /// indicator frames share one corner size.
        /// </summary>
        const int siIndicatorFrameCornerSize = 5;

        /// <summary>
        /// Indexes into each per-type Button[] in maTreeViewActionButtons; Count is not a button
        /// but sizes that array to three slots.
        /// </summary>
        enum EntryActionButton
        {
            Rename = 0,
            Trash,
            Lock,
            Count,
        }

        /// <summary>
        /// Stored as the Tag of each TreeViewIndicator so a node's lock icon and subscriber count
        /// can be found with Indicators.Find and removed independently of each other.
        /// </summary>
        enum EntryIndicatorType
        {
            SubscriptionInfo = 0,
            LockInfo,
        }

        /// <summary>
        /// Invoked by the filter click handler after the old tree view is removed and before the
        /// new one is added, so it runs while neither tree is shown.
        /// </summary>
        public System.Action AssetFilterChangeHandler;
        /// <summary>
        /// Receives the selected node's entry when a tree view validates its selection.
        /// </summary>
        public System.Action<ProjectEntry> EntryOpenHandler;
        /// <summary>
        /// Receives the selected entry, or null when the selection is cleared, on every tree
        /// selection change.
        /// </summary>
        public System.Action<ProjectEntry> EntrySelectHandler;
        /// <summary>
        /// Called for each asset whose check state changes, including checked assets that get
        /// trashed or deleted; it is invoked without a null test, so it must be assigned before any
        /// node can become checked.
        /// </summary>
        public System.Action<ProjectAssetEntry, bool> AssetCheckHandler;

        public ProjectPane ProjectPane { get; private set; }

        /// <summary>
        /// Exists only when asset editing is allowed; its icon and tooltip follow the selected
        /// filter type.
        /// </summary>
        Button mNewAssetButton;
        /// <summary>
        /// Child 0 is always the tree view for the selected filter; the spinning wheel and progress
        /// label are appended after it so that index stays valid.
        /// </summary>
        Group mAssetTreeViewContainer;
        /// <summary>
        /// Holds one tree view per type that has a filter button; types left out of the bar have no
        /// key, which the On… methods rely on to ignore those entries via TryGetValue.
        /// </summary>
        Dictionary<ProjectEntryType, TreeView> maAssetTreeViews;
        /// <summary>
        /// Per type, the rename, trash and lock buttons, created once and reused on every hover.
        /// </summary>
        Dictionary<ProjectEntryType, Button[]> maTreeViewActionButtons;
        /// <summary>
        /// Per type, entry id to node; kept in step with the tree so events that carry only an id
        /// can reach the node.
        /// </summary>
        Dictionary<ProjectEntryType, Dictionary<ushort, TreeViewNode>> maAssetTreeViewNodeDictionaries;
        SpinningWheel mSpinningWheel;
        Label mLoadProgressLabel;
        Texture2D mIndicatorFrame;
        bool mbAllowEditAssets;
        /// <summary>
        /// Running total of entries received in packs, shown by the progress label; reset to zero
        /// when the wheel is hidden.
        /// </summary>
        int miLoadProgress;

        public ProjectEntryList(ProjectPane _projectPane, Screen _screen, bool _bDisplayAllAssetTypes, bool _bHasCheckboxes, bool _bAllowEditAssets)
            : base(_screen)
        {
            ProjectPane = _projectPane;
            mbAllowEditAssets = _bAllowEditAssets;

            // The order here fixes the button order; ModelAnimation and TileSet are added only
            // when _bDisplayAllAssetTypes is set, and each button's Tag carries its
            // ProjectEntryType, which later code casts back.
            List<Button> lAssetFilterButtons = new List<Button>();
            lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.Model], Anchor.Left, i18n.Common.Models, ProjectEntryType.Model));
            if (_bDisplayAllAssetTypes)
                lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.ModelAnimation], Anchor.Left, i18n.Common.ModelAnimations, ProjectEntryType.ModelAnimation));
            lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.Map], Anchor.Left, i18n.Common.Maps, ProjectEntryType.Map));
            if (_bDisplayAllAssetTypes)
                lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.TileSet], Anchor.Left, i18n.Common.TileSets, ProjectEntryType.TileSet));
            lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.Scene], Anchor.Left, i18n.Common.Scenes, ProjectEntryType.Scene));
            lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.Script], Anchor.Left, i18n.Common.Scripts, ProjectEntryType.Script));
            lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.Sound], Anchor.Left, i18n.Common.Sounds, ProjectEntryType.Sound));
            lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.Font], Anchor.Left, i18n.Common.Fonts, ProjectEntryType.Font));
            lAssetFilterButtons.Add(new Button(Screen, "", ProjectPane.Manager.AssetIcons[ProjectEntryType.Document], Anchor.Left, i18n.Common.Documents, ProjectEntryType.Document));

            RadioButtonSet assetFilterSet = new RadioButtonSet(Screen, lAssetFilterButtons, true);
            // Swaps the visible tree: removes whatever sits at index 0 and inserts the chosen
            // type's tree back at index 0, keeping the container's first child the current tree.
            assetFilterSet.ClickHandler = (_set, _iSelectedButtonIndex) =>
                {
                    ProjectEntryType type = (ProjectEntryType)assetFilterSet.Buttons[_iSelectedButtonIndex].Tag;

                    mAssetTreeViewContainer.RemoveChild(mAssetTreeViewContainer.GetChild(0));
                    if (AssetFilterChangeHandler != null)
                        AssetFilterChangeHandler();
                    mAssetTreeViewContainer.AddChild(maAssetTreeViews[type], 0);

                    if (mbAllowEditAssets)
                    {
                        // For example, selecting Map gives "CreateMap", used both as the sprite
                        // path suffix and as the resource key for the tooltip, so each type needs
                        // a matching texture and string.
                        string strIconName = "Create" + type.ToString();
                        mNewAssetButton.Icon = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/" + strIconName);
                        mNewAssetButton.TooltipText = i18n.Common.ResourceManager.GetString(strIconName, i18n.Common.Culture);
                    }
                };
            assetFilterSet.Padding = new Box(6, 0);
            // The filter bar fills the top 40 pixels and the toolbar the next 40, which is why the
            // tree container starts at 80 when editing is allowed and at 40 otherwise.
            assetFilterSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            AddChild(assetFilterSet);
            
            if (mbAllowEditAssets)
            {
                // One popup instance is created here and reused by every click on the new-asset
                // button.
                CreateAssetPopup createAssetPopup = new CreateAssetPopup(ProjectPane);

                BoxGroup assetToolbar = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Left);
                mNewAssetButton = new Button(Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/CreateModel"), Anchor.Left, i18n.Common.CreateModel);
                mNewAssetButton.ClickHandler = (_button) =>
                    {
                        // Clicks are ignored until the full entry list has arrived and while
                        // disconnected, since the parent lookup and node selection below depend on
                        // populated maps.
                        if (!ProjectPane.HasReceivedProjectEntryList || !ProjectPane.Client.IsConnected)
                            return;
                        // The type and its node map are captured at click time; the map is the
                        // live dictionary, so nodes added to it later are visible when the
                        // creation callback runs.
                        ProjectEntryType type = (ProjectEntryType)assetFilterSet.SelectedButton.Tag;
                        Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[type];
                        createAssetPopup.Open(type, true, (_strAssetName, _bOpenAfterCreation, _data) =>
                            {
                                // A null name makes the callback do nothing.
                                if (_strAssetName != null)
                                {
                                    // The connection is tested again because it can drop while the
                                    // popup is open.
                                    if (ProjectPane.Client.IsConnected)
                                    {
                                        TreeView treeView = mAssetTreeViewContainer.GetChild(0) as TreeView;
                                        // Parent rule: a selected folder receives the new entry, a
                                        // selected asset makes it a sibling under that asset's
                                        // parent, and no selection puts it at the root.
                                        ushort uiParentAssetId = ProjectEntry.kuiRootEntryId;
                                        if (treeView.SelectedNode != null)
                                        {
                                            ProjectEntry selectedEntry = treeView.SelectedNode.Tag as ProjectEntry;
                                            if (selectedEntry is ProjectFolderEntry)
                                                uiParentAssetId = selectedEntry.Id;
                                            else
                                                uiParentAssetId = selectedEntry.ParentId;
                                        }
                                        ProjectPane.Client.CreateProjectEntry(uiParentAssetId, _strAssetName, type, _data,
                                            (_uiTicketId, _uiEntryId) => 
                                            {
                                                // Selecting by the returned id throws
                                                // KeyNotFoundException unless the new entry's node
                                                // is already in nodesByEntryId when this callback
                                                // runs.
                                                treeView.SelectedNode = nodesByEntryId[_uiEntryId];
                                                if (_bOpenAfterCreation)
                                                    ProjectPane.OpenAssetTab((ProjectAssetEntry)ProjectPane.Project.EntriesById[_uiEntryId]);
                                            });
                                    }
                                }
                            });
                    };
                assetToolbar.AddChild(mNewAssetButton, true);

                Button newAssetFolderButton = new Button(Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/CreateFolder"), Anchor.Left, i18n.Common.CreateAssetFolder);
                // Follows the asset creation flow, but takes the name from the shared edit box
                // popup prefilled with "Folder" and has no open-after-create option.
                newAssetFolderButton.ClickHandler = (_button) =>
                    {
                        if (!ProjectPane.HasReceivedProjectEntryList || !ProjectPane.Client.IsConnected)
                            return;
                        ProjectEntryType type = (ProjectEntryType)assetFilterSet.SelectedButton.Tag;
                        Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[type];
                        ProjectPane.Manager.EditBoxPopup.Open(i18n.Common.CreateAssetFolder, i18n.Common.Create, "Folder", null, 50, (_strFolderName) =>
                            {
                                if (_strFolderName != null)
                                {
                                    if (ProjectPane.Client.IsConnected)
                                    {
                                        TreeView treeView = mAssetTreeViewContainer.GetChild(0) as TreeView;
                                        ushort uiParentAssetId = ProjectEntry.kuiRootEntryId;
                                        if (treeView.SelectedNode != null)
                                        {
                                            ProjectEntry selectedEntry = treeView.SelectedNode.Tag as ProjectEntry;
                                            if (selectedEntry is ProjectFolderEntry)
                                                uiParentAssetId = selectedEntry.Id;
                                            else
                                                uiParentAssetId = selectedEntry.ParentId;
                                        }
                                        // The folder is created with the current filter type, and
                                        // because nodes are filed by entry type it appears only in
                                        // that type's tree.
                                        ProjectPane.Client.CreateProjectFolderEntry(uiParentAssetId, _strFolderName, type,
                                            (_uiTicketId, _uiEntryId) => 
                                            {
                                                treeView.SelectedNode = nodesByEntryId[_uiEntryId];
                                            });
                                    }
                                }
                            });
                    };
                assetToolbar.AddChild(newAssetFolderButton, true);

                Button duplicateAssetButton = new Button(Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Duplicate"), Anchor.Left, i18n.Common.DuplicateAsset);
                // Duplicating works on the selected node rather than the hovered one, does nothing
                // for folders, and prefills the edit box with the source asset's name.
                duplicateAssetButton.ClickHandler = (_button) =>
                    {
                        if (!ProjectPane.HasReceivedProjectEntryList || !ProjectPane.Client.IsConnected)
                            return;
                        ProjectEntryType type = (ProjectEntryType)assetFilterSet.SelectedButton.Tag;
                        Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[type];
                        TreeView treeView = mAssetTreeViewContainer.GetChild(0) as TreeView;
                        if (treeView.SelectedNode != null)
                        {
                            ProjectEntry entry = treeView.SelectedNode.Tag as ProjectEntry;
                            if (!(entry is ProjectFolderEntry))
                            {
                                ProjectPane.Manager.EditBoxPopup.Open(i18n.Common.DuplicateAsset, i18n.Common.Duplicate, entry.Name, null, 50,
                                    (_strAssetName) =>
                                        {
                                            if (_strAssetName != null)
                                            {
                                                if (ProjectPane.Client.IsConnected)
                                                {
                                                    ProjectPane.Client.DuplicateAsset(entry.Id, _strAssetName,
                                                        (_uiTicketId, _uiEntryId) =>
                                                        {
                                                            // Selecting the copy relies on its node already
                                                            // being in the map, as with asset creation.
                                                            treeView.SelectedNode = nodesByEntryId[_uiEntryId];
                                                        });
                                                }
                                            }
                                        });
                            }
                        }
                    };
                assetToolbar.AddChild(duplicateAssetButton, true);
                
                assetToolbar.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
                AddChild(assetToolbar);
            }

            // The three maps are created before the loop because CreateAssetTreeView fills all of
            // them for each type.
            maAssetTreeViews = new Dictionary<ProjectEntryType, TreeView>();
            maAssetTreeViewNodeDictionaries = new Dictionary<ProjectEntryType, Dictionary<ushort, TreeViewNode>>();
            maTreeViewActionButtons = new Dictionary<ProjectEntryType, Button[]>();
            // Tree views are built only for types that got a filter button, so the maps' keys
            // match the filter bar.
            foreach (Button button in lAssetFilterButtons)
            {
                ProjectEntryType entryType = (ProjectEntryType)button.Tag;
                CreateAssetTreeView(entryType, _bHasCheckboxes);
            }
            mAssetTreeViewContainer = new Group(Screen);
            // The Model tree is shown first; Model is the one type whose button is always added,
            // so this key always exists.
            mAssetTreeViewContainer.AddChild(maAssetTreeViews[ProjectEntryType.Model]);
            mAssetTreeViewContainer.AnchoredRect = AnchoredRect.CreateFull(0, (mbAllowEditAssets ? 80 : 40), 0, 0);

            AddChild(mAssetTreeViewContainer);

            // Loaded once and shared by every indicator created later.
            mIndicatorFrame = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/IndicatorFrame");

            // The wheel and label stay detached until ShowSpinningWheel attaches them; the wheel
            // is drawn at 30% of the default text colour.
            mSpinningWheel = new SpinningWheel(Screen, Screen.Style.SpinningWheel);
            mSpinningWheel.Color = Screen.Style.DefaultTextColor * 0.3f;
            mLoadProgressLabel = new Label(Screen, "");
        }

        /// <summary>
        /// Empties every tree and its id map together so no map keeps nodes that are no longer
        /// shown.
        /// </summary>
        public void ClearAssets()
        {
            foreach (TreeView treeView in maAssetTreeViews.Values)
                treeView.Nodes.Clear();
            foreach (var nodesByEntryId in maAssetTreeViewNodeDictionaries.Values)
                nodesByEntryId.Clear();
        }

        /// <summary>
        /// Testing Parent makes repeated calls harmless, and Reset runs only when the wheel is
        /// first attached.
        /// </summary>
        public void ShowSpinningWheel()
        {
            if (mSpinningWheel.Parent == null)
            {
                mSpinningWheel.Reset();
                mAssetTreeViewContainer.AddChild(mSpinningWheel);
                mAssetTreeViewContainer.AddChild(mLoadProgressLabel);
            }
        }

        /// <summary>
        /// Also clears the label and the pack counter so the next load counts from zero.
        /// </summary>
        public void HideSpinningWheel()
        {
            if (mSpinningWheel.Parent != null)
            {
                mAssetTreeViewContainer.RemoveChild(mSpinningWheel);
                mAssetTreeViewContainer.RemoveChild(mLoadProgressLabel);
                mLoadProgressLabel.Text = "";
                miLoadProgress = 0;
            }
        }

        /// <summary>
        /// Adds each pack's size to the running total: packs of 100 then 40 entries show "100" then
        /// "140".
        /// </summary>
        public void OnProjectEntryListPackReceived(List<ProjectEntry> _lProjectEntries)
        {
            miLoadProgress += _lProjectEntries.Count;
            mLoadProgressLabel.Text = miLoadProgress.ToString();
        }

        /// <summary>
        /// Rebuilds every tree from scratch: hides the progress display, clears trees and maps,
        /// then adds nodes in the collection's order.
        /// </summary>
        public void OnProjectEntryListReceived(ICollection<ProjectEntry> _lProjectEntries)
        {
            HideSpinningWheel();
            ClearAssets();

            // Wait for complete rebuild all treeview nodes to resume layout.
            foreach (TreeView treeView in maAssetTreeViews.Values)
                treeView.SuspendLayout();

            // Trashed assets are left out entirely, and entries whose type has no tree view fall
            // through TryGetValue.
            foreach (ProjectEntry projectEntry in _lProjectEntries)
            {
                ProjectAssetEntry assetEntry = projectEntry as ProjectAssetEntry;
                if (assetEntry == null || !assetEntry.IsTrashed)
                {
                    TreeView treeView;
                    if (maAssetTreeViews.TryGetValue(projectEntry.Type, out treeView))
                    {
                        TreeViewNode newNode = new TreeViewNode(treeView, projectEntry.Name, projectEntry);
                        // Any entry that is not an asset is shown as a container and starts
                        // collapsed.
                        newNode.DisplayAsContainer = newNode.Collapsed = (assetEntry == null);

                        if (projectEntry.IsLocked)
                        {
                            TreeViewIndicator lockIndicator = new TreeViewIndicator(Screen, "", ProjectPane.Manager.LockIcon, EntryIndicatorType.LockInfo);
                            lockIndicator.Frame = mIndicatorFrame;
                            lockIndicator.FrameCornerSize = siIndicatorFrameCornerSize;
                            newNode.Indicators.Insert(0, lockIndicator);
                        }

                        Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[projectEntry.Type];
                        // The node is registered before the parent lookup, so a later entry can
                        // find it as its parent.
                        nodesByEntryId[projectEntry.Id] = newNode;
                        TreeViewNode parentNode;
                        // A child is attached only if its parent's node already exists, so the
                        // collection must list parents before children; otherwise the child lands
                        // at the root. An entry whose ParentId is the root id always goes to the
                        // root.
                        if (projectEntry.ParentId != ProjectEntry.kuiRootEntryId && nodesByEntryId.TryGetValue(projectEntry.ParentId, out parentNode))
                            parentNode.Children.Add(newNode);
                        else
                            treeView.Nodes.Add(newNode);

                        // Assigned inside the loop, so only trees that received at least one entry
                        // get the remove handler here; it trashes that tree's selected entry.
                        treeView.RemoveHandler = (_treeView) => { TrashSelectedProjectEntry(_treeView); };
                    }
                }
            }

            // Rebuild done, resume TreeView layout.
            foreach (TreeView treeView in maAssetTreeViews.Values)
                treeView.ResumeLayout();
        }

        /// <summary>
        /// Trashed assets are not shown, so their additions are ignored.
        /// </summary>
        public void OnProjectEntryAdded(ProjectEntry _projectEntry)
        {
            ProjectAssetEntry assetEntry = _projectEntry as ProjectAssetEntry;
            if (assetEntry != null && assetEntry.IsTrashed)
                return;

            AddProjectEntry(_projectEntry);
        }

        /// <summary>
        /// Shared by additions and untrashing; an id already in the map is ignored so an entry
        /// never gets two nodes in its tree. Unlike the bulk rebuild, only ProjectFolderEntry nodes
        /// display as containers and new nodes are not collapsed.
        /// </summary>
        void AddProjectEntry(ProjectEntry _projectEntry)
        {
            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(_projectEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[_projectEntry.Type];
                if (!nodesByEntryId.ContainsKey(_projectEntry.Id))
                {
                    TreeViewNode newNode = new TreeViewNode(treeView, _projectEntry.Name, _projectEntry);
                    newNode.DisplayAsContainer = _projectEntry is ProjectFolderEntry;

                    if (_projectEntry.IsLocked)
                    {
                        TreeViewIndicator lockIndicator = new TreeViewIndicator(Screen, "", ProjectPane.Manager.LockIcon, EntryIndicatorType.LockInfo);
                        lockIndicator.Frame = mIndicatorFrame;
                        lockIndicator.FrameCornerSize = siIndicatorFrameCornerSize;
                        newNode.Indicators.Insert(0, lockIndicator);
                    }

                    nodesByEntryId[_projectEntry.Id] = newNode;
                    TreeViewNode parentNode;
                    // Same parent rule as the bulk rebuild: the parent must already have a node,
                    // else the entry is placed at the root.
                    if (_projectEntry.ParentId != ProjectEntry.kuiRootEntryId && nodesByEntryId.TryGetValue(_projectEntry.ParentId, out parentNode))
                        parentNode.Children.Add(newNode);
                    else
                        treeView.Nodes.Add(newNode);
                }
            }
        }

        /// <summary>
        /// Node text is read from the project model, not from _strName, so the model must already
        /// hold the new name. The id must be in EntriesById and, for a shown type, in the node map,
        /// or the indexers throw.
        /// </summary>
        public void OnProjectEntryNameChanged(ushort _uiAssetId, string _strName)
        {
            ProjectEntry projectEntry = ProjectPane.Project.EntriesById[_uiAssetId];
            ProjectAssetEntry assetEntry = projectEntry as ProjectAssetEntry;
            if (assetEntry != null && assetEntry.IsTrashed)
                return;

            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(projectEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[projectEntry.Type];
                nodesByEntryId[_uiAssetId].Text = projectEntry.Name;
            }
        }

        /// <summary>
        /// Detaches the node from its current parent or from the root list, then reinserts it at
        /// _uiInsertIndex under the entry's ParentId as read from the model, so the model must
        /// already carry the new parent.
        /// </summary>
        public void OnProjectEntryParentChanged(ushort _uiAssetId, ushort _uiParentAssetId, ushort _uiInsertIndex)
        {
            ProjectEntry projectEntry = ProjectPane.Project.EntriesById[_uiAssetId];
            ProjectAssetEntry assetEntry = projectEntry as ProjectAssetEntry;
            if (assetEntry != null && assetEntry.IsTrashed)
                return;

            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(projectEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[projectEntry.Type];
                TreeViewNode node = nodesByEntryId[_uiAssetId];

                if (node.Parent != null)
                    (node.Parent as TreeViewNode).Children.Remove(node);
                else
                    treeView.Nodes.Remove(node);

                if (projectEntry.ParentId == ProjectEntry.kuiRootEntryId)
                    treeView.Nodes.Insert(_uiInsertIndex, node);
                else
                    nodesByEntryId[projectEntry.ParentId].Children.Insert(_uiInsertIndex, node);
            }
        }

        /// <summary>
        /// Takes an asset out of view: notifies the check handler if the node is checked, drops its
        /// subscriber count, detaches the node and forgets its id.
        /// </summary>
        public void OnAssetTrashed(ushort _uiAssetId)
        {
            ProjectEntry projectEntry;
            if (!ProjectPane.Project.EntriesById.TryGetValue(_uiAssetId, out projectEntry))
                return;
            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(projectEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[projectEntry.Type];
                TreeViewNode node = nodesByEntryId[_uiAssetId];
                // Make sure trashed asset is unchecked.
                if (node.CheckBoxState == CheckBoxState.Checked)
                    AssetCheckHandler((ProjectAssetEntry)projectEntry, false);
                // Remove subscription info indicator.
                if (node.Indicators.Count > 0)
                {
                    // Find returns null when no count indicator exists, and removing null from the
                    // list then has nothing to remove.
                    TreeViewIndicator subscriptionInfoIndicator = node.Indicators.Find(x => (EntryIndicatorType)x.Tag == EntryIndicatorType.SubscriptionInfo);
                    node.Indicators.Remove(subscriptionInfoIndicator);
                }
                // Remove node from tree.
                TreeViewNode parentNode = node.Parent as TreeViewNode;
                if (parentNode != null)
                    parentNode.Children.Remove(node);
                else
                    treeView.Nodes.Remove(node);
                // Removing the id keeps the map in step with the tree; untrashing later builds a
                // fresh node through AddProjectEntry.
                nodesByEntryId.Remove(_uiAssetId);
            }
        }

        /// <summary>
        /// Shows the entry again through AddProjectEntry, which also skips it if a node for the id
        /// already exists.
        /// </summary>
        public void OnAssetUntrashed(ushort _uiAssetId)
        {
            ProjectEntry projectEntry;
            if (!ProjectPane.Project.EntriesById.TryGetValue(_uiAssetId, out projectEntry))
                return;

            AddProjectEntry(projectEntry);
        }

        /// <summary>
        /// Trashed assets return early because OnAssetTrashed already removed their nodes; folders
        /// skip the check handler, which only takes assets.
        /// </summary>
        public void OnProjectEntryDeleted(ushort _uiEntryId)
        {
            ProjectEntry projectEntry;
            if (!ProjectPane.Project.EntriesById.TryGetValue(_uiEntryId, out projectEntry))
                return;
            ProjectAssetEntry assetEntry = projectEntry as ProjectAssetEntry;
            if (assetEntry != null && assetEntry.IsTrashed)
                return;

            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(projectEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[projectEntry.Type];

                TreeViewNode node = nodesByEntryId[_uiEntryId];
                // Uncheck node if checked.
                if (projectEntry is ProjectAssetEntry && node.CheckBoxState == CheckBoxState.Checked)
                    AssetCheckHandler((ProjectAssetEntry)projectEntry, false);
                // Remove node from tree.
                TreeViewNode parentNode = node.Parent as TreeViewNode;
                if (parentNode != null)
                    parentNode.Children.Remove(node);
                else
                    treeView.Nodes.Remove(node);
                nodesByEntryId.Remove(_uiEntryId);
            }
        }

        public void OnProjectEntryLockUpdated(ushort _uiEntryId, bool _bIsLocked)
        {
            ProjectEntry projectEntry;
            if (!ProjectPane.Project.EntriesById.TryGetValue(_uiEntryId, out projectEntry))
                return;
            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(projectEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[projectEntry.Type];

                TreeViewNode node = nodesByEntryId[_uiEntryId];

                // A folder with children counts as not trashable, the same rule the hover handler
                // uses, so the trash button stays hidden for it.
                bool bTrashable = true;
                ProjectFolderEntry folderEntry = projectEntry as ProjectFolderEntry;
                if (folderEntry != null && folderEntry.Children.Count > 0)
                    bTrashable = false;

                // Only the hovered node has its buttons on screen, so they are rebuilt only when
                // the changed entry is the hovered one; the lock indicator is updated either way.
                if (treeView.HoveredNode == node)
                    UpdateActionButtons(treeView, projectEntry.Type, bTrashable, _bIsLocked);

                UpdateLockIndicator(node, _bIsLocked);
            }
        }

        /// <summary>
        /// Sets the shown subscriber count to the list's length, creating the indicator if it is
        /// missing; an empty list still yields an indicator reading "0". The direct cast requires
        /// the id to belong to an asset in EntriesById.
        /// </summary>
        public void OnProjectEntrySubscriberListReceived(ushort _uiAssetId, List<ushort> _lSubscribers)
        {
            ProjectAssetEntry assetEntry = (ProjectAssetEntry)ProjectPane.Project.EntriesById[_uiAssetId];
            if (assetEntry.IsTrashed)
                return;

            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(assetEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[assetEntry.Type];

                TreeViewNode node = nodesByEntryId[_uiAssetId];
                TreeViewIndicator subscriptionInfoIndicator = node.Indicators.Find(x => (EntryIndicatorType)x.Tag == EntryIndicatorType.SubscriptionInfo);
                if (subscriptionInfoIndicator == null)
                {
                    subscriptionInfoIndicator = new TreeViewIndicator(node.Screen, _lSubscribers.Count.ToString(), null,
                                                                             EntryIndicatorType.SubscriptionInfo);
                    subscriptionInfoIndicator.Frame = mIndicatorFrame;
                    subscriptionInfoIndicator.FrameCornerSize = siIndicatorFrameCornerSize;
                    node.Indicators.Add(subscriptionInfoIndicator);
                }
                else
                    subscriptionInfoIndicator.Text = _lSubscribers.Count.ToString();
            }
        }

        /// <summary>
        /// The count lives only in the indicator's text: with no indicator it starts at "1",
        /// otherwise the text is parsed and incremented, so "2" becomes "3". _uiMemberId is not
        /// read.
        /// </summary>
        public void OnProjectEntrySubscribed(ushort _uiAssetId, ushort _uiMemberId)
        {
            ProjectAssetEntry assetEntry = (ProjectAssetEntry)ProjectPane.Project.EntriesById[_uiAssetId];
            if (assetEntry.IsTrashed)
                return;

            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(assetEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[assetEntry.Type];

                TreeViewNode node = nodesByEntryId[_uiAssetId];
                TreeViewIndicator subscriptionInfoIndicator = node.Indicators.Find(x => (EntryIndicatorType)x.Tag == EntryIndicatorType.SubscriptionInfo);
                if (subscriptionInfoIndicator == null)
                {
                    subscriptionInfoIndicator = new TreeViewIndicator(node.Screen, "1", null, EntryIndicatorType.SubscriptionInfo);
                    subscriptionInfoIndicator.Frame = mIndicatorFrame;
                    subscriptionInfoIndicator.FrameCornerSize = siIndicatorFrameCornerSize;
                    node.Indicators.Add(subscriptionInfoIndicator);
                }
                else
                    subscriptionInfoIndicator.Text = (int.Parse(subscriptionInfoIndicator.Text) + 1).ToString();
            }
        }

        /// <summary>
        /// Parses and decrements the count, removing the indicator once it reaches zero or below:
        /// "1" drops the indicator while "3" becomes "2"; with no indicator nothing changes.
        /// </summary>
        public void OnProjectEntryUnsubscribed(ushort _uiAssetId, ushort _uiMemberId)
        {
            ProjectAssetEntry assetEntry = (ProjectAssetEntry)ProjectPane.Project.EntriesById[_uiAssetId];
            if (assetEntry.IsTrashed)
                return;

            TreeView treeView;
            if (maAssetTreeViews.TryGetValue(assetEntry.Type, out treeView))
            {
                Dictionary<ushort, TreeViewNode> nodesByEntryId = maAssetTreeViewNodeDictionaries[assetEntry.Type];
                
                TreeViewNode node = nodesByEntryId[_uiAssetId];
                TreeViewIndicator subscriptionInfoIndicator = node.Indicators.Find(x => (EntryIndicatorType)x.Tag == EntryIndicatorType.SubscriptionInfo);
                if (subscriptionInfoIndicator != null)
                {
                    int iSubscriberCount = int.Parse(subscriptionInfoIndicator.Text) - 1;
                    if (iSubscriberCount <= 0)
                        node.Indicators.Remove(subscriptionInfoIndicator);
                    else
                        subscriptionInfoIndicator.Text = iSubscriberCount.ToString();
                }
            }
        }

        /// <summary>
        /// Applies a check state to an entry and, for folders, to every descendant. The handler
        /// fires only for assets whose state actually changes: checking a folder holding one
        /// checked and one unchecked script notifies only for the unchecked one. Recursion into
        /// children continues even when the folder was already in the requested state, and every
        /// descendant must have a node in its type's map.
        /// </summary>
        void RecurseAssetCheckHandler(ProjectEntry _entry, bool _checked)
        {
            bool bCheckState = (maAssetTreeViewNodeDictionaries[_entry.Type][_entry.Id].CheckBoxState == CheckBoxState.Checked);
            if (bCheckState != _checked)
            {
                maAssetTreeViewNodeDictionaries[_entry.Type][_entry.Id].CheckBoxState = (_checked ? CheckBoxState.Checked : CheckBoxState.Unchecked);
                if (_entry is ProjectAssetEntry)
                    AssetCheckHandler((ProjectAssetEntry)_entry, _checked);
            }
            if (_entry is ProjectFolderEntry)
            {
                foreach (ProjectEntry child in ((ProjectFolderEntry)_entry).Children)
                    RecurseAssetCheckHandler(child, _checked);
            }   
        }

        /// <summary>
        /// Builds one tree view and registers it, an empty id map and its action buttons under
        /// _type, then wires open, select, optional check and, when editing is allowed,
        /// drag-and-drop callbacks.
        /// </summary>
        void CreateAssetTreeView(ProjectEntryType _type, bool _bHasCheckboxes)
        {
            TreeView treeView = new TreeView(Screen);
            maAssetTreeViews[_type] = treeView;
            maAssetTreeViewNodeDictionaries[_type] = new Dictionary<ushort,TreeViewNode>();

            treeView.HasCheckBoxes = _bHasCheckboxes;
            if (treeView.HasCheckBoxes)
            {
                // While disconnected, returns false before touching any check state; otherwise
                // propagates the new state to descendants and returns true.
                treeView.NodeCheckStateChangedHandler = (_node, _status) =>
                {
                    ProjectEntry entry = (ProjectEntry)_node.Tag;
                    if (!ProjectPane.Client.IsConnected)
                        return false;
                    RecurseAssetCheckHandler(entry, (_status == CheckBoxState.Checked));
                    return true;
                };
            }
            treeView.ValidateHandler = (e) =>
            {
                if (EntryOpenHandler != null)
                    EntryOpenHandler((ProjectEntry)treeView.SelectedNode.Tag);
            };
            if (mbAllowEditAssets)
                treeView.DragNDropHandler = HandleProjectEntryDND;
            treeView.SelectHandler = (e) =>
            {
                if (EntrySelectHandler != null)
                {
                    if (treeView.SelectedNode != null)
                        EntrySelectHandler((ProjectEntry)treeView.SelectedNode.Tag);
                    else
                        EntrySelectHandler(null);
                }
            };

            // Buttons are stored by EntryActionButton index so UpdateActionButtons can pick them
            // without searching.
            Button[] lTreeViewActionButtons = new Button[(int)EntryActionButton.Count];
            maTreeViewActionButtons[_type] = lTreeViewActionButtons;

            Button renameButton = null, trashButton = null, lockButton = null;
            // Each button acts on the tree's hovered node when clicked; all three start in
            // ActionButtons and are replaced by UpdateActionButtons on hover.
            renameButton = new Button(Screen, ProjectPane.Manager.RenameIconStyle, "", ProjectPane.Manager.RenameIcon, Anchor.Left, i18n.Common.Rename);
            renameButton.Padding = new Box(0);
            renameButton.ClickHandler = (e) =>
            {
                RenameProjectEntry(treeView);
            };
            treeView.ActionButtons.Add(renameButton);
            lTreeViewActionButtons[(int)EntryActionButton.Rename] = renameButton;

            trashButton = new Button(Screen, ProjectPane.Manager.TrashIconStyle, "", ProjectPane.Manager.TrashIcon, Anchor.Left, i18n.Common.Trash);
            trashButton.Padding = new Box(0);
            trashButton.ClickHandler = (e) =>
            {
                TrashProjectEntry(treeView);
            };
            treeView.ActionButtons.Add(trashButton);
            lTreeViewActionButtons[(int)EntryActionButton.Trash] = trashButton;

            lockButton = new Button(Screen, ProjectPane.Manager.LockIconStyle, "", ProjectPane.Manager.LockIcon, Anchor.Left, i18n.Common.Lock);
            lockButton.Padding = new Box(0);
            lockButton.ClickHandler = (e) =>
            {
                ToggleProjectEntryLock(treeView);
            };
            treeView.ActionButtons.Add(lockButton);
            lTreeViewActionButtons[(int)EntryActionButton.Lock] = lockButton;


            // On each hover, decides whether the hovered entry can be trashed, meaning any entry
            // except a folder with children, and rebuilds the visible buttons for it.
            treeView.HoverHandler = (e) =>
            {
                ProjectEntry entry = (ProjectEntry)treeView.HoveredNode.Tag;
                bool bTrashable = true;
                ProjectFolderEntry folderEntry = entry as ProjectFolderEntry;
                if (folderEntry != null && folderEntry.Children.Count > 0)
                    bTrashable = false;

                UpdateActionButtons(treeView, entry.Type, bTrashable, entry.IsLocked);
            };
        }

        /// <summary>
        /// Rebuilds the shown buttons from scratch, showing none if editing is off or the local
        /// member lacks CanEditAssets. A locked entry shows only the unlock button, and only to
        /// members who can manage locked assets; an unlocked one shows rename, trash when allowed,
        /// and lock for those members. The single lock button per type is restyled to act as either
        /// lock or unlock.
        /// </summary>
        void UpdateActionButtons(TreeView _treeView, ProjectEntryType _entryType, bool _bTrashable, bool _bIsLocked)
        {
            _treeView.ActionButtons.Clear();
            if (!mbAllowEditAssets || !ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanEditAssets)
                return;
            Button lockButton = maTreeViewActionButtons[_entryType][(int)EntryActionButton.Lock];
            if (_bIsLocked)
            {
                if (ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanManageLockedAssets)
                {
                    lockButton.Style = ProjectPane.Manager.UnlockIconStyle;
                    lockButton.Icon = ProjectPane.Manager.UnlockIcon;
                    lockButton.TooltipText = i18n.Common.Unlock;
                    _treeView.ActionButtons.Add(lockButton);
                }
            }
            else
            {
                _treeView.ActionButtons.Add(maTreeViewActionButtons[_entryType][(int)EntryActionButton.Rename]);
                if (_bTrashable)
                    _treeView.ActionButtons.Add(maTreeViewActionButtons[_entryType][(int)EntryActionButton.Trash]);

                if (ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanManageLockedAssets)
                {
                    lockButton.Style = ProjectPane.Manager.LockIconStyle;
                    lockButton.Icon = ProjectPane.Manager.LockIcon;
                    lockButton.TooltipText = i18n.Common.Lock;
                    _treeView.ActionButtons.Add(lockButton);
                }
            }
        }

        /// <summary>
        /// Removes the lock indicator when unlocked, or inserts one at index 0 when locked and none
        /// exists, so the lock icon sits before the subscriber count, which is always appended at
        /// the end.
        /// </summary>
        void UpdateLockIndicator(TreeViewNode _treeViewNode, bool _bIsLocked)
        {
            if (!_bIsLocked)
            {
                TreeViewIndicator lockIndicator = _treeViewNode.Indicators.Find(x => (EntryIndicatorType)x.Tag == EntryIndicatorType.LockInfo);
                _treeViewNode.Indicators.Remove(lockIndicator);
            }
            else
            {
                TreeViewIndicator lockIndicator = _treeViewNode.Indicators.Find(x => (EntryIndicatorType)x.Tag == EntryIndicatorType.LockInfo);
                if (lockIndicator == null)
                {
                    lockIndicator = new TreeViewIndicator(Screen, "", ProjectPane.Manager.LockIcon, EntryIndicatorType.LockInfo);
                    lockIndicator.Frame = mIndicatorFrame;
                    lockIndicator.FrameCornerSize = siIndicatorFrameCornerSize;
                    _treeViewNode.Indicators.Insert(0, lockIndicator);
                }
            }
        }

        /// <summary>
        /// Turns a drop into a parent-change request: onto a folder moves the entry inside it at
        /// _iIndex, onto an asset does nothing, and onto no node moves it to the root. It returns
        /// false in every case, and the local tree is rearranged only in
        /// OnProjectEntryParentChanged.
        /// </summary>
        bool HandleProjectEntryDND(TreeViewNode _source, TreeViewNode _target, int _iIndex)
        {
            if (!ProjectPane.Client.IsConnected)
                return false;

            ProjectEntry sourceEntry = (ProjectEntry)_source.Tag;
            if (_target != null)
            {
                ProjectEntry targetEntry = (ProjectEntry)_target.Tag;
                if (targetEntry is ProjectFolderEntry)
                    ProjectPane.Client.SetProjectEntryParent(sourceEntry.Id, targetEntry.Id, (ushort)_iIndex);
            }
            else
                ProjectPane.Client.SetProjectEntryParent(sourceEntry.Id, ProjectEntry.kuiRootEntryId, (ushort)_iIndex);
            return false;
        }

        /// <summary>
        /// Rename, trash and lock act on the hovered node because their buttons appear for it; the
        /// new name is sent only if one is given and the client is still connected when the popup
        /// closes.
        /// </summary>
        void RenameProjectEntry(TreeView _assetTreeView)
        {
            if (!ProjectPane.Client.IsConnected || _assetTreeView.HoveredNode == null)
                return;
            ProjectEntry entry = (ProjectEntry)_assetTreeView.HoveredNode.Tag;
            ProjectPane.Manager.EditBoxPopup.Open(i18n.Common.RenameAsset, i18n.Common.Rename, entry.Name, null, 50,
                (_strNewName) =>
                {
                    if (_strNewName != null)
                    {
                        if (ProjectPane.Client.IsConnected)
                            ProjectPane.Client.SetProjectEntryName(entry.Id, _strNewName);
                    }
                });
        }

        /// <summary>
        /// Assets can always be trashed but folders only when empty; confirmation goes through the
        /// shared message popup, which must be set up before it is opened.
        /// </summary>
        void TrashProjectEntry(TreeView _assetTreeView)
        {
            if (!ProjectPane.Client.IsConnected || _assetTreeView.HoveredNode == null)
                return;
            ProjectEntry entry = (ProjectEntry)_assetTreeView.HoveredNode.Tag;
            ProjectAssetEntry assetEntry = entry as ProjectAssetEntry;
            if (assetEntry != null || ((ProjectFolderEntry)entry).Children.Count == 0)
            {
                ProjectPane.Manager.MessagePopup.Setup(i18n.Common.TrashAsset, string.Format(i18n.Common.AreYouSureTrashAsset, entry.Name), i18n.Common.Trash, NuclearWinter.i18n.Common.Cancel,
                    (_bTrashed) =>
                    {
                        if (_bTrashed)
                        {
                            if (ProjectPane.Client.IsConnected)
                            {
                                // In the project whose GUID matches the first featured project,
                                // members without CanDeleteAssets have each confirmation counted
                                // in ProjectPane.siCommunityHubTrashedAssets; the counter is
                                // raised before the test, so the sixth such confirmation and every
                                // later one send nothing.
                                if (ProjectPane.Project.GUID == ProjectListEntry.FeaturedProjects[0].Address.ProjectGUID &&
                                    !ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanDeleteAssets)
                                {
                                    ProjectPane.siCommunityHubTrashedAssets++;
                                    if (ProjectPane.siCommunityHubTrashedAssets > 5)
                                        return;
                                }
                                // Assets are sent to TrashAsset, while folders, empty by the test
                                // above, are sent to DeleteProjectEntry.
                                if (entry is ProjectAssetEntry)
                                    ProjectPane.Client.TrashAsset(entry.Id);
                                else
                                    ProjectPane.Client.DeleteProjectEntry(entry.Id);
                            }
                        }
                    });
                ProjectPane.Manager.MessagePopup.Open(600, 250);
            }
        }

        /// <summary>
        /// Same confirmation and limit as TrashProjectEntry, but it targets the selected node; it
        /// is reached through each tree's RemoveHandler.
        /// </summary>
        void TrashSelectedProjectEntry(TreeView _assetTreeView)
        {
            if (!ProjectPane.Client.IsConnected || _assetTreeView.SelectedNode == null)
                return;
            ProjectEntry entry = (ProjectEntry)_assetTreeView.SelectedNode.Tag;
            ProjectAssetEntry assetEntry = entry as ProjectAssetEntry;
            if (assetEntry != null || ((ProjectFolderEntry)entry).Children.Count == 0)
            {
                ProjectPane.Manager.MessagePopup.Setup(i18n.Common.TrashAsset, string.Format(i18n.Common.AreYouSureTrashAsset, entry.Name), i18n.Common.Trash, NuclearWinter.i18n.Common.Cancel,
                    (_bTrashed) =>
                    {
                        if (_bTrashed)
                        {
                            if (ProjectPane.Client.IsConnected)
                            {
                                if (ProjectPane.Project.GUID == ProjectListEntry.FeaturedProjects[0].Address.ProjectGUID &&
                                    !ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanDeleteAssets)
                                {
                                    ProjectPane.siCommunityHubTrashedAssets++;
                                    if (ProjectPane.siCommunityHubTrashedAssets > 5)
                                        return;
                                }
                                if (entry is ProjectAssetEntry)
                                    ProjectPane.Client.TrashAsset(entry.Id);
                                else
                                    ProjectPane.Client.DeleteProjectEntry(entry.Id);
                            }
                        }
                    });
                ProjectPane.Manager.MessagePopup.Open(600, 250);
            }
        }

        /// <summary>
        /// Requests the opposite of the entry's current lock state; indicators and buttons change
        /// only when OnProjectEntryLockUpdated is later called.
        /// </summary>
        void ToggleProjectEntryLock(TreeView _assetTreeView)
        {
            if (!ProjectPane.Client.IsConnected || _assetTreeView.HoveredNode == null)
                return;
            ProjectEntry entry = (ProjectEntry)_assetTreeView.HoveredNode.Tag;
            ProjectPane.Client.SetProjectEntryLock(entry.Id, !entry.IsLocked);
        }
    }
}
