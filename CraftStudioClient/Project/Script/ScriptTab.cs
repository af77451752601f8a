/*
 * Builds and runs a script asset's editor tab. It has a top bar with revision controls and
 * toggles, a main area that holds the script editor with an optional properties panel above it,
 * and a chat pane beside them. When asset data arrives, the tab deserializes the script, rebuilds
 * one row per script property and creates either a visual or a text editor. For text scripts it
 * also draws other subscribers' carets. Property edits are sent as client requests rather than
 * applied to the local Script. Text edits are batched into DocTransform objects, and only one of
 * them is sent at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using CraftStudio.i18n;
using CraftStudio.Panes;
using CraftStudio.Project.Script.Visual;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Mono.Options;
using NuclearOT;
using NuclearWinter.UI;
using Color = Microsoft.Xna.Framework.Color;
using Texture2D = Microsoft.Xna.Framework.Graphics.Texture2D;
using Group = NuclearWinter.UI.Group;

namespace CraftStudio.Project.Script
{
	partial class ScriptTab : AssetTabChannel
	{
		public ScriptTab(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
			: base(_projectPane, _assetEntry)
		{
			// Top bar, 30 px high. Children appear in the order they are added: revision
			// drop-down, save/restore button, properties toggle, then the optional premium label.
			mTopBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Start);
			mTopBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(10, 10, 10, 30);
			NotebookTab.PageGroup.AddChild(mTopBoxGroup);
			
			mTopBoxGroup.AddChild(mAssetRevisionDropDownBox, true);
			mTopBoxGroup.AddChild(mSaveOrRestoreRevisionButton);
			// The properties panel starts hidden and the toolbox starts shown. The toolbox
			// checkbox is not added to the top bar here, and CreateTextScriptEditor removes it
			// again if it is present.
			mScriptPropertiesCheckbox = new CheckBox(NotebookTab.Screen, Common.ShowScriptProperties, null);
			mScriptToolboxCheckbox = new CheckBox(NotebookTab.Screen, Common.ShowScriptToolbox, null);
			mScriptPropertiesCheckbox.CheckState = CheckBoxState.Unchecked;
			mScriptToolboxCheckbox.CheckState = CheckBoxState.Checked;
			mTopBoxGroup.AddChild(mScriptPropertiesCheckbox);
			// Users without premium get a dimmed, clickable notice. CanEditAsset also requires
			// premium, so for them the text editor's CanEditHandler returns false.
			if (!ProjectPane.Manager.Game.Authentication.IsPremium)
			{
				Label goPremium = new Label(NotebookTab.Screen, Common.GoPremiumToEditScripts, Anchor.Center);
				goPremium.Color = NotebookTab.Screen.Style.DefaultTextColor * 0.5f;
				goPremium.ClickHandler = (e) => CraftStudioClient.OpenURL("http://store.example/purchase");
				mTopBoxGroup.AddChild(goPremium);
			}

			// The outer splitter puts the editor area in its first pane (at least 300 px) and the
			// chat room in its second pane, which is set further below.
			var splitter = new Splitter(NotebookTab.Screen, Direction.Right, false);
			splitter.AnchoredRect = AnchoredRect.CreateFull(10, 40, 10, 10);
			NotebookTab.PageGroup.AddChild(splitter);

			var mainGroup = new Group(NotebookTab.Screen);
			splitter.FirstPane = mainGroup;
			splitter.FirstPaneMinSize = 300;
			
			// A vertical splitter with the properties pane on top. It is not attached to mainGroup
			// until the properties checkbox is checked, so the editor container starts directly
			// inside mainGroup.
			mPropertiesSplitter = new Splitter(NotebookTab.Screen, Direction.Down, false);
			mPropertiesSplitter.SplitterOffset = 100;
			
			mPropertiesPane = new Panel(NotebookTab.Screen, ProjectPane.Manager.ContainerPanelTex, 10);
			mPropertiesPane.EnableScrolling = true;
			mPropertiesPane.DoClipping = true;
			mPropertiesPane.HasDynamicHeight = true;
			mPropertiesPane.Padding = new Box(6);
			mPropertiesSplitter.FirstPane = mPropertiesPane;
			mPropertiesSplitter.FirstPaneMinSize = 60;

			mScriptEditorContainer = new Group(NotebookTab.Screen);
			mainGroup.AddChild(mScriptEditorContainer);

			mPropertiesSplitter.SecondPane = null;
			mPropertiesSplitter.SecondPaneMinSize = 200;
			
			// Header row of the property list, fixed at the top 30 px. Property rows are placed
			// below it at 30 + 30 * row count.
			mPropertyListHeaderBoxGroup = new BoxGroup
			(
				NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Center
			)
			{
				AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 30)
			};

			var nameLabel = new Label(NotebookTab.Screen, Common.ScriptPropertyName, Anchor.Center);
			mPropertyListHeaderBoxGroup.AddChild(nameLabel, true);

			Label typeLabel = new Label(NotebookTab.Screen, Common.ScriptPropertyType, Anchor.Center)
			{
				AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 150)
			};
			mPropertyListHeaderBoxGroup.AddChild(typeLabel);

			var valueLabel = new Label(NotebookTab.Screen, Common.ScriptPropertyDefaultValue, Anchor.Center);
			mPropertyListHeaderBoxGroup.AddChild(valueLabel, true);

			var addPropertyButton = new Button(NotebookTab.Screen, "+", null, Anchor.Start, Common.AddScriptProperty, null)
			{
				AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 30),
				ClickHandler = (e) => AddPropertyToScript()
			};
			mPropertyListHeaderBoxGroup.AddChild(addPropertyButton);

			mPropertiesPane.AddChild(mPropertyListHeaderBoxGroup);

			// Toggling moves mScriptEditorContainer between mainGroup and the splitter's second
			// pane. It is removed from one parent before being added to the other. The Parent
			// checks turn a repeated state into a no-op.
			mScriptPropertiesCheckbox.ChangeHandler = (_checkBox, _state) =>
			{
			       if (_state == CheckBoxState.Checked)
			       {
			               if (mPropertiesSplitter.Parent != mainGroup)
			               {
				               mainGroup.RemoveChild(mScriptEditorContainer);
				               mPropertiesSplitter.SecondPane = mScriptEditorContainer;
				               mainGroup.AddChild(mPropertiesSplitter);
			               }
			       }
			       else
			       {
			       // SecondPane is cleared before the splitter leaves mainGroup, which detaches
			       // the editor container so it can be re-added to mainGroup.
			       if (mPropertiesSplitter.Parent == mainGroup)
			               {
				               mPropertiesSplitter.SecondPane = null;
                                               mainGroup.RemoveChild(mPropertiesSplitter);
                                               mainGroup.AddChild(mScriptEditorContainer);
                                       }
                         }
			};
			
			// All four maps are keyed by script property Id. miPropertiesOnDisplay counts rows
			// added to the pane and sets the vertical offset of the next new row.
			maScriptPropertyBoxGroups = new Dictionary<ushort, BoxGroup>();
			maScriptPropertyNameEditBoxes = new Dictionary<ushort, EditBox>();
			maScriptPropertyDefaultStringEditBoxes = new Dictionary<ushort, EditBox>();
			maScriptPropertyDefaultBoolRadioSets = new Dictionary<ushort, RadioButtonSet>();
			miPropertiesOnDisplay = 0;

			mScriptToolboxCheckbox.ChangeHandler = (_checkBox, _state) =>
			{
				if (_state == CheckBoxState.Checked) ShowToolbox();
				else HideToolbox();
			};

			splitter.SecondPane = mChatRoom;
			mChatRoom.ToggleChat(true);
			// Wraps the existing chat handler. Any text starting with "/export lua" runs
			// DoLuaExport and is not passed on; all other text goes to the previous handler. The
			// check is a prefix match, so trailing text is ignored.
			var chatMessageHandler = mChatRoom.ChatMessageHandler;
			mChatRoom.ChatMessageHandler = (string _strText) =>
			{
				if (_strText.StartsWith("/export lua"))
				{
					DoLuaExport();
				}
				else
				{
					chatMessageHandler(_strText);
				}
			};
			
			mSpinningWheel.Color = NotebookTab.Screen.Style.DefaultTextColor * 0.3f;
			
			// Runs last, after the widgets and dictionaries that OnAssetDataReceived relies on
			// have been created.
			Subscribe();
		}

		public CraftStudioCommon.ProjectData.Script Script { get; private set; }

		/// <summary>
		/// Editing needs both the base permission and a premium account.
		/// </summary>
		public override bool CanEditAsset
		{
			get { return base.CanEditAsset && ProjectPane.Manager.Game.Authentication.IsPremium; }
		}
		
		/// <summary>
		/// Identifier pattern: a letter or underscore, then letters, digits or underscores. For
		/// example, "speed_2" matches and "2speed" does not.
		/// </summary>
		private readonly Regex mScriptPropertyNameRegex =
			new Regex("^[a-zA-Z_][a-zA-Z0-9_]*$", RegexOptions.Compiled);

		/// <summary>
		/// Every part is optional, so the empty string matches. It is applied to single typed
		/// characters: "-", "+", "." and digits pass, while letters such as "e" are rejected.
		/// </summary>
		private readonly Regex mScriptPropertyNumberRegex =
			new Regex("^[-+]?[0-9]*\\.?[0-9]*$", RegexOptions.Compiled);

		/// <summary>
		/// The order matters. Old editors and transforms are dropped first, then the script is
		/// deserialized, the property rows and editor are rebuilt, and the base handler runs last.
		/// </summary>
		public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
		{
			ClearAssetData();

			Script = (CraftStudioCommon.ProjectData.Script)CraftStudioCommon.ProjectData.Asset.Deserialize(_uiAssetId, _data, true);
			HideSpinningWheel();

			// mPropertiesPane.Clear also removes the header, so the header is re-added. The row
			// counter is reset so the first rebuilt row lands at y = 30.
			maScriptPropertyBoxGroups.Clear();
			maScriptPropertyNameEditBoxes.Clear();
			maScriptPropertyDefaultBoolRadioSets.Clear();
			maScriptPropertyDefaultStringEditBoxes.Clear();

			mPropertiesPane.Clear();
			mPropertiesPane.AddChild(mPropertyListHeaderBoxGroup);
			miPropertiesOnDisplay = 0;

			foreach (var scriptProperty in Script.ScriptProperties)
			{
				UpdateScriptPropertyHeader(scriptProperty, true);
			}

			UpdateScriptPropertiesCounter();

			// Visual scripts get the visual editor. Text scripts get the text editor and possibly
			// remote carets.
			if (Script.IsVisual)
			{
				CreateVisualScriptEditor();
			}
			else
			{
				CreateTextScriptEditor();
			
				// Remote carets are added only when muiRevisionId equals UInt16.MaxValue, the same
				// condition UpdateScriptCaret and SendCaretInformation check. The local member's
				// own entry is skipped. The MembersById indexer needs every subscriber to be a
				// known member.
				if (muiRevisionId == UInt16.MaxValue
				    && ProjectPane.AssetSubscribersByChannel.TryGetValue(AssetEntry.Id, out var uiAssetSubscribers))
				{
					foreach (var assetSubscriber in uiAssetSubscribers.Values)
					{
						if (assetSubscriber.MemberId != ProjectPane.Client.MemberId)
						{
							mTextScriptEditor.AddCaret
							(
								assetSubscriber.MemberId,
								ProjectPane.Project.MembersById[assetSubscriber.MemberId].Username,
								assetSubscriber.CaretStart,
								assetSubscriber.CaretEnd
							);
						}
					}
				}
			}

			base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
		}

		/// <summary>
		/// Resets the tab to a loading state. It drops the script, both pending and in-flight
		/// transforms, the editors and the toolbox references, removes the property count from the
		/// checkbox label, and shows the spinner until OnAssetDataReceived hides it.
		/// </summary>
		protected override void ClearAssetData()
		{
			Script = null;
			mPendingTransform = null;
			mInflightTransform = null;

			mScriptEditorContainer.Clear();
			mTextScriptEditor = null;
			mVisualScriptEditor = null;
			mVisualScriptEditorPanel = null;
			
			mToolboxSplitter = null;
			mToolboxEntriesBoxGroup = null;
			
			mScriptPropertiesCheckbox.Text = Common.ShowScriptProperties;

			ShowSpinningWheel();
		}
		
		/// <summary>
		/// For example, a script with 3 properties shows the checkbox label followed by " (3)".
		/// </summary>
		private void UpdateScriptPropertiesCounter()
		{
			mScriptPropertiesCheckbox.Text = Common.ShowScriptProperties + string.Format(" ({0})", Script.ScriptProperties.Count);
		}

		/// <summary>
		/// Only sends a request to the client. Neither this nor the neighbouring helpers change the
		/// local Script or the rows.
		/// </summary>
		private void AddPropertyToScript()
		{
			ProjectPane.Client.AddScriptProperty(Script.Id);
		}

		private void RemovePropertyFromScript(ushort _uiPropertyId)
		{
			ProjectPane.Client.RemoveScriptProperty(Script.Id, _uiPropertyId);
		}

		private void SetScriptPropertyName(ScriptProperty _property)
		{
			ProjectPane.Client.SetScriptPropertyName(Script.Id, _property.Id, _property.PropertyName);
		}

		private void SetScriptPropertyType(ScriptProperty _property)
		{
			ProjectPane.Client.SetScriptPropertyType(Script.Id, _property.Id, _property.PropertyType);
		}

		/// <summary>
		/// Builds one property row. With _bNew a fresh row is placed at 30 + 30 *
		/// miPropertiesOnDisplay; the third row (counter 2) sits at y = 90. Otherwise the existing
		/// row is looked up by Id, which throws if it is absent, and its children are cleared while
		/// its position is kept.
		/// </summary>
		private void UpdateScriptPropertyHeader(ScriptProperty _property, bool _bNew)
		{
			BoxGroup propertyBoxGroup;

			if (!_bNew)
			{
				propertyBoxGroup = maScriptPropertyBoxGroups[_property.Id];
				propertyBoxGroup.Clear();
			}
			else
			{
				propertyBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Center)
				{
					AnchoredRect = AnchoredRect.CreateTopAnchored(0, 30 + 30 * miPropertiesOnDisplay, 0, 30)
				};
				maScriptPropertyBoxGroups[_property.Id] = propertyBoxGroup;
			}

			EditBox propertyNameEditBox = new EditBox(NotebookTab.Screen, "");
			propertyNameEditBox.Text = _property.PropertyName;
			// Each handler builds the resulting name from the box's current text plus the change.
			// For example, "spd" with "e" inserted at index 2 sends "sped".
			propertyNameEditBox.TextInsertedHandler = (EditBox _editBox, int _iIndex, string _str) =>
			{
				ProjectPane.Client.SetScriptPropertyName(Script.Id, _property.Id, _editBox.Text.Insert(_iIndex, _str));
			};
			propertyNameEditBox.TextRemovedHandler = (EditBox _editBox, int _iIndex, int _iLength) =>
			{
				ProjectPane.Client.SetScriptPropertyName(Script.Id, _property.Id, _editBox.Text.Remove(_iIndex, _iLength));
			};
			propertyBoxGroup.AddChild(propertyNameEditBox, true);

			// Each item is tagged with its enum value. The loop below and the ChangeHandler read
			// the type back from the Tag.
			var propertyTypeItems = new List<DropDownItem>();
			propertyTypeItems.Add(new DropDownItem(NotebookTab.Screen, Common.ScriptPropertyTypeBoolean, ScriptProperty.ScriptPropertyType.Boolean));
			propertyTypeItems.Add(new DropDownItem(NotebookTab.Screen, Common.ScriptPropertyTypeNumber, ScriptProperty.ScriptPropertyType.Number));
			propertyTypeItems.Add(new DropDownItem(NotebookTab.Screen, Common.ScriptPropertyTypeString, ScriptProperty.ScriptPropertyType.String));
			
			var propertyTypeDropDownBox = new DropDownBox(NotebookTab.Screen, propertyTypeItems, 0);
			propertyTypeDropDownBox.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 150);
			propertyBoxGroup.AddChild(propertyTypeDropDownBox);

			// Stops at the first item whose tag equals the property's type; Number gives index 1.
			int iIndex = 0;
			
			foreach (var item in propertyTypeDropDownBox.Items)
			{
				if (_property.PropertyType == (ScriptProperty.ScriptPropertyType)item.Tag) break;
				++iIndex;
			}
			
			propertyTypeDropDownBox.SelectedItemIndex = iIndex;
			propertyTypeDropDownBox.ChangeHandler = (_dropDownBox) =>
			{
				ProjectPane.Client.SetScriptPropertyType(Script.Id, _property.Id, (ScriptProperty.ScriptPropertyType)_dropDownBox.SelectedItem.Tag);
			};

			// The default-value editor depends on the type. Any other type throws
			// NotSupportedException.
			switch (_property.PropertyType)
			{
				case ScriptProperty.ScriptPropertyType.Boolean:
					var radioBtnItems = new List<Button>();
					radioBtnItems.Add(new Button(NotebookTab.Screen, "True"));
					radioBtnItems.Add(new Button(NotebookTab.Screen, "False"));

					// Index 0 is True and index 1 is False. The click handler maps index 0 to true
					// and any other index to false.
					RadioButtonSet propertyDefaultRadioSet = new RadioButtonSet(NotebookTab.Screen, radioBtnItems, 0, true);
					propertyBoxGroup.AddChild(propertyDefaultRadioSet, true);
					if (_property.DefaultValue.BooleanValue)
					{
						propertyDefaultRadioSet.SelectedButtonIndex = 0;
					}
					else
					{
						propertyDefaultRadioSet.SelectedButtonIndex = 1;
					}

					propertyDefaultRadioSet.ClickHandler = (_radioButtonSet, _index) => {
						if (_index == 0)
						{
							ProjectPane.Client.SetScriptPropertyDefaultValue(Script.Id, _property.Id,
							                                                 true);
						}
						else
						{
							ProjectPane.Client.SetScriptPropertyDefaultValue(Script.Id, _property.Id,
							                                                 false);
						}
					};

					maScriptPropertyDefaultBoolRadioSets[_property.Id] = propertyDefaultRadioSet;
					break;

				case ScriptProperty.ScriptPropertyType.Number:
					// Characters are filtered one at a time by the number pattern, and the full
					// resulting text is then parsed with the invariant culture. Text that does not
					// parse, such as "", "-" or "1.2.3", sends nothing.
					var propertyDefaultEditBox = new EditBox(NotebookTab.Screen, "");
					propertyDefaultEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 30);
					propertyBoxGroup.AddChild(propertyDefaultEditBox, true);
					// Formatting with the invariant culture matches the parsing below, so 0.5 is
					// shown as "0.5" in any locale.
					propertyDefaultEditBox.Text = _property.DefaultValue.NumberValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
					propertyDefaultEditBox.TextEnteredHandler = (_char) => mScriptPropertyNumberRegex.IsMatch(_char.ToString());
					propertyDefaultEditBox.TextInsertedHandler = (EditBox _editBox, int _iIndex, string _str) =>
					{
						double fValue;
						if (!Double.TryParse(_editBox.Text.Insert(_iIndex, _str), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fValue))
						{
							return;
						}

						ProjectPane.Client.SetScriptPropertyDefaultValue(Script.Id, _property.Id,
						                                                 fValue);
					};
					propertyDefaultEditBox.TextRemovedHandler = (EditBox _editBox, int _iIndex, int _iLength) =>
					{
						double fValue;
						if (!Double.TryParse(_editBox.Text.Remove(_iIndex, _iLength), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fValue))
						{
							return;
						}

						ProjectPane.Client.SetScriptPropertyDefaultValue(Script.Id, _property.Id,
						                                                 fValue);
					};
					// Number boxes are stored in the same map as string boxes.
					maScriptPropertyDefaultStringEditBoxes[_property.Id] = propertyDefaultEditBox;
					break;

				case ScriptProperty.ScriptPropertyType.String:
					var propertyDefaultStringEditBox = new EditBox(NotebookTab.Screen, "");
					propertyDefaultStringEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 30);
					propertyBoxGroup.AddChild(propertyDefaultStringEditBox, true);
					// A null default leaves the box empty.
					if (_property.DefaultValue.StringValue != null)
					{
						propertyDefaultStringEditBox.Text = _property.DefaultValue.StringValue;
					}
					propertyDefaultStringEditBox.TextInsertedHandler = (EditBox _editBox, int _iIndex, string _str) =>
					{
						ProjectPane.Client.SetScriptPropertyDefaultValue(Script.Id, _property.Id,
						                                                 _editBox.Text.Insert(_iIndex, _str));
					};
					propertyDefaultStringEditBox.TextRemovedHandler = (EditBox _editBox, int _iIndex, int _iLength) =>
					{
						ProjectPane.Client.SetScriptPropertyDefaultValue(Script.Id, _property.Id,
						                                                 _editBox.Text.Remove(_iIndex, _iLength));
					};
					maScriptPropertyDefaultStringEditBoxes[_property.Id] = propertyDefaultStringEditBox;
					break;

				default:
					throw new NotSupportedException();
			}

			// Every row ends with a remove button that requests deletion by property Id.
			string strTooltipText = Common.RemoveScriptProperty;
			var removePropertyButton = new Button(NotebookTab.Screen, "-", null, Anchor.Start, strTooltipText, null)
			{
				AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 30),
				ClickHandler = (e) => RemovePropertyFromScript(_property.Id)
			};
			propertyBoxGroup.AddChild(removePropertyButton);

			// Only new rows are attached to the pane, recorded in the name-box map and counted. A
			// rebuilt row is already in the pane.
			if (_bNew)
			{
				mPropertiesPane.AddChild(propertyBoxGroup);
				maScriptPropertyNameEditBoxes[_property.Id] = propertyNameEditBox;
				++miPropertiesOnDisplay;
			}
		}

		/// <summary>
		/// Remote caret updates are ignored when there is no script, the script is visual, or the
		/// revision check fails.
		/// </summary>
		private void UpdateScriptCaret(ushort _memberId, int _caretStart, int _caretEnd)
		{
			if (Script == null || Script.IsVisual || muiRevisionId != UInt16.MaxValue)
			{
				return;
			}

			mTextScriptEditor.UpdateCaret(_memberId, _caretStart, _caretEnd);
		}
		
		/// <summary>
		/// The text editor routes edits to EnqueueOps and caret moves to SendCaretInformation. Text
		/// scripts have no toolbox toggle in the top bar. The pending transform starts at the
		/// script's LatestStateIndex before the content is loaded.
		/// </summary>
		void CreateTextScriptEditor()
		{
			mTextScriptEditor = new TextScriptEditor(ProjectPane)
			{
				CanEditHandler = () => Script != null && CanEditAsset,
				MutateHandler = EnqueueOps,
				CaretMovedHandler = SendCaretInformation,
				AnchoredRect = AnchoredRect.Full
			};

			mScriptEditorContainer.Clear();
			mScriptEditorContainer.AddChild(mTextScriptEditor);

			if (mScriptToolboxCheckbox.Parent == mTopBoxGroup)
			{
				mTopBoxGroup.RemoveChild(mScriptToolboxCheckbox);
			}
			
			mPendingTransform = new DocTransform(Script.LatestStateIndex);
			mTextScriptEditor.ReplaceContent(Script.Content);
		}

		/// <summary>
		/// Only one transform is sent at a time. With none in flight, the ops are sent at once,
		/// that transform becomes the in-flight one, and a new pending transform is started.
		/// Otherwise ops accumulate. For example, edit A is sent, and edits B and C made before
		/// mInflightTransform is cleared wait together in mPendingTransform.
		/// </summary>
		void EnqueueOps(List<DocOp> _lOps)
		{
			if (mInflightTransform == null)
			{
				mPendingTransform.Append(_lOps);
				ProjectPane.Client.MutateScript(Script.Id, mPendingTransform);
				mInflightTransform = mPendingTransform;
				mPendingTransform = new DocTransform(Script.LatestStateIndex);
			}
			else
			{
				mPendingTransform.Append(_lOps);
			}
		}

		/// <summary>
		/// Caret reports are skipped on a non-latest revision, with no script, while a transform is
		/// in flight, or while disconnected. The caret is sent with the script's LatestStateIndex.
		/// </summary>
		void SendCaretInformation(TextCaret _caret)
		{
			if (muiRevisionId != UInt16.MaxValue || Script == null || mInflightTransform != null || !ProjectPane.Client.IsConnected)
			{
				return;
			}
			
			ProjectPane.Client.UpdateAssetSubscriberCaret(Script.Id, Script.LatestStateIndex, _caret);
		}
		
		Panel mPropertiesPane;
		/// <summary>
		/// Number of property rows added since the last reset. It sets the next row's vertical
		/// offset.
		/// </summary>
		ushort miPropertiesOnDisplay;
		BoxGroup mPropertyListHeaderBoxGroup;
		/// <summary>
		/// Row containers by property Id, so a row can be rebuilt in place.
		/// </summary>
		Dictionary<ushort, BoxGroup> maScriptPropertyBoxGroups;
		Dictionary<ushort, EditBox> maScriptPropertyNameEditBoxes;
		Dictionary<ushort, RadioButtonSet> maScriptPropertyDefaultBoolRadioSets;
		Dictionary<ushort, EditBox> maScriptPropertyDefaultStringEditBoxes;
		BoxGroup mTopBoxGroup;
		CheckBox mScriptToolboxCheckbox;
		CheckBox mScriptPropertiesCheckbox;
		Splitter mPropertiesSplitter;
		Group mScriptEditorContainer;
		TextScriptEditor mTextScriptEditor;
		/// <summary>
		/// Ops collected while another transform is in flight. It is never null while a text editor
		/// exists.
		/// </summary>
		DocTransform mPendingTransform;
		/// <summary>
		/// The transform last sent to the client, or null when none is outstanding.
		/// </summary>
		DocTransform mInflightTransform;
		VisualScriptEditor mVisualScriptEditor;
		Panel mVisualScriptEditorPanel;
		Splitter mToolboxSplitter;
		RadioButtonSet mToolboxButtonSet;
		BoxGroup mToolboxEntriesBoxGroup;
	}
}
