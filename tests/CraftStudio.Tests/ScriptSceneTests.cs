using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CraftStudio.Panes;
using CraftStudio.Project;
using CraftStudio.Project.Scene;
using CraftStudio.Project.Scene.Components;
using CraftStudio.Project.Script;
using CraftStudio.Project.Script.Visual;
using CraftStudio.Project.Sound;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using CraftStudioMasterCommon;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using NuclearOT;
using NuclearWinter.UI;
using Xunit;
using static CraftStudio.Tests.TestHelpers;

namespace CraftStudio.Tests
{
    // Scene, script, sound and document editors, run headless
    public class ScriptSceneTests : IDisposable
    {
        NetServer mServer;
        ProjectPane mPane;
        List<NetIncomingMessage> mlReceived = new List<NetIncomingMessage>();

        public void Dispose()
        {
            if (mPane != null) mPane.Client.Reset();
            if (mServer != null) mServer.Shutdown("");
        }

        // A project pane reduced to what the editors use: screen with fonts, manager, game, client and member id
        static ProjectPane CreatePane(ushort _uiMemberId)
        {
            CraftStudioClient game = (CraftStudioClient)FormatterServices.GetUninitializedObject(typeof(CraftStudioClient));
            ProjectPane pane = (ProjectPane)FormatterServices.GetUninitializedObject(typeof(ProjectPane));
            UIFont font = new UIFont(new ContentManager(null).Load<SpriteFont>("Fonts/MediumFont"), 20, 0);
            SetProperty(game, "MediumBoldFont", font);
            SetProperty(pane, "Screen", new Screen(game, new Style() { SmallFont = font, MediumFont = font, LargeFont = font }));
            UIManager manager = (UIManager)FormatterServices.GetUninitializedObject(typeof(UIManager));
            SetProperty(manager, "Game", game);
            SetProperty(pane, "Manager", manager);
            CraftStudio.Project.Client client = new CraftStudio.Project.Client(null, game);
            SetProperty(client, "MemberId", _uiMemberId);
            SetProperty(pane, "Client", client);
            return pane;
        }

        static RichTextArea TextAreaOf(OTRichTextEditor _editor)
        {
            return (RichTextArea)GetField(_editor, "mTextArea");
        }

        [Fact]
        public void ConcurrentDocumentEditsConverge()
        {
            string strDocument = "\0p\u0001Hello\0p\u0001World";
            var editors = new OTRichTextEditor[2];
            var transforms = new DocTransform[2];
            for (int i = 0; i < 2; i++)
            {
                int iEditor = i;
                editors[i] = new OTRichTextEditor(CreatePane((ushort)(i + 1)));
                editors[i].CanEditHandler = () => true;
                editors[i].MutateHandler = _lOps => { transforms[iEditor] = new DocTransform(0); transforms[iEditor].Append(_lOps); };
                editors[i].ReplaceContent(strDocument);
            }

            // Alice types at the end of the first paragraph; Bob turns the second one into a header and types at its end
            List<TextBlock> aliceBlocks = TextAreaOf(editors[0]).TextBlocks;
            aliceBlocks[0].Content.Insert(5, " there");
            RichTextArea bobArea = TextAreaOf(editors[1]);
            bobArea.TextBlocks[1].BlockType = TextBlockType.Header1;
            bobArea.TextBlocks[1].Content.Insert(5, "!");
            bobArea.Caret.StartTextBlockIndex = bobArea.Caret.EndTextBlockIndex = 1;
            bobArea.Caret.StartOffset = bobArea.Caret.EndOffset = 6;
            editors[0].Update(0.01f);
            editors[1].Update(0.01f);

            // The server applies Alice's edit first, then Bob's rebased on it (as Bob's client rebases his edit in flight)
            string strAfterAlice = transforms[0].Apply(strDocument);
            transforms[1].Transform(transforms[0]);
            string strServer = transforms[1].Apply(strAfterAlice);

            // Alice shows Bob's edit and his caret; Bob shows Alice's edit under his own and keeps his caret
            editors[0].AddCaret(2, "bob", 0, 0);
            editors[0].UpdateCaret(2, 5, 5, 1, 1);
            editors[0].ReplaceContent(strServer);
            editors[0].TransformRemoteCarets(transforms[1], strAfterAlice);
            int iStart = editors[1].GetSelectionStart(), iEnd = editors[1].GetSelectionEnd();
            editors[1].ReplaceContent(transforms[1].Apply(strAfterAlice));
            editors[1].TransformLocalCaret(iStart, iEnd, transforms[0]);

            Assert.Equal("\0p\u0001Hello there\0h\u0001World!", strServer);
            Assert.Equal(strServer, RichTextSerialization.Serialize(TextAreaOf(editors[0]).TextBlocks));
            Assert.Equal(strServer, RichTextSerialization.Serialize(bobArea.TextBlocks));
            Assert.Equal(1, bobArea.Caret.EndTextBlockIndex);
            Assert.Equal(6, bobArea.Caret.EndOffset);
            RemoteRichTextCaret bobCaret = TextAreaOf(editors[0]).RemoteCaretsById[2];
            Assert.Equal(1, bobCaret.EndTextBlockIndex);
            Assert.Equal(6, bobCaret.EndOffset);
        }
    
