using System;
using System.Collections.Generic;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // A node of a NodeTree (model block or scene game object)
    public abstract class NodeTreeNode<T> where T : NodeTreeNode<T>
    {
        public const ushort RootParentId = ushort.MaxValue;

        public NodeTree<T> NodeTree;
        public ushort NodeId;
        public ushort ParentNodeId;
        public string Name;
        public List<T> Children = new List<T>();

        protected NodeTreeNode(NodeTree<T> _tree, ushort _uiNodeId, ushort _uiParentNodeId, string _strName)
        {
            NodeTree = _tree;
            NodeId = _uiNodeId;
            ParentNodeId = _uiParentNodeId;
            Name = _strName;
        }

        // A node of _tree with this node's content (not its children)
        internal abstract T CreateCopy(NodeTree<T> _tree, ushort _uiNodeId, ushort _uiParentNodeId, string _strName);
    }

    //--------------------------------------------------------------------------
    // Nodes by id plus the ordered root list / children lists
    public class NodeTree<T> where T : NodeTreeNode<T>
    {
        public Dictionary<ushort, T> NodesById = new Dictionary<ushort, T>();
        public List<T> RootNodes = new List<T>();

        ushort muiNextNodeId;

        // Ids are given in sequence so that every holder of a copy of the tree allocates the same ones
        public ushort GenerateNextNodeId()
        {
            while (NodesById.ContainsKey(muiNextNodeId) || muiNextNodeId == NodeTreeNode<T>.RootParentId)
            {
                muiNextNodeId++;
            }
            return muiNextNodeId++;
        }

        internal ushort NextNodeId { get { return muiNextNodeId; } set { muiNextNodeId = value; } }

        // Adds the node at the end of its parent's children (or of the roots)
        public void AddNode(T _node)
        {
            NodesById[_node.NodeId] = _node;
            GetSiblings(_node.ParentNodeId).Add(_node);
        }

        List<T> GetSiblings(ushort _uiParentNodeId)
        {
            return _uiParentNodeId == NodeTreeNode<T>.RootParentId ? RootNodes : NodesById[_uiParentNodeId].Children;
        }

        // Moves the node under a new parent (or the roots) at the given index of its new siblings
        public void SetNodeParent(ushort _uiNodeId, ushort _uiParentNodeId, ushort _uiInsertIndex)
        {
            T node = NodesById[_uiNodeId];
            GetSiblings(node.ParentNodeId).Remove(node);
            node.ParentNodeId = _uiParentNodeId;
            List<T> siblings = GetSiblings(_uiParentNodeId);
            siblings.Insert(Math.Min((int)_uiInsertIndex, siblings.Count), node);
        }

        // Removes the node and its descendants
        public void DeleteNode(ushort _uiNodeId)
        {
            T node = NodesById[_uiNodeId];
            GetSiblings(node.ParentNodeId).Remove(node);
            RemoveBranch(node);
        }

        void RemoveBranch(T _node)
        {
            NodesById.Remove(_node.NodeId);
            foreach (T child in _node.Children)
            {
                RemoveBranch(child);
            }
        }

        // Copy of the node placed right after it among its siblings; with _bRecursive its descendants are copied too
        public T DuplicateNode(T _sourceNode, string _strNewName, bool _bRecursive)
        {
            T newNode = _sourceNode.CreateCopy(this, GenerateNextNodeId(), _sourceNode.ParentNodeId, _strNewName);
            NodesById[newNode.NodeId] = newNode;
            List<T> siblings = GetSiblings(_sourceNode.ParentNodeId);
            siblings.Insert(siblings.IndexOf(_sourceNode) + 1, newNode);
            if (_bRecursive)
            {
                foreach (T child in _sourceNode.Children.ToArray())
                {
                    DuplicateBranch(child, newNode);
                }
            }
            return newNode;
        }

        void DuplicateBranch(T _sourceNode, T _newParent)
        {
            T newNode = _sourceNode.CreateCopy(this, GenerateNextNodeId(), _newParent.NodeId, _sourceNode.Name);
            AddNode(newNode);
            foreach (T child in _sourceNode.Children)
            {
                DuplicateBranch(child, newNode);
            }
        }

        // Visits every node, parents before children, in sibling order
        public void Walk(Action<T> _action)
        {
            foreach (T node in RootNodes.ToArray())
            {
                WalkBranch(node, _action);
            }
        }

        void WalkBranch(T _node, Action<T> _action)
        {
            _action(_node);
            foreach (T child in _node.Children.ToArray())
            {
                WalkBranch(child, _action);
            }
        }

        public NodeTree<T> Clone()
        {
            NodeTree<T> tree = new NodeTree<T>();
            tree.muiNextNodeId = muiNextNodeId;
            Walk(delegate(T _node)
            {
                tree.AddNode(_node.CreateCopy(tree, _node.NodeId, _node.ParentNodeId, _node.Name));
            });
            return tree;
        }
    }
}
