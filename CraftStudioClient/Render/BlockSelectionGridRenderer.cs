/*
 * Draws the active tile set's block types as a grid of small rotated 3D blocks, BlocksPerRow to a
 * row and shifted by ScrollOffset. It then marks the active block type with a translucent magenta
 * cube slightly larger than a block.
 */
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioRuntimeCommon.Map;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudio.Render.Primitives;
using CraftStudio.Project.Map;
using CraftStudio.Render.Map;
using NuclearWinter;

namespace CraftStudio.Render
{
    class BlockSelectionGridRenderer : Renderable
    {
        private CraftStudio.Project.Map.MapTab mMapTab;

        public const float DefaultBlockSize = 60;
        public float BlockSize;
        public float BlockSpacing;

        public int BlocksPerRow = 4;

        public float AngleX = -MathHelper.PiOver4;
        public float AngleY = MathHelper.PiOver4;

        private Box mHighlightCube;
        public float ScrollOffset;

        public BlockSelectionGridRenderer(Renderer _renderer, CraftStudio.Project.Map.MapTab _mapTab)
            : base(_renderer)
        {
            mMapTab = _mapTab;
            mHighlightCube = new Box(Vector3.One);
        }

        public override bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal)
        {
            // Always reports a miss at maximum distance, so ray picking never selects anything
            // through this renderable.
            _fDistance = float.MaxValue;
            _vNormal = Vector3.Zero;
            return false;
        }
        
        public override void Draw()
        {
            // Cell size follows the row width: with 4 per row a block is 0.125 and spacing is
            // 0.25, so a row spans 1 unit. DrawHighlight relies on these values having been set
            // here.
            BlockSize = 0.5f / (float)BlocksPerRow;
            BlockSpacing = BlockSize * 2;

            Renderer.SetTexture(mMapTab.TileSetTexture);
            Renderer.SetColor(Color.White, 1f);
            Vector2 vTexSize = new Vector2(mMapTab.TileSetTexture.Width, mMapTab.TileSetTexture.Height);
            // Shifts the whole grid by half a cell so cell centres fall at 0.125, 0.375 and so on,
            // then moves it up by ScrollOffset.
            Renderer.PushWorldMatrix(Matrix.CreateTranslation(new Vector3(BlockSpacing / 2, BlockSpacing / 2 - ScrollOffset, 0)));
            for (byte i = 0; i < mMapTab.ActiveTileSet.BlockTypes.Length; ++i)
            {
                var p = BlockGeometryGenerator.GetGeometryForBlockType(mMapTab.ActiveTileSet.BlockTypes[i], mMapTab.ActiveTileSet.TileSize, vTexSize);

                // Flips Y and tilts the block 45° about Y and -45° about X. It then scales a
                // TileSize*0.0625 extent down to BlockSize and places it at column i %
                // BlocksPerRow, row i / BlocksPerRow. For example, i = 5 with 4 per row lands at
                // column 1, row 1, offset (0.25, 0.25).
                Renderer.PushWorldMatrix(Matrix.CreateScale(1, -1, 1) * Matrix.CreateRotationY(AngleY) * Matrix.CreateRotationX(AngleX) * Matrix.CreateScale(BlockSize / mMapTab.ActiveTileSet.TileSize / 0.0625f) * Matrix.CreateTranslation((i % BlocksPerRow) * BlockSpacing, (i / BlocksPerRow) * BlockSpacing, 0));
                Renderer.ApplyEffect();
                Renderer.Game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
                Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, p.Vertices, 0, p.Vertices.Length, p.Indices, 0, p.Indices.Length / 3);
                Renderer.PopWorldMatrix();

            }
            Renderer.PopWorldMatrix();

            DrawHighlight();
        }

        public void DrawHighlight()
        {
            Renderer.SetTexture(Renderer.Game.WhitePixelTex);
            Renderer.SetColor(Color.Magenta, 0.8f);
            // Combined with the scale below, the cube comes out 1.125 times BlockSize, so it
            // encloses the block with a margin.
            mHighlightCube.Setup(new Vector3(mMapTab.ActiveTileSet.TileSize * 1.125f * 0.0625f));
            byte blockTypeIndex = mMapTab.ActiveBlockTypeIndex;
            // Same cell placement as the grid blocks, without the Y flip, with the scroll and
            // half-cell shifts applied after the cell offset.
            Renderer.PushWorldMatrix(Matrix.CreateRotationY(AngleY) * Matrix.CreateRotationX(AngleX) * Matrix.CreateScale(BlockSize / mMapTab.ActiveTileSet.TileSize / 0.0625f) * Matrix.CreateTranslation((blockTypeIndex % BlocksPerRow) * BlockSpacing, (blockTypeIndex / BlocksPerRow) * BlockSpacing - ScrollOffset, 0) * Matrix.CreateTranslation(new Vector3(BlockSpacing / 2, BlockSpacing / 2, 0)));
            Renderer.ApplyEffect();
            Renderer.Game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, mHighlightCube.Vertices, 0, mHighlightCube.Vertices.Length, mHighlightCube.Indices, 0, mHighlightCube.Indices.Length / 3);
            // Culling is reset to none after the highlight, so later drawing is not affected by
            // the counter-clockwise culling used here.
            Renderer.Game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            Renderer.PopWorldMatrix();
        }
    }
}
