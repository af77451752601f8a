/*
 * Shows the project's entries of one asset type as a checkbox tree, with a preview panel beside
 * it. The user picks one or several assets, and each pick or unpick goes out through a callback.
 * Open must run first: it stores the type, the selection mode and the callbacks, registers the
 * popup in the pane's SelectAssetPopupList, rebuilds the tree and checks the initial selection.
 * While the popup is open, the On... handlers mirror changes to the project into the tree, and
 * maAssetNodesByEntryId lets them find each entry's node by id. Create, duplicate, rename, trash,
 * lock and move only send requests to the client; the tree changes when the matching handler runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuclearWinter.UI;
using CraftStudio.Panes;
using CraftStudioCommon;
using CraftStudio.Popups;
using NuclearWinter;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace CraftStudio.Project.Popups
{
	class SelectAssetPopup : Popup<UIManager>
	{
		public ProjectPane ProjectPane { get; private set; }

		public AssetTabChannel AssetTab { get; private set; }

		/// <summary>
		/// Opaque value given to Open and reset to null by Close; nothing in this class reads it.
		/// </summary>
		public object Tag { get; private set; }

		private TreeView mAssetsTreeView;

		/// <summary>
		/// Entry id to tree node. OnProjectEntryAdded fills it and the trash and delete handlers
		/// remove from it. Open, Close and OnProjectEntryListReceived clear it. Lookups that index
		/// it directly rely on the id having been added first.
		/// </summary>
		private Dictionary<ushort, TreeViewNode> maAssetNodesByEntryId;

		/// <summary>
		/// The rename, trash and lock buttons are not placed in the layout; UpdateActionButtons
		/// attaches them as action buttons of the hovered row.
		/// </summary>
		private Button mRenameButton;

		private Button mTrashButton;

		/// <summary>
		/// Shared by lock and unlock: UpdateActionButtons swaps its style, icon and tooltip to
		/// match the hovered entry's state.
		/// </summary>
		private Button mLockButton;

		private Label mTitleLabel;

		private Button mNewAssetButton;

		/// <summary>
		/// Set by Open. The add, rename, move, trash, delete and lock handlers ignore entries of
		/// any other type.
		/// </summary>
		private ProjectEntryType mAssetType;

		/// <summary>
		/// When false, checking an asset first unchecks and drops the id at index 0 of
		/// mlSelectedAssetIds, so a selection that starts with one id keeps one.
		/// </summary>
		private bool mbMultipleSelection;

		/// <summary>
		/// Receives (id, true) when an asset becomes selected and (id, false) when it is
		/// deselected. Open sets it and Close nulls it.
		/// </summary>
		private Action<ushort, bool> mSelectionChangeCallback;

		/// <summary>
		/// Optional. Close invokes it at most once per Open.
		/// </summary>
		private Action mCloseCallback;

		private AssetPreviewPanel mAssetPreview;

		/// <summary>
		/// Ids currently selected, in the order they were added. Open builds a new list from the
		/// caller's, so later changes do not touch the caller's list.
		/// </summary>
		private List<ushort> mlSelectedAssetIds;

		private Texture2D mIndicatorFrame;
		/// <summary>
		/// Corner size passed to every lock indicator drawn with mIndicatorFrame.
		/// </summary>
		private const int siIndicatorFrameCornerSize = 5;

		/// <summary>
		/// Builds the fixed 900 by 600 layout: a title on top, a splitter with the tree (at least
		/// 270 wide) and the preview (at least 350 wide), and a Close button at the bottom. No data
		/// is loaded here.
		/// </summary>
		public SelectAssetPopup(ProjectPane _projectPane)
			: base(_projectPane.Manager)
		{
			ProjectPane = _projectPane;

			maAssetNodesByEntryId = new Dictionary<ushort, TreeViewNode>();

			AnchoredRect.Width = 900;
			AnchoredRect.Height = 600;

			mTitleLabel = new Label(Screen, string.Empty, Anchor.Start);
			mTitleLabel.Font = Screen.Style.LargeFont;
			mTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
			AddChild(mTitleLabel);

			Splitter lSplitter = new Splitter(base.Screen, Direction.Left);
			base.AddChild(lSplitter);
			lSplitter.SplitterOffset = 270;
			// The splitter fills the popup except for a band of button height plus 10 at the top
			// and bottom, which leaves room for the title and the Close row.
			lSplitter.AnchoredRect = AnchoredRect.CreateFull(0, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight + 10);

			Group lAssetTreeGroup = new Group(Screen);
			lSplitter.FirstPane = lAssetTreeGroup;
			lSplitter.FirstPaneMinSize = 270;

			BoxGroup lListActionButtonsGroup = new BoxGroup(Screen, Orientation.Horizontal);
			lListActionButtonsGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);

			// Its icon and tooltip stay empty until Open sets them for the chosen asset type.
			mNewAssetButton = new Button(Screen, string.Empty);
			mNewAssetButton.ClickHandler = button =>
			{
				// Create asset
				CreateAssetPopup lCreateAssetPopup = new CreateAssetPopup(ProjectPane);
				lCreateAssetPopup.Open(mAssetType, false, (_strAssetName, _bOpenAfterCreation, _data) =>
					{
						// A null name ends the flow without creating anything.
						if (_strAssetName != null)
						{
							if (ProjectPane.Client.IsConnected)
							{
								// Find target folder
								ushort luiParentId = ProjectEntry.cuiInvalidProjectEntryId;
								// Picks the parent of the new asset. A selected folder receives
								// the asset inside it. A selected asset places it beside itself,
								// for example an asset whose ParentId is 7 gives parent 7. With no
								// selection, the asset goes to the root, cuiInvalidProjectEntryId.
								if (mAssetsTreeView.SelectedNode != null)
								{
									// Use parent folder or current folder
									ProjectEntry lEntry = (ProjectEntry)mAssetsTreeView.SelectedNode.Tag;
									luiParentId = ((lEntry is ProjectFolderEntry) ? lEntry.Id : 
										lEntry.ParentId);
								}

								ProjectPane.Client.CreateProjectEntry(luiParentId, _strAssetName, mAssetType, _data, (_uiTicketId, _uiEntryId) =>
								{
									// In single mode the new asset replaces the previous
									// selection, exactly as a manual check would.
									if (!mbMultipleSelection)
									{
										if (mlSelectedAssetIds.Count > 0)
										{
											// Get rid of old selection
											TreeViewNode lOldSelectionNode;
											if (maAssetNodesByEntryId.TryGetValue(mlSelectedAssetIds[0], out lOldSelectionNode))
												lOldSelectionNode.CheckBoxState = CheckBoxState.Unchecked;
											mlSelectedAssetIds.RemoveAt(0);
										}
									}
									// Select newly created asset
									maAssetNodesByEntryId[_uiEntryId].CheckBoxState = CheckBoxState.Checked;
									mlSelectedAssetIds.Add(_uiEntryId);
									mSelectionChangeCallback(_uiEntryId, true);

									// Select it in the tree
									mAssetsTreeView.SelectedNode = maAssetNodesByEntryId[_uiEntryId];
								});
							}
						}
					});
			};

			Button lNewFolderButton = new Button(Screen, string.Empty, base.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/CreateFolder"), Anchor.Center,
				i18n.Common.CreateAssetFolder);
			lNewFolderButton.ClickHandler = button =>
				{
					// The edit box starts with the text "Folder"; a null result means nothing is
					// created.
					ProjectPane.Manager.EditBoxPopup.Open(i18n.Common.CreateAssetFolder, i18n.Common.Create, "Folder", null, 50,
						_strFolderName =>
						{
							// Create folder
							if (_strFolderName != null)
							{
								if (ProjectPane.Client.IsConnected)
								{
									ushort luiParentId = ProjectEntry.cuiInvalidProjectEntryId;
									if (mAssetsTreeView.SelectedNode != null)
									{
										// Use parent folder, or current folder
										ProjectEntry lEntry = (ProjectEntry)mAssetsTreeView.SelectedNode.Tag;
										luiParentId = ((lEntry is ProjectFolderEntry) ? lEntry.Id :
											lEntry.ParentId);
									}

									// The folder is created with this popup's asset type, so it
									// appears in this tree. The completion highlights the new
									// folder without checking it.
									ProjectPane.Client.CreateProjectFolderEntry(luiParentId, _strFolderName, mAssetType, (_uiTicketId, _uiEntryId) =>
									{
										// Select it in the tree
										mAssetsTreeView.SelectedNode = maAssetNodesByEntryId[_uiEntryId];
									});
								}
							}
						});
				};

			Button lDuplicateButton = new Button(Screen, string.Empty, base.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Duplicate"), Anchor.Center,
				i18n.Common.DuplicateAsset);
			lDuplicateButton.ClickHandler = button =>
			{
				// Duplicate works on the tree's selected node; rename, trash and lock work on the
				// hovered node instead.
				if (mAssetsTreeView.SelectedNode != null)
				{
					ProjectEntry lEntry = (ProjectEntry)mAssetsTreeView.SelectedNode.Tag;
					// Do not allow folders to be duplicated
					if (!(lEntry is ProjectFolderEntry))
					{
						// The edit box starts with the original asset's name.
						ProjectPane.Manager.EditBoxPopup.Open(i18n.Common.DuplicateAsset, i18n.Common.Duplicate, lEntry.Name, null, 50, _strAssetName =>
						{
							// Duplicate asset
							if (_strAssetName != null)
							{
								if (ProjectPane.Client.IsConnected)
								{
									ProjectPane.Client.DuplicateAsset(lEntry.Id, _strAssetName, (_uiTicketId, _uiEntryId) =>
									{
										// Select it in the tree
										mAssetsTreeView.SelectedNode = maAssetNodesByEntryId[_uiEntryId];
									});
								}
							}
						});
					}
				}
			};

			lListActionButtonsGroup.AddChild(mNewAssetButton);
			lListActionButtonsGroup.AddChild(lNewFolderButton);
			lListActionButtonsGroup.AddChild(lDuplicateButton);
			lAssetTreeGroup.AddChild(lListActionButtonsGroup);

			mAssetsTreeView = new TreeView(Screen);
			mAssetsTreeView.HasCheckBoxes = true;
			// With cascading on, a folder's checkbox reaches its children, but the check handler
			// ignores folders and manages only assets.
			mAssetsTreeView.CheckBoxCascading = true;
			mAssetsTreeView.AnchoredRect = AnchoredRect.CreateFull(0, Screen.Style.DefaultButtonHeight, 0, 0);
			lAssetTreeGroup.AddChild(mAssetsTreeView);
			mAssetsTreeView.SelectHandler = _treeView =>
			{
				// The preview is cleared first, so selecting a folder, selecting nothing or being
				// disconnected leaves it empty.
				mAssetPreview.ClearAssetPreview();

				if (_treeView.SelectedNode != null)
				{
					if (ProjectPane.Client.IsConnected)
					{
						ProjectAssetEntry lAssetEntry = _treeView.SelectedNode.Tag as ProjectAssetEntry;
						if (lAssetEntry != null)
						{
							// Refresh preview
							mAssetPreview.SetupAssetPreview(lAssetEntry);
						}
					}
				}
			};
			mAssetsTreeView.NodeCheckStateChangedHandler = (_node, _status) =>
				{
					ProjectEntry lAssetEntry = (ProjectEntry)_node.Tag;
					// Returning false here leaves the selection list and the callback untouched.
					if (lAssetEntry is ProjectFolderEntry || !ProjectPane.Client.IsConnected)
					{
						// Don't manage checkbox state of folders and do nothing if the client is not connected (happens when the asset browser is populated)
						return false;
					}

					switch (_status)
					{
						// Example in single mode: with [4] selected, the user checks 9. Node 4 is
						// unchecked, 4 is removed, the list becomes [9], and the callback gets (9,
						// true).
						case CheckBoxState.Checked:
							if (!mbMultipleSelection)
							{
								if (mlSelectedAssetIds.Count > 0)
								{
									// Get rid of old selection
									TreeViewNode lOldSelectionNode;
									if (maAssetNodesByEntryId.TryGetValue(mlSelectedAssetIds[0], out lOldSelectionNode))
										lOldSelectionNode.CheckBoxState = CheckBoxState.Unchecked;
									mlSelectedAssetIds.RemoveAt(0);
								}
							}
							mlSelectedAssetIds.Add(lAssetEntry.Id);
							mSelectionChangeCallback(lAssetEntry.Id, true);
							break;
						// Remove does nothing for an id that is not in the list, but the callback
						// still receives (id, false).
						case CheckBoxState.Unchecked:
							mlSelectedAssetIds.Remove(lAssetEntry.Id);
							mSelectionChangeCallback(lAssetEntry.Id, false);
							break;
					}
					return true;
				};
			mAssetsTreeView.DragNDropHandler = HandleProjectEntryDND;

			mRenameButton = new Button(Screen, ProjectPane.Manager.RenameIconStyle, string.Empty, ProjectPane.Manager.RenameIcon, Anchor.Center, i18n.Common.Rename);
			mRenameButton.Padding = new Box(0);
			// Rename, trash and lock all read mAssetsTreeView.HoveredNode when clicked.
			mRenameButton.ClickHandler = e => RenameProjectEntry(mAssetsTreeView);

			mTrashButton = new Button(Screen, ProjectPane.Manager.TrashIconStyle, string.Empty, ProjectPane.Manager.TrashIcon, Anchor.Center, i18n.Common.Trash);
			mTrashButton.Padding = new Box(0);
			mTrashButton.ClickHandler = e => TrashProjectEntry(mAssetsTreeView);

			mLockButton = new Button(Screen, ProjectPane.Manager.LockIconStyle, string.Empty, ProjectPane.Manager.LockIcon, Anchor.Center, i18n.Common.Lock);
			mLockButton.Padding = new Box(0);
			mLockButton.ClickHandler = e => ToggleProjectEntryLock(mAssetsTreeView);

			// Rebuilds the action buttons on every hover. A folder counts as deletable only when
			// it has no children, and an asset always counts as deletable.
			mAssetsTreeView.HoverHandler = e =>
			{
				ProjectEntry lProjectEntry = (ProjectEntry)mAssetsTreeView.HoveredNode.Tag;

				ProjectFolderEntry lProjectFolderEntry = lProjectEntry as ProjectFolderEntry;
				bool lbIsDeletable = (lProjectFolderEntry == null || lProjectFolderEntry.Children.Count == 0);

				UpdateActionButtons(lProjectEntry.Type, lbIsDeletable, lProjectEntry.IsLocked);
			};
			
			mAssetPreview = new AssetPreviewPanel(Screen, ProjectPane.Manager, ProjectPane.Client);
			lSplitter.SecondPane = mAssetPreview;
			lSplitter.SecondPaneMinSize = 350;

			BoxGroup lBottomButtonsGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.End);
			lBottomButtonsGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
			AddChild(lBottomButtonsGroup);

			// "Cancel" button
			Button lCancelButton = new Button(Screen, i18n.Common.Close);
			lCancelButton.ClickHandler = button => Dismiss();
			lBottomButtonsGroup.AddChild(lCancelButton);

			mIndicatorFrame = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/IndicatorFrame");
		}

		/// <summary>
		/// Order matters here. State and callbacks are stored, and the selection is copied, before
		/// the tree is built. PushPopup comes before SetupEntries because OnProjectEntryAdded adds
		/// nothing while IsOpen, which looks for this popup in Manager.PopupStack, is false.
		/// </summary>
		public void Open(string _strTitle, ProjectEntryType _type, string _strCreateAsset, bool _bMultipleSelection, List<ushort> _luiInitialSelection, object _tag,
			Action<ushort, bool> _selectionChangeCallback, Action _closeCallback = null)
		{
			mAssetType = _type;
			mTitleLabel.Text = _strTitle;
			// The texture path adds the enum name to "Sprites/Menu/Icons/Create"; a type named X
			// loads "Sprites/Menu/Icons/CreateX".
			mNewAssetButton.Icon = base.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Create" + _type);
			mNewAssetButton.TooltipText = _strCreateAsset;
			mbMultipleSelection = _bMultipleSelection;
			mSelectionChangeCallback = _selectionChangeCallback;
			mCloseCallback = _closeCallback;

			Tag = _tag;

			// Copy initial selection
			mlSelectedAssetIds = new List<ushort>(_luiInitialSelection);
			ProjectPane.SelectAssetPopupList.Add(this);

			// Reset tree
			mAssetsTreeView.Nodes.Clear();
			// Open clears the map along with the tree so that no entry from an earlier use stays
			// behind.
			maAssetNodesByEntryId.Clear();

			Manager.PushPopup(this);
			mAssetsTreeView.Screen.Focus(mAssetsTreeView);

			mAssetPreview.ClearAssetPreview();

			// Setup folders
			SetupEntries(ProjectPane.Project.RootEntriesByType[mAssetType]);

			// Runs after the tree is built; ids in the initial selection that have no node are
			// skipped.
			CheckSelectedEntries();
		}

		public void SetModelForAnimationPreview(ushort _uiModelId)
		{
			// Hands the model id to the preview panel, which uses it to preview animations.
			mAssetPreview.AnimationModelId = _uiModelId;
		}

		public override void Close()
		{
			// State is cleared before base.Close.
			Tag = null;
			mSelectionChangeCallback = null;
			maAssetNodesByEntryId.Clear();
			mAssetsTreeView.Nodes.Clear();
			mAssetPreview.ClearAssetPreview();

			ProjectPane.SelectAssetPopupList.Remove(this);

			base.Close();

			if (mCloseCallback != null)
			{
				// Call this only once
				Action lCloseCallback = mCloseCallback;
				mCloseCallback = null;
				lCloseCallback();
			}
		}
		
		/// <summary>
		/// Members who cannot edit assets get no buttons. A locked entry shows only Unlock, and
		/// only to members who can manage locked assets. An unlocked entry shows Rename, Trash when
		/// _bTrashable is set, and Lock for members who can manage locks.
		/// </summary>
		private void UpdateActionButtons(ProjectEntryType _entryType, bool _bTrashable, bool _bIsLocked)
		{
			mAssetsTreeView.ActionButtons.Clear();

			// Only write-members can modify the project
			if (!ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanEditAssets)
				return;
			
			if (_bIsLocked)
			{
				// Only supervisors can remove the lock of other people
				if (ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanManageLockedAssets)
				{
					mLockButton.Style = ProjectPane.Manager.UnlockIconStyle;
					mLockButton.Icon = ProjectPane.Manager.UnlockIcon;
					mLockButton.TooltipText = i18n.Common.Unlock;
					mAssetsTreeView.ActionButtons.Add(mLockButton);
				}
			}
			else
			{
				// Add new action buttons, consider user's permissions
				mAssetsTreeView.ActionButtons.Add(mRenameButton);

				if (_bTrashable)
					mAssetsTreeView.ActionButtons.Add(mTrashButton);

				// Only supervisors and owners can lock
				if (ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanManageLockedAssets)
				{
					mLockButton.Style = ProjectPane.Manager.LockIconStyle;
					mLockButton.Icon = ProjectPane.Manager.LockIcon;
					mLockButton.TooltipText = i18n.Common.Lock;
					mAssetsTreeView.ActionButtons.Add(mLockButton);
				}
			}
		}

		/// <summary>
		/// Unlocking clears every indicator on the node. Locking adds one lock indicator at index 0
		/// only when the node has none, so repeated lock updates do not stack icons.
		/// </summary>
		private void UpdateLockIndicator(TreeViewNode _treeViewNode, bool _bIsLocked)
		{
			if (!_bIsLocked)
			{
				_treeViewNode.Indicators.Clear();
			}
			else
			{
				if (_treeViewNode.Indicators.Count == 0)
				{
					TreeViewIndicator lLockIndicator = new TreeViewIndicator(mAssetsTreeView.Screen, string.Empty, ProjectPane.Manager.LockIcon);
					lLockIndicator.Frame = mIndicatorFrame;
					lLockIndicator.FrameCornerSize = siIndicatorFrameCornerSize;
					_treeViewNode.Indicators.Insert(0, lLockIndicator);
				}
			}
		}

		/// <summary>
		/// Sends a move request and returns false on every path. A drop onto a folder moves the
		/// entry into it at _iIndex, a drop with no target moves it to the root, and a drop onto an
		/// asset is ignored. The node itself moves only when OnProjectEntryParentChanged runs.
		/// </summary>
		private bool HandleProjectEntryDND(TreeViewNode _source, TreeViewNode _target, int _iIndex)
		{
			if (!ProjectPane.Client.IsConnected) return false;

			ProjectEntry lMovedProjectEntry = (ProjectEntry)_source.Tag;
			if (_target != null)
			{
				ProjectEntry lParentProjectEntry = (ProjectEntry)_target.Tag;
				if (lParentProjectEntry is ProjectFolderEntry)
				{
					ProjectPane.Client.SetProjectEntryParent(lMovedProjectEntry.Id, lParentProjectEntry.Id, (ushort)_iIndex);
				}
				// Else: Prevent sorting folders into assets
			}
			else
			{
				// Assume that drop happened on root
				ProjectPane.Client.SetProjectEntryParent(lMovedProjectEntry.Id, ProjectEntry.cuiInvalidProjectEntryId, (ushort)_iIndex);
			}

			// Disable clickThrough
			return false;
		}

		private void RenameProjectEntry(TreeView _assetTreeView)
		{
			if (!ProjectPane.Client.IsConnected || _assetTreeView.HoveredNode == null)
				return;

			ProjectEntry lProjectEntry = (ProjectEntry)_assetTreeView.HoveredNode.Tag;
			// The entry is captured before the dialog opens, and the connection is checked again
			// once a name comes back.
			ProjectPane.Manager.EditBoxPopup.Open(i18n.Common.RenameAsset, i18n.Common.Rename, lProjectEntry.Name, null, 50,	_strNewName =>
			{
				if (_strNewName != null)
				{
					if (ProjectPane.Client.IsConnected)
					{
						ProjectPane.Client.SetProjectEntryName(lProjectEntry.Id, _strNewName);
					}
				}
			});
		}

		private void TrashProjectEntry(TreeView _assetTreeView)
		{
			if (!ProjectPane.Client.IsConnected || _assetTreeView.HoveredNode == null)
				return;

			ProjectEntry lProjectEntry = (ProjectEntry)_assetTreeView.HoveredNode.Tag;
			ProjectFolderEntry lProjectFolderEntry = lProjectEntry as ProjectFolderEntry;
			// Assets and empty folders can be trashed; a folder with children is skipped without
			// asking.
			if (lProjectFolderEntry == null || lProjectFolderEntry.Children.Count == 0)
			{
				// Confirm
				ProjectPane.Manager.MessagePopup.Setup(i18n.Common.TrashAsset, string.Format(i18n.Common.AreYouSureTrashAsset, lProjectEntry.Name),
					i18n.Common.Trash, NuclearWinter.i18n.Common.Cancel, _bTrashed =>
					{
						if (_bTrashed)
						{
							if (ProjectPane.Client.IsConnected)
							{
								// In the project at FeaturedProjects[0], each confirmed trash by a
								// member without CanDeleteAssets raises a static counter on
								// ProjectPane. The counter rises even when the request is dropped.
								// Once it exceeds 5, from the sixth such trash on, the method
								// returns without sending anything.
								if (ProjectPane.Project.GUID == ProjectListEntry.FeaturedProjects[0].Address.ProjectGUID && // Check featured project
									!ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanDeleteAssets) // Check if client can delete assets
								{
									++Panes.ProjectPane.siCommunityHubTrashedAssets; // Increment number of trashed assets

									if (Panes.ProjectPane.siCommunityHubTrashedAssets > 5) // Check max number
										return;
								}

								// Get rid of selection
								if (mlSelectedAssetIds.Remove(lProjectEntry.Id))
									mSelectionChangeCallback(lProjectEntry.Id, false);

								// Assets are trashed, and OnAssetUntrashed can bring them back;
								// folders are deleted.
								if (lProjectEntry is ProjectAssetEntry)
								{
									// Trash the asset
									ProjectPane.Client.TrashAsset(lProjectEntry.Id);
								}
								else
								{
									// Delete the folder
									ProjectPane.Client.DeleteProjectEntry(lProjectEntry.Id);
								}
							}
						}
					});
				// Setup supplies the content, and Open then shows the confirmation at 600 by 250.
				ProjectPane.Manager.MessagePopup.Open(600, 250);
			}
		}

		private void ToggleProjectEntryLock(TreeView _assetTreeView)
		{
			if (!ProjectPane.Client.IsConnected || _assetTreeView.HoveredNode == null)
				return;

			ProjectEntry lProjectEntry = (ProjectEntry)_assetTreeView.HoveredNode.Tag;
			// Requests the opposite of the entry's current lock state. The indicator and buttons
			// update later in OnProjectEntryLockUpdated.
			ProjectPane.Client.SetProjectEntryLock(lProjectEntry.Id, !lProjectEntry.IsLocked);
		}

		/// <summary>
		/// Walks the entries depth first and adds each parent before its children, which
		/// OnProjectEntryAdded needs in order to find the parent's node. Children are visited only
		/// when their folder node was added.
		/// </summary>
		private void SetupEntries(List<ProjectEntry> _lEntries)
		{
			foreach (ProjectEntry lEntry in _lEntries)
			{
				// Add current entry
				if (OnProjectEntryAdded(lEntry))
				{
					ProjectFolderEntry lFolderEntry = lEntry as ProjectFolderEntry;
					if (lFolderEntry != null)
					{
						// Recursively add children (untrashed entries only)
						SetupEntries(lFolderEntry.Children);
					}
				}
			}
		}

		private void CheckSelectedEntries()
		{
			TreeViewNode lNode;
			foreach (ushort uiAssetId in mlSelectedAssetIds)
			{
				if (maAssetNodesByEntryId.TryGetValue(uiAssetId, out lNode))
					lNode.CheckBoxState = CheckBoxState.Checked;
			}
		}

		/// <summary>
		/// Rebuilds the tree from a flat list without recursion. Each entry whose parent is not
		/// root must come after that parent in the list.
		/// </summary>
		public void OnProjectEntryListReceived(List<ProjectEntry> _lProjectEntries)
		{
			if (!IsOpen) return;

			// Reset the tree
			mAssetsTreeView.Nodes.Clear();
			maAssetNodesByEntryId.Clear();
			foreach (ProjectEntry lProjectEntry in _lProjectEntries)
			{
				OnProjectEntryAdded(lProjectEntry);
			}

			// Check selected entries
			CheckSelectedEntries();
		}

		/// <summary>
		/// Returns false and adds nothing when the popup is closed, the type differs, or the asset
		/// is trashed. Otherwise it creates a node, records it under the id (replacing any node
		/// already recorded for that id), and appends it to the root or to the parent's node.
		/// </summary>
		public bool OnProjectEntryAdded(ProjectEntry _projectEntry)
		{
			if (!IsOpen || _projectEntry.Type != mAssetType) return false;
			if (_projectEntry is ProjectAssetEntry && ((ProjectAssetEntry)_projectEntry).IsTrashed) return false;
			
			TreeViewNode lNode = new TreeViewNode(mAssetsTreeView, _projectEntry.Name, _projectEntry);
			// Folders are shown as containers and start collapsed; assets get false for both.
			lNode.DisplayAsContainer = lNode.Collapsed = (_projectEntry is ProjectFolderEntry);
			maAssetNodesByEntryId[_projectEntry.Id] = lNode;

			// Insert the new node into its appropriate parent
			if (_projectEntry.ParentId == ProjectEntry.cuiInvalidProjectEntryId)
			{
				// Insert into root
				mAssetsTreeView.Nodes.Add(lNode);
			}
			else
			{
				// Insert into child folder
				maAssetNodesByEntryId[_projectEntry.ParentId].Children.Add(lNode);
			}

			// Lock indicator (if locked)
			if (_projectEntry.IsLocked)
			{
				TreeViewIndicator lLockIndicator = new TreeViewIndicator(mAssetsTreeView.Screen, string.Empty, ProjectPane.Manager.LockIcon);
				lLockIndicator.Frame = mIndicatorFrame;
				lLockIndicator.FrameCornerSize = siIndicatorFrameCornerSize;
				lNode.Indicators.Insert(0, lLockIndicator);
			}

			return true;
		}

		public void OnProjectEntryNameChanged(ushort _uiEntryId, string _strName)
		{
			// The node text comes from the project's entry, not from the _strName argument.
			ProjectEntry lProjectEntry = ((ProjectPane)ProjectPane).Project.EntriesById[_uiEntryId];

			if (!IsOpen || lProjectEntry.Type != mAssetType) return;
			if (lProjectEntry is ProjectAssetEntry && ((ProjectAssetEntry)lProjectEntry).IsTrashed) return;

			maAssetNodesByEntryId[_uiEntryId].Text = lProjectEntry.Name;
		}

		/// <summary>
		/// Detaches the node from its current parent or from the root, then inserts it at
		/// _uiInsertIndex under the ParentId now stored on the project entry.
		/// </summary>
		public void OnProjectEntryParentChanged(ushort _uiEntryId, ushort _uiParentEntryId, ushort _uiInsertIndex)
		{
			ProjectEntry lProjectEntry = ((ProjectPane)ProjectPane).Project.EntriesById[_uiEntryId];

			if (!IsOpen || lProjectEntry.Type != mAssetType) return;
			if (lProjectEntry is ProjectAssetEntry && ((ProjectAssetEntry)lProjectEntry).IsTrashed) return;

			// Remove node from current parent
			TreeViewNode lTreeViewParentNode = (TreeViewNode)maAssetNodesByEntryId[_uiEntryId].Parent;
			if (lTreeViewParentNode != null)
			{
				lTreeViewParentNode.Children.Remove(maAssetNodesByEntryId[_uiEntryId]);
			}
			else
			{
				mAssetsTreeView.Nodes.Remove(maAssetNodesByEntryId[_uiEntryId]);
			}

			// Add node at its new location
			if (lProjectEntry.ParentId == ProjectEntry.cuiInvalidProjectEntryId)
			{
				mAssetsTreeView.Nodes.Insert(_uiInsertIndex, maAssetNodesByEntryId[_uiEntryId]);
			}
			else
			{
				maAssetNodesByEntryId[lProjectEntry.ParentId].Children.Insert(_uiInsertIndex, maAssetNodesByEntryId[_uiEntryId]);
			}
		}

		/// <summary>
		/// Removes the node and its map entry. Unlike the rename and move handlers, it does not
		/// skip trashed assets, since the entry it gets is the one being trashed.
		/// </summary>
		public void OnProjectEntryTrashed(ushort _uiEntryId)
		{
			ProjectEntry lProjectEntry; 
			if (!((ProjectPane)ProjectPane).Project.EntriesById.TryGetValue(_uiEntryId, out lProjectEntry))
				return;

			if (!IsOpen || lProjectEntry.Type != mAssetType) return;

			// Remove node from current parent
			TreeViewNode lTreeViewParentNode = (TreeViewNode)maAssetNodesByEntryId[_uiEntryId].Parent;
			if (lTreeViewParentNode != null)
			{
				lTreeViewParentNode.Children.Remove(maAssetNodesByEntryId[_uiEntryId]);
			}
			else
			{
				mAssetsTreeView.Nodes.Remove(maAssetNodesByEntryId[_uiEntryId]);
			}
			maAssetNodesByEntryId.Remove(_uiEntryId);
		}

		/// <summary>
		/// Goes through OnProjectEntryAdded, so the type and open checks apply and the node is
		/// appended at the end of its parent.
		/// </summary>
		public void OnAssetUntrashed(ushort _uiAssetId)
		{
			ProjectEntry lEntry;
			if (!((ProjectPane)ProjectPane).Project.EntriesById.TryGetValue(_uiAssetId, out lEntry))
				return;
			OnProjectEntryAdded(lEntry);
		}

		/// <summary>
		/// Handles a deleted entry the same way as a trashed one: the node is removed from the tree
		/// and from the map.
		/// </summary>
		public void OnProjectEntryDeleted(ushort _uiEntryId)
		{
			ProjectEntry lProjectEntry;
			if (!((ProjectPane)ProjectPane).Project.EntriesById.TryGetValue(_uiEntryId, out lProjectEntry))
				return;

			if (!IsOpen || lProjectEntry.Type != mAssetType) return;

			// Remove node from current parent
			TreeViewNode lTreeViewParentNode = (TreeViewNode)maAssetNodesByEntryId[_uiEntryId].Parent;
			if (lTreeViewParentNode != null)
			{
				lTreeViewParentNode.Children.Remove(maAssetNodesByEntryId[_uiEntryId]);
			}
			else
			{
				mAssetsTreeView.Nodes.Remove(maAssetNodesByEntryId[_uiEntryId]);
			}
			maAssetNodesByEntryId.Remove(_uiEntryId);
		}

		public void OnProjectEntryLockUpdated(ushort _uiEntryId, bool _bIsLocked)
		{
			ProjectEntry lProjectEntry;
			if (!((ProjectPane)ProjectPane).Project.EntriesById.TryGetValue(_uiEntryId, out lProjectEntry))
				return;

			if (!IsOpen || lProjectEntry.Type != mAssetType) return;

			// Find the corresponding node
			TreeViewNode lTreeViewNode = maAssetNodesByEntryId[_uiEntryId];

			// The action buttons are rebuilt only when the changed entry is the hovered one;
			// otherwise the next hover rebuilds them.
			if (mAssetsTreeView.HoveredNode == lTreeViewNode)
			{
				ProjectFolderEntry lProjectFolderEntry = lProjectEntry as ProjectFolderEntry;
				bool lbIsDeletable = (lProjectFolderEntry == null || lProjectFolderEntry.Children.Count == 0);

				UpdateActionButtons(lProjectEntry.Type, lbIsDeletable, _bIsLocked);
			}

			UpdateLockIndicator(lTreeViewNode, _bIsLocked);
		}

		private bool IsOpen
		{
			// True only while this popup is on the manager's popup stack.
			get { return Manager.PopupStack.Contains(this); }
		}

		/// <summary>
		/// Keeps the tree and the list in step with a selection made from outside the popup,
		/// without adding a duplicate id. This method does not call mSelectionChangeCallback
		/// itself.
		/// </summary>
		internal void OnItemSelected(ushort _uiAssetId)
		{
			maAssetNodesByEntryId[_uiAssetId].CheckBoxState = CheckBoxState.Checked;
			if (!mlSelectedAssetIds.Contains(_uiAssetId))
				mlSelectedAssetIds.Add(_uiAssetId);
		}

		internal void OnItemDeselected(ushort _uiAssetId)
		{
			// The node may be invalid because no project is opened
			TreeViewNode lNode;
			if (maAssetNodesByEntryId.TryGetValue(_uiAssetId, out lNode))
				lNode.CheckBoxState = CheckBoxState.Unchecked;
			// The id is removed from the list whether or not a node exists.
			mlSelectedAssetIds.Remove(_uiAssetId);
		}
	}
}
