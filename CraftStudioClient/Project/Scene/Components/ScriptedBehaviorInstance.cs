/*
 * Editor-side view of a scripted behavior component on a scene node: it shows the chosen script's
 * name and one row per script property, where a checkbox toggles a per-node override and a widget
 * edits its value. Edits are not applied locally but sent through the project's Client; incoming
 * NetBuffer messages arrive in ApplyMessage, which lets the component apply them and then
 * refreshes the matching UI. Script data is fetched asynchronously by SetupScript, and
 * OnScriptDataReceived builds the property rows once it arrives. Widgets exist only between
 * BuildUI and ClearUI, and ApplyMessage and OnScriptDataReceived check mGroup for null before
 * touching them. The group height is kept at 40 pixels for the header plus 40 per property row.
 */
using System;
using System.Collections.Generic;
using NuclearWinter.Animation;
using NuclearWinter.UI;
using Mono.Options;
using Lidgren.Network;
using CraftStudioCommon;
using CraftStudio.i18n;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using Microsoft.Xna.Framework;
using System.Globalization;
using Microsoft.Xna.Framework.Graphics;
using CraftStudio.Project.Popups;
using System.Text.RegularExpressions;

namespace CraftStudio.Project.Scene.Components
{
    [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = false)]
    class ScriptedBehaviorInstance : ComponentInstance
    {

        /// <summary>
        /// Shared component data this instance edits. ApplyMessage forwards every message to it,
        /// and the keys of its ScriptPropertyValuesById decide each checkbox state.
        /// </summary>
        public ScriptedBehavior Component { get; private set; }

        /// <summary>
        /// Deserialized script asset. It is null when no valid script is selected or its data has
        /// not arrived yet, and its ScriptProperties list decides which rows exist.
        /// </summary>
        CraftStudioCommon.ProjectData.Script mScript;

        /// <summary>
        /// Parent group handed in by BuildUI. It is null before BuildUI and after ClearUI, which
        /// lets later messages and downloads skip UI work.
        /// </summary>
        NuclearWinter.UI.Group mGroup;
        BoxGroup mScriptPropertiesSectionBoxGroup;
        Label mScriptNameLabel;
        /// <summary>
        /// Number of property rows created since the last clear; it sets the group height to 40
        /// plus 40 per row, so three properties give 160.
        /// </summary>
        int miPropertyIndex;
        /// <summary>
        /// Row and checkbox for each script property Id, so UpdateScriptProperty can find and
        /// rebuild an existing row when a message for that property arrives.
        /// </summary>
        Dictionary<ushort, BoxGroup> maScriptPropertyBoxGroups;
        Dictionary<ushort, CheckBox> maScriptPropertyCheckBoxes;

        /// <summary>
        /// Tested against each single typed character: an optional sign, digits, an optional point,
        /// then digits. A lone character therefore passes only if it is a digit, '+', '-' or '.'; a
        /// letter such as 'e' is refused, so exponent notation cannot be typed.
        /// </summary>
        Regex mScriptPropertyNumberRegex = new Regex("^[-+]?[0-9]*\\.?[0-9]*$", RegexOptions.Compiled);

        /// <summary>
        /// No rows are built here; only the dictionaries are created. If the component already
        /// names a script (ushort.MaxValue marks no script), its download starts at once, so the
        /// data may be ready before BuildUI.
        /// </summary>
        public ScriptedBehaviorInstance(SceneNodeInstance _nodeInstance, ScriptedBehavior _component)
            : base(_nodeInstance)
        {
            Component = _component;

            maScriptPropertyBoxGroups = new Dictionary<ushort, BoxGroup>();
            maScriptPropertyCheckBoxes = new Dictionary<ushort, CheckBox>();

            if (Component.ScriptId != ushort.MaxValue)
            {
                SetupScript();
            }

        }

        /// <summary>
        /// Lays out a 40-pixel header row with the clickable script name and the script-picker
        /// button, then a vertical section anchored 40 pixels down for property rows. If the script
        /// data has already arrived, rows are created here; otherwise OnScriptDataReceived adds
        /// them later.
        /// </summary>
        public override void BuildUI(NuclearWinter.UI.Group _group)
        {
            mGroup = _group;
            mGroup.Height = 40;

            BoxGroup vBoxGroup = new BoxGroup(mGroup.Screen, Orientation.Horizontal, 0, Anchor.Fill);
            vBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            mGroup.AddChild(vBoxGroup);

            mScriptNameLabel = new Label(mGroup.Screen, "", Anchor.Start);
            vBoxGroup.AddChild(mScriptNameLabel, true);
            // UpdateScriptName does nothing while mScriptNameLabel is null, so it must run after
            // the label is created.
            UpdateScriptName();

            Button addOrRemoveButton = new Button(mGroup.Screen, "", NodeInstance.SceneTab.ProjectPane.Manager.AddOrRemoveIconTex, Anchor.Fill, "", null);
            vBoxGroup.AddChild(addOrRemoveButton);
            // Opens the asset picker for scripts, preselecting the current script only when it
            // still exists and is not trashed. A choice sends the new id, or ushort.MaxValue when
            // the callback reports no addition, and drops the current rows. The label and rows are
            // refreshed later, when a ScriptIdChanged message reaches ApplyMessage.
            addOrRemoveButton.ClickHandler = (_button) =>
                {

                    List<ushort> vScriptId = new List<ushort>();

                    ProjectEntry scriptEntry;
                    if (Component.ScriptId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.ScriptId, out scriptEntry) && !((ProjectAssetEntry)scriptEntry).IsTrashed)
                    {
                        vScriptId.Add(Component.ScriptId);
                    }

                    SelectAssetPopup lSelectAssetPopup = new SelectAssetPopup(NodeInstance.SceneTab.ProjectPane);
                    lSelectAssetPopup.Open
                        (
                            Common.SelectScript,
                            ProjectEntryType.Script,
                            Common.CreateScript,
                            false,
                            vScriptId,
                            this,
                            delegate(ushort _uiScriptId, bool _bAdded)
                            {
                                NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectScriptedBehaviorScriptId(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _bAdded ? _uiScriptId : ushort.MaxValue);
                                ClearScriptProperties();
                            },
                            null
                        );
                };

            mScriptPropertiesSectionBoxGroup = new BoxGroup(mGroup.Screen, Orientation.Vertical, 0, Anchor.Fill);
            mScriptPropertiesSectionBoxGroup.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
            mGroup.AddChild(mScriptPropertiesSectionBoxGroup);

            if (mScript != null)
            {
                foreach (ScriptProperty lProperty in mScript.ScriptProperties)
                {
                    UpdateScriptProperty(lProperty, true);
                }
            }

        }

        /// <summary>
        /// Drops every widget reference and resets the row count without touching the widgets.
        /// Until BuildUI runs again, later messages and downloads update only data.
        /// </summary>
        public override void ClearUI()
        {
            mGroup = null;
            mScriptNameLabel = null;
            mScriptPropertiesSectionBoxGroup = null;
            miPropertyIndex = 0;
            maScriptPropertyBoxGroups.Clear();
            maScriptPropertyCheckBoxes.Clear();
        }

        public override void Update(float _fElapsedTime)
        {

        }

        public override void Draw()
        {

        }

        /// <summary>
        /// The component reads the message first. The type byte is therefore peeked and the buffer
        /// position restored afterwards, so this method can read the same bytes again to find which
        /// property changed.
        /// </summary>
        public override void ApplyMessage(bool _bIsAck, NetBuffer _msg)
        {

            ScriptedBehavior.MessageType eMessageType = (ScriptedBehavior.MessageType)_msg.PeekByte();
            long position = _msg.Position;
            Component.ApplyMessage(_msg);
            _msg.Position = position;

            switch (eMessageType)
            {
                // A new script id means new property definitions, so the script is fetched again
                // through SetupScript.
                case ScriptedBehavior.MessageType.ScriptIdChanged:
                    {

                        SetupScript();

                        break;
                    }
                // Adding or removing an override is read the same way as a value change: a type
                // byte, then a property id. All three therefore share one handler that rebuilds
                // that property's row.
                case ScriptedBehavior.MessageType.ScriptPropertyReferenceAdded:
                    {
                        goto case ScriptedBehavior.MessageType.PropertyValueChanged;
                    }
                case ScriptedBehavior.MessageType.ScriptPropertyReferenceRemoved:
                    {
                        goto case ScriptedBehavior.MessageType.PropertyValueChanged;
                    }
                case ScriptedBehavior.MessageType.PropertyValueChanged:
                    {

                        // Skips the type byte already seen through PeekByte, then reads the 16-bit
                        // property id.
                        _msg.ReadByte();
                        ushort uiPropertyId = _msg.ReadUInt16();

                        // Without UI or script data there is no row to refresh; the component has
                        // still applied the change above.
                        if (mGroup != null && mScript != null)
                        {
                            UpdateScriptProperty(mScript.ScriptPropertiesById[uiPropertyId], false);
                        }

                        break;
                    }
            }

        }

        /// <summary>
        /// Only a script entry that exists and is not trashed gets downloaded; otherwise mScript is
        /// cleared. The download completes later in OnScriptDataReceived, so the name label updates
        /// at once but property rows appear only when the data arrives.
        /// </summary>
        private void SetupScript()
        {

            ProjectEntry scriptEntry;
            if (Component.ScriptId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.ScriptId, out scriptEntry) && !((ProjectAssetEntry)scriptEntry).IsTrashed)
            {
                NodeInstance.SceneTab.ProjectPane.Client.DownloadAsset(Component.ScriptId, null, OnScriptDataReceived, null);
            }
            else
            {
                mScript = null;
            }

            UpdateScriptName();
        }

        /// <summary>
        /// Does nothing when no UI exists. It first shows the placeholder and removes any click
        /// handler. Only for a live, non-trashed entry does it then show the entry's name and make
        /// the label open that asset's tab.
        /// </summary>
        public void UpdateScriptName()
        {

            if (mScriptNameLabel != null)
            {

                string strScriptName = Common.NoScriptSelected;
                mScriptNameLabel.ClickHandler = null;
                if (Component.ScriptId != ushort.MaxValue)
                {

                    ProjectEntry assetEntry;
                    if (NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.ScriptId, out assetEntry) && !((ProjectAssetEntry)assetEntry).IsTrashed)
                    {
                        strScriptName = NodeInstance.SceneTab.ProjectPane.Project.EntriesById[Component.ScriptId].Name;
                        mScriptNameLabel.ClickHandler = (e) => NodeInstance.SceneTab.ProjectPane.OpenAssetTab((ProjectAssetEntry)assetEntry);
                    }

                }

                mScriptNameLabel.Text = strScriptName;
            }

        }

        /// <summary>
        /// Needs BuildUI to have run, since it uses the section group and mGroup directly. It
        /// brings the group back to the 40-pixel header height and restarts the row count.
        /// </summary>
        public void ClearScriptProperties()
        {
            mScriptPropertiesSectionBoxGroup.Clear();
            maScriptPropertyBoxGroups.Clear();
            maScriptPropertyCheckBoxes.Clear();
            mGroup.Height = 40;
            miPropertyIndex = 0;
        }

        /// <summary>
        /// With _bNew true it creates a row and checkbox, registers them by property Id and counts
        /// the row; with false it reuses both and empties the row. In either case the checkbox,
        /// name label and value widget are then added again, so an update rebuilds the row's
        /// contents from the current component data.
        /// </summary>
        public void UpdateScriptProperty(ScriptProperty _property, bool _bNew)
        {

            BoxGroup newPropertyBoxGroup;
            CheckBox propertyCheckBox;
            if (!_bNew)
            {
                newPropertyBoxGroup = maScriptPropertyBoxGroups[_property.Id];
                propertyCheckBox = maScriptPropertyCheckBoxes[_property.Id];
                newPropertyBoxGroup.Clear();
            }
            else
            {
                newPropertyBoxGroup = new BoxGroup(mGroup.Screen, Orientation.Horizontal, 0, Anchor.Fill);
                newPropertyBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
                mScriptPropertiesSectionBoxGroup.AddChild(newPropertyBoxGroup);

                propertyCheckBox = new CheckBox(mGroup.Screen, "");
                // Checking sends a request to add an override seeded with the property's default
                // of the matching type; unchecking sends a removal. Nothing here changes
                // Component.ScriptPropertyValuesById; rows are refreshed by ApplyMessage when a
                // reference message comes in.
                propertyCheckBox.ChangeHandler = delegate(CheckBox _checkBox, CheckBoxState _newState)
                {
                    if (_newState == CheckBoxState.On)
                    {
                        switch (_property.PropertyType)
                        {
                            case ScriptProperty.ScriptPropertyType.Boolean:
                                NodeInstance.SceneTab.ProjectPane.Client.AddScriptedBehaviorPropertyReference(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id, _property.DefaultValue.BooleanValue);
                                break;
                            case ScriptProperty.ScriptPropertyType.Number:
                                NodeInstance.SceneTab.ProjectPane.Client.AddScriptedBehaviorPropertyReference(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id, _property.DefaultValue.NumberValue);
                                break;
                            case ScriptProperty.ScriptPropertyType.String:
                                NodeInstance.SceneTab.ProjectPane.Client.AddScriptedBehaviorPropertyReference(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id, _property.DefaultValue.StringValue);
                                break;
                        }
                    }
                    else
                    {
                        NodeInstance.SceneTab.ProjectPane.Client.RemoveScriptedBehaviorPropertyReference(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id);
                    }
                };

                maScriptPropertyBoxGroups[_property.Id] = newPropertyBoxGroup;
                maScriptPropertyCheckBoxes[_property.Id] = propertyCheckBox;

                miPropertyIndex++;
            }

            newPropertyBoxGroup.AddChild(propertyCheckBox);
            // Checked exactly when the component holds an override for this property; the value
            // widgets below branch on that state.
            propertyCheckBox.CheckState = Component.ScriptPropertyValuesById.ContainsKey(_property.Id) ? CheckBoxState.On : CheckBoxState.Off;

            Label propertyNameLabel = new Label(mGroup.Screen, "", Anchor.Start);
            propertyNameLabel.AnchoredRect.Left = -10;
            propertyNameLabel.Text = _property.PropertyName;
            newPropertyBoxGroup.AddChild(propertyNameLabel, true);

            switch (_property.PropertyType)
            {

                case ScriptProperty.ScriptPropertyType.Boolean:
                    {

                        // With an override the value can be edited; otherwise the default is shown
                        // as read-only text.
                        if (propertyCheckBox.CheckState == CheckBoxState.On)
                        {

                            List<Button> vBinaryChoiceButtons = new List<Button>();
                            vBinaryChoiceButtons.Add(new Button(mGroup.Screen, "True"));
                            vBinaryChoiceButtons.Add(new Button(mGroup.Screen, "False"));

                            // Button 0 is True and button 1 is False, so a true override starts
                            // with index 0 selected, and a click sends index == 0 as the new
                            // value.
                            RadioButtonSet propertyCustomBinaryChoiceValueRadioButtonSet = new RadioButtonSet(mGroup.Screen, vBinaryChoiceButtons, Component.ScriptPropertyValuesById[_property.Id].BooleanValue ? 0 : 1, true);
                            newPropertyBoxGroup.AddChild(propertyCustomBinaryChoiceValueRadioButtonSet, true);

                            propertyCustomBinaryChoiceValueRadioButtonSet.ClickHandler = (_radioButtonSet, _iSelectedButtonIndex) =>
                                {
                                    NodeInstance.SceneTab.ProjectPane.Client.SetScriptedBehaviorPropertyReferenceValue(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id, _iSelectedButtonIndex == 0);
                                };
                        }
                        else
                        {
                            Label propertyDefaultValueLabel = new Label(mGroup.Screen, "", Anchor.Center);
                            propertyDefaultValueLabel.Text = _property.DefaultValue.BooleanValue.ToString();
                            newPropertyBoxGroup.AddChild(propertyDefaultValueLabel, true);
                        }

                        break;
                    }

                case ScriptProperty.ScriptPropertyType.Number:
                    {

                        if (propertyCheckBox.CheckState == CheckBoxState.On)
                        {

                            EditBox propertyCustomStringValueEditBox = new EditBox(mGroup.Screen, "", null);
                            // Formatted with the invariant culture so the text uses a '.' decimal
                            // point, matching the invariant parse in the handlers below.
                            propertyCustomStringValueEditBox.Text = Component.ScriptPropertyValuesById[_property.Id].NumberValue.ToString(CultureInfo.InvariantCulture);
                            newPropertyBoxGroup.AddChild(propertyCustomStringValueEditBox, true);

                            propertyCustomStringValueEditBox.TextEnteredHandler = (_char) => mScriptPropertyNumberRegex.IsMatch(_char.ToString());

                            // The value sent is the current text with the insertion applied,
                            // parsed with the invariant culture. For example, text 1.5 with 2
                            // inserted at index 3 gives 1.52, which is sent and restores the
                            // normal frame; '.' inserted at index 0 gives .1.5, which fails to
                            // parse, so the frame turns invalid and nothing is sent.
                            propertyCustomStringValueEditBox.TextInsertedHandler = (_editBox, _iIndex, _strValue) =>
                            {
                                double dValue;
                                if (double.TryParse(_editBox.Text.Insert(_iIndex, _strValue), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                                {
                                    propertyCustomStringValueEditBox.Frame = propertyCustomStringValueEditBox.Screen.Style.EditBoxFrame;
                                    NodeInstance.SceneTab.ProjectPane.Client.SetScriptedBehaviorPropertyReferenceValue(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id, dValue);
                                }
                                else
                                {
                                    propertyCustomStringValueEditBox.Frame = NodeInstance.SceneTab.ProjectPane.Manager.EditBoxInvalidFrame;
                                }
                            };
                            // Works like insertion but with the removal applied. Deleting every
                            // character leaves an empty string, which fails to parse and marks the
                            // box invalid without sending a value.
                            propertyCustomStringValueEditBox.TextRemovedHandler = (_editBox, _iIndex, _iCount) =>
                            {
                                double dValue;
                                if (double.TryParse(_editBox.Text.Remove(_iIndex, _iCount), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                                {
                                    propertyCustomStringValueEditBox.Frame = propertyCustomStringValueEditBox.Screen.Style.EditBoxFrame;
                                    NodeInstance.SceneTab.ProjectPane.Client.SetScriptedBehaviorPropertyReferenceValue(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id, dValue);
                                }
                                else
                                {
                                    propertyCustomStringValueEditBox.Frame = NodeInstance.SceneTab.ProjectPane.Manager.EditBoxInvalidFrame;
                                }
                            };

                        }
                        else
                        {
                            Label propertyDefaultValueLabel = new Label(mGroup.Screen, "", Anchor.Center);
                            // The default is shown with invariant formatting, matching the edit
                            // box.
                            propertyDefaultValueLabel.Text = _property.DefaultValue.NumberValue.ToString(CultureInfo.InvariantCulture);
                            newPropertyBoxGroup.AddChild(propertyDefaultValueLabel, true);
                        }

                        break;
                    }

                case ScriptProperty.ScriptPropertyType.String:
                    {

                        if (propertyCheckBox.CheckState == CheckBoxState.On)
                        {

                            EditBox propertyCustomStringValueEditBox = new EditBox(mGroup.Screen, "", null);
                            propertyCustomStringValueEditBox.Text = Component.ScriptPropertyValuesById[_property.Id].StringValue;
                            newPropertyBoxGroup.AddChild(propertyCustomStringValueEditBox, true);

                            // Each insertion or removal sends the whole resulting string, so every
                            // keystroke becomes one value update.
                            propertyCustomStringValueEditBox.TextInsertedHandler = (_editBox, _iIndex, _strValue) =>
                            {
                                NodeInstance.SceneTab.ProjectPane.Client.SetScriptedBehaviorPropertyReferenceValue(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id, _editBox.Text.Insert(_iIndex, _strValue));
                            };
                            propertyCustomStringValueEditBox.TextRemovedHandler = (_editBox, _iIndex, _iCount) =>
                            {
                                NodeInstance.SceneTab.ProjectPane.Client.SetScriptedBehaviorPropertyReferenceValue(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _property.Id, _editBox.Text.Remove(_iIndex, _iCount));
                            };
                        }
                        else
                        {
                            Label propertyDefaultValueLabel = new Label(mGroup.Screen, "", Anchor.Center);
                            propertyDefaultValueLabel.Text = _property.DefaultValue.StringValue;
                            newPropertyBoxGroup.AddChild(propertyDefaultValueLabel, true);
                        }

                        break;
                    }
            }

            // The height follows the number of rows created: 40 for the header plus 40 each, so
            // two properties give 120.
            mGroup.Height = 40 + 40 * miPropertyIndex;

        }


        /// <summary>
        /// Download callback started by SetupScript. It returns early if the node was disposed in
        /// the meantime. Otherwise it keeps the deserialized script and, when UI is present,
        /// discards the existing rows and creates one per property, so rows from a previous script
        /// do not remain.
        /// </summary>
        void OnScriptDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
        {

            if (NodeInstance.IsDisposed)
            {
                return;
            }

            mScript = (CraftStudioCommon.ProjectData.Script)Asset.Deserialize(_uiAssetId, _data, true);

            if (mGroup != null)
            {
                ClearScriptProperties();
                foreach (ScriptProperty lProperty in mScript.ScriptProperties)
                {
                    UpdateScriptProperty(lProperty, true);
                }
            }

        }


    }
}
