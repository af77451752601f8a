/*
 * Hosts an inline box for a string value in a visual-script node. Edits are sent to the editor as
 * ScriptNodeHoleString values whose RawValue is the complete new text, and any character is
 * accepted. The hole also accepts a node piece. While one is plugged in, the edit box is detached,
 * and the piece takes over hit testing and drawing. Layout and update still go to the box.
 */
using System;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;

namespace CraftStudio.Project.Script.Visual
{
    internal class NodePartString : NodePart
    {
        private EditBox mEditBox;
        private bool mbWaitingForValueAck;

        /// <summary>
        /// Lets a node piece be dropped into this hole in place of literal text.
        /// </summary>
        public override bool AcceptsNodePiece => true;

        public NodePartString(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleString _value, string _strPlaceholderText) :
            base(_editor, _uiHoleIndex)
        {
            mEditBox = new EditBox(Screen, _value.RawValue)
            {
                TextColor = Screen.Style.DefaultTextColor,
                Padding = new Box(10, 10),
                Frame = null,
                EnableScrolling = false,
                PlaceholderText = _strPlaceholderText,
                TextInsertedHandler = OnTextInserted,
                TextRemovedHandler = OnTextRemoved
            };
            mEditBox.Parent = this;

            UpdateContentSize();
        }

        public override void SetNodePieceWidget(BaseNodeWidget _nodeWidget)
        {
            base.SetNodePieceWidget(_nodeWidget);
            // With a piece plugged in the box loses its parent; removing the piece reattaches it.
            mEditBox.Parent = (NodePieceWidget == null ? this : null);
        }

        private void OnTextInserted(EditBox _editBox, int _iIndex, string _strValue)
        {
            // Text is built before the box applies the insert. Example: "ab" plus "c" at 1 sends
            // RawValue "acb".
            var strText = _editBox.Text.Insert(_iIndex, _strValue);
            var editor = ((NodeWidget) Parent).Editor;
            editor.SetNodeHoleValue(((NodeWidget) Parent).Node.NodeId, HoleIndex, ScriptNodeHoleType.String, new ScriptNodeHoleString() {RawValue = strText});
            // Set so the echo of this edit doesn't overwrite the box.
            mbWaitingForValueAck = true;
        }

        private void OnTextRemoved(EditBox _editBox, int _iIndex, int _iCount)
        {
            // Example: "abcd" removing 2 at 1 sends RawValue "ad".
            var strText = _editBox.Text.Remove(_iIndex, _iCount);
            var editor = ((NodeWidget) Parent).Editor;
            editor.SetNodeHoleValue(((NodeWidget) Parent).Node.NodeId, HoleIndex, ScriptNodeHoleType.String, new ScriptNodeHoleString() {RawValue = strText});
            mbWaitingForValueAck = true;
        }

        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            // Unlike the variable-name hole, there is no other state to update, so an echo of our
            // own change is ignored entirely.
            if (mbWaitingForValueAck && _bUpdatedByMe)
                return;

            // The value must be a ScriptNodeHoleString, or the cast throws.
            var holeString = (ScriptNodeHoleString)_value;
            mbWaitingForValueAck = false;
            mEditBox.Text = holeString.RawValue;
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);

            var rect = LayoutRect;
            rect.Offset(new Point(-10, 0));
            rect.Width += 20;
            mEditBox.DoLayout(rect);
        }

        public override void Update(float _fElapsedTime)
        {
            mEditBox.Update(_fElapsedTime);
            base.Update(_fElapsedTime);
        }

        public override Widget HitTest(Point _point)
        {
            // A plugged-in piece hides the box, so it must not catch clicks.
            if (NodePieceWidget != null)
                return base.HitTest(_point);

            return mEditBox.HitTest(_point) ?? base.HitTest(_point);
        }

        protected override void ComputeEmptyContentSize()
        {
            // Same sizing as the text box: text width plus padding less the 20 px overhang, never
            // under 10.
            ContentWidth = Math.Max(10, mEditBox.TextWidth + mEditBox.Padding.Horizontal - 20); // 10 = arbitrary small value
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            // Exactly one of the box or the plugged-in piece is drawn, before the part's own
            // drawing.
            if (NodePieceWidget == null)
                mEditBox.DrawWithOffset(_pOffset);
            else
                NodePieceWidget.DrawWithOffset(_pOffset);

            base.DrawWithOffset(_pOffset);
        }
    }
}
