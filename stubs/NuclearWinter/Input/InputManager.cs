// Replacement of NuclearWinter: InputManager (keyboard, mouse, text entered, shortcut key, mouse capture) updated every frame.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.Input
{
    public enum ShortcutKey
    {
        Left,
        Right,
        Both,
        CommandOrControl,
    }

    // The keyboard as seen this frame: Native is XNA's state
    public class KeyboardInfo
    {
        public KeyboardState Native { get; internal set; }

        public bool IsKeyDown(Keys _key) { return Native.IsKeyDown(_key); }

        // With _bIncludeRepeat, true while the key is held (including OS key repeats)
        public bool IsKeyDown(Keys _key, bool _bIncludeRepeat) { return Native.IsKeyDown(_key); }
    }

    public class InputManager
    {
        readonly NuclearGame mGame;

        public KeyboardInfo KeyboardState { get; private set; }
        public MouseState MouseState { get; private set; }
        public MouseState PreviousMouseState { get; private set; }

        public int PrimaryMouseButton { get { return System.Windows.Forms.SystemInformation.MouseButtonsSwapped ? 2 : 0; } }
        public int SecondaryMouseButton { get { return System.Windows.Forms.SystemInformation.MouseButtonsSwapped ? 0 : 2; } }

        public ShortcutKey ActiveShortcutKey = ShortcutKey.Both;
        public bool IsMouseCaptured { get; private set; }

        // Key presses and characters typed since the previous update, in order, with the modifier keys held then
        internal struct KeyEvent
        {
            public bool IsChar;
            public char Char;
            public System.Windows.Forms.Keys Key;
            public System.Windows.Forms.Keys Modifiers;
        }
        internal List<KeyEvent> KeyEvents { get; private set; }
        internal System.Windows.Forms.Keys DispatchModifiers;

        readonly List<KeyEvent> mlPendingKeyEvents = new List<KeyEvent>();
        readonly bool[] mabPendingPressed = new bool[3];
        readonly bool[] mabPendingReleased = new bool[3];
        readonly bool[] mabJustPressed = new bool[3];
        readonly bool[] mabJustReleased = new bool[3];
        readonly object mLock = new object();

        public InputManager(NuclearGame _game)
        {
            mGame = _game;
            KeyboardState = new KeyboardInfo();
            KeyEvents = new List<KeyEvent>();

            var form = _game.Form;
            form.KeyDown += (object _sender, System.Windows.Forms.KeyEventArgs _e) => { lock(mLock) mlPendingKeyEvents.Add(new KeyEvent { Key = _e.KeyCode, Modifiers = _e.Modifiers }); };
            form.KeyPress += (object _sender, System.Windows.Forms.KeyPressEventArgs _e) => { if(!char.IsControl(_e.KeyChar)) lock(mLock) mlPendingKeyEvents.Add(new KeyEvent { IsChar = true, Char = _e.KeyChar, Modifiers = System.Windows.Forms.Control.ModifierKeys }); };
            form.MouseDown += (object _sender, System.Windows.Forms.MouseEventArgs _e) => { int i = ButtonIndex(_e.Button); if(i >= 0) lock(mLock) mabPendingPressed[i] = true; };
            form.MouseUp += (object _sender, System.Windows.Forms.MouseEventArgs _e) => { int i = ButtonIndex(_e.Button); if(i >= 0) lock(mLock) mabPendingReleased[i] = true; };
        }

        static int ButtonIndex(System.Windows.Forms.MouseButtons _button)
        {
            switch(_button)
            {
                case System.Windows.Forms.MouseButtons.Left: return 0;
                case System.Windows.Forms.MouseButtons.Middle: return 1;
                case System.Windows.Forms.MouseButtons.Right: return 2;
                default: return -1;
            }
        }

        public void Update(float _fElapsedTime)
        {
            KeyboardState.Native = Keyboard.GetState();

            var center = new Point(mGame.GraphicsDevice.Viewport.Width / 2, mGame.GraphicsDevice.Viewport.Height / 2);
            var previous = MouseState;
            if(IsMouseCaptured) previous = new MouseState(center.X, center.Y, previous.ScrollWheelValue, previous.LeftButton, previous.MiddleButton, previous.RightButton, previous.XButton1, previous.XButton2);
            PreviousMouseState = previous;
            MouseState = Mouse.GetState();
            if(IsMouseCaptured) Mouse.SetPosition(center.X, center.Y);

            lock(mLock)
            {
                KeyEvents = new List<KeyEvent>(mlPendingKeyEvents);
                mlPendingKeyEvents.Clear();
                for(int i = 0; i < 3; i++)
                {
                    mabJustPressed[i] = mabPendingPressed[i];
                    mabJustReleased[i] = mabPendingReleased[i];
                    mabPendingPressed[i] = mabPendingReleased[i] = false;
                }
            }
        }

        // WinForms key codes are XNA's, except the generic modifier keys
        internal static Keys ToXnaKey(System.Windows.Forms.Keys _osKey)
        {
            switch(_osKey & System.Windows.Forms.Keys.KeyCode)
            {
                case System.Windows.Forms.Keys.ShiftKey: return Keys.LeftShift;
                case System.Windows.Forms.Keys.ControlKey: return Keys.LeftControl;
                case System.Windows.Forms.Keys.Menu: return Keys.LeftAlt;
                default: return (Keys)(int)(_osKey & System.Windows.Forms.Keys.KeyCode);
            }
        }

        internal bool WasMouseButtonJustPressed(int _iButton) { return _iButton >= 0 && _iButton < 3 && mabJustPressed[_iButton]; }
        internal bool WasMouseButtonJustReleased(int _iButton) { return _iButton >= 0 && _iButton < 3 && mabJustReleased[_iButton]; }

        // Shift held now, or when the key being dispatched was pressed
        internal bool IsShiftDown
        {
            get { return KeyboardState.Native.IsKeyDown(Keys.LeftShift) || KeyboardState.Native.IsKeyDown(Keys.RightShift) || (DispatchModifiers & System.Windows.Forms.Keys.Shift) != 0; }
        }

        public bool IsShortcutKeyDown()
        {
            if((DispatchModifiers & System.Windows.Forms.Keys.Control) != 0) return true;
            var native = KeyboardState.Native;
            switch(ActiveShortcutKey)
            {
                case ShortcutKey.Left: return native.IsKeyDown(Keys.LeftControl);
                case ShortcutKey.Right: return native.IsKeyDown(Keys.RightControl);
                default: return native.IsKeyDown(Keys.LeftControl) || native.IsKeyDown(Keys.RightControl);
            }
        }

        public void CaptureMouse()
        {
            if(IsMouseCaptured) return;
            IsMouseCaptured = true;
            mGame.IsMouseVisible = false;
            var center = new Point(mGame.GraphicsDevice.Viewport.Width / 2, mGame.GraphicsDevice.Viewport.Height / 2);
            mvCaptureStart = new Point(MouseState.X, MouseState.Y);
            Mouse.SetPosition(center.X, center.Y);
        }

        Point mvCaptureStart;

        public void ReleaseMouse()
        {
            if(!IsMouseCaptured) return;
            IsMouseCaptured = false;
            Mouse.SetPosition(mvCaptureStart.X, mvCaptureStart.Y);
            mGame.IsMouseVisible = true;
        }
    }
}
