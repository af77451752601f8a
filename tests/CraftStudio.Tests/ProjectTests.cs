/*
 * Client-level tests. Each one starts the game with RunClient and opens a fresh project with
 * OpenNewProject. It then acts through the pane's client calls, widget handlers and chat, as a
 * user would. Requests go to the server and come back asynchronously, so each step waits with
 * Until for its effect on the pane before asserting.
 */
using System.Linq;
using CraftStudio.Project.Document;
using CraftStudio.Project.Map;
using CraftStudio.Project.Model;
using CraftStudio.Render.Map.Blocks;
using CraftStudioCommon;
using CraftStudioCommon.Project;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Xunit;
using static CraftStudio.Tests.TestHelpers;

namespace CraftStudio.Tests
{
    // A project's pane in the running client: its creation and opening, chat, assets, revisions and game controls, through the project server stand-in
    [Collection("AppData")]
    public class ProjectTests : ClientSession
    {
        [Fact]
        public void NewProjectOpensWithItsCreatorAsAdministrator()
        {
            RunClient(() =>
            {
                OpenNewProject();
                Assert.Same(mPane, mGame.UIManager.RightPane.GetChild(0));
                // Comparing two object arrays checks the name, the type, the membership policy and
                // the default role in one assert.
                Assert.Equal(new object[] { "Test", ProjectType.Game, ProjectMembershipPolicy.Open, ProjectMember.MemberRole.Member },
                    new object[] { mPane.Project.Name, mPane.Project.Type, mPane.Project.MembershipPolicy, mPane.Project.DefaultMemberRole });
                // The session's user, who created the project, is an administrator even though the
                // default role is Member.
                Assert.Equal(ProjectMember.MemberRole.Administrator, mPane.Project.MembersByName["alice"].Role);
            });
        }

        bool ChatShows(string _strText)
        {
            // This is a substring match over every text block of every shown rich text area. It is
            // true as soon as any line contains the text.
            return Shown<RichTextArea>().Any(x => x.TextBlocks.Any(y => y.Text.Contains(_strText)));
        }

        [Fact]
        public void ChatCommandsFindAndOpenAssetsAndNamesAreCompleted()
        {
            RunClient(() =>
            {
                OpenNewProject();
                ushort uiAssetId = CreateAsset(ProjectEntryType.Document, "Level");

                EditBox chatEditBox = Find<EditBox>(x => x.PlaceholderText == i18n.Common.TypeToChat);
                chatEditBox.Text = "al";
                // At the start of the line, a name prefix completes to "name: ". Later in the line
                // it completes to "name ". A prefix that matches nobody comes back unchanged.
                Assert.Equal("alice: ", chatEditBox.LookupHandler("al"));
                chatEditBox.Text = "hi al";
                Assert.Equal("alice ", chatEditBox.LookupHandler("al"));
                chatEditBox.Text = "zed";
                Assert.Equal("zed", chatEditBox.LookupHandler("zed"));

                Say("/search lev");
                // "lev" finds "Level", so the search ignores case and matches a prefix. The reply
                // shows the name, the type and the id.
                Assert.True(ChatShows("/search: Level (Document, " + uiAssetId + ")"));
                Say("/open Level");
                // /open by name registers the asset's tab under its id in AssetChannels.
                Assert.IsType<DocumentTab>(mPane.AssetChannels[uiAssetId]);
            });
        }

        [Fact]
        public void UploadedAssetOpensWithItsData()
        {
            RunClient(() =>
            {
                OpenNewProject();
                // ushort.MaxValue stands for "no id yet" until the create callback gives the real
                // id.
                ushort uiAssetId = ushort.MaxValue;
                mPane.Client.CreateAssetForUpload(ProjectEntry.kuiRootEntryId, "Imported", ProjectEntryType.Document, (_uiTicket, _uiAssetId) => uiAssetId = _uiAssetId);
                Until(() => uiAssetId != ushort.MaxValue);
                bool bUploaded = false;
                // The uploaded bytes are a serialized Document carrying the new id. Its content is
                // checked unchanged once the tab has loaded it.
                mPane.Client.UploadAsset(uiAssetId, ToBytes(new Document(uiAssetId) { Content = "\0p\u0001Imported text" }), (_uiTicket, _uiAssetId) => bUploaded = true);
                // Both the upload callback and the project entry must be there before the asset is
                // opened.
                Until(() => bUploaded && mPane.Project.EntriesById.ContainsKey(uiAssetId));

                DocumentTab tab = OpenAsset<DocumentTab>(uiAssetId, x => x.Document != null);
                Assert.Equal("\0p\u0001Imported text", tab.Document.Content);
            });
        }

