/*
 * Runs the client headless against a fresh data folder for each test and checks what survives a
 * restart: settings, the saved project list, stored credentials, and a link handed over by the
 * pipe. The constructor points XDG_CONFIG_HOME at a new temp folder before any client is built, so
 * every CraftStudioClient made in a test reads and writes under it. Dispose clears the variable
 * and deletes the folder. The collection attribute groups these tests with the other AppData
 * tests, and xUnit does not run tests of one collection in parallel, so the process-wide variable
 * is never shared.
 */
using System;
using System.IO;
using System.Linq;
using CraftStudioCommon;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace CraftStudio.Tests
{
    // The client's start, run headless: each test gets its own data folder (AppData = $XDG_CONFIG_HOME under Mono)
    [Collection("AppData")]
    public class ClientStartTests : IDisposable
    {
        readonly string mstrAppData;
        readonly string mstrDataPath;

        public ClientStartTests()
        {
            mstrAppData = Path.Combine(Path.GetTempPath(), "craftstudio-start-" + Guid.NewGuid().ToString("N"));
            // The client keeps its files in a CraftStudio subfolder of the config root, and the
            // tests below open files there directly.
            mstrDataPath = Path.Combine(mstrAppData, "CraftStudio");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mstrAppData);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            // An IOException during deletion is swallowed so that cleanup does not fail the test.
            try { Directory.Delete(mstrAppData, true); } catch (IOException) { }
        }

        [Fact]
        public void SettingsChangedSurviveRestart()
        {
            // The using block disposes the first client before the second is built, so the second
            // one sees only what SaveSettings wrote to disk.
            using (var client = new CraftStudioClient(true))
            {
                client.Settings.CultureName = "fr-FR";
                client.Settings.AutoStartLocalServer = false;
                client.Settings.Controls.CameraForwardKey = Keys.Up;
                client.SaveSettings();
            }

            // The server manager reads the format version then the language
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(mstrDataPath, "Settings.cfg"))))
            {
                // Read with a BinaryReader: a UInt16 version and then a length-prefixed string,
                // the layout that the comment above describes.
                Assert.Equal(Settings.CurrentFormatVersion, reader.ReadUInt16());
                Assert.Equal("fr-FR", reader.ReadString());
            }

            using (var client = new CraftStudioClient(true))
            {
                Assert.Equal("fr-FR", client.Settings.CultureName);
                Assert.False(client.Settings.AutoStartLocalServer);
                Assert.Equal(Keys.Up, client.Settings.Controls.CameraForwardKey);
                // The culture read from the settings is also applied to i18n.Common when the
                // client starts.
                Assert.Equal("fr-FR", i18n.Common.Culture.Name);
            }
        }

        [Fact]
        public void MyProjectsListIsSeededThenKept()
        {
            var entry = new ProjectListEntry(new ProjectAddress("127.0.0.1", 4232, Guid.NewGuid()), ProjectType.Movie, "My Movie");

            using (var client = new CraftStudioClient(true))
            {
                // A fresh data folder gives exactly the featured projects, in their order, as the
                // starting list.
                Assert.Equal(ProjectListEntry.FeaturedProjects.Select(x => x.Address.ProjectGUID), client.ProjectEntries.Select(x => x.Address.ProjectGUID));
                client.ProjectEntries.Add(entry);
                client.SaveProjectList();
            }

            using (var client = new CraftStudioClient(true))
            {
                // The lookup by GUID shows that the saved entry was indexed into
                // ProjectEntriesByGuid on load, and not only appended to the list.
                ProjectListEntry loadedEntry = client.ProjectEntriesByGuid[entry.Address.ProjectGUID];
                Assert.Equal("My Movie", loadedEntry.CachedName);
                Assert.Equal(ProjectType.Movie, loadedEntry.CachedType);
                Assert.Equal(4232, loadedEntry.Address.Port);
            }

            // A save cut short: the client starts with the entries read before the cut
            string strListPath = Path.Combine(mstrDataPath, "Projects.dat");
            byte[] aListData = File.ReadAllBytes(strListPath);
            // Cutting the last four bytes breaks the final entry, which is the user's added one.
            // The expected list is then the featured entries read before it.
            File.WriteAllBytes(strListPath, aListData.Take(aListData.Length - 4).ToArray());
            using (var client = new CraftStudioClient(true))
            {
                Assert.Equal(ProjectListEntry.FeaturedProjects.Select(x => x.Address.ProjectGUID), client.ProjectEntries.Select(x => x.Address.ProjectGUID));
            }
        }

        [Fact]
        public void StoredCredentialsAreReadAndTheAccountStaysUnpaid()
        {
            // With no Authentication.txt, the username is empty.
            using (var client = new CraftStudioClient(true))
                Assert.Equal("", client.Authentication.Username); // Program exits: not logged in

            // Authentication.txt holds the username on its first line and the password on its
            // second.
            File.WriteAllLines(Path.Combine(mstrDataPath, "Authentication.txt"), new[] { "alice", "s3cret" });
            using (var client = new CraftStudioClient(true))
            {
                Assert.Equal("alice", client.Authentication.Username);
                Assert.Equal("s3cret", client.Authentication.Password);
                // The client built with true here runs its master client in offline mode, so the
                // account reads as not premium.
                Assert.True(client.MasterClient.OfflineMode);
                Assert.False(client.Authentication.IsPremium);
            }
        }

        [Fact]
        public void PipeMessageFromASecondStartQueuesTheLink()
        {
            // The payload is written as a BinaryWriter string, the form that OpenURI reads. The
            // position is rewound so that the reader starts at the length prefix.
            string strURI = "craftstudio://127.0.0.1:4232/" + Guid.NewGuid() + "/Demo";
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(strURI);
            stream.Position = 0;

            using (var client = new CraftStudioClient(true))
            {
                // BringToFront carries no payload, so an empty reader is passed, and it must leave
                // URIToOpen unset.
                client.HandlePipeMessage(ClientPipeMessageType.BringToFront, new BinaryReader(new MemoryStream()));
                Assert.Null(client.URIToOpen);

                client.HandlePipeMessage(ClientPipeMessageType.OpenURI, new BinaryReader(stream));
                // The link is stored in URIToOpen exactly as it was written.
                Assert.Equal(strURI, client.URIToOpen);
            }
        }
    }
}
