/*
 * Round-trip tests for the shared data formats: server settings through a file, project entries
 * and members through a Lidgren NetBuffer, and the roster through a BinaryWriter stream. Each test
 * writes values with a type's serializer, reads them back with the matching reader, and compares
 * them field by field. The NetBuffer tests also check that reading stops exactly where each
 * written item ended, so consecutive items stay aligned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CraftStudioCommon;
using CraftStudioMasterCommon;
using Lidgren.Network;
using Xunit;

namespace CraftStudio.Tests
{
    public class CommonTests
    {
        [Fact]
        public void ServerSettingsAreWrittenAndReadBackAndAMissingFileGivesTheDefaults()
        {
            // A unique temp name means the first read finds no file.
            string strPath = Path.Combine(Path.GetTempPath(), "CommonTests_" + Guid.NewGuid().ToString("N") + ".cfg");
            ServerSettings missing = new ServerSettings();
            missing.ReadFromFile(strPath);
            // A missing file leaves the default port, 4232.
            Assert.Equal(4232, missing.Port);

            ServerSettings written = new ServerSettings { Port = 5123, ClientAuthentication = true, StreamingQueueSize = 7 };
            written.Administrators.Add("alice");
            written.WriteToFile(strPath);
            // The try/finally deletes the file even when an assertion fails.
            try
            {
                ServerSettings read = new ServerSettings();
                read.ReadFromFile(strPath);
                Assert.Equal(5123, read.Port);
                Assert.True(read.ClientAuthentication);
                Assert.Equal(7, read.StreamingQueueSize);
                // Administrators comes back as the same list, in the same order.
                Assert.Equal(new[] { "alice" }, read.Administrators);
            }
            finally
            {
                File.Delete(strPath);
            }
        }

        [Fact]
        public void AProjectEntryListPackIsReadBackAsFoldersAndAssets()
        {
            ProjectFolderEntry folder = new ProjectFolderEntry(1, ProjectEntry.kuiRootEntryId, "Characters", ProjectEntryType.Model, true);
            ProjectAssetEntry asset = new ProjectAssetEntry(2, 1, "Hero", ProjectEntryType.Model, false) { IsTrashed = true };
            asset.Revisions[0] = "First";
            asset.Revisions[3] = "Walk cycle";

            NetBuffer buffer = new NetBuffer();
            // A ushort count followed by that many serialized entries, the layout that the reading
            // loop below relies on.
            buffer.Write((ushort)2);
            folder.Serialize(buffer);
            asset.Serialize(buffer);
            // A sentinel byte after the entries: reading 42 back proves that Deserialize consumed
            // exactly the bytes of each entry.
            buffer.Write((byte)42);

            buffer.Position = 0;
            List<ProjectEntry> entries = new List<ProjectEntry>();
            ushort uiCount = buffer.ReadUInt16();
            for (int i = 0; i < uiCount; i++)
            {
                // ProjectEntry.Deserialize returns the folder or asset subtype according to the
                // data, which the IsType checks below confirm.
                entries.Add(ProjectEntry.Deserialize(buffer, 9));
            }
            Assert.Equal(42, buffer.ReadByte());

            ProjectFolderEntry readFolder = Assert.IsType<ProjectFolderEntry>(entries[0]);
            // The folder's IsTrashed comes back false because it was never set, while its Model
            // type and locked flag are kept.
            Assert.Equal(new object[] { (ushort)1, ProjectEntry.kuiRootEntryId, "Characters", ProjectEntryType.Model, true, false },
                new object[] { readFolder.Id, readFolder.ParentId, readFolder.Name, readFolder.Type, readFolder.IsLocked, readFolder.IsTrashed });

            ProjectAssetEntry readAsset = Assert.IsType<ProjectAssetEntry>(entries[1]);
            Assert.Equal(new object[] { (ushort)2, (ushort)1, "Hero", false, true },
                new object[] { readAsset.Id, readAsset.ParentId, readAsset.Name, readAsset.IsLocked, readAsset.IsTrashed });
            // Revisions are compared as key-sorted pairs, so the sparse keys 0 and 3 must come
            // back with their own names.
            Assert.Equal(asset.Revisions.OrderBy(x => x.Key), readAsset.Revisions.OrderBy(x => x.Key));
        }

        [Fact]
        public void MembersAreReadBackWithOrWithoutPresenceAndTheirRoleGivesTheirRights()
        {
            NetBuffer buffer = new NetBuffer();
            // The boolean chooses whether presence is written, and Deserialize must be given the
            // same flag to stay aligned with the buffer.
            new ProjectMember(5, "bob", ProjectMember.MemberRole.Member, UserAccountType.Free) { Presence = ProjectMember.MemberPresence.Online }.Serialize(buffer, true);
            new ProjectMember(6, "eve", ProjectMember.MemberRole.Spectator, UserAccountType.Premium).Serialize(buffer, false);

            buffer.Position = 0;
            ProjectMember bob = ProjectMember.Deserialize(buffer, true, 1);
            ProjectMember eve = ProjectMember.Deserialize(buffer, false, 1);

            Assert.Equal(new object[] { (ushort)5, "bob", ProjectMember.MemberPresence.Online, UserAccountType.Free },
                new object[] { bob.Id, bob.Username, bob.Presence, bob.AccountType });
            // The second member was written without presence, so its role is checked instead.
            Assert.Equal(new object[] { (ushort)6, "eve", ProjectMember.MemberRole.Spectator, UserAccountType.Premium },
                new object[] { eve.Id, eve.Username, eve.Role, eve.AccountType });
            // Rights follow the role: Member can edit assets but cannot delete them or manage
            // locked ones, and Spectator cannot edit.
            Assert.True(bob.CanEditAssets && !bob.CanDeleteAssets && !bob.CanManageLockedAssets);
            Assert.False(eve.CanEditAssets);
        }

        [Fact]
        public void TheRosterBlobIsReadBackWithEntriesAndPresences()
        {
            Roster roster = new Roster();
            // The id 10L << 33 needs more than 32 bits, which checks that ids keep their full long
            // value.
            foreach (RosterEntry entry in new[] { new RosterEntry(10L << 33, "carol", RosterEntryType.FriendList, RosterEntryStatus.Confirmed),
                                                   new RosterEntry(11, "Team chat", RosterEntryType.MultiPersonChat, RosterEntryStatus.Pending) })
            {
                roster.Entries.Add(entry);
                // Both Entries and EntriesById are filled, because the roster is read through
                // both.
                roster.EntriesById[entry.Id] = entry;
            }
            roster.PresencesById[10L << 33] = UserPresence.Online;
            roster.PresencesById[11] = UserPresence.Offline;

            MemoryStream stream = new MemoryStream();
            roster.Serialize(new BinaryWriter(stream));
            Roster read = new Roster();
            // A new stream over the written bytes starts reading at position zero.
            read.Deserialize(new BinaryReader(new MemoryStream(stream.ToArray())));

            // Entries come back in the order they were added.
            Assert.Equal(new[] { "carol", "Team chat" }, read.Entries.Select(x => x.Name));
            RosterEntry carol = read.EntriesById[10L << 33];
            Assert.Equal(new object[] { RosterEntryType.FriendList, RosterEntryStatus.Confirmed, UserPresence.Online },
                new object[] { carol.EntryType, carol.Status, read.PresencesById[carol.Id] });
            Assert.Equal(RosterEntryStatus.Pending, read.EntriesById[11].Status);
            Assert.Equal(UserPresence.Offline, read.PresencesById[11]);
        }
    }
}