        // A premium member (set by this test) of a project, connected to a bare server playing the project server
        void ConnectPremiumMember()
        {
            mServer = StartBareServer();
            mPane = CreatePane(1);
            SignInOffline(mPane.Client.Game, null).AccountType = UserAccountType.Premium;
            mPane.Client.Connect("127.0.0.1", mServer.Port);
            PumpUntil(mServer, mPane.Client, () => mPane.Client.IsConnected, mlReceived);

            CraftStudioCommon.ProjectData.Project project = new CraftStudioCommon.ProjectData.Project();
            project.MembersById[1] = new ProjectMember(1, "alice", ProjectMember.MemberRole.Member, UserAccountType.Premium);
            SetProperty(mPane, "Project", project);
            SetProperty(mPane, "HasReceivedProjectEntryList", true);
            SetProperty(mPane, "HasReceivedProjectMemberList", true);
        }

        // An asset tab of the connected pane, showing _entry at its latest revision
        T CreateTab<T>(ProjectAssetEntry _entry)
        {
            T tab = (T)FormatterServices.GetUninitializedObject(typeof(T));
            SetProperty(tab, "ProjectPane", mPane);
            SetProperty(tab, "AssetEntry", _entry);
            SetField(tab, "muiRevisionId", (ushort)65535);
            return tab;
        }

        static void SetNotebookTab(object _tab, Screen _screen)
        {
            AssetNotebookTab notebookTab = (AssetNotebookTab)FormatterServices.GetUninitializedObject(typeof(AssetNotebookTab));
            SetProperty(notebookTab, "Screen", _screen);
            SetProperty(_tab, "NotebookTab", notebookTab);
        }

        // The scene tab of asset 3 in a pane whose manager has what the scene editor's fields load
        SceneTab CreateSceneTab(Scene _scene)
        {
            SetProperty(mPane.Manager, "Content", new ContentManager(null));
            SetField(mPane.Manager, "TransformFieldFrames", new Texture2D[3]);
            SetProperty(mPane.Client.Game, "Settings", new Settings());
            SceneTab sceneTab = CreateTab<SceneTab>(new ProjectAssetEntry(3, ProjectEntry.kuiRootEntryId, "Level", ProjectEntryType.Scene, false));
            SetProperty(sceneTab, "Scene", _scene);
            SetNotebookTab(sceneTab, mPane.Screen);
            return sceneTab;
        }

        NetIncomingMessage ReceiveSent(ClientMessageType _expectedType)
        {
            PumpUntil(mServer, mPane.Client, () => mlReceived.Count > 0, mlReceived);
            NetIncomingMessage msg = mlReceived[0];
            mlReceived.RemoveAt(0);
            Assert.Equal(_expectedType, (ClientMessageType)msg.ReadByte());
            return msg;
        }

