/*
 * Provides visual-script node parts that edit a node hole with a drop-down: one over a
 * caller-given list of string choices, one over the four arithmetic operators. Picking an item
 * sends its tag to the editor through SetNodeHoleValue and marks the part as waiting for
 * acknowledgement. OnValueUpdated skips the echo of the part's own change while waiting, and
 * otherwise selects the item whose tag matches the incoming value. Layout makes the drop-down
 * overhang the part by 10 pixels on each side, and the reported content width is 20 less to match.
 * The string part can also host a node piece widget in its hole, which then replaces the drop-down
 * for drawing and hit-testing.
 */
using System;
using System.Collections.Generic;
using CraftStudioCommon.ProjectData;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using System.Linq;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartStringDropDownBox : NodePart
    {
        /// <summary>
        /// True only for the ScriptNodeHoleString constructor; chooses between sending and reading
        /// values as a NodePiece hole holding a ScriptNodeHoleString or as a plain String hole.
        /// </summary>
        bool mbAcceptsNodePiece;
        DropDownBox mDropDownBox;
        bool mbWaitingForValueAck;

        public override bool AcceptsNodePiece { get { return mbAcceptsNodePiece; } }

        /// <summary>
        /// Chains to the string constructor, which sets the flag false, and only then sets it true;
        /// the change handler reads the flag when it runs, so it sees true.
        /// </summary>
        public NodePartStringDropDownBox(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleString _holeValue, params KeyValuePair<string, string>[] _aItems) : this(_editor, _uiHoleIndex, _holeValue.RawValue, _aItems)
        {
            mbAcceptsNodePiece = true;
        }
        public NodePartStringDropDownBox(VisualScriptEditor _editor, byte _uiHoleIndex, string _strValue, params KeyValuePair<string, string>[] _aItems) : base(_editor, _uiHoleIndex)
        {
            mbAcceptsNodePiece = false;
            List<DropDownItem> items = new List<DropDownItem>();
            foreach (var pair in _aItems)
            {
                items.Add(new DropDownItem(Screen, pair.Key, pair.Value));
            }
            // Selects the item whose tag equals the given value; a value matching no tag falls
            // back to the first item.
            int iItemIndex = items.FindIndex(x => (string)x.Tag == _strValue);
            if (iItemIndex == -1)
            {
                iItemIndex = 0;
            }
            mDropDownBox = new DropDownBox(Screen, items, iItemIndex);
            mDropDownBox.Parent = this;
            mDropDownBox.ButtonFrame = null;

            mDropDownBox.ChangeHandler = (DropDownBox _dropDownBox) =>
            {
                string strNewValue = (string)mDropDownBox.SelectedItem.Tag;
                NodeWidget parent = (NodeWidget)Parent;

                if (mbAcceptsNodePiece)
                {
                    // The node-piece form wraps the tag in a ScriptNodeHoleString, the same type
                    // OnValueUpdated casts to for this form.
                    parent.Editor.SetNodeHoleValue(parent.Node.NodeId, HoleIndex, ScriptNodeHoleType.NodePiece, new ScriptNodeHoleString { RawValue = strNewValue });
                }
                else
                {
                    parent.Editor.SetNodeHoleValue(parent.Node.NodeId, HoleIndex, ScriptNodeHoleType.String, strNewValue);
                }
                // Set after sending so the echo of this change is skipped in OnValueUpdated.
                mbWaitingForValueAck = true;
            };

            UpdateContentSize();
        }

        public override void SetNodePieceWidget(BaseNodeWidget _nodeWidget)
        {
            base.SetNodePieceWidget(_nodeWidget);
            // The drop-down is detached while a node piece fills the hole and reattached to this
            // part when the piece is removed.
            mDropDownBox.Parent = NodePieceWidget == null ? this : null;
        }

        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            // While waiting, updates flagged as this client's own are skipped and the flag stays
            // set; any other update clears it below.
            if (mbWaitingForValueAck && _bUpdatedByMe)
            {
                return;
            }
            string strValue;
            if (mbAcceptsNodePiece)
            {
                strValue = ((ScriptNodeHoleString)_value).RawValue;
            }
            else
            {
                strValue = (string)_value;
            }
            mbWaitingForValueAck = false;
            // First throws when no item carries the tag, so incoming values must be one of the
            // tags; unlike the constructor there is no fallback to the first item.
            mDropDownBox.SelectedItemIndex = mDropDownBox.Items.IndexOf(mDropDownBox.Items.First(x => (string)x.Tag == strValue));
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            var layoutRect = LayoutRect;
            // Shifts the box 10 pixels left and widens it by 20, so it overhangs the part by 10 on
            // each side.
            layoutRect.Offset(new Point(-10, 0));
            layoutRect.Width += 20;
            mDropDownBox.DoLayout(layoutRect);
        }

        public override void Update(float _fElapsedTime)
        {
            mDropDownBox.Update(_fElapsedTime);
            base.Update(_fElapsedTime);
        }

        public override Widget HitTest(Point _point)
        {
            if (NodePieceWidget != null)
            {
                return base.HitTest(_point);
            }
            // The drop-down gets the point first; the part's own hit test is used only when it
            // returns null.
            return mDropDownBox.HitTest(_point) ?? base.HitTest(_point);
        }

        protected override void ComputeEmptyContentSize()
        {
            // 20 less than the drop-down's width, cancelling the 20 DoLayout adds.
            ContentWidth = mDropDownBox.ContentWidth - 20;
            ContentHeight = 0;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            // Draws either the drop-down or the node piece occupying the hole, never both.
            if (NodePieceWidget == null)
            {
                mDropDownBox.DrawWithOffset(_pOffset);
            }
            else
            {
                NodePieceWidget.DrawWithOffset(_pOffset);
            }
            base.DrawWithOffset(_pOffset);
        }
    }

    /// <summary>
    /// Same drop-down behaviour, fixed to the four arithmetic operators and always sent as a plain
    /// String hole.
    /// </summary>
    class NodePartBigFourOp : NodePart
    {
        DropDownBox mDropDownBox;
        bool mbWaitingForValueAck;

        public NodePartBigFourOp(VisualScriptEditor _editor, byte _uiHoleIndex, string _strOpType) : base(_editor, _uiHoleIndex)
        {
            // Labels are display symbols; tags hold the operator characters that are sent and
            // matched, e.g. the × item stores *.
            List<DropDownItem> items = new List<DropDownItem>
            {
                new DropDownItem(Screen, "+", "+"),
                new DropDownItem(Screen, "-", "-"),
                new DropDownItem(Screen, "×", "*"),
                new DropDownItem(Screen, "÷", "/")
            };
            // An operator matching no tag leaves index 0, the + item.
            int iItemIndex = 0;
            int iItemNumber = 0;
            foreach (var item in items)
            {
                if ((string)item.Tag == _strOpType)
                {
                    iItemIndex = iItemNumber;
                    break;
                }
                iItemNumber++;
            }
            mDropDownBox = new DropDownBox(Screen, items, iItemIndex);
            mDropDownBox.Parent = this;
            mDropDownBox.ButtonFrame = null;

            mDropDownBox.ChangeHandler = (DropDownBox _dropDownBox) =>
            {
                string strNewValue = (string)mDropDownBox.SelectedItem.Tag;
                NodeWidget parent = (NodeWidget)Parent;
                parent.Editor.SetNodeHoleValue(parent.Node.NodeId, HoleIndex, ScriptNodeHoleType.String, strNewValue);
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
            // Same rule as the string part: the value must match a tag, or First throws.
            mDropDownBox.SelectedItemIndex = mDropDownBox.Items.IndexOf(mDropDownBox.Items.First(x => (string)x.Tag == strValue));
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            var layoutRect = LayoutRect;
            layoutRect.Offset(new Point(-10, 0));
            layoutRect.Width += 20;
            mDropDownBox.DoLayout(layoutRect);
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
            ContentWidth = mDropDownBox.ContentWidth - 20;
            ContentHeight = 0;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            mDropDownBox.DrawWithOffset(_pOffset);
            base.DrawWithOffset(_pOffset);
        }
    }
}
