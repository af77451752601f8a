/*
 * Shows the active tile set's texture in a paint viewport and passes paint actions and tool
 * changes to the owning map tab. Drawing layers the texture, the active block's UV layout and the
 * brush overlay in one sprite batch. Painting is allowed only while the map tab reports the tile
 * set as editable. Each stroke goes to the client keyed by the active tile set's id.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Map
{
    class TileSetViewport : PaintableTextureViewport
    {
        private MapTab mMapTab;

        public TileSetViewport (MapTab _mapTab)
            : base (_mapTab.ProjectPane.Screen, _mapTab.ProjectPane.Manager)
        {
            mMapTab = _mapTab;
        }

        #region Drawing

        public override void Draw ()
        {
            // The return comes before BeginDraw, so BeginDraw and EndDraw are skipped together
            // when there is no texture.
            if (this.mTexture == null)
            {
                return;
            }

            BeginDraw ();
            SetupViewport ();

            // Immediate sorting draws in call order, so the UV layout and brush overlay land on
            // top of the texture; point sampling keeps texels as sharp squares when zoomed.
            mManager.Game.SpriteBatch.Begin (SpriteSortMode.Immediate,
                BlendState.AlphaBlend, SamplerState.PointWrap, null, null);

            DrawTexture ();

            mMapTab.DrawActiveBlockUVLayout (mvTexturePosition, mfLerpScale, false);
            DrawBrushOverlay ();
            mManager.Game.SpriteBatch.End ();

            EndDraw ();
        }

        #endregion

        #region PaintableTextureViewport implementation

        protected override bool CanPaint()
        {
            return mMapTab.CanEditTileSet;
        }

        protected override void OnPaintToolChanged ()
        {
            var button = mMapTab.PaintToolButtonSet.Buttons.FirstOrDefault(x => (PaintableTexturePaintTool) x.Tag == PaintTool);
            if (button != null)
            {
                mMapTab.PaintToolButtonSet.SelectedButtonIndex = mMapTab.PaintToolButtonSet.Buttons.IndexOf(button);
            }
        }

        protected override void OnPaintBrushSizeChanged ()
        {
            mMapTab.PaintBrushSizeSlider.Value = (int) PaintBrushSize;
        }

        protected override void OnPaintColorChanged ()
        {
            mMapTab.PaintColorButton.IconColor = PaintColor;
        }

        protected override void OnPaint(Rectangle _targetRect, Color _color)
        {
            mMapTab.ProjectPane.Client.SetTexelRect (mMapTab.ActiveTileSet.Id, _targetRect, _color);
        }

        protected override void OnPaintData (Rectangle _targetRect, byte[] _pngData)
        {
            // The rectangle's X and Y are cast to ushort for the client call, so only the top-left
            // corner is sent and it must lie within 0 to 65535.
            mMapTab.ProjectPane.Client.SetTexelDataRect (mMapTab.ActiveTileSet.Id, (ushort) _targetRect.X, (ushort) _targetRect.Y, _pngData);
        }

        #endregion
    }
}
