using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioRuntimeCommon.Map;

namespace CraftStudio.Render.Map
{
    /// <summary>
    /// Shared part of the map renderers: chunk meshing from the tile set's block types, proximity cube, voxel ray picking.
    /// Block (x, y, z) is centered on (x, y, z) * TileSize / 16 + HalfChunkOffset.
    /// </summary>
    internal abstract class BaseMapRenderer : Renderable
    {
        private class ChunkMesh
        {
            public VertexPositionNormalTexture[] Vertices;
            public int[] Indices;
        }

        /// <summary>
        /// Bounds the traversal: a ray crossing more than 1024 cells is reported as a miss.
        /// </summary>
        private const int MaxRaySteps = 1024;

        public Color ColorModulation = Color.White;
        public float Opacity = 1f;
        public IntVector3 ProximityCubeChunkDistance = new IntVector3(2, 2, 2);

        private CraftStudioCommon.ProjectData.TileSet mTileSet;
        private Dictionary<IntVector3, ChunkMesh> maRenderedChunks = new Dictionary<IntVector3, ChunkMesh>();

        public BaseMapRenderer(Renderer _renderer)
            : base(_renderer)
        {
        }

        public CraftStudioCommon.ProjectData.TileSet TileSet
        {
            get { return mTileSet; }
            set
            {
                mTileSet = value;
                // Meshes depend on the tile set's geometry and tile size, so all of them are
                // dropped.
                ClearAllRenderedChunks();
            }
        }

        public float BlockSize
        {
            // Tile size in pixels over 16: a 32 px tile gives 2 units, and no tile set gives 1.
            get { return (mTileSet != null ? mTileSet.TileSize : 16) * 0.0625f; }
        }

        public Vector3 HalfChunkOffset
        {
            get { return -MapChunk.ChunkSize.ToVector3() * 0.5f * BlockSize; }
        }

        public int ProximityCubeChunkCount
        {
            get { return (ProximityCubeChunkDistance.X * 2 + 1) * (ProximityCubeChunkDistance.Y * 2 + 1) * (ProximityCubeChunkDistance.Z * 2 + 1); }
        }

        public IntVector3 GetBlockPosition(Vector3 _vPosition)
        {
            // The half-block shift matches blocks centered on grid points. A point 0.4 block past
            // a center maps to that block; one 0.6 block before it maps to the previous block.
            Vector3 v = (_vPosition - HalfChunkOffset) / BlockSize + new Vector3(0.5f);
            return new IntVector3((int)Math.Floor(v.X), (int)Math.Floor(v.Y), (int)Math.Floor(v.Z));
        }

        public static IntVector3 GetChunkPosition(IntVector3 _blockPosition)
        {
            return new IntVector3(FloorDiv(_blockPosition.X, MapChunk.ChunkSize.X), FloorDiv(_blockPosition.Y, MapChunk.ChunkSize.Y), FloorDiv(_blockPosition.Z, MapChunk.ChunkSize.Z));
        }

        /// <summary>
        /// Floors so negative blocks fall into the lower chunk. -1 / 16 gives -1, where integer
        /// division would give 0.
        /// </summary>
        private static int FloorDiv(int _a, int _b)
        {
            return (int)Math.Floor((double)_a / _b);
        }

        public IntVector3 GetProximityCubeCenterChunk(Vector3 _vPosition)
        {
            return GetChunkPosition(GetBlockPosition(_vPosition));
        }

        public void MarkChunkDirty(IntVector3 _chunkPosition)
        {
            // A dropped mesh is rebuilt by the next RenderChunks that reaches this chunk.
            maRenderedChunks.Remove(_chunkPosition);
        }

        public void MarkAllChunksDirty()
        {
            maRenderedChunks.Clear();
        }

        public void ClearRenderedChunk(IntVector3 _chunkPosition)
        {
            maRenderedChunks.Remove(_chunkPosition);
        }

        public void ClearAllRenderedChunks()
        {
            maRenderedChunks.Clear();
        }

