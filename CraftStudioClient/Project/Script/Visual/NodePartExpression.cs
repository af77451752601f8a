/*
 * Hole in a visual-script node that accepts a dropped node piece, and draws a dimmed placeholder
 * while empty. The placeholder is the given text or, when none is given, the localized value
 * placeholder. Its measured width sets the part's size while no piece is plugged in.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.Input;
using NuclearWinter.UI;
using CraftStudio.Project;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Script.Visual
{
    internal class NodePartExpression : NodePart
    {
        public override bool AcceptsNodePiece
        {
            get
            {
                return true;
            }
        }

        private string mstrPlaceholder;
        
        public NodePartExpression(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHolePluggable _value, string _strPlaceholder = null) : base(_editor, _uiHoleIndex)
        {
            mstrPlaceholder = _strPlaceholder ?? CraftStudio.i18n.VisualScripting.ValuePlaceholder;

            // The part always starts empty, whatever value is passed.
            NodePieceWidget = null;
            // Has to follow the placeholder assignment, since the empty size is measured from that
            // text.
            UpdateContentSize();
        }

        protected override void ComputeEmptyContentSize()
        {
            UIFont font = Screen.Style.MediumFont;
            ContentWidth = (int)font.MeasureString(mstrPlaceholder).X;
            ContentHeight = 0;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            if (NodePieceWidget == null)
            {
                UIFont font = Screen.Style.MediumFont;
                // The placeholder is centered vertically on the part's layout rect, nudged by 1
                // pixel and the font's Y offset. Scaling the text color by 0.5 dims it to half.
                Screen.Game.SpriteBatch.DrawString(font, mstrPlaceholder,
                    new Vector2(LayoutRect.X + _pOffset.X,
                        LayoutRect.Center.Y - font.LineSpacing / 2 + 1 + font.YOffset + _pOffset.Y),
                    Screen.Style.DefaultTextColor * 0.5f);
            }
            else
                NodePieceWidget.DrawWithOffset(_pOffset);
            // The base draw runs after the content, whichever branch drew it.
            base.DrawWithOffset(_pOffset);
        }
    }
}
