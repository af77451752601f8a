using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CraftStudio.Project.Document;
using CraftStudio.Project.Model;
using CraftStudio.Project.ModelAnimation;
using CraftStudio.Project.Scene;
using CraftStudio.Project.Script;
using CraftStudio.Project.Script.Visual;
using CraftStudio.Project.Sound;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using CraftStudioMasterCommon;
using Microsoft.Xna.Framework;
using NuclearOT;
using NuclearWinter.UI;
using Xunit;
using static CraftStudio.Tests.TestHelpers;

namespace CraftStudio.Tests
{
    // The asset tabs of a project opened in the running client, editing through the project server stand-in
    [Collection("AppData")]
    public class AssetTabTests : ClientSession
    {
        [Fact]
        public void PremiumMinecraftModelImportCreatesTheBlocksOfItsAddBoxLines()
        {
            string strJavaPath = Path.Combine(mstrAppData, "ModelSteve.java");
            File.WriteAllText(strJavaPath, "public class ModelSteve extends ModelBase\n{\n    public ModelSteve()\n    {\n" +
                "        this.head = new ModelRenderer(this, 0, 0);\n        this.head.addBox(-4F, -8F, -4F, 8, 8, 8);\n        this.head.setRotationPoint(0F, 0F, 0F);\n" +
                "        this.body = new ModelRenderer(this, 16, 16);\n        this.body.addBox(-4F, 0F, -2F, 8, 12, 4);\n        this.body.setRotationPoint(0F, 2F, 0F);\n    }\n}\n");

            RunClient(() =>
            {
                OpenNewProject();
                ModelTab tab = OpenAsset<ModelTab>(CreateAsset(ProjectEntryType.Model, "Steve"), x => x.Model != null);
                Button importButton = Find<Button>(x => x.TooltipText == i18n.Common.Import + " (.java)");
                Click(importButton);
                Assert.Same(mGame.UIManager.PremiumPopup, mGame.UIManager.TopMostPopup);
                mGame.UIManager.PremiumPopup.Close();

                mGame.Authentication.AccountType = UserAccountType.Premium;
                Answer("Open", strJavaPath);
                Click(importButton);
                Until(() => tab.Model.NodeTree.NodesById.Values.Count(x => x.UVOffset != Point.Zero) == 2);

                Model model = Download<Model>(tab.AssetEntry.Id);
                ModelNode head = model.NodeTree.NodesById.Values.Single(x => x.Name == "head");
                ModelNode body = model.NodeTree.NodesById.Values.Single(x => x.Name == "body");
                Assert.Equal(new object[] { new IntVector3(8, 8, 8), new Vector3(0, 1.5f, 0), new Vector3(0, 0.25f, 0), new Point(8, 8) },
                    new object[] { head.Size, head.Position, head.PivotOffset, head.UVOffset });
                Assert.Equal(new object[] { new IntVector3(8, 12, 4), new Vector3(0, 1.375f, 0), new Vector3(0, -0.375f, 0), new Point(20, 20) },
                    new object[] { body.Size, body.Position, body.PivotOffset, body.UVOffset });
            });
        }

        [Fact]
        public void AnimationKeyFrameEditsReachTheAnimationOfTheModelTab()
        {
            RunClient(() =>
            {
                OpenNewProject();
                ushort uiAnimationId = CreateAsset(ProjectEntryType.ModelAnimation, "Walk");
                ModelTab tab = OpenAsset<ModelTab>(CreateAsset(ProjectEntryType.Model, "Hero"), x => x.Model != null);
                mPane.Client.AddAnimationToModel(tab.AssetEntry.Id, uiAnimationId);
                ModelAnimationChannel channel = null;
                Until(() => mPane.AssetChannels.ContainsKey(uiAnimationId) && (channel = (ModelAnimationChannel)mPane.AssetChannels[uiAnimationId]).ModelAnimation != null);

                mPane.Client.SetModelAnimationNodeKeyFramePosition(uiAnimationId, "Arm", 12, new Vector3(1, 2, 3));
                Until(() => channel.ModelAnimation.NodeAnimationByNodeNames.ContainsKey("Arm"));
                Assert.Equal(new Vector3(1, 2, 3), channel.ModelAnimation.NodeAnimationByNodeNames["Arm"].PositionKeyFrames[12].Delta);
                mPane.Client.MoveModelAnimationNodeKeyFrame(uiAnimationId, "Arm", 12, TransformMode.Translation, 20);
                Until(() => channel.ModelAnimation.NodeAnimationByNodeNames["Arm"].PositionKeyFrames.ContainsKey(20));
                Assert.Equal(new ushort[] { 20 }, channel.ModelAnimation.NodeAnimationByNodeNames["Arm"].PositionKeyFrames.Keys.ToArray());
                mPane.Client.RemoveModelAnimationNodeKeyFrame(uiAnimationId, "Arm", 20, TransformMode.Translation);
                Until(() => !channel.ModelAnimation.NodeAnimationByNodeNames.ContainsKey("Arm"));
            });
        }