        public static byte GetBlockAt(MapChunks _chunks, IntVector3 _blockPosition)
        {
            IntVector3 chunkPosition = GetChunkPosition(_blockPosition);
            MapChunk chunk;
            // A missing chunk reads as empty (255). Floor division keeps local coordinates within
            // the chunk.
            if (!_chunks.TryGetValue(chunkPosition, out chunk)) return 255;
            IntVector3 local = _blockPosition - new IntVector3(chunkPosition.X * MapChunk.ChunkSize.X, chunkPosition.Y * MapChunk.ChunkSize.Y, chunkPosition.Z * MapChunk.ChunkSize.Z);
            return chunk.GetBlockAt(local.X, local.Y, local.Z);
        }

        /// <summary>
        /// Meshes the chunks that changed, then draws every non-empty chunk (optionally only those around the given centers).
        /// </summary>
        protected void RenderChunks(MapChunks _chunks, Vector2 _vTileSetTextureSize, IEnumerable<IntVector3> _centerChunks = null)
        {
            if (mTileSet == null) return;

            // Built only if some chunk needs meshing, and shared by all chunks meshed in this
            // call.
            Dictionary<byte, BlockGeometry> aGeometriesByType = null;
            foreach (KeyValuePair<IntVector3, MapChunk> pair in _chunks)
            {
                // Chunks outside every proximity cube are neither meshed nor drawn, and their
                // cached meshes stay.
                if (_centerChunks != null && !IsInProximityCube(pair.Key, _centerChunks)) continue;

                ChunkMesh mesh;
                if (!maRenderedChunks.TryGetValue(pair.Key, out mesh))
                {
                    if (aGeometriesByType == null) aGeometriesByType = new Dictionary<byte, BlockGeometry>();
                    mesh = BuildChunkMesh(pair.Key, pair.Value, _vTileSetTextureSize, aGeometriesByType);
                    maRenderedChunks[pair.Key] = mesh;
                }
                // Empty meshes stay cached so the chunk isn't rebuilt, but they aren't drawn.
                if (mesh.Indices.Length > 0)
                {
                    Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                        mesh.Vertices, 0, mesh.Vertices.Length, mesh.Indices, 0, mesh.Indices.Length / 3);
                }
            }
        }

        private bool IsInProximityCube(IntVector3 _chunkPosition, IEnumerable<IntVector3> _centerChunks)
        {
            foreach (IntVector3 center in _centerChunks)
            {
                IntVector3 d = _chunkPosition - center;
                // Inclusive per axis: distance 2 spans 5 chunks, so the default cube holds 5×5×5 =
                // 125, as ProximityCubeChunkCount gives.
                if (Math.Abs(d.X) <= ProximityCubeChunkDistance.X && Math.Abs(d.Y) <= ProximityCubeChunkDistance.Y && Math.Abs(d.Z) <= ProximityCubeChunkDistance.Z) return true;
            }
            return false;
        }

