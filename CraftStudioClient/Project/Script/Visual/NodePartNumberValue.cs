/*
 * A numeric slot in a visual script node, edited through a frameless edit box. Each text insertion
 * or removal is applied to a copy of the current text, which is parsed with the invariant culture.
 * When it parses, the value goes to the editor through SetNodeHoleValue and the part marks itself
 * as waiting for an acknowledgement. While waiting, OnValueUpdated ignores echoes of its own
 * changes, so the text being typed is not overwritten. The first update from someone else ends the
 * wait and replaces the text.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using System;
using System.Globalization;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartNumberValue : NodePart
    {
        // Private attributes
        private double mfValue;
        /// <summary>
        /// Set after each value sent and cleared only when OnValueUpdated gets an update that is
        /// not this client's own.
        /// </summary>
        private bool mbWaitingForValueAck;
        private EditBox mEditBox;


        public NodePartNumberValue(VisualScriptEditor _editor, byte _uiHoleIndex, double _fValue) : base(_editor, _uiHoleIndex)
        {
            // Set default values
            mfValue = _fValue;

            // Widgets
            mEditBox = new EditBox(Screen, mfValue.ToString(CultureInfo.InvariantCulture), null);
            mEditBox.Parent = this;
            mEditBox.TextColor = Screen.Style.DefaultTextColor;
            mEditBox.Padding = new Box(10, 10);
            mEditBox.Frame = null;
            mEditBox.EnableScrolling = false;
            mEditBox.TextInsertedHandler = OnTextInserted;
            mEditBox.TextRemovedHandler = OnTextRemoved;

            // Finalize
            UpdateContentSize();
        }
        private void OnTextInserted(EditBox _editBox, int _iIndex, string _strValue)
        {
            // The handler runs before the edit lands, so the new text is built here: "1.5" with
            // "2" inserted at index 3 gives "1.52" and sends 1.52. Text that does not parse, such
            // as "1.5x", sends nothing.
            if (double.TryParse(_editBox.Text.Insert(_iIndex, _strValue), NumberStyles.Float, CultureInfo.InvariantCulture, out mfValue))
            {
                NodeWidget node = (NodeWidget)Parent;
                node.Editor.SetNodeHoleValue(node.Node.NodeId, HoleIndex, ScriptNodeHoleType.Number, mfValue);
                mbWaitingForValueAck = true;
            }
        }
        private void OnTextRemoved(EditBox _editBox, int _iIndex, int _iCount)
        {
            // Same as insertion but for deletions: removing 1 character at index 2 from "1.52"
            // parses "12".
            if (double.TryParse(_editBox.Text.Remove(_iIndex, _iCount), NumberStyles.Float, CultureInfo.InvariantCulture, out mfValue))
            {
                NodeWidget node = (NodeWidget)Parent;
                node.Editor.SetNodeHoleValue(node.Node.NodeId, HoleIndex, ScriptNodeHoleType.Number, mfValue);
                mbWaitingForValueAck = true;
            }
        }


        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            if (mbWaitingForValueAck)
            {
                if (_bUpdatedByMe)
                    return;
            }
            mbWaitingForValueAck = false;

            // Always written with the invariant culture, so the text stays readable by the parsing
            // in the text handlers.
            mEditBox.Text = ((double)_value).ToString(CultureInfo.InvariantCulture);
        }


        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);

            Rectangle innerRect = LayoutRect;
            // The box is shifted 10 pixels left and widened by 20, so its 10-pixel padding sits
            // outside the part's rect and the text lines up with the rect's edges.
            innerRect.Offset(new Point(-10, 0));
            innerRect.Width += 20;
            mEditBox.DoLayout(innerRect);
        }
        public override Widget HitTest(Point _point)
        {
            // The edit box is tested first so clicks on the number go to it rather than to the
            // node part.
            return mEditBox.HitTest(_point) ?? base.HitTest(_point);
        }
        protected override void ComputeEmptyContentSize()
        {
            // The padding's horizontal total of 20 is taken back out, so the width is the text
            // width with a minimum of 10: text 34 wide gives 34, empty text gives 10.
            ContentWidth = Math.Max(10, mEditBox.TextWidth + mEditBox.Padding.Horizontal - 20);
        }
        public override void DrawWithOffset(Point _pOffset)
        {
            mEditBox.DrawWithOffset(_pOffset);
            base.DrawWithOffset(_pOffset);
        }
    }
}
