/*
 * Exercises the editors' geometry without opening a window, by building maps, models, gizmos,
 * blocks and textures directly and checking what comes back. The first two tests aim rays from a
 * camera at known world points. CreateCamera gives every camera the same 200 by 200 viewport
 * offset to (100, 50), and Project turns a world point into the pixel that ComputeScreenRay needs.
 * The model test traces a ray through a parent's rotation to a child block, and the last two tests
 * check texture coordinates and how a resized texture fills the added area.
 */
using CraftStudio.Render;
using CraftStudio.Render.Map;
using CraftStudio.Render.Map.Blocks;
using CraftStudio.Render.Model;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace CraftStudio.Tests
{
    // The editors' own maths, headless: picking, gizmo drags, UV layout, texture growth.
    public class EditorTests
    {
        // A gizmo on a bare position, as the model and scene gizmos are on their selected node
        class PositionGizmo : TransformGizmo
        {
            public PositionGizmo() : base(null) { }
            /// <summary>
            /// Plain auto-properties, so UpdateDrag writes straight into Position and the test
            /// reads the result back from it.
            /// </summary>
            public override Vector3 Position { get; set; }
            public override Quaternion Orientation { get; set; }
            public override Vector3 PivotOffset { get; set; }
            public override Vector3 Scale { get; set; }
            public override IntVector3 BlockSize { get; set; }
            public override TransformMode TransformMode { get { return TransformMode.Position; } }
            /// <summary>
            /// The inverse translation takes world points into a frame centred on Position. Both
            /// flags are ignored, so Orientation and PivotOffset never enter the drag.
            /// </summary>
            public override Matrix ComputeDragMatrix(bool _bApplyLocalRotation, bool _bApplyPivotOffset)
            {
                return Matrix.Invert(Matrix.CreateTranslation(Position));
            }
        }

        static CraftStudio.Render.Camera.Camera CreateCamera(Vector3 _vPosition)
        {
            var camera = new CraftStudio.Render.Camera.Camera();
            camera.Position = _vPosition;
            // Screen points include the viewport's offset: its centre is (200, 150), and (101, 51)
            // lies just inside its top-left corner.
            camera.Viewport = new Viewport(100, 50, 200, 200);
            return camera;
        }

        [Fact]
        public void ScreenRayPicksTheMapBlockUnderTheMouseAndTheCellInFrontOfIt()
        {
            var map = new CraftStudioCommon.ProjectData.Map(1);
            map.SetupEmptyChunks();
            // A one-cell cuboid, so the map holds exactly one solid block, of type 4, at (3, 0,
            // -6).
            map.SetBlockCuboid(new IntVector3(3, 0, -6), new IntVector3(3, 0, -6), 4, BlockOrientation.North);
            var mapRenderer = new MapRenderer(null, map);
            mapRenderer.TileSet = new CraftStudioCommon.ProjectData.TileSet(2);

            // Camera one block up and looking down -Z from the middle of the block grid's origin cell; the click is at the viewport's center
            var camera = CreateCamera(new Vector3(3, 0, 0) + mapRenderer.HalfChunkOffset);
            // The viewport's centre, so the ray runs straight along the camera's view direction.
            Ray ray = camera.ComputeScreenRay(new Point(200, 150));

            IntVector3 blockPosition, targetPosition;
            float fDistance;
            Vector3 vNormal;
            // Besides the block hit, RayIntersects reports the empty cell in front of the hit
            // face, where a new block would be placed, plus the hit distance and the face normal.
            Assert.True(mapRenderer.RayIntersects(ray, map.Chunks, out blockPosition, out targetPosition, out fDistance, out vNormal));
            Assert.Equal(new IntVector3(3, 0, -6), blockPosition);
            Assert.Equal(new IntVector3(3, 0, -5), targetPosition);
            Assert.Equal(5.5f - camera.NearPlane, fDistance, 3); // the ray starts on the near plane
            // Vector3.Backward is (0, 0, 1) in XNA, the face turned toward the camera. Adding it
            // to (3, 0, -6) gives the target cell (3, 0, -5).
            Assert.Equal(Vector3.Backward, vNormal);

            // A ray off to the side misses it
            Assert.False(mapRenderer.RayIntersects(camera.ComputeScreenRay(new Point(101, 51)), map.Chunks, out blockPosition, out targetPosition, out fDistance, out vNormal));
        }

        [Fact]
        public void GizmoHandleUnderTheMouseIsPickedAndDraggingMovesAlongItsAxisBy16ths()
        {
            var gizmo = new PositionGizmo();
            var camera = CreateCamera(new Vector3(0, 0, 5));

            // The X arrow tip sits just past x = 1, the Y one past y = 1
            Vector3 vXArrow = new Vector3(1.1f, 0, 0);
            Point xArrowPoint = Project(camera, vXArrow);
            // The handle index is 0 for the X arrow and 1 for Y. The point (0.6, 0.6, 0) lies
            // between the arrows, so it gets -1.
            Assert.Equal(0, gizmo.RayIntersectsHandle(camera.ComputeScreenRay(xArrowPoint), Matrix.Identity));
            Assert.Equal(1, gizmo.RayIntersectsHandle(camera.ComputeScreenRay(Project(camera, new Vector3(0, 1.1f, 0))), Matrix.Identity));
            Assert.Equal(-1, gizmo.RayIntersectsHandle(camera.ComputeScreenRay(Project(camera, new Vector3(0.6f, 0.6f, 0))), Matrix.Identity));

            // The drag follows the X axis, set here as the hovered handle before StartDrag.
            gizmo.HoveredAxis = 0;
            Assert.True(gizmo.StartDrag(camera.ComputeScreenRay(xArrowPoint)));
            // The mouse moves by (0.53, 0.4). Only the X part counts, and 0.53 times 16 is 8.48,
            // which snaps to 8 sixteenths, so the position becomes 0.5.
            gizmo.UpdateDrag(camera.ComputeScreenRay(Project(camera, vXArrow + new Vector3(0.53f, 0.4f, 0))), false);
            Assert.Equal(0.5f, gizmo.Position.X, 4);
            Assert.Equal(0f, gizmo.Position.Y, 4);
            gizmo.StopDrag();
            Assert.False(gizmo.IsDragging);
        }

        static Point Project(CraftStudio.Render.Camera.Camera _camera, Vector3 _vPoint)
        {
            // World to clip space. Dividing by W below gives normalized coordinates from -1 to 1.
            Vector4 v = Vector4.Transform(new Vector4(_vPoint, 1f), _camera.ViewMatrix * _camera.ProjectionMatrix);
            float fX = (v.X / v.W + 1f) / 2f * _camera.Viewport.Width + _camera.Viewport.X;
            // Y is flipped because normalized Y points up and screen Y points down. For example,
            // (0, 0) maps to (100 + 100, 50 + 100), which is (200, 150), the viewport's centre.
            float fY = (1f - v.Y / v.W) / 2f * _camera.Viewport.Height + _camera.Viewport.Y;
            return new Point((int)System.Math.Round(fX), (int)System.Math.Round(fY));
        }

        [Fact]
        public void ClickingAChildBlockSelectsItThroughItsParentsTransform()
        {
            var tree = new NodeTree<ModelNode>();
            // 65535 is the parent id of the top-level node, and the child below names this node's
            // id instead.
            var parent = new ModelNode(tree, tree.GenerateNextNodeId(), 65535, "Body");
            parent.Position = new Vector3(0, 0, -2);
            parent.Orientation = Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.PiOver2);
            tree.AddNode(parent);
            var child = new ModelNode(tree, tree.GenerateNextNodeId(), parent.NodeId, "Arm");
            child.Position = new Vector3(0, 0, -2);
            // 8 sixteenths makes the child a half-unit cube, extending 0.25 each way from its
            // centre.
            child.Size = new IntVector3(8, 8, 8);
            tree.AddNode(child);

            var modelRenderer = new ModelRenderer(null, tree, null);
            // The parent's quarter turn puts the child at x = -2 in the world
            float fDistance;
            Vector3 vNormal;
            ModelNode hitNode = modelRenderer.RayIntersects(new Ray(new Vector3(-2, 0, 5), Vector3.Forward), tree, out fDistance, out vNormal);
            Assert.Same(child, hitNode);
            // A quarter turn about Up takes the child's local (0, 0, -2) to (-2, 0, 0). Adding the
            // parent's position puts the child at (-2, 0, -2). The cube's front face is at z =
            // -1.75, so a ray starting at z = 5 travels 6.75.
            Assert.Equal(5f + 2f - 0.25f, fDistance, 3);
            Assert.Same(parent, modelRenderer.RayIntersects(new Ray(new Vector3(0, 0, 5), Vector3.Forward), tree, out fDistance, out vNormal));
            Assert.Null(modelRenderer.RayIntersects(new Ray(new Vector3(4, 0, 5), Vector3.Forward), tree, out fDistance, out vNormal));

            // The preview frames the whole model
            Assert.Equal(-2.25f, modelRenderer.BoundingBox.Min.X, 3);
            Assert.Equal(-2.5f, modelRenderer.BoundingBox.Min.Z, 3);
            Assert.Equal(0.5f, modelRenderer.BoundingBox.Max.Y, 3);
        }

        [Fact]
        public void BlockFaceTexturesFollowTheirOffsetSizeAndQuadTransform()
        {
            var block = new ModelBlock();
            var aOffsets = new Point[6];
            aOffsets[0] = new Point(8, 4);
            var aTransforms = new BlockUVQuadTransform[6];
            // Only face 0 gets an offset. With size (4, 2, 1) its quad is 4 by 2 texels, and
            // texture coordinates are texels divided by the 32 by 16 texture size.
            block.Setup(new IntVector3(4, 2, 1), new Vector2(32, 16), aOffsets, aTransforms, BlockUVUnwrapMode.Custom);

            // Front quad: 4x2 pixels at (8, 4), corners clockwise from the top left
            Assert.Equal(new Vector2(8 / 32f, 4 / 16f), block.Vertices[0].TextureCoordinate);
            Assert.Equal(new Vector2(12 / 32f, 6 / 16f), block.Vertices[2].TextureCoordinate);
            // Half the size on each axis (2, 1, 0.5), scaled by 1/16 to world units, with the
            // front face on +Z.
            Assert.Equal(new Vector3(-2, 1, 0.5f) * 0.0625f, block.Vertices[0].Position);

            // Mirrored then turned a quarter: each corner goes where the transform of the layout puts it
            Point[] aPoints = ModelBlock.GetUVPoints(0, aOffsets[0], new IntVector3(4, 2, 1));
            Point[] aTransformed = BaseBlock.ApplyQuadUVTransform(aPoints, aOffsets[0], BlockUVQuadTransform.MirrorH | BlockUVQuadTransform.Rotate90);
            Assert.Equal(new Point(8, 4), aTransformed[0]);
            Assert.Equal(new Point(8, 0), aTransformed[1]);
            Assert.Equal(new Point(6, 0), aTransformed[2]);
            aTransforms[0] = BlockUVQuadTransform.MirrorH | BlockUVQuadTransform.Rotate90;
            block.Setup(new IntVector3(4, 2, 1), new Vector2(32, 16), aOffsets, aTransforms, BlockUVUnwrapMode.Custom);
            // Setup applies the same quad transform, so vertex 2 lands on the transformed point
            // (6, 0), divided by (32, 16).
            Assert.Equal(new Vector2(6 / 32f, 0), block.Vertices[2].TextureCoordinate);

            // Map blocks: a slab's side is half a tile high, and every quad of a stairs block gets a texture rectangle
            Assert.Equal(new Point(16, 8), BaseBlock.GetUVPoints(BlockShape.HorizontalSlab, 0, Point.Zero, 16)[2]);
            Assert.Equal(10, BaseBlock.GetQuads(BlockShape.Stairs).Length);

            // Corner blocks close their outside: the pane corner's right side, the stairs corner's second upper arm
            Assert.Contains(BaseBlock.GetQuads(BlockShape.InwardPaneCorner), x => Covers(x, new Vector3(9 / 16f, 0.5f, 8 / 16f)));
            Assert.Contains(BaseBlock.GetQuads(BlockShape.InwardStairsCorner), x => Covers(x, new Vector3(0.25f, 1, 0.75f)));
        }

        // Whether the axis-aligned quad _aQuad holds the point _v
        static bool Covers(Vector3[] _aQuad, Vector3 _v)
        {
            Vector3 vMin = Vector3.Min(Vector3.Min(_aQuad[0], _aQuad[1]), Vector3.Min(_aQuad[2], _aQuad[3]));
            Vector3 vMax = Vector3.Max(Vector3.Max(_aQuad[0], _aQuad[1]), Vector3.Max(_aQuad[2], _aQuad[3]));
            // Clamping leaves _v unchanged only when it lies inside the quad's bounds. A flat quad
            // has equal min and max on one axis, so the point must sit exactly on that plane.
            return Vector3.Min(Vector3.Max(_v, vMin), vMax) == _v;
        }

        [Fact]
        public void GrowingATextureKeepsItsTexelsAndMakesTheAddedAreaWhiteAsTheEditorsShowIt()
        {
            var texture = new AssetTexture(2, 2);
            texture.SetPixel(1, 1, System.Drawing.Color.Red);
            // Widening from 2 to 4 keeps the old 2 by 2 area as it was: red at (1, 1) and still
            // transparent at (0, 0). Only the new columns 2 and 3 become white.
            texture.SetSize(4, 2);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), texture.Image.GetPixel(1, 1).ToArgb());
            Assert.Equal(0, texture.Image.GetPixel(0, 0).A);
            Assert.Equal(System.Drawing.Color.White.ToArgb(), texture.Image.GetPixel(3, 1).ToArgb());
        }
    }
}
