/*
 * Renders a model tab's scene and turns mouse and keyboard input into model edits: picking nodes,
 * dragging the transform gizmo, switching transform modes and running tab commands. The renderer
 * and camera come from the ModelTab, so Update and Draw act on the tab's own view. The gizmo gets
 * first claim on primary-button input, and AssetViewport's base mouse handling runs only when no
 * gizmo drag is active. Holding Alt sends primary clicks to the base class instead of picking.
 */
namespace CraftStudio.Project.Model
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    using CraftStudioClient = CraftStudio.CraftStudioClient;
    using CraftStudioRender = CraftStudio.Render;

    internal class EditableModelViewport : AssetViewport
    {
        #region Constructors and Destructors

        public EditableModelViewport(NuclearWinter.UI.Screen _screen, ModelTab _modelTab)
            : base(_screen, _modelTab.Renderer, _modelTab.Camera)
        {
            this.mModelTab = _modelTab;
        }

        #endregion

        #region Public Methods

        public override void Draw()
        {
            // Set before BeginDraw so the camera matches this frame's layout rectangle.
            Camera.Viewport = new Viewport(this.LayoutRect);

            this.BeginDraw();

            var game = (CraftStudioClient)this.Screen.Game;
            game.SpriteBatch.Begin();
            // Fills the viewport with the model background colour from the settings. Fog uses the
            // same colour so that fogged geometry blends into the background.
            game.SpriteBatch.Draw(
                game.WhitePixelTex,
                new Rectangle(0, 0, game.GraphicsDevice.Viewport.Width, game.GraphicsDevice.Viewport.Height),
                game.Settings.ModelBackgroundColor);
            game.SpriteBatch.End();

            this.mRenderer.FogColor = game.Settings.ModelBackgroundColor;
            this.mRenderer.Draw();

            // The highlight is drawn after the scene so it lies on top.
            this.Camera.DrawHighlight();

            // The prompt appears only over an unfocused viewport, because Update reads camera
            // input only while the viewport has focus.
            if (this.IsHovered && !this.HasFocus)
            {
                this.DrawClickToFocus();
            }

            this.EndDraw();
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if (this.mModelTab.ModelRenderer != null)
            {
                // Hover is cleared on every move and set again only while handles are active, so
                // it cannot stick after a deselect or when editing is not allowed.
                this.mModelTab.ModelRenderer.TransformGizmo.HoveredAxis = -1;
                if (this.mModelTab.SelectedModelNode != null && this.mModelTab.CanEditAsset
                    && this.mModelTab.HasTransformHandles)
                {
                    Ray screenRay = this.mModelTab.Camera.ComputeScreenRay(_hitPoint);
                    // When no drag is active, the ray picks the highlighted handle; during a drag,
                    // the same ray moves the gizmo, and the shortcut key state is passed along to
                    // UpdateDrag.
                    if (!this.mModelTab.ModelRenderer.TransformGizmo.IsDragging)
                    {
                        this.mModelTab.ModelRenderer.TransformGizmo.HoveredAxis =
                            this.mModelTab.ModelRenderer.RayIntersectsHandle(screenRay);
                    }
                    else
                    {
                        this.mModelTab.ModelRenderer.TransformGizmo.UpdateDrag(
                            screenRay, this.Screen.Game.InputMgr.IsShortcutKeyDown());
                    }
                }
            }

            // Base mouse handling is skipped during a gizmo drag, so dragging a handle does not
            // also go through the base class.
            if (this.mModelTab.ModelRenderer == null || !this.mModelTab.ModelRenderer.TransformGizmo.IsDragging)
            {
                base.OnMouseMove(_hitPoint);
            }
        }

        public override void Update(float _fElapsedTime)
        {
            // With no model loaded, nothing updates: no camera input, no renderer update and no
            // camera update sent to the tab.
            if (this.mModelTab.Model == null)
            {
                return;
            }

            // Camera input is read only when this viewport has focus and the screen is active.
            if (this.HasFocus && this.mModelTab.ProjectPane.Screen.IsActive)
            {
                this.Camera.HandleInput();
            }

            this.Camera.Update(_fElapsedTime);

            mRenderer.Update(_fElapsedTime);

            // Runs after the camera update so the tab receives this frame's camera state.
            this.mModelTab.SendCameraUpdate(_fElapsedTime);
        }

        #endregion

        #region Methods

        protected override void OnKeyPress(Keys _key)
        {
            bool isShortcutKeyDown = this.Screen.Game.InputMgr.IsShortcutKeyDown();
            bool isShiftKeyDown = this.Screen.Game.InputMgr.KeyboardState.IsKeyDown(Keys.LeftShift, true)
                                  || this.Screen.Game.InputMgr.KeyboardState.IsKeyDown(Keys.RightShift, true);

            // Only plain keys reach these bindings: with the shortcut key or either Shift held,
            // the key falls through to the duplicate check or the base class. Each match returns,
            // so one key press triggers only one action.
            if (!isShortcutKeyDown && !isShiftKeyDown)
            {
                if (_key == this.mModelTab.ProjectPane.Manager.Game.Settings.Controls.PositionKey)
                {
                    this.mModelTab.ActiveTransformMode = CraftStudioCommon.TransformMode.Position;
                    return;
                }

                if (_key == this.mModelTab.ProjectPane.Manager.Game.Settings.Controls.OrientationKey)
                {
                    this.mModelTab.ActiveTransformMode = CraftStudioCommon.TransformMode.Orientation;
                    return;
                }

                if (_key == this.mModelTab.ProjectPane.Manager.Game.Settings.Controls.BlockSizeKey)
                {
                    this.mModelTab.ActiveTransformMode = CraftStudioCommon.TransformMode.BlockSize;
                    return;
                }

                if (_key == this.mModelTab.ProjectPane.Manager.Game.Settings.Controls.PivotOffsetKey)
                {
                    this.mModelTab.ActiveTransformMode = CraftStudioCommon.TransformMode.PivotOffset;
                    return;
                }

                if (_key == this.mModelTab.ProjectPane.Manager.Game.Settings.Controls.StretchKey)
                {
                    this.mModelTab.ActiveTransformMode = CraftStudioCommon.TransformMode.Stretch;
                    return;
                }
                
                // Without a selected node, the focus key does nothing but is still consumed.
                if (_key == this.mModelTab.ProjectPane.Manager.Game.Settings.Controls.CameraFocusKey)
                {
                    if (this.mModelTab.SelectedModelNode != null)
                    {
                        this.mModelTab.Camera.GoToPosition(this.mModelTab.SelectedModelNode.GetGlobalBlockCenterPosition());
                    }

                    return;
                }

                if (_key == this.mModelTab.ProjectPane.Manager.Game.Settings.Controls.TogglePlayback)
                {
                    this.mModelTab.TogglePlayback();
                    return;
                }

                if (_key == this.mModelTab.ProjectPane.Manager.Game.Settings.Controls.ToggleKeyframe)
                {
                    if (this.mModelTab.SelectedModelNode != null)
                    {
                        this.mModelTab.ToggleKeyFrame();
                    }

                    return;
                }

                // The Delete key is fixed here rather than read from the settings.
                if (_key == Keys.Delete)
                {
                    this.mModelTab.DeleteSelectedNode();
                    return;
                }
            }

            // Only the shortcut key is checked here, so Shift may also be held for the duplicate.
            if (isShortcutKeyDown && _key == Keys.D)
            {
                this.mModelTab.DuplicateSelectedNode();
                return;
            }

            base.OnKeyPress(_key);
        }

        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if (!this.HasFocus)
            {
                this.Screen.Focus(this);
            }

            // Holding either Alt key means free look, which the base class handles.
            bool isInFreeLook = this.mModelTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt)
                                || this.mModelTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);

            if (_iButton == this.mModelTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton && !isInFreeLook)
            {
                if (this.mModelTab.ModelRenderer != null)
                {
                    Ray screenRay = this.mModelTab.Camera.ComputeScreenRay(_hitPoint);

                    // With a node selected, a click on a handle starts a gizmo drag. Otherwise the
                    // ray replaces the selection with whatever RayIntersects returns.
                    if (this.mModelTab.SelectedModelNode == null
                        || !this.mModelTab.ModelRenderer.TransformGizmo.StartDrag(screenRay))
                    {
                        this.mModelTab.SelectedModelNode =
                            this.mModelTab.ModelRenderer.RayIntersects(screenRay);
                    }
                }
            }
            else
            {
                // Non-primary buttons and Alt+clicks go to the AssetViewport base.
                base.OnMouseDown(_hitPoint, _iButton);
            }

            // The press is always reported as handled.
            return true;
        }

        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            // Releasing the primary button during a gizmo drag ends the drag and stops there;
            // every other release reaches the base.
            if (_iButton == this.mModelTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton
                && this.mModelTab.ModelRenderer != null && this.mModelTab.ModelRenderer.TransformGizmo.IsDragging)
            {
                this.mModelTab.ModelRenderer.TransformGizmo.StopDrag();
                return;
            }

            base.OnMouseUp(_hitPoint, _iButton);
        }

        #endregion

        #region Fields

        private ModelTab mModelTab;

        #endregion
    }
}
