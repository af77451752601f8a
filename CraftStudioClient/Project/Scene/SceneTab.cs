/*
 * Edits a shared scene asset: a hierarchy tree of game objects on the left, a 3D viewport and a
 * component panel on the right, and a chat room below them. Local actions such as creating,
 * renaming, reparenting, deleting, duplicating or adding components only send requests through
 * ProjectPane.Client. The local model changes when the server's messages come back through
 * ApplyAssetMessage, which routes each to an OnSceneNode handler. Those handlers keep three
 * structures in step by node id: the deserialized Scene tree, the TreeViewNode map and the
 * SceneNodeInstance map. Transform edits are the exception: they are applied locally at once, and
 * flags suppress this member's own echoes until the server answers.
 */
using System;
using System.Collections.Generic;
using CraftStudio.Panes;
using CraftStudio.Render;
using CraftStudio.Render.Camera;
using CraftStudio.Render.Scene;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using CraftStudioCommon.Serialization;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;

namespace CraftStudio.Project.Scene
{
    /// <summary>
    /// The tab owns the editor's Scene model and its per-node runtime instances, keyed by the same
    /// ushort node ids the server uses in every message.
    /// </summary>
    internal class SceneTab : RendererAssetTab
    {
        public CraftStudioCommon.ProjectData.Scene Scene { get; private set; }
        /// <summary>
        /// Holds one SceneNodeInstance per node in Scene.NodeTree. It is filled by
        /// SetupSceneNodeInstance and emptied by ClearAssetData; OnSceneNodeDeleted removes single
        /// entries.
        /// </summary>
        public Dictionary<ushort, SceneNodeInstance> NodeInstances { get; private set; }
        public EditableSceneRenderer SceneRenderer { get; private set; }
        public AssetCache AssetCache { get; private set; }
        public TextureCache<ushort> TextureCache { get; private set; }
        /// <summary>
        /// Backing field for the selection; assign through SelectedSceneNode so the component UI
        /// and the ack flags stay in step with it.
        /// </summary>
        private SceneNode mSelectedSceneNode;
        public SceneNode SelectedSceneNode
        {
            get { return mSelectedSceneNode; }
            // The setter tears down the old node's component UI, rebuilds it for the new node,
            // mirrors the choice into the hierarchy tree view and resets every pending transform
            // ack.
            set
            {
                // This runs before the new value is stored, so the lookup still uses the old
                // node's id; that entry must still be present in NodeInstances when the selection
                // changes.
                if (mSelectedSceneNode != null)
                    NodeInstances[mSelectedSceneNode.NodeId].ClearComponentsUI();
                ComponentsBoxGroup.Clear();
                mSelectedSceneNode = value;
                if (mSelectedSceneNode == null)
                {
                    if (mSceneNodesTreeView.SelectedNode != null)
                        mSceneNodesTreeView.SelectedNode = null;
                }
                else
                {
                    // Reassigns the tree view only when it shows a different node, so a change
                    // that came from the tree view's own SelectHandler leaves the selection
                    // already there untouched.
                    if (mSceneNodesTreeView.SelectedNode == null || (ushort)mSceneNodesTreeView.SelectedNode.Tag != mSelectedSceneNode.NodeId)
                        mSceneNodesTreeView.SelectedNode = maTreeViewSceneNodesById[mSelectedSceneNode.NodeId];
                    NodeInstances[mSelectedSceneNode.NodeId].SetupComponentsUI();
                }
                // A fresh selection has no transform edits in flight, so echoes for the new node
                // are applied rather than skipped.
                mbWaitingForPositionAck = false;
                mbWaitingForOrientationAck = false;
                mbWaitingForScaleAck = false;
            }
        }
        /// <summary>
        /// Maps node ids to their rows in mSceneNodesTreeView; each row's Tag holds the same id as
        /// a boxed ushort, which the handlers unbox with (ushort).
        /// </summary>
        private Dictionary<ushort, TreeViewNode> maTreeViewSceneNodesById;
        private Panel mViewPanel;
        private TreeView mSceneNodesTreeView;
        private TreeView mLibraryTreeView;
        private Panel mComponentsPanel;
        private TransformMode mActiveTransformMode;
        /// <summary>
        /// Changing the mode refreshes only the selected node's transform instance, since it is the
        /// only node whose transform UI is built.
        /// </summary>
        public TransformMode ActiveTransformMode
        {
            get { return mActiveTransformMode; }
            set
            {
                mActiveTransformMode = value;
                if (SelectedSceneNode != null)
                    NodeInstances[SelectedSceneNode.NodeId].TransformInstance.UpdateTransformMode();
            }
        }
        internal BoxGroup ComponentsBoxGroup { get; private set; }
        /// <summary>
        /// Each flag is set when this client sends a transform change for the selected node. While
        /// it is set, the server's echo of this member's change to that node is skipped in
        /// ApplyAssetMessage.
        /// </summary>
        private bool mbWaitingForPositionAck;
        private bool mbWaitingForOrientationAck;
        private bool mbWaitingForScaleAck;

