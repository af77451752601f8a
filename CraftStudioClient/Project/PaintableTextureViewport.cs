/*
 * Lets the user paint, erase, eyedrop, select rectangles, move a floating selection, zoom by
 * dragging and exchange images with the Windows clipboard on a texture shown in a viewport. Mouse
 * positions are turned from screen into widget and then texture pixel coordinates, and the
 * handlers dispatch on the current tool and on mAction, which a mouse press sets and the release
 * of the same button clears. Each edit changes the displayed texture right away, and is also
 * passed to the subclass through OnPaint, with a rectangle and colour, or through OnPaintData,
 * with a rectangle and PNG bytes. A selection can be lifted into mFloatingTexture, dragged, and
 * later anchored, which writes its pixels back into the texture and discards it. Subclasses gate
 * edits through CanPaint and are told about tool, brush size and colour changes.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using NuclearWinter;
using NuclearWinter.UI;
using NuclearWinter.Xna;

using CraftStudioCommon;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Point = Microsoft.Xna.Framework.Point;

namespace CraftStudio.Project
{
    /// <summary>
    /// Subclasses decide through CanPaint whether edits are allowed and receive each committed
    /// change, while this class handles input, drawing and the floating layer.
    /// </summary>
    internal abstract class PaintableTextureViewport : TextureViewport
    {
        // Public constants
        public const byte MaxBrushSize = 32;

        // Last mouse position
        private Point? mLastClickedPixel;

        // Selection
        private Rectangle mSelectionRectangle;
        /// <summary>
        /// Grows by the elapsed time in every Update and never resets; DrawSelectionRect turns it
        /// into a step of the marching outline, advancing one step each 0.25 and cycling through 8.
        /// </summary>
        private float mfSelectionTimer;

        // Floating texture (e.g. selected)
        private Texture2D mFloatingTexture;
        /// <summary>
        /// Position and size of the floating pixels in texture pixel coordinates; the backing
        /// texture can be larger, so every read and draw uses only this width and height from its
        /// top-left.
        /// </summary>
        private Rectangle mFloatingTextureRectangle;

        // Current action
        protected PaintableTextureAction mAction = PaintableTextureAction.None;

        // Paint color (set by palette)
        public Color PaintColor = Color.White;

        // Paint tool (set by palette)
        private PaintableTexturePaintTool mPaintTool = PaintableTexturePaintTool.Pen;

        // Pen size
        public byte PaintBrushSize = 1;

        // Last painted position
        private Point mLastPaintedPoint = new Point(-1, -1);
        /// <summary>
        /// Texture-space drag anchor: it stays at the press point for rectangle selection, but
        /// MoveLayer moves it on every mouse move so each offset is only the step since the last
        /// event.
        /// </summary>
        protected Point mDragPoint;

        // Zoom focus
        private Point mZoomFocusPoint;
        /// <summary>
        /// Screen point of the previous zoom-drag event; its vertical change feeds ZoomWithCursor,
        /// while mZoomFocusPoint stays at the press point.
        /// </summary>
        private Point mLastZoomDragPoint;

        //
        // Public API
        //
        protected abstract bool CanPaint();
        protected abstract void OnPaintToolChanged();
        protected abstract void OnPaintBrushSizeChanged();
        protected abstract void OnPaintColorChanged();
        /// <summary>
        /// Receives the clipped rectangle and the full colour: PaintColor, or Transparent for
        /// erase, delete, cut and lifting a selection.
        /// </summary>
        protected abstract void OnPaint(Rectangle _targetRect, Color _color);
        /// <summary>
        /// Receives the rectangle where a floating layer was anchored and the PNG encoding of its
        /// unscaled pixels.
        /// </summary>
        protected abstract void OnPaintData(Rectangle _targetRect, byte[] _pngData);

        /// <summary>
        /// Setting this does not call OnPaintToolChanged; every caller in this class calls it right
        /// after.
        /// </summary>
        public PaintableTexturePaintTool PaintTool
        {
            get { return mPaintTool; }
            set
            {
                mPaintTool = value;
                // The cursor is reset first so each tool starts from the arrow, and only rectangle
                // selection replaces it, when the mouse is over the widget.
                this.mManager.Game.SetCursor(MouseCursor.Arrow);
                switch (mPaintTool)
                {
                    case PaintableTexturePaintTool.Pen:
                    case PaintableTexturePaintTool.Eraser:
                        // ClearSelection anchors any floating layer before it empties the
                        // selection.
                        ClearSelection();
                        break;
                    case PaintableTexturePaintTool.RectangleSelection:
                        if (mbIsMouseInside)
                            this.mManager.Game.SetCursor(MouseCursor.Pen);
                        // The floating layer is written back, but the current selection rectangle
                        // is kept.
                        AnchorFloatingTexture();
                        break;
                }
            }
        }

        // True if we are currently in line mode
        public bool LineMode
        {
            get
            {
                // True only once a pixel has been recorded, by a primary release after painting or
                // by an earlier line click, and while either Shift key is held.
                return mLastClickedPixel.HasValue && (this.mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftShift) ||
                                                      this.mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightShift));
            }
        }

        public PaintableTextureViewport(Screen _screen, UIManager _manager) : base(_screen, _manager)
        {
        }

        public override void ReplaceTexture(Texture2D _texture)
        {
            // Any drag or stroke in progress ends, and the next PaintAt is not skipped as a
            // repeat.
            mAction = PaintableTextureAction.None;
            mLastPaintedPoint = new Point(-1, -1);
            // The floating layer is dropped without being written into either texture.
            mFloatingTexture = null;

            base.ReplaceTexture(_texture);
        }

        /// <summary>
        /// Draws a square brush outline, plus a line preview in line mode, only for Pen and Eraser,
        /// only while idle with the mouse inside, and not while Alt is held.
        /// </summary>
        protected void DrawBrushOverlay()
        {
            if (!CanPaint())
                return;

            switch (PaintTool)
            {
                case PaintableTexturePaintTool.Pen:
                case PaintableTexturePaintTool.Eraser:
                    bool bInvert = this.mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt) ||
                                   this.mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);
                    if (mAction == PaintableTextureAction.None && mbIsMouseInside && !bInvert)
                    {
                        // Texture pixel under mPreviousPoint, the point the outline and the line
                        // preview are built around.
                        var pt = TransformPointViewportToTexture(mPreviousPoint);

                        if (this.LineMode)
                        {
                            // Adding 0.5 aims at pixel centres, so the preview runs from the
                            // centre of the last clicked pixel to the centre of the hovered one.
                            var pt1 = mvTexturePosition + new Vector2(mLastClickedPixel.Value.X + 0.5f, 
                                                                      mLastClickedPixel.Value.Y + 0.5f) * mfLerpScale;
                            var pt2 = mvTexturePosition + new Vector2(pt.X + 0.5f, pt.Y + 0.5f) * mfLerpScale;

                            this.mManager.Game.DrawLine(pt1, pt2, Color.Black, 1);

                            var angle = (float)Math.Atan2(pt2.Y - pt1.Y, pt2.X - pt1.X);
                            // Rotating the unit Y vector by the line's angle gives (-sin, cos), a
                            // unit vector at right angles to the line, so the white copy sits one
                            // screen pixel beside the black one and stays visible on light or dark
                            // texels.
                            var extra = Vector2.Transform(Vector2.UnitY, Matrix.CreateRotationZ(angle));

                            this.mManager.Game.DrawLine(pt1 + extra, pt2 + extra, Color.White, 1);
                        }

                        // Same centring as PaintAt: for size 3 at (10,10) the square spans pixels
                        // 9 to 11; for size 4 it spans 8 to 11, so even sizes reach one further up
                        // and left.
                        var start = new Point(pt.X - (PaintBrushSize / 2), pt.Y - (PaintBrushSize / 2));
                        var end = new Point(start.X + PaintBrushSize, start.Y + PaintBrushSize);

                        this.mManager.Game.DrawRect(mvTexturePosition + new Vector2(start.X, start.Y) * mfLerpScale,
                                                    mvTexturePosition + new Vector2(end.X, end.Y) * mfLerpScale,
                                                    Color.Black, 1);

                        // A white square inset by one screen pixel inside the black one.
                        this.mManager.Game.DrawRect(mvTexturePosition + new Vector2(start.X, start.Y) * mfLerpScale + Vector2.One,
                                                    mvTexturePosition + new Vector2(end.X, end.Y) * mfLerpScale - Vector2.One,
                                                    Color.White, 1);
                    }
                    break;
            }
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            mfSelectionTimer += _fElapsedTime;
        }

        /// <summary>
        /// Nothing is drawn until a texture is assigned.
        /// </summary>
        public override void Draw()
        {
            if (mTexture == null)
                return;

            this.BeginDraw();

            this.SetupViewport();

            // Immediate mode draws in call order, so the floating layer, the selection outline and
            // the brush overlay land on top of the texture; point sampling keeps texels as hard
            // squares at any zoom.
            this.mManager.Game.SpriteBatch.Begin(SpriteSortMode.Immediate, 
                                                 BlendState.AlphaBlend, SamplerState.PointWrap, null, null);

            DrawTexture();

            DrawBrushOverlay();

            this.mManager.Game.SpriteBatch.End();

            this.EndDraw();
        }

        protected override void DrawTexture()
        {
            base.DrawTexture();

            DrawFloatingTexture();

            DrawSelection();
        }

        protected void DrawFloatingTexture()
        {
            if (mFloatingTexture == null)
                return;

            // The origin is half the main texture's size, not the floating texture's, so the
            // top-left is placed at the same screen position TransformSelectionRect gives for the
            // rectangle's corner.
            var offset = new Vector2(mFloatingTextureRectangle.X, mFloatingTextureRectangle.Y) * mfLerpScale;

            // The source rectangle limits drawing to the used region, leaving out the padding of
            // the backing texture.
            this.mManager.Game.SpriteBatch.Draw(mFloatingTexture,
                                                mvViewportOffset + mvLerpOffset + offset,
                                                new Rectangle(0, 0, mFloatingTextureRectangle.Width, mFloatingTextureRectangle.Height),
                                                Color.White, 0, new Vector2(mTexture.Width, mTexture.Height) / 2,
                                                mfLerpScale, SpriteEffects.None, 0);

        }

        protected void DrawSelection()
        {
            // When a floating layer exists its outline replaces the selection outline; a selection
            // of zero width or height draws nothing.
            if (mFloatingTexture != null)
            {
                DrawSelectionRect(TransformSelectionRect(mFloatingTextureRectangle));
            }
            else if (mSelectionRectangle.Width > 0 && mSelectionRectangle.Height > 0)
            {
                DrawSelectionRect(TransformSelectionRect(mSelectionRectangle));
            }
        }

        private Rectangle TransformSelectionRect(Rectangle _rect)
        {
            // Example: a 16x16 texture at scale 4 and rect (2,3,5,5) gives pos = offset +
            // (-24,-20) and end = offset + (-4,0), so a 20x20 screen rectangle; midpoints round
            // away from zero.
            var pos = mvViewportOffset + mvLerpOffset + (new Vector2(_rect.Left, _rect.Top) - new Vector2(mTexture.Width, mTexture.Height) / 2f) * mfLerpScale;
            var end = mvViewportOffset + mvLerpOffset + (new Vector2(_rect.Right, _rect.Bottom) - new Vector2(mTexture.Width, mTexture.Height) / 2f) * mfLerpScale;

            return new Rectangle((int)Math.Round(pos.X, 0, MidpointRounding.AwayFromZero), 
                                 (int)Math.Round(pos.Y, 0, MidpointRounding.AwayFromZero), 
                                 (int)Math.Round(end.X - pos.X, 0, MidpointRounding.AwayFromZero), 
                                 (int)Math.Round(end.Y - pos.Y, 0, MidpointRounding.AwayFromZero));
        }

        private void DrawSelectionRect(Rectangle _rect)
        {
            // Example: timer 1.3 gives 5.2, truncated to 5, and 5 % 8 = 5; the source window
            // slides one texel per step, and the PointWrap sampler set in Draw tiles the selection
            // texture across wider edges.
            float selectionTile = (int)(mfSelectionTimer / 0.25f) % 8;

            this.mManager.Game.SpriteBatch.Draw(this.mManager.SelectionTex,
                new Rectangle(_rect.Left, _rect.Top, _rect.Width, 1), 
                new Rectangle((int)selectionTile, 0, _rect.Width, 1), 
                Color.White, 0, new Vector2(0.5f, 0.5f), SpriteEffects.None, 0);

            this.mManager.Game.SpriteBatch.Draw(this.mManager.SelectionTex,
                new Rectangle(_rect.Left, _rect.Bottom, _rect.Width, 1), 
                new Rectangle((int)selectionTile, 0, _rect.Width, 1), 
                Color.White, 0, new Vector2(0.5f, 0.5f), SpriteEffects.None, 0);

            // The vertical edges start further along the pattern by the width modulo 8, so the
            // dashes run on around the corner, e.g. step 5 on a width of 13 becomes 10.
            selectionTile = (int)selectionTile + (_rect.Width % 8);

            // left edge
            this.mManager.Game.SpriteBatch.Draw(this.mManager.SelectionTex,
                new Rectangle(_rect.Left, _rect.Top + 1, _rect.Height - 2, 1), 
                new Rectangle((int)selectionTile, 0, _rect.Height, 1), 
                Color.White, MathHelper.PiOver2, new Vector2(0.5f, 0.5f), SpriteEffects.None, 0);

            // right edge
            this.mManager.Game.SpriteBatch.Draw(this.mManager.SelectionTex,
                new Rectangle(_rect.Right, _rect.Top + 1, _rect.Height - 2, 1), 
                new Rectangle((int)selectionTile, 0, _rect.Height, 1), 
                Color.White, MathHelper.PiOver2, new Vector2(0.5f, 0.5f), SpriteEffects.None, 0);
        }

        /// <summary>
        /// Swaps two ints in place; LineAt uses it on Point fields passed by reference.
        /// </summary>
        private static void Swap(ref int foo, ref int bar)
        {
            var tmp = foo;
            foo = bar;
            bar = tmp;
        }

        /// <summary>
        /// Bresenham line: for a steep line x and y are swapped so the loop always advances one
        /// pixel along the longer axis, and the ends are ordered so x rises. Example (0,0) to
        /// (4,2): dx=4, dy=2, error starts at 2, and the pixels painted are (0,0), (1,0), (2,1),
        /// (3,1), (4,2). Both ends are painted through PaintAt, which skips a repeat of the last
        /// painted point.
        /// </summary>
        protected virtual void LineAt(Point _start, Point _end)
        {
            bool bSteep = Math.Abs(_end.Y - _start.Y) > Math.Abs(_end.X - _start.X);
            if (bSteep)
            {
                Swap(ref _start.X, ref _start.Y);
                Swap(ref _end.X, ref _end.Y);
            }

            if (_start.X > _end.X)
            {
                Swap(ref _start.X, ref _end.X);
                Swap(ref _start.Y, ref _end.Y);
            }

            int dx = _end.X - _start.X;
            int dy = Math.Abs(_end.Y - _start.Y);
            // Starting at half of dx places each y step halfway along a run instead of at its
            // start.
            int error = dx / 2;

            int iYStep = _start.Y < _end.Y ? 1 : -1;
            int iY = _start.Y;
            for (int iX = _start.X; iX <= _end.X; iX++)
            {
                // For steep lines the swapped coordinates are swapped back before painting.
                PaintAt(bSteep ? new Point(iY, iX) : new Point(iX, iY));

                error -= dy;
                if (error < 0)
                {
                    iY += iYStep;
                    error += dx;
                }
            }
        }

        /// <summary>
        /// Returns false without a texture, when CanPaint refuses, when the point repeats the last
        /// painted one or when the brush lies entirely off the texture.
        /// </summary>
        protected virtual bool PaintAt(Point _targetPoint)
        {
            if (mTexture == null || !CanPaint())
                return false;

            if (_targetPoint != mLastPaintedPoint)
            {
                var brushStart = new Point(_targetPoint.X - (PaintBrushSize / 2), _targetPoint.Y - (PaintBrushSize / 2));
                // The brush square is clipped to the texture. Example on 16 wide, size 4 at x=1:
                // start -1, X=0, width = min(16, 4 - 1) = 3; at x=15: start 13, width = min(3, 4)
                // = 3; at x=-10 the width is negative and nothing is painted.
                var brushRect = new Rectangle(Math.Max(0, brushStart.X), Math.Max(0, brushStart.Y), 1, 1);
                brushRect.Width = Math.Min(mTexture.Width - brushRect.X, PaintBrushSize + (brushStart.X - brushRect.X));
                brushRect.Height = Math.Min(mTexture.Height - brushRect.Y, PaintBrushSize + (brushStart.Y - brushRect.Y));

                if (brushRect.Width > 0 && brushRect.Height > 0)
                {
                    // The displayed texture gets a weaker colour, PaintColor scaled by 0.5 or for
                    // the eraser the pixel under the brush scaled by 0.2, while OnPaint receives
                    // the full PaintColor or Transparent.
                    Color color = PaintColor * 0.5f;

                    if (this.PaintTool == PaintableTexturePaintTool.Eraser)
                    {
                        // Clamping keeps the GetPixel read inside the texture when the brush
                        // centre is off the edge but part of the square overlaps.
                        var clippedPoint = new Point(Math.Max(0, Math.Min(mTexture.Width - 1, _targetPoint.X)),
                                                     Math.Max(0, Math.Min(mTexture.Height - 1, _targetPoint.Y)));
                        color = GetPixel(clippedPoint) * 0.2f;
                    }

                    SetPixelRect(brushRect, color);

                    this.OnPaint(brushRect, PaintTool == PaintableTexturePaintTool.Eraser ? Color.Transparent : PaintColor);

                    // Updated only after a pixel rectangle was painted, so repeated move events
                    // over one texel don't repaint.
                    mLastPaintedPoint = _targetPoint;

                    return true;
                }
            }

            return false;
        }

        protected virtual void OnPaintToolMouseMove(Point _textureHitPoint, Point _hitPoint)
        {
            switch (mAction)
            {
                case PaintableTextureAction.Paint:
                    // Each move paints only the pixel under the cursor; positions between two move
                    // events are not joined.
                    this.PaintAt(_textureHitPoint);
                    break;

                case PaintableTextureAction.Drag:
                    switch (PaintTool)
                    {
                        case PaintableTexturePaintTool.RectangleSelection:
                            // Example: dragging from (10,10) to (4,7) gives (10,10,-6,-3), which
                            // the steps below turn into (4,7,6,3).
                            mSelectionRectangle = new Rectangle(mDragPoint.X, mDragPoint.Y, _textureHitPoint.X - mDragPoint.X, _textureHitPoint.Y - mDragPoint.Y);
                            if (mSelectionRectangle.Width < 0)
                            {
                                mSelectionRectangle.X += mSelectionRectangle.Width;
                                mSelectionRectangle.Width = -mSelectionRectangle.Width;
                            }
                            if (mSelectionRectangle.Height < 0)
                            {
                                mSelectionRectangle.Y += mSelectionRectangle.Height;
                                mSelectionRectangle.Height = -mSelectionRectangle.Height;
                            }
                            break;

                        case PaintableTexturePaintTool.MoveLayer:
                            if (mFloatingTexture != null)
                            {
                                // Moves the layer by the step since the previous event, e.g. from
                                // (5,5) to (7,4) shifts it by (2,-1).
                                mFloatingTextureRectangle.Offset(new Point(_textureHitPoint.X - mDragPoint.X, _textureHitPoint.Y - mDragPoint.Y));
                            }
                            mDragPoint = _textureHitPoint;
                            break;
                    }
                    break;

                case PaintableTextureAction.Zoom:
                    // Moving the mouse up gives a positive amount, moving it down a negative one.
                    ZoomWithCursor(mZoomFocusPoint, mLastZoomDragPoint.Y - _hitPoint.Y);
                    mLastZoomDragPoint = _hitPoint;
                    break;
            }

            // The move-layer cursor follows the mouse whether or not a drag is active: the move
            // cursor over the layer, the arrow elsewhere.
            if (PaintTool == PaintableTexturePaintTool.MoveLayer)
            {
                if (mFloatingTexture != null)
                {
                    mManager.Game.SetCursor(mFloatingTextureRectangle.Contains(_textureHitPoint) ? MouseCursor.SizeAll : MouseCursor.Arrow);
                }
            }
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if (mTexture == null)
                return;

            var widgetPoint = TransformPointScreenToWidget(_hitPoint);
            var texturePoint = TransformPointViewportToTexture(widgetPoint);

            // Tool handling runs before the base handler is given the move.
            OnPaintToolMouseMove(texturePoint, _hitPoint);

            base.OnMouseMove(_hitPoint);
        }

        /// <summary>
        /// Pen and Eraser paint with the primary button and eyedrop with the secondary one;
        /// rectangle selection starts a drag; MoveLayer drags, lifts or anchors the floating layer.
        /// </summary>
        protected virtual void OnPaintToolMouseDown(Point _textureHitPoint, int _iButton)
        {
            switch (PaintTool)
            {
                case PaintableTexturePaintTool.Pen:
                case PaintableTexturePaintTool.Eraser:
                    if (_iButton == this.mManager.Game.InputMgr.PrimaryMouseButton)
                    {
                        if (!LineMode)
                        {
                            mAction = PaintableTextureAction.Paint;
                            // Forgetting the last painted point makes the first pixel paint even
                            // if the previous stroke ended on it.
                            mLastPaintedPoint = new Point(-1, -1);
                            PaintAt(_textureHitPoint);
                        }
                        else
                        {
                            // LineMode has already checked that mLastClickedPixel has a value; the
                            // line is painted at once, mAction stays None, and the end becomes the
                            // start of the next Shift-click.
                            LineAt(mLastClickedPixel.Value, _textureHitPoint);
                            mLastClickedPixel = _textureHitPoint;
                        }
                    }
                    else if (_iButton == this.mManager.Game.InputMgr.SecondaryMouseButton)
                    {
                        // Eyedropping works only inside the texture: a fully transparent pixel
                        // switches to the eraser, any other pixel to the pen with that colour.
                        if (_textureHitPoint.X >= 0 && _textureHitPoint.Y >= 0 &&
                            _textureHitPoint.X < mTexture.Width && _textureHitPoint.Y < mTexture.Height)
                        {
                            Color pixel = GetPixel(_textureHitPoint);
                            if (pixel.A == 0)
                            {
                                PaintTool = PaintableTexturePaintTool.Eraser;
                                OnPaintToolChanged();
                            }
                            else
                            {
                                PaintTool = PaintableTexturePaintTool.Pen;
                                OnPaintToolChanged();

                                // The picked colour is made fully opaque.
                                pixel.A = byte.MaxValue;
                                PaintColor = pixel;
                                OnPaintColorChanged();
                            }
                        }
                    }
                    break;

                case PaintableTexturePaintTool.RectangleSelection:
                    if (_iButton == this.mManager.Game.InputMgr.PrimaryMouseButton)
                    {
                        mAction = PaintableTextureAction.Drag;
                        mDragPoint = _textureHitPoint;
                        // A zero-size rectangle at the press point; a click with no movement
                        // leaves nothing drawn.
                        mSelectionRectangle = new Rectangle(mDragPoint.X, mDragPoint.Y, 0, 0);
                    }
                    break;

                case PaintableTexturePaintTool.MoveLayer:
                    // Both moving and lifting need CanPaint, since lifting clears pixels and
                    // anchoring writes them.
                    if (_iButton == this.mManager.Game.InputMgr.PrimaryMouseButton && CanPaint())
                    {
                        if (mFloatingTexture != null)
                        {
                            // Rectangle.Contains counts the left and top edges but not the right
                            // and bottom ones.
                            if (mFloatingTextureRectangle.Contains(_textureHitPoint))
                            {
                                mAction = PaintableTextureAction.Drag;
                                mDragPoint = _textureHitPoint;
                            }
                            else
                            {
                                // Clicking outside the floating layer anchors it and starts no
                                // drag.
                                AnchorFloatingTexture();
                            }
                        }
                        else if (mSelectionRectangle.Contains(_textureHitPoint))
                        {
                            // The selection is lifted into a floating layer and dragged in the
                            // same press.
                            CreateFloatingTextureFromSelection();
                            mAction = PaintableTextureAction.Drag;
                            mDragPoint = _textureHitPoint;
                        }
                    }
                    break;
            }
        }

        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if (mTexture == null)
                return true;

            // A press of any button is ignored while an action is running, so a second button
            // cannot start another one.
            if (mAction != PaintableTextureAction.None)
                return true;

            base.OnMouseDown(_hitPoint, _iButton);

            var widgetPoint = TransformPointScreenToWidget(_hitPoint);
            var texturePoint = TransformPointViewportToTexture(widgetPoint);

            bool invert = this.mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt) ||
                          this.mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);

            // Alt with the secondary button starts a zoom drag around the press point.
            if (invert && _iButton == this.mManager.Game.InputMgr.SecondaryMouseButton)
            {
                mZoomFocusPoint = _hitPoint;
                mLastZoomDragPoint = _hitPoint;
                mAction = PaintableTextureAction.Zoom;
            }

            // With Alt held the tool ignores the press, so Alt with the primary button does
            // nothing here beyond the base handler.
            if (!invert)
                OnPaintToolMouseDown(texturePoint, _iButton);

            // The press is always reported as handled, even with no texture.
            return true;
        }

        /// <summary>
        /// Each action ends only on the release of the button that began it: primary for Paint and
        /// Drag, secondary for Zoom.
        /// </summary>
        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            base.OnMouseUp(_hitPoint, _iButton);

            if (mTexture == null)
                return;

            switch (mAction)
            {
                case PaintableTextureAction.Paint:
                    if (_iButton == this.mManager.Game.InputMgr.PrimaryMouseButton)
                    {
                        mAction = PaintableTextureAction.None;
                        var widgetPoint = TransformPointScreenToWidget(_hitPoint);
                        var texturePoint = TransformPointViewportToTexture(widgetPoint);
                        // The end of a stroke becomes the start point of a later Shift-click line.
                        mLastClickedPixel = texturePoint;
                    }
                    break;

                case PaintableTextureAction.Drag:
                    if (_iButton == this.mManager.Game.InputMgr.PrimaryMouseButton)
                    {
                        mAction = PaintableTextureAction.None;
                    }
                    break;

                case PaintableTextureAction.Zoom:
                    if (_iButton == this.mManager.Game.InputMgr.SecondaryMouseButton)
                    {
                        mAction = PaintableTextureAction.None;
                    }
                    break;
            }
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            // Entering shows the pen cursor for rectangle selection, and leaving always restores
            // the arrow.
            if (PaintTool == PaintableTexturePaintTool.RectangleSelection)
                this.mManager.Game.SetCursor(MouseCursor.Pen);

            base.OnMouseEnter(_hitPoint);
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            this.mManager.Game.SetCursor(MouseCursor.Arrow);

            base.OnMouseOut(_hitPoint);
        }

        protected override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            var ctrl = this.Screen.Game.InputMgr.IsShortcutKeyDown();
            if (ctrl)
            {
                // Each wheel event changes the size by one whatever its delta, kept within 1 to
                // 32; at 32 another step up gives min(32, 33) = 32.
                PaintBrushSize = (byte)Math.Max(1, Math.Min(MaxBrushSize, PaintBrushSize + Math.Sign(_iDelta)));
                OnPaintBrushSizeChanged();
            }
            else
            {
                // Without the shortcut key the base class handles the wheel.
                base.OnMouseWheel(_hitPoint, _iDelta);
            }
        }

        protected override void OnKeyPress(Keys _key)
        {
            // Keys are ignored while a mouse action is running.
            if (mAction != PaintableTextureAction.None)
                return;

            var ctrl = this.Screen.Game.InputMgr.IsShortcutKeyDown();
            var shift = this.mManager.Game.InputMgr.KeyboardState.IsKeyDown(Keys.LeftShift, true) ||
                        this.mManager.Game.InputMgr.KeyboardState.IsKeyDown(Keys.RightShift, true);

            if (ctrl)
            {
                if (_key == Keys.V)
                {
                    this.PasteFromClipboard();
                }
                else if (_key == Keys.C)
                {
                    this.CopyToClipboard();
                }
                else if (_key == Keys.X)
                {
                    this.CutToClipboard();
                }
                else if (_key == Keys.A)
                {
                    this.SelectAll();
                }
                else
                {
                    // Shortcut-key combinations not listed here, and any key with Shift held, go
                    // to the base class.
                    base.OnKeyPress(_key);
                }
            }
            else if (!shift)
            {
                if (_key == Keys.Delete)
                {
                    if (mFloatingTexture != null)
                    {
                        // The floating pixels are dropped; their source area was already cleared
                        // when they were lifted.
                        mFloatingTexture = null;
                    }
                    else if (mSelectionRectangle.Width > 0 && mSelectionRectangle.Height > 0)
                    {
                        // Clipping keeps the cleared area and the rectangle passed to OnPaint
                        // inside the texture.
                        mSelectionRectangle = mSelectionRectangle.Clip(new Rectangle(0, 0, mTexture.Width, mTexture.Height));
                        SetPixelRect(mSelectionRectangle, Color.Transparent);
                        OnPaint(mSelectionRectangle, Color.Transparent);
                        ClearSelection();
                    }
                }
                else if (_key == this.mManager.Game.Settings.Controls.PenKey)
                {
                    this.PaintTool = PaintableTexturePaintTool.Pen;
                    this.OnPaintToolChanged();
                }
                else if (_key == this.mManager.Game.Settings.Controls.EraserKey)
                {
                    this.PaintTool = PaintableTexturePaintTool.Eraser;
                    this.OnPaintToolChanged();
                }
                else if (_key == this.mManager.Game.Settings.Controls.RectangleSelectionKey)
                {
                    this.PaintTool = PaintableTexturePaintTool.RectangleSelection;
                    this.OnPaintToolChanged();
                }
                else if (_key == this.mManager.Game.Settings.Controls.MoveLayerKey)
                {
                    this.PaintTool = PaintableTexturePaintTool.MoveLayer;
                    this.OnPaintToolChanged();
                }
                else
                {
                    base.OnKeyPress(_key);
                }
            }
            else
            {
                base.OnKeyPress(_key);
            }
        }

        /// <summary>
        /// Switches to rectangle selection, which anchors any floating layer, then selects the
        /// whole texture.
        /// </summary>
        private void SelectAll()
        {
            this.PaintTool = PaintableTexturePaintTool.RectangleSelection;
            OnPaintToolChanged();

            AnchorFloatingTexture();

            mSelectionRectangle = new Rectangle(0, 0, mTexture.Width, mTexture.Height);
        }

        /// <summary>
        /// Anchoring comes first, so floating pixels are written before the selection is dropped.
        /// </summary>
        public void ClearSelection()
        {
            AnchorFloatingTexture();
            mSelectionRectangle = Rectangle.Empty;
        }

        private void CreateFloatingTextureFromSelection()
        {
            // A layer already floating is left as it is.
            if (mFloatingTexture != null)
                return;

            // Only the part of the selection inside the texture is lifted.
            var clipped = mSelectionRectangle.Clip(new Rectangle(0, 0, mTexture.Width, mTexture.Height));

            Color[] pixels = new Color[clipped.Width * clipped.Height];
            mTexture.GetData(0, clipped, pixels, 0, clipped.Width * clipped.Height);

            // The backing texture is sized with CeilPowerOfTwo of the clipped size and only its
            // top-left region is filled, so reads and draws use the rectangle's own width and
            // height.
            mFloatingTexture = new Texture2D(this.mManager.Game.GraphicsDevice, 
                                             clipped.Width.CeilPowerOfTwo(),
                                             clipped.Height.CeilPowerOfTwo());
            mFloatingTexture.SetData(0, new Rectangle(0, 0, clipped.Width, clipped.Height), pixels, 0, pixels.Length);

            // The source area is cleared in the displayed texture and the clearing is reported, so
            // the pixels now exist only in the floating layer.
            SetPixelRect(clipped, Color.Transparent);
            OnPaint(clipped, Color.Transparent);

            mFloatingTextureRectangle = clipped;

            // The floating rectangle takes over from the selection, so DrawSelection outlines the
            // layer instead.
            mSelectionRectangle = Rectangle.Empty;
        }

        /// <summary>
        /// Does nothing when CanPaint refuses, and then the layer stays floating; otherwise it
        /// always ends with no floating layer, even when the layer lies fully off the texture and
        /// nothing is written.
        /// </summary>
        private void AnchorFloatingTexture()
        {
            if (mFloatingTexture == null || !CanPaint())
                return;

            var clipped = mFloatingTextureRectangle.Clip(new Rectangle(0, 0, mTexture.Width, mTexture.Height));

            if (clipped.Width > 0 && clipped.Height > 0)
            {
                Color[] pixels = new Color[clipped.Width * clipped.Height];
                // The source region is shifted by how much clipping cut off. Example: a layer at
                // (-3,2) of size 8x8 on a 16x16 texture clips to (0,2,5,8) and reads (3,0,5,8)
                // from the layer.
                mFloatingTexture.GetData(0,
                                         new Rectangle(clipped.X - mFloatingTextureRectangle.X,
                                                       clipped.Y - mFloatingTextureRectangle.Y,
                                                       clipped.Width, clipped.Height),
                                         pixels, 0, clipped.Width * clipped.Height);

                using (var stream = new MemoryStream(100 * 1024))
                {
                    // The unscaled pixels are encoded and reported before the loop below halves
                    // them in place; swapping the order would report faded data.
                    WritePngFromColors(stream, pixels, clipped.Width, clipped.Height);
                    OnPaintData(clipped, stream.ToArray());
                }

                // The displayed copy gets each pixel scaled by 0.5, the same fading that PaintAt
                // uses for the pen.
                for (int i=0; i<pixels.Length; i++)
                {
                    pixels[i] *= 0.5f;
                }

                var pixels2 = new Color[clipped.Width * clipped.Height];
                mTexture.GetData(0, clipped, pixels2, 0, pixels.Length);

                for (int i=0; i<pixels.Length; i++)
                {
                    // Only pixels whose scaled alpha is above zero replace the texture; fully
                    // transparent layer pixels leave what lies under them.
                    if (pixels[i].A > 0)
                    {
                        pixels2[i] = pixels[i];
                    }
                }

                mTexture.SetData(0, clipped, pixels2, 0, pixels2.Length);
            }

            mFloatingTexture = null;
        }

        private void WritePngFromColors(Stream _stream, Color[] _aColors, int _iWidth, int _iHeight)
        {
            // The temporary texture is sized exactly, so the colour array must hold width times
            // height entries.
            var texture = new Texture2D(this.mManager.Game.GraphicsDevice, _iWidth, _iHeight);
            texture.SetData(_aColors);
            texture.SaveAsPng(_stream, _iWidth, _iHeight);
        }

        /// <summary>
        /// Tries three sources in turn: the first file of a file drop, then "PNG" data given as
        /// bytes or a MemoryStream, then a plain bitmap. Clipboard errors are caught and logged,
        /// and with no bitmap nothing changes.
        /// </summary>
        protected virtual void PasteFromClipboard()
        {
            if (!CanPaint())
                return;

            Bitmap bitmap = null;
            System.Windows.Forms.IDataObject dataObject = null;

            try
            {
                dataObject = System.Windows.Forms.Clipboard.GetDataObject();
            }
            catch { }

            if (dataObject != null)
            {
                bool hasObject = false;

                if (dataObject.GetDataPresent("FileName"))
                {
                    var filePaths = (string[])dataObject.GetData("FileName");
                    try
                    {
                        bitmap = (Bitmap)Bitmap.FromFile(filePaths[0], true);
                        hasObject = true;
                    }
                    catch
                    {
                        Console.WriteLine("Failed to paste with GetData(\"FileName\")");
                    }
                }

                if (!hasObject && dataObject.GetDataPresent("PNG", true))
                {
                    var obj = dataObject.GetData("PNG", true);
                    MemoryStream stream;
                    if (obj.GetType() == typeof(byte[]))
                        stream = new MemoryStream((byte[])obj);
                    else
                        stream = obj as System.IO.MemoryStream;

                    if (stream != null)
                    {
                        try
                        {
                            bitmap = new Bitmap(Bitmap.FromStream(stream, true));
                            stream.Dispose();
                            hasObject = true;
                        }
                        catch
                        {
                            Console.WriteLine("Failed to paste with GetData(\"PNG\")");
                        }
                    }
                }

                if (!hasObject)
                {
                    try
                    {
                        bitmap = (Bitmap)dataObject.GetData(System.Windows.Forms.DataFormats.Bitmap, true);
                    }
                    catch
                    {
                        Console.WriteLine("Failed to paste with GetData(Bitmap)");
                    }
                }
            }

            if (bitmap != null)
            {
                // Any floating layer is anchored and the selection cleared before the pasted image
                // takes its place.
                ClearSelection();

                // Each side is capped at 2048, e.g. a 3000x100 image keeps 2048x100, and the
                // redraw into the new bitmap cuts off the rest.
                int width = Math.Min(2048, bitmap.Width);
                int height = Math.Min(2048, bitmap.Height);

                // Update Pixel Format since we only keep Alpha from whatever we paste
                var bmp2 = new Bitmap(width.CeilPowerOfTwo(), height.CeilPowerOfTwo(), PixelFormat.Format32bppArgb);
                using (var gfx = System.Drawing.Graphics.FromImage(bmp2))
                {
                    gfx.DrawImage(bitmap, 0, 0);
                }
                bitmap = bmp2;

                // With Format32bppArgb each pixel is stored in memory as blue, green, red, alpha,
                // which is the byte order the loop below uses.
                var bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                                 ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                var bytes = new byte[bitmapData.Stride * bitmapData.Height];
                System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0, bytes, 0, bitmapData.Stride * bitmapData.Height);
                // The stride of a 32-bit bitmap is four bytes per pixel times the width, so this
                // covers every pixel.
                for (int i = 0; i < bitmapData.Stride * bitmapData.Height / 4; i++)
                {
                    byte a = bytes[i * 4 + 3];

                    if (a != byte.MaxValue)
                    {
                        // Colour channels are multiplied by alpha to give premultiplied colour,
                        // which XNA's AlphaBlend state expects, e.g. red 200 at alpha 128 becomes
                        // 25600 / 255 = 100.
                        bytes[i * 4] = (byte)((bytes[i * 4] * a) / byte.MaxValue);
                        bytes[i * 4 + 1] = (byte)((bytes[i * 4 + 1] * a) / byte.MaxValue);
                        bytes[i * 4 + 2] = (byte)((bytes[i * 4 + 2] * a) / byte.MaxValue);
                    }
                    else if (bytes[i * 4] == byte.MaxValue && bytes[i * 4 + 1] == byte.MinValue && bytes[i * 4 + 2] == byte.MaxValue)
                    {
                        // Pure magenta => transparent
                        // /!\ WARNING /!\ We support pure magenta because this is what GIMP and some other art apps write in the
                        // clipboard instead of actual alpha (even if the image has an alpha). We don't want to support the actual
                        // "alpha = 0" here because it's too easily generated. In fact, we *should* ignore the alpha channel for
                        // the sake of interoperability...
                        bytes[i * 4] = 0;
                        bytes[i * 4 + 1] = 0;
                        bytes[i * 4 + 2] = 0;
                        bytes[i * 4 + 3] = 0;
                    }
                }
                // The changed bytes are written back before UnlockBits, which commits them to the
                // bitmap.
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, bitmapData.Scan0, bitmapData.Stride * bitmapData.Height);

                bitmap.UnlockBits(bitmapData);

                using (var stream = new System.IO.MemoryStream(100 * 1024))
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    // A PNG round trip turns the bitmap into a Texture2D with the power-of-two
                    // size of the redrawn bitmap.
                    mFloatingTexture = Texture2D.FromStream(this.mManager.Game.GraphicsDevice, stream);
                }

                var clampedPoint = TransformPointViewportToTexture(mPreviousPoint);

                // Do not paste outside image
                if (clampedPoint.X < 0) clampedPoint.X = 0;
                // The mouse point is clamped to 0 through the width and 0 through the height, so
                // the paste centre stays on the image or its edge.
                if (clampedPoint.Y < 0) clampedPoint.Y = 0;
                if (clampedPoint.X > mTexture.Width) clampedPoint.X = mTexture.Width;
                if (clampedPoint.Y > mTexture.Height) clampedPoint.Y = mTexture.Height;

                // Center on mouse
                mFloatingTextureRectangle = new Rectangle(clampedPoint.X - width / 2, clampedPoint.Y - height / 2, width, height);
                // Example: the mouse at (20,5) over a 16x16 texture with an 8x6 image clamps to
                // (16,5), giving (12,2,8,6); MoveLayer is chosen so the paste can be dragged at
                // once.
                PaintTool = PaintableTexturePaintTool.MoveLayer;
                OnPaintToolChanged();
            }
        }

        protected virtual void CopyToClipboard()
        {
            // A floating layer is copied in place of the selection, read from its top-left region.
            if (mFloatingTexture != null)
            {
                CopyTextureRectToClipboard(mFloatingTexture, new Rectangle(0, 0, mFloatingTextureRectangle.Width, mFloatingTextureRectangle.Height));
            }
            else if (mSelectionRectangle.Width > 0 && mSelectionRectangle.Height > 0)
            {
                // The selection is clipped in place, so a following cut clears only pixels inside
                // the texture.
                mSelectionRectangle = mSelectionRectangle.Clip(new Rectangle(0, 0, mTexture.Width, mTexture.Height));

                if (mSelectionRectangle.Width > 0 && mSelectionRectangle.Height > 0)
                {
                    CopyTextureRectToClipboard(mTexture, mSelectionRectangle);
                }
            }
        }

        private void CopyTextureRectToClipboard(Texture2D _tex, Rectangle _rect)
        {
            Color[] pixels = new Color[_rect.Width * _rect.Height];
            _tex.GetData(0, _rect, pixels, 0, _rect.Width * _rect.Height);

            using (var stream = new MemoryStream(100 * 1024))
            {
                WritePngFromColors(stream, pixels, _rect.Width, _rect.Height);

                // The "PNG" clipboard format keeps the alpha channel and is one of the formats
                // PasteFromClipboard reads.
                if (this.mManager.Game.Settings.UsePNGClipboard)
                {
                    try
                    {
                        System.Windows.Forms.Clipboard.SetData("PNG", stream.ToArray());
                    }
                    catch { }
                }
                else
                {
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    var image = System.Drawing.Image.FromStream(stream);

                    var image2 = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
                    // The 24-bit bitmap has no alpha, so transparent areas come out as magenta,
                    // which PasteFromClipboard turns back into transparency; partly transparent
                    // pixels blend with magenta.
                    using (var gfx = System.Drawing.Graphics.FromImage(image2))
                    {
                        // Pure magenta = transparent!
                        gfx.Clear(System.Drawing.Color.Magenta); // Not used by any modern app, hopefully
                        gfx.DrawImage(image, 0, 0);
                    }
                    image = image2;

                    try
                    {
                        System.Windows.Forms.Clipboard.SetImage(image);
                    }
                    catch { }
                }
            }
        }

        protected virtual void CutToClipboard()
        {
            // The copy happens even when CanPaint refuses; only the removal below needs it.
            CopyToClipboard();

            if (!CanPaint())
                return;

            if (mFloatingTexture != null)
            {
                mFloatingTexture = null;
            }
            else if (mSelectionRectangle.Width > 0 && mSelectionRectangle.Height > 0)
            {
                // CopyToClipboard has already clipped the selection to the texture, so the cleared
                // rectangle stays inside it.
                SetPixelRect(mSelectionRectangle, Color.Transparent);
                OnPaint(mSelectionRectangle, Color.Transparent);

                ClearSelection();
            }
        }

        /// <summary>
        /// The mouse action in progress; None means idle, and only then are mouse presses and key
        /// presses acted on.
        /// </summary>
        protected enum PaintableTextureAction
        {
            None,
            Paint,
            Drag,
            Zoom
        }

        public enum PaintableTexturePaintTool
        {
            None,
            Pen,
            Eraser,
            RectangleSelection,
            MoveLayer
        }
    }
}
