/*
 * Defines a tile set asset: a texture of block tiles plus a fixed array of 255 block types, each
 * with a shape and per-quad texture offsets and transforms. A new TileSet gives each block type
 * its own tile across the texture. BlockType.SetupUVQuads recomputes the quad offsets for a chosen
 * unwrap mode and the current shape. Saving writes the tile size, the texture bytes and then every
 * block type in index order, and loading reads them back in that same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    public enum BlockShape : byte
    {
        Cube,
        Slope,
        InvertedSlope,
        Stairs,
        InvertedStairs,
        HorizontalSlab,
        VerticalSlab,
        Pane,
        Post,
        InwardSlopeCorner,
        InwardStairsCorner,
        InwardPaneCorner,
    }

    //--------------------------------------------------------------------------
    // .cstileset: u16 tileSize, texture, 255 block types
    public class TileSet : Asset
    {
        public const int BlockTypeCount = 255;

        public ushort TileSize = 16;
        public AssetTexture Texture;
        public BlockType[] BlockTypes = new BlockType[BlockTypeCount];

        public TileSet(ushort _uiId) : base(_uiId)
        {
            Texture = new AssetTexture(256, 256);
            for (int i = 0; i < BlockTypeCount; i++)
            {
                BlockTypes[i] = new BlockType();
                // Block i starts on tile column i % 16, row i / 16, with all quads collapsed
                // there. With TileSize 16, block 17 gets offset (16, 16). Shape is still Cube at
                // this point, so each block gets six quads.
                BlockTypes[i].SetupUVQuads(BlockUVUnwrapMode.Collapsed, new Point((i % 16) * TileSize, (i / 16) * TileSize), TileSize);
            }
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.TileSet; } }

        public void SetTexelRect(Rectangle _rect, System.Drawing.Color _color)
        {
            Texture.FillRect(_rect, _color);
        }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            _writer.Write(TileSize);
            // The order here (tile size, texture bytes, then block types) must match
            // DeserializeContent exactly, since nothing in the stream marks the fields.
            WriteBytes(_writer, Texture.RawData);
            foreach (BlockType blockType in BlockTypes)
            {
                blockType.Serialize(_writer);
            }
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            // Reading TileSize does not re-run SetupUVQuads, so the quad offsets come from the
            // stream as saved.
            TileSize = _reader.ReadUInt16();
            Texture = new AssetTexture(ReadBytes(_reader));
            // Exactly BlockTypeCount block types are read, matching the fixed count that
            // SerializeContent writes.
            for (int i = 0; i < BlockTypeCount; i++)
            {
                BlockTypes[i] = BlockType.Deserialize(_reader);
            }
        }
    }

    //--------------------------------------------------------------------------
    // A block type of a tile set: its shape and where each of its quads takes its texture
    public class BlockType
    {
        public BlockShape Shape = BlockShape.Cube;
        public BlockUVUnwrapMode UVUnwrapMode = BlockUVUnwrapMode.Collapsed;
        public Point[] UVQuadOffsets = new Point[6];
        public BlockUVQuadTransform[] UVQuadTransforms = new BlockUVQuadTransform[6];

        /// <summary>
        /// Gives the number of textured quads a shape is built from. Cube, both slabs, Pane and
        /// Post fall to the default of six.
        /// </summary>
        public static int GetQuadCount(BlockShape _shape)
        {
            switch (_shape)
            {
                case BlockShape.Slope:
                case BlockShape.InvertedSlope:
                case BlockShape.InwardSlopeCorner:
                    return 5;
                case BlockShape.Stairs:
                case BlockShape.InvertedStairs:
                case BlockShape.InwardPaneCorner:
                    return 10;
                case BlockShape.InwardStairsCorner:
                    return 12;
                default:
                    return 6;
            }
        }

        // Collapsed: every quad on the tile at _offset; Full: one tile per quad in a row from _offset;
        // Custom: quads stay where they are (new ones at _offset)
        public void SetupUVQuads(BlockUVUnwrapMode _mode, Point _offset, ushort _uiTileSize)
        {
            UVUnwrapMode = _mode;
            int iQuadCount = GetQuadCount(Shape);
            // The old arrays are kept so that transforms, and in Custom mode offsets, survive a
            // change in quad count.
            Point[] oldOffsets = UVQuadOffsets;
            BlockUVQuadTransform[] oldTransforms = UVQuadTransforms;
            UVQuadOffsets = new Point[iQuadCount];
            UVQuadTransforms = new BlockUVQuadTransform[iQuadCount];
            for (int i = 0; i < iQuadCount; i++)
            {
                // Transforms beyond the old length keep the enum's zero value.
                if (i < oldTransforms.Length) UVQuadTransforms[i] = oldTransforms[i];
                switch (_mode)
                {
                    case BlockUVUnwrapMode.Collapsed: UVQuadOffsets[i] = _offset; break;
                    // For example, with offset (32, 0) and tile size 16, quad 3 lands at (80, 0).
                    case BlockUVUnwrapMode.Full: UVQuadOffsets[i] = new Point(_offset.X + i * _uiTileSize, _offset.Y); break;
                    // In Custom mode, quad 0 always moves to _offset because of the i > 0 test.
                    // Later quads keep their old offset where one exists.
                    default: UVQuadOffsets[i] = (i < oldOffsets.Length && i > 0) ? oldOffsets[i] : _offset; break;
                }
            }
        }

        internal void Serialize(BinaryWriter _writer)
        {
            _writer.Write((byte)Shape);
            _writer.Write((byte)UVUnwrapMode);
            // The quad count is stored as a byte taken from the array length, not from the shape.
            // UVQuadTransforms is read with the same index, so both arrays must be the same
            // length, as SetupUVQuads and Deserialize keep them.
            _writer.Write((byte)UVQuadOffsets.Length);
            for (int i = 0; i < UVQuadOffsets.Length; i++)
            {
                // Point coordinates are ints, so each one is written as four bytes.
                _writer.Write(UVQuadOffsets[i].X);
                _writer.Write(UVQuadOffsets[i].Y);
                _writer.Write((byte)UVQuadTransforms[i]);
            }
        }

        internal static BlockType Deserialize(BinaryReader _reader)
        {
            BlockType blockType = new BlockType();
            blockType.Shape = (BlockShape)_reader.ReadByte();
            blockType.UVUnwrapMode = (BlockUVUnwrapMode)_reader.ReadByte();
            // The arrays are sized from the stored count, so a loaded block type keeps the saved
            // count even if it differs from GetQuadCount for its shape.
            int iQuadCount = _reader.ReadByte();
            blockType.UVQuadOffsets = new Point[iQuadCount];
            blockType.UVQuadTransforms = new BlockUVQuadTransform[iQuadCount];
            for (int i = 0; i < iQuadCount; i++)
            {
                blockType.UVQuadOffsets[i] = new Point(_reader.ReadInt32(), _reader.ReadInt32());
                blockType.UVQuadTransforms[i] = (BlockUVQuadTransform)_reader.ReadByte();
            }
            return blockType;
        }
    }
}
