/*
 * Runs the editor tab for one map asset: a left panel with Blocks, Paint and Mapping subpanels for
 * the map's tile set, and a 3D map view with chat on the right. OnAssetDataReceived deserializes
 * the map, creates an EditableMapRenderer and calls SetupTileSet, which joins a TileSetChannel
 * shared through ProjectPane.AssetChannels or downloads an archived revision. OnTileSetReceived
 * then loads the tile set texture and opens a map streaming channel whose chunk callbacks fill
 * Map.Chunks. Edits go out through ProjectPane.Client and come back through ApplyAssetMessage and
 * the On...Updated callbacks, which mark rendered chunks dirty. 0xffff marks "none" or "current
 * revision" for ids.
 */
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.Serialization;
using CraftStudioMasterCommon;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudio.i18n;
using CraftStudio.Panes;
using CraftStudio.Project.Popups;
using CraftStudio.Project.TileSet;
using CraftStudio.Render;
using CraftStudio.Render.Camera;
using CraftStudio.Render.Map;
using CraftStudio.Render.Map.Blocks;
using CraftStudio.Render.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CraftStudio.Project.Map
{
	/// <summary>
	/// Editor tab for a single map; Renderer, Camera, the chat room, the map revision controls,
	/// muiRevisionId and the spinning wheel used below are inherited members.
	/// </summary>
	class MapTab : RendererAssetTab
	{
		#region Controls declaration

		/// <summary>
		/// Holds one of the three tool panels at a time; the panel radio set clears it and adds the
		/// chosen panel.
		/// </summary>
		Group							mLeftPanelContainer;
		Panel							mBlocksPanel;
		Panel							mPaintPanel;
		Panel							mMappingPanel;
		Label							mTileSetNameLabel;
		DropDownBox						mTileSetRevisionDropDownBox;
		Button							mSaveOrRestoreTileSetRevisionButton;
		/// <summary>
		/// Shows the active block type's UV quads over the tile set texture; its view setup is
		/// copied to and from mTileSetViewport when switching between the Blocks and Paint panels.
		/// </summary>
		MapBlockUVLayoutViewport		mBlockUVLayoutViewport;
		DropDownBox						mBlockTypeShapeDropDownBox;
		DropDownBox						mBlockUnwrapModeDropDownBox;
		RadioButtonSet					mRotateButtonSet;
		/// <summary>
		/// Index 0 picks the texture width and index 1 the height; each item's Tag is the size as a
		/// ushort.
		/// </summary>
		DropDownBox[]					maTileSetTextureSizeDropDownBoxes;
		DropDownBox						mTileSizeDropDownBox;
		TileSetViewport					mTileSetViewport;
		/// <summary>
		/// Each button's Tag is the PaintableTexturePaintTool it selects in mTileSetViewport.
		/// </summary>
		internal RadioButtonSet			PaintToolButtonSet;
		internal Button					PaintColorButton;
		internal Slider					PaintBrushSizeSlider;
		internal RadioButtonSet			MappingToolButtonSet;
		MapBlockSelectionViewport		mBlockSelectionViewport;
		/// <summary>
		/// Fill and erase buttons; attached to mMappingPanel only while the Select mapping tool is
		/// active.
		/// </summary>
		BoxGroup						mSelectionActionsBoxGroup;
		Panel							mViewPanel;
		EditableMapViewport				mMapViewport;

		#endregion

		#region Public members

		/// <summary>
		/// Values match the button order of MappingToolButtonSet, so they are cast to and from
		/// button indices; Paint shares value 0 with Block.
		/// </summary>
		public enum MappingTool
		{
			Block,
			Select,
			Move,
			Paint = Block
		}
		public CraftStudioCommon.ProjectData.Map		Map { get; private set; }
		public CraftStudioCommon.ProjectData.TileSet	ActiveTileSet { get; private set; }
		public Texture2D							TileSetTexture { get; private set; }
		/// <summary>
		/// True only when a tile set is loaded, the live tile set is shown rather than an archived
		/// revision, and the tile set's asset channel exists and reports CanEditAsset. Tile set
		/// edit handlers test this before sending any change.
		/// </summary>
		public bool									CanEditTileSet
		{
			get
			{
				if (ActiveTileSet == null || muiActiveTileSetRevisionId != 0xffff)
					return false;
				AssetChannel channel;
				return (ProjectPane.AssetChannels.TryGetValue(ActiveTileSet.Id, out channel) && channel.CanEditAsset);
			}
		}
		public EditableMapRenderer					MapRenderer { get; private set; }
		/// <summary>
		/// Requires ActiveTileSet to be set, since it indexes its BlockTypes with
		/// ActiveBlockTypeIndex.
		/// </summary>
		public BlockType							ActiveBlockType { get { return ActiveTileSet.BlockTypes[ActiveBlockTypeIndex]; } }
		/// <summary>
		/// 0xffff means no map streaming channel is open.
		/// </summary>
		private ushort								muiMapStreamingChannelId = 0xffff;
		/// <summary>
		/// 0xffff means the live tile set is shown; any other value is an archived revision id,
		/// which makes CanEditTileSet false.
		/// </summary>
		private ushort								muiActiveTileSetRevisionId = 0xffff;
		/// <summary>
		/// Tile set id this tab last registered with, so SetupTileSet can detach from that channel
		/// when Map.TileSetId changes.
		/// </summary>
		private ushort								muiPreviousTileSetId = 0xffff;

		#endregion

		#region Private members/properties

		private MappingTool							mActiveMappingTool;
		/// <summary>
		/// Setting it syncs the radio buttons, drops any map selection when switching to Block, and
		/// shows the selection actions only for Select, moving the block selection viewport's top
		/// inset from 80 to 120 to make room for the 40-pixel row, and back when leaving Select.
		/// </summary>
		public MappingTool							ActiveMappingTool
		{
			get { return mActiveMappingTool; }
			set
			{
				mActiveMappingTool = value;
				MappingToolButtonSet.SelectedButtonIndex = (int)ActiveMappingTool;
				if (mActiveMappingTool == MappingTool.Block)
					MapRenderer.HasSelection = false;
				if (mActiveMappingTool == MappingTool.Select)
				{
					if (mSelectionActionsBoxGroup.Parent == null)
					{
						mBlockSelectionViewport.AnchoredRect = AnchoredRect.CreateFull(0, 120, 0, 0);
						mMappingPanel.AddChild(mSelectionActionsBoxGroup);
					}
				}
				else
				{
					if (mSelectionActionsBoxGroup.Parent != null)
					{
						mMappingPanel.RemoveChild(mSelectionActionsBoxGroup);
						mBlockSelectionViewport.AnchoredRect = AnchoredRect.CreateFull(0, 80, 0, 0);
					}
				}
			}
		}
		private byte								muiActiveBlockType;
		/// <summary>
		/// The shape and unwrap dropdowns are refreshed only when a tile set is loaded, because
		/// UpdateActiveBlockTypeUI reads ActiveTileSet; the UV layout viewport is notified in every
		/// case.
		/// </summary>
		public byte									ActiveBlockTypeIndex
		{
			get { return muiActiveBlockType; }
			set
			{
				muiActiveBlockType = value;
				if (ActiveTileSet != null)
					UpdateActiveBlockTypeUI();
				mBlockUVLayoutViewport.ActiveBlockTypeChanged();
			}
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Builds the whole UI tree. Several handlers capture fields such as mLeftPanelContainer,
		/// mBlocksPanel and mTileSetViewport that are assigned further down; this works because the
		/// handlers only run after construction has finished.
		/// </summary>
		public MapTab(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
			: base(_projectPane, _assetEntry)
		{
			Splitter splitter = new Splitter(NotebookTab.Screen, Direction.Right, false);
			splitter.AnchoredRect = AnchoredRect.CreateFull(10);
			NotebookTab.PageGroup.AddChild(splitter);
			// Left pane starts 270 pixels wide and cannot shrink below 250.
			splitter.SplitterOffset = 270;
			Group leftPanel = new Group(NotebookTab.Screen);
			splitter.FirstPane = leftPanel;
			splitter.FirstPaneMinSize = 250;

			#region Left panel

			#region Header

			#region Tile set

			BoxGroup tileSetBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			tileSetBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
			leftPanel.AddChild(tileSetBoxGroup);
			mTileSetNameLabel = new Label(NotebookTab.Screen, Common.NoTileSetSelected, Anchor.Start);
			tileSetBoxGroup.AddChild(mTileSetNameLabel, true);
			Texture2D addOrRemoveIconTex = ProjectPane.Manager.AddOrRemoveIconTex;
			string tileSetTooltip = Common.SelectTileSet;
			Button addOrRemoveTileSetButton = new Button(NotebookTab.Screen, "", addOrRemoveIconTex, Anchor.Center, tileSetTooltip);
			tileSetBoxGroup.AddChild(addOrRemoveTileSetButton);
			// Opens the asset picker with the current tile set preselected when there is one. The
			// callback only asks the server to set the map's tile set to the picked id, or to
			// 0xffff when it was removed; Map.TileSetId changes when a SetMapTileSetId message is
			// applied.
			addOrRemoveTileSetButton.ClickHandler = e =>
			{
				if (Map == null)
					return;
				List<ushort> tileSetIds = new List<ushort>();
				if (Map.TileSetId != 0xffff)
					tileSetIds.Add(Map.TileSetId);
				SelectAssetPopup popup = new SelectAssetPopup(ProjectPane);
				popup.Open(
					Common.SelectTileSet,
					ProjectEntryType.TileSet,
					Common.CreateTileSet,
					false,
					tileSetIds,
					this,
					(_uiTileSetId, _bAdded) =>
					{
						ProjectPane.Client.SetMapTileSetId(Map.Id, _bAdded ? _uiTileSetId : (ushort)0xffff);
						return;
					});
			};

			#endregion

			#region Tile set revision

			BoxGroup tileSetRevisionBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			tileSetRevisionBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 80, 0, 30);
			leftPanel.AddChild(tileSetRevisionBoxGroup);

			mSaveOrRestoreTileSetRevisionButton = new Button(NotebookTab.Screen, Common.SaveAssetRevision, null, Anchor.Center, "");
			// Acts as Save while the live tile set is shown and as Restore while an archived
			// revision is selected, matching the button text set in the revision dropdown handler.
			mSaveOrRestoreTileSetRevisionButton.ClickHandler = e =>
			{
				if (!ProjectPane.Client.IsConnected || ActiveTileSet == null)
					return;
				if (muiActiveTileSetRevisionId == 0xffff)
				{
					// The revision name is prefilled with the current local date and time, which
					// the user can edit.
					ProjectPane.Manager.EditBoxPopup.Open(
						Common.EnterRevisionName,
						Common.SaveAssetRevision,
						DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
						null,
						80,
						(_strRevisionName) =>
						{
							if (_strRevisionName == null || !ProjectPane.Client.IsConnected)
								return;
							// A null name means the popup was cancelled, so no revision is
							// created.
							ProjectPane.Client.CreateAssetRevision(Map.TileSetId, _strRevisionName);
						});
				}
				else
				{
					ProjectPane.Manager.MessagePopup.Setup(
						Common.ConfirmRestoreRevision,
						Common.RestoringRevisionWillOverwriteCurrent,
						Common.RestoreAssetRevision,
						NuclearWinter.i18n.Common.Cancel,
						(_bConfirmed) =>
						{
							if (!ProjectPane.Client.IsConnected)
								return;
							if (_bConfirmed)
							{
								// After restoring, the view goes back to the live tile set: the id
								// becomes 0xffff and item 0, always the "current" entry, is
								// selected.
								ProjectPane.Client.RestoreAssetRevision(Map.TileSetId, muiActiveTileSetRevisionId);
								muiActiveTileSetRevisionId = 0xffff;
								mTileSetRevisionDropDownBox.SelectedItemIndex = 0;
								mSaveOrRestoreTileSetRevisionButton.Text = Common.SaveAssetRevision;
							}
						});
					ProjectPane.Manager.MessagePopup.Open(600, 250);
				}
			};
			mTileSetRevisionDropDownBox = new DropDownBox(NotebookTab.Screen, new List<DropDownItem>(), 0);
			// Each item's Tag is a revision id, with 0xffff for the live tile set; selecting one
			// reloads the tile set for that revision through SetupTileSet and relabels the
			// save/restore button.
			mTileSetRevisionDropDownBox.ChangeHandler = (e) =>
			{
				if (!ProjectPane.Client.IsConnected)
					return;
				muiActiveTileSetRevisionId = (ushort)mTileSetRevisionDropDownBox.SelectedItem.Tag;
				SetupTileSet();
				mSaveOrRestoreTileSetRevisionButton.Text = (muiActiveTileSetRevisionId == 0xffff) ? Common.SaveAssetRevision : Common.RestoreAssetRevision;
			};
			// Map is still null here, so only the "current" entry is added.
			SetupTileSetRevisionsList();
			tileSetRevisionBoxGroup.AddChild(mTileSetRevisionDropDownBox, true);
			tileSetRevisionBoxGroup.AddChild(mSaveOrRestoreTileSetRevisionButton);

			#endregion

			List<Button> panelButtons = new List<Button>();
			panelButtons.Add(new Button(NotebookTab.Screen, Common.Blocks, null, Anchor.Center));
			panelButtons.Add(new Button(NotebookTab.Screen, Common.Paint, null, Anchor.Center));
			panelButtons.Add(new Button(NotebookTab.Screen, Common.Mapping, null, Anchor.Center));
			RadioButtonSet panelButtonSet = new RadioButtonSet(NotebookTab.Screen, panelButtons, true);
			panelButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			leftPanel.AddChild(panelButtonSet);
			panelButtonSet.Padding = new Box(6, 0);
			// The checks on panelButtonSet.SelectedButtonIndex test for the other texture panel,
			// treating it as the one being left, so the pan and zoom of that view are copied into
			// the view being shown.
			panelButtonSet.ClickHandler = (_set, _iSelectedButtonIndex) =>
			{
				mLeftPanelContainer.Clear();
				switch (_iSelectedButtonIndex)
				{
					case 0:
						mLeftPanelContainer.AddChild(mBlocksPanel);
						if (panelButtonSet.SelectedButtonIndex == 1)
							mBlockUVLayoutViewport.CopyViewSetup(mTileSetViewport);
						break;
					case 1:
						mLeftPanelContainer.AddChild(mPaintPanel);
						if (panelButtonSet.SelectedButtonIndex == 0)
							mTileSetViewport.CopyViewSetup(mBlockUVLayoutViewport);
						break;
					case 2:
						mLeftPanelContainer.AddChild(mMappingPanel);
						break;
				}
			};

			#endregion

			#region Panels

			mBlocksPanel = new Panel(NotebookTab.Screen, ProjectPane.Manager.ToolPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
			mBlocksPanel.Padding = new Box(5);
			mPaintPanel = new Panel(NotebookTab.Screen, ProjectPane.Manager.ToolPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
			mPaintPanel.Padding = new Box(5);
			mMappingPanel = new Panel(NotebookTab.Screen, ProjectPane.Manager.ToolPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
			mMappingPanel.Padding = new Box(5);
			mLeftPanelContainer = new Group(NotebookTab.Screen);
			// Top inset 110 = 40 for the panel buttons + 40 for the tile set row + 30 for the
			// revision row.
			mLeftPanelContainer.AnchoredRect = AnchoredRect.CreateFull(0, 110, 0, 0);
			mLeftPanelContainer.AddChild(mBlocksPanel);
			leftPanel.AddChild(mLeftPanelContainer);

			#endregion

			#region Blocks panel

			#region Texture size

			BoxGroup textureSizeBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			textureSizeBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			mBlocksPanel.AddChild(textureSizeBoxGroup);
			Label textureSizeLabel = new Label(NotebookTab.Screen, Common.TextureSize, Anchor.Center);
			textureSizeBoxGroup.AddChild(textureSizeLabel, false);
			maTileSetTextureSizeDropDownBoxes = new DropDownBox[2];
			List<DropDownItem> textureSizeDropDownItems = new List<DropDownItem>();
			// Sizes 16, 32, 64, ..., 2048: eight power-of-two items.
			for (int i = 16; i <= 2048; i *= 2)
				textureSizeDropDownItems.Add(new DropDownItem(NotebookTab.Screen, i.ToString(), (ushort)i));
			maTileSetTextureSizeDropDownBoxes[0] = new DropDownBox(NotebookTab.Screen, textureSizeDropDownItems, 0);
			// A separate item list for the height box, so the two dropdowns do not share item
			// objects.
			textureSizeDropDownItems = new List<DropDownItem>();
			for (int i = 16; i <= 2048; i *= 2)
				textureSizeDropDownItems.Add(new DropDownItem(NotebookTab.Screen, i.ToString(), (ushort)i));
			maTileSetTextureSizeDropDownBoxes[1] = new DropDownBox(NotebookTab.Screen, textureSizeDropDownItems, 0);
			for (int i = 0; i < 2; i++)
			{
				maTileSetTextureSizeDropDownBoxes[i].ChangeHandler = OnChangeTileSetTextureSize;
				textureSizeBoxGroup.AddChild(maTileSetTextureSizeDropDownBoxes[i], true);
			}

			#endregion

			#region Tile size

			BoxGroup tileSizeBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			tileSizeBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
			mBlocksPanel.AddChild(tileSizeBoxGroup);
			Label tileSizeLabel = new Label(NotebookTab.Screen, Common.TileSize, Anchor.Center);
			tileSizeBoxGroup.AddChild(tileSizeLabel, false);
			List<DropDownItem> tileSizeDropDownItems = new List<DropDownItem>();
			// Tile sizes 1, 2, 4, ..., 128: eight items, each tagged with its value for lookup
			// against ActiveTileSet.TileSize.
			for (int i = 1; i <= 128; i *= 2)
				tileSizeDropDownItems.Add(new DropDownItem(NotebookTab.Screen, i.ToString(), (ushort)i));
			mTileSizeDropDownBox = new DropDownBox(NotebookTab.Screen, tileSizeDropDownItems, 0);
			mTileSizeDropDownBox.ChangeHandler = OnChangeTileSetTileSize;
			tileSizeBoxGroup.AddChild(mTileSizeDropDownBox, true);

			#endregion

			Splitter paintSplitter = new Splitter(NotebookTab.Screen, Direction.Down, false);
			// Top inset 80 leaves room for the texture size and tile size rows, 40 pixels each.
			paintSplitter.AnchoredRect = AnchoredRect.CreateFull(0, 80, 0, 0);
			// yes, paintSplitter.SplitterOffset MUST be set AFTER paintSplitter.AnchoredRect or it'll be overwritten
			paintSplitter.SplitterOffset = 190;
			mBlocksPanel.AddChild(paintSplitter);
			// Block picker inside the Blocks panel, placed in the splitter's upper pane.
			mBlockSelectionViewport = new MapBlockSelectionViewport(NotebookTab.Screen, this);
			paintSplitter.FirstPane = mBlockSelectionViewport;
			paintSplitter.FirstPaneMinSize = 100;
			Group blockGroup = new Group(NotebookTab.Screen);
			paintSplitter.SecondPane = blockGroup;
			paintSplitter.SecondPaneMinSize = 200;

			#region Block type and properties

			#region Shape

			BoxGroup blockShapeBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			blockShapeBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			blockGroup.AddChild(blockShapeBoxGroup);
			Label blockShapeLabel = new Label(NotebookTab.Screen, Common.BlockShape, Anchor.Center);
			blockShapeBoxGroup.AddChild(blockShapeLabel);
			List<DropDownItem> shapeItems = new List<DropDownItem>();
			// Each item's Tag is its BlockShape; UpdateActiveBlockTypeUI finds the item by Tag, so
			// this list order does not have to follow the enum.
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.Cube, BlockShape.Cube));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.Pane, BlockShape.Pane));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.PaneCorner, BlockShape.InwardPaneCorner));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.Stairs, BlockShape.Stairs));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.InvertedStairs, BlockShape.InvertedStairs));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.StairsCorner, BlockShape.InwardStairsCorner));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.Slope, BlockShape.Slope));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.InvertedSlope, BlockShape.InvertedSlope));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.SlopeCorner, BlockShape.InwardSlopeCorner));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.HorizontalSlab, BlockShape.HorizontalSlab));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.VerticalSlab, BlockShape.VerticalSlab));
			shapeItems.Add(new DropDownItem(NotebookTab.Screen, BlockTypeShapes.Post, BlockShape.Post));
			mBlockTypeShapeDropDownBox = new DropDownBox(NotebookTab.Screen, shapeItems, 0);
			mBlockTypeShapeDropDownBox.ChangeHandler = OnChangeBlockTypeShape;
			blockShapeBoxGroup.AddChild(mBlockTypeShapeDropDownBox, true);

			#endregion

			#region Unwrap mode

			BoxGroup blockUnwrapModeBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			blockUnwrapModeBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
			blockGroup.AddChild(blockUnwrapModeBoxGroup);
			Label blockUnwrapModeLabel = new Label(NotebookTab.Screen, Common.BlockUnwrapMode, Anchor.Center);
			blockUnwrapModeBoxGroup.AddChild(blockUnwrapModeLabel);
			List<DropDownItem> unwrapModeItems = new List<DropDownItem>();
			// These items carry no Tag; the selected index is cast straight to BlockUVUnwrapMode,
			// so their order must follow that enum's numbering. Labels come from resource keys
			// built as "BlockUnwrapMode" plus each name.
			foreach (string strUnwrapMode in new[] { "Collapsed", "Full", "Custom" })
				unwrapModeItems.Add(new DropDownItem(NotebookTab.Screen, Common.ResourceManager.GetString("BlockUnwrapMode" + strUnwrapMode, Common.Culture), null));
			mBlockUnwrapModeDropDownBox = new DropDownBox(NotebookTab.Screen, unwrapModeItems, 0);
			mBlockUnwrapModeDropDownBox.ChangeHandler = OnChangeBlockTypeUnwrapMode;
			blockUnwrapModeBoxGroup.AddChild(mBlockUnwrapModeDropDownBox, true);

			#endregion

			#region UV quad transform

			BoxGroup blockUVLayoutTransformAndMirrorBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			blockUVLayoutTransformAndMirrorBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 80, 0, 40);
			blockGroup.AddChild(blockUVLayoutTransformAndMirrorBoxGroup);
			List<Button> rotateButtons = new List<Button>();
			rotateButtons.Add(new Button(NotebookTab.Screen, "0°", null, Anchor.Center));
			rotateButtons.Add(new Button(NotebookTab.Screen, "90°", null, Anchor.Center));
			rotateButtons.Add(new Button(NotebookTab.Screen, "180°", null, Anchor.Center));
			rotateButtons.Add(new Button(NotebookTab.Screen, "270°", null, Anchor.Center));
			// Button indices 0 to 3 map to no rotation, Rotate90, Rotate180 and Rotate270 in
			// OnRotateUVQuad and SelectedUVQuadChanged.
			mRotateButtonSet = new RadioButtonSet(NotebookTab.Screen, rotateButtons, false);
			mRotateButtonSet.ClickHandler = OnRotateUVQuad;
			mRotateButtonSet.Expand = true;
			Texture2D mirrorHTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MirrorHorizontally");
			string mirrorHTooltip = Common.MirrorHorizontally;
			Button mirrorHButton = new Button(NotebookTab.Screen, "", mirrorHTex, Anchor.Center, mirrorHTooltip);
			mirrorHButton.IconColor = NotebookTab.Screen.Style.DefaultTextColor * 0.8f;
			mirrorHButton.ClickHandler = OnMirrorUVQuadHorizontally;
			Texture2D mirrorVTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MirrorVertically");
			string mirrorVTooltip = Common.MirrorVertically;
			Button mirrorVButton = new Button(NotebookTab.Screen, "", mirrorVTex, Anchor.Center, mirrorVTooltip);
			mirrorVButton.IconColor = NotebookTab.Screen.Style.DefaultTextColor * 0.8f;
			mirrorVButton.ClickHandler = OnMirrorUVQuadVertically;
			blockUVLayoutTransformAndMirrorBoxGroup.AddChild(mRotateButtonSet, true);
			blockUVLayoutTransformAndMirrorBoxGroup.AddChild(mirrorHButton, false);
			blockUVLayoutTransformAndMirrorBoxGroup.AddChild(mirrorVButton, false);

			// Top inset 120 sits below the shape, unwrap mode and transform rows of 40 pixels
			// each.
			mBlockUVLayoutViewport = new MapBlockUVLayoutViewport(this);
			mBlockUVLayoutViewport.AnchoredRect = AnchoredRect.CreateFull(0, 120, 0, 0);
			blockGroup.AddChild(mBlockUVLayoutViewport);
			#endregion

			#endregion

			#endregion

			#region Paint panel

			#region Brush, eraser and selection

			List<Button> paintButtons = new List<Button>();
			Texture2D brushTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/BrushIcon");
			paintButtons.Add(new Button(NotebookTab.Screen, "", brushTex, Anchor.Center, "", PaintableTextureViewport.PaintableTexturePaintTool.Pen));
			Texture2D eraserTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/EraserIcon");
			paintButtons.Add(new Button(NotebookTab.Screen, "", eraserTex, Anchor.Center, "", PaintableTextureViewport.PaintableTexturePaintTool.Eraser));
			Texture2D selectTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/SelectIcon");
			paintButtons.Add(new Button(NotebookTab.Screen, "", selectTex, Anchor.Center, "", PaintableTextureViewport.PaintableTexturePaintTool.RectangleSelection));
			Texture2D moveTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MoveIcon");
			paintButtons.Add(new Button(NotebookTab.Screen, "", moveTex, Anchor.Center, "", PaintableTextureViewport.PaintableTexturePaintTool.MoveLayer));
			PaintToolButtonSet = new RadioButtonSet(NotebookTab.Screen, paintButtons, true);
			PaintToolButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			mPaintPanel.AddChild(PaintToolButtonSet);
			// Reads the tool from the clicked button's Tag.
			PaintToolButtonSet.ClickHandler = (_set, _iSelectedButtonIndex) =>
			{
				mTileSetViewport.PaintTool = (PaintableTextureViewport.PaintableTexturePaintTool)PaintToolButtonSet.Buttons[_iSelectedButtonIndex].Tag;
			};
			#endregion
			#region Color and brush size

			BoxGroup paintColorAndBrushSizeBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			paintColorAndBrushSizeBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
			mPaintPanel.AddChild(paintColorAndBrushSizeBoxGroup);
			PaintColorButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/PaintColorIcon"), Anchor.Center, Common.SelectAColor);
			// Seeds the color popup with the current paint color; picking a color also switches to
			// the pen tool, selects button 0, and tints the button icon with the new color.
			PaintColorButton.ClickHandler = e =>
			{
				ProjectPane.Manager.ColorSelectPopup.Color = mTileSetViewport.PaintColor;
				ProjectPane.Manager.ColorSelectPopup.Open(PaintColorButton.LayoutRect.X, PaintColorButton.LayoutRect.Y, (color) =>
				{
					mTileSetViewport.PaintTool = PaintableTextureViewport.PaintableTexturePaintTool.Pen;
					PaintToolButtonSet.SelectedButtonIndex = 0;
					mTileSetViewport.PaintColor = color;
					PaintColorButton.IconColor = mTileSetViewport.PaintColor;
				});
			};
			paintColorAndBrushSizeBoxGroup.AddChild(PaintColorButton);
			PaintBrushSizeSlider = new Slider(NotebookTab.Screen, 1, 32, 1, 1);
			PaintBrushSizeSlider.AnchoredRect = AnchoredRect.CreateFull(0, 10, 0, 10);
			// The slider value is cast to byte for the viewport's brush size.
			PaintBrushSizeSlider.ChangeHandler = () =>
			{
				mTileSetViewport.PaintBrushSize = (byte)PaintBrushSizeSlider.Value;
			};
			paintColorAndBrushSizeBoxGroup.AddChild(PaintBrushSizeSlider, true);

			#endregion
			mTileSetViewport = new TileSetViewport(this);
			// Top inset 80 sits below the tool row and the color and brush size row.
			mTileSetViewport.AnchoredRect = AnchoredRect.CreateFull(0, 80, 0, 0);
			mPaintPanel.AddChild(mTileSetViewport);

			#endregion

			#region Mapping panel

			#region Tools

			// Button order Block, Select, Move matches MappingTool values 0, 1 and 2.
			List<Button> mappingButtons = new List<Button>();
			Texture2D blockTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/BlockIcon");
			mappingButtons.Add(new Button(NotebookTab.Screen, "", blockTex, Anchor.Center));
			Texture2D orientationSelectTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/SelectIcon");
			mappingButtons.Add(new Button(NotebookTab.Screen, "", orientationSelectTex, Anchor.Center));
			Texture2D orientationMoveTex = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MoveIcon");
			mappingButtons.Add(new Button(NotebookTab.Screen, "", orientationMoveTex, Anchor.Center));
			MappingToolButtonSet = new RadioButtonSet(NotebookTab.Screen, mappingButtons, true);
			MappingToolButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			mMappingPanel.AddChild(MappingToolButtonSet);
			MappingToolButtonSet.ClickHandler = (_set, _iSelectedButtonIndex) =>
			{
				ActiveMappingTool = (MappingTool)_iSelectedButtonIndex;
			};

			#endregion
			#region Orientation selector

			// The Auto button has no Tag, so the cast below yields null and clears the forced
			// orientation; the other four carry a BlockOrientation.
			List<Button> orientationButtons = new List<Button>();
			orientationButtons.Add(new Button(NotebookTab.Screen, Common.MapBlockOrientationAuto, null, Anchor.Center));
			orientationButtons.Add(new Button(NotebookTab.Screen, Common.MapBlockOrientationNorth, null, Anchor.Center, "", BlockOrientation.North));
			orientationButtons.Add(new Button(NotebookTab.Screen, Common.MapBlockOrientationEast, null, Anchor.Center, "", BlockOrientation.East));
			orientationButtons.Add(new Button(NotebookTab.Screen, Common.MapBlockOrientationSouth, null, Anchor.Center, "", BlockOrientation.South));
			orientationButtons.Add(new Button(NotebookTab.Screen, Common.MapBlockOrientationWest, null, Anchor.Center, "", BlockOrientation.West));
			RadioButtonSet orientationButtonSet = new RadioButtonSet(NotebookTab.Screen, orientationButtons, true);
			orientationButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
			mMappingPanel.AddChild(orientationButtonSet);
			orientationButtonSet.ClickHandler = (_set, _iSelectedButtonIndex) =>
				{
					mMapViewport.ForcedBlockPlacingOrientation = (BlockOrientation?)orientationButtonSet.Buttons[_iSelectedButtonIndex].Tag;
				};

			#endregion
			#region Selection actions

			// Created here but not added to mMappingPanel; the ActiveMappingTool setter attaches
			// it at top inset 80, below the tools and orientation rows.
			mSelectionActionsBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
			mSelectionActionsBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 80, 0, 40);
			Texture2D fillIcon = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/FillIcon");
			Button fillButton = new Button(NotebookTab.Screen, "", fillIcon, Anchor.Center);
			fillButton.IconColor = NotebookTab.Screen.Style.DefaultTextColor * 0.8f;
			fillButton.ClickHandler = e =>
			{
				FillSelection();
			};
			Texture2D eraserIcon = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/EraserIcon");
			Button eraseButton = new Button(NotebookTab.Screen, "", eraserIcon, Anchor.Center);
			eraseButton.IconColor = NotebookTab.Screen.Style.DefaultTextColor * 0.8f;
			eraseButton.ClickHandler = e =>
			{
				EraseSelection();
			};
			mSelectionActionsBoxGroup.AddChild(fillButton, true);
			mSelectionActionsBoxGroup.AddChild(eraseButton, true);
			// This second instance replaces the field's reference, so the ActiveMappingTool setter
			// moves the Mapping panel's viewport; the Blocks panel keeps the earlier instance as
			// its splitter pane.
			mBlockSelectionViewport = new MapBlockSelectionViewport(NotebookTab.Screen, this);
			mBlockSelectionViewport.AnchoredRect = AnchoredRect.CreateFull(0, 80, 0, 0);
			mMappingPanel.AddChild(mBlockSelectionViewport);

			#endregion

			#endregion

			#endregion

			#region Right panel

			#region View panel

			// Right side: the upper pane holds the map revision row and the 3D view, the lower
			// pane holds the chat.
			Splitter contentSplitter = new Splitter(NotebookTab.Screen, Direction.Up, false);
			splitter.SecondPane = contentSplitter;
			splitter.SecondPaneMinSize = 300;
			Renderer = new Renderer(ProjectPane.Manager.Game, ProjectPane.Manager.Content);
			// Camera starts 5 units along Vector3.Backward with a 70 degree field of view.
			Camera = new FirstPersonCamera(Renderer, Vector3.Backward * 5);
			Renderer.Cameras.Add(Camera);
			Camera.FOV = MathHelper.ToRadians(70);
			mViewPanel = new Panel(NotebookTab.Screen, ProjectPane.Manager.ViewPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
			mViewPanel.Padding = new Box(6);
			{
				Group mediaAreaGroup = new Group(NotebookTab.Screen);
				contentSplitter.FirstPaneMinSize = 200;
				contentSplitter.FirstPane = mediaAreaGroup;
				{
					BoxGroup revisionBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0);
					revisionBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 30);
					mediaAreaGroup.AddChild(revisionBoxGroup);
					// Inherited revision controls for the map asset itself, separate from the tile
					// set revision row on the left.
					revisionBoxGroup.AddChild(mAssetRevisionDropDownBox, true);
					revisionBoxGroup.AddChild(mSaveOrRestoreRevisionButton);
					mViewPanel.AnchoredRect = AnchoredRect.CreateFull(0, 30, 0, 0);
					mediaAreaGroup.AddChild(mViewPanel);

					mMapViewport = new EditableMapViewport(NotebookTab.Screen, this);
					mViewPanel.AddChild(mMapViewport);

					contentSplitter.SecondPane = mChatRoom;
					mChatRoom.ToggleChat(true);
					mChatRoom.AppendToChat(Common.ControlInstructions, NotebookTab.Screen.Style.DefaultTextColor * 0.5f);

					// Subscribe comes last, after every control used by the asset data handlers
					// below has been created.
					Subscribe();
				}
			}
			#endregion

			#endregion
		}

		#endregion

		/// <summary>
		/// Rebuilds the tile set revision dropdown. Item 0 is always the live entry tagged 0xffff,
		/// and each stored revision is inserted at index 1, so the list comes out in reverse of the
		/// Revisions enumeration: revisions A, B, C give Current, C, B, A. The save/restore button
		/// text is updated to match.
		/// </summary>
		private void SetupTileSetRevisionsList()
		{
			mTileSetRevisionDropDownBox.Items.Clear();
			mTileSetRevisionDropDownBox.Items.Add(new DropDownItem(NotebookTab.Screen, Common.AssetRevisionCurrent, (ushort)0xffff));
			// With no map or no tile set only the "current" entry remains.
			if (Map == null || Map.TileSetId == 0xffff)
				return;
			foreach (KeyValuePair<ushort, string> revisionPair in ((ProjectAssetEntry)ProjectPane.Project.EntriesById[Map.TileSetId]).Revisions)
			{
				mTileSetRevisionDropDownBox.Items.Insert(1, new DropDownItem(NotebookTab.Screen, revisionPair.Value, revisionPair.Key));
				if (revisionPair.Key == muiActiveTileSetRevisionId)
					mTileSetRevisionDropDownBox.SelectedItemIndex = 1;
			}
			// Selection is settled here by Tag, because the index 1 chosen during insertion shifts
			// with every later insert.
			for (int i = 0; i < mTileSetRevisionDropDownBox.Items.Count; i++)
			{
				if ((ushort)mTileSetRevisionDropDownBox.Items[i].Tag == muiActiveTileSetRevisionId)
					mTileSetRevisionDropDownBox.SelectedItemIndex = i;
			}
			mSaveOrRestoreTileSetRevisionButton.Text = (muiActiveTileSetRevisionId == 0xffff) ? Common.SaveAssetRevision : Common.RestoreAssetRevision;
		}
		/// <summary>
		/// Map-specific messages are handled only while the live map revision is shown and a map is
		/// loaded; otherwise everything goes to the base class. Each case reads its fields in the
		/// order the message carries them.
		/// </summary>
		public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
		{
			if (muiRevisionId != 0xffff || Map == null)
			{
				base.ApplyAssetMessage(_msgType, _msg);
				return;
			}
			switch (_msgType)
			{
				case ServerMessageType.SetMapTileSetId:
					{
						ushort uiTileSetId = _msg.ReadUInt16();
						Map.TileSetId = uiTileSetId;
						// Re-runs the tile set setup so the tab detaches from the old tile set
						// channel and loads the new one.
						SetupTileSet();
					}
					break;
				case ServerMessageType.SetMapBlockCuboidAt:
					{
						IntVector3 blockStartLocation = _msg.ReadIntVector3();
						IntVector3 blockEndLocation = _msg.ReadIntVector3();
						byte uiBlockType = _msg.ReadByte();
						// Two corner locations, then the block type byte, then the orientation
						// byte.
						BlockOrientation orientation = (BlockOrientation)_msg.ReadByte();
						OnMapBlockCuboidUpdated(blockStartLocation, blockEndLocation, uiBlockType, orientation);
					}
					break;
				default:
					base.ApplyAssetMessage(_msgType, _msg);
					break;
			}
		}
		/// <summary>
		/// Closes the map stream, then leaves the shared tile set channel; the last map tab to
		/// leave removes the channel and unsubscribes when still connected.
		/// </summary>
		public override void OnTabClosed()
		{
			CancelMapStreamingChannel();

			if (Map != null && Map.TileSetId != 0xffff)
			{
				TileSetChannel channel = (TileSetChannel)ProjectPane.AssetChannels[Map.TileSetId];
				channel.MapTabs.Remove(this);
				if (channel.MapTabs.Count == 0)
				{
					ProjectPane.AssetChannels.Remove(channel.AssetEntry.Id);
					if (ProjectPane.Client.IsConnected)
						channel.Unsubscribe();
				}
			}

			base.OnTabClosed();
		}
		/// <summary>
		/// Ignores a tile set for another asset or another revision than the selected one, so a
		/// reply for an earlier selection cannot overwrite the current one. On a match it decodes
		/// the texture bytes into a Texture2D, refreshes both texture viewports and the dropdowns,
		/// hides the spinner, and only then opens the map streaming channel centered on the
		/// camera's chunk.
		/// </summary>
		public void OnTileSetReceived(ushort _uiAssetId, ushort _uiRevisionId, CraftStudioCommon.ProjectData.TileSet _tileSet)
		{
			if (Map == null || _uiAssetId != Map.TileSetId || _uiRevisionId != muiActiveTileSetRevisionId)
				return;

			ActiveTileSet = _tileSet;
			MapRenderer.TileSet = ActiveTileSet;
			// The stream wraps the raw texture bytes and is disposed once FromStream has read
			// them.
			MemoryStream stream = new MemoryStream(_tileSet.Texture.RawData);
			TileSetTexture = Texture2D.FromStream(ProjectPane.Manager.Game.GraphicsDevice, stream);
			stream.Dispose();

			mTileSetViewport.ReplaceTexture(TileSetTexture);
			mBlockUVLayoutViewport.ReplaceTexture(TileSetTexture);
			UpdateTileSetTextureSizeDropDownBoxes();
			UpdateTileSetTileSizeDropDownBox();
			UpdateActiveBlockTypeUI();

			HideSpinningWheel();
			// The id is kept for UpdateMapStreamingChannelLocation and CancelMapStreamingChannel;
			// each arriving chunk goes to OnChunkDataReceived.
			muiMapStreamingChannelId = ProjectPane.Client.CreateMapStreamingChannel(
				Map.Id, muiRevisionId, MapRenderer.GetProximityCubeCenterChunk(Camera.Position), MapRenderer.ProximityCubeChunkDistance, OnChunkDataReceived);
		}
		/// <summary>
		/// Posts a notice naming the revision and the tile set, then rebuilds the revision list so
		/// the new revision shows up.
		/// </summary>
		public void OnTileSetRevisionCreated(ushort _uiRevisionId, string _strRevisionName)
		{
			mChatRoom.AppendToChat(String.Format(Common.AssetRevisionCreated,
				_strRevisionName, ProjectPane.Project.EntriesById[Map.TileSetId].Name),
				NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
			SetupTileSetRevisionsList();
		}
		/// <summary>
		/// Selects the width and height items whose Tags equal the texture size; when a dimension
		/// is not one of the listed sizes, that box keeps its previous selection.
		/// </summary>
		private void UpdateTileSetTextureSizeDropDownBoxes()
		{
			for (int i = 0; i < maTileSetTextureSizeDropDownBoxes[0].Items.Count; i++)
			{
				if ((ushort)maTileSetTextureSizeDropDownBoxes[0].Items[i].Tag == TileSetTexture.Width)
				{
					maTileSetTextureSizeDropDownBoxes[0].SelectedItemIndex = i;
					break;
				}
			}
			for (int i = 0; i < maTileSetTextureSizeDropDownBoxes[1].Items.Count; i++)
			{
				if ((ushort)maTileSetTextureSizeDropDownBoxes[1].Items[i].Tag == TileSetTexture.Height)
				{
					maTileSetTextureSizeDropDownBoxes[1].SelectedItemIndex = i;
					break;
				}
			}
		}
		/// <summary>
		/// Selects the item whose Tag equals the tile set's tile size, leaving the selection
		/// unchanged when none matches.
		/// </summary>
		private void UpdateTileSetTileSizeDropDownBox()
		{
			for (int i = 0; i < mTileSizeDropDownBox.Items.Count; i++)
			{
				if ((ushort)mTileSizeDropDownBox.Items[i].Tag == ActiveTileSet.TileSize)
				{
					mTileSizeDropDownBox.SelectedItemIndex = i;
					break;
				}
			}
		}
		/// <summary>
		/// Shows the active block type's shape by Tag lookup and its unwrap mode by direct index,
		/// matching the cast in OnChangeBlockTypeUnwrapMode.
		/// </summary>
		private void UpdateActiveBlockTypeUI()
		{
			BlockShape shape = ActiveTileSet.BlockTypes[ActiveBlockTypeIndex].Shape;
			for (int i = 0; i < mBlockTypeShapeDropDownBox.Items.Count; i++)
			{
				if ((BlockShape)mBlockTypeShapeDropDownBox.Items[i].Tag == shape)
				{
					mBlockTypeShapeDropDownBox.SelectedItemIndex = i;
					break;
				}
			}
			mBlockUnwrapModeDropDownBox.SelectedItemIndex = (int)ActiveTileSet.BlockTypes[ActiveBlockTypeIndex].UVUnwrapMode;
		}
		/// <summary>
		/// Clears the previous map and tile set state first, which cancels the old stream and shows
		/// the spinner, then deserializes the map, builds a renderer attached to Renderer and sets
		/// up the tile set before handing over to the base class.
		/// </summary>
		public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
		{
			ClearAssetData();

			this.Map = (CraftStudioCommon.ProjectData.Map)Asset.Deserialize(_uiAssetId, _data);
			this.Map.SetupEmptyChunks();
			MapRenderer = new EditableMapRenderer(Renderer, this);
			Renderer.Renderable = MapRenderer;

			SetupTileSet();
			base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
		}

		/// <summary>
		/// Clearing the map also closes its stream and drops the tile set, so a map is never shown
		/// with another map's chunks or texture.
		/// </summary>
		protected override void ClearAssetData()
		{
			Map = null;
			CancelMapStreamingChannel();
			ClearTileSetData();
		}

		/// <summary>
		/// Cancels on the server only when connected, but always resets the id so a second call
		/// does nothing.
		/// </summary>
		private void CancelMapStreamingChannel()
		{
			if (muiMapStreamingChannelId != 0xffff)
			{
				if (ProjectPane.Client.IsConnected)
					ProjectPane.Client.CancelMapStreamingChannel(muiMapStreamingChannelId);
				muiMapStreamingChannelId = 0xffff;
			}
		}
		/// <summary>
		/// Drops the tile set and its texture from both viewports and shows the spinner until
		/// OnTileSetReceived or SetupTileSet hides it.
		/// </summary>
		private void ClearTileSetData()
		{
			ActiveTileSet = null;
			TileSetTexture = null;
			mTileSetViewport.ReplaceTexture(null);
			mBlockUVLayoutViewport.ReplaceTexture(null);
			ShowSpinningWheel();
		}

		/// <summary>
		/// Loads Map.TileSetId at revision muiActiveTileSetRevisionId. Channels are shared by every
		/// map tab that uses the same tile set: each tab registers in channel.MapTabs, and the last
		/// one to leave unsubscribes and removes the channel. A new channel subscribes; an existing
		/// channel on the live revision hands over its cached TileSet at once; an archived revision
		/// is downloaded and passed to OnTileSetReceived.
		/// </summary>
		private void SetupTileSet()
		{
			// Runs only when the id actually changed; calling again for the same tile set, as a
			// revision switch does, keeps the registration.
			if (muiPreviousTileSetId != 0xffff && muiPreviousTileSetId != Map.TileSetId)
			{
				// unsubscribe from previous tile set
				TileSetChannel previousTileSetChannel = null;
				AssetChannel channel;
				if (ProjectPane.AssetChannels.TryGetValue(muiPreviousTileSetId, out channel))
					previousTileSetChannel = (TileSetChannel)channel;
				if (previousTileSetChannel != null)
				{
					if (previousTileSetChannel.MapTabs.Contains(this))
					{
						previousTileSetChannel.MapTabs.Remove(this);
						if (previousTileSetChannel.MapTabs.Count == 0)
						{
							previousTileSetChannel.Unsubscribe();
							ProjectPane.AssetChannels.Remove(previousTileSetChannel.AssetEntry.Id);
						}
					}
				}
			}
			muiPreviousTileSetId = Map.TileSetId;

			// Clearing shows the spinner, which stays until the new tile set is received.
			ClearTileSetData();
			if (Map.TileSetId != 0xffff)
			{
				mTileSetNameLabel.Text = ProjectPane.Project.EntriesById[Map.TileSetId].Name;
				TileSetChannel tilesetChannel = null;
				AssetChannel channel;
				if (ProjectPane.AssetChannels.TryGetValue(Map.TileSetId, out channel))
					tilesetChannel = (TileSetChannel)channel;

				if (tilesetChannel == null)
				{
					tilesetChannel = new TileSetChannel(ProjectPane, (ProjectAssetEntry)ProjectPane.Project.EntriesById[Map.TileSetId]);
					// The channel is stored in AssetChannels before subscribing, so later lookups
					// by tile set id find it.
					ProjectPane.AssetChannels[tilesetChannel.AssetEntry.Id] = tilesetChannel;
					tilesetChannel.Subscribe();
				}
				else if (muiActiveTileSetRevisionId == 0xffff)
				{
					// When the channel holds no tile set yet, nothing is loaded here and the
					// spinner stays up.
					if (tilesetChannel.TileSet != null)
						OnTileSetReceived(Map.TileSetId, muiActiveTileSetRevisionId, tilesetChannel.TileSet);
				}
				else
				{
					// Archived revisions are downloaded only while connected.
					if (ProjectPane.Client.IsConnected)
					{
						if (muiActiveTileSetRevisionId != 0xffff)
						{
							ProjectPane.Client.DownloadAssetRevision(Map.TileSetId, muiActiveTileSetRevisionId, (_uiAssetId, _uiRevisionId, _data, _uiTicketId) =>
							{
								OnTileSetReceived(_uiAssetId, _uiRevisionId, (CraftStudioCommon.ProjectData.TileSet)Asset.Deserialize(_uiAssetId, _data));
							});
						}
						else
						{
							ProjectPane.Client.DownloadAsset(Map.TileSetId, null, (_uiAssetId, _uiRevisionId, _data, _uiTicketId) =>
							{
								OnTileSetReceived(_uiAssetId, _uiRevisionId, (CraftStudioCommon.ProjectData.TileSet)Asset.Deserialize(_uiAssetId, _data));
							});
						}
					}
				}
				// Registers this tab with the channel on every path without duplicates;
				// OnTabClosed and the detach step above rely on this membership.
				if (!tilesetChannel.MapTabs.Contains(this))
					tilesetChannel.MapTabs.Add(this);
			}
			else
			{
				// Without a tile set there is nothing to wait for, so the spinner is hidden.
				mTileSetNameLabel.Text = Common.NoTileSetSelected;
				HideSpinningWheel();
			}
			// Rebuilds the revision list for the tile set now in use.
			SetupTileSetRevisionsList();
		}

		/// <summary>
		/// Sends a resize only when the chosen size differs from the current texture and editing is
		/// allowed; the local texture changes in OnTileSetTextureSizeUpdated.
		/// </summary>
		private void OnChangeTileSetTextureSize(DropDownBox _dropDownBox)
		{
			if (ActiveTileSet == null)
				return;

			ushort uiTextureWidth = (ushort)maTileSetTextureSizeDropDownBoxes[0].SelectedItem.Tag;
			ushort uiTextureHeight = (ushort)maTileSetTextureSizeDropDownBoxes[1].SelectedItem.Tag;
			if (uiTextureWidth == TileSetTexture.Width && uiTextureHeight == TileSetTexture.Height)
				return;
			if (CanEditTileSet)
				ProjectPane.Client.SetTextureSize(ActiveTileSet.Id, uiTextureWidth, uiTextureHeight);
		}
		/// <summary>
		/// Sends a new tile size only when it differs from the tile set's and editing is allowed.
		/// </summary>
		private void OnChangeTileSetTileSize(DropDownBox _dropDownBox)
		{
			if (ActiveTileSet == null)
				return;

			ushort uiTileSize = (ushort)mTileSizeDropDownBox.SelectedItem.Tag;
			if (uiTileSize == ActiveTileSet.TileSize)
				return;
			if (CanEditTileSet)
				ProjectPane.Client.SetTileSetTileSize(ActiveTileSet.Id, uiTileSize);
		}
		/// <summary>
		/// Sends the new shape for the active block type only when it differs and editing is
		/// allowed.
		/// </summary>
		private void OnChangeBlockTypeShape(DropDownBox _dropDownBox)
		{
			if (ActiveTileSet == null)
				return;

			BlockShape shape = (BlockShape)mBlockTypeShapeDropDownBox.SelectedItem.Tag;
			if (shape == ActiveTileSet.BlockTypes[ActiveBlockTypeIndex].Shape)
				return;
			if (CanEditTileSet)
				ProjectPane.Client.SetBlockTypeShape(ActiveTileSet.Id, ActiveBlockTypeIndex, shape);
		}
		private void OnChangeBlockTypeUnwrapMode(DropDownBox _dropDownBox)
		{
			if (ActiveTileSet == null)
				return;

			// The dropdown index is the enum value, as set up with the untagged items in the
			// constructor.
			BlockUVUnwrapMode unwrapMode = (BlockUVUnwrapMode)mBlockUnwrapModeDropDownBox.SelectedItemIndex;
			if (unwrapMode == ActiveTileSet.BlockTypes[ActiveBlockTypeIndex].UVUnwrapMode)
				return;
			if (CanEditTileSet)
				ProjectPane.Client.SetBlockTypeUVUnwrapMode(ActiveTileSet.Id, ActiveBlockTypeIndex, unwrapMode);
		}
		/// <summary>
		/// Builds a texture of the new size that keeps the overlapping top-left part of the old
		/// one; pixels outside the old width or height start white, the rest transparent, then the
		/// overlap is copied in. Growing 256x128 to 256x256 copies rows 0 to 127 and makes rows 128
		/// to 255 white; shrinking to 128x128 keeps only the top-left 128x128.
		/// </summary>
		public void OnTileSetTextureSizeUpdated(ushort _uiTileSetWidth, ushort _uiTileSetHeight)
		{
			Texture2D tex = new Texture2D(ProjectPane.Manager.Game.GraphicsDevice, _uiTileSetWidth, _uiTileSetHeight);
			Color[] aPixels = new Color[tex.Width * tex.Height];
			for (int j = 0; j < tex.Height; j++)
			{
				for (int i = 0; i < tex.Width; i++)
				{
					if (i >= TileSetTexture.Width || j >= TileSetTexture.Height)
						aPixels[j * tex.Width + i] = Color.White;
					else
						aPixels[j * tex.Width + i] = Color.Transparent;
				}
			}
			tex.SetData(aPixels);

			// The copy rectangle is the overlap of the old and new sizes, so GetData and SetData
			// stay inside both textures.
			ushort uiTileSetWidth = Math.Min(_uiTileSetWidth, (ushort)TileSetTexture.Width);
			ushort uiTileSetHeight = Math.Min(_uiTileSetHeight, (ushort)TileSetTexture.Height);
			Rectangle copyRect = new Rectangle(0, 0, uiTileSetWidth, uiTileSetHeight);
			Color[] aCopyPixels = new Color[uiTileSetWidth * uiTileSetHeight];
			TileSetTexture.GetData(0, copyRect, aCopyPixels, 0, aCopyPixels.Length);
			tex.SetData(0, copyRect, aCopyPixels, 0, aCopyPixels.Length);

			// The old texture is disposed and replaced before the viewports are given the new one.
			TileSetTexture.Dispose();
			TileSetTexture = tex;
			mTileSetViewport.ReplaceTexture(TileSetTexture);
			mBlockUVLayoutViewport.ReplaceTexture(TileSetTexture);
			UpdateTileSetTextureSizeDropDownBoxes();
			// All rendered chunks are dropped so they are rebuilt against the resized texture.
			MapRenderer.ClearAllRenderedChunks();
		}
		/// <summary>
		/// A tile size change also drops every rendered chunk so they are rebuilt with the new
		/// size.
		/// </summary>
		public void OnTileSetTileSizeUpdated()
		{
			UpdateTileSetTileSizeDropDownBox();
			MapRenderer.ClearAllRenderedChunks();
		}
		public void OnTileSetTexelRectUpdated(Rectangle _rect, Color _color)
		{
			mTileSetViewport.SetPixelRect(_rect, _color);
		}
		/// <summary>
		/// Forwards a block of received texel colors to the paint viewport.
		/// </summary>
		public void OnTileSetTexelDataRectUpdated(Rectangle _rect, Color[] _aColors)
		{
			mTileSetViewport.SetPixelDataRect(_rect, _aColors, true);
		}
		/// <summary>
		/// Dropdowns are refreshed only for the active block type, but every chunk is marked dirty
		/// because any placed block may use the changed type.
		/// </summary>
		public void OnBlockTypeUpdated(byte _uiBlockType)
		{
			if (_uiBlockType == ActiveBlockTypeIndex)
				UpdateActiveBlockTypeUI();
			MapRenderer.MarkAllChunksDirty();
		}
		/// <summary>
		/// In PerQuad mode only the given quad's transform is sent. In other modes the quads are
		/// first reset by SetupUVQuads from the first quad's offset, then every quad offset is
		/// mirrored and rotated around that first offset, and each new offset and the transform are
		/// written locally and sent for every quad, so the whole layout moves as one.
		/// </summary>
		private void SendTransformUpdate(byte _uiQuad, BlockUVQuadTransform _transform)
		{
			switch (ActiveBlockType.UVUnwrapMode)
			{
				case BlockUVUnwrapMode.PerQuad:
					ProjectPane.Client.SetBlockTypeUVQuadTransform(ActiveTileSet.Id, ActiveBlockTypeIndex, _uiQuad, _transform);
					break;
				default:
					{
						ActiveBlockType.SetupUVQuads(ActiveBlockType.UVUnwrapMode, ActiveBlockType.UVQuadOffsets[0], ActiveTileSet.TileSize);
						// The pivot is the first quad's offset after the reset, so the first quad
						// itself never moves.
						Point quadCenter = ActiveBlockType.UVQuadOffsets[0];
						for (byte i = 0; i < ActiveBlockType.UVQuadTransforms.Length; i++)
						{
							// Mirroring reflects around the pivot: with a pivot X of 32, an offset
							// X of 48 becomes 32 - (48 - 32) = 16. Point is a struct, so these
							// writes change the array elements in place.
							if (_transform.HasFlag(BlockUVQuadTransform.MirrorH))
								ActiveBlockType.UVQuadOffsets[i].X = quadCenter.X - (ActiveBlockType.UVQuadOffsets[i].X - quadCenter.X);
							if (_transform.HasFlag(BlockUVQuadTransform.MirrorV))
								ActiveBlockType.UVQuadOffsets[i].Y = quadCenter.Y - (ActiveBlockType.UVQuadOffsets[i].Y - quadCenter.Y);
							Point currentTransform = ActiveBlockType.UVQuadOffsets[i];
							// xx and xy act as cosine and sine; Rotate90 maps an offset (dx, dy)
							// from the pivot to (-dy, dx). With the pivot at (0, 0), (16, 0)
							// becomes (0, 16); Rotate180 makes it (-16, 0).
							int xx = 1, xy = 0;

							if (_transform.HasFlag(BlockUVQuadTransform.Rotate90))
							{
								xy = 1;
								xx = 0;
							}
							else if (_transform.HasFlag(BlockUVQuadTransform.Rotate180))
							{
								xy = 0;
								xx = -1;
							}
							else if (_transform.HasFlag(BlockUVQuadTransform.Rotate270))
							{
								xy = -1;
								xx = 0;
							}
							// Uses the offset after mirroring, so mirroring is applied before
							// rotation.
							currentTransform.X = quadCenter.X + (ActiveBlockType.UVQuadOffsets[i].X - quadCenter.X) * xx - (ActiveBlockType.UVQuadOffsets[i].Y - quadCenter.Y) * xy;
							currentTransform.Y = quadCenter.Y + (ActiveBlockType.UVQuadOffsets[i].X - quadCenter.X) * xy + (ActiveBlockType.UVQuadOffsets[i].Y - quadCenter.Y) * xx;
							ActiveBlockType.UVQuadOffsets[i] = currentTransform;
							ActiveBlockType.UVQuadTransforms[i] = _transform;
							ProjectPane.Client.SetBlockTypeUVQuadOffset(ActiveTileSet.Id, ActiveBlockTypeIndex, i, currentTransform);
							ProjectPane.Client.SetBlockTypeUVQuadTransform(ActiveTileSet.Id, ActiveBlockTypeIndex, i, _transform);

						}
					}
					break;
			}
		}
		/// <summary>
		/// Syncs the rotate buttons to the selected quad's rotation flag, checking Rotate90,
		/// Rotate180 and Rotate270 in that order; with no selected quad (-1) the buttons stay as
		/// they are.
		/// </summary>
		public void SelectedUVQuadChanged()
		{
			if (mBlockUVLayoutViewport.SelectedQuad != -1)
			{
				BlockUVQuadTransform transform = ActiveBlockType.UVQuadTransforms[mBlockUVLayoutViewport.SelectedQuad];
				if (transform.HasFlag(BlockUVQuadTransform.Rotate90))
					mRotateButtonSet.SelectedButtonIndex = 1;
				else if (transform.HasFlag(BlockUVQuadTransform.Rotate180))
					mRotateButtonSet.SelectedButtonIndex = 2;
				else if (transform.HasFlag(BlockUVQuadTransform.Rotate270))
					mRotateButtonSet.SelectedButtonIndex = 3;
				else
					mRotateButtonSet.SelectedButtonIndex = 0;
			}
		}
		/// <summary>
		/// Clears all three rotation bits and keeps the mirror bits, then sets the one for buttons
		/// 1 to 3; button 0 leaves the quad unrotated.
		/// </summary>
		private void OnRotateUVQuad(RadioButtonSet _buttonSet, int _iSelectedButtonIndex)
		{
			if (CanEditTileSet && mBlockUVLayoutViewport.SelectedQuad != -1)
			{
				BlockUVQuadTransform transform = ActiveBlockType.UVQuadTransforms[mBlockUVLayoutViewport.SelectedQuad];
				transform &= ~BlockUVQuadTransform.Rotate90;
				transform &= ~BlockUVQuadTransform.Rotate180;
				transform &= ~BlockUVQuadTransform.Rotate270;
				switch (_iSelectedButtonIndex)
				{
					case 1:
						transform |= BlockUVQuadTransform.Rotate90;
						break;
					case 2:
						transform |= BlockUVQuadTransform.Rotate180;
						break;
					case 3:
						transform |= BlockUVQuadTransform.Rotate270;
						break;
				}
				SendTransformUpdate((byte)mBlockUVLayoutViewport.SelectedQuad, transform);
			}
		}
		private void OnMirrorUVQuadHorizontally(Button _button)
		{
			if (CanEditTileSet && mBlockUVLayoutViewport.SelectedQuad != -1)
			{
				BlockUVQuadTransform transform = ActiveBlockType.UVQuadTransforms[mBlockUVLayoutViewport.SelectedQuad];
				// XOR toggles the flag, so a second click undoes the mirror.
				transform ^= BlockUVQuadTransform.MirrorH;
				SendTransformUpdate((byte)mBlockUVLayoutViewport.SelectedQuad, transform);
			}
		}
		private void OnMirrorUVQuadVertically(Button _button)
		{
			if (CanEditTileSet && mBlockUVLayoutViewport.SelectedQuad != -1)
			{
				BlockUVQuadTransform transform = ActiveBlockType.UVQuadTransforms[mBlockUVLayoutViewport.SelectedQuad];
				transform ^= BlockUVQuadTransform.MirrorV;
				SendTransformUpdate((byte)mBlockUVLayoutViewport.SelectedQuad, transform);
			}
		}
		/// <summary>
		/// Restarts the shared SpriteBatch with point-clamp sampling and leaves it open with these
		/// settings for the caller. Each quad of the active block type is outlined in red: its UV
		/// corners are transformed, scaled by _fScale from _vOffset, and corner j is joined to
		/// corner (j + 1) % 4, closing the loop. The non-opaque mode uses 20% alpha.
		/// </summary>
		public void DrawActiveBlockUVLayout(Vector2 _vOffset, float _fScale, bool _bFullyOpaque)
		{
			ProjectPane.Manager.Game.SpriteBatch.End();
			ProjectPane.Manager.Game.SpriteBatch.Begin(
				SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
				null, null);

			BlockType blockType = ActiveBlockType;
			for (int i = 0; i < blockType.UVQuadOffsets.Length; i++)
			{
				Point[] aUVPoints = BaseBlock.GetUVPoints(blockType.Shape, i, blockType.UVQuadOffsets[i], ActiveTileSet.TileSize);
				Point[] aTranformedUVPoints = BaseBlock.ApplyQuadUVTransform(
					aUVPoints, BaseBlock.GetUVCenter(blockType.Shape, i, blockType.UVQuadOffsets[i], ActiveTileSet.TileSize), blockType.UVQuadTransforms[i]);
				for (int j = 0; j < 4; j++)
				{
					Vector2 vPoint1 = _vOffset + new Vector2(aTranformedUVPoints[j].X, aTranformedUVPoints[j].Y) * _fScale;
					Vector2 vPoint2 = _vOffset + new Vector2(aTranformedUVPoints[(j + 1) % 4].X, aTranformedUVPoints[(j + 1) % 4].Y) * _fScale;
					Color color = (_bFullyOpaque ? Color.Red : Color.Red * 0.2f);
					ProjectPane.Manager.Game.DrawLine(vPoint1, vPoint2, color);
				}
			}
		}
		/// <summary>
		/// An empty payload yields a chunk built with the constructor flag set to true and no data.
		/// The stored chunk is replaced and its rendered copy dropped; the mouse target is
		/// refreshed only for non-empty data with a loaded tile set.
		/// </summary>
		private void OnChunkDataReceived(IntVector3 _chunkLocation, byte[] _compressedChunkData, uint _uiQueueLength)
		{
			MapChunk mapChunk = new MapChunk(_compressedChunkData.Length == 0);
			if (_compressedChunkData.Length > 0)
				mapChunk.SetupFromCompressedData(_compressedChunkData, 2);
			Map.Chunks[_chunkLocation] = mapChunk;
			MapRenderer.ClearRenderedChunk(_chunkLocation);
			if (_compressedChunkData.Length > 0 && ActiveTileSet != null)
				mMapViewport.UpdateMouseTarget();
		}
		/// <summary>
		/// The corners are sorted per axis, so either order gives the same inclusive box. Chunk
		/// coordinates use floor division so negative positions land in the right chunk: with a
		/// chunk width of W, x = -1 falls in chunk -1 at local index -1 - (-1 * W) = W - 1.
		/// </summary>
		public void OnMapBlockCuboidUpdated(IntVector3 _blockStartLocation, IntVector3 _blockEndLocation, byte _uiBlockType, BlockOrientation _orientation)
		{
			IntVector3 minLocation = new IntVector3(
				Math.Min(_blockStartLocation.X, _blockEndLocation.X),
				Math.Min(_blockStartLocation.Y, _blockEndLocation.Y),
				Math.Min(_blockStartLocation.Z, _blockEndLocation.Z));
			IntVector3 maxLocation = new IntVector3(
				Math.Max(_blockStartLocation.X, _blockEndLocation.X),
				Math.Max(_blockStartLocation.Y, _blockEndLocation.Y),
				Math.Max(_blockStartLocation.Z, _blockEndLocation.Z));
			// The last chunk looked up is cached, so the dictionary is queried and MarkChunkDirty
			// called only when the loop moves into a different chunk than the previous block's.
			IntVector3? currentChunkLocation = null;
			MapChunk currentChunk = null;
			for (int z = minLocation.Z; z <= maxLocation.Z; z++)
			{
				for (int y = minLocation.Y; y <= maxLocation.Y; y++)
				{
					for (int x = minLocation.X; x <= maxLocation.X; x++)
					{
						IntVector3 chunkLocation = new IntVector3(
							(int)Math.Floor((float)x / (float)MapChunk.ChunkWidth),
							(int)Math.Floor((float)y / (float)MapChunk.ChunkHeight),
							(int)Math.Floor((float)z / (float)MapChunk.ChunkDepth));
						if (!currentChunkLocation.HasValue || chunkLocation != currentChunkLocation.Value)
						{
							currentChunkLocation = chunkLocation;
							// Chunks not yet stored are created empty so blocks can be set in
							// them.
							if (!Map.Chunks.TryGetValue(chunkLocation, out currentChunk))
							{
								currentChunk = new MapChunk(true);
								Map.Chunks[chunkLocation] = currentChunk;
							}
							MapRenderer.MarkChunkDirty(chunkLocation);
						}
						currentChunk.SetBlockAt(
							x - chunkLocation.X * MapChunk.ChunkSize.X, y - chunkLocation.Y * MapChunk.ChunkSize.Y, z - chunkLocation.Z * MapChunk.ChunkSize.Z,
							_uiBlockType, _orientation);
					}
				}
			}
			// Refreshes what the mouse points at, since blocks under the cursor may have changed.
			if (ActiveTileSet != null)
				mMapViewport.UpdateMouseTarget();
		}
		public void OnTileSetNameChanged(ushort _uiTileSetId, String _strName)
		{
			mTileSetNameLabel.Text = _strName;
		}

		/// <summary>
		/// Sends the new center only when connected and the project entry list has arrived, reusing
		/// the current proximity distance.
		/// </summary>
		public void UpdateMapStreamingChannelLocation(IntVector3 proximityCubeCenterChunk)
		{
            if (ProjectPane.Client.IsConnected && ProjectPane.HasReceivedProjectEntryList)
				ProjectPane.Client.UpdateMapStreamingChannelLocation(muiMapStreamingChannelId, proximityCubeCenterChunk, MapRenderer.ProximityCubeChunkDistance);
		}

		/// <summary>
		/// The spinner is reset and added to the view panel only when it is not already shown, so
		/// repeated calls never add it twice.
		/// </summary>
		protected override void ShowSpinningWheel()
		{
			if (mSpinningWheel.Parent == null)
			{
				mSpinningWheel.Reset();
				mViewPanel.AddChild(mSpinningWheel);
			}
		}
		protected override void HideSpinningWheel()
		{
			if (mSpinningWheel.Parent != null)
				mViewPanel.RemoveChild(mSpinningWheel);
		}

		#region Actions

		/// <summary>
		/// Only sends the request, using the active block type and the viewport's placing
		/// orientation; Map.Chunks is updated by OnMapBlockCuboidUpdated.
		/// </summary>
		internal void FillSelection()
		{
			if (!CanEditAsset || !MapRenderer.HasSelection)
				return;
			ProjectPane.Client.SetMapBlockCuboidAt(Map.Id, MapRenderer.SelectionStartPosition, MapRenderer.SelectionEndPosition, ActiveBlockTypeIndex, mMapViewport.BlockPlacingOrientation);
		}

		/// <summary>
		/// Erasing is a cuboid request with block type 0xff and North orientation over the selected
		/// box.
		/// </summary>
		internal void EraseSelection()
		{
			if (!CanEditAsset || !MapRenderer.HasSelection)
				return;
			ProjectPane.Client.SetMapBlockCuboidAt(Map.Id, MapRenderer.SelectionStartPosition, MapRenderer.SelectionEndPosition, 0xff, BlockOrientation.North);
		}

		#endregion
	}
}
