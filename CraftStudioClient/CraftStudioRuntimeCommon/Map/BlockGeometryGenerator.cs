/*
 * Builds the textured mesh for a single block type: each quad of the shape's unit-cube geometry is
 * centred on the origin, scaled to the block size, mapped to its tile in the texture, and the mesh
 * is finalised by Build.
 */
using System;
using Microsoft.Xna.Framework;
using CraftStudioCommon.ProjectData;
using CraftStudio.Render.Map.Blocks;
using CraftStudio.Render.Primitives;

namespace CraftStudioRuntimeCommon.Map
{
    /// <summary>
    /// Textured geometry of one map block type, centered on the origin, one block = tile size / 16 units.
    /// </summary>
    internal class BlockGeometry : Primitive
    {
        public BlockGeometry(BlockType _blockType, ushort _uiTileSize, Vector2 _vTextureSize)
        {
            Vector3[][] aQuads = BaseBlock.GetQuads(_blockType.Shape);
            // 1/16 of the tile size: a 16-pixel tile gives 1 unit per block, and a 32-pixel tile
            // gives 2.
            float fBlockSize = _uiTileSize * 0.0625f;
            int iQuadCount = _blockType.UVQuadOffsets.Length;

            for (int i = 0; i < aQuads.Length; i++)
            {
                // UV offsets repeat when there are fewer than quads: with 3 offsets, quad 4 uses
                // offset 1. With none, every quad uses tile (0,0).
                int iUVQuad = iQuadCount > 0 ? i % iQuadCount : 0;
                Point offset = iQuadCount > 0 ? _blockType.UVQuadOffsets[iUVQuad] : Point.Zero;
                // Quads without a transform entry get transform value 0.
                BlockUVQuadTransform transform = iUVQuad < _blockType.UVQuadTransforms.Length ? _blockType.UVQuadTransforms[iUVQuad] : (BlockUVQuadTransform)0;
                Point[] aUVPoints = BaseBlock.ApplyQuadUVTransform(
                    BaseBlock.GetUVPoints(_blockType.Shape, i, offset, _uiTileSize),
                    BaseBlock.GetUVCenter(_blockType.Shape, i, offset, _uiTileSize), transform);

                Vector3[] aCorners = new Vector3[4];
                for (int j = 0; j < 4; j++)
                {
                    // Quad corners lie in the 0..1 cube; subtracting 0.5 centres the block on the
                    // origin before scaling.
                    aCorners[j] = (aQuads[i][j] - new Vector3(0.5f)) * fBlockSize;
                }
                // Pixel UVs become 0..1 texture coordinates by dividing by the texture size: pixel
                // (32,16) on a 128x64 texture gives (0.25,0.25).
                AddQuad(aCorners, Array.ConvertAll(aUVPoints, _point => new Vector2(_point.X / _vTextureSize.X, _point.Y / _vTextureSize.Y)));
            }
            Build();
        }
    }

    internal static class BlockGeometryGenerator
    {
        public static BlockGeometry GetGeometryForBlockType(BlockType _blockType, ushort _uiTileSize, Vector2 _vTextureSize)
        {
            return new BlockGeometry(_blockType, _uiTileSize, _vTextureSize);
        }
    }
}
