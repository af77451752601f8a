/*
 * Edits a project's list of game controls: a tree of controls on the left, with buttons to add,
 * rename, delete and drag to reorder, and a grid on the right that shows the fields of the
 * selected control. The edit handlers do not change the tree or the grid layout themselves. Each
 * one checks that a control is selected and the client is connected, then sends a request through
 * ProjectPane.Client. The public On… methods apply the resulting changes: they look nodes up by
 * control Id and refresh editor widgets only when the changed control is the selected one. The
 * shared state is mSelectedGameControl. SetupGameControlEditor sets it and fills every widget,
 * SetupGameControlGrid chooses which widgets appear for the control's type and source, and
 * ClearGameControlEditor resets it to null so every edit handler returns early.
 */
using CraftStudio.Panes;
using CraftStudioCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CraftStudio.Project
{
    /// <summary>
    /// A Group whose only direct child is a splitter. The left pane lists controls and the right
    /// pane edits one. All widgets are built once in the constructor and reused for every control
    /// that is shown.
    /// </summary>
    class GameControlsEditor : Group
    {
        #region Members
        #region Left pane
        /// <summary>
        /// Holds the button row at the top, the tree view below it and, while loading, the spinning
        /// wheel.
        /// </summary>
        Group mLeftPane;
        TreeView mTreeView;
        /// <summary>
        /// Maps each control Id to its tree node so the On… methods can find a node without
        /// searching. OnGameControlAdded, OnGameControlRemoved and ClearGameControls keep it in
        /// step with mTreeView.Nodes.
        /// </summary>
        Dictionary<ushort, TreeViewNode> maTreeViewNodesByGameControlId;
        /// <summary>
        /// Loaded once and shared by every node. A node's icon follows its control's type and is
        /// swapped in OnGameControlTypeUpdated.
        /// </summary>
        Texture2D mGameControlAxisIcon;
        Texture2D mGameControlButtonIcon;
        /// <summary>
        /// Attached to mLeftPane only between ShowSpinningWheel and HideSpinningWheel; a null
        /// Parent is what tells the two states apart.
        /// </summary>
        SpinningWheel mSpinningWheel;
        #endregion

        /// <summary>
        /// Right pane of the splitter. It scrolls and clips, so a grid taller than the pane can
        /// still be reached.
        /// </summary>
        Panel mControlEditorPanel;

        #region Game control editor grid widgets
        /// <summary>
        /// Two-column grid with labels in column 0 and inputs in column 1. Its children are
        /// replaced on every SetupGameControlGrid call, while the widgets below persist across
        /// controls.
        /// </summary>
        GridGroup mControlGridGroup;
        Label mGameControlTypeLabel;
        RadioButtonSet mGameControlTypeButtonSet;

        Label mGameControlSourceLabel;
        DropDownBox mGameControlSourceDropDownBox;

        #region Key
        Label mGameControlPositiveKeyLabel;
        Label mGameControlNegativeKeyLabel;
        /// <summary>
        /// The positive box serves as an axis's positive key and also, under mGameControlKeyLabel,
        /// as a button's single key.
        /// </summary>
        KeyBox mGameControlPositiveKeyBox;
        KeyBox mGameControlNegativeKeyBox;
        #endregion
        #region Joystick button/Mouse button
        Label mGameControlPositiveButtonLabel;
        Label mGameControlNegativeButtonLabel;
        /// <summary>
        /// Joystick and mouse get separate boxes because their items identify a button differently:
        /// joystick items carry a GamePadButtons value in Tag, while mouse items are identified by
        /// their position.
        /// </summary>
        DropDownBox mGameControlJoystickPositiveButtonDropDownBox;
        DropDownBox mGameControlJoystickNegativeButtonDropDownBox;
        DropDownBox mGameControlPositiveMouseButtonDropDownBox;
        DropDownBox mGameControlNegativeMouseButtonDropDownBox;
        #endregion
        #region Joystick axis
        Label mGameControlKeyLabel;
        Label mGameControlButtonLabel;
        Label mGameControlJoystickLabel;
        Label mGameControlJoystickAxisLabel;
        Label mGameControlJoystickAxisDeadZoneLabel;
        EditBox mGameControlJoystickEditBox;
        DropDownBox mGameControlJoystickAxisDropDownBox;
        EditBox mGameControlJoystickAxisDeadZoneEditBox;
        #endregion
        #region Axis
        Label mGameControlAxisSensitivityLabel;
        Label mGameControlAxisGravityLabel;
        Label mGameControlAxisSnapLabel;
        EditBox mGameControlAxisSensitivityEditBox;
        EditBox mGameControlAxisGravityEditBox;
        RadioButtonSet mGameControlAxisSnapButtonSet;
        #endregion

        Label mGameControlNotYetImplementedLabel;
        #endregion

        #region Logic
        /// <summary>
        /// The control shown in the editor, or null. Every edit handler returns early while it is
        /// null, so clearing it detaches the widgets from any control.
        /// </summary>
        GameControl mSelectedGameControl;

        #endregion
        #endregion

        /// <summary>
        /// Supplies the connection (Client), the list state (HasReceivedGameControlsList), content
        /// loading and the shared popups that every handler here depends on.
        /// </summary>
        public ProjectPane ProjectPane { get; private set; }

        /// <summary>
        /// Builds the whole widget tree once. Afterwards no control is selected, and the grid stays
        /// empty until a tree selection calls SetupGameControlEditor.
        /// </summary>
        public GameControlsEditor(ProjectPane _projectPane, Screen _screen) : base(_screen)
        {
            ProjectPane = _projectPane;

            HasDynamicHeight = true;

            Splitter lSplitter = new Splitter(_screen, Direction.Left, false);
            AddChild(lSplitter);

            mGameControlAxisIcon = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/GameControlAxis");
            mGameControlButtonIcon = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/GameControlButton");
            mSpinningWheel = new SpinningWheel(_screen, _screen.Style.SpinningWheel);
            // Multiplying a Color by 0.3f scales all four channels, alpha included, which gives a
            // faint version of the default text color.
            mSpinningWheel.Color = _screen.Style.DefaultTextColor * 0.3f;

            #region Left pane
            mLeftPane = new Group(_screen);
            lSplitter.FirstPane = mLeftPane;
            // The left pane cannot shrink below 200 and starts at 250; the right pane's own
            // minimum is set when it is attached below.
            lSplitter.FirstPaneMinSize = 200;
            lSplitter.SplitterOffset = 250;
            {
                // The button row is 40 high at the top. The tree view is anchored 40 from the top,
                // so the two do not overlap.
                BoxGroup lTopButtonGroup = new BoxGroup(_screen, Orientation.Horizontal, 0, Anchor.Auto);
                lTopButtonGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
                mLeftPane.AddChild(lTopButtonGroup);

                {
                    Button lAddGameControlAxisButton = new Button(_screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/AddGameControlAxis"), Anchor.Auto, i18n.Common.AddGameControlAxis);
                    lTopButtonGroup.AddChild(lAddGameControlAxisButton, true);
                    // Both add buttons go through AddGameControl and differ only in the type they
                    // pass, which also becomes the suggested name.
                    lAddGameControlAxisButton.ClickHandler = delegate { AddGameControl(GameControl.ControlType.Axis); };
                }
                {
                    Button lAddGameControlButtonButton = new Button(_screen, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/AddGameControlButton"), Anchor.Auto, i18n.Common.AddGameControlButton);
                    lTopButtonGroup.AddChild(lAddGameControlButtonButton, true);
                    lAddGameControlButtonButton.ClickHandler = delegate { AddGameControl(GameControl.ControlType.Button); };
                }
            }
            {
                mTreeView = new TreeView(_screen);
                mTreeView.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
                mLeftPane.AddChild(mTreeView);

                // Each node's Tag is the GameControl it was created for in OnGameControlAdded, so
                // the cast holds for every node in this tree. A selection of no node clears the
                // editor.
                mTreeView.SelectHandler = delegate { if (mTreeView.SelectedNode != null) { SetupGameControlEditor((GameControl)mTreeView.SelectedNode.Tag); } else { ClearGameControlEditor(); } };
                mTreeView.DragNDropHandler = delegate(TreeViewNode _source, TreeViewNode _target, int _iIndex)
                {
                    // Drops are ignored until the client is connected and the list has been
                    // received.
                    if (!ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return false; }
                    // A drop onto another node is ignored. Only a drop at an index among the
                    // top-level nodes sends a reorder request.
                    if (_target != null) { return false; }

                    GameControl lGameControl = (GameControl)_source.Tag;
                    // The index is narrowed to ushort for the request. Every path returns false,
                    // so the node is moved only when OnGameControlReordered is called with the new
                    // position.
                    ProjectPane.Client.SetGameControlOrder(lGameControl.Id, (ushort)_iIndex);
                    return false;
                };

                Button lRenameGameControlButton = new Button(_screen, ProjectPane.Manager.RenameIconStyle, "", ProjectPane.Manager.RenameIcon, Anchor.Auto, i18n.Common.Rename);
                mTreeView.ActionButtons.Add(lRenameGameControlButton);
                lRenameGameControlButton.Padding = new Box(0);
                // Action buttons act on the hovered node, not the selected one, so a control can
                // be renamed or deleted without selecting it first.
                lRenameGameControlButton.ClickHandler = delegate
                {
                    if (!ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                    if (mTreeView.HoveredNode == null) { return; }

                    GameControl lGameControl = (GameControl)mTreeView.HoveredNode.Tag;
                    // This is the same space-rejecting validator that AddGameControl uses, so
                    // renamed and newly added controls follow one naming rule. The current name is
                    // offered as the starting text.
                    Func<char, bool> lStringValidator = delegate(char _char) { return (_char != ' '); };

                    ProjectPane.Manager.EditBoxPopup.Open(i18n.Common.RenameGameControl, i18n.Common.Rename, lGameControl.Name, lStringValidator, 50, delegate(string _strNewName)
                    {
                        // A null name sends nothing. The connection and list state are checked
                        // again inside the callback, separately from the check made before the
                        // popup opened.
                        if (_strNewName != null)
                        {
                            if (ProjectPane.Client.IsConnected && ProjectPane.HasReceivedGameControlsList)
                            {
                                // This only sends a request; the node text changes in
                                // OnGameControlNameUpdated.
                                ProjectPane.Client.SetGameControlName(lGameControl.Id, _strNewName);
                            }
                        }
                    });
                };

                Button lDeleteGameControlButton = new Button(_screen, ProjectPane.Manager.TrashIconStyle, "", ProjectPane.Manager.TrashIcon, Anchor.Auto, i18n.Common.Remove);
                mTreeView.ActionButtons.Add(lDeleteGameControlButton);
                lDeleteGameControlButton.Padding = new Box(0);
                lDeleteGameControlButton.ClickHandler = delegate
                {
                    if (!ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                    if (mTreeView.HoveredNode == null) { return; }

                    GameControl lGameControl = (GameControl)mTreeView.HoveredNode.Tag;
                    // The confirmation text includes the control's name. Only a true answer from
                    // the popup sends the removal, and only if the client is still connected with
                    // the list received.
                    ProjectPane.Manager.MessagePopup.Setup(i18n.Common.RemoveGameControl, String.Format(i18n.Common.AreYouSureRemoveGameControl, lGameControl.Name), i18n.Common.Remove, NuclearWinter.i18n.Common.Cancel, delegate(bool _bRemoved)
                    {
                        if (_bRemoved)
                        {
                            if (ProjectPane.Client.IsConnected && ProjectPane.HasReceivedGameControlsList)
                            {
                                ProjectPane.Client.RemoveGameControl(lGameControl.Id);
                            }
                        }
                    });
                    // Setup fills in the popup's texts and callback; Open then displays it at the
                    // given size.
                    ProjectPane.Manager.MessagePopup.Open(600, 250);
                };
            }
            // Starts empty and is filled by OnGameControlAdded.
            maTreeViewNodesByGameControlId = new Dictionary<ushort, TreeViewNode>();

            #endregion

            mControlEditorPanel = new Panel(_screen, _screen.Style.Panel, _screen.Style.PanelCornerSize);
            mControlEditorPanel.EnableScrolling = true;
            mControlEditorPanel.DoClipping = true;
            lSplitter.SecondPane = mControlEditorPanel;
            // The right pane cannot shrink below 400, so the editor grid keeps room next to the
            // left pane's 200.
            lSplitter.SecondPaneMinSize = 400;

            #region Grid
            mControlGridGroup = new GridGroup(ProjectPane.Notebook.Screen, 2, 10, false, 0);
            // The grid height is fixed at ten default button heights, whatever number of rows the
            // current layout fills. The tallest layout, an Axis on a joystick button, uses rows 0
            // to 7.
            mControlGridGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 10 * base.Screen.Style.DefaultButtonHeight);
            mControlEditorPanel.AddChild(mControlGridGroup);

            mGameControlTypeLabel = new Label(_screen, i18n.GameControls.Type, Anchor.Right);
            List<Button> lTypeButtons = new List<Button>();
            lTypeButtons.Add(new Button(_screen, i18n.GameControls.TypeAxis, null, Anchor.Auto, "", GameControl.ControlType.Axis));
            lTypeButtons.Add(new Button(_screen, i18n.GameControls.TypeButton, null, Anchor.Auto, "", GameControl.ControlType.Button));
            mGameControlTypeButtonSet = new RadioButtonSet(_screen, lTypeButtons, 0, true);
            // The clicked index is cast straight to ControlType, and SetupGameControlEditor
            // selects by (int)Type. The button order here must therefore match the enum's numeric
            // order, with Axis first and Button second.
            mGameControlTypeButtonSet.ClickHandler = delegate(RadioButtonSet _buttonSet, int _iSelectedButtonIndex)
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected) { return; }
                // The grid is not rebuilt here; OnGameControlTypeUpdated rebuilds it when it is
                // called for this control.
                ProjectPane.Client.SetGameControlType(mSelectedGameControl.Id, (GameControl.ControlType)_iSelectedButtonIndex);
            };

            mGameControlSourceLabel = new Label(_screen, i18n.GameControls.Source, Anchor.Right);
            // The change handler reads the source from each item's Tag, but SetupGameControlEditor
            // and OnGameControlSourceUpdated select by (int)Source. These items must therefore
            // stay in the enum's numeric order.
            List<DropDownItem> lSourceTypes = new List<DropDownItem>();
            lSourceTypes.Add(new DropDownItem(_screen, i18n.GameControls.SourceKeyboard, GameControl.ControlSource.Keyboard));
            lSourceTypes.Add(new DropDownItem(_screen, i18n.GameControls.SourceMouseButton, GameControl.ControlSource.MouseButton));
            lSourceTypes.Add(new DropDownItem(_screen, i18n.GameControls.SourceJoystickButton, GameControl.ControlSource.JoystickButton));
            lSourceTypes.Add(new DropDownItem(_screen, i18n.GameControls.SourceJoystickAxis, GameControl.ControlSource.JoystickAxis));
            mGameControlSourceDropDownBox = new DropDownBox(_screen, lSourceTypes, 0);
            mGameControlSourceDropDownBox.ChangeHandler = delegate
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected) { return; }
                ProjectPane.Client.SetGameControlSource(mSelectedGameControl.Id, (GameControl.ControlSource)mGameControlSourceDropDownBox.SelectedItem.Tag);
            };

            #region Key
            mGameControlPositiveKeyLabel = new Label(_screen, i18n.GameControls.PositiveKey, Anchor.Right);
            mGameControlNegativeKeyLabel = new Label(_screen, i18n.GameControls.NegativeKey, Anchor.Right);
            mGameControlPositiveKeyBox = new KeyBox(_screen, Keys.None);
            mGameControlPositiveKeyBox.StoreKeyAsUSEnglish = true;
            // Returns false without sending while no control is selected or the client is not
            // ready, and returns true once the request is sent. The positive and negative boxes
            // differ only in the bool passed to SetGameControlKey.
            mGameControlPositiveKeyBox.ChangeHandler = delegate(Keys _key)
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) 
                {
                    return false;
                }
                ProjectPane.Client.SetGameControlKey(mSelectedGameControl.Id, true, _key);
                return true;
            };
            mGameControlNegativeKeyBox = new KeyBox(_screen, Keys.None);
            mGameControlNegativeKeyBox.StoreKeyAsUSEnglish = true;
            mGameControlNegativeKeyBox.ChangeHandler = delegate(Keys _key)
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) 
                {
                    return false;
                }
                ProjectPane.Client.SetGameControlKey(mSelectedGameControl.Id, false, _key);
                return true;
            };
            #endregion
            #region Joystick button/Mouse button
            mGameControlPositiveButtonLabel = new Label(_screen, i18n.GameControls.PositiveButton, Anchor.Right);
            mGameControlNegativeButtonLabel = new Label(_screen, i18n.GameControls.NegativeButton, Anchor.Right);

            // Called once for each box, so each DropDownBox owns a separate list of items.
            List<DropDownItem> lJoystickButtonItems = CreateJoystickButtonItems(_screen);
            mGameControlJoystickPositiveButtonDropDownBox = new DropDownBox(_screen, lJoystickButtonItems, 0);
            mGameControlJoystickPositiveButtonDropDownBox.ChangeHandler = delegate
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                // Tag holds the GamePadButtons value as a byte. The index sent is therefore that
                // button value, not the item's position in the list.
                byte lButtonIndex = (byte)mGameControlJoystickPositiveButtonDropDownBox.SelectedItem.Tag;
                ProjectPane.Client.SetGameControlButtonIndex(mSelectedGameControl.Id, true, lButtonIndex);
            };
            lJoystickButtonItems = CreateJoystickButtonItems(_screen);
            mGameControlJoystickNegativeButtonDropDownBox = new DropDownBox(_screen, lJoystickButtonItems, 0);
            mGameControlJoystickNegativeButtonDropDownBox.ChangeHandler = delegate
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                byte lButtonIndex = (byte)mGameControlJoystickNegativeButtonDropDownBox.SelectedItem.Tag;
                ProjectPane.Client.SetGameControlButtonIndex(mSelectedGameControl.Id, false, lButtonIndex);
            };

            // These tags are null. The mouse button index is the item's position: Left 0, Middle
            // 1, Right 2, X1 3, X2 4, wheel up 5, wheel down 6. Reordering these items changes
            // which button a stored index means.
            List<DropDownItem> lMouseButtonItems = new List<DropDownItem>()
            {
                new DropDownItem(_screen, i18n.GameControls.MouseButtonLeft, null),
                new DropDownItem(_screen, i18n.GameControls.MouseButtonMiddle, null),
                new DropDownItem(_screen, i18n.GameControls.MouseButtonRight, null),
                new DropDownItem(_screen, i18n.GameControls.MouseButtonX1, null),
                new DropDownItem(_screen, i18n.GameControls.MouseButtonX2, null),
                new DropDownItem(_screen, i18n.GameControls.MouseButtonScrollWheelUp, null),
                new DropDownItem(_screen, i18n.GameControls.MouseButtonScrollWheelDown, null),
            };
            mGameControlPositiveMouseButtonDropDownBox = new DropDownBox(_screen, lMouseButtonItems, 0);
            mGameControlPositiveMouseButtonDropDownBox.ChangeHandler = delegate
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                // Sends the position as the button index. The joystick boxes use the same
                // positive-side index, where it holds a GamePadButtons value instead.
                ProjectPane.Client.SetGameControlButtonIndex(mSelectedGameControl.Id, true, (byte)mGameControlPositiveMouseButtonDropDownBox.SelectedItemIndex);
            };
            // This second list has the same items in the same order, so a position in the negative
            // box means the same button as in the positive box.
            lMouseButtonItems = new List<DropDownItem>();
            lMouseButtonItems.Add(new DropDownItem(_screen, i18n.GameControls.MouseButtonLeft, null));
            lMouseButtonItems.Add(new DropDownItem(_screen, i18n.GameControls.MouseButtonMiddle, null));
            lMouseButtonItems.Add(new DropDownItem(_screen, i18n.GameControls.MouseButtonRight, null));
            lMouseButtonItems.Add(new DropDownItem(_screen, i18n.GameControls.MouseButtonX1, null));
            lMouseButtonItems.Add(new DropDownItem(_screen, i18n.GameControls.MouseButtonX2, null));
            lMouseButtonItems.Add(new DropDownItem(_screen, i18n.GameControls.MouseButtonScrollWheelUp, null));
            lMouseButtonItems.Add(new DropDownItem(_screen, i18n.GameControls.MouseButtonScrollWheelDown, null));
            mGameControlNegativeMouseButtonDropDownBox = new DropDownBox(_screen, lMouseButtonItems, 0);
            mGameControlNegativeMouseButtonDropDownBox.ChangeHandler = delegate
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                ProjectPane.Client.SetGameControlButtonIndex(mSelectedGameControl.Id, false, (byte)mGameControlNegativeMouseButtonDropDownBox.SelectedItemIndex);
            };
            #endregion

            #region Joystick axis
            mGameControlJoystickLabel = new Label(_screen, i18n.GameControls.Joystick, Anchor.Right);
            mGameControlJoystickAxisLabel = new Label(_screen, i18n.GameControls.JoystickAxis, Anchor.Right);
            mGameControlJoystickAxisDeadZoneLabel = new Label(_screen, i18n.GameControls.JoystickAxisDeadZone, Anchor.Right);
            // Accepts integers only, and its text is selected when the box gains focus.
            mGameControlJoystickEditBox = new EditBox(_screen, "", EditBox.IntegerValidator);
            mGameControlJoystickEditBox.FocusHandler = EditBox.SelectAll;
            // One delegate serves both validate and blur. byte.TryParse fails on empty text or
            // outside 0–255, and then nothing is sent: typing 300 leaves the control's joystick
            // index unchanged while the box still shows 300.
            mGameControlJoystickEditBox.ValidateHandler = mGameControlJoystickEditBox.BlurHandler = delegate(EditBox _editBox)
            {
                // The selection is cleared before the guard, so it is cleared even when nothing is
                // sent.
                _editBox.ClearSelection();
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                byte lJoystickIndex;
                if (byte.TryParse(_editBox.Text, out lJoystickIndex))
                {
                    ProjectPane.Client.SetGameControlJoystickIndex(mSelectedGameControl.Id, lJoystickIndex);
                }
            };

            List<DropDownItem> lJoystickAxisItems;
            // Tags 0–5 are the axis indices that are sent. SetupGameControlEditor and
            // OnGameControlJoystickAxisIndexUpdated match on these tags, so an index outside 0–5
            // leaves the previous selection in place.
            lJoystickAxisItems = new List<DropDownItem>()
            {
                new DropDownItem(_screen, i18n.GameControls.LeftStickHorizontal, (byte)0),
                new DropDownItem(_screen, i18n.GameControls.LeftStickVertical, (byte)1),
                new DropDownItem(_screen, i18n.GameControls.RightStickHorizontal, (byte)2),
                new DropDownItem(_screen, i18n.GameControls.RightStickVertical, (byte)3),
                new DropDownItem(_screen, i18n.GameControls.LeftTrigger, (byte)4),
                new DropDownItem(_screen, i18n.GameControls.RightTrigger, (byte)5)
            };
            mGameControlJoystickAxisDropDownBox = new DropDownBox(_screen, lJoystickAxisItems, 0);
            mGameControlJoystickAxisDropDownBox.ChangeHandler = delegate(DropDownBox _dropDownBox)
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                byte lJoystickAxisIndex = (byte)mGameControlJoystickAxisDropDownBox.SelectedItem.Tag;
                ProjectPane.Client.SetGameControlJoystickAxisIndex(mSelectedGameControl.Id, lJoystickAxisIndex);
            };

            mGameControlJoystickAxisDeadZoneEditBox = new EditBox(_screen, "", EditBox.FloatValidator);
            mGameControlJoystickAxisDeadZoneEditBox.FocusHandler = EditBox.SelectAll;
            mGameControlJoystickAxisDeadZoneEditBox.ValidateHandler = mGameControlJoystickAxisDeadZoneEditBox.BlurHandler = delegate(EditBox _editBox)
            {
                _editBox.ClearSelection();
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                float lDeadZone;
                // Parses with the invariant culture and NumberStyles.Float, which allow a sign, a
                // '.' decimal point and an exponent but no thousands separator. So "0.25" and
                // "1e-3" parse, while "0,25" fails and sends nothing.
                if (float.TryParse(_editBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lDeadZone))
                {
                    ProjectPane.Client.SetGameControlJoystickAxisDeadZone(mSelectedGameControl.Id, lDeadZone);
                }
            };
            #endregion
            
            #region Axis
            mGameControlAxisSensitivityLabel = new Label(_screen, i18n.GameControls.AxisSensitivity, Anchor.Right);
            mGameControlAxisGravityLabel = new Label(_screen, i18n.GameControls.AxisGravity, Anchor.Right);
            mGameControlAxisSnapLabel = new Label(_screen, i18n.GameControls.AxisSnap, Anchor.Right);

            mGameControlAxisSensitivityEditBox = new EditBox(_screen, "", EditBox.FloatValidator);
            mGameControlAxisSensitivityEditBox.FocusHandler = EditBox.SelectAll;
            // Follows the same blur/validate and parse rules as the dead zone box. No range is
            // enforced here; any parsed float, including a negative one, is sent.
            mGameControlAxisSensitivityEditBox.ValidateHandler = mGameControlAxisSensitivityEditBox.BlurHandler = delegate(EditBox _editBox)
            {
                _editBox.ClearSelection();
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                float lSensitivity;
                if (float.TryParse(_editBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lSensitivity))
                {
                    ProjectPane.Client.SetGameControlAxisSensitivity(mSelectedGameControl.Id, lSensitivity);
                }
            };
            mGameControlAxisGravityEditBox = new EditBox(_screen, "", EditBox.FloatValidator);
            mGameControlAxisGravityEditBox.FocusHandler = EditBox.SelectAll;
            // Follows the same parse rules and shared blur/validate delegate as the sensitivity
            // box.
            mGameControlAxisGravityEditBox.ValidateHandler = mGameControlAxisGravityEditBox.BlurHandler = delegate(EditBox _editBox)
            {
                _editBox.ClearSelection();
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }
                float lGravity;
                if (float.TryParse(_editBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lGravity))
                {
                    ProjectPane.Client.SetGameControlAxisGravity(mSelectedGameControl.Id, lGravity);
                }
            };

            List<Button> lSnapButtons = new List<Button>();
            // Yes comes first and carries true; No carries false. The editor shows AxisSnap ? 0 :
            // 1, so this order and these tags must agree.
            lSnapButtons.Add(new Button(_screen, i18n.Common.Yes, null, Anchor.Auto, "", true));
            lSnapButtons.Add(new Button(_screen, i18n.Common.No, null, Anchor.Auto, "", false));
            mGameControlAxisSnapButtonSet = new RadioButtonSet(_screen, lSnapButtons, 0, true);
            // Reads the value from the clicked button's Tag rather than its index, then sends it
            // for the selected control.
            mGameControlAxisSnapButtonSet.ClickHandler = delegate(RadioButtonSet _buttonSet, int _iSelectedButtonIndex)
            {
                if (mSelectedGameControl == null || !ProjectPane.Client.IsConnected) { return; }
                bool lSnap = (bool)_buttonSet.Buttons[_iSelectedButtonIndex].Tag;
                ProjectPane.Client.SetGameControlAxisSnap(mSelectedGameControl.Id, lSnap);
            };
            #endregion

            // These labels are used only for Button-type controls, which show a single key or
            // button row.
            mGameControlKeyLabel = new Label(_screen, i18n.GameControls.Key, Anchor.Right);
            mGameControlButtonLabel = new Label(_screen, i18n.GameControls.Button, Anchor.Right);

            // Shown instead of any inputs for a Button-type control whose source is a joystick
            // axis.
            mGameControlNotYetImplementedLabel = new Label(_screen, i18n.Common.NotYetImplemented, Anchor.Right);
            #endregion
        }

        /// <summary>
        /// Builds a new list on each call, so boxes never share items. Every Tag is a
        /// GamePadButtons value cast to byte. That byte is what gets sent and what the selection
        /// lookups compare against, so item order affects only the display.
        /// </summary>
        private List<DropDownItem> CreateJoystickButtonItems(Screen _screen)
        {
            return new List<DropDownItem>()
            {
                new DropDownItem(_screen, i18n.GameControls.DPadUp, (byte)(GamePadButtons.DPadUp)),
                new DropDownItem(_screen, i18n.GameControls.DPadDown, (byte)(GamePadButtons.DPadDown)),
                new DropDownItem(_screen, i18n.GameControls.DPadLeft, (byte)(GamePadButtons.DPadLeft)),
                new DropDownItem(_screen, i18n.GameControls.DPadRight, (byte)(GamePadButtons.DPadRight)),
                
                new DropDownItem(_screen, i18n.GameControls.LeftStick, (byte)(GamePadButtons.LeftStick)),
                new DropDownItem(_screen, i18n.GameControls.LeftThumbstickUp, (byte)(GamePadButtons.LeftThumbstickUp)),
                new DropDownItem(_screen, i18n.GameControls.LeftThumbstickDown, (byte)(GamePadButtons.LeftThumbstickDown)),
                new DropDownItem(_screen, i18n.GameControls.LeftThumbstickRight, (byte)(GamePadButtons.LeftThumbstickRight)),
                new DropDownItem(_screen, i18n.GameControls.LeftThumbstickLeft, (byte)(GamePadButtons.LeftThumbstickLeft)),
                new DropDownItem(_screen, i18n.GameControls.RightStick, (byte)(GamePadButtons.RightStick)),
                new DropDownItem(_screen, i18n.GameControls.RightThumbstickUp, (byte)(GamePadButtons.RightThumbstickUp)),
                new DropDownItem(_screen, i18n.GameControls.RightThumbstickDown, (byte)(GamePadButtons.RightThumbstickDown)),
                new DropDownItem(_screen, i18n.GameControls.RightThumbstickRight, (byte)(GamePadButtons.RightThumbstickRight)),
                new DropDownItem(_screen, i18n.GameControls.RightThumbstickLeft, (byte)(GamePadButtons.RightThumbstickLeft)),
                
                new DropDownItem(_screen, i18n.GameControls.A, (byte)(GamePadButtons.A)),
                new DropDownItem(_screen, i18n.GameControls.B, (byte)(GamePadButtons.B)),
                new DropDownItem(_screen, i18n.GameControls.X, (byte)(GamePadButtons.X)),
                new DropDownItem(_screen, i18n.GameControls.Y, (byte)(GamePadButtons.Y)),
                new DropDownItem(_screen, i18n.GameControls.LeftShoulder, (byte)(GamePadButtons.LeftShoulder)),
                new DropDownItem(_screen, i18n.GameControls.RightShoulder, (byte)(GamePadButtons.RightShoulder)),
                new DropDownItem(_screen, i18n.GameControls.LeftTrigger, (byte)(GamePadButtons.LeftTrigger)),
                new DropDownItem(_screen, i18n.GameControls.RightTrigger, (byte)(GamePadButtons.RightTrigger)),
                new DropDownItem(_screen, i18n.GameControls.Start, (byte)(GamePadButtons.Start)),
                new DropDownItem(_screen, i18n.GameControls.Back, (byte)(GamePadButtons.Back)),
                new DropDownItem(_screen, i18n.GameControls.BigButton, (byte)(GamePadButtons.BigButton))
            };
        }

        /// <summary>
        /// Offers the type's name, such as "Axis" or "Button", as the default in a popup whose
        /// validator rejects spaces. No node is created here; the tree gains one only when
        /// OnGameControlAdded is called for the new control. A null name sends nothing, and the
        /// connection is checked both before opening and inside the callback.
        /// </summary>
        private void AddGameControl(GameControl.ControlType _type)
        {
            if (!ProjectPane.Client.IsConnected || !ProjectPane.HasReceivedGameControlsList) { return; }

            Func<char, bool> lStringValidator = delegate(char _char) { return (_char != ' '); };

            ProjectPane.Manager.EditBoxPopup.Open(i18n.Common.AddGameControl, i18n.Common.Add, _type.ToString(), lStringValidator, 50, delegate(string _strNewName)
            {
                if (_strNewName != null)
                {
                    if (ProjectPane.Client.IsConnected && ProjectPane.HasReceivedGameControlsList)
                    {
                        ProjectPane.Client.AddGameControl(_strNewName, _type);
                    }
                }
            });
        }

        /// <summary>
        /// Sets the selection to null first, so every edit handler returns early, and then empties
        /// the grid. The widgets keep their last values but are no longer shown.
        /// </summary>
        private void ClearGameControlEditor()
        {
            mSelectedGameControl = null;
            mControlGridGroup.Clear();
        }

        /// <summary>
        /// Sets the selection, loads every widget from the control whether or not it will be shown,
        /// and then builds the layout. Because all widgets are filled, a later change of type or
        /// source only needs SetupGameControlGrid for the newly shown rows to hold correct values.
        /// </summary>
        private void SetupGameControlEditor(GameControl _gameControl)
        {
            mSelectedGameControl = _gameControl;

            // Selecting by the enum's numeric value relies on the button and item orders fixed in
            // the constructor.
            mGameControlTypeButtonSet.SelectedButtonIndex = (int)_gameControl.Type;
            mGameControlSourceDropDownBox.SelectedItemIndex = (int)_gameControl.Source;

            mGameControlPositiveKeyBox.Key = _gameControl.PositiveKey;
            mGameControlNegativeKeyBox.Key = _gameControl.NegativeKey;

            // Joystick boxes are matched by Tag. When no item has the stored index, the box keeps
            // whatever it showed for the previously selected control.
            DropDownItem lDropDownItem = mGameControlJoystickPositiveButtonDropDownBox.Items.FirstOrDefault(x => (byte)x.Tag == _gameControl.PositiveButtonIndex);
            if (lDropDownItem != null) { mGameControlJoystickPositiveButtonDropDownBox.SelectedItemIndex = mGameControlJoystickPositiveButtonDropDownBox.Items.IndexOf(lDropDownItem); }
            lDropDownItem = mGameControlJoystickNegativeButtonDropDownBox.Items.FirstOrDefault(x => (byte)x.Tag == _gameControl.NegativeButtonIndex);
            if (lDropDownItem != null) { mGameControlJoystickNegativeButtonDropDownBox.SelectedItemIndex = mGameControlJoystickNegativeButtonDropDownBox.Items.IndexOf(lDropDownItem); }
            // Mouse boxes select by position, clamped to the last item. A stored index of 20 gives
            // Math.Min(6, 20) = 6, the wheel-down item, while an index of 2 shows Right.
            mGameControlPositiveMouseButtonDropDownBox.SelectedItemIndex = Math.Min(mGameControlPositiveMouseButtonDropDownBox.Items.Count - 1, _gameControl.PositiveButtonIndex);
            mGameControlNegativeMouseButtonDropDownBox.SelectedItemIndex = Math.Min(mGameControlNegativeMouseButtonDropDownBox.Items.Count - 1, _gameControl.NegativeButtonIndex);

            mGameControlJoystickEditBox.Text = _gameControl.JoystickIndex.ToString();
            lDropDownItem = mGameControlJoystickAxisDropDownBox.Items.FirstOrDefault(x => (byte)x.Tag == _gameControl.JoystickAxisIndex);
            if (lDropDownItem != null) { mGameControlJoystickAxisDropDownBox.SelectedItemIndex = mGameControlJoystickAxisDropDownBox.Items.IndexOf(lDropDownItem); }
            // The float is widened to double before rounding, which exposes binary noise: 0.1f
            // becomes 0.100000001490116…, and rounding to six places turns it back into 0.1.
            // Invariant formatting keeps a '.', so the text parses again under the same rules as
            // the edit handlers.
            mGameControlJoystickAxisDeadZoneEditBox.Text = Math.Round(_gameControl.JoystickAxisDeadZone, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);

            mGameControlAxisSensitivityEditBox.Text = Math.Round(_gameControl.AxisSensitivity, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            mGameControlAxisGravityEditBox.Text = Math.Round(_gameControl.AxisGravity, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            mGameControlAxisSnapButtonSet.SelectedButtonIndex = (_gameControl.AxisSnap ? 0 : 1);

            SetupGameControlGrid(_gameControl.Type, _gameControl.Source);
        }

        /// <summary>
        /// Rows 0 and 1 always hold the type and the source; the rows after them depend on both
        /// arguments. Clearing comes first, so each widget sits in at most one cell of the current
        /// layout.
        /// </summary>
        private void SetupGameControlGrid(GameControl.ControlType _type, GameControl.ControlSource _source)
        {
            mControlGridGroup.Clear();

            mControlGridGroup.AddChildAt(mGameControlTypeLabel, 0, 0);
            mControlGridGroup.AddChildAt(mGameControlTypeButtonSet, 1, 0);

            mControlGridGroup.AddChildAt(mGameControlSourceLabel, 0, 1);
            mControlGridGroup.AddChildAt(mGameControlSourceDropDownBox, 1, 1);

            switch (_type)
            {
                case GameControl.ControlType.Axis:
                    // The first free row after the source-specific inputs. For Keyboard the keys
                    // take rows 2 and 3 and iLastRow is 4, so sensitivity, gravity and snap land
                    // in rows 4, 5 and 6. For JoystickButton they land in rows 5, 6 and 7.
                    int iLastRow = 0;
                    switch (_source)
                    {
                        case GameControl.ControlSource.Keyboard:
                            mControlGridGroup.AddChildAt(mGameControlPositiveKeyLabel, 0, 2);
                            mControlGridGroup.AddChildAt(mGameControlNegativeKeyLabel, 0, 3);
                            mControlGridGroup.AddChildAt(mGameControlPositiveKeyBox, 1, 2);
                            mControlGridGroup.AddChildAt(mGameControlNegativeKeyBox, 1, 3);
                            iLastRow = 4;
                            break;
                        case GameControl.ControlSource.MouseButton:
                            mControlGridGroup.AddChildAt(mGameControlPositiveButtonLabel, 0, 2);
                            mControlGridGroup.AddChildAt(mGameControlNegativeButtonLabel, 0, 3);
                            mControlGridGroup.AddChildAt(mGameControlPositiveMouseButtonDropDownBox, 1, 2);
                            mControlGridGroup.AddChildAt(mGameControlNegativeMouseButtonDropDownBox, 1, 3);
                            iLastRow = 4;
                            break;

                        case GameControl.ControlSource.JoystickButton:
                            mControlGridGroup.AddChildAt(mGameControlJoystickLabel, 0, 2);
                            mControlGridGroup.AddChildAt(mGameControlJoystickEditBox, 1, 2);
                            mControlGridGroup.AddChildAt(mGameControlPositiveButtonLabel, 0, 3);
                            mControlGridGroup.AddChildAt(mGameControlNegativeButtonLabel, 0, 4);
                            mControlGridGroup.AddChildAt(mGameControlJoystickPositiveButtonDropDownBox, 1, 3);
                            mControlGridGroup.AddChildAt(mGameControlJoystickNegativeButtonDropDownBox, 1, 4);
                            iLastRow = 5;
                            break;

                        // Gets joystick, axis and dead-zone rows only. iLastRow stays 0 here, and
                        // the block below skips this source.
                        case GameControl.ControlSource.JoystickAxis:
                            mControlGridGroup.AddChildAt(mGameControlJoystickLabel, 0, 2);
                            mControlGridGroup.AddChildAt(mGameControlJoystickEditBox, 1, 2);
                            mControlGridGroup.AddChildAt(mGameControlJoystickAxisLabel, 0, 3);
                            mControlGridGroup.AddChildAt(mGameControlJoystickAxisDropDownBox, 1, 3);
                            mControlGridGroup.AddChildAt(mGameControlJoystickAxisDeadZoneLabel, 0, 4);
                            mControlGridGroup.AddChildAt(mGameControlJoystickAxisDeadZoneEditBox, 1, 4);
                            break;

                        // Any other source throws for an Axis control. The Button branch has no
                        // default and leaves only rows 0 and 1.
                        default: throw new NotSupportedException();
                    }

                    if (_source != GameControl.ControlSource.JoystickAxis)
                    {
                        mControlGridGroup.AddChildAt(mGameControlAxisSensitivityLabel, 0, iLastRow + 0);
                        mControlGridGroup.AddChildAt(mGameControlAxisSensitivityEditBox, 1, iLastRow + 0);
                        mControlGridGroup.AddChildAt(mGameControlAxisGravityLabel, 0, iLastRow + 1);
                        mControlGridGroup.AddChildAt(mGameControlAxisGravityEditBox, 1, iLastRow + 1);
                        mControlGridGroup.AddChildAt(mGameControlAxisSnapLabel, 0, iLastRow + 2);
                        mControlGridGroup.AddChildAt(mGameControlAxisSnapButtonSet, 1, iLastRow + 2);
                    }

                    break;

                case GameControl.ControlType.Button:
                    // A Button control uses only the positive-side widgets, shown under the single
                    // Key or Button label.
                    switch (_source)
                    {
                        case GameControl.ControlSource.Keyboard:
                            mControlGridGroup.AddChildAt(mGameControlKeyLabel, 0, 2);
                            mControlGridGroup.AddChildAt(mGameControlPositiveKeyBox, 1, 2);
                            break;
                        case GameControl.ControlSource.MouseButton:
                            mControlGridGroup.AddChildAt(mGameControlButtonLabel, 0, 2);
                            mControlGridGroup.AddChildAt(mGameControlPositiveMouseButtonDropDownBox, 1, 2);
                            break;

                        case GameControl.ControlSource.JoystickButton:
                            mControlGridGroup.AddChildAt(mGameControlJoystickLabel, 0, 2);
                            mControlGridGroup.AddChildAt(mGameControlJoystickEditBox, 1, 2);
                            mControlGridGroup.AddChildAt(mGameControlButtonLabel, 0, 3);
                            mControlGridGroup.AddChildAt(mGameControlJoystickPositiveButtonDropDownBox, 1, 3);
                            break;

                        case GameControl.ControlSource.JoystickAxis:
                            // No inputs exist for this combination, so only the label is shown in
                            // row 2.
                            mControlGridGroup.AddChildAt(mGameControlNotYetImplementedLabel, 0, 2);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Replaces the whole tree. The wheel is hidden and the nodes, map and editor are cleared,
        /// then one node is added per control in collection order. An empty collection leaves an
        /// empty tree with no selection.
        /// </summary>
        public void OnGameControlsListReceived(ICollection<GameControl> _lGameControls)
        {
            HideSpinningWheel();
            ClearGameControls();
            foreach (GameControl lGameControl in _lGameControls)
            {
                OnGameControlAdded(lGameControl);
            }
        }

        /// <summary>
        /// The node's Tag is the control itself, which the select handler and action buttons cast
        /// back. Assigning through the indexer, not Add, means an Id already in the map is
        /// overwritten instead of throwing.
        /// </summary>
        public void OnGameControlAdded(GameControl _newGameControl)
        {
            TreeViewNode lNode = new TreeViewNode(mTreeView, _newGameControl.Name, (_newGameControl.Type == GameControl.ControlType.Axis ? mGameControlAxisIcon : mGameControlButtonIcon), _newGameControl);
            maTreeViewNodesByGameControlId[_newGameControl.Id] = lNode;

            mTreeView.Nodes.Add(lNode);
        }

        /// <summary>
        /// The Id must be in the map; otherwise the indexer throws KeyNotFoundException. The editor
        /// is cleared before the node is removed, so the selection does not keep pointing at a
        /// removed control.
        /// </summary>
        public void OnGameControlRemoved(ushort _uiGameControlId)
        {
            TreeViewNode lNode = maTreeViewNodesByGameControlId[_uiGameControlId];

            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                ClearGameControlEditor();
            }

            mTreeView.Nodes.Remove(lNode);
            maTreeViewNodesByGameControlId.Remove(_uiGameControlId);
        }

        /// <summary>
        /// The Id must be in the map. The insert index applies after removal: with nodes A, B, C,
        /// moving A to index 2 first leaves B, C and then appends A, giving B, C, A.
        /// </summary>
        public void OnGameControlReordered(ushort _uiGameControlId, int _iInsertIndex)
        {
            TreeViewNode lNode = maTreeViewNodesByGameControlId[_uiGameControlId];

            mTreeView.Nodes.Remove(lNode);
            mTreeView.Nodes.Insert(_iInsertIndex, lNode);
        }

        /// <summary>
        /// Only the node text changes; the editor grid has no name field to refresh.
        /// </summary>
        public void OnGameControlNameUpdated(ushort _uiGameControlId, string _strName)
        {
            TreeViewNode lNode = maTreeViewNodesByGameControlId[_uiGameControlId];
            lNode.Text = _strName;
        }

        /// <summary>
        /// Updates the icon for any control. The type buttons and grid are refreshed only for the
        /// selected control, keeping its current source.
        /// </summary>
        public void OnGameControlTypeUpdated(ushort _uiGameControlId, GameControl.ControlType _type)
        {
            TreeViewNode lNode = maTreeViewNodesByGameControlId[_uiGameControlId];
            lNode.Icon = (_type == GameControl.ControlType.Axis ? mGameControlAxisIcon : mGameControlButtonIcon);

            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                mGameControlTypeButtonSet.SelectedButtonIndex = (int)_type;
                SetupGameControlGrid(_type, mSelectedGameControl.Source);
            }
        }

        /// <summary>
        /// The tree does not show the source, so only the selected control's editor is touched. The
        /// dropdown is set by the source's numeric value and the grid is rebuilt with the current
        /// type.
        /// </summary>
        public void OnGameControlSourceUpdated(ushort _uiGameControlId, GameControl.ControlSource _source)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                mGameControlSourceDropDownBox.SelectedItemIndex = (int)_source;
                SetupGameControlGrid(mSelectedGameControl.Type, _source);
            }
        }

        /// <summary>
        /// Updates the box chosen by _bPositive, and only for the selected control.
        /// </summary>
        public void OnGameControlKeyUpdated(ushort _uiGameControlId, bool _bPositive, Keys _key)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                if (_bPositive)
                {
                    mGameControlPositiveKeyBox.Key = _key;
                }
                else
                {
                    mGameControlNegativeKeyBox.Key = _key;
                }
            }
        }

        /// <summary>
        /// Updates both the joystick and the mouse box for that side, because the two sources share
        /// one button index. The joystick box matches by Tag and keeps its old choice when nothing
        /// matches; the mouse box clamps to its last item.
        /// </summary>
        public void OnGameControlButtonIndexUpdated(ushort _uiGameControlId, bool _bPositive, byte _uiButtonIndex)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                if (_bPositive)
                {
                    DropDownItem lDropDownItem = mGameControlJoystickPositiveButtonDropDownBox.Items.FirstOrDefault(x => (byte)x.Tag == _uiButtonIndex);
                    if (lDropDownItem != null) { mGameControlJoystickPositiveButtonDropDownBox.SelectedItemIndex = mGameControlJoystickPositiveButtonDropDownBox.Items.IndexOf(lDropDownItem); }
                    mGameControlPositiveMouseButtonDropDownBox.SelectedItemIndex = Math.Min(mGameControlPositiveMouseButtonDropDownBox.Items.Count - 1, _uiButtonIndex);
                }
                else
                {
                    DropDownItem lDropDownItem = mGameControlJoystickNegativeButtonDropDownBox.Items.FirstOrDefault(x => (byte)x.Tag == _uiButtonIndex);
                    if (lDropDownItem != null) { mGameControlJoystickNegativeButtonDropDownBox.SelectedItemIndex = mGameControlJoystickNegativeButtonDropDownBox.Items.IndexOf(lDropDownItem); }
                    mGameControlNegativeMouseButtonDropDownBox.SelectedItemIndex = Math.Min(mGameControlNegativeMouseButtonDropDownBox.Items.Count - 1, _uiButtonIndex);
                }
            }
        }

        /// <summary>
        /// Written as plain text; the value is parsed again only when the box is validated or loses
        /// focus.
        /// </summary>
        public void OnGameControlJoystickIndexUpdated(ushort _uiGameControlId, byte _uiJoystickIndex)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                mGameControlJoystickEditBox.Text = _uiJoystickIndex.ToString();
            }
        }

        /// <summary>
        /// Matches by Tag as in SetupGameControlEditor; an index without an item leaves the
        /// selection unchanged.
        /// </summary>
        public void OnGameControlJoystickAxisIndexUpdated(ushort _uiGameControlId, byte _uiJoystickAxisIndex)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                DropDownItem lDropDownItem = mGameControlJoystickAxisDropDownBox.Items.FirstOrDefault(x => (byte)x.Tag == _uiJoystickAxisIndex);
                if (lDropDownItem != null) { mGameControlJoystickAxisDropDownBox.SelectedItemIndex = mGameControlJoystickAxisDropDownBox.Items.IndexOf(lDropDownItem); }
            }
        }

        /// <summary>
        /// Uses the same six-place rounding and invariant formatting as SetupGameControlEditor, so
        /// a value shown after an update reads the same as one shown on selection.
        /// </summary>
        public void OnGameControlJoystickAxisDeadZoneUpdated(ushort _uiGameControlId, float _fDeadZone)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                mGameControlJoystickAxisDeadZoneEditBox.Text = Math.Round(_fDeadZone, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
        }

        /// <summary>
        /// Rounded and formatted as in SetupGameControlEditor, so the text parses again in the
        /// box's own handler.
        /// </summary>
        public void OnGameControlAxisSensitivityUpdated(ushort _uiGameControlId, float _fSensitivity)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                mGameControlAxisSensitivityEditBox.Text = Math.Round(_fSensitivity, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
        }

        /// <summary>
        /// Rounded and formatted the same way as sensitivity.
        /// </summary>
        public void OnGameControlAxisGravityUpdated(ushort _uiGameControlId, float _fGravity)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                mGameControlAxisGravityEditBox.Text = Math.Round(_fGravity, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
        }

        /// <summary>
        /// Index 0 is Yes and index 1 is No, matching the button order built in the constructor.
        /// </summary>
        public void OnGameControlAxisSnapUpdated(ushort _uiGameControlId, bool _bSnap)
        {
            if (mSelectedGameControl != null && mSelectedGameControl.Id == _uiGameControlId)
            {
                mGameControlAxisSnapButtonSet.SelectedButtonIndex = (_bSnap ? 0 : 1);
            }
        }

        /// <summary>
        /// Empties the tree, the map and the editor together, so none of them refers to a control
        /// the others have dropped.
        /// </summary>
        public void ClearGameControls()
        {
            mTreeView.Nodes.Clear();
            maTreeViewNodesByGameControlId.Clear();
            ClearGameControlEditor();
        }

        /// <summary>
        /// The Parent check makes repeated calls harmless: the wheel is reset and attached only if
        /// it is not already in the left pane.
        /// </summary>
        public void ShowSpinningWheel()
        {
            if (mSpinningWheel.Parent == null)
            {
                mSpinningWheel.Reset();
                mLeftPane.AddChild(mSpinningWheel);
            }
        }

        /// <summary>
        /// Detaches the wheel only while it is attached, so a call while it is hidden, such as one
        /// from OnGameControlsListReceived, does nothing.
        /// </summary>
        public void HideSpinningWheel()
        {
            if (mSpinningWheel.Parent != null)
            {
                mLeftPane.RemoveChild(mSpinningWheel);
            }
        }
    }
}