        [Fact]
        public void VisualScriptHoleValueIsSentAndRemoteValueShown()
        {
            ConnectPremiumMember();

            // The script tab showing a visual script with a "for" node
            CraftStudioCommon.ProjectData.Script script = new CraftStudioCommon.ProjectData.Script(5);
            script.IsVisual = true;
            ScriptNode node = script.CreateNode(Point.Zero, new ScriptNodeData(ScriptNodeType.For, new List<object> { "i", new ScriptNodeHoleNumber() { RawValue = 1 }, new ScriptNodeHoleNumber() { RawValue = 10 } }));
            ScriptTab scriptTab = CreateTab<ScriptTab>(new ProjectAssetEntry(5, ProjectEntry.kuiRootEntryId, "Loop", ProjectEntryType.Script, false));
            SetProperty(scriptTab, "Script", script);
            VisualScriptEditor editor = (VisualScriptEditor)FormatterServices.GetUninitializedObject(typeof(VisualScriptEditor));
            SetProperty(editor, "Screen", mPane.Screen);
            SetField(editor, "mScriptTab", scriptTab);
            SetProperty(editor, "NodeWidgetsById", new Dictionary<uint, NodeWidget>());
            SetProperty(editor, "RootNodeWidgets", new List<NodeWidget>());
            SetField(scriptTab, "mVisualScriptEditor", editor);
            editor.SetupScript();

            // Typing "5" after "10" in the loop's end value sends the new value of hole 2
            NodePart endPart = editor.NodeWidgetsById[node.NodeId].Parts.First(x => x is NodePartNumber && x.HoleIndex == 2);
            EditBox endEditBox = (EditBox)GetField(endPart, "mEditBox");
            endEditBox.TextInsertedHandler(endEditBox, 2, "5");
            NetIncomingMessage sent = ReceiveSent(ClientMessageType.MutateScriptSetNodeHoleValue);
            Assert.Equal((ushort)5, sent.ReadUInt16());
            Assert.Equal(node.NodeId, sent.ReadUInt32());
            Assert.Equal((byte)2, sent.ReadByte());
            Assert.Equal(105.0, ((ScriptNodeHoleNumber)ScriptNodeData.DeserializeHoleValue(sent, ScriptNodeHoleType.Number, 12)).RawValue);

            // Another member's value, relayed by the server, updates the script and the edit box
            scriptTab.ApplyAssetMessage(ServerMessageType.UpdateNodeHoleValue, Echo(_msg =>
            {
                _msg.Write((ushort)2);
                _msg.Write(node.NodeId);
                _msg.Write((byte)2);
                ScriptNodeData.SerializeHoleValue(_msg, ScriptNodeHoleType.Number, new ScriptNodeHoleNumber() { RawValue = 7 });
            }));
            Assert.Equal(7.0, ((ScriptNodeHoleNumber)script.NodesById[node.NodeId].Data.HoleValues[2]).RawValue);
            Assert.Equal("7", endEditBox.Text);
        }

