/*
 * Stores a model as a tree of blocks, a texture and a list of animation ids, and writes and reads
 * them in a fixed binary order. When saving, Model walks its NodeTree parents first, so loading
 * can add each ModelNode straight back: AddNode looks up the parent's children list. ModelNode
 * holds a block's transform, size and per-quad texture placement. SetupUVQuads lays the quads out
 * from one offset, and Mirror reflects a block and, optionally, its branch. The matrix helpers
 * chain local frames up through ParentNodeId to convert between a block's frame and global space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CraftStudioCommon.Serialization;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    // Collapsed: opposite quads share their texture area; Full: each quad has its own; Custom: quads placed one by one
    public enum BlockUVUnwrapMode : byte
    {
        Collapsed = 0,
        Full = 1,
        Custom = 2,

        /// <summary>
        /// These aliases all share Custom's value 2, so they serialize as the same byte and take
        /// SetupUVQuads' default branch.
        /// </summary>
        Free = Custom,
        Individual = Custom,
        PerQuad = Custom,
        DiffuseOnly = Custom,
        Custom2 = Custom,
    }

    [Flags]
    public enum BlockUVQuadTransform : byte
    {
        None = 0,
        /// <summary>
        /// Each transform is its own bit, so a rotation and a mirror can be combined with |; the
        /// names below are aliases of these bits.
        /// </summary>
        Rotate90 = 1,
        Rotate180 = 2,
        Rotate270 = 4,
        MirrorHorizontal = 8,
        MirrorVertical = 16,

        RotateLeft = Rotate90,
        RotateOneEighty = Rotate180,
        RotateRight = Rotate270,
        MirrorH = MirrorHorizontal,
        MirroredX = MirrorHorizontal,
        MirrorV = MirrorVertical,
        MirroredY = MirrorVertical,
    }

    //--------------------------------------------------------------------------
    // .csmodel: u16 nextNodeId, i32 nodeCount, nodes (parents first, in sibling order), texture, animation ids
    public class Model : Asset
    {
        /// <summary>
        /// NextNodeId is saved with the tree, so ids generated after loading continue from the
        /// stored counter.
        /// </summary>
        public NodeTree<ModelNode> NodeTree = new NodeTree<ModelNode>();
        public AssetTexture Texture;
        public List<ushort> Animations = new List<ushort>();

        public Model(ushort _uiId) : base(_uiId)
        {
            // New models start with a 32 by 32 texture; DeserializeContent replaces it with the
            // stored one.
            Texture = new AssetTexture(32, 32);
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.Model; } }

        public static Model Deserialize(ushort _uiId, BinaryReader _reader)
        {
            // If the base result isn't a Model, the cast throws InvalidCastException.
            return (Model)Asset.Deserialize(_uiId, _reader);
        }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            // The field order here must match DeserializeContent exactly.
            _writer.Write(NodeTree.NextNodeId);
            _writer.Write(NodeTree.NodesById.Count);
            // Walk visits parents before children and in sibling order, so on reading each parent
            // is already in the tree and children lists rebuild in the same order.
            NodeTree.Walk(delegate(ModelNode _node) { _node.Serialize(_writer); });
            WriteBytes(_writer, Texture.RawData);
            _writer.Write(Animations.Count);
            foreach (ushort uiAnimationId in Animations)
            {
                _writer.Write(uiAnimationId);
            }
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            NodeTree.NextNodeId = _reader.ReadUInt16();
            int iNodeCount = _reader.ReadInt32();
            for (int i = 0; i < iNodeCount; i++)
            {
                // AddNode appends to the parent's children, so it relies on the parents-first
                // order that SerializeContent writes.
                NodeTree.AddNode(ModelNode.Deserialize(NodeTree, _reader));
            }
            Texture = new AssetTexture(ReadBytes(_reader));
            int iAnimationCount = _reader.ReadInt32();
            for (int i = 0; i < iAnimationCount; i++)
            {
                Animations.Add(_reader.ReadUInt16());
            }
        }

        public override void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds)
        {
            for (int i = 0; i < Animations.Count; i++)
            {
                // Each id is replaced in place through RemapAssetId, which keeps the list's order
                // and count.
                Animations[i] = RemapAssetId(Animations[i], _oldToNewIds);
            }
        }
    }

    //--------------------------------------------------------------------------
    // A block of a model. Position is the pivot (anchor) in the parent block's frame; the block's center is at
    // PivotOffset in the frame rotated by Orientation; children are placed in the frame of their parent's center.
    // Quads: 0 front (+Z, X by Y), 1 right (+X, Z by Y), 2 back (-Z), 3 left (-X), 4 top (+Y, X by Z), 5 bottom (-Y).
    // Size is in texels, 16 per unit.
    public class ModelNode : NodeTreeNode<ModelNode>
    {
        public const int QuadCount = 6;

        public Vector3 Position;
        public Vector3 PivotOffset;
        public Vector3 Scale = Vector3.One;
        public Quaternion Orientation = Quaternion.Identity;
        public IntVector3 Size = new IntVector3(16, 16, 16);
        public BlockUVUnwrapMode UVUnwrapMode = BlockUVUnwrapMode.Collapsed;
        /// <summary>
        /// Holds one offset and one transform per quad, indexed 0 front to 5 bottom; Serialize
        /// writes exactly QuadCount of each.
        /// </summary>
        public Point[] UVQuadOffsets = new Point[QuadCount];
        public BlockUVQuadTransform[] UVQuadTransforms = new BlockUVQuadTransform[QuadCount];
        /// <summary>
        /// Mirror toggles this on each odd-count reflection; it isn't derived from Orientation.
        /// </summary>
        public bool IsMirrored;

        public ModelNode(NodeTree<ModelNode> _tree, ushort _uiNodeId, ushort _uiParentNodeId, string _strName)
            : base(_tree, _uiNodeId, _uiParentNodeId, _strName)
        {
            // With the default 16-cube, the front quad goes to (16, 16), which leaves room above
            // it for the top quad at (16, 0).
            SetupUVQuads(UVUnwrapMode, new Point(Size.Z, Size.Z), true);
        }

        // Texture offset of the block (its front quad)
        public Point UVOffset { get { return UVQuadOffsets[0]; } }

        internal override ModelNode CreateCopy(NodeTree<ModelNode> _tree, ushort _uiNodeId, ushort _uiParentNodeId, string _strName)
        {
            ModelNode node = new ModelNode(_tree, _uiNodeId, _uiParentNodeId, _strName);
            // The new node keeps the id, parent and name given here, and it starts with no
            // children.
            node.CopyFromNode(this);
            return node;
        }

        public void CopyFromNode(ModelNode _node)
        {
            Position = _node.Position;
            PivotOffset = _node.PivotOffset;
            Scale = _node.Scale;
            Orientation = _node.Orientation;
            Size = _node.Size;
            UVUnwrapMode = _node.UVUnwrapMode;
            // The arrays are cloned, so editing the copy's quads leaves the source untouched.
            UVQuadOffsets = (Point[])_node.UVQuadOffsets.Clone();
            UVQuadTransforms = (BlockUVQuadTransform[])_node.UVQuadTransforms.Clone();
            IsMirrored = _node.IsMirrored;
        }

        //----------------------------------------------------------------------
        // Places the quads from the front quad's offset (Custom keeps them where they are)
        public void SetupUVQuads(BlockUVUnwrapMode _mode, Point _offset, bool _bResetQuadTransforms)
        {
            UVUnwrapMode = _mode;
            if (_bResetQuadTransforms)
            {
                // Resetting gives all None; without the flag, the old transforms stay even when
                // the layout moves.
                UVQuadTransforms = new BlockUVQuadTransform[QuadCount];
            }
            int x = Size.X, z = Size.Z;
            switch (_mode)
            {
                case BlockUVUnwrapMode.Collapsed:
                    // With offset (16, 16) on a 16-cube, front and back get (16, 16), right and
                    // left get (32, 16), and top and bottom get (16, 0).
                    UVQuadOffsets = new Point[]
                    {
                        _offset, new Point(_offset.X + x, _offset.Y), _offset,
                        new Point(_offset.X + x, _offset.Y), new Point(_offset.X, _offset.Y - z), new Point(_offset.X, _offset.Y - z),
                    };
                    break;
                case BlockUVUnwrapMode.Full:
                    // With the same numbers: front (16, 16), right (32, 16), back (48, 16), left
                    // (0, 16), top (16, 0), bottom (32, 0).
                    UVQuadOffsets = new Point[]
                    {
                        _offset, new Point(_offset.X + x, _offset.Y), new Point(_offset.X + x + z, _offset.Y),
                        new Point(_offset.X - z, _offset.Y), new Point(_offset.X, _offset.Y - z), new Point(_offset.X + x, _offset.Y - z),
                    };
                    break;
                default:
                    // Custom and its aliases move only the front quad; the other five offsets keep
                    // their previous values.
                    UVQuadOffsets[0] = _offset;
                    break;
            }
        }

        // Mirrors the block (and its descendants) across the chosen axes of its parent's frame
        public void Mirror(bool _bMirrorX, bool _bMirrorY, bool _bMirrorZ, bool _bRecursive)
        {
            if (!_bMirrorX && !_bMirrorY && !_bMirrorZ) return;
            Vector3 vSign = new Vector3(_bMirrorX ? -1f : 1f, _bMirrorY ? -1f : 1f, _bMirrorZ ? -1f : 1f);
            Position *= vSign;
            PivotOffset *= vSign;
            // A reflection turns the rotation axis (x, y, z) into -(sign * axis) for an odd count of axes
            float fDet = vSign.X * vSign.Y * vSign.Z;
            // Mirroring X only gives sign (-1, 1, 1) and fDet -1, so (x, y, z, w) becomes (x, -y,
            // -z, w). Mirroring X and Y gives fDet 1 and (-x, -y, z, w). W never changes.
            Orientation = new Quaternion(Orientation.X * vSign.X * fDet, Orientation.Y * vSign.Y * fDet, Orientation.Z * vSign.Z * fDet, Orientation.W);
            // Only an odd count of axes reverses handedness, so mirroring two axes leaves
            // IsMirrored as it was.
            if (fDet < 0f) IsMirrored = !IsMirrored;
            if (_bRecursive)
            {
                foreach (ModelNode child in Children)
                {
                    child.Mirror(_bMirrorX, _bMirrorY, _bMirrorZ, true);
                }
            }
        }

        //----------------------------------------------------------------------
        // Frame of the block's center: pivot offset, then orientation, then position, in the parent's frame
        Matrix ComputeLocalMatrix()
        {
            // XNA matrices apply left to right: a point is shifted by PivotOffset, then rotated,
            // then moved by Position. Scale and Size don't enter.
            return Matrix.CreateTranslation(PivotOffset) * Matrix.CreateFromQuaternion(Orientation) * Matrix.CreateTranslation(Position);
        }

        Matrix ComputeParentGlobalMatrix()
        {
            Matrix matrix = Matrix.Identity;
            // Walks up from the direct parent to a root, appending each ancestor on the right so
            // that nearer parents apply first; a root block gets Identity.
            for (ushort uiParentId = ParentNodeId; uiParentId != RootParentId; )
            {
                ModelNode parent = NodeTree.NodesById[uiParentId];
                matrix = matrix * parent.ComputeLocalMatrix();
                uiParentId = parent.ParentNodeId;
            }
            return matrix;
        }

        // Global frame of the block's pivot
        public Matrix ComputeGlobalAnchorMatrix()
        {
            // This is the same chain as ComputeLocalMatrix without PivotOffset, so it gives the
            // pivot's frame rather than the center's.
            return Matrix.CreateFromQuaternion(Orientation) * Matrix.CreateTranslation(Position) * ComputeParentGlobalMatrix();
        }

        public void SetupFromGlobalAnchorMatrix(Matrix _globalMatrix)
        {
            // The inverse parent frame makes the matrix parent-relative. The scale that Decompose
            // extracts is discarded, and PivotOffset is left as it was.
            Matrix local = _globalMatrix * Matrix.Invert(ComputeParentGlobalMatrix());
            Vector3 vScale;
            Quaternion qOrientation;
            Vector3 vPosition;
            local.Decompose(out vScale, out qOrientation, out vPosition);
            Orientation = qOrientation;
            Position = vPosition;
        }

        public void SetGlobalAnchorPosition(Vector3 _vPosition)
        {
            // Expresses the global point in the parent's center frame; only Position changes.
            Position = Vector3.Transform(_vPosition, Matrix.Invert(ComputeParentGlobalMatrix()));
        }

        public Vector3 GetGlobalBlockCenterPosition()
        {
            // Unlike ComputeGlobalAnchorMatrix this includes PivotOffset, so it gives where the
            // block's center lands globally.
            return (ComputeLocalMatrix() * ComputeParentGlobalMatrix()).Translation;
        }

        //----------------------------------------------------------------------
        internal void Serialize(BinaryWriter _writer)
        {
            _writer.Write(NodeId);
            _writer.Write(ParentNodeId);
            _writer.Write(Name);
            _writer.Write(Position);
            _writer.Write(PivotOffset);
            _writer.Write(Scale);
            Asset.WriteQuaternion(_writer, Orientation);
            Asset.WriteIntVector3(_writer, Size);
            _writer.Write((byte)UVUnwrapMode);
            _writer.Write(IsMirrored);
            for (int i = 0; i < QuadCount; i++)
            {
                _writer.Write(UVQuadOffsets[i].X);
                _writer.Write(UVQuadOffsets[i].Y);
                _writer.Write((byte)UVQuadTransforms[i]);
            }
        }

        internal static ModelNode Deserialize(NodeTree<ModelNode> _tree, BinaryReader _reader)
        {
            // C# evaluates arguments left to right, so id, parent id and name are read in the
            // order Serialize wrote them; the fields read next overwrite the constructor's default
            // UV setup.
            ModelNode node = new ModelNode(_tree, _reader.ReadUInt16(), _reader.ReadUInt16(), _reader.ReadString());
            node.Position = _reader.ReadVector3();
            node.PivotOffset = _reader.ReadVector3();
            node.Scale = _reader.ReadVector3();
            node.Orientation = Asset.ReadQuaternion(_reader);
            node.Size = Asset.ReadIntVector3(_reader);
            node.UVUnwrapMode = (BlockUVUnwrapMode)_reader.ReadByte();
            node.IsMirrored = _reader.ReadBoolean();
            for (int i = 0; i < QuadCount; i++)
            {
                node.UVQuadOffsets[i] = new Point(_reader.ReadInt32(), _reader.ReadInt32());
                node.UVQuadTransforms[i] = (BlockUVQuadTransform)_reader.ReadByte();
            }
            return node;
        }
    }
}