        public SceneTab(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
            : base(_projectPane, _assetEntry)
        {
            // The outer splitter puts the hierarchy on the left, 220 pixels wide and at least 200,
            // and the view, components and chat stack on the right, at least 400.
            Splitter horizontalSplitter = new Splitter(NotebookTab.Screen, Direction.Right);
            horizontalSplitter.AnchoredRect = AnchoredRect.CreateFull(10);
            NotebookTab.PageGroup.AddChild(horizontalSplitter);
            horizontalSplitter.SplitterOffset = 220;

            Splitter leftHorizontalSplitter = new Splitter(NotebookTab.Screen, Direction.Up);
            horizontalSplitter.FirstPaneMinSize = 200;
            Group hierarchyGroup = new Group(NotebookTab.Screen);
            horizontalSplitter.FirstPane = hierarchyGroup;

            {
                BoxGroup contextualMenu = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal);
                contextualMenu.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
                hierarchyGroup.AddChild(contextualMenu);

                Button addNodeButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/CreateGameObject"), Anchor.Auto, CraftStudio.i18n.Common.CreateGameObject);
                contextualMenu.AddChild(addNodeButton, true);
                // Creation is a two-step round trip: the name popup leads to a CreateNode request,
                // and the node appears locally only when AssetMessage_CreateNode is applied.
                addNodeButton.ClickHandler = (e) =>
                {
                    if (!CanEditAsset)
                        return;
                    ProjectPane.Manager.EditBoxPopup.Open(CraftStudio.i18n.Common.CreateGameObject, CraftStudio.i18n.Common.Create, "Object", null, 50,
                        _strNodeName =>
                     {
                         // The edit permission is checked again because it may have changed while
                         // the popup was open; a null name means the popup was cancelled.
                         if (!CanEditAsset || _strNodeName == null)
                             return;

                         // 65535 is the parent id for a top-level node (see
                         // SetupSceneNodeInstance); when a row is selected in the tree, the new
                         // node becomes that row's child.
                         ushort uiNodeId = 65535;
                         if (mSceneNodesTreeView.SelectedNode != null)
                             uiNodeId = (ushort)mSceneNodesTreeView.SelectedNode.Tag;

                         // Places the new object 10 units in front of the camera. With the
                         // starting camera at (0,0,5) and identity orientation, XNA's
                         // Vector3.Forward (0,0,-1) gives a spawn point of (0,0,-5), in world
                         // coordinates.
                         Vector3 vPos = Camera.Position + Vector3.Transform(Vector3.Forward, Camera.Orientation) * 10;
                         ProjectPane.Client.CreateNode(AssetEntry.Id, uiNodeId, _strNodeName, vPos, (_uiSceneId, _uiNodeId) =>
                             {
                                 // Selects the created node by the id the server reported, which
                                 // requires the local tree to already hold a node with that id.
                                 SelectedSceneNode = Scene.NodeTree.NodesById[_uiNodeId];
                             });
                     });
                };

                Button duplicateNodeButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Duplicate"), Anchor.Auto, CraftStudio.i18n.Common.DuplicateGameObject);
                contextualMenu.AddChild(duplicateNodeButton, true);
                duplicateNodeButton.ClickHandler = (e) =>
                {
                    DuplicateSelectedNode();
                };

                maTreeViewSceneNodesById = new Dictionary<ushort, TreeViewNode>();
                mSceneNodesTreeView = new TreeView(NotebookTab.Screen);
                // Dropping a row only asks the server to reparent the node at the drop index,
                // under the target row or at top level (65535) when there is no target. The
                // handler returns false on every path, and the visible move is done by
                // OnSceneNodeParentChanged once the server's message is applied.
                mSceneNodesTreeView.DragNDropHandler = (_source, _target, _iIndex) =>
                {
                    if (!CanEditAsset)
                        return false;
                    ushort uiAssetId = (ushort)_source.Tag;
                    if (_target != null)
                    {
                        ushort uiParentId = (ushort)_target.Tag;
                        // The last argument false makes the receiving side keep the node's world
                        // transform rather than its local one (see OnSceneNodeParentChanged).
                        ProjectPane.Client.SetNodeParent(AssetEntry.Id, uiAssetId, uiParentId, (ushort)_iIndex, false);
                    }
                    else
                    {
                        ProjectPane.Client.SetNodeParent(AssetEntry.Id, uiAssetId, 65535, (ushort)_iIndex, false);
                    }
                    return false;
                };
                mSceneNodesTreeView.SelectHandler = (e) =>
                {
                    if (mSceneNodesTreeView.SelectedNode == null)
                        SelectedSceneNode = null;
                    else
                        SelectedSceneNode = Scene.NodeTree.NodesById[(ushort)mSceneNodesTreeView.SelectedNode.Tag];
                };
                // Validating a row moves the camera to the selected node's world position, which
                // is taken from the translation of its global matrix.
                mSceneNodesTreeView.ValidateHandler = (e) =>
                {
                    if (SelectedSceneNode != null)
                        Camera.GoToPosition(SelectedSceneNode.ComputeGlobalMatrix().Translation);
                };
                mSceneNodesTreeView.RemoveHandler = (e) =>
                {
                    DeleteSelectedNode();
                };
                // The row action buttons (rename, delete) act on the hovered row, not the selected
                // one; see RenameNode and DeleteNode.
                Button renameButton = new Button(NotebookTab.Screen, ProjectPane.Manager.RenameIconStyle, "", ProjectPane.Manager.RenameIcon, Anchor.Auto, CraftStudio.i18n.Common.Rename);
                renameButton.Padding = new Box(0);
                renameButton.ClickHandler = (e) =>
                    {
                        RenameNode();
                    };
                mSceneNodesTreeView.ActionButtons.Add(renameButton);
                Button deleteButton = new Button(NotebookTab.Screen, ProjectPane.Manager.TrashIconStyle, "", ProjectPane.Manager.TrashIcon, Anchor.Auto, CraftStudio.i18n.Common.Delete);
                deleteButton.Padding = new Box(0);
                deleteButton.ClickHandler = (e) =>
                {
                    DeleteNode();
                };
                mSceneNodesTreeView.ActionButtons.Add(deleteButton);
                // The tree fills the hierarchy group below the 40-pixel toolbar, matching the
                // toolbar's height.
                mSceneNodesTreeView.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
                hierarchyGroup.AddChild(mSceneNodesTreeView);

            }

            Group libraryGroup = new Group(NotebookTab.Screen);
            {
                mLibraryTreeView = new TreeView(NotebookTab.Screen);
                libraryGroup.AddChild(mLibraryTreeView);
            }
            leftHorizontalSplitter.SecondPane = libraryGroup;
            leftHorizontalSplitter.SecondPaneMinSize = 200;
            // The right side is split again: the view and components splitter on top, at least 200
            // high, and the chat room as the second pane.
            Splitter rightHorizontalSplitter = new Splitter(NotebookTab.Screen, Direction.Up);
            horizontalSplitter.SecondPane = rightHorizontalSplitter;
            horizontalSplitter.SecondPaneMinSize = 400;

            // The view takes the first pane and the component panel the second, with the splitter
            // set 240 pixels from its edge.
            Splitter viewComponentSplitter = new Splitter(NotebookTab.Screen, Direction.Left);
            rightHorizontalSplitter.FirstPane = viewComponentSplitter;
            rightHorizontalSplitter.FirstPaneMinSize = 200;
            viewComponentSplitter.SplitterOffset = 240;
            Renderer = new Renderer(ProjectPane.Manager.Game, ProjectPane.Manager.Content);
            // XNA's Vector3.Backward is (0,0,1), so the camera starts at (0,0,5) with a 70-degree
            // field of view.
            Camera = new FirstPersonCamera(Renderer, Vector3.Backward * 5);
            Renderer.Cameras.Add(Camera);
            Camera.FOV = MathHelper.ToRadians(70);

            var editableSceneViewport = new EditableSceneViewport(NotebookTab.Screen, this);

            Group viewGroup = new Group(NotebookTab.Screen);
            viewComponentSplitter.FirstPane = viewGroup;
            viewComponentSplitter.FirstPaneMinSize = 200;
            {
                // The revision drop-down and the save-or-restore button come from the base tab and
                // are placed in this 30-pixel toolbar.
                BoxGroup contextualMenu = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal);
                contextualMenu.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 30);
                viewGroup.AddChild(contextualMenu);
                contextualMenu.AddChild(mAssetRevisionDropDownBox, true);
                contextualMenu.AddChild(mSaveOrRestoreRevisionButton);

