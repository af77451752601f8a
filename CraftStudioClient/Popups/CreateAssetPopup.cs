/*
 * Builds and shows a dialog for naming a new project asset, with an extra row for some types: a
 * tile set picker for maps, a tile size drop-down for tile sets, and a visual-or-text choice for
 * scripts. Open assembles the controls and a close handler. When the dialog closes, the handler
 * reads the extra row into one boxed value and passes three things to the caller's callback: the
 * name (null when cancelled), the open-after-creation flag and that value. Locals captured by
 * lambdas carry the extra row's state from setup to close, and a static flag remembers the last
 * script kind across dialogs.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using CraftStudioCommon;
using CraftStudio.Project.Popups;
using CraftStudio.Panes;

namespace CraftStudio.Popups
{
    class CreateAssetPopup : MessagePopup
    {
        /// <summary>
        /// Last script kind chosen, true for visual. It is shared by every instance and rewritten
        /// each time a script dialog closes, confirmed or cancelled, so the next script dialog
        /// preselects it.
        /// </summary>
        private static bool sbVisualScriptMode = true;

        /// <summary>
        /// Initial text of the name box for each asset type. Open indexes it directly, so a type
        /// missing here makes Open throw KeyNotFoundException before any control is shown.
        /// </summary>
        public static Dictionary<ProjectEntryType, string> DefaultAssetNamesByType = new Dictionary<ProjectEntryType, string>()
        {
            { ProjectEntryType.Sprite, "Sprite" },
            { ProjectEntryType.Model, "Model" },
            { ProjectEntryType.ModelAnimation, "Animation" },
            { ProjectEntryType.Map, "Map" },
            { ProjectEntryType.TileSet, "Tile Set" },
            { ProjectEntryType.Scene, "Scene" },
            { ProjectEntryType.Script, "Script" },
            { ProjectEntryType.Document, "Document" },
            { ProjectEntryType.Sound, "Sound" },
            { ProjectEntryType.Font, "Font" },
        };

        public ProjectPane ProjectPane;

        /// <summary>
        /// Replaced with a new box on every Open call, so text from an earlier dialog never carries
        /// over.
        /// </summary>
        EditBox mAssetNameEditBox;

        /// <summary>
        /// Created once and reused across Open calls. Its parent is checked before adding or
        /// removing, so it is attached at most once, and its checked state persists between opens.
        /// </summary>
        CheckBox mOpenAfterCreationCheckbox;

        public CreateAssetPopup ( ProjectPane _projectPane) : base ( _projectPane.Manager )
        {
            ProjectPane = _projectPane;

            mOpenAfterCreationCheckbox = new CheckBox(Screen, i18n.Common.OpenNewlyCreatedAsset, null);
            mOpenAfterCreationCheckbox.CheckState = CheckBoxState.Checked;
            mOpenAfterCreationCheckbox.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
        }

        public void Open( ProjectEntryType _entryType, bool _bCanOpenAfterCreation, Action<string, bool, object> _callback)
        {
            // ushort.MaxValue marks that no tile set has been picked; the Map case passes this
            // value to the callback unchanged if the user never picks one.
            ushort uiTileSetId = ushort.MaxValue;
            // Assigned only in the TileSet and Script branches below. The close handler reads only
            // the one that matches _entryType, so each stays null and unread for other types.
            DropDownBox tileSetSizeDropDownBox = null;
            RadioButtonSet scriptTypeButtonSet = null;

            mAssetNameEditBox = new EditBox ( Screen, "", null );
            mAssetNameEditBox.MaxLength = 50;
            // Validating the box calls Confirm, so the name can be accepted without clicking
            // Create.
            mAssetNameEditBox.ValidateHandler = ( ( EditBox e ) => { Confirm (); } );
            mAssetNameEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored (0, 0, 0, Screen.Style.DefaultButtonHeight );
            mAssetNameEditBox.Text = DefaultAssetNamesByType[_entryType];
            // The default name is fully selected so typing replaces it.
            mAssetNameEditBox.SelectAll();

            // Runs when the dialog closes and reads the captured controls at that moment, so picks
            // made after setup are included. createValue stays null for types without an extra
            // row.
            Action<bool> closePopupHandler = ( ( bool _bConfirmed ) =>
            {
                object createValue = null;


                switch ( _entryType )
                {
                    case ProjectEntryType.TileSet:

                        // The tag is a boxed ushort set on the drop-down items below, so the
                        // unboxing cast needs that exact type; picking "32" yields (ushort)32.
                        createValue = (ushort)tileSetSizeDropDownBox.SelectedItem.Tag;

                        break;

                    case ProjectEntryType.Map:

                        createValue = uiTileSetId;

                        break;

                    case ProjectEntryType.Script:

                        // Stored even on cancel, so the preference survives a cancelled dialog.
                        sbVisualScriptMode = (bool)scriptTypeButtonSet.SelectedButton.Tag;

                        createValue = sbVisualScriptMode;

                        break;
                };

                // A null name tells the callback the dialog was cancelled. The checkbox state is
                // read even when the checkbox is not attached.
                _callback ( _bConfirmed ? mAssetNameEditBox.Text : null, mOpenAfterCreationCheckbox.CheckState == CheckBoxState.Checked, createValue );
            } );

            // The base height fits the frame corners, three button-high rows and 20 pixels of
            // margin. Each branch with an extra row adds one more button height.
            int iHeight = Screen.Style.PopupFrameCornerSize * 2 + Screen.Style.DefaultButtonHeight * 3 + 20;

            switch ( _entryType )
            {
                case ProjectEntryType.Map:

                    Setup (i18n.Common.CreateMap, null, i18n.Common.Create, NuclearWinter.i18n.Common.Cancel, closePopupHandler );

                    var containerGroup = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Start);
                    containerGroup.AddChild(mAssetNameEditBox);

                    var tileSetBox = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Center);
                    tileSetBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
                    containerGroup.AddChild(tileSetBox);

                    Label tileSetNameLabel = new Label(Screen, i18n.Common.NoTileSetSelected, Anchor.Start);
                    tileSetBox.AddChild(tileSetNameLabel, true);

                    Button selectTileSetButton = new Button(Screen, "", ProjectPane.Manager.AddOrRemoveIconTex, Anchor.Center, i18n.Common.SelectTileSet);
                    tileSetBox.AddChild(selectTileSetButton);

                    // Opens a nested asset picker for tile sets. The currently chosen set is
                    // passed as excluded, so it is not offered again.
                    selectTileSetButton.ClickHandler = (e) =>
                    {
                        List<ushort> uiExcludedEntryIdList = new List<ushort>();

                        if ( uiTileSetId != ushort.MaxValue ) uiExcludedEntryIdList.Add(uiTileSetId);

                        var popup = new SelectAssetPopup(ProjectPane);
                        // The picker's callback either stores the chosen id and shows its project
                        // entry name, or, when _bAdded is false, resets to the no-selection
                        // sentinel and label.
                        popup.Open(i18n.Common.SelectTileSet, ProjectEntryType.TileSet, i18n.Common.CreateTileSet, false, uiExcludedEntryIdList, this, delegate(ushort _uiTileSetId, bool _bAdded)
                        {
                            if ( _bAdded )
                            {
                                uiTileSetId = _uiTileSetId;

                                tileSetNameLabel.Text = ProjectPane.Project.EntriesById[uiTileSetId].Name;
                            }
                            else
                            {
                                uiTileSetId = ushort.MaxValue;

                                tileSetNameLabel.Text = i18n.Common.NoTileSetSelected;
                            }
                        }, null);
                    };

                    ContentGroup.AddChild(containerGroup);

                    iHeight += Screen.Style.DefaultButtonHeight;

                    break;

                case ProjectEntryType.TileSet:

                    Setup(i18n.Common.CreateTileSet, null, i18n.Common.Create, NuclearWinter.i18n.Common.Cancel, closePopupHandler);

                    var stackGroup = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Start);
                    stackGroup.AddChild(mAssetNameEditBox);

                    var tileSizeBox = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Center);
                    tileSizeBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
                    stackGroup.AddChild(tileSizeBox);
                    
                    Label tileSizeBoxDescriptionLabel = new Label( Screen, i18n.Common.TileSize, Anchor.Start );
                    tileSizeBoxDescriptionLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, 100, Screen.Style.DefaultButtonHeight );
                    tileSizeBox.AddChild(tileSizeBoxDescriptionLabel);
                    
                    var tileSetSizeNames = new List<DropDownItem>();

                    // Doubling from 1 up to 128 gives eight sizes: 1, 2, 4, 8, 16, 32, 64, 128.
                    for ( int tileSetSize = 1; tileSetSize <= 128; tileSetSize *= 2 )
                    {
                        tileSetSizeNames.Add(new DropDownItem(Screen, tileSetSize.ToString(), (ushort)tileSetSize));
                    }
                    
                    // Index 4 preselects 16.
                    tileSetSizeDropDownBox = new DropDownBox(Screen, tileSetSizeNames, 4);
                    tileSizeBox.AddChild(tileSetSizeDropDownBox, true);
                    
                    ContentGroup.AddChild(stackGroup);   

                    iHeight += Screen.Style.DefaultButtonHeight;

                    break;

                case ProjectEntryType.Script:

                    Setup(i18n.Common.CreateScript, null, i18n.Common.Create, NuclearWinter.i18n.Common.Cancel, closePopupHandler);

                    var stackGroup2 = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Start);
                    stackGroup2.AddChild(mAssetNameEditBox);

                    var scriptTypeBox = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Center);
                    scriptTypeBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
                    stackGroup2.AddChild(scriptTypeBox);

                    Label tileSetSizeBoxDescription = new Label(Screen, i18n.Common.ScriptType, Anchor.Start);
                    scriptTypeBox.AddChild(tileSetSizeBoxDescription);
                    
                    var scriptTypeButtons = new List<Button>();
                    scriptTypeButtons.Add(new Button(Screen, i18n.Common.ScriptTypeVisual, null, Anchor.Center, "", true));
                    scriptTypeButtons.Add(new Button(Screen, i18n.Common.ScriptTypeText, null, Anchor.Center, "", false));
                    
                    // Buttons are tagged true for visual and false for text, which the close
                    // handler reads back. Index 0 or 1 is preselected from the remembered static
                    // mode.
                    scriptTypeButtonSet = new RadioButtonSet(Screen, scriptTypeButtons, true);
                    scriptTypeButtonSet.SelectedButtonIndex = sbVisualScriptMode ? 0 : 1;
                    scriptTypeBox.AddChild(scriptTypeButtonSet, true);
                    

                    ContentGroup.AddChild(stackGroup2);

                    iHeight += Screen.Style.DefaultButtonHeight;

                    break;

                default:

                    // Other types take their title from the resource named "Create" plus the enum
                    // name, such as "CreateSprite" for Sprite, and show only the name box.
                    Setup(i18n.Common.ResourceManager.GetString( "Create" + _entryType.ToString(), i18n.Common.Culture ), null, i18n.Common.Create, NuclearWinter.i18n.Common.Cancel, closePopupHandler );

                    ContentGroup.AddChild ( mAssetNameEditBox );

                    break;
            }


            // The checkbox is shown only when the caller allows opening after creation. The parent
            // checks keep repeated opens from adding it twice or removing it when it is absent.
            if ( _bCanOpenAfterCreation )
            {
                if ( mOpenAfterCreationCheckbox.Parent == null )
                {
                    AddChild ( mOpenAfterCreationCheckbox );
                }
            }
            else
            {
                if ( mOpenAfterCreationCheckbox.Parent != null )
                {
                    RemoveChild( mOpenAfterCreationCheckbox );
                }
            }

            // Width is fixed at 500; height is the sum computed above.
            Open(500, iHeight);
        }
    }
}
