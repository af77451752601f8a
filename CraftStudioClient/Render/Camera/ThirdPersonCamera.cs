namespace CraftStudio.Render.Camera
{
    using System;
    using System.Linq;
    using NuclearWinter;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Third person camera.
    /// </summary>
    class ThirdPersonCamera : BaseControllableCamera
    {
        #region Enumerations

        /// <summary>
        /// Action the camera is performing.
        /// </summary>
        protected enum CameraAction
        {
            None,
            Dragging,
            Panning,
            Zooming
        }

        #endregion

        #region Members

        /// <summary>
        /// Camera's X angle.
        /// </summary>
        public float AngleX
        {
            get { return mfAngleX; }
            // Pitch is held within ±90° so the view never passes over the top. Yaw (AngleY) is
            // unbounded and never wraps, so its lerp never takes the long way round.
            set { mfAngleX = MathHelper.Clamp(value, -MathHelper.PiOver2, MathHelper.PiOver2); }
        }

        /// <summary>
        /// Camera's Y angle.
        /// </summary>
        public float AngleY;

        /// <summary>
        /// Camera's distance from the offset.
        /// </summary>
        public float Distance
        {
            get { return mfDistance; }
            set { mfDistance = MathHelper.Clamp(value, 0f, 50f); }
        }

        /// <summary>
        /// Camera's offset.
        /// </summary>
        public Vector3 Offset;

        /// <summary>
        /// Whether the camera is currently controlled by the user.
        /// </summary>
        public override bool IsMoving
        {
            get { return mbIsMoving; }
        }

        public float DefaultCameraDistance = 10;

        /// <summary>
        /// Snaps the interpolated values to their targets, so the next Update shows the new pose at
        /// once instead of gliding to it.
        /// </summary>
        public void Stabilize()
        {
            mfLerpAngleX = mfAngleX;
            mfLerpAngleY = AngleY;
            mfLerpDistance = mfDistance;
            mvLerpOffset = Offset;
        }

        public float ForwardMoveSpeed = 10;
        public float BackwardMoveSpeed = 10;
        public float StrafeMoveSpeed = 10;

        /// <summary>
        /// Camera's X angle.
        /// </summary>
        private float mfAngleX;
        
        /// <summary>
        /// Camera's distance from the offset.
        /// </summary>
        private float mfDistance;
        
        /// <summary>
        /// Camera's offset (interpolated)
        /// </summary>
        private Vector3 mvLerpOffset;

        /// <summary>
        /// Camera's X angle (interpolated)
        /// </summary>
        private float mfLerpAngleX;

        /// <summary>
        /// Camera's Y angle (interpolated)
        /// </summary>
        private float mfLerpAngleY;

        /// <summary>
        /// Camera's distance from the offset (interpolated)
        /// </summary>
        private float mfLerpDistance;

        /// <summary>
        /// Whether the user is moving forward.
        /// </summary>
        private bool mbIsMovingForward;

        /// <summary>
        /// Whether the user is moving backward.
        /// </summary>
        private bool mbIsMovingBackward;

        /// <summary>
        /// Whether the user is strafing to the left.
        /// </summary>
        private bool mbIsStrafingLeft;

        /// <summary>
        /// Whether the user is strafing to the right.
        /// </summary>
        private bool mbIsStrafingRight;

        /// <summary>
        /// Whether the camera is moving upward.
        /// </summary>
        private bool mbIsMovingUpward;

        /// <summary>
        /// Whether the camera is moving downward.
        /// </summary>
        private bool mbIsMovingDownward;

        /// <summary>
        /// Whether the camera is currently being moved by the user.
        /// </summary>
        private bool mbIsMoving;

        /// <summary>
        /// Whether the wheel is currently pressed.
        /// </summary>
        private bool mbIsWheelDown;

        /// <summary>
        /// Visibility of the pivot, fading out over time.
        /// </summary>
        private float mfPivotAlpha;

        /// <summary>
        /// Vertices to draw the pivot.
        /// </summary>
        private VertexPositionNormalTexture[] maNodeVertices;

        /// <summary>
        /// Length of each node axis.
        /// </summary>
        private const float mfLength = 0.25f;

        /// <summary>
        /// Which button is held for dragging camera's angle or panning.
        /// </summary>
        private int miDragMouseButton = -1;

        /// <summary>
        /// Current action.
        /// </summary>
        protected CameraAction mAction;

        /// <summary>
        /// The previous mouse position
        /// </summary>
        private Vector2 mvPreviousMouse = new Vector2();

        /// <summary>
        /// If the camera must rotate.
        /// </summary>
        private bool mbRotate;

        /// <summary>
        /// If the camera must rotate in the opposite direction.
        /// </summary>
        private bool mbInvertRotate;

        #endregion

        #region Constructors

        public ThirdPersonCamera(CraftStudio.Render.Renderer _renderer, Vector3 _vOffset, float _fDefaultCameraDistance)
            : base(_renderer)
        {
            // Interpolated and target values start equal so the camera doesn't glide on the first
            // frame.
            mfLerpDistance = mfDistance = DefaultCameraDistance = _fDefaultCameraDistance;
            mvLerpOffset = Offset = _vOffset;
            mfPivotAlpha = 0f;

            // Three lines, one per axis, each 2 × mfLength = 0.5 long and centered on the origin,
            // drawn as a LineList of 3 primitives.
            maNodeVertices = new VertexPositionNormalTexture[6];
            maNodeVertices[0] = new VertexPositionNormalTexture(new Vector3(-mfLength, 0, 0), Vector3.Zero, Vector2.Zero);
            maNodeVertices[1] = new VertexPositionNormalTexture(new Vector3(mfLength, 0, 0), Vector3.Zero, Vector2.Zero);
            maNodeVertices[2] = new VertexPositionNormalTexture(new Vector3(0, -mfLength, 0), Vector3.Zero, Vector2.Zero);
            maNodeVertices[3] = new VertexPositionNormalTexture(new Vector3(0, mfLength, 0), Vector3.Zero, Vector2.Zero);
            maNodeVertices[4] = new VertexPositionNormalTexture(new Vector3(0, 0, -mfLength), Vector3.Zero, Vector2.Zero);
            maNodeVertices[5] = new VertexPositionNormalTexture(new Vector3(0, 0, mfLength), Vector3.Zero, Vector2.Zero);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reset the camera.
        /// </summary>
        public override void Reset()
        {
            AngleX = 0;
            AngleY = 0;
            Distance = DefaultCameraDistance;
            Offset = Vector3.Zero;
            // Without Stabilize the camera would glide from its old pose to the reset one.
            Stabilize();
        }

        /// <summary>
        /// Called when the mouse is moved inside the 3d view.
        /// </summary>
        public override void OnMouseMove()
        {
            Vector2 vDiff;

            // With capture, the input manager's previous state gives the delta. Without it, the
            // camera keeps its own last position, which OnMouseDown reseeds.
            if (!(Renderer.Game as CraftStudioClient).Settings.Controls.DisableMouseCapture)
            {
                vDiff = new Vector2(
                    Renderer.Game.InputMgr.MouseState.X - Renderer.Game.InputMgr.PreviousMouseState.X,
                    Renderer.Game.InputMgr.MouseState.Y - Renderer.Game.InputMgr.PreviousMouseState.Y);
            }
            else
            {
                vDiff = new Vector2(
                    Renderer.Game.InputMgr.MouseState.X - mvPreviousMouse.X,
                    Renderer.Game.InputMgr.MouseState.Y - mvPreviousMouse.Y);
                mvPreviousMouse = new Vector2(Renderer.Game.InputMgr.MouseState.X, Renderer.Game.InputMgr.MouseState.Y);
            }

            switch (mAction)
            {
                case CameraAction.Dragging:
                    // Half a degree per pixel: 20 px gives 10°. Moving the mouse down lowers
                    // AngleX.
                    AngleX -= MathHelper.ToRadians(vDiff.Y / 2f);
                    AngleY -= MathHelper.ToRadians(vDiff.X / 2f);
                    break;
                case CameraAction.Panning:
                    // Rotating Left about X leaves it unchanged, so vLeft stays horizontal. Pans
                    // move sideways in the ground plane and straight along world Up, 1 unit per 50
                    // pixels.
                    Matrix matCamera = Matrix.CreateRotationX(AngleX) * Matrix.CreateRotationY(mfLerpAngleY);
                    Vector3 vLeft = Vector3.Transform(Vector3.Left, matCamera);
                    Vector3 vUp = Vector3.Up;
                    Offset += vDiff.X * vLeft / 50f + vDiff.Y * vUp / 50f;
                    break;
                case CameraAction.Zooming:
                    // Dragging up zooms out at 1 unit per 60 pixels, kept within 0–50 by Distance.
                    Distance -= vDiff.Y / 60f;
                    break;
            }
        }

        /// <summary>
        /// Called when a mouse button is pressed inside the 3d view.
        /// </summary>
        /// <param name="_iButton">Button index.</param>
        public override void OnMouseDown(int _iButton)
        {
            // Button 1 always starts an action; the primary and secondary buttons start one only
            // with Alt. Alt+1 pans, Alt+secondary zooms, and any other accepted press drags.
            bool bAlt = Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt) || Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);

            // Check that selection button is not being held and that we are not already performing an action
            if ((_iButton != 1) && (!bAlt || (_iButton != Renderer.Game.InputMgr.PrimaryMouseButton && _iButton != Renderer.Game.InputMgr.SecondaryMouseButton)))
            {
                return;
            }
            // Only one action runs at a time. Presses during an action are ignored, and only the
            // button that started it ends it.
            if (mAction != CameraAction.None)
            {
                return;
            }

            miDragMouseButton = _iButton;
            // Set for every button, so Update keeps the pivot visible during any mouse action.
            mbIsWheelDown = true;

            if (bAlt && (_iButton == 1))
            {
                mAction = CameraAction.Panning;
            } else if ( bAlt && _iButton == Renderer.Game.InputMgr.SecondaryMouseButton ) {
                mAction = CameraAction.Zooming;
            } else {
                mAction = CameraAction.Dragging;
            }

            // Without capture, the previous position is seeded here so the first move's delta runs
            // from the press point rather than a stale position.
            if (!(Renderer.Game as CraftStudioClient).Settings.Controls.DisableMouseCapture)
            {
                Renderer.Game.InputMgr.CaptureMouse();
            }
            else
            {
                mvPreviousMouse = new Vector2(Renderer.Game.InputMgr.MouseState.X, Renderer.Game.InputMgr.MouseState.Y);
            }
        }

        /// <summary>
        /// Called when a mouse button is released inside the 3d view.
        /// </summary>
        /// <param name="_iButton">Button index.</param>
        public override void OnMouseUp(int _iButton)
        {
            if (_iButton != miDragMouseButton)
            {
                return;
            }

            miDragMouseButton = -1;
            // The mouse is released only under the same setting that made OnMouseDown capture it.
            if (!(Renderer.Game as CraftStudioClient).Settings.Controls.DisableMouseCapture)
            {
                Renderer.Game.InputMgr.ReleaseMouse();
            }
            mbIsWheelDown = false;

            // Reset action to none
            mAction = CameraAction.None;
        }

        /// <summary>
        /// Called when the mouse wheel is moved inside the 3d view.
        /// </summary>
        /// <param name="_iDelta">Delta of scrolling operation.</param>
        public override void OnMouseWheel(int _iDelta)
        {
            // 120 per notch gives 1 unit per notch, and scrolling forward moves in. The result is
            // kept within 0–50.
            Distance -= _iDelta / 120f;

            // Alpha 2 keeps the pivot fully shown for 1/3 s before Update starts fading it.
            if (mfDistance > 1)
                mfPivotAlpha = 2;
        }

        /// <summary>
        /// Read input devices to perform camera updates.
        /// </summary>
        public override void HandleInput()
        {
            var client = Renderer.Game as CraftStudioClient;
            bool bShortcutKeyDown = Renderer.Game.InputMgr.IsShortcutKeyDown();

            // The ternary binds looser than ||, so the whole || chain is its condition. While
            // IsShortcutKeyDown reports true, a movement key is ignored unless it is bound to Left
            // or Right Control. That way a binding that itself trips the shortcut check can still
            // move the camera.
            mbIsMovingForward = !bShortcutKeyDown || client.Settings.Controls.CameraForwardKey == Keys.LeftControl || client.Settings.Controls.CameraForwardKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraForwardKey) : false;
            mbIsMovingBackward = !bShortcutKeyDown || client.Settings.Controls.CameraBackwardKey == Keys.LeftControl || client.Settings.Controls.CameraBackwardKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraBackwardKey) : false;
            mbIsStrafingLeft = !bShortcutKeyDown || client.Settings.Controls.CameraLeftKey == Keys.LeftControl || client.Settings.Controls.CameraLeftKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraLeftKey) : false;
            mbIsStrafingRight = !bShortcutKeyDown || client.Settings.Controls.CameraRightKey == Keys.LeftControl || client.Settings.Controls.CameraRightKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraRightKey) : false;
            mbIsMovingUpward = !bShortcutKeyDown || client.Settings.Controls.CameraUpKey == Keys.LeftControl || client.Settings.Controls.CameraUpKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraUpKey) : false;
            mbIsMovingDownward = !bShortcutKeyDown || client.Settings.Controls.CameraDownKey == Keys.LeftControl || client.Settings.Controls.CameraDownKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraDownKey) : false;

            // The rotation keys have no Control exemption, so any shortcut key being down blocks
            // them.
            mbRotate = !bShortcutKeyDown && Renderer.Game.InputMgr.KeyboardState.IsKeyDown(Keys.Add);
            mbInvertRotate = !bShortcutKeyDown && Renderer.Game.InputMgr.KeyboardState.IsKeyDown(Keys.Subtract);

            // Any held movement or rotation key makes IsMoving true, which keeps the pivot visible
            // in Update.
            mbIsMoving = mbIsMovingForward || mbIsMovingBackward || mbIsStrafingLeft || mbIsStrafingRight || mbIsMovingUpward || mbIsMovingDownward || mbRotate || mbInvertRotate;
        }

        /// <summary>
        /// Go to a given position without stabilizing.
        /// </summary>
        /// <param name="_position">Position to go.</param>
        public override void GoToPosition(Vector3 _position)
        {
            // Only the targets change, so Update glides there; call Stabilize to jump.
            Distance = DefaultCameraDistance;
            Offset = _position;
        }

        /// <summary>
        /// Draw the pivot axis if needed.
        /// </summary>
        public override void DrawHighlight()
        {
            // Update fades the pivot alpha at 3 per second from 2, taking 2/3 s in all. From 2
            // down to 1 it draws at 0.5 opacity, then it fades to 0.
            Renderer.SetColor(Color.White, 0.5f * Math.Min(mfPivotAlpha, 1f));
            Renderer.PushWorldMatrix(Matrix.CreateTranslation(mvLerpOffset));
            Renderer.ApplyEffect();
            (Renderer.Game as Game).GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, maNodeVertices, 0, 3);
            Renderer.PopWorldMatrix();
        }

        /// <summary>
        /// Update the camera.
        /// </summary>
        /// <param name="_fElapsedTime">Timestep.</param>
        public override void Update(float _fElapsedTime)
        {
            // Pivot visibility
            if ((mbIsWheelDown || mbIsMoving) && mfDistance > 1)
                mfPivotAlpha = 2;
            else if (mfPivotAlpha > 0f)
                mfPivotAlpha = Math.Max(0f, mfPivotAlpha - _fElapsedTime * 3f);

            // A quarter turn per second while Add or Subtract is held. Only the AngleY target
            // changes, so the lerp smooths the rotation.
            float fRotationSpeed = MathHelper.PiOver2;
            if (mbRotate)
            {
                AngleY += fRotationSpeed * _fElapsedTime;
            }
            if (mbInvertRotate)
            {
                AngleY -= fRotationSpeed * _fElapsedTime;
            }

            // Base transformation matrix
            Matrix matRotation = Matrix.CreateRotationX(mfLerpAngleX) * Matrix.CreateRotationY(mfLerpAngleY);

            // Get orientations
            Vector3 vForward = Vector3.Transform(Vector3.Forward, matRotation);
            // Movement uses the interpolated angles, so keys follow what is on screen.
            Vector3 vLeft = Vector3.Transform(Vector3.Left, matRotation);
            Vector3 vUp = Vector3.Up;

            // Move camera's pivot
            Vector3 vTranslation = Vector3.Zero;
            // Holding both opposite keys cancels out.
            if (mbIsMovingForward && !mbIsMovingBackward)
                vTranslation += vForward * ForwardMoveSpeed * _fElapsedTime;
            else if (mbIsMovingBackward && !mbIsMovingForward)
                vTranslation -= vForward * BackwardMoveSpeed * _fElapsedTime;

            if (mbIsStrafingLeft && !mbIsStrafingRight)
                vTranslation += vLeft * StrafeMoveSpeed * _fElapsedTime;
            else if (mbIsStrafingRight && !mbIsStrafingLeft)
                vTranslation -= vLeft * StrafeMoveSpeed * _fElapsedTime;

            // Vertical movement uses StrafeMoveSpeed and goes along world Up.
            if (mbIsMovingUpward && !mbIsMovingDownward)
                vTranslation += vUp * StrafeMoveSpeed * _fElapsedTime;
            else if (mbIsMovingDownward && !mbIsMovingUpward)
                vTranslation -= vUp * StrafeMoveSpeed * _fElapsedTime;

            // Make sure we won't translate for the next update
            mbIsMovingForward = mbIsMovingBackward = false;
            mbIsStrafingRight = mbIsStrafingLeft = false;
            mbIsMovingUpward = mbIsMovingDownward = false;

            Offset += vTranslation;

            // Lerp angles
            float fLerpCoef = Math.Min(1f, _fElapsedTime * 15f);
            mfLerpAngleX = MathHelper.Lerp(mfLerpAngleX, AngleX, fLerpCoef);
            mfLerpAngleY = MathHelper.Lerp(mfLerpAngleY, AngleY, fLerpCoef);

            // Lerp distance
            mfLerpDistance = MathHelper.Lerp(mfLerpDistance, Distance, fLerpCoef);

            // Lerp offset
            mvLerpOffset = Vector3.Lerp(mvLerpOffset, Offset, fLerpCoef);

            // Calculate camera spatial properties
            Matrix matCamera = Matrix.CreateRotationX(mfLerpAngleX) * Matrix.CreateRotationY(mfLerpAngleY);
            Orientation = Quaternion.CreateFromRotationMatrix(matCamera);
            // The camera sits mfLerpDistance along the rotated +Z from the pivot. Forward is -Z,
            // so it looks toward the pivot.
            Position = mvLerpOffset + Vector3.Transform(new Vector3(0, 0, mfLerpDistance), matCamera);
        }

        #endregion
    }
}
