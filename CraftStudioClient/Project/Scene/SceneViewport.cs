/*
 * Scene-editing viewport that shares its renderer and camera with a SceneTab and adds selection,
 * transform-gizmo dragging and editing keys on top of AssetViewport. A primary click without Alt
 * either starts a gizmo drag or selects the node under the cursor; mouse moves then update the
 * hovered axis or the drag, and the primary release ends it, while other buttons and Alt clicks
 * reach the camera through the base. Update and Draw do nothing while the tab has no scene;
 * otherwise Update also sends camera state to the tab and updates every node instance, and Draw
 * adds a click-to-focus hint.
 */
using NuclearWinter;
using NuclearWinter.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using CraftStudio.Render;
using CraftStudio.Render.Camera;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Scene
{
    class EditableSceneViewport : AssetViewport
    {
        private SceneTab mSceneTab;

        public EditableSceneViewport(NuclearWinter.UI.Screen _screen, SceneTab _sceneTab)
            :base(_screen, _sceneTab.Renderer, _sceneTab.Camera)
        {
            mSceneTab = _sceneTab;
        }

        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            // Focus is given only if missing, and the click still acts, so the first click on an
            // unfocused view can already select.
            var hasFocus = HasFocus;
            if (!hasFocus)
                Screen.Focus(this);

            bool altKeyDown =
                    mSceneTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt) ||
                    mSceneTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);
            if (_iButton == mSceneTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton && !altKeyDown)
            {
                if (mSceneTab.SceneRenderer != null)
                {
                    // The click point becomes a world ray; when StartDrag reports no drag begun,
                    // the click falls through to selection and whatever RayIntersects returns
                    // becomes the selected node.
                    Ray ray = mSceneTab.Camera.ComputeScreenRay(_hitPoint);

                    //Handle Transform Gizmo Dragging
                    if (!mSceneTab.SceneRenderer.TransformGizmo.StartDrag(ray))
                    {
                        //Select an object in the scene
                        mSceneTab.SelectedSceneNode = mSceneTab.SceneRenderer.RayIntersects(ray);
                    }
                }
            }
            else
                base.OnMouseDown(_hitPoint, _iButton);

            return true;
        }

        /// <summary>
        /// Releasing the primary button during a drag ends it and returns, so the camera never sees
        /// that release; otherwise the release goes through the base to the camera.
        /// </summary>
        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if (_iButton == mSceneTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton)
            {
                // stop dragging Gizmo
                if (mSceneTab.SceneRenderer != null && mSceneTab.SceneRenderer.TransformGizmo.IsDragging)
                {
                    mSceneTab.SceneRenderer.TransformGizmo.StopDrag();
                    return;
                }
            }

            base.OnMouseUp(_hitPoint, _iButton);
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            // Cleared on every move so the axis highlight goes away whenever the checks below do
            // not set it again.
            if (mSceneTab.SceneRenderer != null) 
                mSceneTab.SceneRenderer.TransformGizmo.HoveredAxis = -1;

            if (mSceneTab.SelectedSceneNode != null && mSceneTab.CanEditAsset)
            {
                var ray = mSceneTab.Camera.ComputeScreenRay(_hitPoint);

                // Not dragging: highlight the handle under the cursor; dragging: move the
                // selection along the ray, telling UpdateDrag whether the shortcut modifier is
                // held.
                if (!mSceneTab.SceneRenderer.TransformGizmo.IsDragging)
                {
                    var axisRayHovered = mSceneTab.SceneRenderer.RayIntersectsHandle(ray);
                    mSceneTab.SceneRenderer.TransformGizmo.HoveredAxis = (int)axisRayHovered;
                }
                else if (mSceneTab.SceneRenderer.TransformGizmo.IsDragging)
                {
                    mSceneTab.SceneRenderer.TransformGizmo.UpdateDrag(ray, Screen.Game.InputMgr.IsShortcutKeyDown());
                }
            }
            
            // The camera gets moves only when no drag is running, so dragging the gizmo does not
            // also move the view.
            if (mSceneTab.SceneRenderer == null || !mSceneTab.SceneRenderer.TransformGizmo.IsDragging)
                base.OnMouseMove(_hitPoint);
        }

        /// <summary>
        /// With neither the shortcut modifier nor Shift, the configured mode keys are checked
        /// before Delete, so a mode key bound to Delete would change the mode instead of deleting.
        /// With either modifier, only the shortcut modifier plus D is handled here. Unmatched keys
        /// go to the base.
        /// </summary>
        protected override void OnKeyPress(Keys _key)
        {
            var ctrl = Screen.Game.InputMgr.IsShortcutKeyDown();

            var shift = Screen.Game.InputMgr.KeyboardState.IsKeyDown(Keys.LeftShift, true) ||
                        Screen.Game.InputMgr.KeyboardState.IsKeyDown(Keys.RightShift, true);

            // /!\ Shorcuts aren't localized
            if (!ctrl && !shift)
            {
                // change on position mode
                if (_key == mSceneTab.ProjectPane.Manager.Game.Settings.Controls.PositionKey)
                {
                    mSceneTab.ActiveTransformMode = TransformMode.POSITION;
                    return;
                }

                // change on orientation mode
                if (_key == mSceneTab.ProjectPane.Manager.Game.Settings.Controls.OrientationKey)
                {
                    mSceneTab.ActiveTransformMode = TransformMode.ORIENTATION;
                    return;
                }

                // change on stretch mode
                if (_key == mSceneTab.ProjectPane.Manager.Game.Settings.Controls.StretchKey)
                {
                    mSceneTab.ActiveTransformMode = TransformMode.STRETCH;
                    return;
                }

                if (_key == Keys.Delete)
                {
                    mSceneTab.DeleteSelectedNode();
                    return;
                }

                base.OnKeyPress(_key);
            }
            else
            {
                // duplicate selected node
                if (ctrl && _key == Keys.D)
                {
                    mSceneTab.DuplicateSelectedNode();
                    return;
                }

                base.OnKeyPress(_key);
            }
        }

        /// <summary>
        /// Returns before any camera work while no scene is loaded.
        /// </summary>
        public override void Update(float _fElapsedTime)
        {
            if (mSceneTab.Scene == null)
                return;

            if (HasFocus && mSceneTab.ProjectPane.Screen.IsActive)
            {
                Camera.HandleInput();
            }

            Camera.Update(_fElapsedTime);

            if (HasFocus && mSceneTab.ProjectPane.Screen.IsActive)
            {
                // focus on selected node
                if (mSceneTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.IsKeyDown(mSceneTab.ProjectPane.Manager.Game.Settings.Controls.CameraFocusKey) &&
                    mSceneTab.SelectedSceneNode != null)
                {
                    // Checked every frame, so holding the focus key keeps moving the camera to the
                    // selected node's global position.
                    Camera.GoToPosition(mSceneTab.SelectedSceneNode.ComputeGlobalMatrix().Translation);
                }
            }

            mRenderer.Update(_fElapsedTime);

            // send update message with new camera info
            mSceneTab.SendCameraUpdate(_fElapsedTime);

            // Update each scene node instance
            mSceneTab.Scene.NodeTree.Walk(delegate (SceneNode _node)
                {
                    // Each node in the scene tree is looked up in NodeInstances by its NodeId and
                    // updated with the frame time.
                    var nodeInstance = mSceneTab.NodeInstances[_node.NodeId];
                    nodeInstance.Update(_fElapsedTime);
                });
        }
        
        /// <summary>
        /// Same steps as the base Draw, but skipped with no scene; the hint is drawn before EndDraw
        /// so it lies over the scene, and only while the pointer is over an unfocused view.
        /// </summary>
        public override void Draw()
        {
            if (mSceneTab.Scene == null)
                return;
            
            Camera.Viewport = new Microsoft.Xna.Framework.Graphics.Viewport(LayoutRect);

            BeginDraw();

            mRenderer.Draw();

            Camera.DrawHighlight();

            if (IsHovered && !HasFocus)
                DrawClickToFocus();

            EndDraw();
        }

    }
}
