/*
 * Builds the model tab's whole interface and switches between its Build, Paint and Animate
 * layouts. The constructor makes a left panel, with a three-button mode row above an empty
 * container, and a right splitter that holds the 3D viewport, a revision and import/export row,
 * and the chat room. Each Build*Panel helper creates one mode's controls once and does not attach
 * them to the container. SetupEditMode attaches one of them and moves the shared node-tree group
 * between the Build and Animate layouts. Node creation, parenting, animation linking and animation
 * revision save or restore are sent as requests through ProjectPane.Client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CraftStudio.Panes;
using CraftStudio.Project.Popups;
using CraftStudio.Render;
using CraftStudio.Render.Camera;
using CraftStudio.i18n;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace CraftStudio.Project.Model
{
    /// <summary>
    /// The model tab's constructor and layout: build, paint and animate panels, 3D view, imports and exports.
    /// </summary>
    partial class ModelTab
    {
        /// <summary>
        /// Revision id meaning "the current asset" (no past revision loaded).
        /// </summary>
        public const ushort NotLoadedAssetId = 65535;

        /// <summary>
        /// Three axis components; their underlying values are 0, 1 and 2 in declaration order.
        /// </summary>
        public enum TransformChannel
        {
            X,
            Y,
            Z
        }

        /// <summary>
        /// StructureEditMode is a compile-time alias for ModelTabEditMode.Build.
        /// </summary>
        public static class ModelEditMode
        {
            public const ModelTabEditMode StructureEditMode = ModelTabEditMode.Build;
        }

        public static class RandomUtils
        {
            /// <summary>
            /// One instance is shared by every call, so successive calls draw from a single
            /// sequence instead of reseeding each time.
            /// </summary>
            private static Random sRandom = new Random();

            /// <summary>
            /// Returns _iDigits lowercase hex characters, each picked on its own, so 4 gives a
            /// four-character string such as one made of any of 0-9 and a-f. Zero gives an empty
            /// string, and a negative count makes the StringBuilder constructor throw
            /// ArgumentOutOfRangeException.
            /// </summary>
            public static string NextHex(int _iDigits)
            {
                var strbHex = new StringBuilder(_iDigits);
                for (int i = 0; i < _iDigits; i++)
                {
                    // Next(16) yields 0 to 15, which covers exactly the indices of the
                    // 16-character digit string.
                    strbHex.Append("0123456789abcdef"[sRandom.Next(16)]);
                }
                return strbHex.ToString();
            }
        }

        /// <summary>
        /// Matches any single character that is not an ASCII letter, a digit or an underscore.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NodeNameRegex = new System.Text.RegularExpressions.Regex("[^A-Za-z0-9_]");

        /// <summary>
        /// NotLoadedAssetId here means no animation is active; the revision-dropdown handler and
        /// SaveOrRestoreAnimationRevision return early in that case.
        /// </summary>
        private ushort muiActiveAnimationId = NotLoadedAssetId;
        /// <summary>
        /// NotLoadedAssetId means the current animation is shown rather than a past revision.
        /// SaveOrRestoreAnimationRevision offers to save in that case and to restore otherwise.
        /// </summary>
        private ushort muiActiveAnimationRevisionId = NotLoadedAssetId;

        /// <summary>
        /// First pane of the build splitter. It holds the bottom transform panel, and in Build mode
        /// it also holds the node-tree group.
        /// </summary>
        private Group mBuildGroup;
        /// <summary>
        /// The mode whose panel is on screen. SetupEditMode reads it as the previous mode before
        /// overwriting it, so it can copy viewport setups between Build and Paint.
        /// </summary>
        private ModelTabEditMode mShownEditMode = ModelTabEditMode.Build;

        public ModelTab(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
            : base(_projectPane, _assetEntry)
        {
            Screen screen = NotebookTab.Screen;
            UIManager manager = ProjectPane.Manager;
            // Both lookups start empty here; both are keyed by ushort ids.
            maTreeViewModelNodesById = new Dictionary<ushort, TreeViewNode>();
            maKeyFrameRows = new Dictionary<ushort, ListViewRow>();

            // These icons have to be loaded before BuildBuildPanel runs, because it passes them to
            // CreateTransformGroup.
            mPositionIconTex = manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Transform/Position");
            mAngleIconTex = manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Transform/Orientation");
            mBlockSizeIconTex = manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Transform/BlockSize");
            mPivotOffsetIconTex = manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Transform/PivotOffset");
            mScaleIconTex = manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Transform/Stretch");

            // The outer splitter starts the left panel at 340 px and keeps it at least 280 px
            // wide. The right pane, with a minimum of 300 px, takes the content splitter.
            Splitter splitter = new Splitter(screen, Direction.Right, false);
            splitter.AnchoredRect = AnchoredRect.CreateFull(10);
            NotebookTab.PageGroup.AddChild(splitter);
            splitter.SplitterOffset = 340;
            Group leftPanel = new Group(screen);
            splitter.FirstPane = leftPanel;
            splitter.FirstPaneMinSize = 280;

            // Button order must match ModelTabEditMode's numeric order. The click handler casts
            // the button index to the mode, and SetupEditMode casts the mode back to an index.
            var aModeButtons = new List<Button>();
            aModeButtons.Add(new Button(screen, Common.Build, null, Anchor.Center));
            aModeButtons.Add(new Button(screen, Common.Paint, null, Anchor.Center));
            aModeButtons.Add(new Button(screen, Common.Animate, null, Anchor.Center));
            mPanelButtonSet = new RadioButtonSet(screen, aModeButtons, true);
            mPanelButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            mPanelButtonSet.ClickHandler = (_set, _iSelectedButtonIndex) => SetupEditMode((ModelTabEditMode)_iSelectedButtonIndex);
            leftPanel.AddChild(mPanelButtonSet);

            mLeftPanelContainer = new Group(screen);
            // The top offset of 50 leaves room for the 40-px mode buttons above, with a 10-px gap.
            mLeftPanelContainer.AnchoredRect = AnchoredRect.CreateFull(0, 50, 0, 0);
            leftPanel.AddChild(mLeftPanelContainer);

            // The node group is created first but not attached anywhere here. SetupEditMode places
            // it into the build or animate layout, so it has to exist before the panels are shown.
            BuildModelNodesGroup(screen, manager);
            BuildBuildPanel(screen, manager);
            BuildPaintPanel(screen, manager);
            BuildAnimationPanel(screen, manager);

            // View, revisions, imports and exports, chat
            Splitter contentSplitter = new Splitter(screen, Direction.Up, false);
            splitter.SecondPane = contentSplitter;
            splitter.SecondPaneMinSize = 300;

            // The renderer and camera are set up before the viewport is created at the end of this
            // block, and the camera is registered in the renderer's camera list.
            Renderer = new Renderer(manager.Game, manager.Content);
            Camera = new ThirdPersonCamera(Renderer, Vector3.Zero, 3f);
            Renderer.Cameras.Add(Camera);

            Group mediaAreaGroup = new Group(screen);
            contentSplitter.FirstPaneMinSize = 200;
            contentSplitter.FirstPane = mediaAreaGroup;

            // The revision row is 30 px high, and the view panel below it starts at a top offset
            // of 30.
            BoxGroup revisionBoxGroup = new BoxGroup(screen, Orientation.Horizontal, 0);
            revisionBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 30);
            mediaAreaGroup.AddChild(revisionBoxGroup);
            // Only the revision dropdown is added with the expand flag, so it takes the spare
            // width while the buttons keep their own size.
            revisionBoxGroup.AddChild(mAssetRevisionDropDownBox, true);
            revisionBoxGroup.AddChild(mSaveOrRestoreRevisionButton);
            // Each import or export button shows just an icon, and its tooltip names the file
            // format it handles.
            AddImportExportButton(revisionBoxGroup, manager.ImportIcon, Common.Import + " (.java)", PrepareImportMinecraftModel);
            AddImportExportButton(revisionBoxGroup, manager.ExportIcon, Common.Export + " (.java)", PrepareExportMinecraftModel);
            AddImportExportButton(revisionBoxGroup, manager.ExportIcon, Common.Export + " (.csjsmodel)", PrepareExportCSJSONModel);
            AddImportExportButton(revisionBoxGroup, manager.ExportIcon, Common.Export + " (.csjsmodelanim)", PrepareExportCSJSONModelAnimation);
            AddImportExportButton(revisionBoxGroup, manager.ExportIcon, Common.Export + " (.png)", PrepareExportTexture);
            AddImportExportButton(revisionBoxGroup, manager.ExportIcon, Common.Export + " (.obj)", PrepareExportOBJ);

            mViewPanel = new Panel(screen, manager.ViewPanelTex, screen.Style.PanelCornerSize);
            mViewPanel.Padding = new Box(6);
            mViewPanel.AnchoredRect = AnchoredRect.CreateFull(0, 30, 0, 0);
            mediaAreaGroup.AddChild(mViewPanel);
            mModelViewport = new EditableModelViewport(screen, this);
            mViewPanel.AddChild(mModelViewport);

            // The chat fills the lower pane of the content splitter. It is opened and given the
            // model-controls hint, drawn at half the default text colour.
            contentSplitter.SecondPane = mChatRoom;
            mChatRoom.ToggleChat(true);
            mChatRoom.AppendToChat(Common.ModelControls, screen.Style.DefaultTextColor * 0.5f);

            // The tab starts in Build mode. Subscribe runs only after every panel and field it
            // might touch has been built.
            SetupEditMode(ModelTabEditMode.Build);
            Subscribe();
        }

        /// <summary>
        /// Wraps a parameterless action in a click handler that ignores the clicked button, and
        /// appends the button to the given row.
        /// </summary>
        private void AddImportExportButton(BoxGroup _group, Texture2D _iconTex, string _strTooltip, Action _action)
        {
            Button button = new Button(NotebookTab.Screen, "", _iconTex, Anchor.Center, _strTooltip);
            button.ClickHandler = _button => _action();
            _group.AddChild(button);
        }

        private void BuildModelNodesGroup(Screen _screen, UIManager _manager)
        {
            mModelNodesGroup = new Group(_screen);

            BoxGroup addBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            addBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            mModelNodesGroup.AddChild(addBoxGroup);
            Button addBlockButton = new Button(_screen, Common.AddModelBlock, _manager.AddOrRemoveIconTex, Anchor.Center, Common.CreateBlock);
            // false creates a regular block; true creates a hook, which CreateNode then shrinks to
            // zero size.
            addBlockButton.ClickHandler = _button => CreateNode(false);
            addBoxGroup.AddChild(addBlockButton, true);
            Button addHookButton = new Button(_screen, Common.AddModelHook, _manager.AddOrRemoveIconTex, Anchor.Center, Common.CreateHook);
            addHookButton.ClickHandler = _button => CreateNode(true);
            addBoxGroup.AddChild(addHookButton, true);

            mModelNodesTreeView = new TreeView(_screen);
            mModelNodesTreeView.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
            // Each tree node's Tag holds its model node id, and the id is looked up in
            // ActiveModelNodeTree, the tree for the current mode. If nothing is selected or the id
            // is not found, node stays null and the selection is cleared. It is only assigned when
            // it differs, so reselecting the same node does not run the setter again.
            mModelNodesTreeView.SelectHandler = _treeView =>
            {
                if (Model == null) return;
                ModelNode node = null;
                if (_treeView.SelectedNode != null)
                {
                    ActiveModelNodeTree.NodesById.TryGetValue((ushort)_treeView.SelectedNode.Tag, out node);
                }
                if (node != SelectedModelNode) SelectedModelNode = node;
            };
            // Asks the server to reparent the dragged node. A null target sends 65535, meaning no
            // parent, and a negative drop index is clamped to 0. The handler returns false whether
            // or not a request was sent.
            mModelNodesTreeView.DragNDropHandler = (_sourceNode, _targetNode, _iIndex) =>
            {
                if (CanEditAsset)
                {
                    ushort uiParentId = _targetNode != null ? (ushort)_targetNode.Tag : (ushort)65535;
                    ProjectPane.Client.SetNodeParent(AssetEntry.Id, (ushort)_sourceNode.Tag, uiParentId, (ushort)Math.Max(0, _iIndex));
                }
                return false;
            };
            Button renameButton = new Button(_screen, "", _manager.RenameIcon, Anchor.Center, Common.RenameModelBlock);
            renameButton.ClickHandler = _button => RenameNode();
            mModelNodesTreeView.ActionButtons.Add(renameButton);
            Button deleteButton = new Button(_screen, "", _manager.TrashIcon, Anchor.Center, Common.DeleteModelBlock);
            deleteButton.ClickHandler = _button => DeleteNode();
            mModelNodesTreeView.ActionButtons.Add(deleteButton);
            mModelNodesGroup.AddChild(mModelNodesTreeView);

            // A hint row placed 45 px down and 40 px high; this method creates it but does not add
            // it to any parent.
            mClickHereToCreateBlockGroup = new Group(_screen);
            mClickHereToCreateBlockGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 45, 0, 40);
            Label clickHereLabel = new Label(_screen, Common.ClickHereToCreateBlock, Anchor.Center);
            clickHereLabel.AnchoredRect = AnchoredRect.CreateFull(0);
            mClickHereToCreateBlockGroup.AddChild(clickHereLabel);
        }

        /// <summary>
        /// Names the node with its prefix plus the first free number, starting at node count + 1.
        /// For example, with three nodes named Block1, Block2 and Block4, the search starts at 4,
        /// finds Block4 taken, and uses Block5. The name check is case-sensitive and covers every
        /// node in the reference tree.
        /// </summary>
        private void CreateNode(bool _bHook)
        {
            if (!CanEditAsset) return;

            int iIndex = Model.NodeTree.NodesById.Count + 1;
            string strPrefix = _bHook ? "Hook" : "Block";
            var lNames = new HashSet<string>();
            foreach (ModelNode node in Model.NodeTree.NodesById.Values) lNames.Add(node.Name);
            while (lNames.Contains(strPrefix + iIndex)) iIndex++;

            // A new node goes under the selected node only in Build mode; otherwise it goes under
            // 65535, the root.
            ushort uiParentId = SelectedModelNode != null && EditMode == ModelTabEditMode.Build ? SelectedModelNode.NodeId : (ushort)65535;
            // A child starts at its parent's global block centre, and a root node starts at the
            // origin.
            Vector3 vPosition = uiParentId != 65535 ? Model.NodeTree.NodesById[uiParentId].GetGlobalBlockCenterPosition() : Vector3.Zero;
            ProjectPane.Client.CreateNode(AssetEntry.Id, uiParentId, strPrefix + iIndex, vPosition, (_uiModelId, _uiNodeId) =>
            {
                // This runs in the creation callback, once the server has assigned the node id. It
                // is the only way a hook gets its zero block size.
                if (_bHook) ProjectPane.Client.SetModelBlockSize(AssetEntry.Id, _uiNodeId, IntVector3.Zero);
            });
        }

        private void BuildBuildPanel(Screen _screen, UIManager _manager)
        {
            mBuildAndLayoutPanelSplitter = new Splitter(_screen, Direction.Down, false);
            mBuildAndLayoutPanelSplitter.AnchoredRect = AnchoredRect.CreateFull(0);
            mBuildAndLayoutPanelSplitter.SplitterOffset = 300;
            mBuildGroup = new Group(_screen);
            mBuildAndLayoutPanelSplitter.FirstPane = mBuildGroup;
            mBuildAndLayoutPanelSplitter.FirstPaneMinSize = 300;

            // The five groups are stored by their TransformMode value. Every group has three edit
            // boxes, handed back through the out arrays. Only block size uses the integer
            // validator; the others accept floats.
            maTransformGroups = new Group[5];
            maTransformGroups[(int)TransformMode.Position] = CreateTransformGroup(mPositionIconTex, Common.Position, 3, EditBox.FloatValidator, OnChangePosition, out maPositionEditBoxes);
            maTransformGroups[(int)TransformMode.Orientation] = CreateTransformGroup(mAngleIconTex, Common.Orientation, 3, EditBox.FloatValidator, OnChangeOrientation, out maOrientationEditBoxes);
            maTransformGroups[(int)TransformMode.Size] = CreateTransformGroup(mBlockSizeIconTex, Common.BlockSize, 3, EditBox.IntegerValidator, OnChangeBlockSize, out maBlockSizeEditBoxes);
            maTransformGroups[(int)TransformMode.PivotOffset] = CreateTransformGroup(mPivotOffsetIconTex, Common.PivotOffset, 3, EditBox.FloatValidator, OnChangePivotOffset, out maOffsetEditBoxes);
            maTransformGroups[(int)TransformMode.Scale] = CreateTransformGroup(mScaleIconTex, Common.Stretch, 3, EditBox.FloatValidator, OnChangeScale, out maScaleEditBoxes);
            // All five groups share one rectangle, 40 px down and 80 px high, the same as the info
            // label's rectangle below.
            foreach (Group transformGroup in maTransformGroups)
            {
                transformGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 80);
            }

            mBuildTransformPanel = new Panel(_screen, _manager.ToolPanelTex, _screen.Style.PanelCornerSize);
            mBuildTransformPanel.Padding = new Box(5);
            // The 140-px bottom panel matches the Build-mode node group, which SetupEditMode stops
            // 150 px above the bottom, leaving a 10-px gap.
            mBuildTransformPanel.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 140);
            mBuildTransformButtonSet = CreateTransformButtonSet();
            mBuildTransformButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            mBuildTransformButtonSet.ClickHandler = SetupTransformMode;
            mBuildTransformPanel.AddChild(mBuildTransformButtonSet);
            mBuildTransformInfoLabel = new Label(_screen, "", Anchor.Center);
            mBuildTransformInfoLabel.WrapText = true;
            mBuildTransformInfoLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 80);
            mBuildTransformPanel.AddChild(mBuildTransformInfoLabel);
            mBuildGroup.AddChild(mBuildTransformPanel);

            // Block UV layout
            mBlockUVLayoutPanel = new Panel(_screen, _manager.ToolPanelTex, _screen.Style.PanelCornerSize);
            mBlockUVLayoutPanel.Padding = new Box(5);
            // The UV layout panel is the lower splitter pane, kept at least 150 px high.
            mBuildAndLayoutPanelSplitter.SecondPane = mBlockUVLayoutPanel;
            mBuildAndLayoutPanelSplitter.SecondPaneMinSize = 150;

            BoxGroup unwrapBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            unwrapBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            mBlockUVLayoutPanel.AddChild(unwrapBoxGroup);
            unwrapBoxGroup.AddChild(new Label(_screen, Common.BlockUnwrapMode, Anchor.Center));
            var lUnwrapItems = new List<DropDownItem>();
            lUnwrapItems.Add(new DropDownItem(_screen, Common.BlockUnwrapModeCollapsed, null));
            lUnwrapItems.Add(new DropDownItem(_screen, Common.BlockUnwrapModeFull, null));
            lUnwrapItems.Add(new DropDownItem(_screen, Common.BlockUnwrapModeCustom, null));
            // Item order is collapsed, full, custom, and index 0 (collapsed) is selected at start.
            mBlockUnwrapModeDropDownBox = new DropDownBox(_screen, lUnwrapItems, 0);
            mBlockUnwrapModeDropDownBox.ChangeHandler = OnChangeBlockUnwrapMode;
            unwrapBoxGroup.AddChild(mBlockUnwrapModeDropDownBox, true);

            BoxGroup transformBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            transformBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
            mBlockUVLayoutPanel.AddChild(transformBoxGroup);
            // OnRotateUVQuad receives the button index, and the buttons are ordered 0°, 90°, -90°,
            // 180°.
            var lRotateButtons = new List<Button>();
            lRotateButtons.Add(new Button(_screen, "0°", null, Anchor.Center));
            lRotateButtons.Add(new Button(_screen, "90°", null, Anchor.Center));
            lRotateButtons.Add(new Button(_screen, "-90°", null, Anchor.Center));
            lRotateButtons.Add(new Button(_screen, "180°", null, Anchor.Center));
            mRotateButtonSet = new RadioButtonSet(_screen, lRotateButtons, false);
            mRotateButtonSet.ClickHandler = OnRotateUVQuad;
            mRotateButtonSet.Expand = true;
            transformBoxGroup.AddChild(mRotateButtonSet, true);
            mMirrorHorizontalButton = new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MirrorHorizontally"), Anchor.Center, Common.MirrorHorizontally);
            mMirrorHorizontalButton.ClickHandler = OnMirrorUVQuadHorizontally;
            transformBoxGroup.AddChild(mMirrorHorizontalButton);
            mMirrorVerticalButton = new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MirrorVertically"), Anchor.Center, Common.MirrorVertically);
            mMirrorVerticalButton.ClickHandler = OnMirrorUVQuadVertically;
            transformBoxGroup.AddChild(mMirrorVerticalButton);

            mBlockUVLayoutViewport = new ModelBlockUVLayoutViewport(this);
            // The UV viewport starts 80 px down, below the two 40-px rows for unwrap mode and
            // rotate or mirror.
            mBlockUVLayoutViewport.AnchoredRect = AnchoredRect.CreateFull(0, 80, 0, 0);
            mBlockUVLayoutPanel.AddChild(mBlockUVLayoutViewport);
        }

        private void BuildPaintPanel(Screen _screen, UIManager _manager)
        {
            mPaintPanel = new Panel(_screen, _manager.ToolPanelTex, _screen.Style.PanelCornerSize);
            mPaintPanel.Padding = new Box(5);
            mPaintPanel.AnchoredRect = AnchoredRect.CreateFull(0);

            var lPaintButtons = new List<Button>();
            // Each tool button's Tag holds its PaintTool value, and the click handler reads the
            // Tag rather than casting the index. The list order still matters, because the colour
            // callback treats index 0 as the pen.
            lPaintButtons.Add(new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/BrushIcon"), Anchor.Center, Common.Pen, PaintableTextureViewport.PaintableTexturePaintTool.Pen));
            lPaintButtons.Add(new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/EraserIcon"), Anchor.Center, Common.Eraser, PaintableTextureViewport.PaintableTexturePaintTool.Eraser));
            lPaintButtons.Add(new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/SelectIcon"), Anchor.Center, "", PaintableTextureViewport.PaintableTexturePaintTool.RectangleSelection));
            lPaintButtons.Add(new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MoveIcon"), Anchor.Center, "", PaintableTextureViewport.PaintableTexturePaintTool.MoveLayer));
            PaintToolButtonSet = new RadioButtonSet(_screen, lPaintButtons, true);
            PaintToolButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            PaintToolButtonSet.ClickHandler = (_set, _iSelectedButtonIndex) =>
            {
                mPaintableTextureViewport.PaintTool = (PaintableTextureViewport.PaintableTexturePaintTool)PaintToolButtonSet.Buttons[_iSelectedButtonIndex].Tag;
            };
            mPaintPanel.AddChild(PaintToolButtonSet);

            BoxGroup colorBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            colorBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
            mPaintPanel.AddChild(colorBoxGroup);
            PaintColorButton = new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/PaintColorIcon"), Anchor.Center, Common.SelectAColor);
            // The colour popup opens at the button's position, preset to the current paint colour.
            // Picking a colour also switches to the pen, selects its button (index 0) and tints
            // the button icon.
            PaintColorButton.ClickHandler = _button =>
            {
                _manager.ColorSelectPopup.Color = mPaintableTextureViewport.PaintColor;
                _manager.ColorSelectPopup.Open(PaintColorButton.LayoutRect.X, PaintColorButton.LayoutRect.Y, _color =>
                {
                    mPaintableTextureViewport.PaintTool = PaintableTextureViewport.PaintableTexturePaintTool.Pen;
                    PaintToolButtonSet.SelectedButtonIndex = 0;
                    mPaintableTextureViewport.PaintColor = _color;
                    PaintColorButton.IconColor = _color;
                });
            };
            colorBoxGroup.AddChild(PaintColorButton);
            // The brush size runs from 1 to MaxBrushSize and starts at 1. The handler casts the
            // value to byte before passing it to the viewport.
            PaintBrushSizeSlider = new Slider(_screen, 1, PaintableTextureViewport.MaxBrushSize, 1, 1);
            PaintBrushSizeSlider.ChangeHandler = () => { mPaintableTextureViewport.PaintBrushSize = (byte)PaintBrushSizeSlider.Value; };
            colorBoxGroup.AddChild(PaintBrushSizeSlider, true);
            Button cleanUpButton = new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/EraserIcon"), Anchor.Center, "Clean up texture");
            // Clean-up is ignored when the asset cannot be edited.
            cleanUpButton.ClickHandler = _button => { if (CanEditAsset) CleanUpTexture(); };
            colorBoxGroup.AddChild(cleanUpButton);

            BoxGroup textureSizeBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            textureSizeBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 80, 0, 40);
            mPaintPanel.AddChild(textureSizeBoxGroup);
            textureSizeBoxGroup.AddChild(new Label(_screen, Common.TextureSize, Anchor.Center));
            maTexSizeDropDownBoxes = new DropDownBox[2];
            for (int i = 0; i < 2; i++)
            {
                var lSizeItems = new List<DropDownItem>();
                // The loop doubles from 16 to 2048, giving 8 items (16, 32, 64, 128, 256, 512,
                // 1024, 2048). Each item's Tag is the size as a ushort, and index 0 (16) is
                // selected at start.
                for (int iSize = 16; iSize <= 2048; iSize *= 2)
                {
                    lSizeItems.Add(new DropDownItem(_screen, iSize.ToString(), (ushort)iSize));
                }
                maTexSizeDropDownBoxes[i] = new DropDownBox(_screen, lSizeItems, 0);
                // Both dropdowns report to the same OnChangeTextureSize handler.
                maTexSizeDropDownBoxes[i].ChangeHandler = OnChangeTextureSize;
                textureSizeBoxGroup.AddChild(maTexSizeDropDownBoxes[i], true);
            }

            mPaintableTextureViewport = new ModelTextureViewport(this);
            // The texture viewport starts 120 px down, below the three 40-px rows for tools,
            // colour and size.
            mPaintableTextureViewport.AnchoredRect = AnchoredRect.CreateFull(0, 120, 0, 0);
            mPaintPanel.AddChild(mPaintableTextureViewport);
        }

        private void BuildAnimationPanel(Screen _screen, UIManager _manager)
        {
            mAnimationGroup = new Group(_screen);
            mAnimationGroup.AnchoredRect = AnchoredRect.CreateFull(0);

            mAnimationPanel = new Panel(_screen, _manager.ToolPanelTex, _screen.Style.PanelCornerSize);
            mAnimationPanel.Padding = new Box(5);
            // The 170-px panel stacks rows at offsets 0, 40, 75 and 120, and the splitter below it
            // starts at 170.
            mAnimationPanel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 170);
            mAnimationGroup.AddChild(mAnimationPanel);

            // Linked animations
            BoxGroup animationBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            animationBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            mAnimationPanel.AddChild(animationBoxGroup);
            // The list starts with a single "no animation" item whose Tag is null. Changing the
            // selection clears the loaded animation data and sets it up again, unless no model is
            // loaded.
            mAnimationDropDownBox = new DropDownBox(_screen, new List<DropDownItem> { new DropDownItem(_screen, Common.NoModelAnimation, null) }, 0);
            mAnimationDropDownBox.ChangeHandler = _dropDownBox =>
            {
                if (Model == null) return;
                ClearAnimationData();
                SetupAnimation();
            };
            animationBoxGroup.AddChild(mAnimationDropDownBox, true);
            Button manageAnimationsButton = new Button(_screen, "", _manager.AddOrRemoveIconTex, Anchor.Center, Common.ManageModelAnimations);
            manageAnimationsButton.ClickHandler = _button => OpenManageAnimationsPopup();
            animationBoxGroup.AddChild(manageAnimationsButton);

            // Animation revisions
            BoxGroup revisionBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            revisionBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 30);
            mAnimationPanel.AddChild(revisionBoxGroup);
            mAnimationRevisionDropDownBox = new DropDownBox(_screen, new List<DropDownItem>(), 0);
            // The selected item's Tag is the revision id. ActiveAnimation is cleared first so that
            // SetupAnimation starts from nothing for the chosen revision. The handler does nothing
            // while disconnected or when no animation is active.
            mAnimationRevisionDropDownBox.ChangeHandler = _dropDownBox =>
            {
                if (!ProjectPane.Client.IsConnected || muiActiveAnimationId == NotLoadedAssetId) return;
                muiActiveAnimationRevisionId = (ushort)mAnimationRevisionDropDownBox.SelectedItem.Tag;
                ActiveAnimation = null;
                SetupAnimation();
            };
            revisionBoxGroup.AddChild(mAnimationRevisionDropDownBox, true);
            mSaveOrRestoreAnimRevisionButton = new Button(_screen, Common.SaveAssetRevision, null, Anchor.Center, "");
            mSaveOrRestoreAnimRevisionButton.ClickHandler = _button => SaveOrRestoreAnimationRevision();
            revisionBoxGroup.AddChild(mSaveOrRestoreAnimRevisionButton);

            // Duration and hold last keyframe
            BoxGroup durationBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            durationBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 75, 0, 40);
            mAnimationPanel.AddChild(durationBoxGroup);
            durationBoxGroup.AddChild(new Label(_screen, Common.AnimationDuration, Anchor.Center));
            mAnimDurationEditBox = new EditBox(_screen, "", EditBox.IntegerValidator);
            mAnimDurationEditBox.FocusHandler = EditBox.SelectAll;
            // The same handler commits the duration both on validation and when the field loses
            // focus. Integer validation limits the text to whole numbers.
            mAnimDurationEditBox.ValidateHandler = mAnimDurationEditBox.BlurHandler = OnChangeAnimationDuration;
            durationBoxGroup.AddChild(mAnimDurationEditBox, true);
            mHoldLastKeyframeCheckBox = new CheckBox(_screen, Common.HoldLastKeyframe);
            mHoldLastKeyframeCheckBox.ChangeHandler = OnToggleHoldLastKeyframe;
            durationBoxGroup.AddChild(mHoldLastKeyframeCheckBox);

            // Playback
            BoxGroup playbackBoxGroup = new BoxGroup(_screen, Orientation.Horizontal, 0);
            playbackBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 120, 0, 40);
            mAnimationPanel.AddChild(playbackBoxGroup);
            mPlayOrPauseButton = new Button(_screen, "", _manager.PlayButtonTex, Anchor.Center, Common.TogglePlayback);
            mPlayOrPauseButton.ClickHandler = _button => TogglePlayback();
            playbackBoxGroup.AddChild(mPlayOrPauseButton);
            mLoopCheckBox = new CheckBox(_screen, Common.PlaybackLoop);
            // Looping starts checked. The check box state is applied to playback only when a
            // playback object exists.
            mLoopCheckBox.CheckState = CheckBoxState.Checked;
            mLoopCheckBox.ChangeHandler = (_checkBox, _state) =>
            {
                if (mAnimationPlayback != null) mAnimationPlayback.Loop = _state == CheckBoxState.Checked;
            };
            playbackBoxGroup.AddChild(mLoopCheckBox);
            // The slider's 0..1 range is only an initial value. Its handler ignores changes while
            // playing, when there is no playback, or when the value already equals the current
            // frame, so nothing is updated twice.
            mAnimFrameSlider = new Slider(_screen, 0, 1, 0, 1);
            mAnimFrameSlider.ChangeHandler = () =>
            {
                if (mAnimationPlayback == null || IsAnimationPlaying || mAnimFrameSlider.Value == ActiveAnimationFrameIndex) return;
                ActiveAnimationFrameIndex = (ushort)mAnimFrameSlider.Value;
                UpdateAnimatedNodeTree();
            };
            playbackBoxGroup.AddChild(mAnimFrameSlider, true);
            mAnimFrameLabel = new Label(_screen, "0", Anchor.Center);
            playbackBoxGroup.AddChild(mAnimFrameLabel);

            // Keyframe of the selected block, keyframe list
            mAnimTransformAndListSplitter = new Splitter(_screen, Direction.Down, false);
            // The splitter starts below the 170-px animation panel. Its first pane holds the key
            // frame group, which in Animate mode also gets the node group ending 130 px above the
            // bottom, matching the 130-px transform panel.
            mAnimTransformAndListSplitter.AnchoredRect = AnchoredRect.CreateFull(0, 170, 0, 0);
            mAnimTransformAndListSplitter.SplitterOffset = 250;
            mAnimationGroup.AddChild(mAnimTransformAndListSplitter);
            Group keyFrameGroup = new Group(_screen);
            mAnimTransformAndListSplitter.FirstPane = keyFrameGroup;
            mAnimTransformAndListSplitter.FirstPaneMinSize = 200;

            mKeyFrameTransformPanel = new Panel(_screen, _manager.ToolPanelTex, _screen.Style.PanelCornerSize);
            mKeyFrameTransformPanel.Padding = new Box(5);
            mKeyFrameTransformPanel.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 130);
            keyFrameGroup.AddChild(mKeyFrameTransformPanel);
            mKeyFrameTransformButtonSet = CreateTransformButtonSet();
            mKeyFrameTransformButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            mKeyFrameTransformButtonSet.ClickHandler = SetupTransformMode;
            mKeyFrameTransformPanel.AddChild(mKeyFrameTransformButtonSet);
            mKeyFrameTransformInfoLabel = new Label(_screen, "", Anchor.Center);
            mKeyFrameTransformInfoLabel.WrapText = true;
            mKeyFrameTransformInfoLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 80);
            mKeyFrameTransformPanel.AddChild(mKeyFrameTransformInfoLabel);
            mAddOrRemoveKeyFrameButton = new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/TimeControls/AddKeyFrame"), Anchor.Center, Common.AddKeyframe);
            // The three key frame buttons sit in a 40-px row at the top right, at right offsets
            // 90, 45 and 0. Each is 40 px square.
            mAddOrRemoveKeyFrameButton.AnchoredRect = AnchoredRect.CreateTopRightAnchored(90, 40, 40, 40);
            mAddOrRemoveKeyFrameButton.ClickHandler = _button => ToggleKeyFrame();
            mMoveKeyframeBackwardButton = new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/TimeControls/MoveKeyframeBackward"), Anchor.Center, Common.MoveKeyframeBackward);
            mMoveKeyframeBackwardButton.AnchoredRect = AnchoredRect.CreateTopRightAnchored(45, 40, 40, 40);
            // The step is -1 or +1 frame, and its direction decides which way the key frame moves.
            mMoveKeyframeBackwardButton.ClickHandler = _button => MoveKeyFrame(-1);
            mMoveKeyframeForwardButton = new Button(_screen, "", _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/TimeControls/MoveKeyframeForward"), Anchor.Center, Common.MoveKeyframeForward);
            mMoveKeyframeForwardButton.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 40, 40, 40);
            mMoveKeyframeForwardButton.ClickHandler = _button => MoveKeyFrame(1);

            mKeyFramesListView = new ListView(_screen);
            // A 60-px frame column comes first, and the five 30-px columns follow it.
            mKeyFramesListView.AddColumn(Common.CurrentFrame, 60);
            // One column per transform: position, orientation, block size, pivot offset, stretch
            for (int i = 0; i < 5; i++)
            {
                mKeyFramesListView.AddColumn("", 30);
            }
            // Each row's Tag is its frame index. Selecting a row jumps to that frame and refreshes
            // the animated tree, but only when playback is stopped and the frame actually changes.
            mKeyFramesListView.SelectHandler = _listView =>
            {
                if (_listView.SelectedRow != null && !IsAnimationPlaying && ActiveAnimationFrameIndex != (ushort)_listView.SelectedRow.Tag)
                {
                    ActiveAnimationFrameIndex = (ushort)_listView.SelectedRow.Tag;
                    UpdateAnimatedNodeTree();
                }
            };
            mAnimTransformAndListSplitter.SecondPane = mKeyFramesListView;
            mAnimTransformAndListSplitter.SecondPaneMinSize = 80;
        }

        private void SetupEditMode(ModelTabEditMode _editMode)
        {
            ModelTabEditMode previousEditMode = mShownEditMode;
            mShownEditMode = _editMode;

            // A field being edited is committed in the mode it belongs to
            mPanelButtonSet.SelectedButtonIndex = (int)previousEditMode;
            NotebookTab.Screen.Focus(null);
            if (IsAnimationPlaying)
            {
                IsAnimationPlaying = false;
                mPlayOrPauseButton.Icon = ProjectPane.Manager.PlayButtonTex;
            }
            mPanelButtonSet.SelectedButtonIndex = (int)_editMode;

            // The node group moves between mBuildGroup and the key frame group, so it is detached
            // from whichever parent holds it and is never in two at once.
            if (mModelNodesGroup.Parent != null) ((Group)mModelNodesGroup.Parent).RemoveChild(mModelNodesGroup);
            // Clearing the container removes the previous mode's panel before the new one is
            // added.
            mLeftPanelContainer.Clear();
            switch (_editMode)
            {
                case ModelTabEditMode.Build:
                    // A bottom inset of 150 keeps the tree clear of the 140-px transform panel.
                    mModelNodesGroup.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 150);
                    mBuildGroup.AddChild(mModelNodesGroup);
                    mLeftPanelContainer.AddChild(mBuildAndLayoutPanelSplitter);
                    // View setup is copied only between the UV layout and paint viewports.
                    // Switching from Animate to Build leaves the UV view as it was.
                    if (previousEditMode == ModelTabEditMode.Paint) mBlockUVLayoutViewport.CopyViewSetup(mPaintableTextureViewport);
                    break;
                case ModelTabEditMode.Paint:
                    mLeftPanelContainer.AddChild(mPaintPanel);
                    if (previousEditMode == ModelTabEditMode.Build) mPaintableTextureViewport.CopyViewSetup(mBlockUVLayoutViewport);
                    break;
                case ModelTabEditMode.Animate:
                    mModelNodesGroup.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 130);
                    ((Group)mAnimTransformAndListSplitter.FirstPane).AddChild(mModelNodesGroup);
                    mLeftPanelContainer.AddChild(mAnimationGroup);
                    break;
            }

            // Select the same block in the node tree of the new mode (reference or animated)
            ModelNode selectedNode = null;
            if (Model != null && SelectedModelNode != null)
            {
                ActiveModelNodeTree.NodesById.TryGetValue(SelectedModelNode.NodeId, out selectedNode);
            }
            // The animated tree is refreshed before the selection is reassigned, so the selected
            // node comes from the refreshed state.
            UpdateAnimatedNodeTree();
            SelectedModelNode = selectedNode;
        }

        private void OpenManageAnimationsPopup()
        {
            // Does nothing without a loaded model or edit rights.
            if (Model == null || !CanEditAsset) return;

            SelectAssetPopup popup = new SelectAssetPopup(ProjectPane);
            popup.Open(Common.ManageModelAnimations, ProjectEntryType.ModelAnimation, Common.CreateModelAnimation, true,
                new List<ushort>(Model.Animations), this,
                (_uiAnimationId, _bAdded) =>
                {
                    // The callback can run later, so it checks again that the client is connected
                    // and a model is loaded before adding or removing the link.
                    if (!ProjectPane.Client.IsConnected || Model == null) return;
                    if (_bAdded)
                    {
                        ProjectPane.Client.AddAnimationToModel(Model.Id, _uiAnimationId);
                    }
                    else
                    {
                        ProjectPane.Client.RemoveAnimationFromModel(Model.Id, _uiAnimationId);
                    }
                });
        }

        private void SaveOrRestoreAnimationRevision()
        {
            if (!ProjectPane.Client.IsConnected || muiActiveAnimationId == NotLoadedAssetId) return;

            // The animation id is captured now, so the popup callbacks act on the animation that
            // was active at click time even if the selection changes before they run.
            ushort uiAnimationId = muiActiveAnimationId;
            if (muiActiveAnimationRevisionId == NotLoadedAssetId)
            {
                // The suggested revision name is the local time as year-month-day
                // hours:minutes:seconds. A null result means the popup was cancelled, and nothing
                // is sent.
                ProjectPane.Manager.EditBoxPopup.Open(Common.EnterRevisionName, Common.SaveAssetRevision,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), null, 80,
                    _strRevisionName =>
                    {
                        if (_strRevisionName == null || !ProjectPane.Client.IsConnected) return;
                        ProjectPane.Client.CreateAssetRevision(uiAnimationId, _strRevisionName);
                    });
            }
            else
            {
                // The revision id is captured for the same reason as the animation id above.
                ushort uiRevisionId = muiActiveAnimationRevisionId;
                ProjectPane.Manager.MessagePopup.Setup(Common.ConfirmRestoreRevision, Common.RestoringRevisionWillOverwriteCurrent,
                    Common.RestoreAssetRevision, NuclearWinter.i18n.Common.Cancel,
                    _bConfirmed =>
                    {
                        if (!_bConfirmed || !ProjectPane.Client.IsConnected) return;
                        // After a restore, the tab goes back to the current animation. It resets
                        // the revision id, selects the first dropdown entry, and clears and
                        // reloads the animation.
                        ProjectPane.Client.RestoreAssetRevision(uiAnimationId, uiRevisionId);
                        muiActiveAnimationRevisionId = NotLoadedAssetId;
                        mAnimationRevisionDropDownBox.SelectedItemIndex = 0;
                        ActiveAnimation = null;
                        SetupAnimation();
                    });
                // The message popup is filled in by Setup first and only shown here, at 600 by
                // 250.
                ProjectPane.Manager.MessagePopup.Open(600, 250);
            }
        }
    }
}