        [Fact]
        public void ImportedSoundReachesTheServerAndTheTab()
        {
            // A 4-sample PCM wave file
            MemoryStream wave = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(wave);
            writer.Write("RIFF".ToCharArray()); writer.Write(44); writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(22050); writer.Write(44100); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data".ToCharArray()); writer.Write(8); writer.Write(new byte[8]);
            string strPath = Path.Combine(mstrAppData, "Jump.wav");
            File.WriteAllBytes(strPath, wave.ToArray());

            RunClient(() =>
            {
                OpenNewProject();
                SoundTab tab = OpenAsset<SoundTab>(CreateAsset(ProjectEntryType.Sound, "Jump"), x => x.Sound != null);

                Answer("Open", strPath);
                Click(Find<Button>(x => x.TooltipText == i18n.Common.ImportSound));
                Until(() => tab.Sound != null && tab.Sound.RawData != null);
                Assert.Equal(wave.ToArray(), tab.Sound.RawData);
                Assert.Equal(wave.ToArray(), Download<Sound>(tab.AssetEntry.Id).RawData);
            });
        }

        [Fact]
        public void ConcurrentDocumentEditsConverge()
        {
            RunClient(() =>
            {
                OpenNewProject();
                ushort uiDocumentId = CreateAsset(ProjectEntryType.Document, "Notes");
                CraftStudio.Project.Client bob = ConnectBob();
                string strDocument = "\0p\u0001Hello\0p\u0001World";
                BobTypes(bob, uiDocumentId, 0, 0, strDocument);
                DocumentTab tab = OpenAsset<DocumentTab>(uiDocumentId, x => x.Document != null && x.Document.Content == strDocument);

                // Alice types after "Hello" while Bob, on the same state, types at the end
                RichTextArea textArea = Find<RichTextArea>(x => !x.IsReadOnly);
                InFrame(() =>
                {
                    textArea.TextBlocks[0].Content.Insert(5, " there");
                    BobTypes(bob, uiDocumentId, 1, strDocument.Length, "!");
                });

                string strMerged = "\0p\u0001Hello there\0p\u0001World!";
                Until(() => tab.Document.Content == strMerged && tab.Document.LatestStateIndex == 3);
                Assert.Equal(strMerged, RichTextSerialization.Serialize(textArea.TextBlocks));
                Assert.Equal(strMerged, Download<Document>(uiDocumentId).Content);
            });
        }

        static void BobTypes(CraftStudio.Project.Client _bob, ushort _uiAssetId, int _iStateIndex, int _iOffset, string _strText)
        {
            DocTransform transform = new DocTransform(_iStateIndex);
            transform.Append(DocTransform.Insert(_bob.MemberId, _iOffset, _strText));
            _bob.MutateDocument(_uiAssetId, transform);
        }

        [Fact]
        public void TextScriptEditsMergeWithAnotherMembersEdits()
        {
            RunClient(() =>
            {
                OpenNewProject();
                mGame.Authentication.AccountType = UserAccountType.Premium;
                ushort uiScriptId = CreateAsset(ProjectEntryType.Script, "Main", false);
                CraftStudio.Project.Client bob = ConnectBob();
                DocTransform bobTyping = new DocTransform(0);
                bobTyping.Append(DocTransform.Insert(bob.MemberId, 0, "print(1)"));
                bob.MutateScript(uiScriptId, bobTyping);
                ScriptTab tab = OpenAsset<ScriptTab>(uiScriptId, x => x.Script != null && x.Script.Content != "");

                // Alice types "x" at the start while Bob, on the same state, ends the line
                TextArea textArea = Find<TextArea>(x => true);
                InFrame(() =>
                {
                    Assert.True(textArea.TextInsertedHandler(textArea, 0, "x"));
                    textArea.ReplaceContent("x" + textArea.Text);
                    DocTransform bobLineEnd = new DocTransform(1);
                    bobLineEnd.Append(DocTransform.Insert(bob.MemberId, 8, "\n"));
                    bob.MutateScript(uiScriptId, bobLineEnd);
                });

                Until(() => tab.Script.LatestStateIndex == 3);
                Assert.Equal("xprint(1)\n", tab.Script.Content);
                Assert.Equal(tab.Script.Content, textArea.Text);
                Assert.Equal(tab.Script.Content, Download<Script>(uiScriptId).Content);
            });
        }