                mViewPanel = new Panel(NotebookTab.Screen, ProjectPane.Manager.ViewPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
                mViewPanel.Padding = new Box(6);
                // The panel starts 30 pixels down to clear the toolbar. The spinning wheel is also
                // parented here (see ShowSpinningWheel).
                mViewPanel.AnchoredRect = AnchoredRect.CreateFull(0, 30, 0, 0);
                viewGroup.AddChild(mViewPanel);
                mViewPanel.AddChild(editableSceneViewport);
            }

            Group componentGroup = new Group(NotebookTab.Screen);
            viewComponentSplitter.SecondPane = componentGroup;
            viewComponentSplitter.SecondPaneMinSize = 200;
            {
                BoxGroup contextualMenu = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal);
                contextualMenu.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
                componentGroup.AddChild(contextualMenu);
                {
                    Button addCameraComponentButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/AddCameraComponent"), Anchor.Auto, CraftStudio.i18n.Common.AddCameraComponent);
                    contextualMenu.AddChild(addCameraComponentButton, true);
                    // Every add-component button uses the same pattern: it does nothing without
                    // edit rights or a selection, sends a creation request for one component type,
                    // and relies on AssetMessage_CreateGameObjectComponent to add the component
                    // locally.
                    addCameraComponentButton.ClickHandler = (e) =>
                    {
                        if (!CanEditAsset || SelectedSceneNode == null)
                            return;
                        ProjectPane.Client.CreateGameObjectComponent(AssetEntry.Id, SelectedSceneNode.NodeId, GameObjectComponentType.CameraRenderer);
                    };

                    Button addModelComponentButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/CreateModel"), Anchor.Auto, CraftStudio.i18n.Common.AddModelRendererComponent);
                    contextualMenu.AddChild(addModelComponentButton, true);
                    addModelComponentButton.ClickHandler = (e) =>
                    {
                        if (!CanEditAsset || SelectedSceneNode == null)
                            return;
                        ProjectPane.Client.CreateGameObjectComponent(AssetEntry.Id, SelectedSceneNode.NodeId, GameObjectComponentType.ModelRenderer);
                    };
                    Button addMapComponentButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/CreateMap"), Anchor.Auto, CraftStudio.i18n.Common.AddMapRendererComponent);
                    contextualMenu.AddChild(addMapComponentButton, true);
                    addMapComponentButton.ClickHandler = (e) =>
                    {
                        if (!CanEditAsset || SelectedSceneNode == null)
                            return;
                        ProjectPane.Client.CreateGameObjectComponent(AssetEntry.Id, SelectedSceneNode.NodeId, GameObjectComponentType.MapRenderer);
                    };
                    Button addFontComponentButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/CreateFont"), Anchor.Auto, CraftStudio.i18n.Common.AddTextRendererComponent);
                    contextualMenu.AddChild(addFontComponentButton, true);
                    addFontComponentButton.ClickHandler = (e) =>
                    {
                        if (!CanEditAsset || SelectedSceneNode == null)
                            return;
                        ProjectPane.Client.CreateGameObjectComponent(AssetEntry.Id, SelectedSceneNode.NodeId, GameObjectComponentType.TextRenderer);
                    };
                    Button addScriptedBehaviorComponentButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/CreateScript"), Anchor.Auto, CraftStudio.i18n.Common.AddScriptedBehaviorComponent);
                    contextualMenu.AddChild(addScriptedBehaviorComponentButton, true);
                    addScriptedBehaviorComponentButton.ClickHandler = (e) =>
                    {
                        if (!CanEditAsset || SelectedSceneNode == null)
                            return;
                        ProjectPane.Client.CreateGameObjectComponent(AssetEntry.Id, SelectedSceneNode.NodeId, GameObjectComponentType.ScriptedBehavior);
                    };
                    Button addPhysicsComponentButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/AddPhysicsComponent"), Anchor.Auto, CraftStudio.i18n.Common.AddPhysicsComponent);
                    contextualMenu.AddChild(addPhysicsComponentButton, true);
                    addPhysicsComponentButton.ClickHandler = (e) =>
                    {
                        if (!CanEditAsset || SelectedSceneNode == null)
                            return;
                        ProjectPane.Client.CreateGameObjectComponent(AssetEntry.Id, SelectedSceneNode.NodeId, GameObjectComponentType.Physics);
                    };
                    Button addNetworkSyncComponentButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/AddNetworkSyncComponent"), Anchor.Auto, CraftStudio.i18n.Common.AddNetworkSyncComponent);
                    contextualMenu.AddChild(addNetworkSyncComponentButton, true);
                    addNetworkSyncComponentButton.ClickHandler = (e) =>
                    {
                        if (!CanEditAsset || SelectedSceneNode == null)
                            return;
                        ProjectPane.Client.CreateGameObjectComponent(AssetEntry.Id, SelectedSceneNode.NodeId, GameObjectComponentType.NetworkSync);
                    };
                }

