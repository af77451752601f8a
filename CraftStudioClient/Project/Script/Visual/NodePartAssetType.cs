/*
 * Shows a drop-down for choosing an asset type string for one hole of a visual script node, and
 * keeps it in step with the editor. The constructor preselects the entry whose tag equals the
 * hole's raw value; picking an entry sends the new value through the editor and sets a flag so
 * that echoes of this client's own change are skipped until another update arrives. When a node
 * piece widget is plugged into the hole, the drop-down is unparented and the piece is drawn and
 * hit-tested in its place.
 */
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using System.Collections.Generic;
using System.Linq;
using System;

namespace CraftStudio.Project.Script.Visual
{
    internal class NodePartAssetType : NodePart
    {
        private DropDownBox mDropDownBox;
        private bool mbWaitingForValueAck;

        public override bool AcceptsNodePiece
        {
            get { return true; }
        }

        public NodePartAssetType(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleString _assetTypeValue)
            : base(_editor, _uiHoleIndex)
        {
            var lList = new List<DropDownItem>()
            {
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetUnspecified, ""),
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetModel, "Model"),
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetModelAnimation, "ModelAnimation"),
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetMap, "Map"),
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetTileSet, "TileSet"),
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetScene, "Scene"),
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetScript, "Script"),
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetSound, "Sound"),
                new DropDownItem(Screen, CraftStudio.i18n.VisualScripting.AssetFont, "Font")
            };
            // If no entry's tag matches the raw value, the index stays 0 and the first entry is
            // selected.
            var lSelectedItemIndex = 0;
            var lIndex = 0;
            foreach (var lItem in lList)
            {
                if ((string)lItem.Tag == _assetTypeValue.RawValue)
                {
                    lSelectedItemIndex = lIndex;
                    break;
                }
                ++lIndex;
            }
            mDropDownBox = new DropDownBox(Screen, lList, lSelectedItemIndex);
            mDropDownBox.Parent = this;
            mDropDownBox.ButtonFrame = null;
            mDropDownBox.ChangeHandler = e =>
            {
                var lSelectedValue = (string)mDropDownBox.SelectedItem.Tag;
                // The cast assumes this part sits directly inside a NodeWidget, whose node id
                // names the node to change.
                var lNodeWidget = (NodeWidget)Parent;
                lNodeWidget.Editor.SetNodeHoleValue(lNodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.String, new ScriptNodeHoleString() { RawValue = lSelectedValue });
                // From here on, OnValueUpdated skips updates marked as made by this client, so the
                // local selection is not reset by its own echo.
                mbWaitingForValueAck = true;
            };
            UpdateContentSize();
        }

        public override void SetNodePieceWidget(BaseNodeWidget _nodeWidget)
        {
            base.SetNodePieceWidget(_nodeWidget);
            // While a piece fills the hole, the drop-down has no parent; removing the piece
            // re-attaches it.
            mDropDownBox.Parent = NodePieceWidget == null ? this : null;
        }

        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            // Only own updates that arrive while waiting are dropped; any other update clears the
            // flag and is applied.
            if (mbWaitingForValueAck)
            {
                if (_bUpdatedByMe)
                {
                    return;
                }
            }
            mbWaitingForValueAck = false;
            var lValue = (ScriptNodeHoleString)_value;
            // Unlike the constructor, First throws InvalidOperationException when no entry's tag
            // matches the raw value.
            mDropDownBox.SelectedItemIndex = mDropDownBox.Items.IndexOf(mDropDownBox.Items.First(x => ((string)x.Tag) == lValue.RawValue));
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            var lDropDownRect = LayoutRect;
            // The drop-down overhangs the part by 10 pixels on each side: for a layout 100 wide at
            // x 50 it is placed at x 40 and made 120 wide.
            lDropDownRect.Offset(new Point(-10, 0));
            lDropDownRect.Width += 20;
            mDropDownBox.DoLayout(lDropDownRect);
        }

        public override void Update(float _fElapsedTime)
        {
            mDropDownBox.Update(_fElapsedTime);
            base.Update(_fElapsedTime);
        }

        public override NuclearWinter.UI.Widget HitTest(Point _point)
        {
            if (NodePieceWidget != null)
            {
                return base.HitTest(_point);
            }
            // The drop-down gets the first chance at a hit; the base part is tried only when it
            // returns null.
            return mDropDownBox.HitTest(_point) ?? base.HitTest(_point);
        }
        
        protected override void ComputeEmptyContentSize()
        {
            var lFont = Screen.Style.MediumFont;
            // Subtracting 20 offsets the 20 pixels DoLayout adds back, so the drop-down keeps its
            // own width.
            ContentWidth = mDropDownBox.ContentWidth - 20;
            ContentHeight = 0;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            if (NodePieceWidget == null)
            {
                mDropDownBox.DrawWithOffset(_pOffset);
            }
            else
            {
                // The plugged piece is drawn instead of the drop-down, and the base part is drawn
                // over either one.
                NodePieceWidget.DrawWithOffset(_pOffset);
            }
            base.DrawWithOffset(_pOffset);
        }
    }
}
