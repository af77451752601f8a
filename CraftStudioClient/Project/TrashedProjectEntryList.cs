/*
 * Lists the project's trashed assets in one tree view per entry type, with a row of radio buttons
 * choosing which tree sits in the container below. Entries that are not ProjectAssetEntry are kept
 * too and shown as containers, so trashed assets can sit under them. A full entry list from the
 * client rebuilds every tree, and add, rename, reparent, trash, untrash and delete notifications
 * patch them. Each type has a dictionary from entry id to tree node, which must stay in step with
 * the tree because every patch finds nodes and parents through it. Hovering a node shows restore
 * and delete buttons when the member may delete assets; these ask the client to untrash or, after
 * a confirmation popup, delete the entry.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using CraftStudio.Panes;
using CraftStudioCommon;

namespace CraftStudio.Project
{
    class TrashedProjectEntryList : Group
    {
        // States
        private enum EntryActionButton
        {
            Restore,
            Delete,

            Count
        }


        // Public attributes
        public ProjectPane ProjectPane { get; private set; }
        /// <summary>
        /// Called when the filter changes, after the old tree is removed and before the new one is
        /// inserted.
        /// </summary>
        public System.Action AssetFilterChangeHandler;
        public System.Action<ProjectEntry> EntrySelectHandler;


        // Private attributes
        private Group mAssetTreeViewContainer;
        private Dictionary<ProjectEntryType, TreeView> maAssetTreeViews;
        private Dictionary<ProjectEntryType, Button[]> maTreeViewActionButtons;
        /// <summary>
        /// Per entry type, maps entry id to its tree node; used to find parents when adding and the
        /// node to rename, move or remove.
        /// </summary>
        private Dictionary<ProjectEntryType, Dictionary<ushort, TreeViewNode>> maAssetTreeViewNodeDictionaries;
        private SpinningWheel mSpinningWheel;
        private Label mLoadProgressLabel;
        /// <summary>
        /// Number of entries received in list packs since the spinning wheel was last hidden.
        /// </summary>
        private int miLoadProgress;


        public TrashedProjectEntryList(ProjectPane _projectPane, Screen _screen)
            : base(_screen)
        {
            ProjectPane = _projectPane;

            // Create UI
            {
                // Each button's Tag holds its entry type, which the click handler uses to pick the
                // tree to show.
                List<Button> buttons = new List<Button>();
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.Model], Anchor.Start, i18n.Common.Models, ProjectEntryType.Model));
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.ModelAnimation], Anchor.Start, i18n.Common.ModelAnimations, ProjectEntryType.ModelAnimation));
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.Map], Anchor.Start, i18n.Common.Maps, ProjectEntryType.Map));
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.TileSet], Anchor.Start, i18n.Common.TileSets, ProjectEntryType.TileSet));
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.Scene], Anchor.Start, i18n.Common.Scenes, ProjectEntryType.Scene));
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.Script], Anchor.Start, i18n.Common.Scripts, ProjectEntryType.Script));
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.Document], Anchor.Start, i18n.Common.Documents, ProjectEntryType.Document));
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.Sound], Anchor.Start, i18n.Common.Sounds, ProjectEntryType.Sound));
                buttons.Add(new Button(Screen, "", _projectPane.Manager.AssetIcons[ProjectEntryType.Font], Anchor.Start, i18n.Common.Fonts, ProjectEntryType.Font));

                RadioButtonSet assetFilterSet = new RadioButtonSet(Screen, buttons, true);
                assetFilterSet.ClickHandler = (RadioButtonSet _set, int _iSelectedButtonIndex) =>
                    {
                        ProjectEntryType eType = (ProjectEntryType)(assetFilterSet.Buttons[_iSelectedButtonIndex].Tag);
                        // Child 0 is always the current tree view: trees go in at index 0, while
                        // the spinning wheel and its label are appended after it.
                        mAssetTreeViewContainer.RemoveChild(mAssetTreeViewContainer.GetChild(0));
                        if(AssetFilterChangeHandler != null)
                            AssetFilterChangeHandler();
                        mAssetTreeViewContainer.AddChild(maAssetTreeViews[eType], 0);
                    };
                assetFilterSet.Padding = new Box(6, 0);
                // The filter row is 40 pixels tall, matching the top offset of the tree container
                // below.
                assetFilterSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
                AddChild(assetFilterSet);
            }

            // Init dictionaries
            maAssetTreeViews = new Dictionary<ProjectEntryType, TreeView>();
            maAssetTreeViewNodeDictionaries = new Dictionary<ProjectEntryType, Dictionary<ushort, TreeViewNode>>();
            maTreeViewActionButtons = new Dictionary<ProjectEntryType, Button[]>();

            // Per type components
            CreateAssetTreeView(ProjectEntryType.Model);
            CreateAssetTreeView(ProjectEntryType.ModelAnimation);
            CreateAssetTreeView(ProjectEntryType.Map);
            CreateAssetTreeView(ProjectEntryType.TileSet);
            CreateAssetTreeView(ProjectEntryType.Scene);
            CreateAssetTreeView(ProjectEntryType.Script);
            CreateAssetTreeView(ProjectEntryType.Document);
            CreateAssetTreeView(ProjectEntryType.Sound);
            CreateAssetTreeView(ProjectEntryType.Font);

            // Create asset tree view container
            mAssetTreeViewContainer = new Group(Screen);
            mAssetTreeViewContainer.AddChild(maAssetTreeViews[ProjectEntryType.Model]);
            mAssetTreeViewContainer.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
            AddChild(mAssetTreeViewContainer);

            // Init spinning wheel
            mSpinningWheel = new SpinningWheel(Screen, Screen.Style.SpinningWheel);
            // Drawn at 30% of the default text colour.
            mSpinningWheel.Color = Screen.Style.DefaultTextColor * .3f;

            // Init load progress label
            mLoadProgressLabel = new Label(Screen, "", Anchor.Start);
        }


        /// <summary>
        /// Trees and id dictionaries are cleared together so that lookups by id never find a node
        /// that is no longer shown.
        /// </summary>
        public void ClearAssets()
        {
            foreach (TreeView treeView in maAssetTreeViews.Values)
            {
                treeView.Nodes.Clear();
            }
            foreach (Dictionary<ushort, TreeViewNode> dic in maAssetTreeViewNodeDictionaries.Values)
            {
                dic.Clear();
            }
        }


        public void ShowSpinningWheel()
        {
            // Checking Parent keeps repeat calls from adding the wheel and label twice.
            if (mSpinningWheel.Parent == null)
            {
                mSpinningWheel.Reset();
                mAssetTreeViewContainer.AddChild(mSpinningWheel);
                mAssetTreeViewContainer.AddChild(mLoadProgressLabel);
            }
        }
        /// <summary>
        /// Also clears the label and counter, so the next load counts from zero.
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


        public void OnProjectEntryListPackReceived(List<ProjectEntry> _lProjectEntries)
        {
            // Running total of entries received so far: packs of 50 and then 30 show "50" and then
            // "80".
            miLoadProgress += _lProjectEntries.Count;
            mLoadProgressLabel.Text = miLoadProgress.ToString();
        }


        public void OnProjectEntryListReceived(List<ProjectEntry> _lProjectEntries)
        {
            // A full list replaces everything, so the loading display and all existing nodes are
            // cleared first.
            HideSpinningWheel();
            ClearAssets();

            foreach (ProjectEntry entry in _lProjectEntries)
            {
                ProjectAssetEntry asset = entry as ProjectAssetEntry;
                // Untrashed assets are skipped; trashed assets and every entry that is not an
                // asset are kept.
                if (asset == null || asset.IsTrashed)
                {
                    TreeView assetTreeView;
                    // Entries of a type with no tree view are left out.
                    if (maAssetTreeViews.TryGetValue(entry.Type, out assetTreeView))
                    {
                        TreeViewNode node = new TreeViewNode(assetTreeView, entry.Name, entry);
                        node.DisplayAsContainer = (asset == null);
                        Dictionary<ushort, TreeViewNode> dictionary = maAssetTreeViewNodeDictionaries[entry.Type];
                        dictionary[entry.Id] = node;

                        TreeViewNode parentNode;
                        // A ParentId of 65535 puts the node at the root. A parent not yet in the
                        // dictionary does too, so children listed before their parent end up at
                        // the root.
                        if (entry.ParentId != 65535 && dictionary.TryGetValue(entry.ParentId, out parentNode))
                        {
                            parentNode.Children.Add(node);
                        }

                        else
                        {
                            assetTreeView.Nodes.Add(node);
                        }
                    }
                }
            }
        }


        public void OnProjectEntryAdded(ProjectEntry _projectEntry)
        {
            // Make sure that this asset is trashed
            if (!(_projectEntry is ProjectAssetEntry) || (_projectEntry as ProjectAssetEntry).IsTrashed)
            {
                AddProjectEntry(_projectEntry);
            }
        }
        /// <summary>
        /// Adds a node for the entry unless its id already has one, so repeated add or trash
        /// notifications for the same entry do nothing.
        /// </summary>
        private void AddProjectEntry(ProjectEntry _projectEntry)
        {
            TreeView assetTreeView;
            if (maAssetTreeViews.TryGetValue(_projectEntry.Type, out assetTreeView))
            {
                Dictionary<ushort, TreeViewNode> dictionary = maAssetTreeViewNodeDictionaries[_projectEntry.Type];
                if (!dictionary.ContainsKey(_projectEntry.Id))
                {
                    TreeViewNode node = new TreeViewNode(assetTreeView, _projectEntry.Name, _projectEntry);
                    // Unlike the full-list rebuild, the container look here depends on the entry
                    // being a ProjectFolderEntry.
                    node.DisplayAsContainer = (_projectEntry is ProjectFolderEntry);
                    dictionary[_projectEntry.Id] = node;

                    TreeViewNode parentNode;
                    if (_projectEntry.ParentId != 65535 && dictionary.TryGetValue(_projectEntry.ParentId, out parentNode))
                    {
                        parentNode.Children.Add(node);
                    }
                    else
                    {
                        assetTreeView.Nodes.Add(node);
                    }
                }
            }
        }
        /// <summary>
        /// The displayed name is read from the project's entry rather than from _strName, so the
        /// project must already hold the new name when this runs.
        /// </summary>
        public void OnProjectEntryNameChanged(ushort _uiAssetId, string _strName)
        {
            ProjectEntry entry = ProjectPane.Project.EntriesById[_uiAssetId];
            if (!(entry is ProjectAssetEntry) || (entry as ProjectAssetEntry).IsTrashed)
            {
                Dictionary<ushort, TreeViewNode> dictionary;
                if (maAssetTreeViewNodeDictionaries.TryGetValue(entry.Type, out dictionary))
                {
                    TreeViewNode node = dictionary[_uiAssetId];
                    node.Text = entry.Name;
                }
            }
        }
        /// <summary>
        /// Only entries that are not assets are moved; the node is detached from its current place
        /// and re-added under the entry's ParentId.
        /// </summary>
        public void OnProjectEntryParentChanged(ushort _uiAssetId, ushort _uiParentAssetId, ushort _uiInsertIndex)
        {
            ProjectEntry entry = ProjectPane.Project.EntriesById[_uiAssetId];
            if (entry is ProjectAssetEntry)
                return;

            TreeView assetTreeView;
            if (maAssetTreeViews.TryGetValue(entry.Type, out assetTreeView))
            {
                Dictionary<ushort, TreeViewNode> dictionary = maAssetTreeViewNodeDictionaries[entry.Type];

                TreeViewNode node = dictionary[_uiAssetId];
                TreeViewNode parentNode;
                if (node.Parent != null)
                {
                    parentNode = node.Parent as TreeViewNode;
                    parentNode.Children.Remove(node);
                }
                else
                {
                    assetTreeView.Nodes.Remove(node);
                }

                // The new parent is read from the project's entry, so it must already hold the new
                // ParentId when this runs.
                if (entry.ParentId == 65535)
                {
                    assetTreeView.Nodes.Add(node);
                }
                else
                {
                    // The parent must already have a node in this type's dictionary for this
                    // lookup to succeed.
                    parentNode = dictionary[entry.ParentId];
                    parentNode.Children.Add(node);
                }
            }
        }
        /// <summary>
        /// A freshly trashed asset now belongs in this list; ids unknown to the project are
        /// ignored.
        /// </summary>
        public void OnAssetTrashed(ushort _uiAssetId)
        {
            ProjectEntry entry;
            if (!ProjectPane.Project.EntriesById.TryGetValue(_uiAssetId, out entry)) return;

            AddProjectEntry(entry);
        }
        /// <summary>
        /// An asset that leaves the trash is taken out of the list.
        /// </summary>
        public void OnAssetUntrashed(ushort _uiAssetId)
        {
            ProjectEntry entry;
            if (!ProjectPane.Project.EntriesById.TryGetValue(_uiAssetId, out entry)) return;

            RemoveProjectEntry(entry);
        }
        public void OnProjectEntryDeleted(ushort _uiEntryId)
        {
            ProjectEntry entry;
            if (!ProjectPane.Project.EntriesById.TryGetValue(_uiEntryId, out entry)) return;

            // Make sure that this asset is trashed
            if (!(entry is ProjectAssetEntry) || (entry as ProjectAssetEntry).IsTrashed)
            {
                RemoveProjectEntry(entry);
            }
        }
        /// <summary>
        /// Detaches the entry's node, forgets its id, and moves its direct children to the root.
        /// For example, removing a folder that holds a trashed script leaves the script at the top
        /// of the tree. The children stay in the dictionary, so later updates still find them by
        /// id.
        /// </summary>
        private void RemoveProjectEntry(ProjectEntry _entry)
        {
            TreeView assetTreeView;
            if (maAssetTreeViews.TryGetValue(_entry.Type, out assetTreeView))
            {
                Dictionary<ushort, TreeViewNode> dictionary = maAssetTreeViewNodeDictionaries[_entry.Type];

                // Remove node from tree view
                TreeViewNode node = dictionary[_entry.Id];
                TreeViewNode parentNode = node.Parent as TreeViewNode;
                if (parentNode != null)
                {
                    parentNode.Children.Remove(node);
                }
                else
                {
                    assetTreeView.Nodes.Remove(node);
                }

                // Remove node from dictionary
                dictionary.Remove(_entry.Id);

                // Move node children to the root of the tree view
                List<TreeViewNode> children = new List<TreeViewNode>(node.Children);
                node.Children.Clear();
                foreach (TreeViewNode child in children)
                {
                    // Parent is reset so each child no longer points at the removed node before it
                    // joins the root.
                    child.Parent = null;
                    assetTreeView.Nodes.Add(child);
                }
            }
        }


        /// <summary>
        /// Lock changes do not alter this list.
        /// </summary>
        public void OnProjectEntryLockUpdated(ushort _uiEntryId, bool _bIsLocked)
        {
        }


        /// <summary>
        /// Builds one type's tree view and id dictionary, plus its select and hover handlers and
        /// its restore and delete buttons. The constructor calls it once for each type.
        /// </summary>
        private void CreateAssetTreeView(ProjectEntryType _type)
        {
            TreeView treeView = new TreeView(Screen);
            maAssetTreeViews[_type] = treeView;

            Dictionary<ushort, TreeViewNode> nodeDictionary = new Dictionary<ushort, TreeViewNode>();
            maAssetTreeViewNodeDictionaries[_type] = nodeDictionary;

            // Create callbacks
            treeView.SelectHandler = (TreeView e) =>
            {
                if (EntrySelectHandler != null)
                {
                    // Each node's Tag holds its ProjectEntry; with no selection, the handler
                    // receives null.
                    EntrySelectHandler((treeView.SelectedNode != null ? (ProjectEntry)treeView.SelectedNode.Tag : null));
                }
            };

            // The buttons are made once per type and stored so that UpdateActionButtons can put
            // them back on every hover.
            Button[] actionButtons = new Button[(int)EntryActionButton.Count];
            maTreeViewActionButtons[_type] = actionButtons;

            Button restoreActionButton = null;
            Button deleteActionButton = null;

            restoreActionButton = new Button(Screen, ProjectPane.Manager.RestoreIconStyle, "", ProjectPane.Manager.RestoreIcon, Anchor.Start, i18n.Common.Restore);
            restoreActionButton.Padding = new Box(0);
            restoreActionButton.ClickHandler = delegate(Button e)
            {
                RestoreAsset(treeView);
            };
            // Both buttons sit on the tree from the start; the first hover replaces them according
            // to the hovered entry.
            treeView.ActionButtons.Add(restoreActionButton);
            actionButtons[(int)EntryActionButton.Restore] = restoreActionButton;

            deleteActionButton = new Button(Screen, ProjectPane.Manager.DeleteIconStyle, "", ProjectPane.Manager.DeleteIcon, Anchor.Start, i18n.Common.Delete);
            deleteActionButton.Padding = new Box(0);
            deleteActionButton.ClickHandler = delegate(Button e)
            {
                DeleteAsset(treeView);
            };
            treeView.ActionButtons.Add(deleteActionButton);
            actionButtons[(int)EntryActionButton.Delete] = deleteActionButton;

            // Create hover callback
            treeView.HoverHandler = (TreeView e) =>
            {
                // The hovered node is used without a null check, so this relies on the tree
                // calling the handler only while a node is hovered.
                ProjectEntry selectedEntry = (ProjectEntry)treeView.HoveredNode.Tag;
                UpdateActionButtons(treeView, selectedEntry);
            };
        }
        private void UpdateActionButtons(TreeView _treeView, ProjectEntry _entry)
        {
            _treeView.ActionButtons.Clear();
            // Buttons appear only if the current member may delete assets and the hovered entry is
            // an asset; entries that are not assets get none.
            bool bCanDeleteEntry = (ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanDeleteAssets && _entry is ProjectAssetEntry);
            if (bCanDeleteEntry)
            {
                _treeView.ActionButtons.Add(maTreeViewActionButtons[_entry.Type][(int)EntryActionButton.Restore]);
                _treeView.ActionButtons.Add(maTreeViewActionButtons[_entry.Type][(int)EntryActionButton.Delete]);
            }
        }
        private void RestoreAsset(TreeView _assetTreeView)
        {
            // Both actions work on the hovered node, not the selected one, and send nothing while
            // disconnected.
            if (!ProjectPane.Client.IsConnected) return;

            if (_assetTreeView.HoveredNode == null)
                return;

            ProjectEntry entry = (ProjectEntry)_assetTreeView.HoveredNode.Tag;
            ProjectPane.Client.UntrashAsset(entry.Id);
        }
        private void DeleteAsset(TreeView _assetTreeView)
        {
            if (!ProjectPane.Client.IsConnected) return;

            if (_assetTreeView.HoveredNode == null)
                return;

            ProjectEntry entry = (ProjectEntry)_assetTreeView.HoveredNode.Tag;
            // The entry is captured when the button is clicked, so confirming deletes that entry
            // even if the hover has moved on since.
            ProjectPane.Manager.MessagePopup.Setup(i18n.Common.DeleteAsset, string.Format(i18n.Common.AreYouSureDeleteAsset, entry.Name), i18n.Common.Delete, NuclearWinter.i18n.Common.Cancel,
                (bool _bDeleted) =>
                {
                    if (_bDeleted)
                    {
                        ProjectPane.Client.DeleteProjectEntry(entry.Id);
                    }
                });
            // The popup must be set up before it is opened at 600 by 250.
            ProjectPane.Manager.MessagePopup.Open(600, 250);


        }
    }
}