        [Fact]
        public void RevisionsAndChatOfAnAssetReachItsTab()
        {
            RunClient(() =>
            {
                OpenNewProject();
                ModelTab tab = OpenAsset<ModelTab>(CreateAsset(ProjectEntryType.Model, "Hero"), x => x.Model != null);
                mPane.Client.CreateNode(tab.AssetEntry.Id, ushort.MaxValue, "Body", Vector3.Zero, (_uiModelId, _uiNodeId) => { });
                Until(() => tab.Model.NodeTree.NodesById.Count == 1);

                tab.OpenCreateRevisionPopup();
                // The first edit box found is taken as the revision name field of the popup just
                // opened.
                Find<EditBox>(x => true).Text = "Before lunch";
                Click(Find<Button>(x => x.Text == i18n.Common.SaveAssetRevision));
                Until(() => tab.AssetEntry.Revisions.ContainsValue("Before lunch"));
                // A second node is added after the revision, so the current model and the saved
                // revision differ.
                mPane.Client.CreateNode(tab.AssetEntry.Id, ushort.MaxValue, "Head", Vector3.Zero, (_uiModelId, _uiNodeId) => { });
                Until(() => tab.Model.NodeTree.NodesById.Count == 2);

                DropDownBox revisions = Find<DropDownBox>(x => x.Items.Any(y => y.Text == "Before lunch"));
                revisions.SelectedItemIndex = revisions.Items.FindIndex(x => x.Text == "Before lunch");
                // Setting the index alone does not load anything. Calling ChangeHandler does what
                // a user's pick does, and the tab then reloads the model of that revision.
                revisions.ChangeHandler(revisions);
                Until(() => tab.Model != null);
                // Only Body is left, which proves the revision's model replaced the current one.
                Assert.Equal(new[] { "Body" }, tab.Model.NodeTree.NodesById.Values.Select(x => x.Name));

                // A revision saved meanwhile leaves the viewed one selected
                mPane.Client.CreateAssetRevision(tab.AssetEntry.Id, "Evening");
                Until(() => revisions.Items.Any(x => x.Text == "Evening"));
                // The new revision appears in the list, but the viewed revision stays selected.
                Assert.Equal("Before lunch", revisions.SelectedItem.Text);

                Say("nice");
                Until(() => ChatShows("<alice> nice"));
            });
        }

        [Fact]
        public void GameControlEditsReachTheAdminTab()
        {
            RunClient(() =>
            {
                OpenNewProject();
                mPane.ShowAdminTab();
                // The game controls page of the admin tab must be shown before its tree view can
                // be found.
                Pick(Find<RadioButtonSet>(x => x.Buttons.Any(y => y.Text == i18n.Common.GameControls)), i18n.Common.GameControls);
                mPane.Client.AddGameControl("Jump", GameControl.ControlType.Axis);
                TreeView treeView = Find<TreeView>(x => x.Nodes.Any(y => y.Text == "Jump"));
                // Each tree node's Tag is the GameControl it shows, so the asserts read the same
                // object that the edits change.
                GameControl control = (GameControl)treeView.Nodes.Single(x => x.Text == "Jump").Tag;

                mPane.Client.SetGameControlAxisSensitivity(control.Id, 3f);
                mPane.Client.SetGameControlKey(control.Id, false, Keys.Space);
                mPane.Client.SetGameControlName(control.Id, "Leap");
                // Only the rename, the last edit sent, is waited for. The two earlier edits are
                // then asserted, which assumes edits arrive in the order they were sent.
                Until(() => treeView.Nodes[0].Text == "Leap");
                Assert.Equal(3f, control.AxisSensitivity);
                // The false argument of SetGameControlKey sets the negative key.
                Assert.Equal(Keys.Space, control.NegativeKey);
            });
        }

        [Fact]
        public void NewMapShowsTheTileSetChosenAtItsCreationAndItsEdits()
        {
            RunClient(() =>
            {
                OpenNewProject();
                // The extra argument is the tile size at creation, asserted as 32 below. The map
                // is then created with the tile set's id.
                ushort uiTileSetId = CreateAsset(ProjectEntryType.TileSet, "Tiles", (ushort)32);
                MapTab tab = OpenAsset<MapTab>(CreateAsset(ProjectEntryType.Map, "Level", uiTileSetId), x => x.Map != null && x.ActiveTileSet != null);
                Assert.Equal(uiTileSetId, tab.Map.TileSetId);
                Assert.Equal(32, tab.ActiveTileSet.TileSize);

                // Its tile set's edits reach the map tab
                mPane.Client.SetTileSetTileSize(uiTileSetId, 16);
                mPane.Client.SetBlockTypeShape(uiTileSetId, 5, BlockShape.Stairs);
                Until(() => tab.ActiveTileSet.TileSize == 16 && tab.ActiveTileSet.BlockTypes[5].Shape == BlockShape.Stairs);
                // Once the shape is stairs, the block type has one UV quad offset per stairs quad.
                Assert.Equal(BaseBlock.GetQuads(BlockShape.Stairs).Length, tab.ActiveTileSet.BlockTypes[5].UVQuadOffsets.Length);
            });
        }
    }
}
