/*
 * Draws a scene's node tree for the editor, draws node highlights and the transform gizmo, and
 * picks nodes or gizmo handles with a ray. Drawing walks down from the root nodes, pushing each
 * node's local matrix onto the renderer's world stack so that children build on their parents'
 * transforms. Picking cannot use that stack, so it keeps its own stack of accumulated matrices. At
 * each node it moves the ray into local space and tests the model, map and text renderer
 * components. The gizmo matrix is built from the node's ancestor chain and scaled by its distance
 * to the camera, in the same way for drawing and for handle picking.
 */
namespace CraftStudio.Render.Scene
{
    using System;
    using System.Collections.Generic;
    using CraftStudio;
    using CraftStudio.Project.Scene;
    using CraftStudio.Project.Scene.Components;
    using CraftStudioCommon;
    using CraftStudioCommon.ProjectData;
    using CraftStudioCommon.ProjectData.Components;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using NuclearWinter;

    internal class EditableSceneRenderer : Renderable
    {
        /// <summary>
        /// Six endpoints of three axis-aligned segments, each 0.5 long and centred on the origin,
        /// drawn as a LineList of three lines to mark each node's origin.
        /// </summary>
        private VertexPositionNormalTexture[] maNodeVertices;
        private SceneTab mSceneTab;
        /// <summary>
        /// Holds the node-to-world matrix of the current parent during a pick: RayIntersects seeds
        /// it with identity, and RayIntersectsNode pushes a node's matrix before visiting its
        /// children and pops it afterwards.
        /// </summary>
        private Stack<Matrix> mRayMatrixStack;

        public TransformGizmo TransformGizmo { get; private set; }

        public EditableSceneRenderer(Renderer _renderer, SceneTab _sceneTab) : base(_renderer)
        {
            mSceneTab = _sceneTab;
            mRayMatrixStack = new Stack<Matrix>();
            TransformGizmo = new SceneTransformGizmo(this, _sceneTab);

            maNodeVertices = new VertexPositionNormalTexture[6];
            maNodeVertices[0] = new VertexPositionNormalTexture(new Vector3(-0.25f, 0, 0), Vector3.Zero, Vector2.Zero);
            maNodeVertices[1] = new VertexPositionNormalTexture(new Vector3(0.25f, 0, 0), Vector3.Zero, Vector2.Zero);
            maNodeVertices[2] = new VertexPositionNormalTexture(new Vector3(0, -0.25f, 0), Vector3.Zero, Vector2.Zero);
            maNodeVertices[3] = new VertexPositionNormalTexture(new Vector3(0, 0.25f, 0), Vector3.Zero, Vector2.Zero);
            maNodeVertices[4] = new VertexPositionNormalTexture(new Vector3(0, 0, -0.25f), Vector3.Zero, Vector2.Zero);
            maNodeVertices[5] = new VertexPositionNormalTexture(new Vector3(0, 0, 0.25f), Vector3.Zero, Vector2.Zero);
        }

