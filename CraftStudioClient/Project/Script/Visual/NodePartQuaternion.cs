/*
 * Shows a quaternion hole in a visual script node. While no node piece fills it, the part measures
 * and draws a dimmed placeholder word. Once a piece is attached, it draws that piece instead. In
 * both cases the base part draws after the content.
 */
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartQuaternion : NodePart
    {
        private const string strPlaceholder = "quaternion";

        public override bool AcceptsNodePiece { get { return true; } }

        public NodePartQuaternion(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleQuaternion _value)
            : base(_editor, _uiHoleIndex)
        {
            // Computes the content size as soon as the part is built, before any layout or drawing
            // reads it.
            UpdateContentSize();
        }

        //------------------------------------------------------------------
        protected override void ComputeEmptyContentSize()
        {
            var font = Screen.Style.MediumFont;
            ContentWidth = (int)font.MeasureString( strPlaceholder ).X;
            // Height is left at zero, so only the placeholder's text width is set for the empty
            // hole.
            ContentHeight = 0;
        }

        //------------------------------------------------------------------
        public override void DrawWithOffset(Point _pOffset)
        {
            if (NodePieceWidget == null)
            {
                var font = Screen.Style.MediumFont;
                // Vertical placement centres one line of text: with Center.Y 100, LineSpacing 21
                // and YOffset 0, integer division gives 100 - 10 + 1 = 91.
                Screen.Game.SpriteBatch.DrawString(font, strPlaceholder, new Vector2(LayoutRect.X + _pOffset.X, LayoutRect.Center.Y - font.LineSpacing / 2 + 1 + font.YOffset + _pOffset.Y), Screen.Style.DefaultTextColor * 0.5f);
            }
            else
            {
                NodePieceWidget.DrawWithOffset(_pOffset);
            }
            // Runs in both branches, after the placeholder or the piece.
            base.DrawWithOffset(_pOffset);
        }
    }
}
