/*
 * Builds one textured quad per character whenever Text or Alignment changes, and Draw sends the
 * stored vertex and index arrays. A character's position across the character ranges gives its
 * cell in the texture grid, and a character outside every range leaves an empty cell-wide gap. The
 * line is centered vertically on the origin and placed horizontally by Alignment, and RayHitTest
 * uses the same extent as a thin box.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon;

namespace CraftStudio.Render.Font
{
    /// <summary>
    /// Draws a line of text from a font texture laid out in cells (one cell per character of the ranges, in order),
    /// on the XY plane, one texture pixel = 1/16 unit.
    /// </summary>
    internal class TextRenderer : Renderable
    {
        private Texture2D mTexture;
        /// <summary>
        /// Cell size in texture pixels, at least 1 so BuildGeometry never divides by zero.
        /// </summary>
        private int miBaseCharacterWidth;
        private int miBaseCharacterHeight;
        private List<CraftStudioCommon.ProjectData.Font.CharacterRange> mlCharacterRanges;
        private string mstrText;
        private TextAlignment mAlignment;
        private VertexPositionNormalTexture[] maVertices;
        private short[] maIndices;

        public float Opacity = 1f;

        public TextRenderer(Renderer _renderer, string _strText, Texture2D _texture, int _iBaseCharacterWidth, int _iBaseCharacterHeight,
            List<CraftStudioCommon.ProjectData.Font.CharacterRange> _lCharacterRanges)
            : base(_renderer)
        {
            mTexture = _texture;
            miBaseCharacterWidth = Math.Max(1, _iBaseCharacterWidth);
            miBaseCharacterHeight = Math.Max(1, _iBaseCharacterHeight);
            mlCharacterRanges = _lCharacterRanges;
            // Set through the field so that the Text setter below builds the geometry only once.
            mAlignment = TextAlignment.Center;
            Text = _strText;
        }

        public string Text
        {
            get { return mstrText; }
            set
            {
                // Null is stored as "", so Length and the loops below always have a string to work
                // on.
                mstrText = value ?? "";
                BuildGeometry();
            }
        }

        public TextAlignment Alignment
        {
            get { return mAlignment; }
            set
            {
                mAlignment = value;
                BuildGeometry();
            }
        }

        private float TextWidth
        {
            // Counts every character, including those without a cell: 5 characters 8 pixels wide
            // give 2.5 units.
            get { return mstrText.Length * miBaseCharacterWidth / 16f; }
        }

        private float LeftX
        {
            get
            {
                // Center is the default, so the 2.5-unit line above starts at -1.25.
                switch (mAlignment)
                {
                    case TextAlignment.Left: return 0f;
                    case TextAlignment.Right: return -TextWidth;
                    default: return -TextWidth / 2f;
                }
            }
        }

        private int GetCharacterIndex(char _character)
        {
            int iIndex = 0;
            foreach (var range in mlCharacterRanges)
            {
                // Ranges are counted in order: with 'A'..'Z' followed by '0'..'9', '2' is 26 + 2 =
                // 28.
                if (_character >= range.FirstCharacter && _character <= range.LastCharacter) return iIndex + (_character - range.FirstCharacter);
                iIndex += range.LastCharacter - range.FirstCharacter + 1;
            }
            // -1 marks a character that no range holds.
            return -1;
        }

        private void BuildGeometry()
        {
            var lVertices = new List<VertexPositionNormalTexture>();
            var lIndices = new List<short>();
            // Cells fill the texture row by row: a 128-pixel-wide texture with 8-pixel cells holds
            // 16 per row, so index 28 is column 12, row 1.
            int iCharactersPerRow = Math.Max(1, mTexture.Width / miBaseCharacterWidth);
            float fCellWidth = miBaseCharacterWidth / 16f;
            float fCellHeight = miBaseCharacterHeight / 16f;
            float fX = LeftX;

            foreach (char character in mstrText)
            {
                int iIndex = GetCharacterIndex(character);
                if (iIndex >= 0)
                {
                    float fU = (iIndex % iCharactersPerRow) * miBaseCharacterWidth / (float)mTexture.Width;
                    float fV = (iIndex / iCharactersPerRow) * miBaseCharacterHeight / (float)mTexture.Height;
                    float fUSize = miBaseCharacterWidth / (float)mTexture.Width;
                    float fVSize = miBaseCharacterHeight / (float)mTexture.Height;
                    short iBase = (short)lVertices.Count;
                    // Corners go top-left, top-right, bottom-right, bottom-left, with V growing
                    // downward in the texture; the normal points toward +Z.
                    lVertices.Add(new VertexPositionNormalTexture(new Vector3(fX, fCellHeight / 2f, 0), Vector3.Backward, new Vector2(fU, fV)));
                    lVertices.Add(new VertexPositionNormalTexture(new Vector3(fX + fCellWidth, fCellHeight / 2f, 0), Vector3.Backward, new Vector2(fU + fUSize, fV)));
                    lVertices.Add(new VertexPositionNormalTexture(new Vector3(fX + fCellWidth, -fCellHeight / 2f, 0), Vector3.Backward, new Vector2(fU + fUSize, fV + fVSize)));
                    lVertices.Add(new VertexPositionNormalTexture(new Vector3(fX, -fCellHeight / 2f, 0), Vector3.Backward, new Vector2(fU, fV + fVSize)));
                    // Two triangles per quad, 0-1-2 and 0-2-3, sharing the diagonal.
                    lIndices.AddRange(new short[] { iBase, (short)(iBase + 1), (short)(iBase + 2), iBase, (short)(iBase + 2), (short)(iBase + 3) });
                }
                // Advances even for characters without a cell, so they show as gaps and the layout
                // matches TextWidth.
                fX += fCellWidth;
            }
            maVertices = lVertices.ToArray();
            maIndices = lIndices.ToArray();
        }

        public override void Draw()
        {
            // Nothing is drawn for empty text or for text with no known characters.
            if (maIndices.Length == 0) return;

            Renderer.SetTexture(mTexture);
            Renderer.SetColor(Color.White, Opacity);
            Renderer.ApplyEffect();
            // The triangle count is the index count divided by 3, which is two per drawn
            // character.
            Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, maVertices, 0, maVertices.Length, maIndices, 0, maIndices.Length / 3);
        }

        public override bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal)
        {
            _vNormal = Vector3.Backward;
            // Half the cell height: the height divided by 16, then by 2.
            float fHalfHeight = miBaseCharacterHeight / 32f;
            // One box spans the whole line, gaps included, 0.01 deep on each side of the text
            // plane.
            BoundingBox bounds = new BoundingBox(new Vector3(LeftX, -fHalfHeight, -0.01f), new Vector3(LeftX + TextWidth, fHalfHeight, 0.01f));
            float? fDistance = _ray.Intersects(bounds);
            // A miss reports float.MaxValue as the distance; empty text never counts as a hit,
            // even though its zero-width box could be hit.
            _fDistance = fDistance ?? float.MaxValue;
            return fDistance.HasValue && mstrText.Length > 0;
        }
    }
}
