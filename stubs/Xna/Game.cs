// Stand-in of XNA 4: Game, GameTime, GameWindow, GraphicsDeviceManager (a WinForms Form is the window).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Only ElapsedGameTime is kept; the XNA GameTime also has TotalGameTime and IsRunningSlowly.
    /// </summary>
    public class GameTime
    {
        public GameTime(TimeSpan _elapsedGameTime) { ElapsedGameTime = _elapsedGameTime; }

        public TimeSpan ElapsedGameTime { get; set; }
    }

    public class GameServiceContainer : IServiceProvider
    {
        readonly Dictionary<Type, object> mServices = new Dictionary<Type, object>();

        public void AddService(Type _type, object _provider) { mServices[_type] = _provider; }
        public object GetService(Type _type) { object service; return mServices.TryGetValue(_type, out service) ? service : null; }
    }

    // The form that shows the back buffer; double-buffered, every key reaches KeyDown
    internal class GameForm : System.Windows.Forms.Form
    {
        internal GraphicsDevice Device;

        public GameForm()
        {
            SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.UserPaint
                | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer | System.Windows.Forms.ControlStyles.Opaque, true);
            KeyPreview = true;
        }

        protected override bool IsInputKey(System.Windows.Forms.Keys _keyData) { return true; }

        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs _e) { }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs _e)
        {
            if (Device != null) Device.PresentTo(_e.Graphics);
        }
    }

    public class GameWindow
    {
        internal readonly GameForm Form;
        bool mbAllowUserResizing;

        internal GameWindow(GameForm _form)
        {
            Form = _form;
            // Resizing starts enabled here, while in XNA AllowUserResizing is false until the game
            // sets it.
            AllowUserResizing = true;
        }

        public IntPtr Handle { get { return Form.Handle; } }
        public string Title { get { return Form.Text; } set { Form.Text = value; } }

        public bool AllowUserResizing
        {
            get { return mbAllowUserResizing; }
            set
            {
                mbAllowUserResizing = value;
                Form.FormBorderStyle = value ? System.Windows.Forms.FormBorderStyle.Sizable : System.Windows.Forms.FormBorderStyle.FixedSingle;
                Form.MaximizeBox = value;
            }
        }

        public event EventHandler<EventArgs> ClientSizeChanged;

        internal void OnClientSizeChanged() { if (ClientSizeChanged != null) ClientSizeChanged(this, EventArgs.Empty); }
    }

    public class GraphicsDeviceManager : IDisposable
    {
        public const int DefaultBackBufferWidth = 800;
        public const int DefaultBackBufferHeight = 480;

        readonly Game mGame;

        public GraphicsDeviceManager(Game _game)
        {
            mGame = _game;
            PreferredBackBufferWidth = DefaultBackBufferWidth;
            PreferredBackBufferHeight = DefaultBackBufferHeight;
            _game.GraphicsManager = this;
            _game.Window.Form.ClientSize = new System.Drawing.Size(PreferredBackBufferWidth, PreferredBackBufferHeight);
            // The device exists as soon as the manager is constructed; in XNA, GraphicsDevice
            // stays null until the game starts running.
            GraphicsDevice = new GraphicsDevice(_game.Window.Form);
            _game.Services.AddService(typeof(GraphicsDevice), GraphicsDevice);
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public bool IsFullScreen { get; set; }

        public void ApplyChanges()
        {
            System.Windows.Forms.Form form = mGame.Window.Form;
            // Full screen is only a maximised borderless window; XNA switches the display to an
            // exclusive full-screen mode.
            if (IsFullScreen)
            {
                form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                form.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            }
            else
            {
                if (form.WindowState == System.Windows.Forms.FormWindowState.Maximized && form.FormBorderStyle == System.Windows.Forms.FormBorderStyle.None)
                {
                    form.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    mGame.Window.AllowUserResizing = mGame.Window.AllowUserResizing;
                }
                if (form.WindowState == System.Windows.Forms.FormWindowState.Normal)
                    form.ClientSize = new System.Drawing.Size(PreferredBackBufferWidth, PreferredBackBufferHeight);
            }
            GraphicsDevice.ResizeBackBuffer();
        }

        /// <summary>
        /// Disposing the manager leaves the device alone, unlike XNA, which disposes the graphics
        /// device.
        /// </summary>
        public void Dispose() { }
    }

    public class Game : IDisposable
    {
        readonly GameForm mForm;
        System.Windows.Forms.Timer mTimer;
        readonly Stopwatch mClock = new Stopwatch();
        TimeSpan mLastTick;
        bool mbActive;
        bool mbExiting;
        bool mbRunning;
        bool mbMouseVisible;
        bool mbInTick;
        System.Runtime.ExceptionServices.ExceptionDispatchInfo mPendingException;
        internal GraphicsDeviceManager GraphicsManager;

        public Game()
        {
            mForm = new GameForm();
            mForm.Text = "Game";
            mForm.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Window = new GameWindow(mForm);
            Services = new GameServiceContainer();
            Content = new ContentManager(Services);
            IsFixedTimeStep = true;
            Keyboard.Attach(mForm);
            Mouse.Attach(mForm);

            mForm.Activated += (object _sender, EventArgs _e) => { mbActive = true; OnActivated(this, EventArgs.Empty); };
            mForm.Deactivate += (object _sender, EventArgs _e) => { mbActive = false; Keyboard.Clear(); OnDeactivated(this, EventArgs.Empty); };
            EventHandler onResize = (object _sender, EventArgs _e) =>
            {
                if (GraphicsManager != null && GraphicsManager.GraphicsDevice != null && GraphicsManager.GraphicsDevice.ResizeBackBuffer()) Window.OnClientSizeChanged();
            };
            mForm.ClientSizeChanged += onResize;
            mForm.SizeChanged += onResize;
            mForm.Resize += onResize;
            mForm.FormClosed += (object _sender, System.Windows.Forms.FormClosedEventArgs _e) => OnFormClosed();
        }

        public GameWindow Window { get; private set; }
        public GameServiceContainer Services { get; private set; }
        public ContentManager Content { get; set; }
        /// <summary>
        /// Stored but never read: the timer in Run ticks about every 15 ms and each tick calls
        /// Update once with the measured time, whereas XNA with a fixed step calls Update once per
        /// TargetElapsedTime, one sixtieth of a second by default, adding calls to catch up.
        /// </summary>
        public bool IsFixedTimeStep { get; set; }
        public bool IsActive { get { return mbActive && mForm.Visible && mForm.WindowState != System.Windows.Forms.FormWindowState.Minimized; } }

        public bool IsMouseVisible
        {
            get { return mbMouseVisible; }
            set
            {
                if (value == mbMouseVisible) return;
                mbMouseVisible = value;
                if (value) System.Windows.Forms.Cursor.Show();
                else System.Windows.Forms.Cursor.Hide();
            }
        }

        public GraphicsDevice GraphicsDevice
        {
            get
            {
                // A missing manager is created on demand; XNA throws InvalidOperationException
                // when no graphics device service has been registered.
                if (GraphicsManager == null) new GraphicsDeviceManager(this);
                return GraphicsManager.GraphicsDevice;
            }
        }

        public event EventHandler<EventArgs> Activated;
        public event EventHandler<EventArgs> Deactivated;
        public event EventHandler<EventArgs> Exiting;
        public event EventHandler<EventArgs> Disposed;

        public void Run()
        {
            if (GraphicsManager == null) new GraphicsDeviceManager(this);
            GraphicsManager.ApplyChanges();
            if (!mbMouseVisible) System.Windows.Forms.Cursor.Hide();
            mForm.Show();
            mbActive = true;
            mbRunning = true;
            Initialize();
            if (mbExiting) return;
            BeginRun();
            mClock.Start();
            mLastTick = mClock.Elapsed;
            Update(new GameTime(TimeSpan.Zero));

            mTimer = new System.Windows.Forms.Timer();
            mTimer.Interval = 15;
            mTimer.Tick += (object _sender, EventArgs _e) =>
            {
                try
                {
                    Tick();
                }
                catch (Exception exception)
                {
                    // Like XNA, an exception in Update or Draw comes out of Run
                    mTimer.Stop();
                    mPendingException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception);
                    System.Windows.Forms.Application.ExitThread();
                }
            };
            mTimer.Start();
            if (!mbExiting) System.Windows.Forms.Application.Run();
            mTimer.Stop();
            mTimer.Dispose();
            mbRunning = false;
            if (mPendingException != null) mPendingException.Throw();
            EndRun();
            UnloadContent();
        }

        // Not re-entered while Update or Draw waits in a modal dialog's message loop
        public void Tick()
        {
            if (mbExiting || mbInTick) return;
            mbInTick = true;
            try
            {
                TickCore();
            }
            finally
            {
                mbInTick = false;
            }
        }

        void TickCore()
        {
            TimeSpan now = mClock.Elapsed;
            TimeSpan elapsed = now - mLastTick;
            mLastTick = now;
            bool bSlow = elapsed > TimeSpan.FromMilliseconds(500);
            if (bSlow) elapsed = TimeSpan.FromMilliseconds(500);
            GameTime time = new GameTime(elapsed);
            Update(time);
            if (mbExiting || mForm.IsDisposed) return;
            if (mForm.Visible && mForm.WindowState != System.Windows.Forms.FormWindowState.Minimized && BeginDraw())
            {
                Draw(time);
                EndDraw();
            }
        }

        public void Exit()
        {
            if (mbExiting || mForm.IsDisposed) return;
            if (!mbRunning) mbExiting = true;
            mForm.Close();
        }

        void OnFormClosed()
        {
            if (mbExiting) return;
            mbExiting = true;
            OnExiting(this, EventArgs.Empty);
            if (mbRunning) System.Windows.Forms.Application.ExitThread();
        }

        protected virtual void Initialize() { LoadContent(); }
        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }
        protected virtual void BeginRun() { }
        protected virtual void EndRun() { }
        protected virtual void Update(GameTime _gameTime) { }
        protected virtual bool BeginDraw() { return true; }
        protected virtual void Draw(GameTime _gameTime) { }
        protected virtual void EndDraw() { GraphicsDevice.Present(); }

        protected virtual void OnActivated(object _sender, EventArgs _args) { if (Activated != null) Activated(this, _args); }
        protected virtual void OnDeactivated(object _sender, EventArgs _args) { if (Deactivated != null) Deactivated(this, _args); }
        protected virtual void OnExiting(object _sender, EventArgs _args) { if (Exiting != null) Exiting(this, _args); }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool _bDisposing)
        {
            if (!_bDisposing) return;
            if (!mForm.IsDisposed) mForm.Dispose();
            if (Disposed != null) Disposed(this, EventArgs.Empty);
        }
    }
}
