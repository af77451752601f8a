/*
 * Edits a raw boolean hole of a visual script node through a checkbox labelled with the localized
 * true or false text. A user toggle sends the new value through the parent node widget's editor
 * and marks the part as awaiting an acknowledgment. While that mark is set, OnValueUpdated ignores
 * updates flagged as the part's own, and any other update clears the mark and overwrites the
 * checkbox.
 */
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using CraftStudioCommon.ProjectData;
using CraftStudio.i18n;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartBooleanValue : NodePart
    {
        private bool mbValue;
        /// <summary>
        /// Set after a local toggle; it stays set through every update flagged as this part's own
        /// and is cleared only by an update without that flag.
        /// </summary>
        private bool mbWaitingForValueAck;

        private CheckBox mCheckBox;

        public NodePartBooleanValue (VisualScriptEditor _editor, byte _uiHoleIndex, bool _bValue)
            : base (_editor, _uiHoleIndex)
        {
            mbValue = _bValue;
            mCheckBox = new CheckBox (Screen, mbValue ? VisualScripting.BooleanTrue : VisualScripting.BooleanFalse);
            mCheckBox.CheckState = mbValue ? CheckBoxState.Checked : CheckBoxState.Unchecked;
            mCheckBox.Parent = this;

            mCheckBox.ChangeHandler = (CheckBox _checkBox, CheckBoxState _state) =>
                {
                    mbValue = _state == CheckBoxState.Checked;
                    mCheckBox.Text = mbValue ? VisualScripting.BooleanTrue : VisualScripting.BooleanFalse;

                    // The parent is cast to NodeWidget, so this part must be hosted directly by a
                    // NodeWidget when the box is toggled.
                    var nodeWidget = (NodeWidget) Parent;
                    nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.Raw_Boolean, mbValue);
                    mbWaitingForValueAck = true;
                };

            UpdateContentSize();
        }

        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            if (mbWaitingForValueAck && _bUpdatedByMe)
            {
                return;
            }

            mbWaitingForValueAck = false;
            mbValue = (bool) _value;
            mCheckBox.CheckState = (bool) _value ? CheckBoxState.Checked : CheckBoxState.Unchecked;
            mCheckBox.Text = mbValue ? VisualScripting.BooleanTrue : VisualScripting.BooleanFalse;
        }

        public override void DoLayout (Rectangle _rect)
        {
            base.DoLayout (_rect);

            // The checkbox starts 5 pixels left of the part and ends 10 pixels past its right
            // edge, while ComputeEmptyContentSize reserves 10 pixels less than the checkbox width.
            var checkBoxRect = LayoutRect;
            checkBoxRect.Offset(new Point(-5, 0));
            checkBoxRect.Width += 15;
            mCheckBox.DoLayout (checkBoxRect);
        }

        public override Widget HitTest (Point _point)
        {
            var checkBoxHitTest = mCheckBox.HitTest (_point);
            if (checkBoxHitTest != null)
            {
                return checkBoxHitTest;
            }

            return base.HitTest (_point);
        }

        protected override void ComputeEmptyContentSize ()
        {
            ContentWidth = mCheckBox.ContentWidth - 10;
        }

        public override void DrawWithOffset (Point _pOffset)
        {
            mCheckBox.DrawWithOffset (_pOffset);

            base.DrawWithOffset (_pOffset);
        }
    }
}
