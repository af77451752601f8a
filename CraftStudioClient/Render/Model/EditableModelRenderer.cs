/*
 * Draws a model being edited in a model tab. Each node of the tab's active node tree is drawn as a
 * textured block, followed by an overlay: an optional grid, an optional wireframe pass, a
 * selection box and pivot for the selected node, and the transform gizmo. Node transforms are
 * built up recursively on the renderer's world matrix stack during drawing.
 * ComputeHighlightMatrices rebuilds the selected node's placement by walking up its ancestors, so
 * the overlay can be drawn outside that recursion. The gizmo is scaled by its distance from the
 * camera, and RayIntersectsHandle repeats that scaling so picking matches what is drawn.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using CraftStudio;
using CraftStudio.Project.Model;
using CraftStudio.Render.Primitives;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Render.Model
{
    /// <summary>
    /// Renderer for an editable model.
    /// </summary>
    class EditableModelRenderer: BaseModelRenderer
    {
        #region Private data members
        private readonly ModelTab mModelTab;

        private readonly Grid mGrid;
        private readonly Sphere mPivotSphere;
        #endregion

        public TransformGizmo TransformGizmo { get; private set; }

        public EditableModelRenderer(Renderer _renderer, ModelTab _modelTab)
            : base(_renderer)
        {
            mModelTab = _modelTab;

            mGrid = new Grid(10f, 10);
            mPivotSphere = new Sphere(8, 0.0625f);

            TransformGizmo = new ModelTransformGizmo(this, _modelTab);
        }

        #region Global update and drawing methods
        public override void Update(float _fElapsedTime)
        {
            // Playback advances only while the tab reports an animation playing, using the frame's
            // elapsed time.
            if (mModelTab.IsAnimationPlaying)
            {
                mModelTab.AdvanceAnimationPlayback(_fElapsedTime);
            }
        }

        /// <summary>
        /// Texture and colour are set once before the recursive block pass, so every block shares
        /// them. The highlight overlay and the tab's players are drawn afterwards, on top in draw
        /// order.
        /// </summary>
        public override void Draw()
        {
            Renderer.SetTexture(mModelTab.Texture);
            Renderer.SetColor(ColorModulation, Opacity);

            NodeTree<ModelNode> modelNodeTree = mModelTab.ActiveModelNodeTree;
            foreach (ModelNode node in modelNodeTree.RootNodes)
            {
                DrawBlock(node);
            }

            DrawHighlight();

            mModelTab.DrawPlayers();
        }
        #endregion

        #region Private render methods
        private void DrawBlock(ModelNode _block, bool _bFill = true)
        {
            Vector2 vTextureSize = new Vector2(mModelTab.Texture.Width, mModelTab.Texture.Height);
            // mBlock is reconfigured for each node from its size, the texture size and its UV
            // settings just before that node is drawn.
            mBlock.Setup(_block.Size, vTextureSize, _block.UVQuadOffsets, _block.UVQuadTransforms, _block.UVUnwrapMode);
            
            //World matrix for this node.
            Renderer.PushWorldMatrix(ComputeNodeMatrix(_block));
            // The scale is pushed separately and popped before recursing, so children inherit the
            // node matrix but not this block's scale.
            Renderer.PushWorldMatrix(Matrix.CreateScale(_block.Scale));
            Renderer.ApplyEffect();
            if (_bFill)
            {   //Actual flat drawing.
                // Every three indices form one triangle, hence Indices.Length / 3; the line pass
                // below uses pairs of indices, hence / 2.
                Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionNormalTexture>(PrimitiveType.TriangleList,
                    mBlock.Vertices, 0, mBlock.Vertices.Length, mBlock.Indices, 0, mBlock.Indices.Length / 3);
            }
            else
            {   //Wireframe drawing.
                // Switches to the renderer's stroke rasterizer state before drawing lines.
                Renderer.Game.GraphicsDevice.RasterizerState = Renderer.StrokeState;
                Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionNormalTexture>(PrimitiveType.LineList,
                    mBlock.Vertices, 0, mBlock.Vertices.Length, mBlock.LineIndices, 0, mBlock.LineIndices.Length / 2);
            }
            Renderer.PopWorldMatrix();

            //Go through children and draw them.
            foreach (ModelNode childNode in _block.Children)
            {
                DrawBlock(childNode, _bFill);
            }

            // Pops the node matrix pushed at the top, leaving the stack as it was on entry.
            Renderer.PopWorldMatrix();
        }

        private void ComputeHighlightMatrices(ModelNode _node, out Matrix _blockMatrix, out Matrix _pivotMatrix, out Matrix _gizmoMatrix)
        {
            Matrix ancestorTranslationMatrix = Matrix.Identity;
            Matrix ancestorOrientationMatrix = Matrix.Identity;

            ModelNode parentNode = _node;
            // Walks up from the node through each ancestor until it reaches one whose ParentNodeId
            // is 65535. Each ancestor's matrix is appended on the right, so the nearest parent
            // applies first, since XNA matrices transform row vectors.
            while (parentNode.ParentNodeId != 65535)
            {
                parentNode = parentNode.NodeTree.NodesById[parentNode.ParentNodeId];
                ancestorTranslationMatrix *= ComputeNodeMatrix(parentNode);
                // A separate product of orientations alone gives the ancestors' rotation without
                // their translation, which is used to align the gizmo.
                ancestorOrientationMatrix *= Matrix.CreateFromQuaternion(parentNode.Orientation);
            }
            Matrix globalOrientationMatrix = Matrix.CreateFromQuaternion(_node.Orientation) * ancestorOrientationMatrix;

            _blockMatrix = ComputeNodeMatrix(_node) * ancestorTranslationMatrix;
            _pivotMatrix = ComputeNodePivotMatrix(_node) * ancestorTranslationMatrix;

            // Translation gizmos sit on the pivot and follow only the ancestors' rotation.
            // Rotation gizmos also sit on the pivot but include the node's own rotation. Scale,
            // extrude and pivot gizmos include the node's rotation but sit at the block's
            // translation.
            switch (mModelTab.ActiveTransformMode)
            {
                case TransformMode.Translation:
                    _gizmoMatrix = ancestorOrientationMatrix * Matrix.CreateTranslation(_pivotMatrix.Translation);
                    break;
                case TransformMode.Rotation:
                    _gizmoMatrix = globalOrientationMatrix * Matrix.CreateTranslation(_pivotMatrix.Translation);
                    break;
                case TransformMode.Scale:
                case TransformMode.Extrud:
                case TransformMode.Pivot:
                    _gizmoMatrix = globalOrientationMatrix * Matrix.CreateTranslation(_blockMatrix.Translation);
                    break;
                default:
                    // Any other transform mode throws, which also aborts DrawHighlight and
                    // RayIntersectsHandle.
                    throw new NotSupportedException();
            }
        }

        public void DrawHighlight()
        {
            Renderer.SetTexture(Renderer.Game.WhitePixelTex);

            if (mModelTab.ProjectPane.Manager.Game.Settings.DisplayModelGrid)
            {
                //Draw grid.
                Renderer.SetColor(Color.White, 0.2f);
                Renderer.ApplyEffect();
                // Grid vertices come in pairs, so Length / 2 lines are drawn.
                Renderer.Game.GraphicsDevice.DrawUserPrimitives<VertexPositionNormalTexture>(PrimitiveType.LineList, mGrid.Vertices, 0, mGrid.Vertices.Length / 2);
            }

            if (mModelTab.DrawWireframe)
            {
                Renderer.SetColor(Color.Black, 0.5f);

                NodeTree<ModelNode> modelNodeTree = mModelTab.ActiveModelNodeTree;
                foreach (ModelNode node in modelNodeTree.RootNodes)
                {
                    // Reuses DrawBlock in line mode with the black, half-opacity colour just set.
                    DrawBlock(node, false);
                }
            }

            ModelNode selectedNode = mModelTab.SelectedModelNode;
            if (selectedNode == null)
            {
                // Without a selection, only the grid and wireframe are drawn.
                return;
            }
            Matrix blockMatrix;
            Matrix pivotMatrix;
            Matrix gizmoMatrix;
            ComputeHighlightMatrices(selectedNode, out blockMatrix, out pivotMatrix, out gizmoMatrix);

            Vector3 vNodeSize = selectedNode.Size.ToVector3();
            // Taking absolute values keeps the selection box's extents positive for mirrored nodes
            // with negative scale.
            Vector3 vNodeScale = new Vector3(Math.Abs(selectedNode.Scale.X), Math.Abs(selectedNode.Scale.Y), Math.Abs(selectedNode.Scale.Z));

            //The node selection box.
            Renderer.PushWorldMatrix(blockMatrix);
            Renderer.SetColor(Color.Magenta, 0.8f);
            Renderer.ApplyEffect();
            // The extent is one unit larger than the scaled size, then multiplied by 1/16. For
            // example, a node of size 16 at scale 1 gives 17 × 0.0625 = 1.0625.
            mBox.Setup((vNodeSize * vNodeScale + Vector3.One) * 0.0625f);
            // The cull mode is switched only for the box draw and reset to CullNone straight
            // after.
            Renderer.Game.GraphicsDevice.RasterizerState = RasterizerState.CullClockwise;
            Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionNormalTexture>(PrimitiveType.TriangleList, mBox.Vertices, 0, mBox.Vertices.Length, mBox.Indices, 0, mBox.Indices.Length / 3);
            Renderer.Game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            Renderer.PopWorldMatrix();

            //The pivot.
            if (mModelTab.HasTransformHandles)
            {
                //Need to recompute the distance between the camera and the pivot, since it didn't go through the renderer.
                Matrix globalPivotMatrix = pivotMatrix * Renderer.GetCurrentWorldMatrix();
                float fPivotCameraDistance = Vector3.Distance(globalPivotMatrix.Translation, mModelTab.Camera.Position);
                // Scaling by an eighth of the camera distance keeps the pivot a steady size on
                // screen; at distance 8 the scale is 1, and at 16 it is 2.
                pivotMatrix = Matrix.CreateScale(fPivotCameraDistance * 0.125f) * pivotMatrix;

                Renderer.PushWorldMatrix(pivotMatrix);
                Renderer.SetColor(Color.Magenta, 0.4f);
                Renderer.ApplyEffect();
                Renderer.Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;
                // The pivot is drawn first with depth testing off at 0.4 opacity, so it shows
                // through geometry. It is then drawn again with depth testing on at 0.8, so its
                // unhidden part appears brighter.
                Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionNormalTexture>(PrimitiveType.TriangleList, mPivotSphere.Vertices, 0, mPivotSphere.Vertices.Length, mPivotSphere.Indices, 0, mPivotSphere.Indices.Length / 3);
                
                Renderer.SetColor(Color.Magenta, 0.8f);
                Renderer.ApplyEffect();
                Renderer.Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionNormalTexture>(PrimitiveType.TriangleList, mPivotSphere.Vertices, 0, mPivotSphere.Vertices.Length, mPivotSphere.Indices, 0, mPivotSphere.Indices.Length / 3);
                Renderer.PopWorldMatrix();

                //The transform gizmo
                if (mModelTab.CanEditAsset)
                {
                    //Need to recompute the distance between the camera and the gizmo, since it didn't go through the renderer.
                    Matrix globalGizmoMatrix = gizmoMatrix * Renderer.GetCurrentWorldMatrix();
                    float handlerCameraDistance = Vector3.Distance(globalGizmoMatrix.Translation, mModelTab.Camera.Position);
                    gizmoMatrix = Matrix.CreateScale(handlerCameraDistance * 0.125f) * gizmoMatrix;

                    // The gizmo is drawn only when the tab has transform handles and the asset can
                    // be edited.
                    TransformGizmo.Draw(gizmoMatrix);
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the index of the gizmo handle intersected by the <paramref name="_ray"/>,
        /// or -1 if no intersection occured.
        /// </summary>
        public int RayIntersectsHandle(Ray _ray)
        {
            ModelNode selectedNode = mModelTab.SelectedModelNode;
            // Returns -1 when no node is selected or the tab has no transform handles.
            if (selectedNode == null || !mModelTab.HasTransformHandles)
            {
                return -1;
            }

            Matrix blockMatrix;
            Matrix pivotMatrix;
            Matrix gizmoMatrix;
            ComputeHighlightMatrices(selectedNode, out blockMatrix, out pivotMatrix, out gizmoMatrix);

            //Need to recompute the distance between the camera and the gizmo, since it didn't go through the renderer.
            Matrix globalGizmoMatrix = gizmoMatrix * Renderer.GetCurrentWorldMatrix();
            float fGizmoCameraDistance = Vector3.Distance(globalGizmoMatrix.Translation, mModelTab.Camera.Position);
            // Uses the same distance-based scale as DrawHighlight, so the tested handles match the
            // drawn ones in size and position.
            gizmoMatrix = Matrix.CreateScale(fGizmoCameraDistance * 0.125f) * gizmoMatrix;
            return TransformGizmo.RayIntersectsHandle(_ray, gizmoMatrix);
        }

        public override bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal)
        {
            // Counts a hit whenever the four-argument RayIntersects returns a node for the active
            // tree; the distance and normal come from that call.
            return RayIntersects(_ray, mModelTab.ActiveModelNodeTree, out _fDistance, out _vNormal) != null;
        }

        public ModelNode RayIntersects(Ray _ray)
        {
            float fDistance;
            Vector3 vNormal;
            // Discards the distance and normal and returns only the node hit; RayHitTest treats
            // null as a miss.
            return RayIntersects(_ray, mModelTab.ActiveModelNodeTree, out fDistance, out vNormal);
        }
    }
}
