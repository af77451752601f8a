/*
 * Keeps roster entries in a list, with two id-keyed lookups: one for the entries and one for their
 * presence. Serialize writes the list in order and attaches each entry's presence from the lookup.
 * Deserialize clears all three collections and rebuilds them together from the stream, so after a
 * load they agree.
 */
using System.Collections.Generic;
using System.IO;

namespace CraftStudioMasterCommon
{
    // A user's friends and group chats with their presences (the FetchRosterResponse blob).
    public class Roster
    {
        public List<RosterEntry> Entries = new List<RosterEntry>();
        public Dictionary<long, RosterEntry> EntriesById = new Dictionary<long, RosterEntry>();
        public Dictionary<long, UserPresence> PresencesById = new Dictionary<long, UserPresence>();

        //----------------------------------------------------------------------
        // Layout: i32 count, count x (i64 id, string name, u8 type, u8 status, u8 presence).
        public void Serialize(BinaryWriter _writer)
        {
            // The i32 count comes first so the reader knows how many records follow. Presences
            // whose id has no entry in the list are not written.
            _writer.Write(Entries.Count);
            foreach (RosterEntry entry in Entries)
            {
                UserPresence presence;
                // When no presence is recorded for the id, TryGetValue leaves presence at its
                // default, Offline (0), and that value is written.
                PresencesById.TryGetValue(entry.Id, out presence);

                _writer.Write(entry.Id);
                _writer.Write(entry.Name);
                _writer.Write((byte)entry.EntryType);
                _writer.Write((byte)entry.Status);
                _writer.Write((byte)presence);
            }
        }

        public void Deserialize(BinaryReader _reader)
        {
            // Clearing first makes a load replace the roster rather than merge into it.
            Entries.Clear();
            EntriesById.Clear();
            PresencesById.Clear();

            int iEntryCount = _reader.ReadInt32();
            for (int i = 0; i < iEntryCount; i++)
            {
                long lId = _reader.ReadInt64();
                string strName = _reader.ReadString();
                RosterEntryType entryType = (RosterEntryType)_reader.ReadByte();
                RosterEntryStatus status = (RosterEntryStatus)_reader.ReadByte();
                UserPresence presence = (UserPresence)_reader.ReadByte();

                RosterEntry entry = new RosterEntry(lId, strName, entryType, status);
                Entries.Add(entry);
                // A repeated id adds a second list item, while both dictionaries keep only the
                // last record's values.
                EntriesById[lId] = entry;
                PresencesById[lId] = presence;
            }
        }
    }
}
