/*
 * Keeps a scene as a tree of game objects and stores it in binary. Each game object holds its
 * components in a list that begins with its Transform. Component ids come from a counter on each
 * node, and that counter is carried through copying and serialization so later ids continue the
 * sequence. Global placement is computed by chaining local matrices up through the parents.
 * Setting a global position or matrix works the other way, by multiplying by the inverse of the
 * parent's global matrix to get back to local Transform values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using CraftStudioCommon.ProjectData.Components;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // .csscene: u16 nextNodeId, i32 nodeCount, game objects (parents first, in sibling order)
    public class Scene : Asset
    {
        /// <summary>
        /// The tree owns the nodes and supplies the next-id counter, the id lookup and the walk
        /// order used below.
        /// </summary>
        public NodeTree<SceneNode> NodeTree = new NodeTree<SceneNode>();

        public Scene(ushort _uiId) : base(_uiId)
        {
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.Scene; } }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            // The id counter is stored with the scene so nodes created after a load keep counting
            // from the same point instead of reusing stored ids.
            _writer.Write(NodeTree.NextNodeId);
            // The count comes from NodesById but the nodes come from Walk. DeserializeContent
            // reads exactly this many nodes, so both must cover the same set.
            _writer.Write(NodeTree.NodesById.Count);
            // Nodes go out in Walk's order and are added back one by one in that same order.
            NodeTree.Walk(delegate(SceneNode _node) { _node.Serialize(_writer); });
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            NodeTree.NextNodeId = _reader.ReadUInt16();
            int iNodeCount = _reader.ReadInt32();
            for (int i = 0; i < iNodeCount; i++)
            {
                // The tree is passed in so each node is built attached to it before AddNode
                // registers it.
                NodeTree.AddNode(SceneNode.Deserialize(NodeTree, _reader));
            }
        }

        public override void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds)
        {
            // Every component on every node is remapped, the Transform included, each through its
            // own UpdateAssetReferences.
            NodeTree.Walk(delegate(SceneNode _node)
            {
                foreach (Component component in _node.AllComponents)
                {
                    component.UpdateAssetReferences(_oldToNewIds);
                }
            });
        }
    }

    //--------------------------------------------------------------------------
    // A game object: its Transform (component 0) and its other components
    public class SceneNode : NodeTreeNode<SceneNode>
    {
        /// <summary>
        /// This is the same object as the Transform entry in mComponents. CreateCopy and
        /// Deserialize repoint it after they replace the list.
        /// </summary>
        public Transform Transform;
        readonly List<Component> mComponents = new List<Component>();
        /// <summary>
        /// The counter only ever grows, so ids freed by DeleteComponent are not given out again. It
        /// is a ushort, so increments past 65535 wrap to 0 in unchecked arithmetic.
        /// </summary>
        ushort muiNextComponentId;

        public SceneNode(NodeTree<SceneNode> _tree, ushort _uiNodeId, ushort _uiParentNodeId, string _strName)
            : base(_tree, _uiNodeId, _uiParentNodeId, _strName)
        {
            // The counter starts at 0, so the Transform gets id 0 and the counter moves to 1.
            Transform = new Transform();
            Transform.ComponentId = muiNextComponentId++;
            mComponents.Add(Transform);
        }

        // The Transform first, then the other components in the order they were added
        public IEnumerable<Component> AllComponents { get { return mComponents; } }

        // Component ids are given in sequence, so every holder of a copy of the scene allocates the same ones
        public Component AddComponent(GameObjectComponentType _type)
        {
            Component component = Component.Create(_type);
            // On a fresh node the first added component gets id 1, the next one 2, and so on.
            component.ComponentId = muiNextComponentId++;
            mComponents.Add(component);
            return component;
        }

        public void DeleteComponent(ushort _uiComponentId)
        {
            // A Transform is kept even if its id matches, so a node always keeps one. An unknown
            // id removes nothing.
            mComponents.RemoveAll(x => x.ComponentId == _uiComponentId && !(x is Transform));
        }

        internal override SceneNode CreateCopy(NodeTree<SceneNode> _tree, ushort _uiNodeId, ushort _uiParentNodeId, string _strName)
        {
            SceneNode node = new SceneNode(_tree, _uiNodeId, _uiParentNodeId, _strName);
            // The constructor made a fresh Transform with id 0. It is dropped so the clones, the
            // cloned Transform included, take its place.
            node.mComponents.Clear();
            // The copy inherits the counter, so its next component gets the id the source's next
            // one would have.
            node.muiNextComponentId = muiNextComponentId;
            foreach (Component component in mComponents)
            {
                Component copy = component.Clone();
                node.mComponents.Add(copy);
                // This repoints Transform to the cloned object in the list, so both refer to the
                // same component.
                if (copy is Transform) node.Transform = (Transform)copy;
            }
            return node;
        }

        //----------------------------------------------------------------------
        Matrix ComputeLocalMatrix()
        {
            // With XNA's row-vector order, points are scaled first, then rotated, then translated.
            return Matrix.CreateScale(Transform.Scale) * Matrix.CreateFromQuaternion(Transform.Orientation) * Matrix.CreateTranslation(Transform.Position);
        }

        /// <summary>
        /// A node whose parent id is RootParentId is top level and has no parent; any other parent
        /// id is looked up in the tree.
        /// </summary>
        SceneNode Parent { get { return ParentNodeId == RootParentId ? null : NodeTree.NodesById[ParentNodeId]; } }

        public Matrix ComputeGlobalMatrix()
        {
            SceneNode parent = Parent;
            // The local matrix comes first, then the parent's global one, recursing to the root.
            // For example, a child at (1,0,0) under an unrotated, unscaled parent at (10,0,0) ends
            // up at (11,0,0).
            return parent == null ? ComputeLocalMatrix() : ComputeLocalMatrix() * parent.ComputeGlobalMatrix();
        }

        public Quaternion GetGlobalOrientation()
        {
            SceneNode parent = Parent;
            // Concatenate applies the node's own rotation first and then the parent's, the same
            // order as the matrix chain.
            return parent == null ? Transform.Orientation : Quaternion.Concatenate(Transform.Orientation, parent.GetGlobalOrientation());
        }

        public void SetGlobalPosition(Vector3 _vPosition)
        {
            SceneNode parent = Parent;
            // The world point is brought into parent space. For example, with an unrotated parent
            // at (10,0,0) with scale 2, a global (14,0,0) gives a local (2,0,0).
            Transform.Position = parent == null ? _vPosition : Vector3.Transform(_vPosition, Matrix.Invert(parent.ComputeGlobalMatrix()));
        }

        public void SetupFromGlobalMatrix(Matrix _globalMatrix)
        {
            SceneNode parent = Parent;
            // The local matrix is chosen so that local times the parent's global matrix equals the
            // requested global matrix, which matches ComputeGlobalMatrix.
            Matrix local = parent == null ? _globalMatrix : _globalMatrix * Matrix.Invert(parent.ComputeGlobalMatrix());
            Vector3 vScale, vPosition;
            Quaternion qOrientation;
            // Decompose splits the local matrix into the three values a Transform stores.
            local.Decompose(out vScale, out qOrientation, out vPosition);
            Transform.Position = vPosition;
            Transform.Orientation = qOrientation;
            Transform.Scale = vScale;
        }

        //----------------------------------------------------------------------
        internal void Serialize(BinaryWriter _writer)
        {
            _writer.Write(NodeId);
            _writer.Write(ParentNodeId);
            _writer.Write(Name);
            _writer.Write(muiNextComponentId);
            // After the node header come the component count and, for each component, a type byte
            // and an id before the component's own data. Deserialize reads them in that order.
            _writer.Write(mComponents.Count);
            foreach (Component component in mComponents)
            {
                _writer.Write((byte)component.ComponentType);
                _writer.Write(component.ComponentId);
                component.Serialize(_writer);
            }
        }

        internal static SceneNode Deserialize(NodeTree<SceneNode> _tree, BinaryReader _reader)
        {
            // C# evaluates arguments left to right, so node id, parent id and name are read in the
            // order Serialize wrote them.
            SceneNode node = new SceneNode(_tree, _reader.ReadUInt16(), _reader.ReadUInt16(), _reader.ReadString());
            // Restoring the counter keeps new ids after a load clear of the stored ones.
            node.muiNextComponentId = _reader.ReadUInt16();
            // The constructor's Transform is dropped; the stored list, with its own Transform,
            // replaces it.
            node.mComponents.Clear();
            int iCount = _reader.ReadInt32();
            for (int i = 0; i < iCount; i++)
            {
                // The type byte chooses the concrete class before that class reads its own data.
                Component component = Component.Create((GameObjectComponentType)_reader.ReadByte());
                component.ComponentId = _reader.ReadUInt16();
                component.Deserialize(_reader);
                node.mComponents.Add(component);
                if (component is Transform) node.Transform = (Transform)component;
            }
            return node;
        }
    }
}
