// Replacement of NuclearWinter: NuclearGame (the XNA Game with its WinForms Form, input, sprite batch and drawing helpers), MouseCursor, Utils, ApplicationMutex.
using System;
using System.Globalization;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.Input;

namespace NuclearWinter
{
    public enum MouseCursor
    {
        Default,
        Arrow,
        Hand,
        Pen,
        LRResize,
        SizeAll,
        IBeam,
    }

    public class NuclearGame : Game
    {
        public GraphicsDeviceManager Graphics { get; private set; }
        public System.Windows.Forms.Form Form { get; private set; }
        public InputManager InputMgr { get; private set; }
        public SpriteBatch SpriteBatch { get; private set; }
        public Texture2D WhitePixelTex { get; private set; }
        public Matrix SpriteMatrix = Matrix.Identity;
        public RasterizerState ScissorRasterizerState { get; private set; }

        public static string ApplicationDataFolderPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
        }

        public NuclearGame(bool _bIsFixedTimeStep = true)
        {
            IsFixedTimeStep = _bIsFixedTimeStep;
            Graphics = new GraphicsDeviceManager(this);
            Graphics.PreferredBackBufferWidth = 1280;
            Graphics.PreferredBackBufferHeight = 720;
            Form = (System.Windows.Forms.Form)System.Windows.Forms.Control.FromHandle(Window.Handle);
            Window.AllowUserResizing = true;
            InputMgr = new InputManager(this);
            ScissorRasterizerState = new RasterizerState { ScissorTestEnable = true };
        }

        protected override void Initialize()
        {
            Graphics.ApplyChanges();
            SpriteBatch = new SpriteBatch(GraphicsDevice);
            WhitePixelTex = new Texture2D(GraphicsDevice, 1, 1);
            WhitePixelTex.SetData(new[] { Color.White });
            base.Initialize();
        }

        protected override void Update(GameTime _time)
        {
            InputMgr.Update((float)_time.ElapsedGameTime.TotalSeconds);
            base.Update(_time);
        }

        public void SetCursor(MouseCursor _cursor)
        {
            System.Windows.Forms.Cursor cursor;
            switch(_cursor)
            {
                case MouseCursor.Hand: cursor = System.Windows.Forms.Cursors.Hand; break;
                case MouseCursor.Pen: cursor = System.Windows.Forms.Cursors.Cross; break;
                case MouseCursor.LRResize: cursor = System.Windows.Forms.Cursors.SizeWE; break;
                case MouseCursor.SizeAll: cursor = System.Windows.Forms.Cursors.SizeAll; break;
                case MouseCursor.IBeam: cursor = System.Windows.Forms.Cursors.IBeam; break;
                default: cursor = System.Windows.Forms.Cursors.Default; break;
            }
            if(IsMouseVisible && !InputMgr.IsMouseCaptured && Form.Cursor != cursor) Form.Cursor = cursor;
        }

        public void DrawLine(Vector2 _vFrom, Vector2 _vTo, Color _color, float _fWidth = 1f)
        {
            var vDelta = _vTo - _vFrom;
            float fAngle = (float)Math.Atan2(vDelta.Y, vDelta.X);
            SpriteBatch.Draw(WhitePixelTex, _vFrom, null, _color, fAngle, new Vector2(0f, 0.5f), new Vector2(vDelta.Length(), _fWidth), SpriteEffects.None, 0f);
        }

        public void DrawRect(Vector2 _vFrom, Vector2 _vTo, Color _color, float _fWidth = 1f)
        {
            int iWidth = Math.Max(1, (int)_fWidth);
            int iLeft = (int)Math.Min(_vFrom.X, _vTo.X), iTop = (int)Math.Min(_vFrom.Y, _vTo.Y);
            int iRight = (int)Math.Max(_vFrom.X, _vTo.X), iBottom = (int)Math.Max(_vFrom.Y, _vTo.Y);
            SpriteBatch.Draw(WhitePixelTex, new Rectangle(iLeft, iTop, iRight - iLeft, iWidth), _color);
            SpriteBatch.Draw(WhitePixelTex, new Rectangle(iLeft, iBottom - iWidth, iRight - iLeft, iWidth), _color);
            SpriteBatch.Draw(WhitePixelTex, new Rectangle(iLeft, iTop + iWidth, iWidth, Math.Max(0, iBottom - iTop - 2 * iWidth)), _color);
            SpriteBatch.Draw(WhitePixelTex, new Rectangle(iRight - iWidth, iTop + iWidth, iWidth, Math.Max(0, iBottom - iTop - 2 * iWidth)), _color);
        }

        public void DrawRect(Vector2 _vFrom, Vector2 _vTo, Color _color, int _iWidth)
        {
            DrawRect(_vFrom, _vTo, _color, (float)_iWidth);
        }

        public static void ShowErrorMessageBox(string _strTitle, string _strMessage, IntPtr _ownerHandle)
        {
            var owner = _ownerHandle != IntPtr.Zero ? System.Windows.Forms.Control.FromHandle(_ownerHandle) : null;
            if(owner != null) System.Windows.Forms.MessageBox.Show(owner, _strMessage, _strTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            else System.Windows.Forms.MessageBox.Show(_strMessage, _strTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    public static class Utils
    {
        public static Color ColorFromHex(string _strHex)
        {
            string strHex = _strHex.TrimStart('#');
            int iRgb = int.Parse(strHex.Substring(0, 6), NumberStyles.HexNumber);
            int iAlpha = strHex.Length >= 8 ? int.Parse(strHex.Substring(6, 2), NumberStyles.HexNumber) : 255;
            return new Color((iRgb >> 16) & 0xff, (iRgb >> 8) & 0xff, iRgb & 0xff, iAlpha);
        }
    }

    // One instance per program and user: the first holder of the named mutex (and, as Mono's named mutexes are per process, of a locked file in the user's application data folder) has the handle
    public class ApplicationMutex : IDisposable
    {
        readonly Mutex mMutex;
        readonly System.IO.FileStream mLockStream;
        bool mbOwnsMutex;
        public bool HasHandle { get; private set; }

        public ApplicationMutex()
        {
            string strName = "NuclearWinter-" + (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(ApplicationMutex).Assembly).GetName().Name;
            mMutex = new Mutex(false, strName);
            try { mbOwnsMutex = mMutex.WaitOne(0, false); }
            catch(AbandonedMutexException) { mbOwnsMutex = true; }
            if(!mbOwnsMutex) return;
            try
            {
                string strFolder = NuclearGame.ApplicationDataFolderPath;
                if(string.IsNullOrEmpty(strFolder)) strFolder = System.IO.Path.GetTempPath();
                System.IO.Directory.CreateDirectory(strFolder);
                mLockStream = new System.IO.FileStream(System.IO.Path.Combine(strFolder, strName + ".lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
                mLockStream.Lock(0, 1);
                HasHandle = true;
            }
            catch(System.IO.IOException)
            {
                if(mLockStream != null) mLockStream.Dispose();
                mLockStream = null;
            }
        }

        public void Dispose()
        {
            if(mLockStream != null)
            {
                try { mLockStream.Unlock(0, 1); } catch(System.IO.IOException) { }
                mLockStream.Dispose();
            }
            if(mbOwnsMutex) mMutex.ReleaseMutex();
            mbOwnsMutex = false;
            HasHandle = false;
            mMutex.Close();
        }
    }
}