                // The component panel scrolls and clips, because a node's component UIs are
                // stacked vertically in ComponentsBoxGroup and can grow taller than the pane.
                mComponentsPanel = new Panel(NotebookTab.Screen, ProjectPane.Manager.ToolPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
                mComponentsPanel.DoClipping = true;
                mComponentsPanel.EnableScrolling = true;
                mComponentsPanel.Padding = new Box(6);
                mComponentsPanel.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
                componentGroup.AddChild(mComponentsPanel);

                // SceneNodeInstance.SetupComponentsUI and the SelectedSceneNode setter fill and
                // clear this group; it holds only the selected node's components.
                ComponentsBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Vertical, 0, Anchor.HorizontalFill);
                mComponentsPanel.AddChild(ComponentsBoxGroup);
            }
            rightHorizontalSplitter.SecondPane = mChatRoom;
            mChatRoom.ToggleChat(true);
            // The control instructions are shown at half the default text color: multiplying an
            // XNA Color scales every channel, alpha included.
            mChatRoom.AppendToChat(CraftStudio.i18n.Common.ControlInstructions, NotebookTab.Screen.Style.DefaultTextColor * .5f);

            // NodeInstances must exist before any asset data arrives, because ClearAssetData and
            // OnAssetDataReceived enumerate and fill it.
            NodeInstances = new Dictionary<ushort, SceneNodeInstance>();

