/*
 * Hole in a visual-script node that takes a game-object piece. While empty it shows the localized
 * game-object placeholder, whose measured width sets the part's size, and once a piece is present
 * it draws the piece widget instead.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.Input;
using NuclearWinter.UI;
using CraftStudio.Project;

namespace CraftStudio.Project.Script.Visual
{
    internal class NodePartGameObject : NodePart
    {
        public override bool AcceptsNodePiece
        {
            get
            {
                return true;
            }
        }

        public NodePartGameObject(VisualScriptEditor _editor, byte _uiHoleIndex, CraftStudioCommon.ProjectData.ScriptNodeHolePluggable _gameObjectValue)
            : base(_editor, _uiHoleIndex)
        {
            // Sizes the part at once; with no piece, width comes from the placeholder text and
            // height is zero.
            UpdateContentSize();
        }

        protected override void ComputeEmptyContentSize()
        {
            UIFont font = Screen.Style.MediumFont;
            ContentWidth = (int)font.MeasureString(CraftStudio.i18n.VisualScripting.GameObjectPlaceholder).X;
            ContentHeight = 0;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            if (NodePieceWidget == null)
            {
                UIFont font = Screen.Style.MediumFont;
                // The placeholder is vertically centered on the layout rect and drawn at half the
                // default text color, so it reads as a hint, not content.
                Screen.Game.SpriteBatch.DrawString(font, CraftStudio.i18n.VisualScripting.GameObjectPlaceholder,
                    new Vector2(LayoutRect.X + _pOffset.X,
                        LayoutRect.Center.Y - font.LineSpacing / 2 + 1 + font.YOffset + _pOffset.Y),
                    Screen.Style.DefaultTextColor * 0.5f);
            }
            else
                NodePieceWidget.DrawWithOffset(_pOffset);
            base.DrawWithOffset(_pOffset);
        }
    }
}
