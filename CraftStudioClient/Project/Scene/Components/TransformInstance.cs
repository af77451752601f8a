/*
 * Builds and runs the inspector UI for a scene node's transform. A row of three mode buttons picks
 * which of three edit groups (position, orientation, scale) is shown. The groups' edit boxes
 * display the component's values and send edited values back through the scene tab. The scene
 * tab's ActiveTransformMode is the shared state: button clicks set it, and UpdateTransformMode
 * reads it to sync the buttons and the visible group. BuildUI attaches the widgets and refreshes
 * all nine boxes from the component, while ClearUI detaches them so a later BuildUI can attach
 * them again.
 */
using System;
using System.Collections.Generic;
using CraftStudioCommon.ProjectData.Components;
using NuclearWinter.UI;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon.Serialization;
using CraftStudioCommon;
using CraftStudioCommon.Xna;
using CraftStudioCommon.ProjectData;
using NuclearWinter;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using CraftStudio.Panes;
using System.Globalization;
using CraftStudioCommon.Network;

namespace CraftStudio.Project.Scene.Components
{
    [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = false)]
    class TransformInstance : ComponentInstance
    {
        /// <summary>
        /// Transform data being shown. Edit boxes are filled from it, and edited values are
        /// compared with it before any change is requested.
        /// </summary>
        private CraftStudioCommon.ProjectData.Components.Transform mComponent;
        private Texture2D mPositionIconTex, mAngleIconTex, mScaleIconTex;

        private RadioButtonSet mTransformButtonSet;
        private Dictionary<TransformMode, Group> maTransformGroups;
        /// <summary>
        /// Three boxes per group, filled by the group builder. Index 0, 1 and 2 hold X, Y and Z.
        /// </summary>
        private EditBox[] maPositionEditBoxes, maOrientationEditBoxes, maScaleEditBoxes;
        private Group mTransformGroupContainer;

        public TransformInstance(SceneNodeInstance _nodeInstance, CraftStudioCommon.ProjectData.Components.Transform _component)
            : base(_nodeInstance)
        {
            var screen = NodeInstance.SceneTab.NotebookTab.Screen;

            var p = NodeInstance.SceneTab.ProjectPane;

            mComponent = _component;
            mPositionIconTex = p.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/PositionIcon");
            mAngleIconTex = p.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/AngleIcon");
            mScaleIconTex = p.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/ScaleIcon");

            var transformModeButtons = new List<Button>();
            // The button order Position, Orientation, Scale must match the indices 0, 1 and 2 used
            // in UpdateTransformMode. Each tooltip appends the current keyboard shortcut, and each
            // Tag carries its TransformMode.
            transformModeButtons.Add(new Button(screen, "", mPositionIconTex, Anchor.Left, CraftStudio.i18n.Common.Position + p.Manager.Game.Settings.Controls.GetShortcutInfo(p.Manager.Game.Settings.Controls.PositionKey), TransformMode.Position));
            transformModeButtons.Add(new Button(screen, "", mAngleIconTex, Anchor.Left, CraftStudio.i18n.Common.Orientation + p.Manager.Game.Settings.Controls.GetShortcutInfo(p.Manager.Game.Settings.Controls.OrientationKey), TransformMode.Orientation));
            transformModeButtons.Add(new Button(screen, "", mScaleIconTex, Anchor.Left, CraftStudio.i18n.Common.Stretch + p.Manager.Game.Settings.Controls.GetShortcutInfo(p.Manager.Game.Settings.Controls.StretchKey), TransformMode.Scale));
            mTransformButtonSet = new RadioButtonSet(screen, transformModeButtons, true);
            // A click only sets the scene tab's mode from the button's Tag. The swap of the
            // visible group is done by UpdateTransformMode.
            mTransformButtonSet.ClickHandler = (_set, _iSelectedButtonIndex) =>
            {
                NodeInstance.SceneTab.ActiveTransformMode = (TransformMode)mTransformButtonSet.Buttons[_iSelectedButtonIndex].Tag;
            };
            mTransformButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, screen.Style.DefaultButtonHeight);

            // One group per mode, each with three float-validated boxes wired to the matching
            // change handler. The boxes come back through the out arrays.
            maTransformGroups = new Dictionary<TransformMode, Group>();
            {
                var group = CreateTransformGroup(mPositionIconTex, CraftStudio.i18n.Common.Position, 3, EditBox.FloatValidator, OnChangePosition, out maPositionEditBoxes);
                maTransformGroups[TransformMode.Position] = group;
            }
            {
                var group = CreateTransformGroup(mAngleIconTex, CraftStudio.i18n.Common.Orientation, 3, EditBox.FloatValidator, OnChangeAngle, out maOrientationEditBoxes);
                maTransformGroups[TransformMode.Orientation] = group;
            }
            {
                var group = CreateTransformGroup(mScaleIconTex, CraftStudio.i18n.Common.Stretch, 3, EditBox.FloatValidator, OnChangeScale, out maScaleEditBoxes);
                maTransformGroups[TransformMode.Scale] = group;
            }
            mTransformGroupContainer = new Group(screen);
            // Placed directly below the button row and 70 pixels tall. It is filled with the
            // active mode's group by UpdateTransformMode.
            mTransformGroupContainer.AnchoredRect = AnchoredRect.CreateTopAnchored(0, screen.Style.DefaultButtonHeight, 0, 70);
        }

        /// <summary>
        /// Syncs the radio buttons and the shown group to the scene tab's ActiveTransformMode,
        /// which the click handler and other code may set.
        /// </summary>
        public void UpdateTransformMode()
        {
            // Transform mode
            if (NodeInstance.SceneTab.ActiveTransformMode == TransformMode.Position)
            {
                mTransformButtonSet.SelectedButtonIndex = 0;
            }
            else if(NodeInstance.SceneTab.ActiveTransformMode == TransformMode.Orientation)
            {
                mTransformButtonSet.SelectedButtonIndex = 1;
            }
            else if(NodeInstance.SceneTab.ActiveTransformMode == TransformMode.Scale)
            {
                mTransformButtonSet.SelectedButtonIndex = 2;
            }

            // Clearing first keeps exactly one group in the container. The lookup only has entries
            // for Position, Orientation and Scale.
            mTransformGroupContainer.Clear();
            mTransformGroupContainer.AddChild(maTransformGroups[NodeInstance.SceneTab.ActiveTransformMode]);
        }

        public override void BuildUI(Group _group)
        {
            // Run first so the container already holds the active group when it is attached below.
            UpdateTransformMode();

            _group.Height = 110;

            _group.AddChild(mTransformButtonSet);
            _group.AddChild(mTransformGroupContainer);

            // Refreshes all three groups, not only the visible one, so switching mode later shows
            // current values.
            UpdatePositionEditBoxes();
            UpdateOrientationEditBoxes();
            UpdateScaleEditBoxes();
        }

        public override void ClearUI()
        {
            // Detaching by clearing Parent lets the same widgets be added to another group on the
            // next BuildUI.
            mTransformButtonSet.Parent = null;
            mTransformGroupContainer.Parent = null;
        }
        
        public override void Update(float _fElapsedTime)
        {

        }

        public override void Draw()
        {

        }

        public override void ApplyMessage(bool _bIsAck, NetBuffer _msg)
        {

        }

        public void UpdatePositionEditBoxes()
        {
            // Rounded half away from zero to six decimals and printed with the invariant culture,
            // so the separator is always a dot. For example, 1.23456789 shows as 1.234568.
            maPositionEditBoxes[0].Text = Math.Round(mComponent.Position.X, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maPositionEditBoxes[1].Text = Math.Round(mComponent.Position.Y, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maPositionEditBoxes[2].Text = Math.Round(mComponent.Position.Z, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public void UpdateOrientationEditBoxes()
        {
            // Shown to two decimals, so 44.999 displays as 45. Values typed here are read back as
            // degrees by GetParsedOrientationFromFields.
            var angles = mComponent.Orientation.ToEulerAngles();
            maOrientationEditBoxes[0].Text = Math.Round(angles.X, 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maOrientationEditBoxes[1].Text = Math.Round(angles.Y, 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maOrientationEditBoxes[2].Text = Math.Round(angles.Z, 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public void UpdateScaleEditBoxes()
        {
            maScaleEditBoxes[0].Text = Math.Round(mComponent.Scale.X, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maScaleEditBoxes[1].Text = Math.Round(mComponent.Scale.Y, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maScaleEditBoxes[2].Text = Math.Round(mComponent.Scale.Z, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        private void OnChangePosition(EditBox _editBox)
        {
            // Clears the box's selection. A change is only requested when the tab allows editing
            // and the parsed value differs from the component, so re-confirming an unchanged box
            // sends nothing.
            _editBox.ClearSelection();
            if (NodeInstance.SceneTab.CanEditAsset)
            {
                Vector3 v = GetParsedPositionFromFields();
                if (v != mComponent.Position)
                {
                    NodeInstance.SceneTab.SetSelectedNodePosition(v);
                }
            }
        }

        private Vector3 GetParsedPositionFromFields()
        {
            float x, y, z;
            // A field that fails to parse leaves its out value at 0, so empty or malformed text
            // becomes 0 on that axis. With these number styles and the invariant culture, text
            // like "1,5" does not parse.
            float.TryParse(maPositionEditBoxes[0].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            float.TryParse(maPositionEditBoxes[1].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            float.TryParse(maPositionEditBoxes[2].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out z);
            return new Vector3(x,y,z);
        }

        private void OnChangeAngle(EditBox _editBox)
        {
            _editBox.ClearSelection();
            if (NodeInstance.SceneTab.CanEditAsset)
            {
                Quaternion q = GetParsedOrientationFromFields();
                // Compared by exact quaternion equality, so any parsed difference, however small,
                // triggers a change request.
                if (q != mComponent.Orientation)
                {
                    NodeInstance.SceneTab.SetSelectedNodeOrientation(q);
                }
            }
        }

        private Quaternion GetParsedOrientationFromFields()
        {
            float x, y, z;
            float.TryParse(maOrientationEditBoxes[0].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            float.TryParse(maOrientationEditBoxes[1].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            float.TryParse(maOrientationEditBoxes[2].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out z);
            // Box X is pitch, Y is yaw and Z is roll, each converted from degrees. For example, 0,
            // 90, 0 gives a 90° turn about the up axis.
            return Quaternion.CreateFromYawPitchRoll(MathHelper.ToRadians(y), MathHelper.ToRadians(x), MathHelper.ToRadians(z));
        }

        private void OnChangeScale(EditBox _editBox)
        {
            _editBox.ClearSelection();
            if (NodeInstance.SceneTab.CanEditAsset)
            {
                Vector3 v = GetParsedScaleFromFields();
                // Same flow as position, so a scale box that fails to parse contributes 0 on that
                // axis.
                if (v != mComponent.Scale)
                {
                    NodeInstance.SceneTab.SetSelectedNodeScale(v);
                }
            }
        }

        private Vector3 GetParsedScaleFromFields()
        {
            float x, y, z;
            float.TryParse(maScaleEditBoxes[0].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            float.TryParse(maScaleEditBoxes[1].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            float.TryParse(maScaleEditBoxes[2].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out z);
            return new Vector3(x, y, z);
        }
    }
}
