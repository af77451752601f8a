/*
 * Handles the script tab's toolbox layout, Lua export to the clipboard, tracking of other members'
 * text carets, and the server messages that change a script. ApplyAssetMessage reads each
 * message's fields in wire order. Caret updates are always handled here. Other messages go to the
 * base class unless muiRevisionId equals UInt16.MaxValue and a Script is loaded. Text edits are
 * merged through the mInflightTransform/mPendingTransform pair. Property messages update the
 * Script model and the per-property UI dictionaries keyed by property id. Visual node messages
 * change the Script first and then notify the VisualScriptEditor so it can refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearOT;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudio.Project.Script.Visual;

namespace CraftStudio.Project.Script
{
	partial class ScriptTab : AssetTabChannel
	{
		/// <summary>
		/// Each toolbox button stores one of these values in its Tag, and SetToolboxButtonIndex
		/// casts it back to pick which toolbox to build.
		/// </summary>
		enum VisualScriptingToolboxType { Events, Flow, Variables, Math, Miscellaneous, Input, GameObject, Components, Assets }

		internal void ToggleToolbox()
		{
			// Flips the checkbox first and then applies the layout that matches its new state, so
			// the checkbox and the layout stay in step.
			mScriptToolboxCheckbox.CheckState = mScriptToolboxCheckbox.CheckState == CheckBoxState.Checked ? CheckBoxState.Unchecked : CheckBoxState.Checked;

			if (mScriptToolboxCheckbox.CheckState == CheckBoxState.Checked)
				ShowToolbox();
			else
				HideToolbox();
		}


		private void ShowToolbox()
		{
			// The parent check makes repeat calls do nothing. Otherwise the container is rebuilt
			// with the editor panel as the splitter's first pane, followed by the button set.
			if (mToolboxSplitter.Parent != mScriptEditorContainer)
			{
				mScriptEditorContainer.Clear();
				mToolboxSplitter.FirstPane = mVisualScriptEditorPanel;
				mScriptEditorContainer.AddChild(mToolboxSplitter);
				mScriptEditorContainer.AddChild(mToolboxButtonSet);

			}
		}


		private void HideToolbox()
		{
			if (mToolboxSplitter.Parent == mScriptEditorContainer)
			{
				// Releases the editor panel from the splitter before the container is cleared and
				// the panel is added back directly.
				mToolboxSplitter.FirstPane = null;
				mScriptEditorContainer.Clear();
				mScriptEditorContainer.AddChild(mVisualScriptEditorPanel);
			}
		}


		internal void SetToolboxButtonIndex(int _iIndex)
		{
			// An index at or beyond the button count is ignored, so the selection and the toolbox
			// stay as they are.
			if (_iIndex < mToolboxButtonSet.Buttons.Count)
			{
				mToolboxButtonSet.SelectedButtonIndex = _iIndex;
				// Rebuilds the toolbox for the type stored in the newly selected button's Tag.
				SetupToolbox((VisualScriptingToolboxType)mToolboxButtonSet.SelectedButton.Tag);
			}
		}


		private Panel CreateTitlePanel(string _strLabelText)
		{
			Panel scriptPropertyTitle;
			// Builds a 30-pixel-high strip anchored to the top, with a centered white label in the
			// style's small font.
			scriptPropertyTitle = new Panel(NotebookTab.Screen, ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Panels/SectionTitlePanel"), 10);
			scriptPropertyTitle.Padding = new Box(0);
			scriptPropertyTitle.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 30);
			Label scriptPropertyTitleLabel = new Label(NotebookTab.Screen, _strLabelText, Anchor.Center);
			scriptPropertyTitleLabel.Font = NotebookTab.Screen.Style.SmallFont;
			scriptPropertyTitleLabel.Color = Color.White;
			scriptPropertyTitle.AddChild(scriptPropertyTitleLabel);
			return scriptPropertyTitle;
		}


		private void DoLuaExport()
		{
			// Try export script
			if (Script == null)
				return;

			if (!Script.IsVisual)
			{
				mChatRoom.AppendToChat("/export lua: Only visual scripts can be exported as Lua", NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
				return;
			}

			// Members whose record has CanEditAssets false are treated as spectators and get a
			// chat message instead of an export.
			if (!ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanEditAssets)
			{
				mChatRoom.AppendToChat("/export lua: You cannot export scripts as a spectator", NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
				return;
			}

			// Accounts without premium get the premium popup, and no Lua is produced.
			if (!ProjectPane.Manager.Game.Authentication.IsPremium)
			{
				ProjectPane.Manager.PremiumPopup.Setup(i18n.Common.ExportPremiumAccountRequired);
				ProjectPane.Manager.PremiumPopup.Open();
				return;
			}

			string strScriptAsLua;

			try
			{
				// Serializes against the project's script API version. Any exception is caught
				// below, and both a summary and the full exception text are written to chat.
				strScriptAsLua = Script.SerializeToLua(ProjectPane.Project.ScriptAPIVersion);
			}
			catch (Exception ex)
			{
				mChatRoom.AppendToChat("/export lua: Unhandled exception while exporting", NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
				mChatRoom.AppendToChat(ex.ToString(), NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
				return;
			}

			try
			{
				// A clipboard failure is reported in chat, and the success message is skipped.
				System.Windows.Forms.Clipboard.SetText(strScriptAsLua);
			}
			catch
			{
				mChatRoom.AppendToChat("/export lua: Could not save to clipboard", NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
				return;
			}

			mChatRoom.AppendToChat("/export lua: Done, saved to clipboard", NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
		}


		public override void ClearSubscriberList()
		{
			// Removes the remote carets drawn in the text editor before the base class clears the
			// subscriber list. The text editor may be null when no text script is loaded.
			if (mTextScriptEditor != null)
				mTextScriptEditor.ClearCarets();

			base.ClearSubscriberList();
		}
		

		protected override void AddSubscriber(AssetSubscriber _subscriber)
		{
			// The base registration happens first. A caret is drawn only for other members, and
			// only on a text script while muiRevisionId equals UInt16.MaxValue.
			base.AddSubscriber(_subscriber);

			if (_subscriber.MemberId != ProjectPane.Client.MemberId && Script != null && !Script.IsVisual 
				&& muiRevisionId == UInt16.MaxValue)
			{
				mTextScriptEditor.AddCaret(_subscriber.MemberId, ProjectPane.Project.MembersById[_subscriber.MemberId].Username, 
					_subscriber.CaretStart, _subscriber.CaretEnd);
			}
		}


		public override void OnMemberUnsubscribed(UInt16 _uiMemberId)
		{
			// The local member never has a remote caret, so only other members' carets are
			// removed.
			base.OnMemberUnsubscribed(_uiMemberId);

			if (_uiMemberId != ProjectPane.Client.MemberId && mTextScriptEditor != null)
				mTextScriptEditor.RemoveCaret(_uiMemberId);
		}


		public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
		{
			// The payload is a member id (UInt16), then caret start and end (Int32 each). The
			// subscriber record is updated even when no caret is drawn, so AddSubscriber can place
			// it correctly later.
			if (_msgType == ServerMessageType.UpdateCaretPosition)
			{
				UInt16 uiMemberId = _msg.ReadUInt16();
				int iCaretStart = _msg.ReadInt32();
				int iCaretEnd = _msg.ReadInt32();

				AssetSubscriber subscriber;
				if (ProjectPane.AssetSubscribersByChannel[AssetEntry.Id].TryGetValue(uiMemberId, out subscriber))
				{
					subscriber.CaretStart = iCaretStart;
					subscriber.CaretEnd = iCaretEnd;
				}

				if (muiRevisionId == UInt16.MaxValue && Script != null && !Script.IsVisual && uiMemberId != ProjectPane.Client.MemberId)
					UpdateScriptCaret(uiMemberId, iCaretStart, iCaretEnd);
			}
			else if (muiRevisionId != UInt16.MaxValue || Script == null)
			{
				// With a revision set or no script loaded, every non-caret message goes to the
				// base class.
				base.ApplyAssetMessage(_msgType, _msg);
			}
			else
			{
				switch (_msgType)
				{
					// Applies a server-ordered transform. The new state index is the transform's
					// parent plus one; for example, parent 41 gives 42.
					case ServerMessageType.TransformScriptContent:
						{
							UInt16 memberId = _msg.ReadUInt16();
							DocTransform transform = DocTransform.Deserialize(_msg);
							Script.LatestStateIndex = transform.ParentStateIndex + 1;
							Script.Content = transform.Apply(Script.Content);

							bool bMyMessage = memberId == ProjectPane.Client.MemberId;

							// A transform from another member is folded into the unacknowledged
							// local transforms, so they still apply on top of the new server
							// content.
							if (!bMyMessage)
							{
								if (mInflightTransform != null)
									mInflightTransform.Transform(transform);

								mPendingTransform.Transform(transform);
							}
							else
							{
								// Receiving our own transform acknowledges the in-flight one.
								// Pending operations are then sent, based on the new state, and
								// become the new in-flight transform; pending is reset to empty.
								mInflightTransform = null;

								if (mPendingTransform.OpCount > 0)
								{
									mPendingTransform.ParentStateIndex = Script.LatestStateIndex;
									ProjectPane.Client.MutateScript(Script.Id, mPendingTransform);
									mInflightTransform = mPendingTransform;
								}

								mPendingTransform = new DocTransform(Script.LatestStateIndex);
							}

							// The editor shows server content, then the in-flight transform, then
							// the pending transform, so unconfirmed local typing stays visible.
							string strLocalModifiedContent = Script.Content;

							if (mInflightTransform != null)
								strLocalModifiedContent = mInflightTransform.Apply(strLocalModifiedContent);

							// The selection is read before the content is replaced. The local
							// caret is shifted only for remote edits, because our own edits
							// already moved it.
							int iSelectionStart = mTextScriptEditor.GetSelectionStart();
							int iSelectionEnd = mTextScriptEditor.GetSelectionEnd();

							mTextScriptEditor.ReplaceContent(mPendingTransform.Apply(strLocalModifiedContent));

							if (!bMyMessage)
								mTextScriptEditor.TransformLocalCaret(iSelectionStart, iSelectionEnd, transform);

							mTextScriptEditor.TransformRemoteCarets(transform);
						}
						break;


					case ServerMessageType.AddScriptProperty:
						{
							// Reads member id, property id, name, a type byte and a default value
							// whose encoding depends on the type. The property goes into both the
							// id lookup and the ordered list.
							UInt16 memberId = _msg.ReadUInt16();
							ScriptProperty property;
							property = new ScriptProperty(_msg.ReadUInt16(), _msg.ReadString());
							Script.ScriptPropertiesById[property.Id] = property;
							Script.ScriptProperties.Add(property);
							property.PropertyType = (ScriptProperty.ScriptPropertyType)_msg.ReadByte();

							// A type other than Bool, Number or Text reads no default value, so
							// the default keeps whatever ScriptProperty starts with.
							switch (property.PropertyType)
							{
							case ScriptProperty.ScriptPropertyType.Bool:
								property.DefaultValue.BooleanValue = _msg.ReadBoolean();
								break;
							case ScriptProperty.ScriptPropertyType.Number:
								property.DefaultValue.NumberValue = _msg.ReadDouble();
								break;
							case ScriptProperty.ScriptPropertyType.Text:
								property.DefaultValue.StringValue = _msg.ReadString();
								break;
							}

							UpdateScriptPropertyHeader(property, true);

							UpdateScriptPropertiesCounter();
						}
						break;
	

					case ServerMessageType.RemoveScriptProperty:
						{
							// The property's widgets are removed from the view and all four UI
							// dictionaries. Its list index is taken before the model entry is
							// deleted.
							UInt16 memberId = _msg.ReadUInt16();
							UInt16 propertyId = _msg.ReadUInt16();

							// Remove property from View
							mPropertiesPane.RemoveChild(maScriptPropertyBoxGroups[propertyId]);
							maScriptPropertyBoxGroups.Remove(propertyId);
							maScriptPropertyNameEditBoxes.Remove(propertyId);
							maScriptPropertyDefaultBoolRadioSets.Remove(propertyId);
							maScriptPropertyDefaultStringEditBoxes.Remove(propertyId);

							// Remove property from Model
							ScriptProperty property = Script.ScriptPropertiesById[propertyId];
							int index = Script.ScriptProperties.IndexOf(property);

							Script.ScriptProperties.RemoveAt(index);
							Script.ScriptPropertiesById.Remove(propertyId);

							// Layout properties below correctly
							int i = 0;
							// This runs after the removal, so every property from the removed
							// index onward is one slot lower and moves up 30 pixels. For example,
							// removing index 1 of 4 moves the two properties that followed it.
							foreach (ScriptProperty scriptProperty in Script.ScriptProperties)
							{
								if (i >= index)
									maScriptPropertyBoxGroups[scriptProperty.Id].AnchoredRect.Top -= 30;
								i++;
							}

							// Keeps the displayed count in step with the removed box before the
							// counter label is refreshed.
							miPropertiesOnDisplay -= 1;
							UpdateScriptPropertiesCounter();
						}
						break;

					
					case ServerMessageType.SetScriptPropertyName:
						{
							UInt16 memberId = _msg.ReadUInt16();
							UInt16 propertyId = _msg.ReadUInt16();
							string strName = _msg.ReadString();
							Script.ScriptPropertiesById[propertyId].PropertyName = strName;

							// The name box is overwritten only for other members' changes, so the
							// local user's typing in that box is not reset.
							if (memberId != ProjectPane.Client.MemberId)
								maScriptPropertyNameEditBoxes[propertyId].Text = strName;
						}
						break;


					case ServerMessageType.SetScriptPropertyType:
						{
							UInt16 memberId = _msg.ReadUInt16();
							UInt16 propertyId = _msg.ReadUInt16();
							ScriptProperty.ScriptPropertyType propertyType = (ScriptProperty.ScriptPropertyType)_msg.ReadByte();
							// Only the type is changed here. The header is rebuilt with false,
							// which differs from the true passed when a property is added.
							Script.ScriptPropertiesById[propertyId].PropertyType = propertyType;
							UpdateScriptPropertyHeader(Script.ScriptPropertiesById[propertyId], false);
						}
						break;


					case ServerMessageType.SetScriptPropertyDefaultValue:
						{
							UInt16 memberId = _msg.ReadUInt16();
							UInt16 propertyId = _msg.ReadUInt16();
							ScriptProperty.ScriptPropertyType propertyType = (ScriptProperty.ScriptPropertyType)_msg.ReadByte();
							ScriptProperty property = Script.ScriptPropertiesById[propertyId];

							switch (propertyType)
							{
							case ScriptProperty.ScriptPropertyType.Bool:
								property.DefaultValue.BooleanValue = _msg.ReadBoolean();
								// The Bool radio set is updated for every sender: index 0 means
								// true and index 1 means false.
								maScriptPropertyDefaultBoolRadioSets[propertyId].SelectedButtonIndex = property.DefaultValue.BooleanValue ? 0 : 1;
								break;
						
							case ScriptProperty.ScriptPropertyType.Number:
								property.DefaultValue.NumberValue = _msg.ReadDouble();
								// For another member's number change, the edit box frame is reset
								// to the normal style and the value is written with invariant
								// culture, so the decimal separator is always a dot.
								if (memberId != ProjectPane.Client.MemberId)
								{
									maScriptPropertyDefaultStringEditBoxes[propertyId].Frame = NotebookTab.Screen.Style.EditBoxFrame;
									maScriptPropertyDefaultStringEditBoxes[propertyId].Text = property.DefaultValue.NumberValue.ToString(CultureInfo.InvariantCulture);
								}
								break;
						
							case ScriptProperty.ScriptPropertyType.Text:
								property.DefaultValue.StringValue = _msg.ReadString();
								if (memberId != ProjectPane.Client.MemberId)
									maScriptPropertyDefaultStringEditBoxes[propertyId].Text = property.DefaultValue.StringValue;
								break;
							}
						}
						break;


					
					case ServerMessageType.CreateScriptNode:
						{
							// The local node id is read only to advance past it. The position and
							// node data that follow create the node in the model before the editor
							// is notified.
							UInt32 uiLocalNodeId = _msg.ReadUInt32();

							Point createPosition = _msg.ReadPoint();
							ScriptNodeData data = new ScriptNodeData();
							data.Deserialize(_msg, 12);

							var node = Script.CreateNode(createPosition, data);
							((VisualScriptEditor)mVisualScriptEditor).OnNodeCreated(node);
						}
						break;

					
					case ServerMessageType.CreateScriptNodeString:
						{
							// The payload is read in the order position, string id, then local
							// node id. The node string is duplicated at that position, and the
							// editor is told about the copy.
							var initialPosition = _msg.ReadPoint();
							uint uiStringId = _msg.ReadUInt32();
							UInt32 uiLocalNodeId = _msg.ReadUInt32();

							var createdString = Script.DuplicateNodeString(initialPosition, uiStringId, uiLocalNodeId);
							((VisualScriptEditor)mVisualScriptEditor).OnNodeStringCreated(createdString);

							if (uiStringId != uiLocalNodeId)
								throw new NotImplementedException();
						}
						break;


					case ServerMessageType.DeleteScriptNodeString:
						{
							// The node string is deleted from the model first and the editor is
							// notified afterwards, so the editor works from the model's updated
							// state.
							uint uiNodeId = _msg.ReadUInt32();
							uint uiStringId = _msg.ReadUInt32();

							Script.DeleteNodeString(uiNodeId, uiStringId);
							((VisualScriptEditor)mVisualScriptEditor).OnNodeStringDeleted(uiNodeId, uiStringId);
						}
						break;


					case ServerMessageType.MoveScriptNode:
						{
							UInt16 uiMemberId = _msg.ReadUInt16();
							UInt32 uiNodeId = _msg.ReadUInt32();

							// When this acknowledges the local member's own move of the node the
							// editor is waiting on, the position was already applied locally. The
							// point is then left unread.
							if (uiMemberId == ProjectPane.Client.MemberId && ((VisualScriptEditor)mVisualScriptEditor).IsWaitingForPositionAck
								&& ((VisualScriptEditor)mVisualScriptEditor).LastMovedNodeId == uiNodeId)
							{
								// nothing to update, was updated optimistically
							}
							else 
							{
								Point position = _msg.ReadPoint();
								// A node id absent from NodesById makes this lookup throw.
								ScriptNode scriptNode = Script.NodesById[uiNodeId];
								scriptNode.Position = position;
								((VisualScriptEditor)mVisualScriptEditor).OnNodePositionUpdated(uiNodeId);
							}
						}
						break;


					case ServerMessageType.AttachScriptNode:
						{
							var uiParentId = _msg.ReadUInt32();
							var uiChildId = _msg.ReadUInt32();
							// Any nonzero byte means the child is attached through the parent's
							// next link.
							var bNext = _msg.ReadByte() != 0;
							Script.AttachNode(uiParentId, uiChildId, bNext);
							((VisualScriptEditor)mVisualScriptEditor).OnNodeAttached(uiParentId, bNext);
						}
						break;


					case ServerMessageType.DetachScriptNodeString:
						{
							var uiNodeId = _msg.ReadUInt32();
							var uiStringId = _msg.ReadUInt32();
							Script.DetachNodeString(uiNodeId, uiStringId);
							((VisualScriptEditor)mVisualScriptEditor).OnNodeStringDetached(uiNodeId, uiStringId);
						}
						break;


					case ServerMessageType.AttachScriptNodePiece:
						{
							var uiParentNodeId = _msg.ReadUInt32();
							var uiChildNodeId = _msg.ReadUInt32();
							// The piece index is a single byte, so it ranges from 0 to 255.
							var iPieceIndex = _msg.ReadByte();
							Script.AttachNodePiece(uiParentNodeId, uiChildNodeId, iPieceIndex);
							((VisualScriptEditor)mVisualScriptEditor).OnNodePieceAttached(uiParentNodeId);
						}
						break;


					case ServerMessageType.DetachScriptNodePiece:
						{
							var uiParentNodeId = _msg.ReadUInt32();
							Script.DetachNodePiece(uiParentNodeId);
							((VisualScriptEditor)mVisualScriptEditor).OnNodePieceDetached(uiParentNodeId);
						}
						break;
					
					
					case ServerMessageType.UpdateNodeHoleValue:
						{
							UInt16 uiMemberId = _msg.ReadUInt16();
							UInt32 uiNodeId = _msg.ReadUInt32();
							byte iHoleIndex = _msg.ReadByte();

							ScriptNode node = Script.NodesById[uiNodeId];

							// The new value is decoded using the hole type that the node type's
							// info table gives for this hole index. It is then stored in place,
							// and the editor is told which member changed it.
							object newValue = ScriptNodeData.DeserializeHoleValue(_msg, ScriptNodeData.sNodeTypeInfos[node.Data.NodeType].HoleTypes[iHoleIndex], 12);

							((List<object>)node.Data.HoleValues)[iHoleIndex] = newValue;

							((VisualScriptEditor)mVisualScriptEditor).OnNodeHoleValueUpdated(uiMemberId, uiNodeId, iHoleIndex, newValue);
						}
						break;


					default:
						// Message types not handled above fall through to the base class.
						base.ApplyAssetMessage(_msgType, _msg);
						break;
				}
			}
		}

		protected override void ShowSpinningWheel()
		{
			// The wheel is reset and added only when it is not already shown, so repeat calls do
			// not add it twice.
			if (mSpinningWheel.Parent == null)
			{
				mSpinningWheel.Reset();
				mScriptEditorContainer.AddChild(mSpinningWheel);
			}
		}


		protected override void HideSpinningWheel()
		{
			// The wheel is removed only when it has a parent, so hiding it twice is harmless.
			if (mSpinningWheel.Parent != null)
				mScriptEditorContainer.RemoveChild(mSpinningWheel);
		}

		
	}
}
