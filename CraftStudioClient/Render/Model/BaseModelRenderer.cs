using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudio.Render.Map.Blocks;
using CraftStudio.Render.Primitives;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Render.Model
{
    /// <summary>
    /// A model block: a box of size/16 units centered on the origin, its 6 quads (front +Z, right +X, back -Z, left -X,
    /// top +Y, bottom -Y) textured from the node's UV quad offsets and transforms.
    /// </summary>
    internal class ModelBlock : Primitive
    {
        public ModelBlock()
        {
            Setup(IntVector3.One, Vector2.One, new Point[6], new BlockUVQuadTransform[6], (BlockUVUnwrapMode)0);
        }

        public void Setup(IntVector3 _size, Vector2 _vTextureSize, Point[] _aUVQuadOffsets, BlockUVQuadTransform[] _aUVQuadTransforms, BlockUVUnwrapMode _unwrapMode)
        {
            Vector3 vHalfSize = _size.ToVector3() * (0.0625f / 2f);
            var lQuads = new List<Vector3[]>();
            BaseBlock.AddBox(lQuads, -vHalfSize, vHalfSize, 0, 1, 2, 3, 4, 5);

            for (int i = 0; i < 6; i++)
            {
                Point offset = i < _aUVQuadOffsets.Length ? _aUVQuadOffsets[i] : Point.Zero;
                BlockUVQuadTransform transform = i < _aUVQuadTransforms.Length ? _aUVQuadTransforms[i] : (BlockUVQuadTransform)0;
                Point[] aUVPoints = BaseBlock.ApplyQuadUVTransform(GetUVPoints(i, offset, _size), offset, transform);
                AddQuad(lQuads[i], Array.ConvertAll(aUVPoints, _point => new Vector2(_point.X / _vTextureSize.X, _point.Y / _vTextureSize.Y)));
            }
            Build();
            // Edges of the box: front quad, back quad and the 4 edges joining them
            LineIndices = new short[] { 0, 1, 1, 2, 2, 3, 3, 0, 8, 9, 9, 10, 10, 11, 11, 8, 0, 9, 1, 8, 2, 11, 3, 10 };
        }

        /// <summary>
        /// Size in pixels of a quad's texture rectangle: front/back X×Y, right/left Z×Y, top/bottom X×Z.
        /// </summary>
        private static Point GetUVSize(int _iQuad, IntVector3 _size)
        {
            switch (_iQuad)
            {
                case 0:
                case 2:
                    return new Point(_size.X, _size.Y);
                case 1:
                case 3:
                    return new Point(_size.Z, _size.Y);
                default:
                    return new Point(_size.X, _size.Z);
            }
        }

        public static Point[] GetUVPoints(int _iQuad, Point _offset, IntVector3 _size)
        {
            Point size = GetUVSize(_iQuad, _size);
            return new[] { _offset, new Point(_offset.X + size.X, _offset.Y), new Point(_offset.X + size.X, _offset.Y + size.Y), new Point(_offset.X, _offset.Y + size.Y) };
        }

        public static Vector2 GetUVCenter(int _iQuad, Point _offset, IntVector3 _size)
        {
            Point size = GetUVSize(_iQuad, _size);
            return new Vector2(_offset.X + size.X / 2f, _offset.Y + size.Y / 2f);
        }

        public static Point ApplyQuadUVTransform(Point _point, Point _origin, BlockUVQuadTransform _transform)
        {
            return BaseBlock.ApplyQuadUVTransform(_point, _origin, _transform);
        }
    }

    /// <summary>
    /// Shared part of the model renderers: node matrices, block drawing helpers, ray picking of blocks.
    /// A node's matrix is its pivot offset, then its orientation, then its position, in its parent's matrix.
    /// </summary>
    internal abstract class BaseModelRenderer : Renderable
    {
        public Color ColorModulation = Color.White;
        public float Opacity = 1f;

        protected ModelBlock mBlock;
        protected Box mBox;

        public BaseModelRenderer(Renderer _renderer)
            : base(_renderer)
        {
            mBlock = new ModelBlock();
            mBox = new Box(Vector3.One);
        }

        public static Matrix ComputeNodeMatrix(ModelNode _node)
        {
            return Matrix.CreateTranslation(_node.PivotOffset) * ComputeNodePivotMatrix(_node);
        }

        public static Matrix ComputeNodePivotMatrix(ModelNode _node)
        {
            return Matrix.CreateFromQuaternion(_node.Orientation) * Matrix.CreateTranslation(_node.Position);
        }

        /// <summary>
        /// Nearest block hit by the ray (distance along the ray), or null.
        /// </summary>
        public ModelNode RayIntersects(Ray _ray, NodeTree<ModelNode> _nodeTree, out float _fDistance, out Vector3 _vNormal)
        {
            _fDistance = float.MaxValue;
            _vNormal = Vector3.Zero;
            ModelNode hitNode = null;
            if (_nodeTree == null) return null;

            foreach (ModelNode node in _nodeTree.RootNodes)
            {
                RayIntersectsBranch(_ray, node, Matrix.Identity, ref hitNode, ref _fDistance, ref _vNormal);
            }
            return hitNode;
        }

        private void RayIntersectsBranch(Ray _ray, ModelNode _node, Matrix _parentMatrix, ref ModelNode _hitNode, ref float _fDistance, ref Vector3 _vNormal)
        {
            Matrix nodeMatrix = ComputeNodeMatrix(_node) * _parentMatrix;
            Matrix blockMatrix = Matrix.CreateScale(_node.Scale) * nodeMatrix;

            if (Math.Abs(blockMatrix.Determinant()) > 1e-12f)
            {
                Matrix inverse = Matrix.Invert(blockMatrix);
                Ray localRay = new Ray(Vector3.Transform(_ray.Position, inverse), Vector3.TransformNormal(_ray.Direction, inverse));
                Vector3 vHalfSize = _node.Size.ToVector3() * (0.0625f / 2f);
                float? fLocalDistance = localRay.Intersects(new BoundingBox(-vHalfSize, vHalfSize));
                if (fLocalDistance.HasValue)
                {
                    Vector3 vLocalHit = localRay.Position + localRay.Direction * fLocalDistance.Value;
                    Vector3 vWorldHit = Vector3.Transform(vLocalHit, blockMatrix);
                    float fDistance = Vector3.Distance(vWorldHit, _ray.Position) / _ray.Direction.Length();
                    if (fDistance < _fDistance)
                    {
                        _fDistance = fDistance;
                        _hitNode = _node;
                        _vNormal = Vector3.Normalize(Vector3.TransformNormal(GetBoxFaceNormal(vLocalHit, vHalfSize), blockMatrix));
                    }
                }
            }

            foreach (ModelNode child in _node.Children)
            {
                RayIntersectsBranch(_ray, child, nodeMatrix, ref _hitNode, ref _fDistance, ref _vNormal);
            }
        }

        private static Vector3 GetBoxFaceNormal(Vector3 _vPoint, Vector3 _vHalfSize)
        {
            Vector3 v = new Vector3(_vPoint.X / Math.Max(_vHalfSize.X, 1e-6f), _vPoint.Y / Math.Max(_vHalfSize.Y, 1e-6f), _vPoint.Z / Math.Max(_vHalfSize.Z, 1e-6f));
            if (Math.Abs(v.X) >= Math.Abs(v.Y) && Math.Abs(v.X) >= Math.Abs(v.Z)) return new Vector3(Math.Sign(v.X), 0, 0);
            if (Math.Abs(v.Y) >= Math.Abs(v.Z)) return new Vector3(0, Math.Sign(v.Y), 0);
            return new Vector3(0, 0, Math.Sign(v.Z));
        }

        /// <summary>
        /// Draws a block and its descendants with the given texture size.
        /// </summary>
        protected void DrawBranch(ModelNode _node, Vector2 _vTextureSize)
        {
            mBlock.Setup(_node.Size, _vTextureSize, _node.UVQuadOffsets, _node.UVQuadTransforms, _node.UVUnwrapMode);
            Renderer.PushWorldMatrix(ComputeNodeMatrix(_node));
            Renderer.PushWorldMatrix(Matrix.CreateScale(_node.Scale));
            Renderer.ApplyEffect();
            Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                mBlock.Vertices, 0, mBlock.Vertices.Length, mBlock.Indices, 0, mBlock.Indices.Length / 3);
            Renderer.PopWorldMatrix();

            foreach (ModelNode child in _node.Children)
            {
                DrawBranch(child, _vTextureSize);
            }
            Renderer.PopWorldMatrix();
        }
    }

    /// <summary>
    /// Read-only model renderer (previews, popups): draws a node tree with a texture, knows its bounds.
    /// </summary>
    internal class ModelRenderer : BaseModelRenderer
    {
        private NodeTree<ModelNode> mNodeTree;
        private Texture2D mTexture;

        public BoundingBox BoundingBox { get; private set; }

        public ModelRenderer(Renderer _renderer, NodeTree<ModelNode> _nodeTree, Texture2D _texture)
            : base(_renderer)
        {
            mNodeTree = _nodeTree;
            mTexture = _texture;
            UpdatePose();
        }

        /// <summary>
        /// Call after the node tree has been posed (animation): recomputes the bounds.
        /// </summary>
        public void UpdatePose()
        {
            var lCorners = new List<Vector3>();
            foreach (ModelNode node in mNodeTree.RootNodes)
            {
                AddBranchCorners(node, Matrix.Identity, lCorners);
            }
            BoundingBox = lCorners.Count > 0 ? BoundingBox.CreateFromPoints(lCorners) : new BoundingBox(Vector3.Zero, Vector3.Zero);
        }

        private void AddBranchCorners(ModelNode _node, Matrix _parentMatrix, List<Vector3> _lCorners)
        {
            Matrix nodeMatrix = ComputeNodeMatrix(_node) * _parentMatrix;
            Matrix blockMatrix = Matrix.CreateScale(_node.Scale) * nodeMatrix;
            Vector3 vHalfSize = _node.Size.ToVector3() * (0.0625f / 2f);
            for (int i = 0; i < 8; i++)
            {
                Vector3 vCorner = new Vector3((i & 1) != 0 ? vHalfSize.X : -vHalfSize.X, (i & 2) != 0 ? vHalfSize.Y : -vHalfSize.Y, (i & 4) != 0 ? vHalfSize.Z : -vHalfSize.Z);
                _lCorners.Add(Vector3.Transform(vCorner, blockMatrix));
            }
            foreach (ModelNode child in _node.Children)
            {
                AddBranchCorners(child, nodeMatrix, _lCorners);
            }
        }

        public override void Draw()
        {
            Renderer.SetTexture(mTexture);
            Renderer.SetColor(ColorModulation, Opacity);
            Vector2 vTextureSize = mTexture != null ? new Vector2(mTexture.Width, mTexture.Height) : Vector2.One;
            foreach (ModelNode node in mNodeTree.RootNodes)
            {
                DrawBranch(node, vTextureSize);
            }
        }

        public override bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal)
        {
            return RayIntersects(_ray, mNodeTree, out _fDistance, out _vNormal) != null;
        }
    }
}
