/*
 * Draws fixed, non-editable text inside a visual script node, in the client's medium bold font or
 * the style's small font.
 */
using Microsoft.Xna.Framework;
using NuclearWinter;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartLabel : NodePart
    {
        public string Text;
        private bool mbBold;

        public NodePartLabel (VisualScriptEditor _editor, string _strText, bool _bBold = false)
            : base (_editor, 255)
        {
            Text = _strText;
            mbBold = _bBold;

            UpdateContentSize();
        }

        protected override void ComputeEmptyContentSize ()
        {
            // Measuring and drawing pick the font by the same rule, so the measured width matches
            // the drawn text.
            var font = mbBold ? ((CraftStudioClient) Screen.Game).MediumBoldFont : Screen.Style.SmallFont;
            ContentWidth = (int) font.MeasureString(Text).X;
        }

        public override void DrawWithOffset (Point _pOffset)
        {
            var textFont = mbBold ? ((CraftStudioClient) Screen.Game).MediumBoldFont : Screen.Style.SmallFont;

            // The Y position centres one line of text on the layout rectangle, adjusted by the
            // font's line spacing and YOffset.
            Screen.Game.SpriteBatch.DrawString(textFont, Text,
                new Vector2(LayoutRect.X + _pOffset.X, LayoutRect.Center.Y - textFont.LineSpacing / 2 + 1 + textFont.YOffset + _pOffset.Y), Screen.Style.DefaultTextColor);

            base.DrawWithOffset (_pOffset);
        }
    }
}
