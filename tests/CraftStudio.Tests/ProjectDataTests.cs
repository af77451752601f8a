/*
 * Unit tests for the shared project data, run without a client. Assets are turned into bytes with
 * TestHelpers.ToBytes and read back through Asset.Deserialize. Map chunks go through their own
 * serialization and through MapStream's queue. Node trees and visual scripts get the same edits in
 * two copies, to check that both allocate the same ids. Model animations are sampled by
 * ModelAnimationPlayback, and component network messages are built with Echo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Xunit;
using static CraftStudio.Tests.TestHelpers;

namespace CraftStudio.Tests
{
    /// <summary>
    /// Each test builds its data from scratch, so the tests share no state and can run in any
    /// order.
    /// </summary>
    public class ProjectDataTests
    {
        [Fact]
        public void EachAssetKindIsReadBackExactlyAsWritten()
        {
            Model model = new Model(1);
            // A parent id of ushort.MaxValue makes the node a root, as the reparenting test shows
            // with RootNodes.
            ModelNode body = new ModelNode(model.NodeTree, model.NodeTree.GenerateNextNodeId(), ushort.MaxValue, "Body");
            model.NodeTree.AddNode(body);
            // Head has a non-zero position and a yaw, so the orientation read back below differs
            // from the identity that a default would give.
            ModelNode head = new ModelNode(model.NodeTree, model.NodeTree.GenerateNextNodeId(), body.NodeId, "Head") { Position = new Vector3(0, 1, 0), Orientation = Quaternion.CreateFromYawPitchRoll(0.5f, 0, 0) };
            model.NodeTree.AddNode(head);
            head.SetupUVQuads(BlockUVUnwrapMode.Full, new Point(8, 8), true);
            // This pixel is read back from the deserialized model at the end of the test.
            model.Texture.SetPixel(3, 4, System.Drawing.Color.Red);
            model.Animations.Add(7);

            ModelAnimation animation = new ModelAnimation(2) { Duration = 40, HoldLastKeyframe = true };
            animation.NodeAnimationByNodeNames["Head"] = new ModelNodeAnimation();
            // Keyframes on two channels, at frames 10 and 20, both inside the 40-frame duration.
            animation.NodeAnimationByNodeNames["Head"].SetOrientationKeyFrame(10, Quaternion.CreateFromYawPitchRoll(0, 1, 0));
            animation.NodeAnimationByNodeNames["Head"].SetBlockSizeKeyFrame(20, new IntVector3(1, 2, 3));

            // The map refers to tile set id 4, which is the id of the tile set built next.
            Map map = new Map(3) { TileSetId = 4 };
            TileSet tileSet = new TileSet(4) { TileSize = 32 };
            tileSet.BlockTypes[5].Shape = BlockShape.Stairs;
            tileSet.BlockTypes[5].SetupUVQuads(BlockUVUnwrapMode.Full, new Point(32, 0), 32);

            Scene scene = new Scene(5);
            SceneNode gameObject = new SceneNode(scene.NodeTree, scene.NodeTree.GenerateNextNodeId(), ushort.MaxValue, "Player");
            scene.NodeTree.AddNode(gameObject);
            ((ScriptedBehavior)gameObject.AddComponent(GameObjectComponentType.ScriptedBehavior)).ScriptPropertyValuesById[2] = new ScriptPropertyValue("hi");
            ((Physics)gameObject.AddComponent(GameObjectComponentType.Physics)).FreezeRotation[1] = true;

            Script textScript = new Script(6) { Content = "print(1)", LatestStateIndex = 3 };
            textScript.ScriptProperties.Add(new ScriptProperty(0, "speed") { PropertyType = ScriptProperty.ScriptPropertyType.Number, DefaultValue = new ScriptPropertyValue(2.5) });
            Script visualScript = new Script(7) { IsVisual = true };
            // The node's hole values are of four types (a string hole, a bool, a double and an
            // enum), so each of them is written and read back.
            visualScript.CreateNode(new Point(1, 2), new ScriptNodeData(ScriptNodeType.Print, new List<object> { new ScriptNodeHoleString { RawValue = "x" }, true, 4.0, BlockOrientation.West }));

            Document document = new Document(8) { Content = "\x0001text", LatestStateIndex = 2 };
            Sound sound = new Sound(9);
            // Three bytes of raw data, so the sound is not written empty.
            sound.ReplaceRawData(new byte[] { 1, 2, 3 });
            Font font = new Font(10) { BaseCharacterWidth = 8 };
            font.GetCharacterInfoAtIndex(3).EndOffset = 5;

            foreach (Asset asset in new Asset[] { model, animation, map, tileSet, scene, textScript, visualScript, document, sound, font })
            {
                byte[] data = ToBytes(asset);
                // Only the id and the bytes are passed, so Deserialize must tell the concrete
                // asset kind from the data. The type assert below checks this.
                Asset readBack = Asset.Deserialize(asset.Id, data);
                Assert.Equal(asset.GetType(), readBack.GetType());
                // The read-back asset must write exactly the same bytes. A field that is dropped
                // or reordered on either side would break this.
                Assert.Equal(data, ToBytes(readBack));
            }

            // The model is also read through Model.Deserialize directly, with id 0, and single
            // values are checked from that path.
            Model fileModel = Model.Deserialize(0, new BinaryReader(new MemoryStream(ToBytes(model))));
            // Exact equality: the quaternion's floats must survive the round trip bit for bit.
            Assert.Equal(head.Orientation, fileModel.NodeTree.NodesById[head.NodeId].Orientation);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), fileModel.Texture.Image.GetPixel(3, 4).ToArgb());
        }

        [Fact]
        public void MapBlocksGoToTheirChunksAndSurviveCompressionAndStreaming()
        {
            Map map = new Map(1);
            // The corners are inclusive, since (-2, 1, 33) is set. With 32-block chunks, x -2..1
            // covers chunk columns -1 and 0, and z 30..33 covers 0 and 1. That gives four chunks,
            // among them (-1, 0, 1).
            map.SetBlockCuboid(new IntVector3(-2, 0, 30), new IntVector3(1, 1, 33), 7, BlockOrientation.East);
            // Writing the empty block where nothing was placed must leave that spot empty.
            map.SetBlockCuboid(new IntVector3(0, 0, 0), new IntVector3(0, 0, 0), MapChunk.EmptyBlockId, BlockOrientation.North);

            Assert.Equal(7, map.GetBlockIDAt(new IntVector3(-2, 1, 33)));
            Assert.Equal(MapChunk.EmptyBlockId, map.GetBlockIDAt(new IntVector3(0, 0, 0)));
            Assert.True(map.Chunks.ContainsKey(new IntVector3(-1, 0, 1)));
            MapChunk erased = new MapChunk(true);
            // After one block is set, the chunk has compressed data. Clearing that block empties
            // the data again.
            erased.SetBlockAt(1, 2, 3, 9, BlockOrientation.South);
            Assert.NotEmpty(erased.CompressedChunkData);
            erased.SetBlockAt(1, 2, 3, MapChunk.EmptyBlockId, BlockOrientation.North);
            Assert.Empty(erased.CompressedChunkData); // a chunk without blocks is sent as no data

            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            map.Chunks.Serialize(writer);
            writer.Flush();
            // The stream is rewound, or the reader would start at its end.
            stream.Position = 0;
            MapChunks chunks = MapChunks.Deserialize(new BinaryReader(stream));

            Map copy = new Map(2);
            copy.Chunks = chunks;
            // (1, 1, 30) lies in chunk (0, 0, 0), so this checks a second chunk read from the
            // stream.
            Assert.Equal(7, copy.GetBlockIDAt(new IntVector3(1, 1, 30)));
            MapChunk chunk = chunks[new IntVector3(-1, 0, 1)];
            // World x -1 is local x 31 in chunk x -1, and world z 33 is local z 1 in chunk z 1.
            // That is the cuboid's east-facing block.
            Assert.Equal(BlockOrientation.East, chunk.GetBlockOrientationAt(31, 1, 1));

            // Streaming everything: each chunk once, the last one announces an empty queue
            MapStream mapStream = new MapStream(map.Chunks);
            mapStream.SetupChunkQueue(IntVector3.Zero, IntVector3.Zero);
            HashSet<IntVector3> received = new HashSet<IntVector3>();
            // Starting at 1 rather than 0 means the assert after the loop passes only if the loop
            // ran and the last read left the queue size at 0.
            uint uiRemaining = 1;
            while (!mapStream.IsChunkQueueEmpty)
            {
                MapChunk streamed;
                IntVector3 location = mapStream.GetChunkFromQueue(out streamed);
                // This is what a receiver does: a chunk sent with no data is rebuilt without
                // setup, and any other is rebuilt from its compressed bytes.
                MapChunk receivedChunk = new MapChunk(streamed.CompressedChunkData.Length == 0);
                if (streamed.CompressedChunkData.Length > 0) receivedChunk.SetupFromCompressedData(streamed.CompressedChunkData, 2);
                Assert.Equal(streamed.GetBlockAt(31, 0, 0), receivedChunk.GetBlockAt(31, 0, 0));
                // HashSet.Add returns false for a location already seen, so each chunk must come
                // out of the queue only once.
                Assert.True(received.Add(location));
                uiRemaining = mapStream.ChunkQueueSize;
            }
            Assert.Equal(0u, uiRemaining);
            // Together with the loop, this set equality proves every chunk of the map was
            // streamed.
            Assert.Equal(new HashSet<IntVector3>(map.Chunks.Keys), received);
        }

        [Fact]
        public void ModelNodesAreMovedDuplicatedAndDeletedAlikeInEveryCopyOfTheTree()
        {
            Model model = new Model(1);
            NodeTree<ModelNode> tree = model.NodeTree;
            // A has a position and a pivot offset, so B's global placement depends on its parent
            // and changes if only its parent id changes.
            ModelNode a = new ModelNode(tree, tree.GenerateNextNodeId(), ushort.MaxValue, "A") { Position = new Vector3(1, 0, 0), PivotOffset = new Vector3(0, 0.5f, 0) };
            tree.AddNode(a);
            ModelNode b = new ModelNode(tree, tree.GenerateNextNodeId(), a.NodeId, "B") { Position = new Vector3(0, 2, 0) };
            tree.AddNode(b);
            ModelNode c = new ModelNode(tree, tree.GenerateNextNodeId(), ushort.MaxValue, "C");
            tree.AddNode(c);
            // The copy is taken before any edit. It gets the same edits later, so that both trees
            // stay in step.
            NodeTree<ModelNode> posed = tree.Clone();

            // Reparenting while keeping the global transform
            Vector3 vGlobalBefore = b.GetGlobalBlockCenterPosition();
            // The global anchor is captured under the old parent and applied again under the new
            // one. Without this, B would keep its local values and move in world space.
            Matrix globalAnchor = b.ComputeGlobalAnchorMatrix();
            // The last argument is the index among the new siblings. 0 puts the node first.
            tree.SetNodeParent(b.NodeId, c.NodeId, 0);
            b.SetupFromGlobalAnchorMatrix(globalAnchor);
            Assert.Equal(new[] { b }, c.Children);
            Assert.Empty(a.Children);
            Assert.True(Vector3.Distance(vGlobalBefore, b.GetGlobalBlockCenterPosition()) < 0.0001f);

            // Moving a root to the front
            tree.SetNodeParent(c.NodeId, ushort.MaxValue, 0);
            // B is no longer a root. C, moved to index 0, now comes before A.
            Assert.Equal(new[] { c, a }, tree.RootNodes);

            // Duplicating a branch allocates the same ids in the model and in its posed copy
            posed.SetNodeParent(b.NodeId, c.NodeId, 0);
            posed.SetNodeParent(c.NodeId, ushort.MaxValue, 0);
            // The last argument copies the children too: D gets a copy of B. D is placed right
            // after C among the roots.
            ModelNode d = tree.DuplicateNode(c, "D", true);
            ModelNode posedD = posed.DuplicateNode(posed.NodesById[c.NodeId], "D", true);
            // The ids match because both trees allocate ids the same way from the same state.
            Assert.Equal(d.NodeId, posedD.NodeId);
            Assert.Equal(d.Children[0].NodeId, posedD.Children[0].NodeId);
            Assert.Equal(new[] { c, d, a }, tree.RootNodes);
            Assert.Equal("B", d.Children[0].Name);

            // Deleting a branch removes its descendants
            tree.DeleteNode(d.NodeId);
            // The deleted D object still holds its child list, which gives the copied child's id
            // to check.
            Assert.False(tree.NodesById.ContainsKey(d.Children[0].NodeId));
            Assert.Equal(new[] { c, a }, tree.RootNodes);
            List<string> walked = new List<string>();
            // The walk visits each node before its children and keeps the root order: C, then its
            // child B, then A.
            tree.Walk(x => walked.Add(x.Name));
            Assert.Equal(new[] { "C", "B", "A" }, walked);
        }

        [Fact]
        public void KeyFramesAreInterpolatedLoopedAndHeld()
        {
            Model model = new Model(1);
            // The node id is given as 0 directly, and posed nodes are looked up by that id below.
            ModelNode arm = new ModelNode(model.NodeTree, 0, ushort.MaxValue, "Arm") { Position = new Vector3(1, 0, 0) };
            model.NodeTree.AddNode(arm);
            // The clone receives the animated pose. The model's own tree is passed as the rest
            // pose.
            NodeTree<ModelNode> posed = model.NodeTree.Clone();

            ModelAnimation animation = new ModelAnimation(2) { Duration = 30 };
            ModelNodeAnimation armAnimation = new ModelNodeAnimation();
            armAnimation.SetPositionKeyFrame(0, Vector3.Zero);
            armAnimation.SetPositionKeyFrame(10, new Vector3(0, 10, 0));
            armAnimation.SetOrientationKeyFrame(10, Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.PiOver2));
            animation.NodeAnimationByNodeNames["Arm"] = armAnimation;
            // The joined indices are the union of the position frames (0 and 10) and the
            // orientation frame (10), without duplicates.
            Assert.Equal(new ushort[] { 0, 10 }, armAnimation.GetJoinedKeyFrameIndices());

            ModelAnimationPlayback playback = new ModelAnimationPlayback(animation);
            // SetTime takes seconds. At frame 5 the position is halfway between the keys (0,0,0)
            // and (0,10,0), which is (0,5,0). Added to the rest position (1,0,0), that gives
            // (1,5,0).
            playback.SetTime(5 / ModelAnimation.FramesPerSecond);
            playback.SetupNodeTree(posed, model.NodeTree);
            Assert.True(Vector3.Distance(new Vector3(1, 5, 0), posed.NodesById[0].Position) < 0.001f);

            // After the last keyframe the animation goes back to the first one (frame 30 = frame 0)
            playback.SetTime(20 / ModelAnimation.FramesPerSecond);
            playback.SetupNodeTree(posed, model.NodeTree);
            Assert.True(Vector3.Distance(new Vector3(1, 5, 0), posed.NodesById[0].Position) < 0.001f);

            // Holding the last keyframe, and stopping at the end when not looping
            animation.HoldLastKeyframe = true;
            playback.Loop = false;
            playback.SetTime(45 / ModelAnimation.FramesPerSecond);
            playback.SetupNodeTree(posed, model.NodeTree);
            Assert.False(playback.IsAnimationPlaying);
            // Time 45 frames is past the 30-frame duration, so the frame stays at 30 and playback
            // stops. The held last key (0,10,0) plus the rest position gives (1,10,0).
            Assert.Equal(30, playback.CurrentFrame);
            Assert.True(Vector3.Distance(new Vector3(1, 10, 0), posed.NodesById[0].Position) < 0.001f);
            // The absolute dot product is used because q and -q are the same rotation.
            Assert.True(Math.Abs(Quaternion.Dot(Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.PiOver2), posed.NodesById[0].Orientation)) > 0.9999f);
        }

        [Fact]
        public void VisualScriptNodesAreLinkedAndCopiedAlikeEverywhere()
        {
            Script script = new Script(1) { IsVisual = true };
            // The If node's one pluggable hole is its condition.
            ScriptNode ifNode = script.CreateNode(Point.Zero, new ScriptNodeData(ScriptNodeType.If, new List<object> { new ScriptNodeHolePluggable() }));
            ScriptNode print = script.CreateNode(Point.Zero, new ScriptNodeData(ScriptNodeType.Print, new List<object> { new ScriptNodeHoleString { RawValue = "a" } }));
            ScriptNode literal = script.CreateNode(Point.Zero, new ScriptNodeData(ScriptNodeType.BooleanLiteral, new List<object> { true }));
            ScriptNode after = script.CreateNode(Point.Zero, new ScriptNodeData(ScriptNodeType.Print, new List<object> { new ScriptNodeHoleString { RawValue = "b" } }));

            // With true the node becomes the child (the body). With false, below, it becomes the
            // next node down.
            script.AttachNode(print.NodeId, ifNode.NodeId, true);
            // The literal goes into hole 0, and its id is stored in the If's pluggable hole.
            script.AttachNodePiece(literal.NodeId, ifNode.NodeId, 0);
            script.AttachNode(after.NodeId, ifNode.NodeId, false);
            Assert.Equal(print.NodeId, ifNode.ChildNodeId);
            Assert.Equal(after.NodeId, ifNode.DownNodeId);
            Assert.Equal(literal.NodeId, ((ScriptNodeHolePluggable)ifNode.Data.HoleValues[0]).NodeId);

            // A copy read back from the asset bytes allocates the same ids when duplicating
            Script copy = (Script)Asset.Deserialize(1, ToBytes(script));
            // Duplicating from the If to the If copies the If, its child Print and its plugged
            // literal, but not the node below. That is 4 + 3 = 7 nodes, and no down node.
            ScriptNode duplicated = script.DuplicateNodeString(new Point(5, 5), ifNode.NodeId, ifNode.NodeId);
            ScriptNode duplicatedInCopy = copy.DuplicateNodeString(new Point(5, 5), ifNode.NodeId, ifNode.NodeId);
            Assert.Equal(duplicated.NodeId, duplicatedInCopy.NodeId);
            Assert.Equal(Script.NoNodeId, duplicated.DownNodeId);
            Assert.Equal(7, script.NodesById.Count);
            Assert.Equal("a", ((ScriptNodeHoleString)script.NodesById[duplicated.ChildNodeId].Data.HoleValues[0]).RawValue);

            script.DetachNodePiece(literal.NodeId);
            Assert.Equal(Script.NoNodeId, ((ScriptNodeHolePluggable)ifNode.Data.HoleValues[0]).NodeId);
            // Deleting the If removes its child too, and clears the up link of the node that was
            // below it.
            script.DeleteNodeString(ifNode.NodeId, ifNode.NodeId);
            Assert.False(script.NodesById.ContainsKey(print.NodeId));
            Assert.Equal(Script.NoNodeId, after.UpNodeId);

            // The Lua export closes an if whose last block is an elseif
            ScriptNode lastIf = script.CreateNode(new Point(0, 9), new ScriptNodeData(ScriptNodeType.If, new List<object> { new ScriptNodeHolePluggable() }));
            ScriptNode elseIf = script.CreateNode(Point.Zero, new ScriptNodeData(ScriptNodeType.ElseIf, new List<object> { new ScriptNodeHolePluggable() }));
            script.AttachNode(elseIf.NodeId, lastIf.NodeId, false);
            // Empty condition holes are written as nil. The elseif is closed by a single end.
            Assert.EndsWith("if nil then" + Environment.NewLine + "elseif nil then" + Environment.NewLine + "end" + Environment.NewLine, script.SerializeToLua(1));
        }

        [Fact]
        public void ComponentMessagesAreAppliedAsTheClientWritesThem()
        {
            Physics physics = (Physics)Component.Create(GameObjectComponentType.Physics);
            NetBuffer msg = Echo(_msg =>
            {
                // Each entry is a type byte followed by its values. Here axis index 2 gets value
                // 1, which the asserts read as frozen, and the box size is three floats.
                _msg.Write((byte)Physics.MessageType.SetFreezePosition); _msg.Write((byte)2); _msg.Write((byte)1);
                _msg.Write((byte)Physics.MessageType.SetBoxSize); _msg.Write(1f); _msg.Write(2f); _msg.Write(3f);
            });
            physics.ApplyMessage(msg);
            // The same buffer is applied a second time, and the values must still be as the first
            // pass left them.
            physics.ApplyMessage(msg);
            Assert.True(physics.FreezePosition[2]);
            Assert.Equal(new Vector3(1, 2, 3), physics.BoxSize);

            ScriptedBehavior behavior = new ScriptedBehavior();
            behavior.ApplyMessage(Echo(_msg =>
            {
                _msg.Write((byte)ScriptedBehavior.MessageType.PropertyValueChanged); _msg.Write((ushort)4);
                // The message carries the property id, the value's type byte, then the value
                // itself as a double.
                _msg.Write((byte)ScriptProperty.ScriptPropertyType.Number); _msg.Write(1.5);
            }));
            Assert.Equal(1.5, behavior.ScriptPropertyValuesById[4].NumberValue);
        }
    }
}
