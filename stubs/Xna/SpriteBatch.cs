// Stand-in of XNA 4: SpriteBatch and SpriteFont drawn for real with System.Drawing on the device's back buffer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Draws sprites and text onto the device's System.Drawing target. Begin saves the graphics
    /// state and sets the clip, transform, compositing and filtering from the states it is given.
    /// Each accepted draw becomes a closure that runs at once, or, in the BackToFront and
    /// FrontToBack modes, waits in a queue until End runs it in depth order and restores the state.
    /// SpriteFont measures lines with one shared one-pixel graphics and caches the widths per line.
    /// </summary>
    public enum SpriteSortMode { Deferred, Immediate, BackToFront, FrontToBack }

    [Flags]
    public enum SpriteEffects { None = 0, FlipHorizontally = 1, FlipVertically = 2 }

    public sealed class SpriteFont
    {
        static readonly Bitmap sMeasureBitmap = new Bitmap(1, 1);
        static readonly System.Drawing.Graphics sMeasureGraphics = CreateMeasureGraphics();
        internal static readonly StringFormat Format = CreateFormat();

        internal readonly Font Font;
        readonly Dictionary<string, float> mWidths = new Dictionary<string, float>();

        internal SpriteFont(Font _font)
        {
            Font = _font;
            FontFamily family = _font.FontFamily;
            LineSpacing = (int)Math.Ceiling(_font.Size * family.GetLineSpacing(_font.Style) / family.GetEmHeight(_font.Style));
        }

        static System.Drawing.Graphics CreateMeasureGraphics()
        {
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(sMeasureBitmap);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            return g;
        }

        static StringFormat CreateFormat()
        {
            StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
            return format;
        }

        public int LineSpacing { get; set; }

        /// <summary>
        /// A null string gives Vector2.Zero here, where XNA throws ArgumentNullException.
        /// Characters the font lacks are measured by System.Drawing rather than raising the error
        /// XNA gives when DefaultCharacter is unset.
        /// </summary>
        public Vector2 MeasureString(string _strText)
        {
            if (string.IsNullOrEmpty(_strText)) return Vector2.Zero;
            string[] aLines = SplitLines(_strText);
            float fWidth = 0f;
            foreach (string strLine in aLines) fWidth = Math.Max(fWidth, LineWidth(strLine));
            return new Vector2(fWidth, aLines.Length * LineSpacing);
        }

        internal static string[] SplitLines(string _strText) { return _strText.Replace("\r", "").Split('\n'); }

        float LineWidth(string _strLine)
        {
            if (_strLine.Length == 0) return 0f;
            float fWidth;
            if (mWidths.TryGetValue(_strLine, out fWidth)) return fWidth;
            if (mWidths.Count > 8192) mWidths.Clear();
            lock (sMeasureGraphics) fWidth = sMeasureGraphics.MeasureString(_strLine, Font, PointF.Empty, Format).Width;
            mWidths[_strLine] = fWidth;
            return fWidth;
        }
    }

    public class SpriteBatch : GraphicsResource
    {
        System.Drawing.Graphics mGraphics;
        GraphicsState mSavedState;
        bool mbBegun;
        bool mbPremultiplied;
        SpriteSortMode mSortMode;
        readonly List<KeyValuePair<float, Action>> mQueue = new List<KeyValuePair<float, Action>>();
        readonly SolidBrush mBrush = new SolidBrush(System.Drawing.Color.White);

        public SpriteBatch(GraphicsDevice _graphicsDevice)
        {
            if (_graphicsDevice == null) throw new ArgumentNullException("_graphicsDevice");
            GraphicsDevice = _graphicsDevice;
        }

        //----------------------------------------------------------------------
        public void Begin() { Begin(SpriteSortMode.Deferred, null, null, null, null, null, Matrix.Identity); }
        public void Begin(SpriteSortMode _sortMode, BlendState _blendState, SamplerState _samplerState, DepthStencilState _depthStencilState, RasterizerState _rasterizerState)
        {
            Begin(_sortMode, _blendState, _samplerState, _depthStencilState, _rasterizerState, null, Matrix.Identity);
        }

        /// <summary>
        /// _effect and _depthStencilState are ignored here, whereas XNA applies them. Of
        /// _transformMatrix only M11, M12, M21, M22, M41 and M42 are used, where XNA applies the
        /// full matrix.
        /// </summary>
        public void Begin(SpriteSortMode _sortMode, BlendState _blendState, SamplerState _samplerState, DepthStencilState _depthStencilState, RasterizerState _rasterizerState, Effect _effect, Matrix _transformMatrix)
        {
            if (mbBegun) throw new InvalidOperationException("End must be called before Begin can be called again.");
            mbBegun = true;
            mSortMode = _sortMode;
            BlendState blend = _blendState ?? BlendState.AlphaBlend;
            SamplerState sampler = _samplerState ?? SamplerState.LinearClamp;
            RasterizerState rasterizer = _rasterizerState ?? RasterizerState.CullCounterClockwise;
            mbPremultiplied = blend != BlendState.NonPremultiplied;

            mGraphics = GraphicsDevice.Target;
            if (mGraphics == null) return;
            mSavedState = mGraphics.Save();
            Viewport viewport = GraphicsDevice.Viewport;
            Rectangle clip = viewport.Bounds;
            if (rasterizer.ScissorTestEnable) clip = Rectangle.Intersect(clip, GraphicsDevice.ScissorRectangle);
            mGraphics.ResetTransform();
            mGraphics.SetClip(new System.Drawing.Rectangle(clip.X, clip.Y, clip.Width, clip.Height));
            mGraphics.Transform = new System.Drawing.Drawing2D.Matrix(_transformMatrix.M11, _transformMatrix.M12, _transformMatrix.M21, _transformMatrix.M22,
                _transformMatrix.M41 + viewport.X, _transformMatrix.M42 + viewport.Y);
            mGraphics.CompositingMode = blend == BlendState.Opaque ? CompositingMode.SourceCopy : CompositingMode.SourceOver;
            bool bPoint = sampler.Filter == TextureFilter.Point;
            mGraphics.InterpolationMode = bPoint ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
            mGraphics.PixelOffsetMode = PixelOffsetMode.Half;
            mGraphics.SmoothingMode = SmoothingMode.None;
            mGraphics.TextRenderingHint = TextRenderingHint.AntiAlias;
        }

        public void End()
        {
            if (!mbBegun) throw new InvalidOperationException("Begin must be called before End can be called.");
            mbBegun = false;
            if (mQueue.Count > 0)
            {
                IEnumerable<KeyValuePair<float, Action>> items = mSortMode == SpriteSortMode.BackToFront ? mQueue.OrderByDescending(_item => _item.Key) : mQueue.OrderBy(_item => _item.Key);
                foreach (KeyValuePair<float, Action> item in items.ToList()) item.Value();
                mQueue.Clear();
            }
            if (mGraphics != null) mGraphics.Restore(mSavedState);
            mGraphics = null;
        }

        void Submit(float _depth, Action _draw)
        {
            if (!mbBegun) throw new InvalidOperationException("Begin must be called before calling Draw.");
            if (mGraphics == null) return;
            // XNA's Deferred mode holds every sprite until End, but here Deferred draws at once,
            // the same as Immediate.
            if (mSortMode == SpriteSortMode.BackToFront || mSortMode == SpriteSortMode.FrontToBack) mQueue.Add(new KeyValuePair<float, Action>(_depth, _draw));
            else _draw();
        }

        //----------------------------------------------------------------------
        public void Draw(Texture2D _texture, Rectangle _destination, Color _color) { Draw(_texture, _destination, null, _color, 0f, Vector2.Zero, SpriteEffects.None, 0f); }
        public void Draw(Texture2D _texture, Rectangle _destination, Rectangle? _source, Color _color) { Draw(_texture, _destination, _source, _color, 0f, Vector2.Zero, SpriteEffects.None, 0f); }

        public void Draw(Texture2D _texture, Rectangle _destination, Rectangle? _source, Color _color, float _rotation, Vector2 _origin, SpriteEffects _effects, float _layerDepth)
        {
            if (_texture == null) throw new ArgumentNullException("_texture");
            Rectangle source = _source ?? _texture.Bounds;
            Vector2 scale = new Vector2(source.Width == 0 ? 0f : (float)_destination.Width / source.Width, source.Height == 0 ? 0f : (float)_destination.Height / source.Height);
            Submit(_layerDepth, () => DrawSprite(_texture, new Vector2(_destination.X, _destination.Y), source, _color, _rotation, _origin, scale, _effects));
        }

        public void Draw(Texture2D _texture, Vector2 _position, Color _color) { Draw(_texture, _position, null, _color, 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, 0f); }

        public void Draw(Texture2D _texture, Vector2 _position, Rectangle? _source, Color _color, float _rotation, Vector2 _origin, float _scale, SpriteEffects _effects, float _layerDepth)
        {
            Draw(_texture, _position, _source, _color, _rotation, _origin, new Vector2(_scale, _scale), _effects, _layerDepth);
        }

        public void Draw(Texture2D _texture, Vector2 _position, Rectangle? _source, Color _color, float _rotation, Vector2 _origin, Vector2 _scale, SpriteEffects _effects, float _layerDepth)
        {
            if (_texture == null) throw new ArgumentNullException("_texture");
            if (!IsFinite(_position) || !IsFinite(_scale)) return;
            Rectangle source = _source ?? _texture.Bounds;
            Submit(_layerDepth, () => DrawSprite(_texture, _position, source, _color, _rotation, _origin, _scale, _effects));
        }

        public void DrawString(SpriteFont _font, string _strText, Vector2 _position, Color _color) { DrawString(_font, _strText, _position, _color, 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, 0f); }
        public void DrawString(SpriteFont _font, string _strText, Vector2 _position, Color _color, float _rotation, Vector2 _origin, float _scale, SpriteEffects _effects, float _layerDepth)
        {
            DrawString(_font, _strText, _position, _color, _rotation, _origin, new Vector2(_scale, _scale), _effects, _layerDepth);
        }

        public void DrawString(SpriteFont _font, string _strText, Vector2 _position, Color _color, float _rotation, Vector2 _origin, Vector2 _scale, SpriteEffects _effects, float _layerDepth)
        {
            if (_font == null) throw new ArgumentNullException("_font");
            if (_strText == null) throw new ArgumentNullException("_strText");
            if (!IsFinite(_position) || !IsFinite(_scale)) return; // a GPU shows nothing there; System.Drawing would throw
            Submit(_layerDepth, () => DrawText(_font, _strText, _position, _color, _rotation, _origin, _scale, _effects));
        }

        static bool IsFinite(Vector2 _v) { return !float.IsNaN(_v.X) && !float.IsInfinity(_v.X) && !float.IsNaN(_v.Y) && !float.IsInfinity(_v.Y); }

        //----------------------------------------------------------------------
        // Colour the way XNA would show it (premultiplied unless NonPremultiplied), as a straight-alpha colour
        bool ToStraight(Color _color, out Color _straight)
        {
            _straight = _color;
            if (_color.A == 0) return false;
            if (mbPremultiplied && _color.A != 255)
                _straight = new Color(_color.R * 255 / _color.A, _color.G * 255 / _color.A, _color.B * 255 / _color.A, _color.A);
            return true;
        }

        // Sets up the local transform of one sprite; returns the previous transform, or null when no change was needed
        System.Drawing.Drawing2D.Matrix PushTransform(Vector2 _position, float _rotation, Vector2 _origin, Vector2 _scale, SpriteEffects _effects, float _width, float _height)
        {
            System.Drawing.Drawing2D.Matrix previous = mGraphics.Transform;
            mGraphics.TranslateTransform(_position.X, _position.Y);
            if (_rotation != 0f) mGraphics.RotateTransform(MathHelper.ToDegrees(_rotation));
            mGraphics.ScaleTransform(_scale.X, _scale.Y);
            mGraphics.TranslateTransform(-_origin.X, -_origin.Y);
            if ((_effects & SpriteEffects.FlipHorizontally) != 0) { mGraphics.TranslateTransform(_width, 0f); mGraphics.ScaleTransform(-1f, 1f); }
            if ((_effects & SpriteEffects.FlipVertically) != 0) { mGraphics.TranslateTransform(0f, _height); mGraphics.ScaleTransform(1f, -1f); }
            return previous;
        }

        void DrawSprite(Texture2D _texture, Vector2 _position, Rectangle _source, Color _color, float _rotation, Vector2 _origin, Vector2 _scale, SpriteEffects _effects)
        {
            if (_texture.IsDisposed || _source.Width == 0 || _source.Height == 0 || _scale.X == 0f || _scale.Y == 0f) return;
            Color tint;
            if (!ToStraight(_color, out tint)) return;
            // libgdiplus draws a sub-rectangle scaled on one axis only unscaled, so scaled bitmaps go through the transform
            bool bSimple = _rotation == 0f && _effects == SpriteEffects.None && (_texture.IsUniform || (_scale.X == 1f && _scale.Y == 1f));
            RectangleF destination = bSimple
                ? new RectangleF(_position.X - _origin.X * _scale.X, _position.Y - _origin.Y * _scale.Y, _source.Width * _scale.X, _source.Height * _scale.Y)
                : new RectangleF(0f, 0f, _source.Width, _source.Height);
            System.Drawing.Drawing2D.Matrix previous = bSimple ? null : PushTransform(_position, _rotation, _origin, _scale, _effects, _source.Width, _source.Height);

            if (_texture.IsUniform)
            {
                Color c = _texture.UniformColor;
                int a = c.A * tint.A / 255;
                if (a > 0)
                {
                    mBrush.Color = System.Drawing.Color.FromArgb(a, c.R * tint.R / 255, c.G * tint.G / 255, c.B * tint.B / 255);
                    PixelOffsetMode offsetMode = mGraphics.PixelOffsetMode;
                    mGraphics.PixelOffsetMode = PixelOffsetMode.Default;
                    mGraphics.FillRectangle(mBrush, destination);
                    mGraphics.PixelOffsetMode = offsetMode;
                }
            }
            else
            {
                mGraphics.DrawImage(_texture.GetBitmap(tint), destination, new RectangleF(_source.X, _source.Y, _source.Width, _source.Height), GraphicsUnit.Pixel);
            }

            if (previous != null)
            {
                mGraphics.Transform = previous;
                previous.Dispose();
            }
        }

        void DrawText(SpriteFont _font, string _strText, Vector2 _position, Color _color, float _rotation, Vector2 _origin, Vector2 _scale, SpriteEffects _effects)
        {
            Color straight;
            if (_strText.Length == 0 || !ToStraight(_color, out straight)) return;
            mBrush.Color = System.Drawing.Color.FromArgb(straight.A, straight.R, straight.G, straight.B);
            string[] aLines = SpriteFont.SplitLines(_strText);
            bool bSimple = _rotation == 0f && _effects == SpriteEffects.None && _scale == Vector2.One;
            System.Drawing.Drawing2D.Matrix previous = null;
            Vector2 origin = _position - _origin;
            if (!bSimple)
            {
                Vector2 size = _font.MeasureString(_strText);
                previous = PushTransform(_position, _rotation, _origin, _scale, _effects, size.X, size.Y);
                origin = Vector2.Zero;
            }
            CompositingMode compositing = mGraphics.CompositingMode;
            mGraphics.CompositingMode = CompositingMode.SourceOver;
            for (int i = 0; i < aLines.Length; i++)
            {
                if (aLines[i].Length > 0) mGraphics.DrawString(aLines[i], _font.Font, mBrush, origin.X, origin.Y + i * _font.LineSpacing, SpriteFont.Format);
            }
            mGraphics.CompositingMode = compositing;
            if (previous != null)
            {
                mGraphics.Transform = previous;
                previous.Dispose();
            }
        }

        protected override void Dispose(bool _bDisposing) { mBrush.Dispose(); }
    }
}
