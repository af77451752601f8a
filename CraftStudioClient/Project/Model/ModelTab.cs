/*
 * Holds the editing state of a model asset tab: the model, its texture and renderer, the selected
 * node, the active transform mode, animation playback, and the widgets of the build, UV layout,
 * paint and animation panels. Setting SelectedModelNode, ActiveTransformMode, IsAnimationPlaying
 * or ActiveAnimationFrameIndex pushes the change into the UI. The transform edit boxes are filled
 * or cleared, and the current transform group is moved between the build panel and the keyframe
 * panel or swapped for an info label. EditMode is read from the panel radio button set and decides
 * which node tree is active, whether transform handles exist and whether wireframe is drawn. A
 * static constructor creates the shared Windows Forms file dialogs once for the type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using CraftStudio.Render;
using CraftStudio.Render.Model;
using CraftStudio.i18n;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearOT;
using NuclearWinter;
using NuclearWinter.UI;

namespace CraftStudio.Project.Model
{
	partial class ModelTab : RendererAssetTab
	{
		/// <summary>
		/// Shared by every tab and created once by SetupNativeFileDialogs; held as object, so code
		/// using them must cast back to the Windows Forms dialog type.
		/// </summary>
		private static object sMinecraftOpenDialog;
		private static object sMinecraftSaveDialog;
		private static object sCSJSONSaveModelDialog;
		private static object sCSJSONSaveModelAnimationDialog;
		private static object sTextureSaveDialog;
		private static object sOBJSaveDialog;

		public CraftStudioCommon.ProjectData.Model Model { get; private set; }
		public Texture2D Texture { get; private set; }
		public EditableModelRenderer ModelRenderer { get; private set; }

		public NodeTree<ModelNode> ActiveModelNodeTree
		{
			get
			{
				// In Animate mode the tab reads and edits the separate animated tree, while in
				// Build and Paint modes it works on the model's own node tree.
				return (EditMode == ModelTabEditMode.Animate) ? mAnimatedNodeTree : Model.NodeTree;
			}
		}

		public override bool CanEditAsset { get { return Model != null && base.CanEditAsset; } }

		/// <summary>
		/// Node tree that ActiveModelNodeTree returns instead of Model.NodeTree while EditMode is
		/// Animate.
		/// </summary>
		private NodeTree<ModelNode> mAnimatedNodeTree;

		private ModelNode mSelectedModelNode;
		/// <summary>
		/// The setter first rebuilds the keyframe list for the new node, then syncs the tree view,
		/// fills or clears the edit boxes, updates field visibility and pending acks, and finally
		/// tells the UV layout about the new selection.
		/// </summary>
		public ModelNode SelectedModelNode
		{
			get { return mSelectedModelNode; }
			set
			{
				mSelectedModelNode = value;
				BuildNodeKeyFrameList ();

				if (mSelectedModelNode != null) {
					// The tree view node's Tag holds the node id as a ushort; the row is
					// reselected only when it differs, and maTreeViewModelNodesById must already
					// contain the id or the lookup throws.
					if (mModelNodesTreeView.SelectedNode == null || (ushort) mModelNodesTreeView.SelectedNode.Tag != mSelectedModelNode.NodeId) {
						mModelNodesTreeView.SelectedNode = maTreeViewModelNodesById[mSelectedModelNode.NodeId];
					}
					SetupTransformFieldValues ();
					UpdateCurrentKeyFrameInfo ();
				} else {
					if (mModelNodesTreeView.SelectedNode != null) {
						mModelNodesTreeView.SelectedNode = null;
					}
					ClearTransformFieldValues ();
				}
				UpdateTransformFieldVisibility ();

				// Ignore pending responses to requests made for the previously selected node
				mbWaitingForPositionAck = false;
				mbWaitingForOrientationAck = false;
				mbWaitingForScaleAck = false;
				mbWaitingForPivotOffsetAck = false;
				mbWaitingForBlockSizeAck = false;

				SelectedUVQuadChanged ();
			}
		}

		/// <summary>
		/// There are three outcomes. With no selection the fields are hidden, and the create-block
		/// arrow shows only if there is no model or the model has zero nodes. During playback the
		/// fields are hidden with a stop-playback message and no arrow. Otherwise they are shown.
		/// </summary>
		private void UpdateTransformFieldVisibility ()
		{
			if (SelectedModelNode == null) {
				bool bShowCreateBlockToStartArrow = Model == null || Model.NodeTree.NodesById.Count == 0;
				HideTransformFields(bShowCreateBlockToStartArrow ? Common.CreateBlockToStart : Common.SelectBlockToEdit, bShowCreateBlockToStartArrow);
				return;
			}

			if (IsAnimationPlaying) {
				HideTransformFields(Common.StopPlaybackToEditKeyframe, false);
				return;
			}

			ShowTransformFields();
		}

		/// <summary>
		/// Panel work runs only while a group is shown, that is while mCurrentTransformGroup is
		/// non-null, so repeated calls do not add the info labels twice. Resetting it to null is
		/// what makes ShowTransformFields rebuild the panels later. A null _strText leaves both
		/// labels' text unchanged.
		/// </summary>
		private void HideTransformFields(string _strText, bool _bShowCreateBlockToStartArrow)
		{
			if (mCurrentTransformGroup != null) {
				if (mCurrentTransformGroup.Parent != null) {
					mCurrentTransformGroup.Parent.RemoveChild(mCurrentTransformGroup);
				}

				mBuildTransformPanel.AddChild(mBuildTransformInfoLabel);
					
				mKeyFrameTransformPanel.RemoveChild(mAddOrRemoveKeyFrameButton);
				// The keyframe move buttons are removed only when they are currently children of
				// the keyframe panel.
				if (mMoveKeyframeBackwardButton.Parent == mKeyFrameTransformPanel) {
					mKeyFrameTransformPanel.RemoveChild(mMoveKeyframeBackwardButton);
					mKeyFrameTransformPanel.RemoveChild(mMoveKeyframeForwardButton);
				}
				mKeyFrameTransformPanel.AddChild(mKeyFrameTransformInfoLabel);
				
				mCurrentTransformGroup = null;
			}

			if (_bShowCreateBlockToStartArrow)
			{
				if (mClickHereToCreateBlockGroup.Parent == null)
				{
					mModelNodesGroup.AddChild(mClickHereToCreateBlockGroup);
				}
			}
			else if (mClickHereToCreateBlockGroup.Parent != null)
			{
				mModelNodesGroup.RemoveChild(mClickHereToCreateBlockGroup);
			}

			if (_strText != null) {
				mBuildTransformInfoLabel.Text = _strText;
				mKeyFrameTransformInfoLabel.Text = _strText;
			}
		}

		/// <summary>
		/// When nothing is shown, the group is picked from maTransformGroups by the numeric value
		/// of ActiveTransformMode, so that array's order must follow the enum. The group is then
		/// always detached and reattached to the panel of the current mode; in Paint mode it is
		/// detached and attached nowhere.
		/// </summary>
		private void ShowTransformFields ()
		{
			if (mCurrentTransformGroup == null) {
				mCurrentTransformGroup = maTransformGroups[(int) ActiveTransformMode];
				mBuildTransformPanel.RemoveChild (mBuildTransformInfoLabel);
				mKeyFrameTransformPanel.RemoveChild (mKeyFrameTransformInfoLabel);
				mKeyFrameTransformPanel.AddChild(mAddOrRemoveKeyFrameButton);
			}

			if (mCurrentTransformGroup.Parent != null) {
				mCurrentTransformGroup.Parent.RemoveChild (mCurrentTransformGroup);
			}

			switch (EditMode)
			{
				case ModelTabEditMode.Build:
					mBuildTransformPanel.AddChild(mCurrentTransformGroup);
					break;
				case ModelTabEditMode.Animate:
					mKeyFrameTransformPanel.AddChild(mCurrentTransformGroup);
					break;
			}

			if (mClickHereToCreateBlockGroup.Parent != null) {
				mModelNodesGroup.RemoveChild (mClickHereToCreateBlockGroup);
			}
		}

		/// <summary>
		/// Empties all fifteen boxes, three axes for each of position, pivot offset, scale,
		/// orientation and block size; called when the selection becomes null.
		/// </summary>
		private void ClearTransformFieldValues ()
		{
			maPositionEditBoxes [0].Text = String.Empty;
			maPositionEditBoxes [1].Text = String.Empty;
			maPositionEditBoxes [2].Text = String.Empty;
			maOffsetEditBoxes [0].Text = String.Empty;
			maOffsetEditBoxes [1].Text = String.Empty;
			maOffsetEditBoxes [2].Text = String.Empty;
			maScaleEditBoxes [0].Text = String.Empty;
			maScaleEditBoxes [1].Text = String.Empty;
			maScaleEditBoxes [2].Text = String.Empty;
			maOrientationEditBoxes [0].Text = String.Empty;
			maOrientationEditBoxes [1].Text = String.Empty;
			maOrientationEditBoxes [2].Text = String.Empty;
			maBlockSizeEditBoxes [0].Text = String.Empty;
			maBlockSizeEditBoxes [1].Text = String.Empty;
			maBlockSizeEditBoxes [2].Text = String.Empty;
		}

		private void SetupTransformFieldValues ()
		{
			// Position and pivot offset are divided by 0.0625, that is multiplied by 16, before
			// display; for example a stored X of 0.5 shows as 8. They are rounded to two decimals
			// with the invariant culture, so the separator is always a dot.
			Vector3 position = mSelectedModelNode.Position / 0.0625f;
			maPositionEditBoxes [0].Text = Math.Round (position.X, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);
			maPositionEditBoxes [1].Text = Math.Round (position.Y, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);
			maPositionEditBoxes [2].Text = Math.Round (position.Z, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);

			Vector3 pivotOffset = mSelectedModelNode.PivotOffset / 0.0625f;
			maOffsetEditBoxes [0].Text = Math.Round (pivotOffset.X, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);
			maOffsetEditBoxes [1].Text = Math.Round (pivotOffset.Y, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);
			maOffsetEditBoxes [2].Text = Math.Round (pivotOffset.Z, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);

			// Scale is shown unconverted with up to six decimals, so values such as 1.000001
			// survive the round trip.
			maScaleEditBoxes [0].Text = Math.Round (mSelectedModelNode.Scale.X, 6, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);
			maScaleEditBoxes [1].Text = Math.Round (mSelectedModelNode.Scale.Y, 6, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);
			maScaleEditBoxes [2].Text = Math.Round (mSelectedModelNode.Scale.Z, 6, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);

			// Orientation is shown as Euler angles from the node's orientation, rounded to two
			// decimals like position.
			Vector3 orientation = mSelectedModelNode.Orientation.ToEulerAngles ();
			maOrientationEditBoxes [0].Text = Math.Round (orientation.X, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);
			maOrientationEditBoxes [1].Text = Math.Round (orientation.Y, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);
			maOrientationEditBoxes [2].Text = Math.Round (orientation.Z, 2, MidpointRounding.AwayFromZero).ToString (CultureInfo.InvariantCulture.NumberFormat);

			// Block size uses the default ToString, without the invariant culture used for the
			// other fields.
			maBlockSizeEditBoxes[0].Text = mSelectedModelNode.Size.X.ToString ();
			maBlockSizeEditBoxes[1].Text = mSelectedModelNode.Size.Y.ToString ();
			maBlockSizeEditBoxes[2].Text = mSelectedModelNode.Size.Z.ToString ();

			// The unwrap mode enum value is used directly as the dropdown index, so the dropdown
			// items must follow the enum order.
			mBlockUnwrapModeDropDownBox.SelectedItemIndex = (int) mSelectedModelNode.UVUnwrapMode;
		}

		private TransformMode mActiveTransformMode;
		/// <summary>
		/// The setter detaches the shown group while remembering its parent and refreshes the
		/// keyframe info. It swaps in the group for the new mode only if a node is selected and
		/// fields were showing. Both button sets get the same index, so the build and keyframe
		/// panels stay in step.
		/// </summary>
		public TransformMode ActiveTransformMode
		{
			get { return mActiveTransformMode; }
			set
			{
				mActiveTransformMode = value;

				NuclearWinter.UI.Group parent = null;
				if (mCurrentTransformGroup != null && mCurrentTransformGroup.Parent != null) {
					parent = (NuclearWinter.UI.Group) mCurrentTransformGroup.Parent;
					parent.RemoveChild (mCurrentTransformGroup);
				}

				UpdateCurrentKeyFrameInfo ();

				if (mSelectedModelNode != null && mCurrentTransformGroup != null) {
					mCurrentTransformGroup = maTransformGroups [(int)mActiveTransformMode];
					if (parent != null) {
						parent.AddChild (mCurrentTransformGroup);
					}
				}

				mBuildTransformButtonSet.SelectedButtonIndex = (int) mActiveTransformMode;
				mKeyFrameTransformButtonSet.SelectedButtonIndex = (int) mActiveTransformMode;
			}
		}

		private NuclearWinter.UI.Panel mViewPanel;
		private EditableModelViewport mModelViewport;

		private NuclearWinter.UI.Group mLeftPanelContainer;
		private NuclearWinter.UI.Group mModelNodesGroup;
		private NuclearWinter.UI.TreeView mModelNodesTreeView;
		/// <summary>
		/// Maps a model node id to its tree view row, so that selecting a node in code can select
		/// the matching row.
		/// </summary>
		private Dictionary<ushort, NuclearWinter.UI.TreeViewNode> maTreeViewModelNodesById;
		private NuclearWinter.UI.Group mClickHereToCreateBlockGroup;
		private NuclearWinter.UI.RadioButtonSet mPanelButtonSet;
		private NuclearWinter.UI.Group[] maTransformGroups;
		private NuclearWinter.UI.Group mCurrentTransformGroup;
		private NuclearWinter.UI.Splitter mBuildAndLayoutPanelSplitter;
		/// <summary>
		/// These flags are reset to false on every selection change, so that acknowledgements for
		/// the earlier node are ignored.
		/// </summary>
		private bool mbWaitingForPositionAck;
		private bool mbWaitingForOrientationAck;
		private bool mbWaitingForScaleAck;
		private bool mbWaitingForPivotOffsetAck;
		private bool mbWaitingForBlockSizeAck;
		private Panel mBuildTransformPanel;
		private RadioButtonSet mBuildTransformButtonSet;
		private Label mBuildTransformInfoLabel;
		private Texture2D mPositionIconTex, mPivotOffsetIconTex, mScaleIconTex, mAngleIconTex, mBlockSizeIconTex;
		private EditBox[] maPositionEditBoxes;
		private EditBox[] maOffsetEditBoxes;
		private EditBox[] maScaleEditBoxes;
		private EditBox[] maOrientationEditBoxes;
		private EditBox[] maBlockSizeEditBoxes;

		private Panel mBlockUVLayoutPanel;
		private DropDownBox[] maTexSizeDropDownBoxes;
		private DropDownBox mBlockUnwrapModeDropDownBox;
		private RadioButtonSet mRotateButtonSet;
		private Button mMirrorHorizontalButton;
		private Button mMirrorVerticalButton;
		private ModelBlockUVLayoutViewport mBlockUVLayoutViewport;

		private Panel mPaintPanel;
		internal RadioButtonSet PaintToolButtonSet;
		internal Button PaintColorButton;
		internal Slider PaintBrushSizeSlider;
		private ModelTextureViewport mPaintableTextureViewport;

		private NuclearWinter.UI.Group mAnimationGroup;
		private Splitter mAnimTransformAndListSplitter;
		public CraftStudioCommon.ProjectData.ModelAnimation ActiveAnimation;

		private bool mbIsAnimationPlaying;
		/// <summary>
		/// Build mode always has handles and Paint mode never does. Animate mode has them only when
		/// playback is stopped, an animation and a node are selected, the animation holds a node
		/// animation under the node's name, and that has a keyframe at the current frame for the
		/// active transform mode. Any other mode throws NotSupportedException.
		/// </summary>
		public bool HasTransformHandles
		{
			get
			{
				switch (EditMode)
				{
					case ModelTabEditMode.Build:
						return true;
					case ModelTabEditMode.Paint:
						return false;
					case ModelTabEditMode.Animate:
						if (IsAnimationPlaying || ActiveAnimation == null || SelectedModelNode == null) {
							return false;
						}

						ModelNodeAnimation animation;
						// Node animations are keyed by node name rather than id, so renaming a
						// node changes which entry is found.
						if (!ActiveAnimation.NodeAnimationByNodeNames.TryGetValue (SelectedModelNode.Name, out animation)) {
							return false;
						}

						return animation.HasKeyFrameAtIndex (mAnimationPlayback.CurrentFrame, ActiveTransformMode);
					default:
						throw new NotSupportedException ();
				}
			}
		}

		public bool DrawWireframe
		{
			// Wireframe is hidden in Paint mode and while an animation is playing.
			get { return EditMode != ModelTabEditMode.Paint && !IsAnimationPlaying; }
		}

		public ModelTabEditMode EditMode
		{
			// Cast from the radio button index, so the panel buttons must be in the same order as
			// ModelTabEditMode.
			get { return (ModelTabEditMode) mPanelButtonSet.SelectedButtonIndex; }
		}

		private ModelAnimationPlayback mAnimationPlayback;

		private Panel mAnimationPanel;
		private DropDownBox mAnimationDropDownBox;
		private DropDownBox mAnimationRevisionDropDownBox;
		private Button mSaveOrRestoreAnimRevisionButton;
		private EditBox mAnimDurationEditBox;
		private Slider mAnimFrameSlider;
		private Label mAnimFrameLabel;
		private CheckBox mLoopCheckBox;
		private Button mPlayOrPauseButton;
		private CheckBox mHoldLastKeyframeCheckBox;

		private Panel mKeyFrameTransformPanel;
		private RadioButtonSet mKeyFrameTransformButtonSet;
		private Label mKeyFrameTransformInfoLabel;
		private Button mAddOrRemoveKeyFrameButton;
		private Button mMoveKeyframeBackwardButton;
		private Button mMoveKeyframeForwardButton;
		private ListView mKeyFramesListView;

		private Dictionary<ushort, ListViewRow> maKeyFrameRows;

		public bool CanEditAnimation
		{
			get
			{
				AssetChannel cChannel;
				// True only with an active animation, muiActiveAnimationRevisionId equal to
				// ushort.MaxValue, and an asset channel for the animation id whose CanEditAsset is
				// true; a missing channel gives false.
				return ActiveAnimation != null && muiActiveAnimationRevisionId == ushort.MaxValue && ProjectPane.AssetChannels.TryGetValue (ActiveAnimation.Id, out cChannel) && cChannel.CanEditAsset;
			}
		}

		/// <summary>
		/// Matches any single character that is not an ASCII letter or digit.
		/// </summary>
		private static Regex sNameRegex = new Regex ("[^A-Za-z0-9]");
		/// <summary>
		/// Runs once before the type is first used, so all tabs share one set of dialogs.
		/// </summary>
		static ModelTab ()
		{
			// Initialize native dialogs on application launch
			SetupNativeFileDialogs ();
		}

		private static void SetupNativeFileDialogs ()
		{
			// Each filter shows a typed label but matches *.*, so every file is listed.
			// AddExtension with DefaultExt appends the extension when the user types none, and
			// each dialog starts in the user's Personal folder.
			sMinecraftOpenDialog = new System.Windows.Forms.OpenFileDialog
			{
				Filter = "Java classes (*.java)|*.*",
				DefaultExt = "java",
				AddExtension = true,
				InitialDirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal)
			};
			// OverwritePrompt makes each save dialog ask before replacing an existing file.
			sMinecraftSaveDialog = new System.Windows.Forms.SaveFileDialog
			{
				OverwritePrompt = true,
				Filter = "Java classes (*.java)|*.*",
				DefaultExt = "java",
				AddExtension = true,
				InitialDirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal)
			};
			sCSJSONSaveModelDialog = new System.Windows.Forms.SaveFileDialog
			{
				OverwritePrompt = true,
				Filter = "CraftStudio JSON model (*.csjsmodel)|*.*",
				DefaultExt = "csjsmodel",
				AddExtension = true,
				InitialDirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal)
			};
			sCSJSONSaveModelAnimationDialog = new System.Windows.Forms.SaveFileDialog
			{
				OverwritePrompt = true,
				Filter = "CraftStudio JSON model animation (*.csjsmodelanim)|*.*",
				DefaultExt = "csjsmodelanim",
				AddExtension = true,
				InitialDirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal)
			};
			sTextureSaveDialog = new System.Windows.Forms.SaveFileDialog
			{
				OverwritePrompt = true,
				Filter = "PNG images (*.png)|*.*",
				DefaultExt = "png",
				AddExtension = true,
				InitialDirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal)
			};
			sOBJSaveDialog = new System.Windows.Forms.SaveFileDialog
			{
				OverwritePrompt = true,
				Filter = "Wavefront OBJ models (*.obj)|*.*",
				DefaultExt = "obj",
				AddExtension = true,
				InitialDirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal)
			};
		}

		public bool IsAnimationPlaying
		{
			get { return mbIsAnimationPlaying; }
			// Every change reruns UpdateTransformFieldVisibility, so the fields hide when playback
			// starts and come back when it stops.
			private set
			{
				mbIsAnimationPlaying = value;
				UpdateTransformFieldVisibility ();
			}
		}

		public ushort ActiveAnimationFrameIndex
		{
			get
			{
				// Without a playback object the frame index reads as 0.
				return mAnimationPlayback != null ? mAnimationPlayback.CurrentFrame : (ushort) 0;
			}
			// The value goes to playback if one exists. The slider is then set from the getter,
			// not from value, so without playback it shows 0. The label copies the slider and the
			// keyframe info is refreshed for the new frame.
			set
			{
				if (mAnimationPlayback != null) {
					mAnimationPlayback.CurrentFrame = value;
				}

				mAnimFrameSlider.Value = ActiveAnimationFrameIndex;
				mAnimFrameLabel.Text = mAnimFrameSlider.Value.ToString();
				UpdateCurrentKeyFrameInfo ();
			}
		}
	}
}
