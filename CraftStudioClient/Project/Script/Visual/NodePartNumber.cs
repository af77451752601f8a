/*
 * Edits the numeric value of one hole in a visual script node. An edit box shows the value, and
 * each keystroke that leaves parseable text sends the new number to the editor. A flag keeps this
 * client's own echoes from overwriting the text being typed. When another node piece is plugged
 * into the hole, the box is detached and that piece is drawn and hit-tested instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using CraftStudioCommon.ProjectData;
using System.Globalization;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartNumber : NodePart
    {
        private EditBox mEditBox;
        /// <summary>
        /// Set after this part sends a value. While it is set, updates flagged as coming from this
        /// client are ignored.
        /// </summary>
        private bool mbWaitingForValueAck = false;

        public override bool AcceptsNodePiece
        {
            get
            {
                return true;
            }
        }

        public NodePartNumber(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleNumber _value) : base(_editor, _uiHoleIndex)
        {
            mEditBox = new EditBox(Screen, _value.RawValue.ToString(CultureInfo.InvariantCulture), null);
            mEditBox.Parent = this;
            mEditBox.TextColor = Screen.Style.DefaultTextColor;
            mEditBox.Padding = new NuclearWinter.UI.Box(10, 10);
            mEditBox.Frame = null;
            mEditBox.EnableScrolling = false;
            mEditBox.TextInsertedHandler = OnTextInserted;
            mEditBox.TextRemovedHandler = OnTextRemoved;

            NodePieceWidget = null;

            UpdateContentSize();
        }

        public override void SetNodePieceWidget(BaseNodeWidget _nodeWidget)
        {
            base.SetNodePieceWidget(_nodeWidget);
            if (NodePieceWidget == null)
            {
                mEditBox.Parent = this;
            }
            else
            {
                mEditBox.Parent = null;
            }
        }
        
        private void OnTextInserted(EditBox _editBox, int _iIndex, string _strValue)
        {
            double d;
            // Builds the text as it will read after the insertion. Inserting "5" at index 2 of
            // "1." gives "1.5" and sends 1.5, while a lone "-" does not parse and sends nothing.
            if (double.TryParse(_editBox.Text.Insert(_iIndex, _strValue), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                var nodeWidget = (NodeWidget)Parent;
                nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.Number, new ScriptNodeHoleNumber() { RawValue = d });
                mbWaitingForValueAck = true;
            }
        }

        private void OnTextRemoved(EditBox _editBox, int _iIndex, int _iCount)
        {
            double d;
            // Same as insertion but for the text left after removing the range. Clearing the box
            // gives an empty string, which fails to parse and sends nothing.
            if (double.TryParse(_editBox.Text.Remove(_iIndex, _iCount), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                var nodeWidget = (NodeWidget)Parent;
                nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.Number, new ScriptNodeHoleNumber() { RawValue = d });
                mbWaitingForValueAck = true;
            }
        }

        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            // Own updates are skipped while waiting so they cannot replace the text mid-edit. Any
            // other update clears the flag and replaces the text.
            if (mbWaitingForValueAck)
            {
                if (_bUpdatedByMe)
                {
                    return;
                }
            }

            var numberValue = (ScriptNodeHoleNumber)_value;
            mbWaitingForValueAck = false;
            mEditBox.Text = numberValue.RawValue.ToString(CultureInfo.InvariantCulture);
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            var rect = LayoutRect;
            // Widens the box by 10 pixels on each side of the part's own rectangle, matching the
            // 10-pixel padding given to the box.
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
            if (NodePieceWidget != null)
                return base.HitTest(_point);
            // With no plugged piece the edit box gets the first chance to claim the point, falling
            // back to the base hit test.
            return mEditBox.HitTest(_point) ?? base.HitTest(_point);
        }

        protected override void ComputeEmptyContentSize()
        {
            // The text width plus the box's horizontal padding, less the 20 pixels DoLayout adds,
            // with a floor of 10 pixels so short or empty text still leaves a clickable width.
            ContentWidth = Math.Max(10, mEditBox.TextWidth + mEditBox.Padding.Horizontal - 20);
            ContentHeight = 0;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            if (NodePieceWidget == null)
            {
                mEditBox.DrawWithOffset(_pOffset);
            }
            else
            {
                NodePieceWidget.DrawWithOffset(_pOffset);
            }
            base.DrawWithOffset(_pOffset);
        }
    }
}
