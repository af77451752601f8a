/*
 * Abstract widget for viewing a texture with panning and zooming. Input changes target offset and
 * scale fields, Update eases the damped copies toward them each frame, and drawing uses the damped
 * copies. Offsets are measured from the viewport centre. Draw must call SetupViewport before
 * DrawTexture so the texture's screen position is current. The class also offers helpers to read
 * and write texture pixels, and a null texture makes drawing and most input do nothing.
 */
using System;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;

namespace CraftStudio.Project
{
    abstract class TextureViewport : NuclearWinter.UI.CustomViewport
    {
        private enum TextureAction
        {
            None,
            Drag,
        } // TextureAction

        protected Texture2D mTexture = null;
        private Texture2D mAlphaBackdrop;
        protected UIManager mManager;
        private TextureAction mAction = TextureAction.None;
        private int miDragMouseButton = -1;

        /// <summary>
        /// Half the graphics viewport size, which is the screen point offsets are measured from. It
        /// is refreshed on each draw.
        /// </summary>
        protected Vector2 mvViewportOffset;
        /// <summary>
        /// Screen position of the texture's top-left corner under the damped offset and scale.
        /// </summary>
        protected Vector2 mvTexturePosition;
        protected Vector2 mvOffset;
        protected Vector2 mvLerpOffset; // used for damping
        protected float mfScale;
        protected float mfLerpScale; // used for damping
        protected bool mbIsMouseInside { get; private set; }
        protected Point mPreviousPoint { get; private set; }

        public TextureViewport(NuclearWinter.UI.Screen _screen, UIManager _manager)
            : base(_screen)
        {
            mManager = _manager;
            mAlphaBackdrop = _manager.Content.Load<Texture2D>("Sprites/AlphaBackdrop");

            mfScale = 1f;
            mfLerpScale = 1f;
            mvOffset = Vector2.Zero;
        }

        /// <summary>
        /// Cancels any pan. The shift keeps the top-left corner in place. For a 32-wide texture
        /// replaced by a 64-wide one at scale 2, the shift is 16 and the offset grows by 32. The
        /// left edge stays at centre + offset - 32.
        /// </summary>
        public virtual void ReplaceTexture(Texture2D _texture)
        {
            mAction = TextureAction.None;
            if (mTexture != null && _texture != null)
            {
                // shift view so texture doesn't jump because of different size
                Vector2 vTextureSizeShift = new Vector2(_texture.Width / 2 - mTexture.Width / 2, _texture.Height / 2 - mTexture.Height / 2);
                mvOffset += vTextureSizeShift * mfScale;
                mvLerpOffset += vTextureSizeShift * mfLerpScale;
            }
            mTexture = _texture;
        }

        public void CopyViewSetup(TextureViewport _viewport)
        {
            mvViewportOffset = _viewport.mvViewportOffset;
            mvTexturePosition = _viewport.mvTexturePosition;
            mvOffset = _viewport.mvOffset;
            mvLerpOffset = _viewport.mvLerpOffset;
            mfScale = _viewport.mfScale;
            mfLerpScale = _viewport.mfLerpScale;
        }

        public override void Update(float _fElapsedTime)
        {
            if (mTexture == null)
                return;
            const float fLerpCoef = 15.0f;
            // At 60 frames per second the factor is about 0.25, so each frame closes a quarter of
            // the gap. Long frames are capped at 1 and snap.
            float fDelta = Math.Min(1.0f, _fElapsedTime * fLerpCoef);
            mfLerpScale = MathHelper.Lerp(mfLerpScale, mfScale, fDelta);
            // The target is clamped every frame because the viewport size can change.
            Vector2 vTarget = ClampToViewport(mvOffset);
            mvLerpOffset = Vector2.Lerp(mvLerpOffset, vTarget, fDelta);
            // Snaps when within a pixel so the easing ends instead of creeping forever.
            if (Vector2.Distance(mvLerpOffset, vTarget) < 1f)
                mvLerpOffset = vTarget;
        }

        protected void SetupViewport()
        {
            mvViewportOffset = new Vector2(mManager.Game.GraphicsDevice.Viewport.Width, mManager.Game.GraphicsDevice.Viewport.Height) / 2f;
            // Width / 2 is integer division before scaling, so odd sizes round down.
            mvTexturePosition = new Vector2(
                mvViewportOffset.X + mvLerpOffset.X - mTexture.Width / 2 * mfLerpScale,
                mvViewportOffset.Y + mvLerpOffset.Y - mTexture.Height / 2 * mfLerpScale
            );
        }