        [Fact]
        public void SceneComponentEditIsSentAndEchoesApplied()
        {
            ConnectPremiumMember();

            // The scene tab showing a game object with a text renderer
            Scene scene = new Scene(3);
            SceneNode sceneNode = new SceneNode(scene.NodeTree, scene.NodeTree.GenerateNextNodeId(), 65535, "Sign");
            scene.NodeTree.AddNode(sceneNode);
            var textRenderer = (CraftStudioCommon.ProjectData.Components.TextRenderer)sceneNode.AddComponent(GameObjectComponentType.TextRenderer);
            SceneTab sceneTab = CreateSceneTab(scene);
            SetProperty(sceneTab, "NodeInstances", new Dictionary<ushort, SceneNodeInstance> { { sceneNode.NodeId, null } });
            sceneTab.NodeInstances[sceneNode.NodeId] = new SceneNodeInstance(sceneTab, sceneNode);

            // Typing in the text renderer's field sends the new text
            ComponentInstance textInstance = sceneTab.NodeInstances[sceneNode.NodeId].ComponentInstances[textRenderer.ComponentId];
            textInstance.BuildUI(new Group(mPane.Screen));
            EditBox textEditBox = (EditBox)GetField(textInstance, "mTextEditBox");
            textEditBox.TextInsertedHandler(textEditBox, 0, "Hi");
            NetIncomingMessage sent = ReceiveSent(ClientMessageType.MutateGameObjectComponent);
            Assert.Equal((ushort)3, sent.ReadUInt16());
            Assert.Equal(sceneNode.NodeId, sent.ReadUInt16());
            Assert.Equal(textRenderer.ComponentId, sent.ReadUInt16());
            Assert.Equal((byte)CraftStudioCommon.ProjectData.Components.TextRenderer.MessageType.SetText, sent.ReadByte());
            Assert.Equal("Hi", sent.ReadString());

            // Echoes: the text is applied; another member adds a model renderer and sets its opacity
            sceneTab.ApplyAssetMessage(ServerMessageType.AssetMessage_ApplyComponentMessage, Echo(_msg =>
            {
                _msg.Write(sceneNode.NodeId); _msg.Write(textRenderer.ComponentId); _msg.Write((ushort)1);
                _msg.Write((byte)CraftStudioCommon.ProjectData.Components.TextRenderer.MessageType.SetText); _msg.Write("Hi");
            }));
            sceneTab.ApplyAssetMessage(ServerMessageType.AssetMessage_CreateGameObjectComponent, Echo(_msg =>
            {
                _msg.Write(sceneNode.NodeId); _msg.Write((byte)GameObjectComponentType.ModelRenderer);
            }));
            var modelRenderer = sceneNode.AllComponents.OfType<CraftStudioCommon.ProjectData.Components.ModelRenderer>().Single();
            sceneTab.ApplyAssetMessage(ServerMessageType.AssetMessage_ApplyComponentMessage, Echo(_msg =>
            {
                _msg.Write(sceneNode.NodeId); _msg.Write(modelRenderer.ComponentId); _msg.Write((ushort)2);
                _msg.Write((byte)CraftStudioCommon.ProjectData.Components.ModelRenderer.MessageType.Opacity); _msg.Write(0.5f);
            }));

            Assert.Equal("Hi", textRenderer.Text);
            Assert.IsType<CraftStudio.Project.Scene.Components.ModelRendererInstance>(sceneTab.NodeInstances[sceneNode.NodeId].ComponentInstances[modelRenderer.ComponentId]);
            Assert.Equal(0.5f, modelRenderer.Opacity);
        }
    
