/*
 * Stores a script asset as one of two kinds: text content with a state index, or a visual graph of
 * ScriptNodes keyed by id. Either kind is followed by a list of typed properties with default
 * values. Visual nodes refer to one another only by id: UpNodeId, DownNodeId for the next
 * statement, ChildNodeId for the first contained statement, and hole values holding the ids of
 * plugged pieces. The attach, detach, delete and duplicate methods update both ends of these links
 * together. Node ids come from a counter that is saved with the graph. Each node's data is written
 * through a NetBuffer and stored with a length prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // .csscript: bool isVisual; text: i32 latestStateIndex, string content; visual: u32 nextNodeId, i32 n, n nodes;
    // then i32 n, n properties
    public partial class Script : Asset
    {
        /// <summary>
        /// This value marks an empty link in UpNodeId, DownNodeId, ChildNodeId and in pluggable
        /// hole values.
        /// </summary>
        public const uint NoNodeId = uint.MaxValue;

        public bool IsVisual;
        public string Content = "";
        /// <summary>
        /// This is stored and read only for text scripts.
        /// </summary>
        public int LatestStateIndex;
        public Dictionary<uint, ScriptNode> NodesById = new Dictionary<uint, ScriptNode>();
        public List<ScriptProperty> ScriptProperties = new List<ScriptProperty>();
        /// <summary>
        /// This indexes the same objects as ScriptProperties; DeserializeContent fills both.
        /// </summary>
        public Dictionary<ushort, ScriptProperty> ScriptPropertiesById = new Dictionary<ushort, ScriptProperty>();

        /// <summary>
        /// This is saved only for visual scripts and restored before nodes are read, so later
        /// CreateNode calls continue the sequence.
        /// </summary>
        uint muiNextNodeId;

        public Script(ushort _uiId) : base(_uiId)
        {
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.Script; } }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            _writer.Write(IsVisual);
            if (IsVisual)
            {
                _writer.Write(muiNextNodeId);
                _writer.Write(NodesById.Count);
                // Nodes are written in dictionary order. Order does not matter on read, since
                // every link is an id and each node goes back under its own id.
                foreach (ScriptNode node in NodesById.Values)
                {
                    node.Serialize(_writer);
                }
            }
            else
            {
                _writer.Write(LatestStateIndex);
                _writer.Write(Content);
            }
            _writer.Write(ScriptProperties.Count);
            foreach (ScriptProperty property in ScriptProperties)
            {
                _writer.Write(property.Id);
                _writer.Write(property.PropertyName);
                _writer.Write((byte)property.PropertyType);
                // The default value writes its own type byte followed by all of its fields.
                property.DefaultValue.Serialize(_writer);
            }
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            IsVisual = _reader.ReadBoolean();
            if (IsVisual)
            {
                muiNextNodeId = _reader.ReadUInt32();
                // The loop counts down from the stored count, so a count of zero or less reads no
                // nodes.
                for (int i = _reader.ReadInt32(); i > 0; i--)
                {
                    ScriptNode node = ScriptNode.Deserialize(_reader);
                    // If two stored nodes share an id, the later one replaces the earlier.
                    NodesById[node.NodeId] = node;
                }
            }
            else
            {
                LatestStateIndex = _reader.ReadInt32();
                Content = _reader.ReadString();
            }
            for (int i = _reader.ReadInt32(); i > 0; i--)
            {
                // The id is read before the name, matching the write order above.
                ScriptProperty property = new ScriptProperty(_reader.ReadUInt16(), _reader.ReadString());
                // The property's type is stored apart from the type byte inside DefaultValue.
                property.PropertyType = (ScriptProperty.ScriptPropertyType)_reader.ReadByte();
                property.DefaultValue = ScriptPropertyValue.Deserialize(_reader);
                ScriptProperties.Add(property);
                ScriptPropertiesById[property.Id] = property;
            }
        }

        //----------------------------------------------------------------------
        // Visual script graph. A node's up node is the statement above it, the container it is the first child of,
        // or the node in whose hole it is plugged (UpNodeHoleIndex). Ids are given in sequence so that every holder
        // of a copy of the script allocates the same ones.
        public ScriptNode CreateNode(Point _position, ScriptNodeData _data)
        {
            // The post-increment gives a fresh script node ids 0, 1, 2 and so on.
            ScriptNode node = new ScriptNode(muiNextNodeId++, _position, _data);
            NodesById[node.NodeId] = node;
            return node;
        }

        // Places the string starting at _uiNodeId beneath _uiUpNodeId or as its first child
        public void AttachNode(uint _uiNodeId, uint _uiUpNodeId, bool _bAsChild)
        {
            ScriptNode node = NodesById[_uiNodeId];
            ScriptNode upNode = NodesById[_uiUpNodeId];
            if (_bAsChild)
            {
                // When a first child already exists it is unlinked, then put beneath the attached
                // node, so it follows after it inside the container.
                if (upNode.ChildNodeId != NoNodeId)
                {
                    ScriptNode oldChild = NodesById[upNode.ChildNodeId];
                    oldChild.UpNodeId = NoNodeId;
                    SetNodeBeneath(node, oldChild);
                }
                node.UpNodeId = upNode.NodeId;
                // This is a statement link, not a hole, so no hole index applies.
                node.UpNodeHoleIndex = ScriptNode.NoHoleIndex;
                upNode.ChildNodeId = node.NodeId;
            }
            else
            {
                // Attaching a lone node N beneath U when U is followed by V gives U, then N, then
                // V.
                SetNodeBeneath(upNode, node);
            }
        }

        // As the editor does: what was beneath the up node goes beneath the new node, and so on down both strings
        void SetNodeBeneath(ScriptNode _upNode, ScriptNode _node)
        {
            // Passing null clears the spot beneath _upNode. The old down node is then unlinked and
            // left as a free string.
            if (_node != null)
            {
                _node.UpNodeId = _upNode.NodeId;
                _node.UpNodeHoleIndex = ScriptNode.NoHoleIndex;
            }
            if (_upNode.DownNodeId != NoNodeId)
            {
                ScriptNode oldDown = NodesById[_upNode.DownNodeId];
                oldDown.UpNodeId = NoNodeId;
                if (_node != null) SetNodeBeneath(_node, oldDown);
            }
            _upNode.DownNodeId = _node != null ? _node.NodeId : NoNodeId;
        }

        // Takes the string from start to end out of its place; what followed it takes its place
        public void DetachNodeString(uint _uiStartNodeId, uint _uiEndNodeId)
        {
            ScriptNode startNode = NodesById[_uiStartNodeId];
            ScriptNode endNode = NodesById[_uiEndNodeId];
            // The node that followed end is captured and cut off, so it can take start's place.
            ScriptNode nextNode = endNode.DownNodeId != NoNodeId ? NodesById[endNode.DownNodeId] : null;
            endNode.DownNodeId = NoNodeId;

            if (startNode.UpNodeId != NoNodeId)
            {
                ScriptNode upNode = NodesById[startNode.UpNodeId];
                // The up node is either the container whose first child is start, or the statement
                // above start. That link moves to the node that followed end.
                if (upNode.ChildNodeId == startNode.NodeId) upNode.ChildNodeId = nextNode != null ? nextNode.NodeId : NoNodeId;
                else upNode.DownNodeId = nextNode != null ? nextNode.NodeId : NoNodeId;
                if (nextNode != null) nextNode.UpNodeId = upNode.NodeId;
                startNode.UpNodeId = NoNodeId;
            }
            else if (nextNode != null)
            {
                // A top-level start has nothing above it, so what followed simply becomes the head
                // of its own string.
                nextNode.UpNodeId = NoNodeId;
            }
        }

        public void DeleteNodeString(uint _uiStartNodeId, uint _uiEndNodeId)
        {
            // Detaching first repairs the surrounding links and ends the string at end, so
            // RemoveString stops there.
            DetachNodeString(_uiStartNodeId, _uiEndNodeId);
            RemoveString(NodesById[_uiStartNodeId]);
        }

        void RemoveString(ScriptNode _node)
        {
            // Each node is removed together with its plugged pieces and contained children,
            // recursively, and the walk then continues down until no next node remains.
            while (_node != null)
            {
                NodesById.Remove(_node.NodeId);
                foreach (object value in _node.Data.HoleValues)
                {
                    ScriptNodeHolePluggable pluggable = value as ScriptNodeHolePluggable;
                    if (pluggable != null && pluggable.NodeId != NoNodeId) RemoveString(NodesById[pluggable.NodeId]);
                }
                if (_node.ChildNodeId != NoNodeId) RemoveString(NodesById[_node.ChildNodeId]);
                _node = _node.DownNodeId != NoNodeId ? NodesById[_node.DownNodeId] : null;
            }
        }

        // Copies the string from start to end (with the nodes plugged in and contained) as a new string at a position
        public ScriptNode DuplicateNodeString(Point _position, uint _uiStartNodeId, uint _uiEndNodeId)
        {
            ScriptNode newStartNode = null, previousNode = null;
            for (ScriptNode node = NodesById[_uiStartNodeId]; node != null; )
            {
                // Each copy gets new ids from CreateNode; its pieces and children are copied along
                // with it.
                ScriptNode copy = DuplicateBranch(node);
                if (previousNode == null)
                {
                    newStartNode = copy;
                    // Only the first copy moves to the new position; the ones below keep their
                    // source positions.
                    copy.Position = _position;
                }
                else
                {
                    previousNode.DownNodeId = copy.NodeId;
                    copy.UpNodeId = previousNode.NodeId;
                }
                previousNode = copy;
                // Copying stops after the end node, or at the end of the string if the end node is
                // never met.
                node = (node.NodeId != _uiEndNodeId && node.DownNodeId != NoNodeId) ? NodesById[node.DownNodeId] : null;
            }
            return newStartNode;
        }

        ScriptNode DuplicateBranch(ScriptNode _node)
        {
            // Clone goes through the wire form, so the copy's hole objects are new objects. Their
            // plug ids still name the source's pieces until they are replaced below.
            ScriptNode copy = CreateNode(_node.Position, _node.Data.Clone());
            for (int i = 0; i < copy.Data.HoleValues.Count; i++)
            {
                ScriptNodeHolePluggable pluggable = copy.Data.HoleValues[i] as ScriptNodeHolePluggable;
                if (pluggable != null && pluggable.NodeId != NoNodeId)
                {
                    ScriptNode piece = DuplicateBranch(NodesById[pluggable.NodeId]);
                    pluggable.NodeId = piece.NodeId;
                    piece.UpNodeId = copy.NodeId;
                    // Hole counts travel as a byte, so a hole index fits in one.
                    piece.UpNodeHoleIndex = (byte)i;
                }
            }
            if (_node.ChildNodeId != NoNodeId)
            {
                ScriptNode previousNode = null;
                for (ScriptNode child = NodesById[_node.ChildNodeId]; child != null; child = child.DownNodeId != NoNodeId ? NodesById[child.DownNodeId] : null)
                {
                    ScriptNode childCopy = DuplicateBranch(child);
                    // The first child copy hangs from the container copy; each later one hangs
                    // from the sibling copy above it.
                    childCopy.UpNodeId = previousNode == null ? copy.NodeId : previousNode.NodeId;
                    if (previousNode == null) copy.ChildNodeId = childCopy.NodeId;
                    else previousNode.DownNodeId = childCopy.NodeId;
                    previousNode = childCopy;
                }
            }
            return copy;
        }

        // Plugs a node into a hole of another
        public void AttachNodePiece(uint _uiNodeId, uint _uiUpNodeId, byte _uiHoleIndex)
        {
            ScriptNode node = NodesById[_uiNodeId];
            ScriptNode upNode = NodesById[_uiUpNodeId];
            // If the hole holds a plain value or null, the cast yields null and a bare pluggable
            // replaces it. An existing typed hole object keeps its RawValue and only gets the plug
            // id.
            ScriptNodeHolePluggable pluggable = upNode.Data.HoleValues[_uiHoleIndex] as ScriptNodeHolePluggable;
            if (pluggable == null)
            {
                pluggable = new ScriptNodeHolePluggable();
                upNode.Data.HoleValues[_uiHoleIndex] = pluggable;
            }
            pluggable.NodeId = node.NodeId;
            node.UpNodeId = upNode.NodeId;
            node.UpNodeHoleIndex = _uiHoleIndex;
        }

        public void DetachNodePiece(uint _uiNodeId)
        {
            ScriptNode node = NodesById[_uiNodeId];
            if (node.UpNodeId == NoNodeId) return;
            // Only the plug id is cleared; the hole object and its typed RawValue stay for when
            // nothing is plugged.
            ScriptNodeHolePluggable pluggable = NodesById[node.UpNodeId].Data.HoleValues[node.UpNodeHoleIndex] as ScriptNodeHolePluggable;
            if (pluggable != null) pluggable.NodeId = NoNodeId;
            node.UpNodeId = NoNodeId;
            node.UpNodeHoleIndex = ScriptNode.NoHoleIndex;
        }
    }

    //--------------------------------------------------------------------------
    public class ScriptNode
    {
        /// <summary>
        /// A hole index of 255 means the node is not plugged into a hole.
        /// </summary>
        public const byte NoHoleIndex = byte.MaxValue;

        public uint NodeId;
        public Point Position;
        public ScriptNodeData Data;
        public uint UpNodeId = Script.NoNodeId;
        public byte UpNodeHoleIndex = NoHoleIndex;
        public uint DownNodeId = Script.NoNodeId;
        public uint ChildNodeId = Script.NoNodeId;

        public ScriptNode(uint _uiNodeId, Point _position, ScriptNodeData _data)
        {
            NodeId = _uiNodeId;
            Position = _position;
            Data = _data;
        }

        internal void Serialize(BinaryWriter _writer)
        {
            _writer.Write(NodeId);
            _writer.Write(Position.X);
            _writer.Write(Position.Y);
            _writer.Write(UpNodeId);
            _writer.Write(UpNodeHoleIndex);
            _writer.Write(DownNodeId);
            _writer.Write(ChildNodeId);
            // Node data is written to a NetBuffer first so its byte length can be stored ahead of
            // it, letting Deserialize read exactly that many bytes.
            NetBuffer buffer = new NetBuffer();
            Data.Serialize(buffer);
            _writer.Write(buffer.LengthBytes);
            _writer.Write(buffer.Data, 0, buffer.LengthBytes);
        }

        internal static ScriptNode Deserialize(BinaryReader _reader)
        {
            uint uiNodeId = _reader.ReadUInt32();
            // Arguments are evaluated left to right, so X is read before Y. Data stays null until
            // it is filled below.
            ScriptNode node = new ScriptNode(uiNodeId, new Point(_reader.ReadInt32(), _reader.ReadInt32()), null);
            node.UpNodeId = _reader.ReadUInt32();
            node.UpNodeHoleIndex = _reader.ReadByte();
            node.DownNodeId = _reader.ReadUInt32();
            node.ChildNodeId = _reader.ReadUInt32();
            NetBuffer buffer = new NetBuffer();
            // The bytes are copied into a fresh buffer and its position is rewound, so reading
            // starts at the node type.
            buffer.Write(_reader.ReadBytes(_reader.ReadInt32()));
            buffer.Position = 0;
            node.Data = new ScriptNodeData();
            // Stored node data is always read using the current FormatVersion.
            node.Data.Deserialize(buffer, ScriptNodeData.FormatVersion);
            return node;
        }
    }

    //--------------------------------------------------------------------------
    public class ScriptProperty
    {
        public enum ScriptPropertyType : byte
        {
            Boolean = 0,
            Number = 1,
            String = 2,

            /// <summary>
            /// The aliases share the underlying values, so either name stores the same byte.
            /// </summary>
            Bool = Boolean,
            Text = String,
        }

        public ushort Id;
        public string PropertyName;
        public ScriptPropertyType PropertyType = ScriptPropertyType.Boolean;
        /// <summary>
        /// A new property starts as Boolean with a default of false.
        /// </summary>
        public ScriptPropertyValue DefaultValue = new ScriptPropertyValue(false);

        public ScriptProperty(ushort _uiId, string _strName)
        {
            Id = _uiId;
            PropertyName = _strName;
        }
    }

    // A value of a script property (the one of its PropertyType is used)
    public class ScriptPropertyValue
    {
        public bool BooleanValue;
        public double NumberValue;
        public string StringValue;

        public ScriptProperty.ScriptPropertyType Type;

        /// <summary>
        /// Each constructor sets Type to match the value it was given; the other fields keep their
        /// defaults.
        /// </summary>
        public ScriptPropertyValue(bool _bValue) { BooleanValue = _bValue; Type = ScriptProperty.ScriptPropertyType.Boolean; }
        public ScriptPropertyValue(double _fValue) { NumberValue = _fValue; Type = ScriptProperty.ScriptPropertyType.Number; }
        public ScriptPropertyValue(string _strValue) { StringValue = _strValue; Type = ScriptProperty.ScriptPropertyType.String; }

        // The value as written after its type byte in property messages
        internal static ScriptPropertyValue Read(NetBuffer _msg, ScriptProperty.ScriptPropertyType _type)
        {
            switch (_type)
            {
                case ScriptProperty.ScriptPropertyType.Boolean: return new ScriptPropertyValue(_msg.ReadBoolean());
                case ScriptProperty.ScriptPropertyType.Number: return new ScriptPropertyValue(_msg.ReadDouble());
                // Any type other than Boolean or Number is read as a string.
                default: return new ScriptPropertyValue(_msg.ReadString());
            }
        }

        internal void Serialize(BinaryWriter _writer)
        {
            // All three fields are written whatever Type is. The string is preceded by a presence
            // flag, so a null string reads back as null.
            _writer.Write((byte)Type);
            _writer.Write(BooleanValue);
            _writer.Write(NumberValue);
            _writer.Write(StringValue != null);
            if (StringValue != null) _writer.Write(StringValue);
        }

        internal static ScriptPropertyValue Deserialize(BinaryReader _reader)
        {
            // The constructor's Boolean type is overwritten by the stored type byte.
            ScriptPropertyValue value = new ScriptPropertyValue(false);
            value.Type = (ScriptProperty.ScriptPropertyType)_reader.ReadByte();
            value.BooleanValue = _reader.ReadBoolean();
            value.NumberValue = _reader.ReadDouble();
            value.StringValue = _reader.ReadBoolean() ? _reader.ReadString() : null;
            return value;
        }
    }
}
