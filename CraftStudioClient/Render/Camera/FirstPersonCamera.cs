/*
 * Moves a free-flying editor camera from keyboard and mouse input, easing position and look angles
 * toward target values. HandleInput turns the configured movement keys into per-frame flags. Mouse
 * handlers change the target angles by dragging or the target position by panning. Update turns
 * the flags into an offset of the target and clears them. It then eases Position and the smoothed
 * angles toward their targets and rebuilds Orientation from the smoothed pitch and yaw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;

namespace CraftStudio.Render.Camera
{
    internal class FirstPersonCamera : BaseControllableCamera
    {
        #region NestedTypes

        protected enum CameraAction
        {
            None,
            Dragging,
            Panning
        }

        #endregion

        #region Properties

        public float AngleX
        {
            get { return mfAngleX; }
            set
            {
                // Pitch is clamped to a quarter turn either way so the view cannot flip over the
                // vertical.
                mfAngleX = MathHelper.Clamp(value, -MathHelper.PiOver2, MathHelper.PiOver2);
            }
        }

        public override bool IsMoving {  get { return mbIsMoving; } }

        #endregion

        #region Variables

        protected CameraAction mAction;

        private const float MovingFastMultiplier = 3.0f;

        /// <summary>
        /// Position eases toward this in Update; panning and key movement change only this target.
        /// </summary>
        private Vector3 mvTargetPosition;

        /// <summary>
        /// Button that started the current drag or pan, or -1 when none, so OnMouseUp ignores
        /// releases of other buttons.
        /// </summary>
        private int miDragMouseButton = -1;

        #region Look angles

        private float mfAngleX;
        public float AngleY;

        /// <summary>
        /// Smoothed pitch and yaw that Update eases toward mfAngleX and AngleY; the view and
        /// movement directions use these.
        /// </summary>
        private float mfLerpAngleX;
        private float mfLerpAngleY;

        #endregion

        #region Moving flags

        public float ForwardMoveSpeed = 10.0f;
        public float BackwardMoveSpeed = 10.0f;
        public float StrafeMoveSpeed = 10.0f;

        private bool mbIsMovingForward;
        private bool mbIsMovingBackward;
        private bool mbIsStrafingLeft;
        private bool mbIsStrafingRight;
        private bool mbIsMovingUpward;
        private bool mbIsMovingDownward;
        private bool mbIsMovingFast;
        /// <summary>
        /// Set by HandleInput from the movement flags and not cleared by Update, so IsMoving
        /// reflects the last HandleInput.
        /// </summary>
        private bool mbIsMoving;

        #endregion

        private Vector2 mvPreviousMouse;

        #endregion

        #region Methods

        public FirstPersonCamera(Renderer _renderer, Vector3 _vPosition)
            : base(_renderer)
        {
            // Setting both the position and its target keeps the camera from gliding in from
            // elsewhere on its first update.
            Position = _vPosition;
            mvTargetPosition = _vPosition;
        }

        /// <summary>
        /// The target position, position and target angles go to zero; the smoothed angles are left
        /// for Update to ease back toward zero.
        /// </summary>
        public override void Reset()
        {
            mvTargetPosition = Vector3.Zero;
            Position = Vector3.
                Zero;
            AngleX = 0.0f;
            AngleY = 0.0f;
        }

        /// <summary>
        /// Jumps straight to the targets, skipping the easing that Update would spread over several
        /// frames.
        /// </summary>
        public void Stabilize()
        {
            Position = mvTargetPosition;
            mfLerpAngleX = mfAngleX;
            mfLerpAngleY = AngleY;
        }

        #region Input handling

        public override void OnMouseMove()
        {
            Vector2 vCurrentMouse;

            // With capture on, the delta comes from consecutive input states; with capture off,
            // from the position stored at the previous call or at mouse down.
            if (!((CraftStudioClient) Renderer.Game).Settings.Controls.DisableMouseCapture)
            {
                var mouseState = Renderer.Game.InputMgr.MouseState;
                vCurrentMouse = new Vector2(mouseState.X - Renderer.Game.InputMgr.PreviousMouseState.X,
                    (Renderer.Game.InputMgr.MouseState.Y - Renderer.Game.InputMgr.PreviousMouseState.Y));
            }
            else
            {
                var mouseState = Renderer.Game.InputMgr.MouseState;
                vCurrentMouse = new Vector2(mouseState.X - mvPreviousMouse.X,
                    Renderer.Game.InputMgr.MouseState.Y - mvPreviousMouse.Y);
                mvPreviousMouse = new Vector2(Renderer.Game.InputMgr.MouseState.X,
                    Renderer.Game.InputMgr.MouseState.Y);
            }

            switch (mAction)
            {
                case CameraAction.Dragging:
                // Each pixel turns a quarter of a degree: a 4-pixel move changes the angle by
                // ToRadians(4)/4, one degree. Vertical motion drives pitch, horizontal motion yaw.
                AngleX -= MathHelper.ToRadians(vCurrentMouse.Y) / 4.0f;
                AngleY -= MathHelper.ToRadians(vCurrentMouse.X) / 4.0f;
                break;

                case CameraAction.Panning:
                {
                    // Panning moves the target along the smoothed yaw's X axis and world up at one
                    // unit per 50 pixels: a delta of (50, 0) moves it one unit along the negative
                    // rotated X axis, and a Y delta of 50 raises it one unit.
                    var mRot = Matrix.CreateRotationY(mfLerpAngleY);

                    var mvLook = Vector3.Transform(new Vector3(1.0f, 0.0f, 0.0f), mRot);
                    var mvUp = new Vector3(0.0f, 1.0f, 0.0f);

                    mvTargetPosition -= vCurrentMouse.X * mvLook / 50.0f - vCurrentMouse.Y * mvUp / 50.0f;
                }
                break;
            }
        }

        public override void OnMouseDown(int _iButton)
        {
            bool bUseAltKey = Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt)
                || Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);

            // Only button 1, or the primary button with Alt held, can start an action; button 1
            // with Alt pans, and every other accepted case drags.
            if (_iButton != 1 && (!bUseAltKey || _iButton != Renderer.Game.InputMgr.PrimaryMouseButton))
            {
                return;
            }

            // A press during an ongoing action is ignored so the first button keeps control.
            if (mAction != CameraAction.None)
            {
                return;
            }

            miDragMouseButton = _iButton;

            if (bUseAltKey && _iButton == 1)
            {
                mAction = CameraAction.Panning;
            }
            else
            {
                mAction = CameraAction.Dragging;
            }

            // Captured mode reads deltas from the input manager; otherwise the start position is
            // stored for OnMouseMove.
            if (!((CraftStudioClient) Renderer.Game).Settings.Controls.DisableMouseCapture)
            {
                Renderer.Game.InputMgr.CaptureMouse();
            }
            else
            {
                mvPreviousMouse = new Vector2(Renderer.Game.InputMgr.MouseState.X,
                    Renderer.Game.InputMgr.MouseState.Y);
            }
        }

        public override void OnMouseUp(int _iButton)
        {
            if (_iButton != miDragMouseButton)
            {
                return;
            }

            miDragMouseButton = -1;

            if (!((CraftStudioClient) Renderer.Game).Settings.Controls.DisableMouseCapture)
            {
                Renderer.Game.InputMgr.ReleaseMouse();
            }

            mAction = CameraAction.None;
        }

        public override void OnMouseWheel(int _iDelta)
        {
            return;
        }

        public override void HandleInput()
        {
            var client = (CraftStudioClient)Renderer.Game;
            var shortcutDown = Renderer.Game.InputMgr.IsShortcutKeyDown();
            // Each flag takes its key's state only when no shortcut modifier is held or the key
            // itself is a Control key; otherwise it is false, so shortcut combinations do not also
            // move the camera.
            mbIsMovingForward = !shortcutDown || client.Settings.Controls.CameraForwardKey == Keys.LeftControl || client.Settings.Controls.CameraForwardKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraForwardKey) : false;
            mbIsMovingBackward = !shortcutDown || client.Settings.Controls.CameraBackwardKey == Keys.LeftControl || client.Settings.Controls.CameraBackwardKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraBackwardKey) : false;
            mbIsStrafingLeft = !shortcutDown || client.Settings.Controls.CameraLeftKey == Keys.LeftControl || client.Settings.Controls.CameraLeftKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraLeftKey) : false;
            mbIsStrafingRight = !shortcutDown || client.Settings.Controls.CameraRightKey == Keys.LeftControl || client.Settings.Controls.CameraRightKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraRightKey) : false;
            mbIsMovingUpward = !shortcutDown || client.Settings.Controls.CameraUpKey == Keys.LeftControl || client.Settings.Controls.CameraUpKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraUpKey) : false;
            mbIsMovingDownward = !shortcutDown || client.Settings.Controls.CameraDownKey == Keys.LeftControl || client.Settings.Controls.CameraDownKey == Keys.RightControl ? Renderer.Game.InputMgr.KeyboardState.Native.IsKeyDown(client.Settings.Controls.CameraDownKey) : false;

            mbIsMoving = mbIsMovingForward || mbIsMovingBackward || mbIsStrafingLeft || mbIsStrafingRight
                         || mbIsMovingUpward || mbIsMovingDownward;

            // Caps Lock being locked, not merely held, triples every movement speed.
            mbIsMovingFast = (System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.CapsLock));
        }

        public override void GoToPosition(Vector3 _position)
        {
            // The target sits 10 units behind the point along the current facing, so the point
            // ends up in front of the camera.
            mvTargetPosition = _position - Vector3.Transform(Vector3.Forward, Orientation) * 10;

            // Targets within 5 units are taken at once; farther ones are eased toward by Update.
            if (Vector3.Distance(mvTargetPosition, Position) < 5.0f)
            {
                Position = mvTargetPosition;
            }
        }

        #endregion

        public override void Update(float _fElapsedTime)
        {
            // Only the smoothed yaw is used, so forward and left stay horizontal whatever the
            // pitch; vertical moves use world up and StrafeMoveSpeed.
            Matrix mRot = Matrix.CreateRotationY(mfLerpAngleY);

            var mvForward = Vector3.Transform (Vector3.Forward, mRot);
            var mvLeft = Vector3.Transform (Vector3.Left, mRot);
            var mvUp = Vector3.Up;
            var mvOffset = Vector3.Zero;

            // Opposite keys held together cancel out. At speed 10 and a 1/60 s frame the step is
            // about 0.167 units, or 0.5 with Caps Lock locked.
            if (mbIsMovingForward && !mbIsMovingBackward)
            {
                mvOffset += mvForward * ForwardMoveSpeed * _fElapsedTime * (mbIsMovingFast ? MovingFastMultiplier : 1.0f);
            }
            else if (mbIsMovingBackward && !mbIsMovingForward)
            {
                mvOffset -= mvForward * BackwardMoveSpeed * _fElapsedTime * (mbIsMovingFast ? MovingFastMultiplier : 1.0f);
            }

            if (mbIsStrafingLeft && !mbIsStrafingRight)
            {
                mvOffset += mvLeft * StrafeMoveSpeed * _fElapsedTime * (mbIsMovingFast ? MovingFastMultiplier : 1.0f);
            }
            else if (mbIsStrafingRight && !mbIsStrafingLeft)
            {
                mvOffset -= mvLeft * StrafeMoveSpeed * _fElapsedTime * (mbIsMovingFast ? MovingFastMultiplier : 1.0f);
            }

            if (mbIsMovingUpward && !mbIsMovingDownward)
            {
                mvOffset += mvUp * StrafeMoveSpeed * _fElapsedTime * (mbIsMovingFast ? MovingFastMultiplier : 1.0f);
            }
            else if (mbIsMovingDownward && !mbIsMovingUpward)
            {
                mvOffset -= mvUp * StrafeMoveSpeed * _fElapsedTime * (mbIsMovingFast ? MovingFastMultiplier : 1.0f);
            }

            mvTargetPosition += mvOffset;

            // Re-init moving flags to prevent them from staying up if the window loses
            // the focus.
            mbIsMovingForward = false;
            mbIsMovingBackward = false;
            mbIsStrafingLeft = false;
            mbIsStrafingRight = false;
            mbIsMovingUpward = false;
            mbIsMovingDownward = false;

            const float fInertia = 15.0f;

            // With inertia 15, a 1/60 s frame gives a factor of 0.25, closing a quarter of the
            // remaining gap; frames of 1/15 s or longer reach the target at once.
            float fLerpFactor = Math.Min(1, _fElapsedTime * fInertia);

            Position = Vector3.Lerp(Position, mvTargetPosition, fLerpFactor);
            mfLerpAngleX = MathHelper.Lerp(mfLerpAngleX, mfAngleX, fLerpFactor);
            mfLerpAngleY = MathHelper.Lerp(mfLerpAngleY, AngleY, fLerpFactor);

            // Pitch is applied before yaw, so the camera tilts about its own horizontal axis after
            // turning.
            var mTransform = Matrix.CreateRotationX(mfLerpAngleX) * Matrix.CreateRotationY(mfLerpAngleY);
            Orientation = Quaternion.CreateFromRotationMatrix(mTransform);
        }

        // http://stackoverflow.com/questions/9605556/how-to-project-a-point-onto-a-plane-in-3d
        private Vector3 ProjectPointOntoPlane(
            Vector3 point, Vector3 planeNormal, Vector3 anyPointOnThePlane)
        {
            var offset = point - anyPointOnThePlane;
            float dot = Vector3.Dot(offset, planeNormal);
            offset.Normalize();
            float projectedDistance = dot;
            return point - offset * projectedDistance;
        }

        #endregion
    }
}