        /// <summary>
        /// Always reports a miss; scene picking goes through RayIntersects and RayIntersectsHandle
        /// instead.
        /// </summary>
        public override bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal)
        {
            _fDistance = 0;
            _vNormal = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Returns the nearest node whose model, map or text renderer the ray hits, or null when no
        /// scene is loaded or nothing is hit.
        /// </summary>
        public SceneNode RayIntersects(Ray _ray)
        {
            if (mSceneTab.Scene == null)
            {
                return null;
            }

            // Identity acts as the parent matrix for root nodes, read through Peek in
            // RayIntersectsNode.
            mRayMatrixStack.Push(Matrix.Identity);

            float fMinDist = float.MaxValue;
            SceneNode minNode = null;
            foreach (SceneNode node in mSceneTab.Scene.NodeTree.RootNodes)
            {
                float fNodeDist;
                SceneNode nodeHit = RayIntersectsNode(_ray, node, out fNodeDist);
                if (nodeHit != null && fNodeDist < fMinDist)
                {
                    fMinDist = fNodeDist;
                    minNode = nodeHit;
                }
            }

            // Clearing drops the identity seed so the next pick starts from an empty stack.
            mRayMatrixStack.Clear();
            return minNode;
        }
        private SceneNode RayIntersectsNode(Ray _ray, SceneNode _node, out float _fDistance)
        {
            // Local matrix times the accumulated parent matrix gives node-to-world, the same
            // composition order that DrawNodeBranch gets from the renderer stack.
            Matrix nodeMatrix = ComputeNodeMatrix(_node) * mRayMatrixStack.Peek();
            // The inverse matrix takes the ray into the node's local space; the origin is
            // transformed as a point, and the direction through TransformNormal so that
            // translation does not affect it.
            Ray localRay = new Ray(Vector3.Transform(_ray.Position, Matrix.Invert(nodeMatrix)), Vector3.TransformNormal(_ray.Direction, Matrix.Invert(nodeMatrix)));

            float fMinDist = float.MaxValue;
            SceneNode minNode = null;

            foreach (CraftStudioCommon.ProjectData.Components.Component component in _node.AllComponents)
            {
                // Each component's live instance is looked up by node id and then by component id.
                ComponentInstance componentInstance = mSceneTab.NodeInstances[_node.NodeId].ComponentInstances[component.ComponentId];
                float fComponentDist;
                Vector3 vNormal; // unused
                {
                    // Each scoped block tests one renderer kind; a hit replaces the current best
                    // only when it is strictly closer.
                    ModelRendererInstance modelInstance = componentInstance as ModelRendererInstance;
                    if (modelInstance != null && modelInstance.ModelRenderer != null && modelInstance.ModelRenderer.RayHitTest(localRay, out fComponentDist, out vNormal) && fComponentDist < fMinDist)
                    {
                        fMinDist = fComponentDist;
                        minNode = _node;
                    }
                }
                {
                    MapRendererInstance mapInstance = componentInstance as MapRendererInstance;
                    if (mapInstance != null && mapInstance.MapRenderer != null && mapInstance.MapRenderer.RayHitTest(localRay, out fComponentDist, out vNormal) && fComponentDist < fMinDist)
                    {
                        fMinDist = fComponentDist;
                        minNode = _node;
                    }
                }
                {
                    TextRendererInstance textInstance = componentInstance as TextRendererInstance;
                    if (textInstance != null && textInstance.TextRenderer != null && textInstance.TextRenderer.RayHitTest(localRay, out fComponentDist, out vNormal) && fComponentDist < fMinDist)
                    {
                        fMinDist = fComponentDist;
                        minNode = _node;
                    }
                }
            }

            // Pushing this node's matrix lets the children compose onto it; the Pop after the loop
            // restores the stack for the node's siblings.
            mRayMatrixStack.Push(nodeMatrix);
            foreach (SceneNode child in _node.Children)
            {
                float fNodeDist;
                SceneNode nodeHit = RayIntersectsNode(_ray, child, out fNodeDist);
                if (nodeHit != null && fNodeDist < fMinDist)
                {
                    fMinDist = fNodeDist;
                    minNode = nodeHit;
                }
            }
            mRayMatrixStack.Pop();

            // Stays float.MaxValue, with a null return, when neither this node nor any descendant
            // is hit.
            _fDistance = fMinDist;
            return minNode;
        }

        /// <summary>
        /// Unlike RayIntersects, this reads Scene without a null check.
        /// </summary>
        public override void Draw()
        {
            foreach (SceneNode node in mSceneTab.Scene.NodeTree.RootNodes)
            {
                DrawNodeBranch(node);
            }

            // Highlights and the gizmo draw after all scene components, and players draw last.
            DrawHighlight();
            mSceneTab.DrawPlayers();
        }

        private void DrawNodeBranch(SceneNode _node)
        {
            // The pushed matrix stays in effect for all descendants and is popped only after they
            // are drawn.
            Renderer.PushWorldMatrix(ComputeNodeMatrix(_node));

            foreach (CraftStudioCommon.ProjectData.Components.Component component in _node.AllComponents)
            {
                ComponentInstance componentInstance = mSceneTab.NodeInstances[_node.NodeId].ComponentInstances[component.ComponentId];
                componentInstance.Draw();
            }

            foreach (SceneNode child in _node.Children)
            {
                DrawNodeBranch(child);
            }

            Renderer.PopWorldMatrix();
        }

        /// <summary>
        /// Computes the node-to-world matrix without the renderer stack by climbing the parent
        /// chain and appending each ancestor's matrix. absoluteOrientation collects only the
        /// ancestors' rotations, leaving out their scale and position.
        /// </summary>
        private void ComputeHighlightMatrices(SceneNode _node, out Matrix _nodeMatrix, out Matrix _gizmoMatrix)
        {
            Matrix parentMatrix = Matrix.Identity;
            Matrix absoluteOrientation = Matrix.Identity;
            SceneNode parentNode = _node;
            // ushort.MaxValue marks a node with no parent, which ends the climb.
            while (parentNode.ParentNodeId != ushort.MaxValue)
            {
                parentNode = parentNode.NodeTree.NodesById[parentNode.ParentNodeId];
                parentMatrix = parentMatrix * ComputeNodeMatrix(parentNode);
                absoluteOrientation = absoluteOrientation * Matrix.CreateFromQuaternion(parentNode.Transform.Orientation);
            }
            Matrix localOrientation = Matrix.CreateFromQuaternion(_node.Transform.Orientation) * absoluteOrientation;
            _nodeMatrix = ComputeNodeMatrix(_node) * parentMatrix;

            // Local mode orients the gizmo by the ancestors' combined rotation; Global and View
            // modes also include the node's own rotation; any other mode throws
            // NotSupportedException.
            switch (mSceneTab.ActiveTransformMode)
            {
                case TransformMode.Local:
                    _gizmoMatrix = absoluteOrientation * Matrix.CreateTranslation(_nodeMatrix.Translation);
                    break;
                case TransformMode.Global:
                case TransformMode.View:
                    _gizmoMatrix = localOrientation * Matrix.CreateTranslation(_nodeMatrix.Translation);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public void DrawHighlight()
        {
            // Culling is disabled so the highlight geometry shows from either side.
            Renderer.Game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            // Half-transparent white on a white pixel texture gives a flat translucent colour.
            Renderer.SetColor(Color.White, 0.5f);
            Renderer.SetTexture(Renderer.Game.WhitePixelTex);

            foreach (SceneNode node in mSceneTab.Scene.NodeTree.RootNodes)
            {
                DrawNodeBranchHighlight(node);
            }

            if (mSceneTab.SelectedSceneNode != null)
            {
                Matrix nodeMatrix;
                Matrix gizmoMatrix;
                ComputeHighlightMatrices(mSceneTab.SelectedSceneNode, out nodeMatrix, out gizmoMatrix);
                // The gizmo scales with its distance from the camera so it keeps a steady
                // on-screen size; at a distance of 8 the scale is 1, and at 40 it is 5.
                float fZoom = Vector3.Distance((gizmoMatrix * Renderer.GetCurrentWorldMatrix()).Translation, mSceneTab.Camera.Position);
                gizmoMatrix = Matrix.CreateScale(fZoom * 0.125f) * gizmoMatrix;
                TransformGizmo.Draw(gizmoMatrix);
            }
        }

        private void DrawNodeBranchHighlight(SceneNode _node)
        {
            Renderer.PushWorldMatrix(ComputeNodeMatrix(_node));
            Renderer.ApplyEffect();
            // The six vertices form three line primitives, the origin cross.
            Renderer.Game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, maNodeVertices, 0, 3);

            foreach (CraftStudioCommon.ProjectData.Components.Component component in _node.AllComponents)
            {
                ComponentInstance componentInstance = mSceneTab.NodeInstances[_node.NodeId].ComponentInstances[component.ComponentId];
                componentInstance.DrawHighlight();
            }

            foreach (SceneNode child in _node.Children)
            {
                DrawNodeBranchHighlight(child);
            }

            Renderer.PopWorldMatrix();
        }

        /// <summary>
        /// Returns -1 when nothing is selected; otherwise it returns TransformGizmo's result for
        /// the ray. It rebuilds the same scaled gizmo matrix as DrawHighlight so the hit areas
        /// match what is drawn.
        /// </summary>
        public int RayIntersectsHandle(Ray _ray)
        {
            SceneNode selectedSceneNode = mSceneTab.SelectedSceneNode;
            if (selectedSceneNode == null)
            {
                return -1;
            }

            Matrix nodeMatrix;
            Matrix gizmoMatrix;
            ComputeHighlightMatrices(selectedSceneNode, out nodeMatrix, out gizmoMatrix);
            float fZoom = Vector3.Distance((gizmoMatrix * Renderer.GetCurrentWorldMatrix()).Translation, mSceneTab.Camera.Position);
            gizmoMatrix = Matrix.CreateScale(fZoom * 0.125f) * gizmoMatrix;
            return TransformGizmo.RayIntersectsHandle(_ray, gizmoMatrix);
        }

        /// <summary>
        /// Applies scale, then rotation, then translation in XNA's row-vector order; with scale 2,
        /// no rotation and position (1,0,0), the local point (1,0,0) maps to (3,0,0).
        /// </summary>
        public Matrix ComputeNodeMatrix(SceneNode _node)
        {
            return Matrix.CreateScale(_node.Transform.Scale)
                 * Matrix.CreateFromQuaternion(_node.Transform.Orientation)
                 * Matrix.CreateTranslation(_node.Transform.Position);
        }
    }
}
