/*
 * Base for every project asset. It fixes the byte form, builds the right subclass from the leading
 * type byte, and holds the folder name and file extension for each type. Loading goes through
 * Deserialize, which reads the type byte, gets an empty asset from Create, and lets that asset
 * read its own content. A map can also pick up chunk data that follows. Subclasses supply
 * SerializeContent and DeserializeContent, and override UpdateAssetReferences when they point at
 * other assets, using RemapAssetId and the read/write helpers here so every format encodes values
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // Base of every asset. Byte form (what the client uploads, downloads and stores):
    // u8 ProjectEntryType, then the asset's own content (little-endian BinaryWriter).
    public abstract class Asset
    {
        public ushort Id;

        /// <summary>
        /// Covers the same nine types as AssetTypeExtensions and Create, so a new asset type needs
        /// an entry in all three. Indexing with a missing type throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<ProjectEntryType, string> AssetTypeDirectories = new Dictionary<ProjectEntryType, string>
        {
            { ProjectEntryType.Model, "Models" },
            { ProjectEntryType.Map, "Maps" },
            { ProjectEntryType.Scene, "Scenes" },
            { ProjectEntryType.TileSet, "TileSets" },
            { ProjectEntryType.Document, "Documents" },
            { ProjectEntryType.ModelAnimation, "ModelAnimations" },
            { ProjectEntryType.Script, "Scripts" },
            { ProjectEntryType.Sound, "Sounds" },
            { ProjectEntryType.Font, "Fonts" },
        };

        public static readonly Dictionary<ProjectEntryType, string> AssetTypeExtensions = new Dictionary<ProjectEntryType, string>
        {
            { ProjectEntryType.Model, "csmodel" },
            { ProjectEntryType.Map, "csmap" },
            { ProjectEntryType.Scene, "csscene" },
            { ProjectEntryType.TileSet, "cstileset" },
            { ProjectEntryType.Document, "csdocument" },
            { ProjectEntryType.ModelAnimation, "csmodelanim" },
            { ProjectEntryType.Script, "csscript" },
            { ProjectEntryType.Sound, "cssound" },
            { ProjectEntryType.Font, "csfont" },
        };

        protected Asset(ushort _uiId)
        {
            Id = _uiId;
        }

        public abstract ProjectEntryType Type { get; }

        //----------------------------------------------------------------------
        public void Serialize(BinaryWriter _writer)
        {
            // The type byte comes first so that Deserialize can choose the subclass before any
            // content is read.
            _writer.Write((byte)Type);
            SerializeContent(_writer);
        }

        protected abstract void SerializeContent(BinaryWriter _writer);
        protected abstract void DeserializeContent(BinaryReader _reader);

        //----------------------------------------------------------------------
        // Remaps the ids of the assets this one refers to (package import)
        public virtual void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds)
        {
        }

        /// <summary>
        /// With the map {3 → 10}, id 3 becomes 10 and id 7 stays 7. Ids that are not mapped,
        /// including ushort.MaxValue, pass through unchanged.
        /// </summary>
        internal static ushort RemapAssetId(ushort _uiId, Dictionary<ushort, ushort> _oldToNewIds)
        {
            ushort uiNewId;
            return _oldToNewIds.TryGetValue(_uiId, out uiNewId) ? uiNewId : _uiId;
        }

        //----------------------------------------------------------------------
        // _bReadMapChunks: a map's chunks, when they follow its data (upload form), are read into Map.Chunks
        public static Asset Deserialize(ushort _uiAssetId, byte[] _data, bool _bReadMapChunks = false)
        {
            using (MemoryStream stream = new MemoryStream(_data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                Asset asset = Deserialize(_uiAssetId, reader);
                Map map = asset as Map;
                // Chunks are read only for a Map, only when asked, and only if at least 4 bytes
                // (room for an i32) remain. Otherwise Chunks is left as it was.
                if (map != null && _bReadMapChunks && stream.Length - stream.Position >= 4)
                {
                    map.Chunks = MapChunks.Deserialize(reader);
                }
                return asset;
            }
        }

        protected static Asset Deserialize(ushort _uiAssetId, BinaryReader _reader)
        {
            // An unknown type byte makes Create throw InvalidDataException before any content is
            // read.
            ProjectEntryType type = (ProjectEntryType)_reader.ReadByte();
            Asset asset = Create(_uiAssetId, type);
            asset.DeserializeContent(_reader);
            return asset;
        }

        // A new, empty asset of the given type (what a project server stores for a new entry)
        public static Asset Create(ushort _uiAssetId, ProjectEntryType _type)
        {
            switch (_type)
            {
                case ProjectEntryType.Model: return new Model(_uiAssetId);
                case ProjectEntryType.Map: return new Map(_uiAssetId);
                case ProjectEntryType.Scene: return new Scene(_uiAssetId);
                case ProjectEntryType.TileSet: return new TileSet(_uiAssetId);
                case ProjectEntryType.Document: return new Document(_uiAssetId);
                case ProjectEntryType.ModelAnimation: return new ModelAnimation(_uiAssetId);
                case ProjectEntryType.Script: return new Script(_uiAssetId);
                case ProjectEntryType.Sound: return new Sound(_uiAssetId);
                case ProjectEntryType.Font: return new Font(_uiAssetId);
                default: throw new InvalidDataException("Unknown asset type " + _type);
            }
        }

        //----------------------------------------------------------------------
        // Helpers shared by the asset formats
        internal static void WriteQuaternion(BinaryWriter _writer, Quaternion _q)
        {
            _writer.Write(_q.X);
            _writer.Write(_q.Y);
            _writer.Write(_q.Z);
            _writer.Write(_q.W);
        }

        internal static Quaternion ReadQuaternion(BinaryReader _reader)
        {
            // C# evaluates arguments left to right, so this reads X, Y, Z and W in the order
            // WriteQuaternion wrote them.
            return new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        }

        internal static void WriteIntVector3(BinaryWriter _writer, IntVector3 _v)
        {
            _writer.Write(_v.X);
            _writer.Write(_v.Y);
            _writer.Write(_v.Z);
        }

        internal static IntVector3 ReadIntVector3(BinaryReader _reader)
        {
            // The components are read in X, Y, Z order for the same left-to-right reason.
            return new IntVector3(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32());
        }

        /// <summary>
        /// The data is length-prefixed: 3 bytes take 7 on the wire, a 4-byte i32 length followed by
        /// the bytes.
        /// </summary>
        internal static void WriteBytes(BinaryWriter _writer, byte[] _data)
        {
            _writer.Write(_data.Length);
            _writer.Write(_data);
        }

        internal static byte[] ReadBytes(BinaryReader _reader)
        {
            int iLength = _reader.ReadInt32();
            // BinaryReader.ReadBytes returns a shorter array, not an exception, if the stream ends
            // before iLength bytes.
            return _reader.ReadBytes(iLength);
        }
    }
}
