/*
 * Keeps a model editing tab in sync with the server and sends the user's edits to it. It also
 * builds the transform toolbar and the transform field rows. ApplyAssetMessage reads each incoming
 * NetBuffer field by field, in the order the sender wrote them, and passes the values to the
 * OnModel… handlers or edits Model.Texture and the animation list directly. User actions such as
 * rename, delete, duplicate and position edits go out as ProjectPane.Client requests.
 * SetSelectedNodePosition also applies the change locally at once and raises
 * mbWaitingForPositionAck, which ApplyAssetMessage checks so it can skip the echo of that change.
 * The handlers share SelectedModelNode, Model, ActiveAnimation and muiActiveAnimationId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using CraftStudio.Render.Model;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.Serialization;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearOT;
using NuclearWinter.UI;
using CraftStudio.Project.Popups;

namespace CraftStudio.Project.Model
{
	internal partial class ModelTab : RendererAssetTab
	{
		/// <summary>
		/// Builds five icon buttons in a fixed order: position, orientation, block size, pivot
		/// offset and stretch. Each tooltip is the localized label followed by that tool's shortcut
		/// text. The order matters because SetupTransformMode casts the selected index straight to
		/// TransformMode.
		/// </summary>
		private RadioButtonSet CreateTransformButtonSet()
		{
			var aButtons = new List<Button>();
			aButtons.Add(new Button(NotebookTab.Screen, "", mPositionIconTex, Anchor.Center, CraftStudio.i18n.Common.Position + ProjectPane.Manager.Game.Settings.Controls.GetShortcutInfo(ProjectPane.Manager.Game.Settings.Controls.PositionKey)));
			aButtons.Add(new Button(NotebookTab.Screen, "", mAngleIconTex, Anchor.Center, CraftStudio.i18n.Common.Orientation + ProjectPane.Manager.Game.Settings.Controls.GetShortcutInfo(ProjectPane.Manager.Game.Settings.Controls.OrientationKey)));
			aButtons.Add(new Button(NotebookTab.Screen, "", mBlockSizeIconTex, Anchor.Center, CraftStudio.i18n.Common.BlockSize + ProjectPane.Manager.Game.Settings.Controls.GetShortcutInfo(ProjectPane.Manager.Game.Settings.Controls.BlockSizeKey)));
			aButtons.Add(new Button(NotebookTab.Screen, "", mPivotOffsetIconTex, Anchor.Center, CraftStudio.i18n.Common.PivotOffset + ProjectPane.Manager.Game.Settings.Controls.GetShortcutInfo(ProjectPane.Manager.Game.Settings.Controls.PivotOffsetKey)));
			aButtons.Add(new Button(NotebookTab.Screen, "", mScaleIconTex, Anchor.Center, CraftStudio.i18n.Common.Stretch + ProjectPane.Manager.Game.Settings.Controls.GetShortcutInfo(ProjectPane.Manager.Game.Settings.Controls.StretchKey)));
			return new RadioButtonSet(NotebookTab.Screen, aButtons, true);
		}

		/// <summary>
		/// Builds one transform row: an icon at x 5 (30 wide), a label from x 35, and below them,
		/// from y 40, a horizontal strip of _iFieldCount edit boxes returned through _aEditBoxes.
		/// Box i takes TransformFieldFrames[i], so _iFieldCount must not exceed that array's
		/// length.
		/// </summary>
		private Group CreateTransformGroup(Texture2D _iconTex, string _strText, int _iFieldCount, Func<char, bool> _textEnteredHandler, Action<EditBox> _changeHandler, out EditBox[] _aEditBoxes)
		{
			var grp = new Group(NotebookTab.Screen);
			grp.HasDynamicHeight = true;

			var iconImg = new Image(NotebookTab.Screen, _iconTex, false);
			iconImg.Color = iconImg.Screen.Style.DefaultTextColor * 0.8f;
			iconImg.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(5, 0, 30, 40);
			grp.AddChild(iconImg);

			var lbl = new Label(NotebookTab.Screen, _strText, Anchor.CenterLeft);
			lbl.AnchoredRect = AnchoredRect.CreateTopAnchored(35, 0, 0, 40);
			grp.AddChild(lbl);

			var boxGrp = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Center);
			boxGrp.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
			grp.AddChild(boxGrp);

			_aEditBoxes = new EditBox[_iFieldCount];
			for (int i = 0; i < _aEditBoxes.Length; i++)
			{
				_aEditBoxes[i] = new EditBox(NotebookTab.Screen, "", _textEnteredHandler);
				_aEditBoxes[i].Frame = ProjectPane.Manager.TransformFieldFrames[i];
				_aEditBoxes[i].FocusHandler = EditBox.SelectAll;
				// Both validate and blur call the same handler, so pressing Enter or just leaving
				// the field applies the value.
				_aEditBoxes[i].ValidateHandler = _aEditBoxes[i].BlurHandler = _changeHandler;
				boxGrp.AddChild(_aEditBoxes[i], true);
			}

			return grp;
		}

		/// <summary>
		/// Maps the radio index directly onto the enum; for example, index 2 (the block size
		/// button) becomes TransformMode value 2.
		/// </summary>
		private void SetupTransformMode(RadioButtonSet _set, int _iSelectedButtonIndex)
		{
			ActiveTransformMode = (TransformMode)_iSelectedButtonIndex;
		}

		public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
		{
			// When muiRevisionId holds anything other than NotLoadedAssetId, or no Model is
			// loaded, every message goes to the base class and none of the cases below run.
			if (muiRevisionId != NotLoadedAssetId || Model == null)
			{
				base.ApplyAssetMessage(_msgType, _msg);
				return;
			}

			// These locals are shared by the cases without braces; cases that need their own
			// variables open a block for their own scope.
			ushort uiPreviousRevisionId;
			ushort uiNodeId;
			string strNewName;
			Vector3 vNodePosition;

			switch (_msgType)
			{
				case ServerMessageType.CreateNode:
					{
						// Fields must be read in exactly the order the server wrote them: node id,
						// name, position.
						ushort uiNewNodeId = _msg.ReadUInt16();
						string strName = _msg.ReadString();
						Vector3 vPos = _msg.ReadVector3();
						OnModelNodeCreated(uiNewNodeId, strName, vPos);
					}
					break;
				case ServerMessageType.DuplicateNode:
					{
						ushort uiNodeToDuplicateId = _msg.ReadUInt16();
						ushort uiNewNodeId = _msg.ReadUInt16();
						string strNewNodeName = _msg.ReadString();
						bool bApplyDuplicatedPositionToChildren = _msg.ReadBoolean();
						bool bApplyDuplicatedOrientationToChildren = _msg.ReadBoolean();
						bool bApplyDuplicatedXScaleToChildren = _msg.ReadBoolean();
						bool bApplyDuplicatedYZScaleToChildren = _msg.ReadBoolean();
						OnModelNodeDuplicated(uiNodeToDuplicateId, uiNewNodeId, strNewNodeName, bApplyDuplicatedPositionToChildren, bApplyDuplicatedOrientationToChildren, bApplyDuplicatedXScaleToChildren, bApplyDuplicatedYZScaleToChildren);
					}
					break;
				case ServerMessageType.SetNodeName:
					uiNodeId = _msg.ReadUInt16();
					strNewName = _msg.ReadString();
					OnModelNodeNameChanged(uiNodeId, strNewName);
					break;
				case ServerMessageType.SetNodeParent:
					{
						ushort uiParentNodeId = _msg.ReadUInt16();
						ushort uiChildNodeId = _msg.ReadUInt16();
						ushort uiChildNodeNewIndex = _msg.ReadUInt16();
						bool bIsMovingInTree = _msg.ReadBoolean();
						OnModelNodeParentChanged(uiParentNodeId, uiChildNodeId, uiChildNodeNewIndex, bIsMovingInTree);
					}
					break;
				case ServerMessageType.DeleteNode:
					uiNodeId = _msg.ReadUInt16();
					OnModelNodeDeleted(uiNodeId);
					break;
				case ServerMessageType.SetNodePosition:
					{
						// The first UInt16 is read into uiPreviousRevisionId and compared with the
						// client's MemberId. If the node is not the selected one, or the wait flag
						// is false, the value is applied even when it came from this client. The
						// flag is not cleared here.
						uiPreviousRevisionId = _msg.ReadUInt16();
						uiNodeId = _msg.ReadUInt16();
						// If this ack is as a response to the client's modification of the node position
						// then ignore it since the client has been processing its modifications in real-time.
						// Otherwise process this ack message normally as ack messages from other clients need
						// to be applied.
						if (uiPreviousRevisionId == ProjectPane.Client.MemberId)
						{
							if (SelectedModelNode != null && SelectedModelNode.NodeId == uiNodeId && mbWaitingForPositionAck)
								break;
						}
						// The vector is read only after the skip test, so a skipped ack leaves it
						// unread and the message is simply dropped.
						vNodePosition = _msg.ReadVector3();
						OnModelNodePositionUpdated(uiNodeId, vNodePosition);
					}
					break;
				case ServerMessageType.SetNodeOrientation:
					{
						uiPreviousRevisionId = _msg.ReadUInt16();
						uiNodeId = _msg.ReadUInt16();
						// If this ack is as a response to the client's modification of the node orientation
						// then ignore it since the client has been processing its modifications in real-time.
						// Otherwise process this ack message normally as ack messages from other clients need
						// to be applied.
						if (uiPreviousRevisionId == ProjectPane.Client.MemberId)
						{
							if (SelectedModelNode != null && SelectedModelNode.NodeId == uiNodeId && mbWaitingForOrientationAck)
								break;
						}
						Quaternion nodeOrientation = _msg.ReadQuaternion();
						OnModelNodeOrientationUpdated(uiNodeId, nodeOrientation);
					}
					break;
				case ServerMessageType.SetNodeScale:
					{
						uiPreviousRevisionId = _msg.ReadUInt16();
						uiNodeId = _msg.ReadUInt16();
						// If this ack is as a response to the client's modification of the node scale
						// then ignore it since the client has been processing its modifications in real-time.
						// Otherwise process this ack message normally as ack messages from other clients need
						// to be applied.
						if (uiPreviousRevisionId == ProjectPane.Client.MemberId)
						{
							if (SelectedModelNode != null && SelectedModelNode.NodeId == uiNodeId && mbWaitingForScaleAck)
								break;
						}
						Vector3 vNodeScale = _msg.ReadVector3();
						OnModelNodeScaleUpdated(uiNodeId, vNodeScale);
					}
					break;
				case ServerMessageType.SetNodePivotOffset:
					{
						uiPreviousRevisionId = _msg.ReadUInt16();
						uiNodeId = _msg.ReadUInt16();
						// If this ack is as a response to the client's modification of the node pivot offset
						// then ignore it since the client has been processing its modifications in real-time.
						// Otherwise process this ack message normally as ack messages from other clients need
						// to be applied.
						if (uiPreviousRevisionId == ProjectPane.Client.MemberId)
						{
							if (SelectedModelNode != null && SelectedModelNode.NodeId == uiNodeId && mbWaitingForPivotOffsetAck)
								break;
						}
						Vector3 vNodePivotOffset = _msg.ReadVector3();
						OnModelNodePivotOffsetUpdated(uiNodeId, vNodePivotOffset);
					}
					break;
				case ServerMessageType.SetModelBlockSize:
					{
						uiPreviousRevisionId = _msg.ReadUInt16();
						uiNodeId = _msg.ReadUInt16();
						// If this ack is as a response to the client's modification of the node block size
						// then ignore it since the client has been processing its modifications in real-time.
						// Otherwise process this ack message normally as ack messages from other clients need
						// to be applied.
						if (uiPreviousRevisionId == ProjectPane.Client.MemberId)
						{
							if (SelectedModelNode != null && SelectedModelNode.NodeId == uiNodeId && mbWaitingForBlockSizeAck)
								break;
						}			
						// The three UInt16 components become an IntVector3 for the block size
						// handler.
						ushort uiBlockSizeX = _msg.ReadUInt16();
						ushort uiBlockSizeY = _msg.ReadUInt16();
						ushort uiBlockSizeZ = _msg.ReadUInt16();
						OnModelBlockSizeUpdated(uiNodeId, new IntVector3(uiBlockSizeX, uiBlockSizeY, uiBlockSizeZ));
					}
					break;
				case ServerMessageType.SetModelBlockUVUnwrapMode:
					{
						ushort uiBlockIndex;
						BlockUVUnwrapMode newMode;
						// If either read throws, for example on a truncated message, the whole
						// message is dropped and the handler is not called.
						try
						{
							uiBlockIndex = _msg.ReadUInt16();
							newMode = (BlockUVUnwrapMode)_msg.ReadByte();
						}
						catch
						{
							break;
						}

						OnModelBlockUVUnwrapModeUpdated(uiBlockIndex, newMode);
					}
					break;
				case ServerMessageType.SetModelBlockUVQuadOffset:
					{
						ushort uiBlockIndex;
						byte uiQuad;
						Point newOffset;
						// Same pattern as above: a failed read of the index, quad byte or point
						// drops the message.
						try
						{
							uiBlockIndex = _msg.ReadUInt16();
							uiQuad = _msg.ReadByte();
							newOffset = _msg.ReadPoint();
						}
						catch
						{
							break;
						}

						OnModelBlockUVQuadOffsetUpdated(uiBlockIndex, uiQuad, newOffset);
					}
					break;
				case ServerMessageType.SetModelBlockUVQuadTransform:
					{
						ushort uiBlockIndex;
						byte uiQuad;
						BlockUVQuadTransform uiTransform;
						// The transform arrives as one byte cast to BlockUVQuadTransform; a failed
						// read drops the message.
						try
						{
							uiBlockIndex = _msg.ReadUInt16();
							uiQuad = _msg.ReadByte();
							uiTransform = (BlockUVQuadTransform)_msg.ReadByte();
						}
						catch
						{
							break;
						}

						OnModelBlockUVQuadTransformUpdated(uiBlockIndex, uiQuad, uiTransform);
					}
					break;
				case ServerMessageType.SetAssetSurfaceSize:
					{
						ushort uiTextureWidth = _msg.ReadUInt16();
						ushort uiTextureHeight = _msg.ReadUInt16();
						OnTextureSizeUpdated(uiTextureWidth, uiTextureHeight);
					}
					break;
				case ServerMessageType.SetTexelRect:
					{
						ushort uiXpos = _msg.ReadUInt16();
						ushort uiYpos = _msg.ReadUInt16();
						ushort uiWidth = _msg.ReadUInt16();
						ushort uiHeight = _msg.ReadUInt16();
						int iColourArgb = _msg.ReadInt32();

						// The sums are computed as int, so they cannot wrap. Example: on a 32-wide
						// texture, x 30 with width 4 gives 34 > 32, and the whole rectangle is
						// ignored.
						if (uiXpos + uiWidth > Model.Texture.Width || uiYpos + uiHeight > Model.Texture.Height)
							break;

						// Update the asset data
						var clrTexel = System.Drawing.Color.FromArgb(iColourArgb);
						// Every texel in the rectangle gets the same ARGB colour, then the grid is
						// told about the rectangle with that colour converted to an XNA Color.
						for (ushort y = uiYpos; y < uiYpos + uiHeight; y++)
							for (ushort x = uiXpos; x < uiXpos + uiWidth; x++)
								Model.Texture.SetPixel(x, y, clrTexel);

						// Update the texel grid
						OnTexelRectUpdated(new Rectangle(uiXpos, uiYpos, uiWidth, uiHeight), new Color(clrTexel.R, clrTexel.G, clrTexel.B, clrTexel.A));
					}
					break;
				case ServerMessageType.SetTexelDataRect:
					{
						ushort uiXpos = _msg.ReadUInt16();
						ushort uiYpos = _msg.ReadUInt16();
						uint uiByteCount = _msg.ReadUInt32();
						// Rejects a byte count larger than what is left in the buffer; Math.Max
						// keeps the remaining length from going negative. Example: 100 bytes left
						// and a count of 200 drops the message.
						if (uiByteCount > (uint)Math.Max(0, _msg.LengthBytes - _msg.PositionInBytes))
							break;
						// The same encoded bytes are stored through SetRect and then decoded
						// below.
						byte[] abTexelData = _msg.ReadBytes((int)uiByteCount);

						// Update the asset data
						Model.Texture.SetRect(uiXpos, uiYpos, abTexelData);

						// Update the texel grid
						using (MemoryStream stream = new MemoryStream(abTexelData))
						{
							// Decodes the bytes on the graphics device only to get the pixel array
							// and its size. The rectangle takes its width and height from the
							// decoded image, placed at the received origin.
							Texture2D texTexelData = Texture2D.FromStream(ProjectPane.Manager.Game.GraphicsDevice, stream);
							Color[] aTexelData = new Color[texTexelData.Width * texTexelData.Height];
							texTexelData.GetData<Color>(aTexelData);

							var rectDataBounds = new Rectangle(uiXpos, uiYpos, texTexelData.Width, texTexelData.Height);
							OnTexelDataRectUpdated(rectDataBounds, aTexelData);
							texTexelData.Dispose();
						}
					}
					break;
				case ServerMessageType.AddModelAnimation:
					{
						ushort uiAnimationId = _msg.ReadUInt16();
						// An empty animation list means the dropdown holds the placeholder item
						// added on removal, so the placeholder is cleared before the first real
						// entry goes in.
						if (Model.Animations.Count == 0)
							mAnimationDropDownBox.Items.Clear();
						Model.Animations.Add(uiAnimationId);
						// Entries are appended to Model.Animations and the dropdown together, so
						// index i in one matches index i in the other; the removal case relies on
						// this.
						mAnimationDropDownBox.Items.Add(new DropDownItem(NotebookTab.Screen, ProjectPane.Project.EntriesById[uiAnimationId].Name, uiAnimationId));
						
						// Any asset picker popup tagged with this tab is told about the new
						// animation, so its selection matches.
						foreach (var popup in ProjectPane.SelectAssetPopupList)
						{
							if (popup.Tag == (object)this)
								popup.OnItemSelected(uiAnimationId);
						}
						
						// SetupAnimation is called only when no animation is active yet.
						if (muiActiveAnimationId == NotLoadedAssetId)
							SetupAnimation();
					}
					break;
				case ServerMessageType.RemoveModelAnimation:
					{
						ushort uiAnimationId = _msg.ReadUInt16();
						// The index found in Model.Animations is used for the dropdown too, which
						// relies on the two lists being kept in parallel.
						int iItemIndex = Model.Animations.IndexOf(uiAnimationId);
						Model.Animations.RemoveAt(iItemIndex);
						mAnimationDropDownBox.Items.RemoveAt(iItemIndex);
						// When the last animation goes, a placeholder with a null tag takes its
						// place; the add case later clears it.
						if (mAnimationDropDownBox.Items.Count == 0)
							mAnimationDropDownBox.Items.Add(new DropDownItem(NotebookTab.Screen, CraftStudio.i18n.Common.NoModelAnimation, null));
						
						foreach (var popup in ProjectPane.SelectAssetPopupList)
						{
							if (popup.Tag == (object)this)
								popup.OnItemDeselected(uiAnimationId);
						}
						
						// Removing the animation currently shown clears its data and calls
						// SetupAnimation again.
						if (muiActiveAnimationId == uiAnimationId)
						{
							ClearAnimationData();
							SetupAnimation();
						}
					}
					break;
				default:
					base.ApplyAssetMessage(_msgType, _msg);
					break;
			}
		}

		public override void OnTabClosed()
		{
			// Detaches this tab from the active animation's channel. The last tab to leave
			// unsubscribes the channel and removes it from AssetChannels, and base cleanup runs
			// afterwards.
			if (muiActiveAnimationId != NotLoadedAssetId)
			{
				var animChannel = (CraftStudio.Project.ModelAnimation.ModelAnimationChannel)ProjectPane.AssetChannels[muiActiveAnimationId];
				animChannel.ModelTabs.Remove(this);
				if (animChannel.ModelTabs.Count == 0)
				{
					animChannel.Unsubscribe();
					ProjectPane.AssetChannels.Remove(animChannel.AssetEntry.Id);
				}
			}
			base.OnTabClosed();
		}

		/// <summary>
		/// Ignores data for any asset or revision other than the active ones, so a stale or
		/// unrelated reply cannot replace the shown animation.
		/// </summary>
		public void OnModelAnimationReceived(ushort _uiAssetId, ushort _uiRevisionId, CraftStudioCommon.ProjectData.ModelAnimation _anim)
		{
			if (_uiAssetId != muiActiveAnimationId || _uiRevisionId != muiActiveAnimationRevisionId)
				return;

			ActiveAnimation = _anim;
			// The new playback starts paused at frame 0, looping only if the loop checkbox is
			// checked. It must exist before UpdateAnimationDurationUI, which reads its
			// CurrentFrame.
			mAnimationPlayback = new ModelAnimationPlayback(ActiveAnimation);
			mAnimationPlayback.Loop = mLoopCheckBox.CheckState == CheckBoxState.Checked;
			ActiveAnimationFrameIndex = 0;
			IsAnimationPlaying = false;

			BuildNodeKeyFrameList();
			UpdateAnimatedNodeTree();

			UpdateAnimationDurationUI();

			mHoldLastKeyframeCheckBox.CheckState = ActiveAnimation.HoldLastKeyframe ? CheckBoxState.Checked : CheckBoxState.Unchecked;
		}

		public void OnModelAnimationRevisionCreated(ushort _uiRevisionId, string _strRevisionName)
		{
			// Posts a chat line dimmed to half the default text colour, then rebuilds the
			// revisions list.
			mChatRoom.AppendToChat(string.Format(CraftStudio.i18n.Common.AssetRevisionCreated, _strRevisionName, ProjectPane.Project.EntriesById[ActiveAnimation.Id].Name), NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
			SetupAnimationRevisionsList();
		}

		private void OnChangeAnimationDuration(EditBox _editBox)
		{
			if (!CanEditAnimation) return;

			ushort uiNewDuration;
			// Empty or non-numeric text, a value outside 0–65535, or a value below MinimumDuration
			// is ignored silently. A valid value is only sent as a request; nothing local changes
			// here.
			if (ushort.TryParse(mAnimDurationEditBox.Text, out uiNewDuration) && uiNewDuration >= CraftStudioCommon.ProjectData.ModelAnimation.MinimumDuration)
				ProjectPane.Client.SetModelAnimationDuration(muiActiveAnimationId, uiNewDuration);
		}
		
		private void UpdateAnimationDurationUI()
		{
			// The slider's maximum follows the duration, and the frame index is set again from the
			// playback's current frame.
			mAnimDurationEditBox.Text = ActiveAnimation.Duration.ToString();
			mAnimFrameSlider.MaxValue = ActiveAnimation.Duration;
			ActiveAnimationFrameIndex = mAnimationPlayback.CurrentFrame;
		}

		private void OnToggleHoldLastKeyframe(CheckBox _checkBox, CheckBoxState _checkState)
		{
			if (!CanEditAnimation) return;

			// Only sends the request; the checkbox state alone does not change ActiveAnimation.
			ProjectPane.Client.SetModelAnimationHoldLastKeyframe(muiActiveAnimationId, _checkState == CheckBoxState.Checked);
		}

		private void RenameNode()
		{
			if (!CanEditAsset)
				return;

			// Acts on the hovered tree node, not the selected one; its Tag holds the node id as a
			// ushort.
			var node = Model.NodeTree.NodesById[(ushort)mModelNodesTreeView.HoveredNode.Tag];
			ProjectPane.Manager.EditBoxPopup.Open(
				CraftStudio.i18n.Common.RenameModelBlock,
				CraftStudio.i18n.Common.Rename,
				node.Name, null, 50,
				_strNewName =>
				{
					// A null name means the popup was cancelled. The connection is checked again
					// at confirm time because the popup can stay open for a while.
					if (_strNewName == null || !ProjectPane.Client.IsConnected) return;
					ProjectPane.Client.SetNodeName(AssetEntry.Id, node.NodeId, _strNewName);
				});
		}

		private void DeleteNode()
		{
			if (!CanEditAsset)
				return;

			var node = Model.NodeTree.NodesById[(ushort)mModelNodesTreeView.HoveredNode.Tag];
			// A leaf is deleted at once; a node with children needs confirmation first, then its
			// whole subtree is deleted.
			if (node.Children.Count == 0)
			{
				ProjectPane.Client.DeleteNode(AssetEntry.Id, node.NodeId);
			}
			else
			{
				ProjectPane.Manager.MessagePopup.Setup(
					CraftStudio.i18n.Common.DeleteModelBlock,
					string.Format(CraftStudio.i18n.Common.AreYouSureDeleteModelBlock, node.Name),
					CraftStudio.i18n.Common.Delete,
					NuclearWinter.i18n.Common.Cancel,
					_bTrashed =>
					{
						if (!_bTrashed || !ProjectPane.Client.IsConnected) return;
						// The callback uses the node captured when the popup opened.
						DeleteNodeChildren(node);
					});
				ProjectPane.Manager.MessagePopup.Open(600, 250);
			}
		}

		public void DeleteSelectedNode()
		{
			if (!CanEditAsset || SelectedModelNode == null)
				return;

			// Works like DeleteNode but on SelectedModelNode.
			if (SelectedModelNode.Children.Count == 0)
			{
				ProjectPane.Client.DeleteNode(AssetEntry.Id, SelectedModelNode.NodeId);
			}
			else
			{
				ProjectPane.Manager.MessagePopup.Setup(
					CraftStudio.i18n.Common.DeleteModelBlock,
					string.Format(CraftStudio.i18n.Common.AreYouSureDeleteModelBlock, SelectedModelNode.Name),
					CraftStudio.i18n.Common.Delete,
					NuclearWinter.i18n.Common.Cancel,
					_bTrashed =>
					{
						if (!_bTrashed || !ProjectPane.Client.IsConnected) return;
						// SelectedModelNode is read when the user confirms, not when the popup
						// opened, unlike DeleteNode, which captures its node.
						DeleteNodeChildren(SelectedModelNode);
					});
				ProjectPane.Manager.MessagePopup.Open(600, 250);
			}
		}

		/// <summary>
		/// Sends delete requests depth-first, children before parents. Example: A with child B,
		/// which has child C, sends C, then B, then A. It only sends requests and does not change
		/// the local tree.
		/// </summary>
		private void DeleteNodeChildren(ModelNode _node)
		{
			foreach (var childNode in _node.Children)
			{
				if (childNode.Children.Count != 0)
				{
					DeleteNodeChildren(childNode);
				}
				else
				{
					ProjectPane.Client.DeleteNode(AssetEntry.Id, childNode.NodeId);
				}
			}

			ProjectPane.Client.DeleteNode(AssetEntry.Id, _node.NodeId);
		}

		public void DuplicateSelectedNode()
		{
			if (!CanEditAsset)
				return;

			// Select node to duplicate
			ushort uiSelectedNodeToDuplicateId;

			// Uses the tree view's selection rather than SelectedModelNode; with nothing selected
			// it returns without action.
			if (mModelNodesTreeView.SelectedNode != null)
				uiSelectedNodeToDuplicateId = (ushort)mModelNodesTreeView.SelectedNode.Tag;
			else
				return;

			// Duplicate the node and its descendants
			ModelNode nodeToDuplicate = Model.NodeTree.NodesById[uiSelectedNodeToDuplicateId];
			// The popup offers the current name and one checkbox, checked by default. Its four
			// returned checkbox states become four booleans, passed to DuplicateModelNode in the
			// same order.
			ProjectPane.Manager.EditBoxPopup.Open(CraftStudio.i18n.Common.DuplicateModelBlock, CraftStudio.i18n.Common.Duplicate, nodeToDuplicate.Name, null, 50, CheckBoxState.Checked, CraftStudio.i18n.Common.DuplicateDescendants, (_strNodeName, _checkBoxState, _xCheckBoxState, _yCheckBoxState, _zCheckBoxState) =>
			{
				// CanEditAsset is checked again at confirm time; a null name means the popup was
				// cancelled.
				if (!CanEditAsset || _strNodeName == null)
					return;

				bool bApplyDuplicatedPosition = _checkBoxState == CheckBoxState.Checked;
				bool bApplyDuplicatedXOrientation = _xCheckBoxState == CheckBoxState.Checked;
				bool bApplyDuplicatedYOrientation = _yCheckBoxState == CheckBoxState.Checked;
				bool bApplyDuplicatedZOrientation = _zCheckBoxState == CheckBoxState.Checked;

				ProjectPane.Client.DuplicateModelNode(AssetEntry.Id, nodeToDuplicate.NodeId, _strNodeName, bApplyDuplicatedPosition, bApplyDuplicatedXOrientation, bApplyDuplicatedYOrientation, bApplyDuplicatedZOrientation, (_uiModelId, _uiNodeId) =>
				{
					// When the server answers, the new node is selected by its id in
					// ActiveModelNodeTree.
					SelectedModelNode = ActiveModelNodeTree.NodesById[_uiNodeId];
				});
			});
		}

		private void OnChangePosition(EditBox _editBox)
		{
			// Clears the edit box's text selection, then applies the parsed fields only if a node
			// is selected and the asset is editable.
			_editBox.ClearSelection();
			if (SelectedModelNode != null && CanEditAsset)
			{
				Vector3 vNewPosition = GetParsedPositionFromFields();
				SetSelectedNodePosition(vNewPosition);
			}
		}

		/// <summary>
		/// Parses with the invariant culture, so "1.5" reads the same on every system locale. A
		/// field that fails to parse counts as 0, because TryParse sets its output to 0 on failure.
		/// </summary>
		private Vector3 GetParsedPositionFromFields()
		{
			float fPosX;
			float.TryParse(maPositionEditBoxes[0].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fPosX);
			float fPosY;
			float.TryParse(maPositionEditBoxes[1].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fPosY);
			float fPosZ;
			float.TryParse(maPositionEditBoxes[2].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fPosZ);
			// Scales by 0.0625, one sixteenth: a field value of 16 becomes a position component of
			// 1.0.
			return new Vector3(fPosX, fPosY, fPosZ) * 0.0625f;
		}

		public void SetSelectedNodePosition(Vector3 _vPos)
		{
			switch (EditMode)
			{
				// Build mode sends only a real change. It applies the position locally at once and
				// refreshes the animated node unless playback is running. It raises the ack flag
				// so ApplyAssetMessage skips the echo, then refreshes the edit boxes.
				case ModelTabEditMode.Build:
					if (_vPos != SelectedModelNode.Position)
					{
						ProjectPane.Client.SetNodePosition(Model.Id, SelectedModelNode.NodeId, _vPos);
						SelectedModelNode.Position = _vPos;
						if (!IsAnimationPlaying)
							UpdateAnimatedNode(SelectedModelNode.NodeId);

						mbWaitingForPositionAck = true;
						UpdateSelectedNodePositionEditBoxes();
					}
					break;
				case ModelTabEditMode.Animate:
					ModelNodeAnimation nodeAnim;
					// Animate mode needs an editable animation, an animation entry for the node's
					// name, and a position keyframe at the current frame; otherwise nothing
					// happens.
					if (CanEditAnimation && ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(SelectedModelNode.Name, out nodeAnim) && 
					    nodeAnim.PositionKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
					{
						// The keyframe stores an offset from the base position, looked up by id in
						// Model.NodeTree. Example: base (1,0,0) and new (1.5,0,0) send (0.5,0,0).
						ProjectPane.Client.SetModelAnimationNodeKeyFramePosition(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, _vPos - Model.NodeTree.NodesById[SelectedModelNode.NodeId].Position);
						SelectedModelNode.Position = _vPos;
					}
					break;
				default:
					// Any edit mode other than Build or Animate throws.
					throw new InvalidOperationException();
			}
		}
		
		/// <summary>
		/// Follows the same pattern as OnChangePosition, but for the orientation fields.
		/// </summary>
		private void OnChangeOrientation(EditBox _editBox)
		{
			_editBox.ClearSelection();
			if (SelectedModelNode != null && CanEditAsset)
				SetSelectedNodeOrientation(GetParsedOrientationFromFields());
		}
	}
}
