/*
 * Stores voxel maps as 32-block cubic chunks keyed by chunk location. Map turns a world block
 * position into a chunk location and local offset with floor division, and creates chunks on
 * demand when a non-empty block is written. MapChunks saves the chunk grid separately from the map
 * asset, one DEFLATE blob per chunk. MapChunk caches that blob and drops it on every block change.
 * MapStream hands out unsent chunk locations near a center, nearest first, and remembers every
 * location handed out, so later queue setups skip them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    /// <summary>
    /// Stored as one byte per block in a chunk's orientation array, so values must fit 0-255.
    /// </summary>
    public enum BlockOrientation : byte
    {
        North = 0,
        East = 1,
        South = 2,
        West = 3,

        /// <summary>
        /// These aliases share value 0 with North, so casting 0 back shows as the same value under
        /// any of the three names.
        /// </summary>
        PositiveX = North,
        FrontTop = North,
    }

    //--------------------------------------------------------------------------
    // .csmap: u16 tileSetId. The chunks are kept apart (MapChunks form) and streamed.
    public class Map : Asset
    {
        public static readonly IntVector3 InitialBlockPosition = IntVector3.Zero;

        /// <summary>
        /// MaxValue marks no tile set. UpdateAssetReferences passes it through RemapAssetId like
        /// any id.
        /// </summary>
        public ushort TileSetId = ushort.MaxValue;
        public MapChunks Chunks;

        // A new map holds one block so there is something to build on
        public Map(ushort _uiId) : base(_uiId)
        {
            SetupEmptyChunks();
            MapChunk chunk = new MapChunk(true);
            // Block id 0 at the origin, which falls in chunk (0,0,0) at local (0,0,0).
            chunk.SetBlockAt(InitialBlockPosition.X, InitialBlockPosition.Y, InitialBlockPosition.Z, 0, BlockOrientation.North);
            Chunks[IntVector3.Zero] = chunk;
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.Map; } }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            _writer.Write(TileSetId);
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            TileSetId = _reader.ReadUInt16();
            // After loading, Chunks is null. GetBlockIDAt tolerates this, but SetBlockCuboid
            // dereferences Chunks, so chunks must be set with SetupEmptyChunks or a deserialized
            // MapChunks first.
            Chunks = null;
        }

        public override void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds)
        {
            TileSetId = RemapAssetId(TileSetId, _oldToNewIds);
        }

        public void SetupEmptyChunks()
        {
            Chunks = new MapChunks();
        }

        public static IntVector3 GetChunkLocation(IntVector3 _blockPosition)
        {
            // Floor division keeps negative positions in the right chunk. For x = -1, FloorDiv(-1,
            // 32) = floor(-0.03125) = -1, giving local x = -1 - (-1 * 32) = 31, where truncating
            // integer division would give chunk 0.
            return new IntVector3(FloorDiv(_blockPosition.X, MapChunk.ChunkWidth), FloorDiv(_blockPosition.Y, MapChunk.ChunkHeight), FloorDiv(_blockPosition.Z, MapChunk.ChunkDepth));
        }

        static int FloorDiv(int _a, int _b)
        {
            return (int)Math.Floor((float)_a / _b);
        }

        // 255 where there is no block
        public byte GetBlockIDAt(IntVector3 _position)
        {
            MapChunk chunk;
            IntVector3 chunkLocation = GetChunkLocation(_position);
            // A missing chunk, or no chunk table at all, reads as EmptyBlockId.
            if (Chunks == null || !Chunks.TryGetValue(chunkLocation, out chunk)) return MapChunk.EmptyBlockId;
            return chunk.GetBlockAt(_position.X - chunkLocation.X * MapChunk.ChunkWidth, _position.Y - chunkLocation.Y * MapChunk.ChunkHeight, _position.Z - chunkLocation.Z * MapChunk.ChunkDepth);
        }

        // Fills the cuboid between two block positions (inclusive) with a block type (255 erases)
        public void SetBlockCuboid(IntVector3 _start, IntVector3 _end, byte _uiBlockId, BlockOrientation _orientation)
        {
            // Min/Max make corner order irrelevant and both ends inclusive: (0,0,0) to (1,1,1)
            // touches 8 blocks.
            for (int x = Math.Min(_start.X, _end.X); x <= Math.Max(_start.X, _end.X); x++)
                for (int y = Math.Min(_start.Y, _end.Y); y <= Math.Max(_start.Y, _end.Y); y++)
                    for (int z = Math.Min(_start.Z, _end.Z); z <= Math.Max(_start.Z, _end.Z); z++)
                    {
                        IntVector3 chunkLocation = GetChunkLocation(new IntVector3(x, y, z));
                        MapChunk chunk;
                        if (!Chunks.TryGetValue(chunkLocation, out chunk))
                        {
                            // Erasing inside a chunk that does not exist is skipped, so erasing
                            // never creates chunks. Chunks emptied by erasing stay in the table.
                            if (_uiBlockId == MapChunk.EmptyBlockId) continue;
                            chunk = new MapChunk(true);
                            Chunks[chunkLocation] = chunk;
                        }
                        // The local offset is the world position minus the chunk's origin
                        // (location times chunk size), always 0-31 on each axis.
                        chunk.SetBlockAt(x - chunkLocation.X * MapChunk.ChunkWidth, y - chunkLocation.Y * MapChunk.ChunkHeight, z - chunkLocation.Z * MapChunk.ChunkDepth, _uiBlockId, _orientation);
                    }
        }
    }

    //--------------------------------------------------------------------------
    // .csmapchunks: i32 count, count x (i32 x, y, z chunk location, i32 length, compressed chunk; length 0 = empty chunk)
    public class MapChunks : Dictionary<IntVector3, MapChunk>
    {
        public void Serialize(BinaryWriter _writer)
        {
            // Chunks are written in the dictionary's enumeration order. The reader does not depend
            // on order because each chunk carries its location.
            _writer.Write(Count);
            foreach (KeyValuePair<IntVector3, MapChunk> pair in this)
            {
                Asset.WriteIntVector3(_writer, pair.Key);
                Asset.WriteBytes(_writer, pair.Value.CompressedChunkData);
            }
        }

        public static MapChunks Deserialize(BinaryReader _reader)
        {
            MapChunks chunks = new MapChunks();
            int iCount = _reader.ReadInt32();
            for (int i = 0; i < iCount; i++)
            {
                IntVector3 location = Asset.ReadIntVector3(_reader);
                byte[] data = Asset.ReadBytes(_reader);
                // Data of length 0 marks a chunk with no blocks. The constructor already fills ids
                // with EmptyBlockId, so nothing needs decompressing.
                MapChunk chunk = new MapChunk(data.Length == 0);
                // The read bytes are kept as the cached compressed form, so saving an unchanged
                // chunk again does not recompress it.
                if (data.Length > 0) chunk.SetupFromCompressedData(data, MapChunk.FormatVersion, true);
                chunks[location] = chunk;
            }
            return chunks;
        }
    }

    //--------------------------------------------------------------------------
    // 32x32x32 blocks: block ids (255 = none) then orientations, index x + 32 * (y + 32 * z), DEFLATE-compressed
    public class MapChunk
    {
        public const int ChunkWidth = 32;
        public const int ChunkHeight = 32;
        public const int ChunkDepth = 32;
        /// <summary>
        /// 32 * 32 * 32 = 32768 blocks; each array below has this many bytes.
        /// </summary>
        public const int BlockCount = ChunkWidth * ChunkHeight * ChunkDepth;
        public const byte EmptyBlockId = 255;
        /// <summary>
        /// Only data tagged with this version is accepted by SetupFromCompressedData.
        /// </summary>
        public const int FormatVersion = 2;

        public static readonly IntVector3 ChunkSize = new IntVector3(ChunkWidth, ChunkHeight, ChunkDepth);
        public static readonly Vector3 ChunkSizeVector = new Vector3(ChunkWidth, ChunkHeight, ChunkDepth);

        byte[] maBlockIds;
        byte[] maBlockOrientations;
        /// <summary>
        /// Null means the cache is stale or was never built; CompressedChunkData rebuilds it on
        /// demand.
        /// </summary>
        byte[] maCompressedData;

        public MapChunk(bool _bIsEmpty)
        {
            maBlockIds = new byte[BlockCount];
            maBlockOrientations = new byte[BlockCount];
            // Every block starts as EmptyBlockId. Orientations start at 0, which is North.
            for (int i = 0; i < BlockCount; i++) maBlockIds[i] = EmptyBlockId;
        }

        /// <summary>
        /// Scans all 32768 ids on each call.
        /// </summary>
        public bool IsEmpty { get { return Array.TrueForAll(maBlockIds, x => x == EmptyBlockId); } }

        /// <summary>
        /// Example: (1,2,3) gives 1 + 32 * (2 + 32 * 3) = 3137. Coordinates are not range-checked:
        /// x = 32, y = 0 lands on the cell of (0,1,0), and indexes past the array throw.
        /// </summary>
        static int GetIndex(int _x, int _y, int _z) { return _x + ChunkWidth * (_y + ChunkHeight * _z); }

        public byte GetBlockAt(int _x, int _y, int _z) { return maBlockIds[GetIndex(_x, _y, _z)]; }
        public BlockOrientation GetBlockOrientationAt(int _x, int _y, int _z) { return (BlockOrientation)maBlockOrientations[GetIndex(_x, _y, _z)]; }

        public void SetBlockAt(int _x, int _y, int _z, byte _uiBlockId, BlockOrientation _orientation)
        {
            int iIndex = GetIndex(_x, _y, _z);
            maBlockIds[iIndex] = _uiBlockId;
            maBlockOrientations[iIndex] = (byte)_orientation;
            // Any change invalidates the cached compressed bytes.
            maCompressedData = null;
        }

        // Empty array for a chunk without blocks
        public byte[] CompressedChunkData
        {
            get
            {
                if (maCompressedData == null)
                {
                    // An empty chunk is not cached: a new zero-length array is returned and
                    // maCompressedData stays null.
                    if (IsEmpty) return new byte[0];
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // The DeflateStream is disposed before ToArray so its final compressed
                        // block is flushed into the MemoryStream. ToArray still works after the
                        // MemoryStream is closed.
                        using (DeflateStream deflate = new DeflateStream(stream, CompressionMode.Compress))
                        {
                            // Ids are written first, then orientations, 65536 bytes before
                            // compression. SetupFromCompressedData reads them back in the same
                            // order.
                            deflate.Write(maBlockIds, 0, BlockCount);
                            deflate.Write(maBlockOrientations, 0, BlockCount);
                        }
                        maCompressedData = stream.ToArray();
                    }
                }
                return maCompressedData;
            }
        }

        // _bKeepCompressedData: keep the given bytes as the chunk's compressed form
        public void SetupFromCompressedData(byte[] _data, int _iFormatVersion, bool _bKeepCompressedData = false)
        {
            // A version mismatch throws before either array is touched, so the chunk keeps its
            // previous contents.
            if (_iFormatVersion != FormatVersion) throw new InvalidDataException("Unsupported map chunk format " + _iFormatVersion);
            using (MemoryStream stream = new MemoryStream(_data))
            using (DeflateStream deflate = new DeflateStream(stream, CompressionMode.Decompress))
            {
                ReadFully(deflate, maBlockIds);
                ReadFully(deflate, maBlockOrientations);
            }
            // When kept, the caller's array itself becomes the cache rather than a copy.
            maCompressedData = _bKeepCompressedData ? _data : null;
        }

        static void ReadFully(Stream _stream, byte[] _buffer)
        {
            int iRead = 0;
            while (iRead < _buffer.Length)
            {
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full. A return of 0 means the stream ended early.
                int iCount = _stream.Read(_buffer, iRead, _buffer.Length - iRead);
                if (iCount == 0) throw new InvalidDataException("Truncated map chunk");
                iRead += iCount;
            }
        }
    }

    //--------------------------------------------------------------------------
    // Queue of the chunks to send to a streaming channel: those of the proximity cube (all of them for a
    // distance of zero), nearest first, each chunk once per stream
    public class MapStream
    {
        readonly MapChunks mChunks;
        /// <summary>
        /// Never cleared, so a location handed out once is excluded from every later
        /// SetupChunkQueue on this stream.
        /// </summary>
        readonly HashSet<IntVector3> mSentChunks = new HashSet<IntVector3>();
        readonly Queue<IntVector3> mChunkQueue = new Queue<IntVector3>();

        public MapStream(MapChunks _chunks)
        {
            mChunks = _chunks;
        }

        public bool IsChunkQueueEmpty { get { return mChunkQueue.Count == 0; } }
        public uint ChunkQueueSize { get { return (uint)mChunkQueue.Count; } }

        public void SetupChunkQueue(IntVector3 _center, IntVector3 _distance)
        {
            // A zero distance means the whole map rather than only the center chunk.
            bool bAll = _distance == IntVector3.Zero;
            // A box test on each axis. Center (0,0,0) with distance (1,1,1) admits up to 3 * 3 * 3
            // = 27 chunk locations. The query is lazy and runs in the foreach below.
            IEnumerable<IntVector3> locations = mChunks.Keys.Where(x => !mSentChunks.Contains(x) && (bAll ||
                (Math.Abs(x.X - _center.X) <= _distance.X && Math.Abs(x.Y - _center.Y) <= _distance.Y && Math.Abs(x.Z - _center.Z) <= _distance.Z)));

            // Queued but not yet dequeued locations are dropped here. They were never marked sent,
            // so they are reconsidered under the new center.
            mChunkQueue.Clear();
            // Sorted by squared distance from the center, with ties broken by X, then Y, then Z,
            // so the order is repeatable. (0,1,0) and (1,0,0) both have distance 1, and (0,1,0)
            // comes first.
            foreach (IntVector3 location in locations.OrderBy(x => (x - _center).ToVector3().LengthSquared()).ThenBy(x => x.X).ThenBy(x => x.Y).ThenBy(x => x.Z))
            {
                mChunkQueue.Enqueue(location);
            }

            // A stream of everything gets at least one (possibly empty) chunk so its receiver knows it has ended
            if (bAll && mChunkQueue.Count == 0 && mSentChunks.Count == 0)
            {
                // The center may have no chunk, in which case GetChunkFromQueue yields a null
                // chunk for it.
                mChunkQueue.Enqueue(_center);
            }
        }

        // The location of the next chunk; the chunk is null when there is none at that location
        public IntVector3 GetChunkFromQueue(out MapChunk _chunk)
        {
            // Dequeue throws on an empty queue, so callers check IsChunkQueueEmpty first. A
            // location counts as sent as soon as it is dequeued.
            IntVector3 location = mChunkQueue.Dequeue();
            mSentChunks.Add(location);
            // TryGetValue sets _chunk to null when the location has no chunk.
            mChunks.TryGetValue(location, out _chunk);
            return location;
        }
    }
}
