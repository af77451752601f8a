/*
 * Keeps a texture in two forms, PNG bytes and a 32-bit ARGB bitmap, and builds whichever is null
 * from the other on first access. RawData encodes the bitmap to PNG, and Image decodes the PNG
 * into a bitmap. Every edit goes through Image and then nulls the PNG bytes, so the next RawData
 * read re-encodes the edited pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // Texture of a model, tile set or font: PNG bytes, edited through a bitmap
    public class AssetTexture
    {
        /// <summary>
        /// Each constructor sets exactly one of these two fields. A null field means that form has
        /// not been built or is out of date after an edit.
        /// </summary>
        byte[] maRawData;
        Bitmap mImage;

        public AssetTexture(ushort _uiWidth, ushort _uiHeight)
        {
            mImage = new Bitmap(_uiWidth, _uiHeight, PixelFormat.Format32bppArgb);
        }

        public AssetTexture(byte[] _pngData)
        {
            maRawData = _pngData;
        }

        // PNG bytes, re-encoded after an edit
        public byte[] RawData
        {
            get
            {
                if (maRawData == null)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        mImage.Save(stream, ImageFormat.Png);
                        maRawData = stream.ToArray();
                    }
                }
                return maRawData;
            }
        }

        public Bitmap Image
        {
            get
            {
                if (mImage == null)
                {
                    using (MemoryStream stream = new MemoryStream(maRawData))
                    using (Bitmap loaded = new Bitmap(stream))
                    {
                        // The pixels are copied into a fresh bitmap instead of keeping loaded. A
                        // GDI+ bitmap built from a stream needs that stream to stay open, and this
                        // stream is disposed at the end of the using block. The copy also forces
                        // 32bpp ARGB whatever the PNG's own format.
                        mImage = new Bitmap(loaded.Width, loaded.Height, PixelFormat.Format32bppArgb);
                        using (Graphics graphics = Graphics.FromImage(mImage))
                        {
                            // SourceCopy writes the source alpha as it is instead of blending it
                            // onto the blank target, so transparent texels stay transparent.
                            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            graphics.DrawImage(loaded, new System.Drawing.Rectangle(0, 0, loaded.Width, loaded.Height));
                        }
                    }
                }
                return mImage;
            }
        }

        public int Width { get { return Image.Width; } }
        public int Height { get { return Image.Height; } }

        // Resizes keeping the pixels of the top-left corner, new pixels transparent
        public void SetSize(ushort _uiWidth, ushort _uiHeight)
        {
            Bitmap newImage = new Bitmap(_uiWidth, _uiHeight, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(newImage))
                graphics.Clear(Color.White); // added area is white, as ModelTab/MapTab show it
            // Reading Image here decodes the PNG first if only the bytes are held.
            Bitmap oldImage = Image;
            // For example, resizing 64x32 to 32x64 copies the shared 32x32 top-left region.
            int iWidth = Math.Min(_uiWidth, oldImage.Width);
            int iHeight = Math.Min(_uiHeight, oldImage.Height);
            for (int y = 0; y < iHeight; y++)
            {
                for (int x = 0; x < iWidth; x++)
                {
                    newImage.SetPixel(x, y, oldImage.GetPixel(x, y));
                }
            }
            // The old bitmap is disposed, so any Bitmap obtained from Image before this call must
            // not be used afterwards.
            oldImage.Dispose();
            mImage = newImage;
            maRawData = null;
        }

        // Replaces the pixels at (x, y) by those of a PNG image (clipped to the texture)
        public void SetRect(ushort _uiX, ushort _uiY, byte[] _pngData)
        {
            Bitmap image = Image;
            using (MemoryStream stream = new MemoryStream(_pngData))
            using (Bitmap rect = new Bitmap(stream))
            {
                // Clipping example: a 16-pixel-wide patch placed at x 60 on a 64-wide texture
                // copies only columns 60 to 63.
                for (int y = 0; y < rect.Height && _uiY + y < image.Height; y++)
                {
                    for (int x = 0; x < rect.Width && _uiX + x < image.Width; x++)
                    {
                        image.SetPixel(_uiX + x, _uiY + y, rect.GetPixel(x, y));
                    }
                }
            }
            maRawData = null;
        }

        // Paints a rectangle (clipped to the texture) with one color
        public void FillRect(Microsoft.Xna.Framework.Rectangle _rect, Color _color)
        {
            // Color here is System.Drawing's, while the rectangle is XNA's. For example, Left -2
            // and Width 5 clamp to x 0, 1 and 2. Each pixel goes through SetPixel, which nulls the
            // PNG bytes.
            for (int y = Math.Max(0, _rect.Top); y < Math.Min(_rect.Bottom, Height); y++)
                for (int x = Math.Max(0, _rect.Left); x < Math.Min(_rect.Right, Width); x++)
                    SetPixel((ushort)x, (ushort)y, _color);
        }

        public void SetPixel(ushort _uiX, ushort _uiY, Color _color)
        {
            // Bitmap.SetPixel throws if the coordinates fall outside the image, so callers must
            // stay within bounds.
            Image.SetPixel(_uiX, _uiY, _color);
            maRawData = null;
        }
    }
}
