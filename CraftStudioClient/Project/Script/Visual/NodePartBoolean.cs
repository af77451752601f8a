/*
 * Boolean input hole of a visual script node that accepts a dropped node piece. While no piece is
 * attached, it sizes itself to a faded placeholder label and draws that label; otherwise it hands
 * drawing to the attached piece widget.
 */
using NuclearWinter.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartBoolean : NodePart
    {
        public override bool AcceptsNodePiece
        {
            get { return true; }
        }

        public NodePartBoolean(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleBoolean _booleanValue)
            : base(_editor, _uiHoleIndex)
        {
            // Starts with no piece attached, so UpdateContentSize and DrawWithOffset take the
            // placeholder path.
            NodePieceWidget = null;

            UpdateContentSize();
        }

        protected override void ComputeEmptyContentSize()
        {
            UIFont font = Screen.Style.MediumFont;
            ContentWidth = (int)font.MeasureString(i18n.VisualScripting.BooleanPlaceholder).X;
            ContentHeight = 0;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            if(NodePieceWidget == null)
            {
                UIFont font = Screen.Style.MediumFont;
                // The placeholder is drawn at half opacity and vertically centred on the layout
                // rect, adjusted by the font's line spacing and YOffset.
                Screen.Game.SpriteBatch.DrawString(font, i18n.VisualScripting.BooleanPlaceholder,
                    new Vector2(LayoutRect.X + _pOffset.X, LayoutRect.Center.Y - font.LineSpacing / 2 + 1 + font.YOffset + _pOffset.Y),
                    Screen.Style.DefaultTextColor * 0.50f);
            }
            else
            {
                NodePieceWidget.DrawWithOffset(_pOffset);
            }

            base.DrawWithOffset(_pOffset);
        }
    }
}
