/*
 * Builds the client's settings dialog: a fixed-size popup with a title, a scrolling and clipping
 * panel that holds a two-column grid of labels and editors, and a Close button. Each editor is
 * seeded from the game's Settings object when the popup is built. Each one writes back to Settings
 * from its own handler as soon as the user changes it, so edits apply at once rather than being
 * staged. Rows are placed with one shared cursor that walks down the grid; inside titled sections
 * the label column is filled first, then the cursor is rewound and the editor column is filled.
 * Open shows the popup and focuses it, and Close dismisses it and then saves the settings.
 */
namespace CraftStudio.Popups {
    using CraftStudio;
    using CraftStudio.i18n;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using NuclearWinter.Input;
    using NuclearWinter.UI;
    using System.Collections.Generic;

    /// <summary>
    /// The class has no fields. Every widget and handler lives in closures made by the constructor,
    /// so the values shown are read from Settings only once, when the popup is built.
    /// </summary>
    internal class SettingsPopup : Popup<UIManager> {
        public SettingsPopup(UIManager _manager) : base(_manager) {
            this.AnchoredRect.Width = 900;
            this.AnchoredRect.Height = 600;
            // The title takes a strip one default button height tall across the top; the scrolling
            // panel below starts just under it.
            Label titleLabel = new Label(base.Screen, Common.Settings, Anchor.Center) {
                AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, base.Screen.Style.DefaultButtonHeight),
                Font = base.Screen.Style.LargeFont
            };
            base.AddChild(titleLabel);
            // The top and bottom insets of one button height plus 10 leave room for the title
            // above and the Close button row below. Scrolling and clipping are turned on because
            // the grid is taller than this area. For example, if the style's button height were
            // 50, the grid would be 1500 pixels plus padding, while the panel gets about 600 −
            // 2·60 = 480.
            Panel panel = new Panel(base.Screen, base.Manager.ContainerPanelTex, base.Screen.Style.PanelCornerSize) {
                AnchoredRect = AnchoredRect.CreateFull(0, base.Screen.Style.DefaultButtonHeight + 10, 0, base.Screen.Style.DefaultButtonHeight + 10),
                Padding = new Box(6),
                EnableScrolling = true,
                DoClipping = true
            };
            base.AddChild(panel);
            // This must equal the number of grid rows the code below fills, both for the GridGroup
            // and for the grid's height. The sections use exactly 30: 4 single settings, then
            // camera 9, models 8, paint 4, animation 3 and maps 2, counting each section title.
            // Adding a row means raising this count.
            int rowCount = 30;
            // Shared row cursor. Each AddChildAt that writes to column 1 with row++ closes a row.
            // The per-section code saves and restores this cursor so labels and editors line up.
            int row = 0;
            GridGroup grid = new GridGroup(base.Screen, 2, rowCount, false, 0) {
                Padding = new Box(4)
            };
            // The height is rows times the button height plus the vertical padding, so each row
            // gets one button height inside the scrolling panel.
            grid.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, (rowCount * base.Screen.Style.DefaultButtonHeight) + grid.Padding.Vertical);
            panel.AddChild(grid);
            {
                // Each item's Tag holds the culture name stored in Settings.CultureName. The first
                // item's empty tag stands for the system default.
                List<DropDownItem> content = new List<DropDownItem> {
                    new DropDownItem(base.Screen, Common.LanguageSystemDefault, ""),
                    new DropDownItem(base.Screen, "English (US)", "en-US"),
                    new DropDownItem(base.Screen, "Français (France)", "fr-FR"),
                    new DropDownItem(base.Screen, "Deutsch (Deutschland)", "de-DE"),
                    new DropDownItem(base.Screen, "Español (España)", "es-ES"),
                    new DropDownItem(base.Screen, "Nederlands (Nederland)", "nl-NL"),
                    new DropDownItem(base.Screen, "Polski (Polska)", "pl-PL"),
                    new DropDownItem(base.Screen, "Português (Brasil)", "pt-BR"),
                    new DropDownItem(base.Screen, "Русский (Россия)", "ru-RU")
                };
                // Finds the item whose tag equals the saved culture name. For example, "de-DE"
                // gives index 3. A saved name not in the list gives −1.
                int languageIndex = content.FindIndex(item => ((string) item.Tag) == base.Manager.Game.Settings.CultureName);
                // An unknown culture name falls back to index 0, the system-default entry, instead
                // of passing −1 to the drop-down.
                if (languageIndex == -1) {
                    languageIndex = 0;
                }
                DropDownBox languageDropDownBox = new DropDownBox(base.Screen, content, languageIndex);
                // Stores the selected item's tag as is, so picking the default entry writes the
                // empty string back to CultureName.
                languageDropDownBox.ChangeHandler = e => {
                    base.Manager.Game.Settings.CultureName = (string) languageDropDownBox.SelectedItem.Tag;
                };
                grid.AddChildAt(new Label(base.Screen, Common.LanguageSettingLabel, Anchor.Center), 0, row);
                grid.AddChildAt(languageDropDownBox, 1, row++);
            }
            {
                List<Button> buttons = new List<Button>();
                // Yes is tagged true and No is tagged false. The click handler reads the tag
                // instead of the index, so the index-to-value mapping is kept in these tags.
                buttons.Add(new Button(base.Screen, Common.Yes, null, Anchor.Top, "", true));
                buttons.Add(new Button(base.Screen, Common.No, null, Anchor.Top, "", false));
                RadioButtonSet autoStartLocalServerButtonSet = new RadioButtonSet(base.Screen, buttons, true);
                // Yes sits at index 0, so true selects 0 and false selects 1.
                autoStartLocalServerButtonSet.SelectedButtonIndex = base.Manager.Game.Settings.AutoStartLocalServer ? 0 : 1;
                autoStartLocalServerButtonSet.ClickHandler = (_buttonSet, _iSelectedIndex) => {
                    // Casts the clicked button's tag to bool. For example, clicking index 1 (No)
                    // stores false.
                    base.Manager.Game.Settings.AutoStartLocalServer = (bool) autoStartLocalServerButtonSet.Buttons[_iSelectedIndex].Tag;
                };
                grid.AddChildAt(new Label(base.Screen, Common.AutoStartLocalServer, Anchor.Center), 0, row);
                grid.AddChildAt(autoStartLocalServerButtonSet, 1, row++);
                {
                    List<Button> source = new List<Button> {
                        new Button(base.Screen, Common.Yes, null, Anchor.Top, "", true),
                        new Button(base.Screen, Common.No, null, Anchor.Top, "", false)
                    };
                    // Same Yes/No layout as above: true maps to index 0 and false to index 1.
                    RadioButtonSet chatNotificationButtonSet = new RadioButtonSet(base.Screen, source, true) {
                        SelectedButtonIndex = base.Manager.Game.Settings.FlashOnNewMessage ? 0 : 1
                    };
                    chatNotificationButtonSet.ClickHandler = (_buttonSet, _iSelectedIndex) => {
                        base.Manager.Game.Settings.FlashOnNewMessage = (bool) chatNotificationButtonSet.Buttons[_iSelectedIndex].Tag;
                    };
                    grid.AddChildAt(new Label(base.Screen, Common.ChatNotifications, Anchor.Center), 0, row);
                    grid.AddChildAt(chatNotificationButtonSet, 1, row++);
                }
                {
                    // Each button's Tag is a ShortcutKey value. The loop below finds which one
                    // matches the saved setting.
                    List<Button> source = new List<Button> {
                        new Button(base.Screen, Common.LeftCtrl, null, Anchor.Top, "", ShortcutKey.Left),
                        new Button(base.Screen, Common.RightCtrl, null, Anchor.Top, "", ShortcutKey.Right),
                        new Button(base.Screen, Common.ShortcutKeyBoth, null, Anchor.Top, "", ShortcutKey.Both)
                    };
                    RadioButtonSet schortcutKeySettingButtonSet = new RadioButtonSet(base.Screen, source, true);
                    int buttonIndex = 0;
                    // Selects the button whose tag equals the saved ShortcutKeySetting. For
                    // example, ShortcutKey.Right selects index 1. If no tag matches, the loop
                    // leaves SelectedButtonIndex untouched.
                    foreach (Button button in source) {
                        if (((ShortcutKey) button.Tag) == base.Manager.Game.Settings.Controls.ShortcutKeySetting) {
                            schortcutKeySettingButtonSet.SelectedButtonIndex = buttonIndex;
                            break;
                        }
                        buttonIndex++;
                    }
                    // Unlike the other handlers, this one also pushes the new value to the input
                    // manager's ActiveShortcutKey, so the chosen modifier takes effect right away.
                    // The other settings are only written to Settings.
                    schortcutKeySettingButtonSet.ClickHandler = (_buttonSet, _iSelectedIndex) => {
                        base.Manager.Game.Settings.Controls.ShortcutKeySetting = (ShortcutKey) schortcutKeySettingButtonSet.Buttons[_iSelectedIndex].Tag;
                        _manager.Game.InputMgr.ActiveShortcutKey = base.Manager.Game.Settings.Controls.ShortcutKeySetting;
                    };
                    grid.AddChildAt(new Label(base.Screen, Common.ShortcutKeySetting, Anchor.Center), 0, row);
                    grid.AddChildAt(schortcutKeySettingButtonSet, 1, row++);
                }
                // Section titles take a row of their own in the label column and use the large
                // font. Column 1 of that row stays empty.
                Label cameraControlsLabel = new Label(base.Screen, Common.CameraControls, Anchor.Center) {
                    Font = base.Screen.Style.LargeFont
                };
                grid.AddChildAt(cameraControlsLabel, 0, row++);
                // Remembers where the camera rows start. The eight labels below fill column 0,
                // then the cursor is rewound here so the seven key boxes and the radio set fill
                // column 1 in the same order. The label order and the editor order must match.
                int cameraRow = row;
                grid.AddChildAt(new Label(base.Screen, Common.CameraForward, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.CameraBackward, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.CameraLeft, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.CameraRight, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.CameraUp, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.CameraDown, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.CameraFocus, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.DisableMouseCapture, Anchor.Center), 0, row++);
                row = cameraRow;
                // The camera key handlers turn down Keys.None. They return false and leave the
                // setting unchanged, and return true once the key is stored.
                KeyBox forwardKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.CameraForwardKey) {
                    ChangeHandler = delegate (Keys _key) {
                        if (_key != Keys.None) {
                            base.Manager.Game.Settings.Controls.CameraForwardKey = _key;
                            return true;
                        }
                        return false;
                    }
                };
                grid.AddChildAt(forwardKeyBox, 1, row++);
                KeyBox backwardKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.CameraBackwardKey) {
                    ChangeHandler = delegate (Keys _key) {
                        if (_key != Keys.None) {
                            base.Manager.Game.Settings.Controls.CameraBackwardKey = _key;
                            return true;
                        }
                        return false;
                    }
                };
                grid.AddChildAt(backwardKeyBox, 1, row++);
                KeyBox leftKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.CameraLeftKey) {
                    ChangeHandler = delegate (Keys _key) {
                        if (_key != Keys.None) {
                            base.Manager.Game.Settings.Controls.CameraLeftKey = _key;
                            return true;
                        }
                        return false;
                    }
                };
                grid.AddChildAt(leftKeyBox, 1, row++);
                KeyBox rightKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.CameraRightKey) {
                    ChangeHandler = delegate (Keys _key) {
                        if (_key != Keys.None) {
                            base.Manager.Game.Settings.Controls.CameraRightKey = _key;
                            return true;
                        }
                        return false;
                    }
                };
                grid.AddChildAt(rightKeyBox, 1, row++);
                KeyBox upKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.CameraUpKey) {
                    ChangeHandler = delegate (Keys _key) {
                        if (_key != Keys.None) {
                            base.Manager.Game.Settings.Controls.CameraUpKey = _key;
                            return true;
                        }
                        return false;
                    }
                };
                grid.AddChildAt(upKeyBox, 1, row++);
                KeyBox downKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.CameraDownKey) {
                    ChangeHandler = delegate (Keys _key) {
                        if (_key != Keys.None) {
                            base.Manager.Game.Settings.Controls.CameraDownKey = _key;
                            return true;
                        }
                        return false;
                    }
                };
                grid.AddChildAt(downKeyBox, 1, row++);
                KeyBox focusKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.CameraFocusKey) {
                    ChangeHandler = delegate (Keys _key) {
                        if (_key != Keys.None) {
                            base.Manager.Game.Settings.Controls.CameraFocusKey = _key;
                            return true;
                        }
                        return false;
                    }
                };
                grid.AddChildAt(focusKeyBox, 1, row++);
                {
                    List<Button> source = new List<Button> {
                        new Button(base.Screen, Common.Yes, null, Anchor.Top, "", true),
                        new Button(base.Screen, Common.No, null, Anchor.Top, "", false)
                    };
                    // This last camera editor lines up with the DisableMouseCapture label, which
                    // was written eighth in the label column above.
                    RadioButtonSet disableMouseCaptureButtonSet = new RadioButtonSet(base.Screen, source, true);
                    disableMouseCaptureButtonSet.SelectedButtonIndex = base.Manager.Game.Settings.Controls.DisableMouseCapture ? 0 : 1;
                    disableMouseCaptureButtonSet.ClickHandler = (_buttonSet, _iSelectedIndex) => {
                        base.Manager.Game.Settings.Controls.DisableMouseCapture = (bool) disableMouseCaptureButtonSet.Buttons[_iSelectedIndex].Tag;
                    };
                    grid.AddChildAt(disableMouseCaptureButtonSet, 1, row++);
                }
                Label modelsLabel = new Label(base.Screen, Common.Models, Anchor.Center) {
                    Font = base.Screen.Style.LargeFont
                };
                grid.AddChildAt(modelsLabel, 0, row++);
                // Models section: seven labels, then the cursor rewinds so the color group, the
                // grid radio set and five key boxes fill column 1 in the same order.
                int modelsRow = row;
                grid.AddChildAt(new Label(base.Screen, Common.BackgroundColor, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.DisplayGrid, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.Position, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.Orientation, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.BlockSize, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.PivotOffset, Anchor.Center), 0, row++);
                grid.AddChildAt(new Label(base.Screen, Common.Stretch, Anchor.Center), 0, row++);
                row = modelsRow;
                {
                    // Puts the color button and its reset button side by side in one grid cell.
                    BoxGroup modelBackgroundColorGroup = new BoxGroup(base.Screen, Orientation.Horizontal, 0, Anchor.Center);
                    string tooltip = Common.SelectAColor;
                    // Declared outside the inner block so it can still be added to the group after
                    // the block ends. The color button itself stays scoped inside that block.
                    Button resetModelBackgroundColorButton;
                    {
                        Button backgroundColorButton = new Button(base.Screen, "", base.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/PaintColorIcon"), Anchor.Top, tooltip, null) {
                            IconColor = base.Manager.Game.Settings.ModelBackgroundColor,
                            Padding = new Box(0)
                        };
                        // Seeds the shared color picker with the current model color, opens it at
                        // the button's on-screen position and passes a callback. When the user
                        // picks a color, the callback stores it and refreshes the button's icon
                        // tint so the swatch matches the setting.
                        backgroundColorButton.ClickHandler = e => {
                            base.Manager.ColorSelectPopup.Color = base.Manager.Game.Settings.ModelBackgroundColor;
                            base.Manager.ColorSelectPopup.Open(backgroundColorButton.LayoutRect.X, backgroundColorButton.LayoutRect.Y, delegate (Color color) {
                                base.Manager.Game.Settings.ModelBackgroundColor = color;
                                backgroundColorButton.IconColor = base.Manager.Game.Settings.ModelBackgroundColor;
                            });
                        };
                        resetModelBackgroundColorButton = new Button(base.Screen, Common.ResetDefault, null, Anchor.Top, "", null);
                        // Resets to Settings.DefaultBackgroundColor, the same default the map
                        // reset button uses, and updates the swatch to match.
                        resetModelBackgroundColorButton.ClickHandler = e => {
                            base.Manager.Game.Settings.ModelBackgroundColor = base.Manager.Game.Settings.DefaultBackgroundColor;
                            backgroundColorButton.IconColor = base.Manager.Game.Settings.ModelBackgroundColor;
                        };
                        modelBackgroundColorGroup.AddChild(backgroundColorButton);
                    }
                    modelBackgroundColorGroup.AddChild(resetModelBackgroundColorButton);
                    grid.AddChildAt(modelBackgroundColorGroup, 1, row++);
                    {
                        List<Button> source = new List<Button> {
                            new Button(base.Screen, Common.Yes, null, Anchor.Top, "", true),
                            new Button(base.Screen, Common.No, null, Anchor.Top, "", false)
                        };
                        // Yes/No again: DisplayModelGrid true selects index 0.
                        RadioButtonSet displayGridButtonSet = new RadioButtonSet(base.Screen, source, true) {
                            SelectedButtonIndex = base.Manager.Game.Settings.DisplayModelGrid ? 0 : 1
                        };
                        displayGridButtonSet.ClickHandler = (_buttonSet, _iSelectedIndex) => {
                            base.Manager.Game.Settings.DisplayModelGrid = (bool) displayGridButtonSet.Buttons[_iSelectedIndex].Tag;
                        };
                        grid.AddChildAt(displayGridButtonSet, 1, row++);
                    }
                    // These model key handlers store whatever key KeyBox passes, Keys.None
                    // included, and always return true. This differs from the camera handlers,
                    // which turn down Keys.None.
                    KeyBox positionKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.PositionKey) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.PositionKey = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(positionKeyBox, 1, row++);
                    KeyBox orientationKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.OrientationKey) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.OrientationKey = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(orientationKeyBox, 1, row++);
                    KeyBox blockSizeKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.BlockSizeKey) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.BlockSizeKey = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(blockSizeKeyBox, 1, row++);
                    KeyBox pivotOffsetKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.PivotOffsetKey) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.PivotOffsetKey = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(pivotOffsetKeyBox, 1, row++);
                    KeyBox stretchKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.StretchKey) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.StretchKey = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(stretchKeyBox, 1, row++);
                    Label paintControlsLabel = new Label(base.Screen, Common.PaintControls, Anchor.Center) {
                        Font = base.Screen.Style.LargeFont
                    };
                    grid.AddChildAt(paintControlsLabel, 0, row++);
                    // Paint section: the pen and eraser labels fill column 0, then the cursor
                    // rewinds so their two key boxes line up. The clipboard row that follows
                    // writes its own label and editor on the same row.
                    int paintRow = row;
                    grid.AddChildAt(new Label(base.Screen, Common.Pen, Anchor.Center), 0, row++);
                    grid.AddChildAt(new Label(base.Screen, Common.Eraser, Anchor.Center), 0, row++);
                    row = paintRow;
                    KeyBox penKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.PenKey) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.PenKey = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(penKeyBox, 1, row++);
                    KeyBox eraserKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.EraserKey) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.EraserKey = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(eraserKeyBox, 1, row++);
                    {
                        // These tags are the reverse of the Yes/No sets: Bitmap at index 0 is
                        // tagged false and PNG at index 1 is tagged true.
                        List<Button> source = new List<Button> {
                            new Button(base.Screen, Common.ClipboardBitmap, null, Anchor.Top, "", false),
                            new Button(base.Screen, Common.ClipboardPNG, null, Anchor.Top, "", true)
                        };
                        // Because of that order, UsePNGClipboard true selects index 1 and false
                        // selects index 0.
                        RadioButtonSet clipboardFormatButtonSet = new RadioButtonSet(base.Screen, source, true) {
                            SelectedButtonIndex = base.Manager.Game.Settings.UsePNGClipboard ? 1 : 0
                        };
                        clipboardFormatButtonSet.ClickHandler = (_buttonSet, _iSelectedIndex) => {
                            base.Manager.Game.Settings.UsePNGClipboard = (bool) clipboardFormatButtonSet.Buttons[_iSelectedIndex].Tag;
                        };
                        grid.AddChildAt(new Label(base.Screen, Common.ClipboardFormat, Anchor.Center), 0, row);
                        grid.AddChildAt(clipboardFormatButtonSet, 1, row++);
                    }
                    Label animationControlsLabel = new Label(base.Screen, Common.AnimationControls, Anchor.Center) {
                        Font = base.Screen.Style.LargeFont
                    };
                    grid.AddChildAt(animationControlsLabel, 0, row++);
                    // Animation section: two labels, then the cursor rewinds for the two key
                    // boxes, which store any key they are given.
                    int animationRow = row;
                    grid.AddChildAt(new Label(base.Screen, Common.TogglePlayback, Anchor.Center), 0, row++);
                    grid.AddChildAt(new Label(base.Screen, Common.ToggleKeyframe, Anchor.Center), 0, row++);
                    row = animationRow;
                    KeyBox togglePlaybackKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.TogglePlayback) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.TogglePlayback = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(togglePlaybackKeyBox, 1, row++);
                    KeyBox toggleKeyfrmameKeyBox = new KeyBox(base.Screen, base.Manager.Game.Settings.Controls.ToggleKeyframe) {
                        ChangeHandler = _key => {
                            base.Manager.Game.Settings.Controls.ToggleKeyframe = _key;
                            return true;
                        }
                    };
                    grid.AddChildAt(toggleKeyfrmameKeyBox, 1, row++);
                    Label mapsLabel = new Label(base.Screen, Common.Maps, Anchor.Center) {
                        Font = base.Screen.Style.LargeFont
                    };
                    grid.AddChildAt(mapsLabel, 0, row++);
                    // Maps section: a single label row, then the cursor rewinds so the map color
                    // group fills column 1. This is row 30, the last row set aside by rowCount.
                    int mapsRow = row;
                    grid.AddChildAt(new Label(base.Screen, Common.BackgroundColor, Anchor.Center), 0, row++);
                    row = mapsRow;
                    BoxGroup mapBackgroundColorGroup = new BoxGroup(base.Screen, Orientation.Horizontal, 0, Anchor.Center);
                    // Reuses the tooltip variable from the models block, since both color buttons
                    // share the same "select a color" text.
                    tooltip = Common.SelectAColor;
                    Button mapBackgroundColorButton = new Button(base.Screen, "", base.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/PaintColorIcon"), Anchor.Top, tooltip, null) {
                        IconColor = base.Manager.Game.Settings.MapBackgroundColor,
                        Padding = new Box(0)
                    };
                    // Same flow as the model color button, but it reads and writes
                    // MapBackgroundColor and tints its own swatch.
                    mapBackgroundColorButton.ClickHandler = e => {
                        base.Manager.ColorSelectPopup.Color = base.Manager.Game.Settings.MapBackgroundColor;
                        base.Manager.ColorSelectPopup.Open(mapBackgroundColorButton.LayoutRect.X, mapBackgroundColorButton.LayoutRect.Y, delegate (Color color) {
                            base.Manager.Game.Settings.MapBackgroundColor = color;
                            mapBackgroundColorButton.IconColor = base.Manager.Game.Settings.MapBackgroundColor;
                        });
                    };
                    Button resetMapBackgroundColorButton = new Button(base.Screen, Common.ResetDefault, null, Anchor.Top, "", null);
                    resetMapBackgroundColorButton.ClickHandler = e => {
                        base.Manager.Game.Settings.MapBackgroundColor = base.Manager.Game.Settings.DefaultBackgroundColor;
                        mapBackgroundColorButton.IconColor = base.Manager.Game.Settings.MapBackgroundColor;
                    };
                    mapBackgroundColorGroup.AddChild(mapBackgroundColorButton);
                    mapBackgroundColorGroup.AddChild(resetMapBackgroundColorButton);
                    grid.AddChildAt(mapBackgroundColorGroup, 1, row++);
                }
            }
            // Anchored to the bottom strip, one button height tall, which the panel's bottom inset
            // leaves free.
            BoxGroup buttonGroup = new BoxGroup(base.Screen, Orientation.Horizontal, 0, Anchor.Bottom) {
                AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, base.Screen.Style.DefaultButtonHeight)
            };
            base.AddChild(buttonGroup);
            Button closeButton = new Button(base.Screen, Common.Close, null, Anchor.Top, "", null) {
                ClickHandler = e => {
                    base.Dismiss();
                    base.Manager.Game.SaveSettings();
                }
            };
            buttonGroup.AddChild(closeButton);
        }

        /// <summary>
        /// Pushes the popup onto the manager before moving focus. Focus then goes to the first
        /// focusable descendant in the Next direction.
        /// </summary>
        public void Open() {
            base.Manager.PushPopup(this);
            base.Screen.Focus(base.GetFirstFocusableDescendant(Direction.Next));
        }
    }
}