        private ChunkMesh BuildChunkMesh(IntVector3 _chunkPosition, MapChunk _chunk, Vector2 _vTextureSize, Dictionary<byte, BlockGeometry> _aGeometriesByType)
        {
            var lVertices = new List<VertexPositionNormalTexture>();
            var lIndices = new List<int>();
            IntVector3 size = MapChunk.ChunkSize;
            float fBlockSize = BlockSize;

            for (int z = 0; z < size.Z; z++)
            {
                for (int y = 0; y < size.Y; y++)
                {
                    for (int x = 0; x < size.X; x++)
                    {
                        byte uiBlockType = _chunk.GetBlockAt(x, y, z);
                        // 255 is empty, and types beyond the tile set's list are skipped.
                        if (uiBlockType == 255 || uiBlockType >= mTileSet.BlockTypes.Length) continue;

                        BlockGeometry geometry;
                        if (!_aGeometriesByType.TryGetValue(uiBlockType, out geometry))
                        {
                            geometry = BlockGeometryGenerator.GetGeometryForBlockType(mTileSet.BlockTypes[uiBlockType], mTileSet.TileSize, _vTextureSize);
                            _aGeometriesByType[uiBlockType] = geometry;
                        }

                        // Orientation counts quarter turns about Y: 1 gives 90°.
                        Matrix rotation = Matrix.CreateRotationY((int)_chunk.GetBlockOrientationAt(x, y, z) * MathHelper.PiOver2);
                        // HalfChunkOffset is not added here; Draw applies it as the world matrix.
                        Vector3 vCenter = new Vector3(_chunkPosition.X * size.X + x, _chunkPosition.Y * size.Y + y, _chunkPosition.Z * size.Z + z) * fBlockSize;
                        // Geometry is a list of quads, and each quad's first normal, rotated,
                        // stands for the face.
                        for (int iQuad = 0; iQuad * 4 < geometry.Vertices.Length; iQuad++)
                        {
                            Vector3 vNormal = Vector3.TransformNormal(geometry.Vertices[iQuad * 4].Normal, rotation);
                            if (IsFaceHidden(_chunk, x, y, z, vNormal, mTileSet.BlockTypes[uiBlockType].Shape)) continue;

                            int iBase = lVertices.Count;
                            for (int j = 0; j < 4; j++)
                            {
                                VertexPositionNormalTexture vertex = geometry.Vertices[iQuad * 4 + j];
                                lVertices.Add(new VertexPositionNormalTexture(Vector3.Transform(vertex.Position, rotation) + vCenter, vNormal, vertex.TextureCoordinate));
                            }
                            lIndices.AddRange(new[] { iBase, iBase + 1, iBase + 2, iBase, iBase + 2, iBase + 3 });
                        }
                    }
                }
            }
            return new ChunkMesh { Vertices = lVertices.ToArray(), Indices = lIndices.ToArray() };
        }

        /// <summary>
        /// A cube face against a cube neighbour (in the same chunk) can't be seen.
        /// </summary>
        private bool IsFaceHidden(MapChunk _chunk, int _x, int _y, int _z, Vector3 _vNormal, BlockShape _shape)
        {
            if (_shape != BlockShape.Cube) return false;
            // Rounding removes float noise left by the rotation so the normal maps to a one-block
            // neighbour offset.
            int nx = _x + (int)Math.Round(_vNormal.X), ny = _y + (int)Math.Round(_vNormal.Y), nz = _z + (int)Math.Round(_vNormal.Z);
            IntVector3 size = MapChunk.ChunkSize;
            // Neighbours in other chunks aren't looked up, so faces on chunk borders are always
            // kept.
            if (nx < 0 || ny < 0 || nz < 0 || nx >= size.X || ny >= size.Y || nz >= size.Z) return false;
            byte uiNeighbour = _chunk.GetBlockAt(nx, ny, nz);
            return uiNeighbour != 255 && uiNeighbour < mTileSet.BlockTypes.Length && mTileSet.BlockTypes[uiNeighbour].Shape == BlockShape.Cube;
        }