        [Fact]
        public void ImportedSoundIsSentAndEchoPlayable()
        {
            ConnectPremiumMember();
            SoundTab soundTab = CreateTab<SoundTab>(new ProjectAssetEntry(8, ProjectEntry.kuiRootEntryId, "Jump", ProjectEntryType.Sound, false));
            SetProperty(soundTab, "Sound", new CraftStudioCommon.ProjectData.Sound(8));

            // A 4-sample PCM wave file
            MemoryStream wave = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(wave);
            writer.Write("RIFF".ToCharArray()); writer.Write(44); writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(22050); writer.Write(44100); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data".ToCharArray()); writer.Write(8); writer.Write(new byte[8]);
            string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            File.WriteAllBytes(strPath, wave.ToArray());

            typeof(SoundTab).GetMethod("ImportSound", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(soundTab, new object[] { strPath });
            NetIncomingMessage sent = ReceiveSent(ClientMessageType.MutateSoundRawData);
            Assert.Equal((ushort)8, sent.ReadUInt16());
            uint uiLength = sent.ReadUInt32();
            Assert.Equal(wave.ToArray(), sent.ReadBytes((int)uiLength));

            // The server's echo replaces the sound's data; the tab can play it
            soundTab.ApplyAssetMessage(ServerMessageType.ReplaceSoundRawData, Echo(_msg => { _msg.Write(uiLength); _msg.Write(wave.ToArray()); }));
            Assert.Equal(wave.ToArray(), soundTab.Sound.RawData);
            Assert.NotNull(GetField(soundTab, "mSoundEffectInstance"));
        }
    
        [Fact]
        public void TextScriptEditsAreSentAndMergedWithRemoteEdits()
        {
            ConnectPremiumMember();
            SetProperty(mPane, "Notebook", new Notebook(mPane.Screen));
            CraftStudioCommon.ProjectData.Script script = new CraftStudioCommon.ProjectData.Script(6);
            script.Content = "print(1)";
            ScriptTab scriptTab = CreateTab<ScriptTab>(new ProjectAssetEntry(6, ProjectEntry.kuiRootEntryId, "Main", ProjectEntryType.Script, false));
            SetProperty(scriptTab, "Script", script);
            SetField(scriptTab, "mScriptEditorContainer", new Group(mPane.Screen));
            SetField(scriptTab, "mTopBoxGroup", new BoxGroup(mPane.Screen, Orientation.Horizontal));
            SetField(scriptTab, "mScriptToolboxCheckbox", new CheckBox(mPane.Screen, ""));
            typeof(ScriptTab).GetMethod("CreateTextScriptEditor", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scriptTab, null);
            TextArea textArea = (TextArea)GetField(GetField(scriptTab, "mTextScriptEditor"), "mTextArea");

            // Alice (premium) types "x" at the start: the op goes to the server on the script's state 0
            Assert.True(textArea.TextInsertedHandler(textArea, 0, "x"));
            NetIncomingMessage sent = ReceiveSent(ClientMessageType.MutateScript);
            Assert.Equal((ushort)6, sent.ReadUInt16());
            DocTransform aliceEdit = DocTransform.Deserialize(sent);
            Assert.Equal(0, aliceEdit.ParentStateIndex);

            // Bob's concurrent edit on state 0 comes first, then Alice's rebased echo
            DocTransform bobEdit = new DocTransform(0);
            bobEdit.Append(DocTransform.Insert(2, 8, "\n"));
            scriptTab.ApplyAssetMessage(ServerMessageType.TransformScriptContent, Echo(_msg => { _msg.Write((ushort)2); bobEdit.Serialize(_msg); }));
            aliceEdit.Transform(bobEdit);
            aliceEdit.ParentStateIndex = 1;
            scriptTab.ApplyAssetMessage(ServerMessageType.TransformScriptContent, Echo(_msg => { _msg.Write((ushort)1); aliceEdit.Serialize(_msg); }));

            Assert.Equal("xprint(1)\n", script.Content);
            Assert.Equal(2, script.LatestStateIndex);
            Assert.Equal(script.Content, textArea.Text);
        }

        [Fact]
        public void GameObjectEchoesBuildTheHierarchyAndMovesAreSent()
        {
            ConnectPremiumMember();
            Scene scene = new Scene(3);
            SceneTab sceneTab = CreateSceneTab(scene);
            SetProperty(sceneTab, "NodeInstances", new Dictionary<ushort, SceneNodeInstance>());
            SetProperty(sceneTab, "ComponentsBoxGroup", new BoxGroup(mPane.Screen, Orientation.Vertical));
            TreeView treeView = new TreeView(mPane.Screen);
            SetField(sceneTab, "mSceneNodesTreeView", treeView);
            SetField(sceneTab, "maTreeViewSceneNodesById", new Dictionary<ushort, TreeViewNode>());

            // The server's echoes: a game object "Player" with a child "Hat", then "Player" is renamed
            sceneTab.ApplyAssetMessage(ServerMessageType.AssetMessage_CreateNode, Echo(_msg => { _msg.Write((ushort)65535); _msg.Write("Player"); _msg.Write(Vector3.Zero); }));
            ushort uiPlayerId = scene.NodeTree.RootNodes[0].NodeId;
            sceneTab.ApplyAssetMessage(ServerMessageType.AssetMessage_CreateNode, Echo(_msg => { _msg.Write(uiPlayerId); _msg.Write("Hat"); _msg.Write(Vector3.Up); }));
            sceneTab.ApplyAssetMessage(ServerMessageType.AssetMessage_SetNodeName, Echo(_msg => { _msg.Write(uiPlayerId); _msg.Write("Hero"); }));
            Assert.Equal("Hero", treeView.Nodes[0].Text);
            Assert.Equal("Hat", treeView.Nodes[0].Children[0].Text);

            // Moving the selected game object is sent, shown at once, and its own echo is not applied twice
            sceneTab.SelectedSceneNode = scene.NodeTree.NodesById[uiPlayerId];
            sceneTab.SetSelectedNodePosition(new Vector3(1, 2, 3));
            NetIncomingMessage sent = ReceiveSent(ClientMessageType.SetNodePosition);
            Assert.Equal((ushort)3, sent.ReadUInt16());
            Assert.Equal(uiPlayerId, sent.ReadUInt16());
            Assert.Equal(new Vector3(1, 2, 3), sent.ReadVector3());
            sceneTab.ApplyAssetMessage(ServerMessageType.AssetMessage_SetNodePosition, Echo(_msg => { _msg.Write((ushort)2); _msg.Write(uiPlayerId); _msg.Write(new Vector3(4, 5, 6)); }));
            Assert.Equal(new Vector3(4, 5, 6), scene.NodeTree.NodesById[uiPlayerId].Transform.Position);
        }
    
        [Fact]
        public void EveryToolboxCategoryShowsItsNodes()
        {
            ProjectPane pane = CreatePane(1);
            SetProperty(pane.Manager, "Content", new ContentManager(null));
            ScriptTab scriptTab = (ScriptTab)FormatterServices.GetUninitializedObject(typeof(ScriptTab));
            SetProperty(scriptTab, "ProjectPane", pane);
            SetNotebookTab(scriptTab, pane.Screen);
            VisualScriptEditor editor = (VisualScriptEditor)FormatterServices.GetUninitializedObject(typeof(VisualScriptEditor));
            SetProperty(editor, "Screen", pane.Screen);
            SetField(scriptTab, "mVisualScriptEditor", editor);
            BoxGroup entries = new BoxGroup(pane.Screen, Orientation.Vertical);
            SetField(scriptTab, "mToolboxEntriesBoxGroup", entries);

            // Each of the 9 categories (the toolbox buttons, keys NumPad 0-8) lists its title panels and node widgets
            MethodInfo setupToolbox = typeof(ScriptTab).GetMethod("SetupToolbox", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (object category in Enum.GetValues(typeof(ScriptTab).GetNestedType("VisualScriptingToolboxType", BindingFlags.NonPublic)))
            {
                setupToolbox.Invoke(scriptTab, new[] { category });
                Assert.IsType<ToolboxNodeWidget>(entries.GetChild(1));
            }
        }
    
        [Fact]
        public void ScriptPropertyIsAddedRenamedAndShown()
        {
            ConnectPremiumMember();
            CraftStudioCommon.ProjectData.Script script = new CraftStudioCommon.ProjectData.Script(7);
            ScriptTab scriptTab = CreateTab<ScriptTab>(new ProjectAssetEntry(7, ProjectEntry.kuiRootEntryId, "Enemy", ProjectEntryType.Script, false));
            SetNotebookTab(scriptTab, mPane.Screen);
            SetProperty(scriptTab, "Script", script);
            SetField(scriptTab, "mPropertiesPane", new Panel(mPane.Screen, null, 0));
            SetField(scriptTab, "mScriptPropertiesCheckbox", new CheckBox(mPane.Screen, ""));
            foreach (string strField in new[] { "maScriptPropertyBoxGroups", "maScriptPropertyNameEditBoxes", "maScriptPropertyDefaultStringEditBoxes", "maScriptPropertyDefaultBoolRadioSets" })
                SetField(scriptTab, strField, Activator.CreateInstance(typeof(ScriptTab).GetField(strField, BindingFlags.Instance | BindingFlags.NonPublic).FieldType));

            // The server's echo of an added number property shows its row
            scriptTab.ApplyAssetMessage(ServerMessageType.AddScriptProperty, Echo(_msg =>
            {
                _msg.Write((ushort)1); _msg.Write((ushort)4); _msg.Write("speed");
                _msg.Write((byte)ScriptProperty.ScriptPropertyType.Number); _msg.Write(2.5);
            }));
            EditBox nameEditBox = ((Dictionary<ushort, EditBox>)GetField(scriptTab, "maScriptPropertyNameEditBoxes"))[4];
            Assert.Equal("speed", nameEditBox.Text);
            Assert.Equal(2.5, script.ScriptPropertiesById[4].DefaultValue.NumberValue);

            // Typing in the name sends the new name; another member's rename is shown
            nameEditBox.TextInsertedHandler(nameEditBox, 5, "X");
            NetIncomingMessage sent = ReceiveSent(ClientMessageType.MutateScriptInputName);
            Assert.Equal((ushort)7, sent.ReadUInt16());
            Assert.Equal((ushort)4, sent.ReadUInt16());
            Assert.Equal("speedX", sent.ReadString());
            scriptTab.ApplyAssetMessage(ServerMessageType.SetScriptPropertyName, Echo(_msg => { _msg.Write((ushort)2); _msg.Write((ushort)4); _msg.Write("velocity"); }));
            Assert.Equal("velocity", nameEditBox.Text);
            Assert.Equal("velocity", script.ScriptPropertiesById[4].PropertyName);
        }
    }
}