        [Fact]
        public void VisualScriptHoleValueIsSentAndAnotherMembersValueShown()
        {
            RunClient(() =>
            {
                OpenNewProject();
                mGame.Authentication.AccountType = UserAccountType.Premium;
                ScriptTab tab = OpenAsset<ScriptTab>(CreateAsset(ProjectEntryType.Script, "Loop", true), x => x.Script != null);
                uint uiNodeId = uint.MaxValue;
                mPane.Client.CreateScriptNode(tab.AssetEntry.Id, new Point(20, 20), new ScriptNodeData(ScriptNodeType.For,
                    new List<object> { "i", new ScriptNodeHoleNumber { RawValue = 1 }, new ScriptNodeHoleNumber { RawValue = 10 } }), (_uiScriptId, _uiNodeId) => uiNodeId = _uiNodeId);

                // Typing "5" after "10" in the loop's end value
                EditBox endEditBox = Find<EditBox>(x => x.Text == "10" && uiNodeId != uint.MaxValue);
                Type(endEditBox, 2, "5");
                Until(() => ((ScriptNodeHoleNumber)tab.Script.NodesById[uiNodeId].Data.HoleValues[2]).RawValue == 105);
                Assert.Equal(105, ((ScriptNodeHoleNumber)Download<Script>(tab.AssetEntry.Id).NodesById[uiNodeId].Data.HoleValues[2]).RawValue);

                ConnectBob().SetScriptNodeHoleValue(tab.AssetEntry.Id, uiNodeId, 2, ScriptNodeHoleType.Number, new ScriptNodeHoleNumber { RawValue = 7 });
                Until(() => endEditBox.Text == "7");

                // The components toolbox's alpha reference node takes a text renderer and a number, which another member sets
                Pick((RadioButtonSet)Find<Button>(x => x.Text == i18n.VisualScripting.ToolboxComponents).Parent, i18n.VisualScripting.ToolboxComponents);
                var toolbox = (List<Widget>)typeof(Group).GetField("mlChildren", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Find<ToolboxNodeWidget>(x => true).Parent);
                ScriptNodeData alphaReference = toolbox.OfType<ToolboxNodeWidget>().Single(x => x.NodeData.NodeType == ScriptNodeType.SetTextRendererAlphaReferenceValue).NodeData;
                mPane.Client.CreateScriptNode(tab.AssetEntry.Id, new Point(20, 200), alphaReference, (_uiScriptId, _uiNodeId) => uiNodeId = _uiNodeId);
                Until(() => tab.Script.NodesById[uiNodeId].Data.NodeType == ScriptNodeType.SetTextRendererAlphaReferenceValue);
                ConnectBob().SetScriptNodeHoleValue(tab.AssetEntry.Id, uiNodeId, 1, ScriptNodeHoleType.Number, new ScriptNodeHoleNumber { RawValue = 0.5 });
                Until(() => ((ScriptNodeHoleNumber)tab.Script.NodesById[uiNodeId].Data.HoleValues[1]).RawValue == 0.5);
            });
        }

        [Fact]
        public void ScriptPropertyIsAddedRenamedAndShown()
        {
            RunClient(() =>
            {
                OpenNewProject();
                mGame.Authentication.AccountType = UserAccountType.Premium;
                ScriptTab tab = OpenAsset<ScriptTab>(CreateAsset(ProjectEntryType.Script, "Enemy", false), x => x.Script != null);
                CheckBox showProperties = Find<CheckBox>(x => x.Text.StartsWith(i18n.Common.ShowScriptProperties));
                showProperties.CheckState = CheckBoxState.Checked;
                showProperties.ChangeHandler(showProperties, CheckBoxState.Checked);
                Click(Find<Button>(x => x.Text == "+"));
                EditBox nameEditBox = Find<EditBox>(x => x.Text == "property0");
                Type(nameEditBox, 9, "X");
                Until(() => tab.Script.ScriptPropertiesById[0].PropertyName == "property0X");
                Assert.Equal("property0X", Download<Script>(tab.AssetEntry.Id).ScriptPropertiesById[0].PropertyName);

                ConnectBob().SetScriptPropertyName(tab.AssetEntry.Id, 0, "velocity");
                Until(() => nameEditBox.Text == "velocity");
            });
        }