        protected virtual void DrawTexture()
        {
            mManager.Game.SpriteBatch.Draw(mManager.Game.WhitePixelTex, new Rectangle(0, 0, mManager.Game.GraphicsDevice.Viewport.Width, mManager.Game.GraphicsDevice.Viewport.Height), Color.Black * 0.1f);
            // The source rectangle has the destination's size and is shifted by the screen
            // position modulo 64. The PointWrap sampler set in Draw repeats the backdrop to fill
            // it.
            mManager.Game.SpriteBatch.Draw(mAlphaBackdrop, new Rectangle((int)mvTexturePosition.X, (int)mvTexturePosition.Y, (int)(mTexture.Width * mfLerpScale), (int)(mTexture.Height * mfLerpScale)), new Rectangle((int)mvTexturePosition.X % 64, (int)mvTexturePosition.Y % 64, (int)(mTexture.Width * mfLerpScale), (int)(mTexture.Height * mfLerpScale)), Color.White);
            // The origin at the texture centre places the texture's middle at viewport centre plus
            // damped offset.
            mManager.Game.SpriteBatch.Draw(mTexture, mvViewportOffset + mvLerpOffset, null, Color.White, 0f, new Vector2(mTexture.Width, mTexture.Height) / 2f, mfLerpScale, SpriteEffects.None, 0f);
        }

        public override void Draw()
        {
            if (mTexture == null)
                return;
            BeginDraw();
            SetupViewport();
            mManager.Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointWrap, null, null);
            DrawTexture();
            mManager.Game.SpriteBatch.End();
            EndDraw();
        }

        /// <summary>
        /// Inverse of the placement, using target values. Viewport centre (400,300), offset 0,
        /// scale 2 and a 64x64 texture map point (432,300) to (48,32). The cast truncates toward
        /// zero, so points up to one pixel left of or above the texture still map to 0.
        /// </summary>
        protected Point TransformPointViewportToTexture(Point _point)
        {
            Vector2 v = new Vector2(_point.X, _point.Y);
            v -= (mvViewportOffset + mvOffset);
            v /= mfScale;
            v += new Vector2(mTexture.Width, mTexture.Height) / 2f;
            return new Point((int)v.X, (int)v.Y);
        }

        public void SetPixelRect(Rectangle _rect, Color _color)
        {
            if (mTexture == null)
                return;
            // Fills the rectangle with one colour and replaces pixels without merging.
            Color[] aColors = new Color[_rect.Width * _rect.Height];
            for (int i = 0; i < aColors.Length; i++)
                aColors[i] = _color;
            SetPixelDataRect(_rect, aColors, false);
        }

        /// <summary>
        /// The colour array must hold at least width times height entries. There is no null check
        /// on the texture here.
        /// </summary>
        public void SetPixelDataRect(Rectangle _rect, Color[] _aColors, bool _bMergeAlpha)
        {
            if (_bMergeAlpha)
            {
                Color[] aColors = new Color[_aColors.Length];
                mTexture.GetData(0, _rect, aColors, 0, aColors.Length);
                for (int i = 0; i < aColors.Length; i++)
                {
                    // Any nonzero alpha replaces the old pixel outright. Partly transparent
                    // colours are not blended.
                    if (_aColors[i].A > 0)
                        aColors[i] = _aColors[i];
                }
                mTexture.SetData(0, _rect, aColors, 0, _aColors.Length);
            }
            else
                mTexture.SetData(0, _rect, _aColors, 0, _aColors.Length);
        }

