using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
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
        public BlockGeometry(VertexPositionNormalTexture[] _aVertices, short[] _aIndices)
        {
            Vertices = _aVertices;
            Indices = _aIndices;
            LineIndices = new short[0];
        }
    }

    internal static class BlockGeometryGenerator
    {
        public static BlockGeometry GetGeometryForBlockType(BlockType _blockType, ushort _uiTileSize, Vector2 _vTextureSize)
        {
            Vector3[][] aQuads = BaseBlock.GetQuads(_blockType.Shape);
            var aVertices = new VertexPositionNormalTexture[aQuads.Length * 4];
            var aIndices = new short[aQuads.Length * 6];
            float fBlockSize = _uiTileSize * 0.0625f;
            int iQuadCount = _blockType.UVQuadOffsets.Length;

            for (int i = 0; i < aQuads.Length; i++)
            {
                Vector3[] q = aQuads[i];
                int iUVQuad = iQuadCount > 0 ? i % iQuadCount : 0;
                Point offset = iQuadCount > 0 ? _blockType.UVQuadOffsets[iUVQuad] : Point.Zero;
                BlockUVQuadTransform transform = iUVQuad < _blockType.UVQuadTransforms.Length ? _blockType.UVQuadTransforms[iUVQuad] : (BlockUVQuadTransform)0;
                Point[] aUVPoints = BaseBlock.ApplyQuadUVTransform(
                    BaseBlock.GetUVPoints(_blockType.Shape, i, offset, _uiTileSize),
                    BaseBlock.GetUVCenter(_blockType.Shape, i, offset, _uiTileSize), transform);

                Vector3 vNormal = Vector3.Cross(q[3] - q[1], q[2] - q[0]);
                if (vNormal != Vector3.Zero) vNormal.Normalize();
                for (int j = 0; j < 4; j++)
                {
                    aVertices[i * 4 + j] = new VertexPositionNormalTexture((q[j] - new Vector3(0.5f)) * fBlockSize, vNormal,
                        new Vector2(aUVPoints[j].X / _vTextureSize.X, aUVPoints[j].Y / _vTextureSize.Y));
                }
                short iBase = (short)(i * 4);
                aIndices[i * 6] = iBase;
                aIndices[i * 6 + 1] = (short)(iBase + 1);
                aIndices[i * 6 + 2] = (short)(iBase + 2);
                aIndices[i * 6 + 3] = iBase;
                aIndices[i * 6 + 4] = (short)(iBase + 2);
                aIndices[i * 6 + 5] = (short)(iBase + 3);
            }
            return new BlockGeometry(aVertices, aIndices);
        }
    }
}