        // A game object of the scene tab created as its create button does
        ushort CreateGameObject(SceneTab _tab, ushort _uiParentId, string _strName)
        {
            ushort uiNodeId = ushort.MaxValue;
            mPane.Client.CreateNode(_tab.AssetEntry.Id, _uiParentId, _strName, Vector3.Zero, (_uiSceneId, _uiNodeId) => uiNodeId = _uiNodeId);
            Until(() => uiNodeId != ushort.MaxValue && _tab.NodeInstances.ContainsKey(uiNodeId));
            return uiNodeId;
        }

        [Fact]
        public void TypedComponentTextIsSentAndComponentEchoesApplied()
        {
            RunClient(() =>
            {
                OpenNewProject();
                SceneTab tab = OpenAsset<SceneTab>(CreateAsset(ProjectEntryType.Scene, "Level"), x => x.Scene != null);
                ushort uiSceneId = tab.AssetEntry.Id;
                ushort uiNodeId = CreateGameObject(tab, ushort.MaxValue, "Sign");
                SceneNode sign = tab.Scene.NodeTree.NodesById[uiNodeId];
                mPane.Client.CreateGameObjectComponent(uiSceneId, uiNodeId, GameObjectComponentType.TextRenderer);
                Until(() => sign.AllComponents.Any(x => x is TextRenderer));
                tab.SelectedSceneNode = sign;

                EditBox textEditBox = null;
                Until(() => (textEditBox = Widgets<EditBox>(tab.ComponentsBoxGroup).SingleOrDefault(x => x.Text == "")) != null);
                Type(textEditBox, 0, "Hi");
                TextRenderer textRenderer = sign.AllComponents.OfType<TextRenderer>().Single();
                Until(() => textRenderer.Text == "Hi");
                Assert.Equal("Hi", Download<Scene>(uiSceneId).NodeTree.NodesById[uiNodeId].AllComponents.OfType<TextRenderer>().Single().Text);

                mPane.Client.CreateGameObjectComponent(uiSceneId, uiNodeId, GameObjectComponentType.ModelRenderer);
                Until(() => sign.AllComponents.Any(x => x is ModelRenderer));
                ModelRenderer modelRenderer = sign.AllComponents.OfType<ModelRenderer>().Single();
                mPane.Client.SetGameObjectModelRendererOpacity(uiSceneId, uiNodeId, modelRenderer.ComponentId, 0.5f);
                Until(() => modelRenderer.Opacity == 0.5f);
                Assert.IsType<CraftStudio.Project.Scene.Components.ModelRendererInstance>(tab.NodeInstances[uiNodeId].ComponentInstances[modelRenderer.ComponentId]);
            });
        }

        [Fact]
        public void GameObjectEchoesBuildTheHierarchyAndMovesAreSent()
        {
            RunClient(() =>
            {
                OpenNewProject();
                SceneTab tab = OpenAsset<SceneTab>(CreateAsset(ProjectEntryType.Scene, "Level"), x => x.Scene != null);
                ushort uiPlayerId = CreateGameObject(tab, ushort.MaxValue, "Player");
                CreateGameObject(tab, uiPlayerId, "Hat");
                mPane.Client.SetNodeName(tab.AssetEntry.Id, uiPlayerId, "Hero");
                TreeView treeView = Find<TreeView>(x => x.Nodes.Count > 0 && x.Nodes[0].Text == "Hero");
                Assert.Equal("Hat", treeView.Nodes[0].Children[0].Text);

                tab.SelectedSceneNode = tab.Scene.NodeTree.NodesById[uiPlayerId];
                tab.SetSelectedNodePosition(new Vector3(1, 2, 3));
                Assert.Equal(new Vector3(1, 2, 3), Download<Scene>(tab.AssetEntry.Id).NodeTree.NodesById[uiPlayerId].Transform.Position);
                Assert.Equal(new Vector3(1, 2, 3), tab.Scene.NodeTree.NodesById[uiPlayerId].Transform.Position);
            });
        }
    }
}