        public Color GetPixel(Point _point)
        {
            // Magenta stands for "no texture" to callers.
            if (mTexture == null)
                return Color.Magenta;
            Rectangle rect = new Rectangle(_point.X, _point.Y, 1, 1);
            Color[] aColors = new Color[1];
            mTexture.GetData(0, rect, aColors, 0, 1);
            return aColors[0];
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            mbIsMouseInside = true;
            mPreviousPoint = TransformPointScreenToWidget(_hitPoint);
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if (mTexture == null)
                return;
            Point mousePosition = TransformPointScreenToWidget(_hitPoint);
            switch (mAction)
            {
                case TextureAction.Drag:
                    // Pans the target offset by the raw mouse delta; Update smooths the visible
                    // motion.
                    mvOffset += new Vector2(mousePosition.X - mPreviousPoint.X, mousePosition.Y - mPreviousPoint.Y);
                    break;
            } // end switch

            // Updated on every move so the next delta is relative to this position.
            mPreviousPoint = mousePosition;
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            mbIsMouseInside = false;
        }

        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            // Focus is taken even when there is no texture.
            Screen.Focus(this);
            if (mTexture == null)
                return true;
            if (mAction != TextureAction.None)
                return true;
            mPreviousPoint = TransformPointScreenToWidget(_hitPoint);
            bool bAlt = mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt) || mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);
            if (_iButton == mManager.Game.InputMgr.PrimaryMouseButton)
            {
                if (bAlt)
                {
                    // The primary button pans only while Alt is held, which leaves plain primary
                    // clicks to subclasses.
                    mAction = TextureAction.Drag;
                    miDragMouseButton = mManager.Game.InputMgr.PrimaryMouseButton;
                }
            }
            else if (_iButton == 1)
            {
                // Button 1 pans with no modifier.
                mAction = TextureAction.Drag;
                miDragMouseButton = 1;
            }
            return true;
        }

        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if (mTexture == null)
                return;
            switch (mAction)
            {
                case TextureAction.Drag:
                    {
                        // Only releasing the button that started the pan ends it, and the offset
                        // is then clamped.
                        if (_iButton == miDragMouseButton)
                        {
                            mAction = TextureAction.None;
                            miDragMouseButton = -1;
                            mvOffset = ClampToViewport(mvOffset);
                        }
                        break;
                    }
            }
        }

        protected override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            if (mTexture == null)
                return;

            if (mAction != TextureAction.None)
                return;

            Point mousePosition = TransformPointScreenToWidget(_hitPoint);

            // Each wheel notch halves or doubles the scale, within 0.25 to 32.
            float fNewScale = MathHelper.Clamp(mfScale * (_iDelta < 0 ? 0.5f : 2f), 0.25f, 32);
            // Zooms about the cursor. With the cursor 100 right of centre, offset 0 and scale
            // going from 1 to 2, the offset becomes (0-100)*2+100 = -100. The same texel stays
            // under the cursor.
            Vector2 vDistanceFromCenter = new Vector2(mousePosition.X, mousePosition.Y) - mvViewportOffset;
            mvOffset -= vDistanceFromCenter;
            mvOffset *= fNewScale / mfScale;
            mvOffset += vDistanceFromCenter;
            mfScale = fNewScale;
            mvOffset = ClampToViewport(mvOffset);
        }

        public void ZoomWithCursor(Point _hitPoint, float _fDelta)
        {
            if (mTexture == null)
                return;

            if (mAction != TextureAction.None)
                return;

            Point mousePosition = TransformPointScreenToWidget(_hitPoint);

            // Continuous zoom: the scale drops by delta/50, so a positive delta zooms out. A delta
            // of 25 at scale 1 gives 0.5.
            float fNewScale = Math.Min(32, Math.Max(mfScale - _fDelta / 50.0f, 0.25f));
            Vector2 vDistanceFromCenter = new Vector2(mousePosition.X, mousePosition.Y) - mvViewportOffset;
            mvOffset -= vDistanceFromCenter;
            mvOffset *= fNewScale / mfScale;
            mvOffset += vDistanceFromCenter;
            mfScale = fNewScale;
            mvOffset = ClampToViewport(mvOffset);
        }

        /// <summary>
        /// Keeps at least one scaled texel on screen. With centre 400, a 64-wide texture and scale
        /// 2, X is limited to ±462, so the left edge can reach 798 on an 800-wide view.
        /// </summary>
        private Vector2 ClampToViewport(Vector2 _vOffset)
        {
            _vOffset.X = MathHelper.Clamp(_vOffset.X, -mvViewportOffset.X - mTexture.Width / 2f * mfScale + mfScale, mvViewportOffset.X + mTexture.Width / 2f * mfScale - mfScale);
            _vOffset.Y = MathHelper.Clamp(_vOffset.Y, -mvViewportOffset.Y - mTexture.Height / 2f * mfScale + mfScale, mvViewportOffset.Y + mTexture.Height / 2f * mfScale - mfScale);
            return _vOffset;
        }

    } // TextureViewport
} // CraftStudio.Project
