// Stand-in of XNA 4: ContentManager gives placeholder assets (textures drawn by name, System.Drawing fonts, silent sounds); no files needed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager : IDisposable
    {
        readonly Dictionary<string, object> mAssets = new Dictionary<string, object>();

        public ContentManager(IServiceProvider _serviceProvider) : this(_serviceProvider, "") { }
        /// <summary>
        /// Neither argument is checked for null here; the XNA ContentManager throws
        /// ArgumentNullException for a null service provider or root directory.
        /// </summary>
        public ContentManager(IServiceProvider _serviceProvider, string _strRootDirectory)
        {
            ServiceProvider = _serviceProvider;
            RootDirectory = _strRootDirectory;
        }

        public IServiceProvider ServiceProvider { get; private set; }
        public string RootDirectory { get; set; }

        /// <summary>
        /// No file is read and RootDirectory is ignored: each asset is a placeholder built from its
        /// type and name, where XNA loads a compiled .xnb file found under RootDirectory.
        /// </summary>
        public virtual T Load<T>(string _strAssetName)
        {
            object asset;
            string strKey = typeof(T).Name + ":" + _strAssetName;
            if (!mAssets.TryGetValue(strKey, out asset))
            {
                asset = Create(typeof(T), _strAssetName);
                mAssets[strKey] = asset;
            }
            return (T)asset;
        }

        object Create(Type _type, string _strAssetName)
        {
            if (_type == typeof(SpriteFont)) return CreateFont(_strAssetName);
            // Every sound effect is the same empty, silent clip, whatever the asset name.
            if (_type == typeof(SoundEffect)) return new SoundEffect(new byte[0], 44100, AudioChannels.Mono);
            if (_type == typeof(Texture2D) || _type == typeof(Texture))
            {
                Texture2D texture = CreatePlaceholderTexture(_strAssetName);
                return texture;
            }
            if (_type.IsAssignableFrom(typeof(BasicEffect))) return new BasicEffect(GraphicsDevice);
            // Any other type throws here, even where XNA would load it from a file.
            throw new ContentLoadException("No placeholder for assets of type " + _type.Name + " (" + _strAssetName + ")");
        }

        // Visible stand-ins chosen by name, so the UI can be seen: frames get a light fill and a 2px border,
        // overlays are translucent, icons are small coloured squares; anything else is transparent
        Texture2D CreatePlaceholderTexture(string _strAssetName)
        {
            string strPath = _strAssetName.Replace('\\', '/');
            string strName = strPath.Substring(strPath.LastIndexOf('/') + 1);
            Microsoft.Xna.Framework.Color fill = Microsoft.Xna.Framework.Color.Transparent, border = Microsoft.Xna.Framework.Color.Transparent;
            int iSize = 64, iBorder = 0;
            if (strName.Contains("Overlay"))
            {
                if (strName.Contains("FocusOverlay")) { border = new Microsoft.Xna.Framework.Color(70, 120, 220); iBorder = 2; }
                else if (strName.Contains("DownOverlay")) fill = new Microsoft.Xna.Framework.Color((byte)0, (byte)0, (byte)0, (byte)64);
                else fill = new Microsoft.Xna.Framework.Color((byte)255, (byte)255, (byte)255, (byte)64);
            }
            else if (strName == "Unchecked") { }
            else if (strName == "Checked")
            {
                fill = new Microsoft.Xna.Framework.Color(60, 60, 60);
                border = Microsoft.Xna.Framework.Color.Transparent;
                iSize = 32;
                iBorder = 8;
            }
            else if (strPath.Contains("Icons/"))
            {
                int iHash = 0;
                foreach (char c in strName) iHash = iHash * 31 + c;
                fill = new Microsoft.Xna.Framework.Color(80 + (iHash & 0x7F), 80 + ((iHash >> 7) & 0x7F), 80 + ((iHash >> 14) & 0x7F));
                iSize = 16;
            }
            else if (strName == "Background" || strName == "MainContentFrame")
            {
                fill = new Microsoft.Xna.Framework.Color(200, 200, 200);
                border = new Microsoft.Xna.Framework.Color(150, 150, 150);
                iBorder = strName == "Background" ? 0 : 2;
            }
            else if (new[] { "Button", "Tab", "EditBox", "Panel", "Frame", "Scrollbar", "Splitter", "CheckBox" }.Any(_strKind => strName.Contains(_strKind)))
            {
                fill = strName.Contains("Down") ? new Microsoft.Xna.Framework.Color(208, 202, 192) : new Microsoft.Xna.Framework.Color(236, 232, 224);
                if (strName.Contains("IconFrame")) fill = Microsoft.Xna.Framework.Color.Transparent;
                border = new Microsoft.Xna.Framework.Color(128, 118, 106);
                iBorder = 2;
            }
            else iSize = 16;

            Texture2D texture = new Texture2D(GraphicsDevice, iSize, iSize);
            Microsoft.Xna.Framework.Color[] aPixels = new Microsoft.Xna.Framework.Color[iSize * iSize];
            for (int i = 0; i < aPixels.Length; i++)
            {
                int x = i % iSize, y = i / iSize;
                bool bEdge = x < iBorder || y < iBorder || x >= iSize - iBorder || y >= iSize - iBorder;
                aPixels[i] = bEdge ? border : fill;
            }
            texture.SetData(aPixels);
            return texture;
        }

        GraphicsDevice GraphicsDevice
        {
            get { return ServiceProvider != null ? ServiceProvider.GetService(typeof(GraphicsDevice)) as GraphicsDevice : null; }
        }

        // Size and weight come from the asset name: Small/Medium/Paragraph/Large/ExtraLarge, Bold, Mono
        static SpriteFont CreateFont(string _strAssetName)
        {
            string strName = _strAssetName.Replace('\\', '/');
            strName = strName.Substring(strName.LastIndexOf('/') + 1);
            float fSize = 13f;
            if (strName.Contains("ExtraLarge")) fSize = 24f;
            else if (strName.Contains("Large")) fSize = 18f;
            else if (strName.Contains("Paragraph")) fSize = 14f;
            else if (strName.Contains("Small")) fSize = 11f;
            FontStyle style = strName.Contains("Bold") ? FontStyle.Bold : FontStyle.Regular;
            FontFamily family = strName.Contains("Mono") ? FontFamily.GenericMonospace : FontFamily.GenericSansSerif;
            return new SpriteFont(new Font(family, fSize, style, GraphicsUnit.Pixel));
        }

        public virtual void Unload()
        {
            foreach (object asset in mAssets.Values)
            {
                var disposable = asset as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
            mAssets.Clear();
        }

        public void Dispose() { Unload(); }
    }

    public class ContentLoadException : Exception
    {
        public ContentLoadException(string _strMessage) : base(_strMessage) { }
    }
}
