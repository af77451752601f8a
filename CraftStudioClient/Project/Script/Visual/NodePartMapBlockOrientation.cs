/*
 * Lets a visual script node hole be set to one of four map block orientations through a borderless
 * drop-down box. Which constructor builds the part sets its mode. Built from a
 * ScriptNodeHoleMapBlockOrientation, it accepts a plugged node piece and expects wrapped values in
 * OnValueUpdated. Built from a bare BlockOrientation, it accepts no piece and expects the raw
 * enum. A selection change sends the value to the parent node widget's editor and waits for an
 * acknowledgment. While a node piece is plugged in, the drop-down is detached, skipped in hit
 * testing and replaced by the piece when drawing.
 */
using System.Collections.Generic;
using System.Linq;
using NuclearWinter;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartMapBlockOrientation : NodePart
    {
        private bool mbAcceptsNodePiece;
        private DropDownBox mDropDownBox;
        private bool mbWaitingForValueAck;

        public override bool AcceptsNodePiece { get { return mbAcceptsNodePiece; } }

        public NodePartMapBlockOrientation (VisualScriptEditor _editor, byte _uiHoleIndex,
            ScriptNodeHoleMapBlockOrientation _blockOrientationValue)
            : this (_editor, _uiHoleIndex, _blockOrientationValue.RawValue)
        {
            // The chained constructor runs first and sets the flag to false, so it has to be set
            // to true here afterwards.
            mbAcceptsNodePiece = true;
        }

        public NodePartMapBlockOrientation (VisualScriptEditor _editor, byte _uiHoleIndex, BlockOrientation _blockOrientation)
            : base (_editor, _uiHoleIndex)
        {
            mbAcceptsNodePiece = false;

            var items = new List<DropDownItem>() {
                new DropDownItem (Screen, "North", BlockOrientation.North),
                new DropDownItem (Screen, "East", BlockOrientation.East),
                new DropDownItem (Screen, "South", BlockOrientation.South),
                new DropDownItem (Screen, "West", BlockOrientation.West),
            };

            mDropDownBox = new DropDownBox (Screen, items,
                items.FindIndex(x => (BlockOrientation) x.Tag == _blockOrientation));
            mDropDownBox.Parent = this;
            mDropDownBox.ButtonFrame = null;

            mDropDownBox.ChangeHandler = e =>
                {
                    var value = (BlockOrientation) mDropDownBox.SelectedItem.Tag;

                    var nodeWidget = (NodeWidget) Parent;
                    // Every selection is sent wrapped in a ScriptNodeHoleMapBlockOrientation,
                    // whichever constructor built the part.
                    nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.MapBlockOrientation, 
                        new ScriptNodeHoleMapBlockOrientation { RawValue=value });
                    mbWaitingForValueAck = true;
                };
            UpdateContentSize();
        }

        public override void SetNodePieceWidget (BaseNodeWidget _nodeWidget)
        {
            base.SetNodePieceWidget (_nodeWidget);
            // The drop-down is detached while a node piece fills the hole and reattached to this
            // part once the piece is cleared.
            mDropDownBox.Parent = NodePieceWidget == null ? this : null;
        }

        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            // The echo of this part's own change is ignored while awaiting acknowledgment, so the
            // box keeps the user's pick; any other update clears the flag.
            if (mbWaitingForValueAck && _bUpdatedByMe)
            {
                return;
            }

            mbWaitingForValueAck = false;

            BlockOrientation targetValue;

            if (mbAcceptsNodePiece)
            {
                targetValue = ((ScriptNodeHoleMapBlockOrientation) _value).RawValue;
            }
            else
            {
                targetValue = (BlockOrientation) _value;
            }

            // First throws if the value matches none of the four items.
            mDropDownBox.SelectedItemIndex = mDropDownBox.Items.IndexOf (
                mDropDownBox.Items.First (x => (BlockOrientation) x.Tag == targetValue));
        }

        public override void DoLayout (Rectangle _rect)
        {
            base.DoLayout (_rect);

            // The box moves 10 pixels left and grows by 20, so it overhangs the part by 10 pixels
            // on each side; ComputeEmptyContentSize takes those 20 pixels back off the width.
            var boxRect = LayoutRect;
            boxRect.Offset (new Point (-10, 0));
            boxRect.Width += 20;
            mDropDownBox.DoLayout (boxRect);
        }

        public override void Update (float _fElapsedTime)
        {
            mDropDownBox.Update (_fElapsedTime);
            base.Update (_fElapsedTime);
        }

        public override Widget HitTest (Point _point)
        {
            if (NodePieceWidget != null)
            {
                return base.HitTest (_point);
            }

            var boxHitTest = mDropDownBox.HitTest (_point);
            if (boxHitTest != null)
            {
                return boxHitTest;
            }

            return base.HitTest (_point);
        }

        protected override void ComputeEmptyContentSize ()
        {
            var font = Screen.Style.MediumFont;
            ContentWidth = mDropDownBox.ContentWidth - 20;
            ContentHeight = 0;
        }

        public override void DrawWithOffset (Point _pOffset)
        {
            if (NodePieceWidget == null)
            {
                mDropDownBox.DrawWithOffset (_pOffset);
            }
            else
            {
                NodePieceWidget.DrawWithOffset (_pOffset);
            }

            base.DrawWithOffset (_pOffset);
        }
    }
}
