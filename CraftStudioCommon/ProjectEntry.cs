/*
 * Describes an entry in a project's tree, either an asset with named revisions or a folder with
 * children, and writes or reads it on a Lidgren NetBuffer. Serialize and Deserialize share one
 * field order. A leading flag decides whether the asset-only trailer follows and which subclass
 * Deserialize builds.
 */
using System.Collections.Generic;
using Lidgren.Network;

namespace CraftStudioCommon
{
    public abstract class ProjectEntry
    {
        /// <summary>
        /// Both constants are 65535, so the same id value stands for the root and for an invalid
        /// entry.
        /// </summary>
        public const ushort kuiRootEntryId = 65535;
        public const ushort cuiInvalidProjectEntryId = 65535;

        public ushort Id;
        public ushort ParentId;
        public string Name;
        public ProjectEntryType Type;
        public bool IsLocked;
        public bool IsTrashed;

        protected ProjectEntry(ushort _uiId, ushort _uiParentId, string _strName, ProjectEntryType _type, bool _bIsLocked)
        {
            Id = _uiId;
            ParentId = _uiParentId;
            Name = _strName;
            Type = _type;
            IsLocked = _bIsLocked;
        }

        //----------------------------------------------------------------------
        // Layout: bool isFolder, u16 id, u16 parent, string name, u8 type, bool locked;
        // assets add bool trashed, u16 revision count, count x (u16 revision id, string name).
        public void Serialize(NetBuffer _buffer)
        {
            ProjectAssetEntry assetEntry = this as ProjectAssetEntry;
            // This is true for anything that is not a ProjectAssetEntry, so any other subclass is
            // sent as a folder.
            _buffer.Write(assetEntry == null);
            _buffer.Write(Id);
            _buffer.Write(ParentId);
            _buffer.Write(Name);
            _buffer.Write((byte)Type);
            _buffer.Write(IsLocked);

            if (assetEntry != null)
            {
                _buffer.Write(IsTrashed);
                // The revision count is cast to ushort. The reader loops on this value, so it must
                // equal the number of pairs written after it.
                _buffer.Write((ushort)assetEntry.Revisions.Count);
                foreach (KeyValuePair<ushort, string> revision in assetEntry.Revisions)
                {
                    _buffer.Write(revision.Key);
                    _buffer.Write(revision.Value);
                }
            }
        }

        public static ProjectEntry Deserialize(NetBuffer _buffer, byte _uiFormatVersion = 9)
        {
            bool bIsFolder = _buffer.ReadBoolean();
            ushort uiId = _buffer.ReadUInt16();
            ushort uiParentId = _buffer.ReadUInt16();
            string strName = _buffer.ReadString();
            ProjectEntryType type = (ProjectEntryType)_buffer.ReadByte();
            bool bIsLocked = _buffer.ReadBoolean();

            // Folders carry no trailer, so IsTrashed stays false and Children start empty;
            // children are not part of this layout.
            if (bIsFolder)
            {
                return new ProjectFolderEntry(uiId, uiParentId, strName, type, bIsLocked);
            }

            ProjectAssetEntry assetEntry = new ProjectAssetEntry(uiId, uiParentId, strName, type, bIsLocked);
            assetEntry.IsTrashed = _buffer.ReadBoolean();
            ushort uiRevisionCount = _buffer.ReadUInt16();
            for (int i = 0; i < uiRevisionCount; i++)
            {
                ushort uiRevisionId = _buffer.ReadUInt16();
                // A revision id sent twice keeps the last name read.
                assetEntry.Revisions[uiRevisionId] = _buffer.ReadString();
            }
            return assetEntry;
        }
    }

    public class ProjectAssetEntry : ProjectEntry
    {
        public Dictionary<ushort, string> Revisions = new Dictionary<ushort, string>();

        public ProjectAssetEntry(ushort _uiId, ushort _uiParentId, string _strName, ProjectEntryType _type, bool _bIsLocked)
            : base(_uiId, _uiParentId, _strName, _type, _bIsLocked)
        {
        }
    }

    public class ProjectFolderEntry : ProjectEntry
    {
        public List<ProjectEntry> Children = new List<ProjectEntry>();

        public ProjectFolderEntry(ushort _uiId, ushort _uiParentId, string _strName, ProjectEntryType _type, bool _bIsLocked)
            : base(_uiId, _uiParentId, _strName, _type, _bIsLocked)
        {
        }
    }
}
