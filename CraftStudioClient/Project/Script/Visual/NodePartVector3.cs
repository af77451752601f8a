/*
 * Shows a three-component vector hole in a visual script node. It works like the quaternion part,
 * except the placeholder is a localized string read from i18n. When the hole is empty, that text
 * sets the width and is drawn dimmed. Otherwise the attached piece is drawn.
 */
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartVector3 : NodePart
    {
        public override bool AcceptsNodePiece { get { return true; } }

        public NodePartVector3(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleVector3 _value)
            : base(_editor, _uiHoleIndex)
        {
            UpdateContentSize();
        }

        //------------------------------------------------------------------
        protected override void ComputeEmptyContentSize()
        {
            var font = Screen.Style.MediumFont;
            // Width follows the localized placeholder's measured length, so it changes with the
            // active language.
            ContentWidth = (int)font.MeasureString( i18n.VisualScripting.VectorPlaceholder ).X;
            // Zero height means the empty hole adds no vertical size of its own.
            ContentHeight = 0;
        }

        //------------------------------------------------------------------
        public override void DrawWithOffset(Point _pOffset)
        {
            if (NodePieceWidget == null)
            {
                var font = Screen.Style.MediumFont;
                // Multiplying the colour by 0.5f halves every channel, including alpha, which dims
                // the placeholder against real values.
                Screen.Game.SpriteBatch.DrawString(font, i18n.VisualScripting.VectorPlaceholder, new Vector2(LayoutRect.X + _pOffset.X, LayoutRect.Center.Y - font.LineSpacing / 2 + 1 + font.YOffset + _pOffset.Y), Screen.Style.DefaultTextColor * 0.5f);
            }
            else
            {
                NodePieceWidget.DrawWithOffset(_pOffset);
            }
            // Called after the content in both branches.
            base.DrawWithOffset(_pOffset);
        }
    }
}
