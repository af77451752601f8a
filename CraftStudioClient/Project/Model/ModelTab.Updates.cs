/*
 * Applies incoming change notifications for a model (node duplication, reparenting, renaming,
 * deletion, transform and block-size values, UV settings, texture size, texel rectangles and
 * animation keyframes) to the tab's local state. Each structural change is applied to
 * Model.NodeTree, to mAnimatedNodeTree (a parallel tree matched by node id) and to the tree-view
 * items in maTreeViewModelNodesById. Value callbacks refresh the animated copy only while no
 * animation is playing. When the changed node is selected in structure edit mode, they also clear
 * the matching waiting-for-ack flag and rewrite the edit boxes. Keyframe callbacks keep
 * maKeyFrameRows and the rows of mKeyFramesListView in step, ordered by frame index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudio.Render.Model;
using Microsoft.Xna.Framework;
using CraftStudioCommon.Xna;

namespace CraftStudio.Project.Model
{
	//Internal callbacks
	partial class ModelTab
	{
		/// <summary>
		/// The edited tree and the animated tree are duplicated with the same name and recursion
		/// flag, so both gain matching nodes. Mirroring uses the same recursion flag, so copied
		/// descendants are mirrored along with the copy.
		/// </summary>
		private void OnModelNodeDuplicated(ushort _uiNodeId, ushort _uiNodeToDuplicateId, string _strNodeName, bool _bRecursive, bool _bMirrorX, bool _bMirrorY, bool _bMirrorZ)
		{
			ModelNode nodeToDuplicate = Model.NodeTree.NodesById[_uiNodeToDuplicateId];
			ModelNode newNode = Model.NodeTree.DuplicateNode(nodeToDuplicate, _strNodeName, _bRecursive);
			newNode.Mirror(_bMirrorX, _bMirrorY, _bMirrorZ, _bRecursive);

			ModelNode animatedNodeToDuplicate = mAnimatedNodeTree.NodesById[_uiNodeToDuplicateId];
			ModelNode newAnimatedNode = mAnimatedNodeTree.DuplicateNode(animatedNodeToDuplicate, _strNodeName, _bRecursive);
			newAnimatedNode.Mirror(_bMirrorX, _bMirrorY, _bMirrorZ, _bRecursive);

			if (_bRecursive)
			{
				// A recursive copy brings children with it, so the whole branch needs tree-view
				// items rather than the single node.
				AddModelBranchToTreeView(newNode);
			}
			else
			{
				AddModelNodeToTreeView(newNode);
			}
			UpdateAnimatedNodeTree();
		}
		private void OnModelNodeParentChanged(ushort _uiNodeId, ushort _uiParentNodeId, ushort _uiInsertIndex, bool _bKeepLocalTransform)
		{
			// The tree-view item is detached before SetNodeParent and reinserted after it, because
			// model.ParentNodeId changes in between and picks which list the item lives in.
			ModelNode model = Model.NodeTree.NodesById[_uiNodeId];
			ModelNode animatedModel = mAnimatedNodeTree.NodesById[_uiNodeId];
			Matrix modelGlobalMatrix = Matrix.Identity;
			Matrix animatedModelGlobalMatrix = Matrix.Identity;
			// Global anchor matrices are captured under the old parent so that, after the move,
			// SetupFromGlobalAnchorMatrix can recompute local values against the new parent and
			// the node stays where it was in world space. When local transforms are kept, the
			// identity defaults go unused.
			if (!_bKeepLocalTransform)
			{
				modelGlobalMatrix = model.ComputeGlobalAnchorMatrix();
				animatedModelGlobalMatrix = animatedModel.ComputeGlobalAnchorMatrix();
			}
			// ushort.MaxValue marks a root node whose item sits directly in the tree view's root
			// list.
			if (model.ParentNodeId != ushort.MaxValue)
			{
				maTreeViewModelNodesById[model.ParentNodeId].Children.Remove(maTreeViewModelNodesById[model.NodeId]);
			}
			else
			{
				mModelNodesTreeView.Nodes.Remove(maTreeViewModelNodesById[model.NodeId]);
			}
			Model.NodeTree.SetNodeParent(_uiNodeId, _uiParentNodeId, _uiInsertIndex);
			mAnimatedNodeTree.SetNodeParent(_uiNodeId, _uiParentNodeId, _uiInsertIndex);
			// ParentNodeId now holds the new parent, so the item is inserted at the requested
			// index of the new parent's children or of the root list.
			if (model.ParentNodeId != ushort.MaxValue)
			{
				maTreeViewModelNodesById[model.ParentNodeId].Children.Insert(_uiInsertIndex, maTreeViewModelNodesById[model.NodeId]);
			}
			else
			{
				mModelNodesTreeView.Nodes.Insert(_uiInsertIndex, maTreeViewModelNodesById[model.NodeId]);
			}
			if (!_bKeepLocalTransform)
			{
				model.SetupFromGlobalAnchorMatrix(modelGlobalMatrix);
				animatedModel.SetupFromGlobalAnchorMatrix(animatedModelGlobalMatrix);
				if (!IsAnimationPlaying)
				{
					UpdateAnimatedNode(animatedModel.NodeId);
				}
			}
			// The selected item was removed and reinserted, so selection is restored, and the
			// transform fields are refreshed because the local values may have been recomputed
			// above.
			if (SelectedModelNode != null && SelectedModelNode.NodeId == _uiNodeId)
			{
				mModelNodesTreeView.SelectedNode = maTreeViewModelNodesById[_uiNodeId];
				SetupTransformFieldValues();
			}
		}
		/// <summary>
		/// The name is kept equal in both trees and in the tree-view text; keyframe callbacks match
		/// nodes by name.
		/// </summary>
		private void OnModelNodeNameChanged(ushort _uiNodeId, string _strNewName)
		{
			this.Model.NodeTree.NodesById[_uiNodeId].Name = _strNewName;
			maTreeViewModelNodesById[_uiNodeId].Text = _strNewName;
			mAnimatedNodeTree.NodesById[_uiNodeId].Name = _strNewName;
		}
		private void OnModelNodeDeleted(ushort _uiNodeId)
		{
			// The node is unlinked from its parent's Children, or from RootNodes when it is a
			// root, in both trees and in the tree view. Only then are the id entries removed,
			// because the lookups above still need them.
			ModelNode model = Model.NodeTree.NodesById[_uiNodeId];
			ModelNode animatedModel = mAnimatedNodeTree.NodesById[_uiNodeId];
			if (model.ParentNodeId == ushort.MaxValue)
			{
				Model.NodeTree.RootNodes.Remove(model);
				mModelNodesTreeView.Nodes.Remove(maTreeViewModelNodesById[model.NodeId]);

				mAnimatedNodeTree.RootNodes.Remove(animatedModel);
			}
			else
			{
				Model.NodeTree.NodesById[model.ParentNodeId].Children.Remove(model);
				maTreeViewModelNodesById[model.ParentNodeId].Children.Remove(maTreeViewModelNodesById[model.NodeId]);

				mAnimatedNodeTree.NodesById[model.ParentNodeId].Children.Remove(animatedModel);
			}
			Model.NodeTree.NodesById.Remove(_uiNodeId);
			maTreeViewModelNodesById.Remove(model.NodeId);

			mAnimatedNodeTree.NodesById.Remove(_uiNodeId);

			// A deleted selection is cleared. With nothing selected and no nodes left, the
			// transform fields are hidden behind the prompt.
			if (SelectedModelNode != null && SelectedModelNode.NodeId == _uiNodeId)
			{
				SelectedModelNode = null;
			}
			else if (SelectedModelNode == null && Model.NodeTree.NodesById.Count == 0) //We deleted the last block
			{
				HideTransformFields(i18n.Common.CreateBlockToStart, true);
			}
		}
		/// <summary>
		/// The animated copy is refreshed from the edited value only when playback is not driving
		/// it.
		/// </summary>
		private void OnModelNodePositionUpdated(ushort _uiNodeId, Vector3 _vPosition)
		{
			Model.NodeTree.NodesById[_uiNodeId].Position = _vPosition;
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNode(_uiNodeId);
			}
			if (EditMode == ModelEditMode.StructureEditMode)
			{
				if (SelectedModelNode != null && SelectedModelNode.NodeId == _uiNodeId)
				{
					// The flag is cleared only for the selected node in structure edit mode, where
					// the position boxes are shown.
					mbWaitingForPositionAck = false;
					UpdateSelectedNodePositionEditBoxes();
				}
			}
		}
		private void UpdateSelectedNodePositionEditBoxes()
		{
			// Positions are shown in units of 0.0625, i.e. multiplied by 16, to two decimals in
			// invariant culture. For example, X = 0.0390625 gives 0.625, which rounds away from
			// zero to "0.63".
			Vector3 pos = SelectedModelNode.Position / 0.0625f;
			maPositionEditBoxes[0].Text = Math.Round(pos.X, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			maPositionEditBoxes[1].Text = Math.Round(pos.Y, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			maPositionEditBoxes[2].Text = Math.Round(pos.Z, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
		}
		private void OnModelNodeOrientationUpdated(ushort _uiNodeId, Quaternion _qOrientation)
		{
			Model.NodeTree.NodesById[_uiNodeId].Orientation = _qOrientation;
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNode(_uiNodeId);
			}
			if (EditMode == ModelEditMode.StructureEditMode)
			{
				if (SelectedModelNode != null && SelectedModelNode.NodeId == _uiNodeId)
				{
					mbWaitingForOrientationAck = false;
					UpdateSelectedNodeOrientationEditBoxes();
				}
			}
		}
		private void UpdateSelectedNodeOrientationEditBoxes()
		{
			// Euler angles from the orientation are shown to two decimals, rounded away from zero,
			// in invariant culture.
			Vector3 rotation = SelectedModelNode.Orientation.ToEulerAngles();
			maOrientationEditBoxes[0].Text = Math.Round(rotation.X, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			maOrientationEditBoxes[1].Text = Math.Round(rotation.Y, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			maOrientationEditBoxes[2].Text = Math.Round(rotation.Z, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
		}
		private void OnModelNodeScaleUpdated(ushort _uiNodeId, Vector3 _vScale)
		{
			Model.NodeTree.NodesById[_uiNodeId].Scale = _vScale;
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNode(_uiNodeId);
			}
			if (EditMode == ModelEditMode.StructureEditMode)
			{
				if (SelectedModelNode != null && SelectedModelNode.NodeId == _uiNodeId)
				{
					mbWaitingForScaleAck = false;
					UpdateSelectedNodeScaleEditBoxes();
				}
			}
		}
		private void UpdateSelectedNodeScaleEditBoxes()
		{
			// Scale is shown as stored, without the 0.0625 unit conversion, to six decimals.
			maScaleEditBoxes[0].Text = Math.Round(SelectedModelNode.Scale.X, 6, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			maScaleEditBoxes[1].Text = Math.Round(SelectedModelNode.Scale.Y, 6, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			maScaleEditBoxes[2].Text = Math.Round(SelectedModelNode.Scale.Z, 6, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
		}
		private void OnModelNodePivotOffsetUpdated(ushort _uiNodeId, Vector3 _vOffset)
		{
			Model.NodeTree.NodesById[_uiNodeId].PivotOffset = _vOffset;
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNode(_uiNodeId);
			}
			if (EditMode == ModelEditMode.StructureEditMode)
			{
				if (SelectedModelNode != null && SelectedModelNode.NodeId == _uiNodeId)
				{
					mbWaitingForPivotOffsetAck = false;
					UpdateSelectedNodePivotOffsetEditBoxes();
				}
			}
		}
		private void UpdateSelectedNodePivotOffsetEditBoxes()
		{
			// Pivot offsets use the same 0.0625 unit as positions. An offset of 0.25 shows as "4".
			Vector3 offset = SelectedModelNode.PivotOffset / 0.0625f;
			maOffsetEditBoxes[0].Text = Math.Round(offset.X, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			maOffsetEditBoxes[1].Text = Math.Round(offset.Y, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			maOffsetEditBoxes[2].Text = Math.Round(offset.Z, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
		}
		private void OnModelBlockSizeUpdated(ushort _uiNodeId, IntVector3 _vSize)
		{
			// Block size is stored on the edited tree only; the animated copy picks it up through
			// UpdateAnimatedNode when playback is stopped.
			ModelNode model = Model.NodeTree.NodesById[_uiNodeId];
			model.Size = _vSize;
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNode(_uiNodeId);
			}
			if (EditMode == ModelEditMode.StructureEditMode)
			{
				if (SelectedModelNode != null && SelectedModelNode.NodeId == _uiNodeId)
				{
					mbWaitingForBlockSizeAck = false;
					UpdateSelectedNodeBlockSizeEditBoxes();
				}
			}
		}
		private void UpdateSelectedNodeBlockSizeEditBoxes()
		{
			maBlockSizeEditBoxes[0].Text = SelectedModelNode.Size.X.ToString();
			maBlockSizeEditBoxes[1].Text = SelectedModelNode.Size.Y.ToString();
			maBlockSizeEditBoxes[2].Text = SelectedModelNode.Size.Z.ToString();
		}
		private void OnModelBlockUVUnwrapModeUpdated(ushort _uiNodeId, BlockUVUnwrapMode _uvUnwrapMode)
		{
			ModelNode model = Model.NodeTree.NodesById[_uiNodeId];
			// Quads are rebuilt for the new mode with the first quad's offset as the base. The
			// dropdown is then set from model.UVUnwrapMode as left by SetupUVQuads, and the quad
			// panel is refreshed.
			model.SetupUVQuads(_uvUnwrapMode, model.UVQuadOffsets[0], true);
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNode(_uiNodeId);
			}
			mBlockUnwrapModeDropDownBox.SelectedItemIndex = (int)model.UVUnwrapMode;
			SelectedUVQuadChanged();
		}
		private void OnModelBlockUVQuadOffsetUpdated(ushort _uiNodeId, byte _uiQuad, Point _uvQuadOffset)
		{
			ModelNode model = Model.NodeTree.NodesById[_uiNodeId];
			// _uiQuad indexes UVQuadOffsets directly, so it must be below that array's length.
			model.UVQuadOffsets[_uiQuad] = _uvQuadOffset;
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNode(_uiNodeId);
			}
		}
		private void OnModelBlockUVQuadTransformUpdated(ushort _uiNodeId, byte _uiQuad, BlockUVQuadTransform _transform)
		{
			ModelNode model = Model.NodeTree.NodesById[_uiNodeId];
			model.UVQuadTransforms[_uiQuad] = _transform;
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNode(_uiNodeId);
			}
			// The quad panel is refreshed only when the changed quad is the one shown for the
			// selected node.
			if (SelectedModelNode != null && model.NodeId == SelectedModelNode.NodeId)
			{
				if (mBlockUVLayoutViewport.SelectedQuad == _uiQuad)
				{
					SelectedUVQuadChanged();
				}
			}
		}
		private void OnTextureSizeUpdated(ushort _uiTextureWidth, ushort _uiTextureHeight)
		{
			// A new GPU texture is built at the new size. Pixels beyond the old bounds start white
			// and those inside start transparent, and then the overlapping rectangle is copied
			// from the old texture. For example, 32x32 grown to 64x32 copies the 32x32 overlap and
			// leaves columns 32–63 white.
			Model.Texture.SetSize(_uiTextureWidth, _uiTextureHeight);

			Microsoft.Xna.Framework.Graphics.Texture2D newTexture = new Microsoft.Xna.Framework.Graphics.Texture2D(ProjectPane.Manager.Game.GraphicsDevice, _uiTextureWidth, _uiTextureHeight);
			Color[] colorArray = new Color[newTexture.Width * newTexture.Height];
			for (int i = 0; i < newTexture.Height; i++)
			{
				for (int j = 0; j < newTexture.Width; j++)
				{
					// Texture here is still the old texture, so its size marks where the copied
					// region ends.
					if (j >= Texture.Width || i >= Texture.Height)
					{
						colorArray[i * newTexture.Width + j] = Color.White;
					}
					else
					{
						colorArray[i * newTexture.Width + j] = Color.Transparent;
					}
				}
			}
			newTexture.SetData<Color>(colorArray);

			// The copy rectangle is the overlap of the old and new sizes, so shrinking from 64x64
			// to 32x32 copies only the top-left 32x32.
			ushort uiWidth = Math.Min(_uiTextureWidth, (ushort)Texture.Width);
			ushort uiHeight = Math.Min(_uiTextureHeight, (ushort)Texture.Height);

			Rectangle rect = new Rectangle(0, 0, uiWidth, uiHeight);
			Color[] colors = new Color[uiWidth * uiHeight];
			Texture.GetData<Color>(0, rect, colors, 0, colors.Length);

			newTexture.SetData<Color>(0, rect, colors, 0, colors.Length);

			// The old data has already been read, so the old texture can be disposed. Both
			// viewports are set up again because they held the disposed texture.
			Texture.Dispose();
			Texture = newTexture;
			mBlockUVLayoutViewport.Setup(Texture);
			mPaintableTextureViewport.Setup(Model, Texture);
			UpdateTextureSizeDropDownBoxes();
		}
		private void OnTexelRectUpdated(Rectangle _rect, Color _color)
		{
			mPaintableTextureViewport.SetPixelRect(_rect, _color);
		}
		private void OnTexelDataRectUpdated(Rectangle _rect, Color[] _aColors)
		{
			// Painted pixel data is forwarded to the paintable viewport, which owns the texture's
			// pixel updates.
			mPaintableTextureViewport.SetPixelDataRect(_rect, _aColors, true);
		}
	}
	//Animation helpers
	partial class ModelTab
	{
		internal void OnLinkedModelAnimationNameChanged(ushort _uiModelAnimationId, string _strName)
		{
			// The position of the animation in Model.Animations is used as the dropdown item
			// index, so both lists must share one order.
			int i = Model.Animations.IndexOf(_uiModelAnimationId);
			mAnimationDropDownBox.Items[i].Text = _strName;
		}
		internal void OnModelAnimationDurationChanged(ushort _uiDuration)
		{
			mAnimationPlayback.UpdateDuration();
			UpdateAnimationDurationUI();
		}
		internal void OnModelAnimationHoldLastKeyframeChanged(bool _bHoldLastKeyframe)
		{
			// The animated tree is recomputed only when stopped, since playback re-evaluates poses
			// by itself.
			mHoldLastKeyframeCheckBox.CheckState = _bHoldLastKeyframe ? NuclearWinter.UI.CheckBoxState.Checked : NuclearWinter.UI.CheckBoxState.Unchecked;
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNodeTree();
			}
		}
		/// <summary>
		/// Keyframes belong to nodes by name, so the selected node is matched by name before its
		/// row is created or recolored.
		/// </summary>
		internal void OnModelAnimationKeyFrameSet(string _strNodeName, ushort _uiFrameIndex, TransformMode _keyFrameType)
		{
			UpdateCurrentKeyFrameInfo();
			if (SelectedModelNode != null && _strNodeName == SelectedModelNode.Name)
			{
				SetupNodeKeyFrameRow(ActiveAnimation.NodeAnimationByNodeNames[SelectedModelNode.Name], _uiFrameIndex);
			}
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNodeTree();
			}
		}
		internal void OnModelAnimationKeyFrameRemoved(string _strNodeName, ushort _uiFrameIndex, TransformMode _keyFrameType)
		{
			UpdateCurrentKeyFrameInfo();
			if (SelectedModelNode != null && _strNodeName == SelectedModelNode.Name)
			{
				// Once the change is applied, the row is removed if the node animation is gone or
				// has no keyframe of any type left at that frame. Otherwise only its icon colors
				// are updated.
				NuclearWinter.UI.ListViewRow listViewRow = maKeyFrameRows[_uiFrameIndex];
				ModelNodeAnimation modelNodeAnim;//Can be null if array was cleared
				if (!ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(_strNodeName, out modelNodeAnim) || !modelNodeAnim.HasKeyFrameAtIndex(_uiFrameIndex))
				{
					mKeyFramesListView.Rows.Remove(listViewRow);
					maKeyFrameRows.Remove(_uiFrameIndex);
				}
				else
				{
					SetupNodeKeyFrameRow(modelNodeAnim, _uiFrameIndex);
				}
			}
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNodeTree();
			}
		}
		internal void OnModelAnimationKeyFrameMoved(string _strNodeName, ushort _uiFrameIndex, TransformMode _keyFrameType, ushort _uiNewFrameIndex)
		{
			UpdateCurrentKeyFrameInfo();
			if (SelectedModelNode != null && _strNodeName == SelectedModelNode.Name)
			{
				NuclearWinter.UI.ListViewRow listViewRow = maKeyFrameRows[_uiFrameIndex];
				ModelNodeAnimation modelNodeAnim = ActiveAnimation.NodeAnimationByNodeNames[_strNodeName];
				// A move frees the old frame, so its row is dropped or recolored, and the new
				// frame always gets a row.
				if (!modelNodeAnim.HasKeyFrameAtIndex(_uiFrameIndex))
				{
					mKeyFramesListView.Rows.Remove(listViewRow);
					maKeyFrameRows.Remove(_uiFrameIndex);
				}
				else
				{
					SetupNodeKeyFrameRow(modelNodeAnim, _uiFrameIndex);
				}
				SetupNodeKeyFrameRow(modelNodeAnim, _uiNewFrameIndex);
				// When stopped on the moved keyframe in the same transform mode, the current frame
				// follows it to its new index.
				if (!IsAnimationPlaying && ActiveAnimationFrameIndex == _uiFrameIndex && ActiveTransformMode == _keyFrameType)
				{
					ActiveAnimationFrameIndex = _uiNewFrameIndex;
				}
			}
			if (!IsAnimationPlaying)
			{
				UpdateAnimatedNodeTree();
			}
		}
		private void UpdateCurrentKeyFrameInfo()
		{
			ModelNodeAnimation nodeAnim;
			// True only when the selected node has an animation in the active animation with a
			// keyframe at the playback frame for the active transform mode. It sets the toggle
			// button's icon and tooltip.
			bool keyFrameAtIndex = SelectedModelNode != null
				&& ActiveAnimation != null
				&& ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(SelectedModelNode.Name, out nodeAnim)
				&& nodeAnim.HasKeyFrameAtIndex(mAnimationPlayback.CurrentFrame, ActiveTransformMode);
			mAddOrRemoveKeyFrameButton.Icon = keyFrameAtIndex ?
				ProjectPane.Manager.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Sprites/Menu/Icons/TimeControls/RemoveKeyFrame")
				: ProjectPane.Manager.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Sprites/Menu/Icons/TimeControls/AddKeyFrame");
			mAddOrRemoveKeyFrameButton.TooltipText = (keyFrameAtIndex ? i18n.Common.RemoveKeyframe : i18n.Common.AddKeyframe)
				+ ProjectPane.Manager.Game.Settings.Controls.GetShortcutInfo(ProjectPane.Manager.Game.Settings.Controls.ToggleKeyframe);
			if (keyFrameAtIndex)
			{
				// FirstOrDefault yields null when no row has the current frame as its Tag, which
				// clears the list selection.
				mKeyFramesListView.SelectedRow = mKeyFramesListView.Rows.FirstOrDefault(x => (ushort)x.Tag == ActiveAnimationFrameIndex);
				// The move buttons are added only when they have no parent and removed only when
				// the panel is their parent, so they are never added twice or removed when absent.
				if (mMoveKeyframeBackwardButton.Parent == null)
				{
					mKeyFrameTransformPanel.AddChild(mMoveKeyframeBackwardButton);
					mKeyFrameTransformPanel.AddChild(mMoveKeyframeForwardButton);
				}
			}
			else
			{
				if (mMoveKeyframeBackwardButton.Parent == mKeyFrameTransformPanel)
				{
					mKeyFrameTransformPanel.RemoveChild(mMoveKeyframeBackwardButton);
					mKeyFrameTransformPanel.RemoveChild(mMoveKeyframeForwardButton);
				}
			}
		}
		private void BuildNodeKeyFrameList()
		{
			// The dictionary and the list are cleared together so no cached row refers to a list
			// entry that no longer exists. Rows are then rebuilt for every frame that has any kind
			// of keyframe.
			maKeyFrameRows.Clear();
			mKeyFramesListView.Rows.Clear();
			ModelNodeAnimation modelNodeAnim;
			if (SelectedModelNode != null
				&& ActiveAnimation != null
				&& ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(SelectedModelNode.Name, out modelNodeAnim))
			{
				foreach (ushort uiKeyFrameIndex in modelNodeAnim.GetJoinedKeyFrameIndices())
				{
					SetupNodeKeyFrameRow(modelNodeAnim, uiKeyFrameIndex);
				}
			}
		}
		private void SetupNodeKeyFrameRow(ModelNodeAnimation _nodeAnim, ushort _uiKeyFrameIndex)
		{
			NuclearWinter.UI.ListViewRow listViewRow;
			// An existing row for the frame is reused. A new row holds the frame number followed
			// by five icon cells (position, angle, block size, pivot offset, scale), and its Tag
			// is the frame index used for ordering and selection.
			if (!maKeyFrameRows.TryGetValue(_uiKeyFrameIndex, out listViewRow))
			{
				listViewRow = new NuclearWinter.UI.ListViewRow(
					new NuclearWinter.UI.ListViewCell[]
					{
						new NuclearWinter.UI.ListViewTextCell(mKeyFramesListView, _uiKeyFrameIndex.ToString()),
						new NuclearWinter.UI.ListViewImageCell(mKeyFramesListView, mPositionIconTex),
						new NuclearWinter.UI.ListViewImageCell(mKeyFramesListView, mAngleIconTex),
						new NuclearWinter.UI.ListViewImageCell(mKeyFramesListView, mBlockSizeIconTex),
						new NuclearWinter.UI.ListViewImageCell(mKeyFramesListView, mPivotOffsetIconTex),
						new NuclearWinter.UI.ListViewImageCell(mKeyFramesListView, mScaleIconTex),
					}, 
					_uiKeyFrameIndex);

				maKeyFrameRows[_uiKeyFrameIndex] = listViewRow;

				int i = 0;
				// A linear scan finds the first row with a larger frame index, so rows stay
				// ascending. With rows 0, 10 and 20, inserting 15 gives i = 2.
				for (; i < mKeyFramesListView.Rows.Count; i++)
				{
					if ((ushort)(mKeyFramesListView.Rows[i].Tag) > _uiKeyFrameIndex)
					{
						break;
					}
				}
				mKeyFramesListView.Rows.Insert(i, listViewRow);
			}
			Color defaultTextColor = NotebookTab.Screen.Style.DefaultTextColor;
			bool bPositionKeyFrame = _nodeAnim.PositionKeyFrames.ContainsKey(_uiKeyFrameIndex);
			bool bOrientationKeyFrame = _nodeAnim.OrientationKeyFrames.ContainsKey(_uiKeyFrameIndex);
			bool bBlockSizeKeyFrame = _nodeAnim.BlockSizeKeyFrames.ContainsKey(_uiKeyFrameIndex);
			bool bPivotOffsetKeyFrame = _nodeAnim.PivotOffsetKeyFrames.ContainsKey(_uiKeyFrameIndex);
			bool bScaleKeyFrame = _nodeAnim.ScaleKeyFrames.ContainsKey(_uiKeyFrameIndex);
			// Scaling the text color by 0.8 or 0.1 fades every channel, so the icons of keyframe
			// types that are absent at this frame stay faint. Cells 1 to 5 follow the order in
			// which the icons were added.
			const float c_fDefinedKeyFrameAlpha = 0.8f;
			const float c_fUndefinedKeyFrameAlpha = 0.1f;
			listViewRow.Cells[1].Color = defaultTextColor * (bPositionKeyFrame ? c_fDefinedKeyFrameAlpha : c_fUndefinedKeyFrameAlpha);
			listViewRow.Cells[2].Color = defaultTextColor * (bOrientationKeyFrame ? c_fDefinedKeyFrameAlpha : c_fUndefinedKeyFrameAlpha);
			listViewRow.Cells[3].Color = defaultTextColor * (bBlockSizeKeyFrame ? c_fDefinedKeyFrameAlpha : c_fUndefinedKeyFrameAlpha);
			listViewRow.Cells[4].Color = defaultTextColor * (bPivotOffsetKeyFrame ? c_fDefinedKeyFrameAlpha : c_fUndefinedKeyFrameAlpha);
			listViewRow.Cells[5].Color = defaultTextColor * (bScaleKeyFrame ? c_fDefinedKeyFrameAlpha : c_fUndefinedKeyFrameAlpha);
		}
	}
	partial class ModelTab
	{
		private void RecomputeUVLayout(ushort _uiBlockId)
		{
			ModelNode model = Model.NodeTree.NodesById[_uiBlockId];
			// Custom2 layouts are left untouched. For every other mode the quads are rebuilt, and
			// the first quad's new offset becomes the origin that each quad's transform is applied
			// against.
			if (model.UVUnwrapMode != BlockUVUnwrapMode.Custom2)
			{
				model.SetupUVQuads(model.UVUnwrapMode, model.UVQuadOffsets[0], false);
				Point uvQuadOffset = model.UVQuadOffsets[0];
				for (byte i = 0; i < model.UVQuadTransforms.Length; i++)
				{
					Point cubicQuadOffset = model.UVQuadOffsets[i];
					BlockUVQuadTransform transform = model.UVQuadTransforms[i];
					cubicQuadOffset = ModelBlock.ApplyQuadUVTransform(cubicQuadOffset, uvQuadOffset, transform);
					model.UVQuadOffsets[i] = cubicQuadOffset;
					// Each recomputed offset is stored locally and also sent through
					// ProjectPane.Client, one call per entry of UVQuadTransforms.
					ProjectPane.Client.SetModelBlockUVQuadOffset(Model.Id, model.NodeId, i, cubicQuadOffset);
				}
			}
		}
	}
}
