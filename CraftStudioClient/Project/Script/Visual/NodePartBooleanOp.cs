/*
 * Operator hole of a visual script node that lets the user choose between an "and" and an "or"
 * operator from a drop-down. A selection change sends the chosen tag to the editor and marks the
 * part as waiting for acknowledgement. OnValueUpdated uses that flag to skip echoes of its own
 * change while still applying values from elsewhere. Layout, update, hit testing and drawing are
 * forwarded to the drop-down, which is laid out 10 pixels wider than the part on each side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuclearWinter.UI;

using Microsoft.Xna.Framework;

using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartBooleanOp : NodePart
    {
        private DropDownBox mDropDownBox;
        /// <summary>
        /// Set after this part sends a value; only an update not flagged as this client's own
        /// clears it.
        /// </summary>
        private bool mbWaitingForValueAck = false;

        public NodePartBooleanOp(VisualScriptEditor _editor, byte _uiHoleIndex, string _strOpType)
            : base(_editor, _uiHoleIndex)
        {
            var items = new List<DropDownItem>
            {
                new DropDownItem(Screen, i18n.VisualScripting.BooleanOpAnd, "and"),
                new DropDownItem(Screen, i18n.VisualScripting.BooleanOpOr, "or")
            };
            // An unknown operator tag leaves the first item, "and", selected.
            int iSelectedItemIndex = 0;
            int iItemIndex = 0;
            foreach (var item in items)
            {
                if ((string)item.Tag == _strOpType)
                {
                    iSelectedItemIndex = iItemIndex;
                    break;
                }

                iItemIndex++;
            }

            mDropDownBox = new DropDownBox(Screen, items, iSelectedItemIndex);
            mDropDownBox.Parent = this;
            mDropDownBox.ButtonFrame = null;
            mDropDownBox.ChangeHandler = (e) => 
            {
                string strBooleanOpType = (string)mDropDownBox.SelectedItem.Tag;
                NodeWidget node = (NodeWidget)Parent;
                node.Editor.SetNodeHoleValue(node.Node.NodeId, HoleIndex, ScriptNodeHoleType.BooleanOp, strBooleanOpType);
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
            string strValue = (string)_value;
            // First throws InvalidOperationException if no item carries the received tag.
            mDropDownBox.SelectedItemIndex = mDropDownBox.Items.IndexOf(mDropDownBox.Items.First(x => (string)x.Tag == strValue));
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);

            Rectangle childRect = LayoutRect;
            // Example: with a layout rect 60 pixels wide at X 100, the drop-down spans X 90 to
            // 170, which matches the 20 pixels taken off in ComputeEmptyContentSize.
            childRect.Offset(new Point(-10, 0));
            childRect.Width += 2 * 10;
            mDropDownBox.DoLayout(childRect);
        }

        public override void Update(float _fElapsedTime)
        {
            mDropDownBox.Update(_fElapsedTime);

            base.Update(_fElapsedTime);
        }

        public override Widget HitTest(Point _point)
        {
            return mDropDownBox.HitTest(_point) ?? base.HitTest(_point);
        }

        protected override void ComputeEmptyContentSize()
        {
            var font = Screen.Style.MediumFont;
            ContentWidth = mDropDownBox.ContentWidth - 2 * 10;
            ContentHeight = 0;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            mDropDownBox.DrawWithOffset(_pOffset);

            base.DrawWithOffset(_pOffset);
        }
    }
}
