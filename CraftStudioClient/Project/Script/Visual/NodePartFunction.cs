/*
 * Shows a pluggable function hole of a visual script node: it accepts a node piece, and until one
 * is plugged in it draws a dimmed "function" placeholder sized with the medium font.
 */
using Microsoft.Xna.Framework;
using NuclearWinter;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartFunction : NodePart
    {
        private const string strPlaceholder = "function";

        public override bool AcceptsNodePiece { get { return true; } }

        public NodePartFunction (VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHolePluggable _functionValue)
            : base (_editor, _uiHoleIndex)
        {
            NodePieceWidget = null;
            UpdateContentSize();
        }

        protected override void ComputeEmptyContentSize ()
        {
            var font = Screen.Style.MediumFont;
            ContentWidth = (int) font.MeasureString(strPlaceholder).X;

            // Height is zero, so only the width comes from the placeholder text.
            ContentHeight = 0;
        }

        public override void DrawWithOffset (Point _pOffset)
        {
            var font = Screen.Style.MediumFont;

            if (NodePieceWidget == null)
            {
                // The placeholder is centred vertically on the layout rectangle using the font's
                // line spacing and YOffset, and drawn with the default text colour scaled by 0.5.
                Screen.Game.SpriteBatch.DrawString(font, strPlaceholder,
                    new Vector2(LayoutRect.X + _pOffset.X, LayoutRect.Center.Y - font.LineSpacing / 2 + 1 + font.YOffset + _pOffset.Y), Screen.Style.DefaultTextColor * 0.5f);
            }
            else
            {
                NodePieceWidget.DrawWithOffset (_pOffset);
            }

            base.DrawWithOffset (_pOffset);
        }
    }
}