        /// <summary>
        /// Walks the block grid along the ray (voxel traversal). On a hit: the block hit, the empty block just before it
        /// (where a new block goes), the distance along the ray and the normal of the face entered.
        /// </summary>
        public bool RayIntersects(Ray _ray, MapChunks _chunks, out IntVector3 _blockPosition, out IntVector3 _targetBlockPosition, out float _fDistance, out Vector3 _vNormal)
        {
            float fBlockSize = BlockSize;
            // Converts to block units, shifted half a block so cell borders fall on integers,
            // matching GetBlockPosition. Start and direction are scaled alike, so t stays the
            // ray's own parameter, a world distance when Direction has unit length.
            Vector3 vStart = (_ray.Position - HalfChunkOffset) / fBlockSize + new Vector3(0.5f);
            Vector3 vDirection = _ray.Direction / fBlockSize;

            int[] aCell = { (int)Math.Floor(vStart.X), (int)Math.Floor(vStart.Y), (int)Math.Floor(vStart.Z) };
            float[] aStart = { vStart.X, vStart.Y, vStart.Z };
            float[] aDirection = { vDirection.X, vDirection.Y, vDirection.Z };
            int[] aStep = new int[3];
            float[] aMax = new float[3];
            float[] aDelta = new float[3];
            for (int i = 0; i < 3; i++)
            {
                aStep[i] = Math.Sign(aDirection[i]);
                aDelta[i] = aDirection[i] != 0f ? Math.Abs(1f / aDirection[i]) : float.MaxValue;
                // Ray parameter to the first border on each axis. Start 2.3 with direction 0.5
                // gives 1.4; with -0.5 it gives 0.6. A zero axis gets MaxValue and is never
                // picked.
                aMax[i] = aDirection[i] > 0f ? (aCell[i] + 1 - aStart[i]) / aDirection[i]
                        : aDirection[i] < 0f ? (aCell[i] - aStart[i]) / aDirection[i] : float.MaxValue;
            }

            IntVector3 previous = new IntVector3(aCell[0], aCell[1], aCell[2]);
            float fT = 0f;
            int iLastAxis = -1;
            for (int iStep = 0; iStep < MaxRaySteps; iStep++)
            {
                IntVector3 cell = new IntVector3(aCell[0], aCell[1], aCell[2]);
                // The start cell is tested first. A ray starting inside a block hits at distance
                // 0, with a zero normal and the target equal to the block.
                if (GetBlockAt(_chunks, cell) != 255)
                {
                    _blockPosition = cell;
                    _targetBlockPosition = previous;
                    _fDistance = fT;
                    _vNormal = Vector3.Zero;
                    // The normal points against the step on the last axis crossed, which is the
                    // face entered.
                    if (iLastAxis == 0) _vNormal.X = -aStep[0];
                    else if (iLastAxis == 1) _vNormal.Y = -aStep[1];
                    else if (iLastAxis == 2) _vNormal.Z = -aStep[2];
                    return true;
                }
                previous = cell;

                // Advance along the axis with the nearest border; on ties the later axis wins.
                iLastAxis = aMax[0] < aMax[1] ? (aMax[0] < aMax[2] ? 0 : 2) : (aMax[1] < aMax[2] ? 1 : 2);
                // Reached only when the direction is zero on all axes.
                if (aMax[iLastAxis] == float.MaxValue) break;
                fT = aMax[iLastAxis];
                aCell[iLastAxis] += aStep[iLastAxis];
                aMax[iLastAxis] += aDelta[iLastAxis];
            }

            _blockPosition = IntVector3.Zero;
            _targetBlockPosition = IntVector3.Zero;
            _fDistance = float.MaxValue;
            _vNormal = Vector3.Zero;
            return false;
        }
    }

    /// <summary>
    /// Read-only map renderer (previews, scene map renderers): draws the streamed chunks of a map.
    /// </summary>
    internal class MapRenderer : BaseMapRenderer
    {
        private CraftStudioCommon.ProjectData.Map mMap;

        public Texture2D TileSetTexture;
        public Func<IEnumerable<IntVector3>> GetCameraCenterChunks;

        public MapRenderer(Renderer _renderer, CraftStudioCommon.ProjectData.Map _map)
            : base(_renderer)
        {
            mMap = _map;
        }

        public override void Draw()
        {
            if (TileSet == null || TileSetTexture == null) return;

            Renderer.SetTexture(TileSetTexture);
            Renderer.SetColor(ColorModulation, Opacity);
            // Meshes and RayIntersects both work relative to HalfChunkOffset; this translation
            // places the meshes to match.
            Renderer.PushWorldMatrix(Matrix.CreateTranslation(HalfChunkOffset));
            Renderer.ApplyEffect();
            // Without a center provider every chunk is meshed and drawn.
            RenderChunks(mMap.Chunks, new Vector2(TileSetTexture.Width, TileSetTexture.Height), GetCameraCenterChunks != null ? GetCameraCenterChunks() : null);
            Renderer.PopWorldMatrix();
        }

        public override bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal)
        {
            IntVector3 blockPosition, targetBlockPosition;
            return RayIntersects(_ray, mMap.Chunks, out blockPosition, out targetBlockPosition, out _fDistance, out _vNormal);
        }
    }
}