            Subscribe();
        }

        public override void OnTabClosed()
        {
            // Clearing first disposes the node instances and the asset cache before the base class
            // handles the close.
            ClearAssetData();
            base.OnTabClosed();
        }

        /// <summary>
        /// Renames the row whose action button was clicked, using HoveredNode instead of the
        /// selection. The node is captured when the popup opens, so the rename targets it even if
        /// the hover changes meanwhile.
        /// </summary>
        private void RenameNode()
        {
            if (!CanEditAsset || mSceneNodesTreeView.HoveredNode == null)
                return;

            SceneNode nodeToRename = Scene.NodeTree.NodesById[(ushort)mSceneNodesTreeView.HoveredNode.Tag];
            ProjectPane.Manager.EditBoxPopup.Open(CraftStudio.i18n.Common.RenameGameObject, CraftStudio.i18n.Common.Rename, nodeToRename.Name, null, 50,
                _strNewName =>
            {
                // A null result is a cancelled popup. The name change itself is applied locally
                // only when AssetMessage_SetNodeName comes back.
                if (_strNewName == null)
                    return;

                if (!ProjectPane.Client.IsConnected)
                    return;
                                    ProjectPane.Client.SetNodeName(AssetEntry.Id, nodeToRename.NodeId, _strNewName);
            });
        }

        /// <summary>
        /// Deletes the hovered row's node after a confirmation popup. Nodes that still have
        /// children get no popup and are left unchanged, so a branch has to be emptied from its
        /// leaves upward.
        /// </summary>
        private void DeleteNode()
        {
            if (!CanEditAsset || mSceneNodesTreeView.HoveredNode == null)
                return;

            SceneNode nodeToDelete = Scene.NodeTree.NodesById[(ushort)mSceneNodesTreeView.HoveredNode.Tag];
            if (nodeToDelete.Children.Count == 0)
            {
                ProjectPane.Manager.MessagePopup.Setup(CraftStudio.i18n.Common.DeleteGameObject, string.Format(CraftStudio.i18n.Common.AreYouSureDeleteGameObject, nodeToDelete.Name), CraftStudio.i18n.Common.Delete, NuclearWinter.i18n.Common.Cancel,
                    _bTrashed =>
                    {
                        if (!_bTrashed)
                            return;
                        if (!ProjectPane.Client.IsConnected)
                            return;
                        // The node captured at click time is the one deleted, regardless of the
                        // current selection.
                        ProjectPane.Client.DeleteNode(AssetEntry.Id, nodeToDelete.NodeId);
                    });
                ProjectPane.Manager.MessagePopup.Open(600, 250);
            }
        }

        /// <summary>
        /// Same confirmation flow as DeleteNode, but for the selected node. The callback reads
        /// SelectedSceneNode again when the user confirms, so it deletes whatever is selected at
        /// that moment, or nothing if the selection was cleared.
        /// </summary>
        public void DeleteSelectedNode()
        {
            if (!CanEditAsset || SelectedSceneNode == null)
                return;

            if (SelectedSceneNode.Children.Count == 0)
            {
                ProjectPane.Manager.MessagePopup.Setup(CraftStudio.i18n.Common.DeleteGameObject, string.Format(CraftStudio.i18n.Common.AreYouSureDeleteGameObject, SelectedSceneNode.Name), CraftStudio.i18n.Common.Delete, NuclearWinter.i18n.Common.Cancel,
                    _bTrashed =>
                    {
                        if (!CanEditAsset || SelectedSceneNode == null)
                            return;

                        if (!_bTrashed)
                            return;
                        if (!ProjectPane.Client.IsConnected)
                            return;
                        ProjectPane.Client.DeleteNode(AssetEntry.Id, SelectedSceneNode.NodeId);
                    });

                ProjectPane.Manager.MessagePopup.Open(600, 250);
            }
        }

        /// <summary>
        /// Duplicates the node selected in the tree view. The popup offers the current name and a
        /// descendants checkbox, checked by default.
        /// </summary>
        public void DuplicateSelectedNode()
        {
            if (!CanEditAsset)
                return;

            if (mSceneNodesTreeView.SelectedNode != null)
            {
                ushort uiNodeId = (ushort)mSceneNodesTreeView.SelectedNode.Tag;
                SceneNode nodeToDuplicate = Scene.NodeTree.NodesById[uiNodeId];

                ProjectPane.Manager.EditBoxPopup.Open(CraftStudio.i18n.Common.DuplicateGameObject, CraftStudio.i18n.Common.Duplicate, nodeToDuplicate.Name, null, 50, CheckBoxState.Checked, CraftStudio.i18n.Common.DuplicateDescendants,
                    (_strNodeName, _checkBoxState) =>
                    {
                        if (!CanEditAsset || _strNodeName == null)
                            return;

                        // A checked box asks for a deep copy; the receiving side then builds
                        // instances for the whole copied branch (see OnSceneNodeDuplicated).
                        bool bRecursive = (_checkBoxState == CheckBoxState.Checked);

                        ProjectPane.Client.DuplicateSceneNode(AssetEntry.Id, nodeToDuplicate.NodeId, _strNodeName, bRecursive, (_uiSceneId, _uiNodeId) =>
                        {
                            // Selects the copy by the id the server reports once the duplicate
                            // exists.
                            SelectedSceneNode = Scene.NodeTree.NodesById[_uiNodeId];
                        });
                    });
            }
        }

        /// <summary>
        /// Rebuilds everything from a full asset snapshot. The old state is cleared first, then new
        /// caches, the deserialized Scene and a fresh EditableSceneRenderer are installed before
        /// instances are built.
        /// </summary>
        public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
        {
            ClearAssetData();

            AssetCache = new AssetCache(ProjectPane.Client);
            TextureCache = new TextureCache<ushort>(ProjectPane.Manager.Game.GraphicsDevice);
            Scene = (CraftStudioCommon.ProjectData.Scene)Asset.Deserialize(_uiAssetId, _data, true);
            SceneRenderer = new EditableSceneRenderer(Renderer, this);
            Renderer.Renderable = SceneRenderer;

            // SetupSceneNodeInstance looks up the parent's tree row in maTreeViewSceneNodesById,
            // so this walk has to visit each parent before its children; otherwise the lookup
            // throws KeyNotFoundException.
            Scene.NodeTree.Walk(SetupSceneNodeInstance);
            HideSpinningWheel();
            base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
        }

        /// <summary>
        /// Resets the tab to its empty state and shows the spinning wheel until the next snapshot
        /// arrives.
        /// </summary>
        protected override void ClearAssetData()
        {
            Scene = null;
            // Clearing the selection has to happen while NodeInstances is still populated, because
            // the setter calls ClearComponentsUI on the old node's instance.
            SelectedSceneNode = null;
            SceneRenderer = null;
            Renderer.Renderable = null;
            maTreeViewSceneNodesById.Clear();
            mSceneNodesTreeView.Nodes.Clear();
            // Each node instance is disposed before the map is emptied.
            foreach (var nodeInstance in NodeInstances.Values)
                nodeInstance.Dispose();
            NodeInstances.Clear();
            if (AssetCache != null)
            {
                AssetCache.Dispose();
                AssetCache = null;
            }
            if (TextureCache != null)
            {
                TextureCache = null;
            }
            ShowSpinningWheel();
        }

        /// <summary>
        /// Decodes scene edit messages in the exact field order the server writes them. When
        /// muiRevisionId is anything other than 65535, or no scene is loaded, the base class
        /// handles the message instead.
        /// </summary>
        public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
        {
            if (muiRevisionId != 65535 || Scene == null)
            {
                base.ApplyAssetMessage(_msgType, _msg);
                return;
            }

            switch (_msgType)
            {
                case ServerMessageType.AssetMessage_CreateNode:
                    {
                        ushort uiParentNodeId = _msg.ReadUInt16();
                        string strName = _msg.ReadString();
                        Vector3 vPos = _msg.ReadVector3();
                        OnSceneNodeCreated(uiParentNodeId, strName, vPos);
                        break;
                    }
                case ServerMessageType.AssetMessage_DuplicateNode:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        ushort uiDuplicatedNodeId = _msg.ReadUInt16();
                        string strNodeName = _msg.ReadString();
                        bool bRecursive = _msg.ReadBoolean();
                        OnSceneNodeDuplicated(uiNodeId, uiDuplicatedNodeId, strNodeName, bRecursive);
                        break;
                    }
                case ServerMessageType.AssetMessage_SetNodeName:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        string strName = _msg.ReadString();
                        OnSceneNodeNameChanged(uiNodeId, strName);
                        break;
                    }
                case ServerMessageType.AssetMessage_SetNodeParent:
                    {
                        ushort uiAssetId = _msg.ReadUInt16();
                        ushort uiParentId = _msg.ReadUInt16();
                        ushort uiIndex = _msg.ReadUInt16();
                        bool bKeepLocalTransform = _msg.ReadBoolean();
                        OnSceneNodeParentChanged(uiAssetId, uiParentId, uiIndex, bKeepLocalTransform);
                        break;
                    }
                case ServerMessageType.AssetMessage_DeleteNode:
                    {
                        ushort uiAssetId = _msg.ReadUInt16();
                        OnSceneNodeDeleted(uiAssetId);
                        break;
                    }
                case ServerMessageType.AssetMessage_SetNodePosition:
                    {
                        ushort uiMemberId = _msg.ReadUInt16();
                        ushort uiNodeId = _msg.ReadUInt16();
                        // Skips this member's own echo while a local position change for the same
                        // selected node is pending. For example, if a drag sends positions A and
                        // then B, the echo of A is not written back over B. A skipped echo does
                        // not clear the flag; it stays set until an update runs
                        // OnSceneNodePositionUpdated for that node or the selection changes.
                        if (uiMemberId == ProjectPane.Client.MemberId && SelectedSceneNode != null &&
                            SelectedSceneNode.NodeId == uiNodeId && mbWaitingForPositionAck)
                            break;
                        Vector3 vPosition = _msg.ReadVector3();
                        OnSceneNodePositionUpdated(uiNodeId, vPosition);
                        break;
                    }
                case ServerMessageType.AssetMessage_SetNodeOrientation:
                    {
                        ushort uiMemberId = _msg.ReadUInt16();
                        ushort uiNodeId = _msg.ReadUInt16();
                        // Same echo suppression as for position, using the orientation flag.
                        if (uiMemberId == ProjectPane.Client.MemberId && SelectedSceneNode != null &&
                            SelectedSceneNode.NodeId == uiNodeId && mbWaitingForOrientationAck)
                            break;
                        Quaternion qOrientation = _msg.ReadQuaternion();
                        OnSceneNodeOrientationUpdated(uiNodeId, qOrientation);
                        break;
                    }
                case ServerMessageType.AssetMessage_SetNodeScale:
                    {
                        ushort uiMemberId = _msg.ReadUInt16();
                        ushort uiNodeId = _msg.ReadUInt16();
                        // Same echo suppression as for position, using the scale flag.
                        if (uiMemberId == ProjectPane.Client.MemberId && SelectedSceneNode != null &&
                            SelectedSceneNode.NodeId == uiNodeId && mbWaitingForScaleAck)
                            break;
                        Vector3 vScale = _msg.ReadVector3();
                        OnSceneNodeScaleUpdated(uiNodeId, vScale);
                        break;
                    }
                case ServerMessageType.AssetMessage_CreateGameObjectComponent:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        GameObjectComponentType eComponentType = (GameObjectComponentType)_msg.ReadByte();
                        // The component is added to the data node first, so the instance receives
                        // the created Component object.
                        Component createdComponent = Scene.NodeTree.NodesById[uiNodeId].AddComponent(eComponentType);
                        NodeInstances[uiNodeId].OnComponentAdded(createdComponent);
                        break;
                    }
                case ServerMessageType.AssetMessage_DeleteComponent:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        ushort uiComponentId = _msg.ReadUInt16();
                        // Removal runs in the opposite order to creation: the instance is removed
                        // while the data component still exists, then the data component is
                        // deleted.
                        NodeInstances[uiNodeId].OnComponentRemoved(uiComponentId);
                        Scene.NodeTree.NodesById[uiNodeId].DeleteComponent(uiComponentId);
                        break;
                    }
                case ServerMessageType.AssetMessage_ApplyComponentMessage:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        ushort uiComponentId = _msg.ReadUInt16();
                        ushort uiMemberId = _msg.ReadUInt16();
                        // The first argument tells the component instance whether this client sent
                        // the message, by comparing the sender's member id with this client's.
                        NodeInstances[uiNodeId].ComponentInstances[uiComponentId].ApplyMessage(ProjectPane.Client.MemberId == uiMemberId, _msg);
                        break;
                    }
                default:
                    base.ApplyAssetMessage(_msgType, _msg);
                    break;
            }
        }

        /// <summary>
        /// The node's id comes from the local tree's GenerateNextNodeId, not from the message. The
        /// local tree therefore has to produce the same id the server reported to the CreateNode
        /// callback, which looks the node up in NodesById.
        /// </summary>
        private void OnSceneNodeCreated(ushort _uiParentNodeId, string _strName, Vector3 _vPos)
        {
            SceneNode node = new SceneNode(Scene.NodeTree, Scene.NodeTree.GenerateNextNodeId(), _uiParentNodeId, _strName);
            // The received position is global, so it is applied before the node joins the tree,
            // using SetGlobalPosition.
            node.SetGlobalPosition(_vPos);
            Scene.NodeTree.AddNode(node);
            SetupSceneNodeInstance(node);
        }

        private void OnSceneNodeDuplicated(ushort _uiNodeId, ushort _uiDuplicatedNodeId, string _strNodeName, bool _bRecursive)
        {
            SceneNode duplicatedNode = Scene.NodeTree.NodesById[_uiDuplicatedNodeId];
            // DuplicateNode returns the new top node. A recursive copy also brings descendants
            // that need their own tree rows and instances.
            SceneNode newNode = Scene.NodeTree.DuplicateNode(duplicatedNode, _strNodeName, _bRecursive);
            if (_bRecursive)
                SetupSceneBranchInstances(newNode);
            else
                SetupSceneNodeInstance(newNode);
        }

        /// <summary>
        /// Moves a node to a new parent and sibling index, in both the data tree and the tree view.
        /// With _bKeepLocalTransform false the world transform is preserved: a node at world
        /// (5,0,0) under a parent at (3,0,0) has local (2,0,0), and after moving to the top level
        /// its local position becomes (5,0,0).
        /// </summary>
        private void OnSceneNodeParentChanged(ushort _uiNodeId, ushort _uiParentNodeId, ushort _uiInsertIndex, bool _bKeepLocalTransform)
        {
            SceneNode node = Scene.NodeTree.NodesById[_uiNodeId];
            Matrix globalMatrix = Matrix.Identity;
            if (!_bKeepLocalTransform)
                globalMatrix = node.ComputeGlobalMatrix();
            // The row is detached using the old ParentNodeId, so this step must come before
            // SetNodeParent changes it.
            if (node.ParentNodeId != 65535)
                maTreeViewSceneNodesById[node.ParentNodeId].Children.Remove(maTreeViewSceneNodesById[node.NodeId]);
            else
                mSceneNodesTreeView.Nodes.Remove(maTreeViewSceneNodesById[node.NodeId]);

            Scene.NodeTree.SetNodeParent(_uiNodeId, _uiParentNodeId, _uiInsertIndex);

            // After SetNodeParent, node.ParentNodeId holds the new parent, and the row is inserted
            // at the same index the data tree used.
            if (node.ParentNodeId != 65535)
                maTreeViewSceneNodesById[node.ParentNodeId].Children.Insert(_uiInsertIndex, maTreeViewSceneNodesById[node.NodeId]);
            else
                mSceneNodesTreeView.Nodes.Insert(_uiInsertIndex, maTreeViewSceneNodesById[node.NodeId]);
            if (!_bKeepLocalTransform)
                node.SetupFromGlobalMatrix(globalMatrix);
        }

        private void OnSceneNodeNameChanged(ushort _uiNodeId, string _strNewName)
        {
            Scene.NodeTree.NodesById[_uiNodeId].Name = _strNewName;
            maTreeViewSceneNodesById[_uiNodeId].Text = _strNewName;
        }

        /// <summary>
        /// Detaches the node from its parent's children, or from RootNodes when its parent is
        /// 65535, and removes it from the tree view and both id maps. Its own children are not
        /// walked.
        /// </summary>
        private void OnSceneNodeDeleted(ushort _uiNodeId)
        {
            SceneNode node = Scene.NodeTree.NodesById[_uiNodeId];
            if (node.ParentNodeId == 65535)
            {
                Scene.NodeTree.RootNodes.Remove(node);
                mSceneNodesTreeView.Nodes.Remove(maTreeViewSceneNodesById[node.NodeId]);
            }
            else
            {
                Scene.NodeTree.NodesById[node.ParentNodeId].Children.Remove(node);
                maTreeViewSceneNodesById[node.ParentNodeId].Children.Remove(maTreeViewSceneNodesById[node.NodeId]);
            }
            Scene.NodeTree.NodesById.Remove(_uiNodeId);
            maTreeViewSceneNodesById.Remove(node.NodeId);
            // The selection is cleared before NodeInstances loses the entry, because the setter
            // still needs that instance to tear down its component UI.
            if (SelectedSceneNode != null && SelectedSceneNode.NodeId == _uiNodeId)
                SelectedSceneNode = null;
            NodeInstances.Remove(_uiNodeId);
        }

        /// <summary>
        /// Writes the new position into the data node. Only when the node is selected are the edit
        /// boxes refreshed and the pending-ack flag cleared, since other nodes have no transform
        /// UI.
        /// </summary>
        private void OnSceneNodePositionUpdated(ushort _uiNodeId, Vector3 _vPosition)
        {
            Scene.NodeTree.NodesById[_uiNodeId].Transform.Position = _vPosition;
            if (SelectedSceneNode != null && SelectedSceneNode.NodeId == _uiNodeId)
            {
                SelectedSceneNode.Transform.Position = _vPosition;
                mbWaitingForPositionAck = false;
                NodeInstances[_uiNodeId].TransformInstance.UpdatePositionEditBoxes();
            }
        }

        /// <summary>
        /// Same as the position handler, for orientation.
        /// </summary>
        private void OnSceneNodeOrientationUpdated(ushort _uiNodeId, Quaternion _qOrientation)
        {
            Scene.NodeTree.NodesById[_uiNodeId].Transform.Orientation = _qOrientation;
            if (SelectedSceneNode != null && SelectedSceneNode.NodeId == _uiNodeId)
            {
                SelectedSceneNode.Transform.Orientation = _qOrientation;
                mbWaitingForOrientationAck = false;
                NodeInstances[_uiNodeId].TransformInstance.UpdateOrientationEditBoxes();
            }
        }

        /// <summary>
        /// Same as the position handler, for scale.
        /// </summary>
        private void OnSceneNodeScaleUpdated(ushort _uiNodeId, Vector3 _vScale)
        {
            Scene.NodeTree.NodesById[_uiNodeId].Transform.Scale = _vScale;
            if (SelectedSceneNode != null && SelectedSceneNode.NodeId == _uiNodeId)
            {
                SelectedSceneNode.Transform.Scale = _vScale;
                mbWaitingForScaleAck = false;
                NodeInstances[_uiNodeId].TransformInstance.UpdateScaleEditBoxes();
            }
        }

        /// <summary>
        /// Creates a tree row and a SceneNodeInstance for one node. The parent's row must already
        /// be in maTreeViewSceneNodesById, and the new row is appended as the last child or last
        /// top-level row.
        /// </summary>
        private void SetupSceneNodeInstance(SceneNode _sceneNode)
        {
            var newTreeNode = new TreeViewNode(mSceneNodesTreeView, _sceneNode.Name, _sceneNode.NodeId);
            // Written with the indexer, so an existing id is overwritten rather than throwing.
            maTreeViewSceneNodesById[_sceneNode.NodeId] = newTreeNode;

            if (_sceneNode.ParentNodeId == 65535)
                mSceneNodesTreeView.Nodes.Add(newTreeNode);
            else
                maTreeViewSceneNodesById[_sceneNode.ParentNodeId].Children.Add(newTreeNode);
            NodeInstances[_sceneNode.NodeId] = new SceneNodeInstance(this, _sceneNode);
        }

        /// <summary>
        /// Depth-first and parent-first, which satisfies SetupSceneNodeInstance's rule that the
        /// parent's row must exist before its children.
        /// </summary>
        private void SetupSceneBranchInstances(SceneNode _sceneNode)
        {
            SetupSceneNodeInstance(_sceneNode);
            foreach (var childNode in _sceneNode.Children)
            {
                SetupSceneBranchInstances(childNode);
            }
        }

        /// <summary>
        /// Refreshes displayed asset names after a project entry is renamed. Only the selected node
        /// is checked, because it is the only node whose component UI is built. Each component
        /// refreshes at most one name: the first matching reference wins, then continue moves on.
        /// </summary>
        internal void OnProjectEntryNameChanged(ushort _uiEntryId)
        {
            if (SelectedSceneNode == null)
                return;

            foreach (var componentInstance in NodeInstances[SelectedSceneNode.NodeId].ComponentInstances.Values)
            {
                var modelRendererInstance = componentInstance as CraftStudio.Project.Scene.Components.ModelRendererInstance;
                if (modelRendererInstance != null && modelRendererInstance.Component.ModelId == _uiEntryId)
                {
                    modelRendererInstance.UpdateModelName();
                    continue;
                }
                var mapRendererInstance = componentInstance as CraftStudio.Project.Scene.Components.MapRendererInstance;
                if (mapRendererInstance != null && mapRendererInstance.Component.MapId == _uiEntryId)
                {
                    mapRendererInstance.UpdateMapName();
                    continue;
                }
                var scriptedBehaviorInstance = componentInstance as CraftStudio.Project.Scene.Components.ScriptedBehaviorInstance;
                if (scriptedBehaviorInstance != null && scriptedBehaviorInstance.Component.ScriptId == _uiEntryId)
                {
                    scriptedBehaviorInstance.UpdateScriptName();
                    continue;
                }
                var physicsInstance = componentInstance as CraftStudio.Project.Scene.Components.PhysicsInstance;
                // A physics component checks model, map and tileset in that order. If it
                // references entry 12 as both model and tileset, a rename of 12 refreshes only the
                // model name.
                if (physicsInstance != null)
                {
                    if (physicsInstance.Component.ModelId == _uiEntryId)
                    {
                        physicsInstance.UpdateModelName();
                        continue;
                    }
                    if (physicsInstance.Component.MapId == _uiEntryId)
                    {
                        physicsInstance.UpdateMapName();
                        continue;
                    }
                    if (physicsInstance.Component.TileSetId == _uiEntryId)
                    {
                        physicsInstance.UpdateTileSetName();
                        continue;
                    }
                }
                var textRendererInstance = componentInstance as CraftStudio.Project.Scene.Components.TextRendererInstance;
                if (textRendererInstance != null && textRendererInstance.Component.FontId == _uiEntryId)
                {
                    textRendererInstance.UpdateFontName();
                    continue;
                }
            }
        }

        /// <summary>
        /// Precondition: a scene is loaded and a node is selected. The request goes out, the change
        /// is applied locally without waiting, and the ack flag is set so the server's echo is
        /// skipped.
        /// </summary>
        internal void SetSelectedNodePosition(Vector3 _vPos)
        {
            // This request addresses the scene by Scene.Id, where the other requests use
            // AssetEntry.Id.
            ProjectPane.Client.SetNodePosition(Scene.Id, SelectedSceneNode.NodeId, _vPos);
            SelectedSceneNode.Transform.Position = _vPos;
            mbWaitingForPositionAck = true;
            NodeInstances[SelectedSceneNode.NodeId].TransformInstance.UpdatePositionEditBoxes();
        }

        /// <summary>
        /// Same flow as SetSelectedNodePosition, for orientation.
        /// </summary>
        internal void SetSelectedNodeOrientation(Quaternion _qOrientation)
        {
            ProjectPane.Client.SetNodeOrientation(Scene.Id, SelectedSceneNode.NodeId, _qOrientation);
            SelectedSceneNode.Transform.Orientation = _qOrientation;
            mbWaitingForOrientationAck = true;
            NodeInstances[SelectedSceneNode.NodeId].TransformInstance.UpdateOrientationEditBoxes();
        }

        /// <summary>
        /// Same flow as SetSelectedNodePosition, for scale.
        /// </summary>
        internal void SetSelectedNodeScale(Vector3 _vScale)
        {
            ProjectPane.Client.SetNodeScale(Scene.Id, SelectedSceneNode.NodeId, _vScale);
            SelectedSceneNode.Transform.Scale = _vScale;
            mbWaitingForScaleAck = true;
            NodeInstances[SelectedSceneNode.NodeId].TransformInstance.UpdateScaleEditBoxes();
        }

        protected override void ShowSpinningWheel()
        {
            // Checking Parent keeps the wheel from being added to the view panel twice; Reset
            // restarts it each time it is shown.
            if (mSpinningWheel.Parent == null)
            {
                mSpinningWheel.Reset();
                mViewPanel.AddChild(mSpinningWheel);
            }
        }

        protected override void HideSpinningWheel()
        {
            // Removes the wheel only when it is attached, so calling this twice does nothing the
            // second time.
            if (mSpinningWheel.Parent != null)
            {
                mViewPanel.RemoveChild(mSpinningWheel);
            }
        }
    }
}
