/*
 * Hosts an inline box where the user types a new variable name in a visual-script node. Each
 * keystroke sends the complete resulting name to the editor as a NewVariableName hole value. The
 * parent node widget's mlLocalVariables list always holds this part's current name. The box is
 * owned rather than added as a child, so layout, update, hit testing, drawing and sizing are all
 * forwarded to it by hand.
 */
using System;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;

namespace CraftStudio.Project.Script.Visual
{
    internal class NodePartNewVariable : NodePart
    {
        private string mstrValue;
        private bool mbWaitingForValueAck;
        private EditBox mEditBox;

        public NodePartNewVariable(VisualScriptEditor _editor, byte _uiHoleIndex, string _strValue, string _strPlaceholderText = "variable") :
            base(_editor, _uiHoleIndex)
        {
            mstrValue = _strValue;

            mEditBox = new EditBox(Screen, mstrValue)
            {
                TextColor = Screen.Style.DefaultTextColor,
                Padding = new Box(10, 10),
                Frame = null,
                EnableScrolling = false,
                PlaceholderText = _strPlaceholderText,
                TextEnteredHandler = _char => _char >= 'A' && _char <= 'Z' || _char >= 'a' && _char <= 'z' || _char >= '0' && _char <= '9' || _char == '_',
                TextInsertedHandler = OnTextInserted,
                TextRemovedHandler = OnTextRemoved
            };
            mEditBox.Parent = this;

            UpdateContentSize();
        }

        public override void SetParentNodeWidget(BaseNodeWidget _parent)
        {
            base.SetParentNodeWidget(_parent);
            // The base call must set ParentNodeWidget first, because the initial name is
            // registered in that node's local-variable list.
            ParentNodeWidget.mlLocalVariables.Add(mstrValue);
        }

        private void OnTextInserted(EditBox _editBox, int _iIndex, string _strValue)
        {
            // The box's Text does not yet include the edit, so the new value is built here.
            // Example: Text "ab", inserting "c" at 1 sends "acb".
            var strText = _editBox.Text.Insert(_iIndex, _strValue);
            var editor = ((NodeWidget) Parent).Editor;
            editor.SetNodeHoleValue(((NodeWidget) Parent).Node.NodeId, HoleIndex, ScriptNodeHoleType.NewVariableName, strText);
            // Marks that our own change is on its way, so its echo won't reset the box.
            mbWaitingForValueAck = true;
        }

        private void OnTextRemoved(EditBox _editBox, int _iIndex, int _iCount)
        {
            // Example: Text "abcd" with index 1 and count 2 sends "ad".
            var strText = _editBox.Text.Remove(_iIndex, _iCount);
            var editor = ((NodeWidget) Parent).Editor;
            editor.SetNodeHoleValue(((NodeWidget) Parent).Node.NodeId, HoleIndex, ScriptNodeHoleType.NewVariableName, strText);
            mbWaitingForValueAck = true;
        }

        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            var parentWidget = (BaseNodeWidget) Parent;

            // The old name is swapped for the new one in the node's variable list on every update,
            // including our own echoes.
            parentWidget.mlLocalVariables.Remove(mstrValue);
            mstrValue = (string)_value;
            parentWidget.mlLocalVariables.Add(mstrValue);

            // For an echo of our own edit the box keeps what was typed. The flag stays set and is
            // cleared only by an update from elsewhere.
            if (mbWaitingForValueAck && _bUpdatedByMe)
                return;

            mbWaitingForValueAck = false;
            mEditBox.Text = mstrValue;
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);

            var rect = LayoutRect;
            // The box extends 10 px past each side of the part, which offsets the -20 in the width
            // calculation.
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
            // Clicks reach the box first; only misses fall through to the part itself.
            return mEditBox.HitTest(_point) ?? base.HitTest(_point);
        }

        protected override void ComputeEmptyContentSize()
        {
            // Example: TextWidth 50 and Padding.Horizontal 20 give 50; an empty box whose sum
            // falls below 10 still gets 10.
            ContentWidth = Math.Max(10, mEditBox.TextWidth + mEditBox.Padding.Horizontal - 20); // 10 = arbitrary small value
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            mEditBox.DrawWithOffset(_pOffset);
            base.DrawWithOffset(_pOffset);
        }
    }
}
