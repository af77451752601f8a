/*
 * Stores project entries by id, and root entries grouped by type, and writes them as
 * length-prefixed NetBuffer blobs in tree order. On read, it rebuilds the tree by hanging each
 * entry under a folder that was read earlier. Deserialize can only find a parent that came before
 * the child, so Serialize's depth-first walk from the roots is what puts parents first. Entries
 * reachable from no root are appended after the tree so they are still written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lidgren.Network;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // The entries of an asset package (DataPackage.dat of the package zip): i32 n, n x (i32 length, serialized entry),
    // written from the roots down so that folders come before their children
    public class DataPackage
    {
        public Dictionary<ushort, ProjectEntry> EntriesById = new Dictionary<ushort, ProjectEntry>();
        public Dictionary<ProjectEntryType, List<ProjectEntry>> RootEntriesByType = new Dictionary<ProjectEntryType, List<ProjectEntry>>();

        public DataPackage()
        {
            // Distinct gives one list per value even if enum names share a value. Every type gets
            // a list, so Deserialize can index RootEntriesByType[entry.Type] without a check.
            foreach (ProjectEntryType type in Enum.GetValues(typeof(ProjectEntryType)).Cast<ProjectEntryType>().Distinct())
            {
                RootEntriesByType[type] = new List<ProjectEntry>();
            }
        }

        public void Serialize(BinaryWriter _writer)
        {
            List<ProjectEntry> entries = new List<ProjectEntry>();
            foreach (List<ProjectEntry> rootEntries in RootEntriesByType.Values)
            {
                foreach (ProjectEntry entry in rootEntries) AddBranch(entry, entries);
            }
            // Except uses default equality. It adds entries in EntriesById that no root branch
            // reached, so they are written after all tree entries.
            entries.AddRange(EntriesById.Values.Except(entries));

            _writer.Write(entries.Count);
            foreach (ProjectEntry entry in entries)
            {
                // Each entry is serialized into its own fresh buffer. Its exact byte length (i32)
                // is written before the bytes so the reader can take precisely that blob.
                NetBuffer buffer = new NetBuffer();
                entry.Serialize(buffer);
                _writer.Write(buffer.LengthBytes);
                _writer.Write(buffer.Data, 0, buffer.LengthBytes);
            }
        }

        /// <summary>
        /// Pre-order depth-first: a folder is added before its children. The Contains check keeps
        /// an entry listed twice, or a child reachable by two paths, from being written more than
        /// once. Contains is a linear scan.
        /// </summary>
        static void AddBranch(ProjectEntry _entry, List<ProjectEntry> _entries)
        {
            if (_entries.Contains(_entry)) return;
            _entries.Add(_entry);
            ProjectFolderEntry folder = _entry as ProjectFolderEntry;
            if (folder != null)
            {
                foreach (ProjectEntry child in folder.Children) AddBranch(child, _entries);
            }
        }

        public static DataPackage Deserialize(BinaryReader _reader)
        {
            DataPackage package = new DataPackage();
            // Counts down from the stored total; a count of zero or less reads nothing.
            for (int i = _reader.ReadInt32(); i > 0; i--)
            {
                NetBuffer buffer = new NetBuffer();
                buffer.Write(_reader.ReadBytes(_reader.ReadInt32()));
                // Write advances the buffer position, so it is reset to 0 before the entry is read
                // from the start.
                buffer.Position = 0;
                ProjectEntry entry = ProjectEntry.Deserialize(buffer);
                package.EntriesById[entry.Id] = entry;

                ProjectEntry parent;
                // If the parent id is unknown so far, or belongs to a non-folder, the entry
                // becomes a root of its own type.
                if (package.EntriesById.TryGetValue(entry.ParentId, out parent) && parent is ProjectFolderEntry)
                {
                    ((ProjectFolderEntry)parent).Children.Add(entry);
                }
                else
                {
                    package.RootEntriesByType[entry.Type].Add(entry);
                }
            }
            return package;
        }
    }
}
