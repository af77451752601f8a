// Stand-in of XNA 4: Texture and Texture2D (pixels kept as Color[], PNG through System.Drawing).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Keeps a texture's pixels as a straight-alpha Color array. SetData and FromStream write that
    /// array, and then Invalidate drops the cached bitmaps and checks again whether every pixel
    /// shares one colour, which SpriteBatch uses to fill a rectangle instead of drawing an image.
    /// GetBitmap builds premultiplied bitmaps on demand: a plain one and up to sixteen tinted
    /// copies.
    /// </summary>
    public abstract class Texture : GraphicsResource
    {
    }

    public class Texture2D : Texture
    {
        readonly Color[] maPixels;
        Bitmap mBitmap;
        readonly Dictionary<int, Bitmap> mTinted = new Dictionary<int, Bitmap>();
        bool mbUniform;
        Color mUniformColor;

        public Texture2D(GraphicsDevice _graphicsDevice, int _iWidth, int _iHeight) : this(_graphicsDevice, _iWidth, _iHeight, false, SurfaceFormat.Color) { }

        /// <summary>
        /// _bMipMap and _format are ignored, so storage is always a single level of Color, where
        /// XNA allocates the mip levels and the surface format asked for.
        /// </summary>
        public Texture2D(GraphicsDevice _graphicsDevice, int _iWidth, int _iHeight, bool _bMipMap, SurfaceFormat _format)
        {
            if (_iWidth <= 0 || _iHeight <= 0) throw new ArgumentOutOfRangeException("_iWidth", "Texture size must be positive");
            GraphicsDevice = _graphicsDevice;
            Width = _iWidth;
            Height = _iHeight;
            maPixels = new Color[_iWidth * _iHeight];
            mbUniform = true;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public Rectangle Bounds { get { return new Rectangle(0, 0, Width, Height); } }

        //----------------------------------------------------------------------
        public void GetData<T>(T[] _data) where T : struct { GetData(0, null, _data, 0, _data.Length); }

        /// <summary>
        /// _level is ignored here, and only Color, uint, int and byte arrays are handled, with
        /// others throwing NotSupportedException. XNA accepts any struct type whose size fits the
        /// surface format.
        /// </summary>
        public void GetData<T>(int _level, Rectangle? _rect, T[] _data, int _startIndex, int _elementCount) where T : struct
        {
            Rectangle rect = _rect ?? Bounds;
            CheckRect(rect);
            int iCount = Math.Min(_elementCount, rect.Width * rect.Height);
            for (int i = 0; i < iCount; i++)
            {
                Color c = maPixels[(rect.Y + i / rect.Width) * Width + rect.X + i % rect.Width];
                Store(_data, _startIndex + i, c);
            }
        }

        public void SetData<T>(T[] _data) where T : struct { SetData(0, null, _data, 0, _data.Length); }

        public void SetData<T>(int _level, Rectangle? _rect, T[] _data, int _startIndex, int _elementCount) where T : struct
        {
            Rectangle rect = _rect ?? Bounds;
            CheckRect(rect);
            int iCount = Math.Min(_elementCount, rect.Width * rect.Height);
            for (int i = 0; i < iCount; i++)
            {
                maPixels[(rect.Y + i / rect.Width) * Width + rect.X + i % rect.Width] = Load(_data, _startIndex + i);
            }
            Invalidate();
        }

        void CheckRect(Rectangle _rect)
        {
            if (_rect.X < 0 || _rect.Y < 0 || _rect.Width <= 0 || _rect.Height <= 0 || _rect.Right > Width || _rect.Bottom > Height)
                throw new ArgumentException("Rectangle " + _rect + " is outside the texture");
        }

        // Colors as Color, packed ABGR uint/int (XNA's PackedValue layout) or 4 RGBA bytes
        static void Store<T>(T[] _data, int _index, Color _c)
        {
            var aColors = _data as Color[];
            if (aColors != null) { aColors[_index] = _c; return; }
            var aUInts = _data as uint[];
            if (aUInts != null) { aUInts[_index] = (uint)_c.GetHashCode(); return; }
            var aInts = _data as int[];
            if (aInts != null) { aInts[_index] = _c.GetHashCode(); return; }
            var aBytes = _data as byte[];
            if (aBytes != null) { aBytes[_index * 4] = _c.R; aBytes[_index * 4 + 1] = _c.G; aBytes[_index * 4 + 2] = _c.B; aBytes[_index * 4 + 3] = _c.A; return; }
            throw new NotSupportedException("Texture data of type " + typeof(T).Name);
        }

        static Color Load<T>(T[] _data, int _index)
        {
            var aColors = _data as Color[];
            if (aColors != null) return aColors[_index];
            uint uiValue;
            var aUInts = _data as uint[];
            var aInts = _data as int[];
            var aBytes = _data as byte[];
            if (aUInts != null) uiValue = aUInts[_index];
            else if (aInts != null) uiValue = (uint)aInts[_index];
            else if (aBytes != null) return new Color(aBytes[_index * 4], aBytes[_index * 4 + 1], aBytes[_index * 4 + 2], aBytes[_index * 4 + 3]);
            else throw new NotSupportedException("Texture data of type " + typeof(T).Name);
            return new Color((byte)uiValue, (byte)(uiValue >> 8), (byte)(uiValue >> 16), (byte)(uiValue >> 24));
        }

        //----------------------------------------------------------------------
        public static Texture2D FromStream(GraphicsDevice _graphicsDevice, Stream _stream)
        {
            using (Bitmap source = new Bitmap(_stream))
            {
                Texture2D texture = new Texture2D(_graphicsDevice, source.Width, source.Height);
                using (Bitmap bitmap = source.Clone(new System.Drawing.Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb))
                {
                    BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    int[] aRow = new int[bitmap.Width];
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, aRow, 0, aRow.Length);
                        for (int x = 0; x < aRow.Length; x++)
                        {
                            int argb = aRow[x];
                            texture.maPixels[y * texture.Width + x] = new Color((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
                        }
                    }
                    bitmap.UnlockBits(data);
                }
                texture.Invalidate();
                return texture;
            }
        }

        public void SaveAsPng(Stream _stream, int _iWidth, int _iHeight) { Save(_stream, _iWidth, _iHeight, ImageFormat.Png); }

        void Save(Stream _stream, int _iWidth, int _iHeight, ImageFormat _format)
        {
            using (Bitmap bitmap = BuildBitmap(false, Color.White))
            {
                if (_iWidth == Width && _iHeight == Height)
                {
                    bitmap.Save(_stream, _format);
                    return;
                }
                using (Bitmap scaled = new Bitmap(_iWidth, _iHeight, PixelFormat.Format32bppArgb))
                {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(scaled))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(bitmap, 0, 0, _iWidth, _iHeight);
                    }
                    scaled.Save(_stream, _format);
                }
            }
        }

        //----------------------------------------------------------------------
        // Drawing support: a premultiplied bitmap of the pixels, tinted copies, and whether all pixels are one colour
        void Invalidate()
        {
            if (mBitmap != null) { mBitmap.Dispose(); mBitmap = null; }
            foreach (Bitmap bitmap in mTinted.Values) bitmap.Dispose();
            mTinted.Clear();
            mbUniform = true;
            mUniformColor = maPixels[0];
            for (int i = 1; i < maPixels.Length; i++)
            {
                if (maPixels[i] != mUniformColor) { mbUniform = false; break; }
            }
        }

        internal bool IsUniform { get { return mbUniform; } }
        internal Color UniformColor { get { return mUniformColor; } }

        internal Bitmap GetBitmap(Color _straightTint)
        {
            if (_straightTint == Color.White)
            {
                if (mBitmap == null) mBitmap = BuildBitmap(true, Color.White);
                return mBitmap;
            }
            int iKey = _straightTint.GetHashCode();
            Bitmap tinted;
            if (!mTinted.TryGetValue(iKey, out tinted))
            {
                if (mTinted.Count >= 16)
                {
                    foreach (Bitmap bitmap in mTinted.Values) bitmap.Dispose();
                    mTinted.Clear();
                }
                mTinted[iKey] = tinted = BuildBitmap(true, _straightTint);
            }
            return tinted;
        }

        Bitmap BuildBitmap(bool _bPremultiplied, Color _tint)
        {
            PixelFormat format = _bPremultiplied ? PixelFormat.Format32bppPArgb : PixelFormat.Format32bppArgb;
            Bitmap bitmap = new Bitmap(Width, Height, format);
            BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, format);
            int[] aRow = new int[Width];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    Color c = maPixels[y * Width + x];
                    int a = c.A * _tint.A / 255, r = c.R * _tint.R / 255, g = c.G * _tint.G / 255, b = c.B * _tint.B / 255;
                    if (_bPremultiplied) { r = r * a / 255; g = g * a / 255; b = b * a / 255; }
                    aRow[x] = (a << 24) | (r << 16) | (g << 8) | b;
                }
                Marshal.Copy(aRow, 0, data.Scan0 + y * data.Stride, Width);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        protected override void Dispose(bool _bDisposing)
        {
            if (mBitmap != null) { mBitmap.Dispose(); mBitmap = null; }
            foreach (Bitmap bitmap in mTinted.Values) bitmap.Dispose();
            mTinted.Clear();
        }
    }
}
