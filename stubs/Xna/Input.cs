// Stand-in of XNA 4: Keys (XNA's numeric values), Keyboard/KeyboardState and Mouse/MouseState fed by the game form's events.

namespace Microsoft.Xna.Framework.Input
{
    public enum Keys
    {
        None = 0, Back = 8, Tab = 9, Enter = 13, Pause = 19, CapsLock = 20, Kana = 21, Kanji = 25, Escape = 27,
        ImeConvert = 28, ImeNoConvert = 29, Space = 32, PageUp = 33, PageDown = 34, End = 35, Home = 36,
        Left = 37, Up = 38, Right = 39, Down = 40, Select = 41, Print = 42, Execute = 43, PrintScreen = 44, Insert = 45, Delete = 46, Help = 47,
        D0 = 48, D1 = 49, D2 = 50, D3 = 51, D4 = 52, D5 = 53, D6 = 54, D7 = 55, D8 = 56, D9 = 57,
        A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77,
        N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
        LeftWindows = 91, RightWindows = 92, Apps = 93, Sleep = 95,
        NumPad0 = 96, NumPad1 = 97, NumPad2 = 98, NumPad3 = 99, NumPad4 = 100, NumPad5 = 101, NumPad6 = 102, NumPad7 = 103, NumPad8 = 104, NumPad9 = 105,
        Multiply = 106, Add = 107, Separator = 108, Subtract = 109, Decimal = 110, Divide = 111,
        F1 = 112, F2 = 113, F3 = 114, F4 = 115, F5 = 116, F6 = 117, F7 = 118, F8 = 119, F9 = 120, F10 = 121, F11 = 122, F12 = 123,
        F13 = 124, F14 = 125, F15 = 126, F16 = 127, F17 = 128, F18 = 129, F19 = 130, F20 = 131, F21 = 132, F22 = 133, F23 = 134, F24 = 135,
        NumLock = 144, Scroll = 145,
        LeftShift = 160, RightShift = 161, LeftControl = 162, RightControl = 163, LeftAlt = 164, RightAlt = 165,
        BrowserBack = 166, BrowserForward = 167, BrowserRefresh = 168, BrowserStop = 169, BrowserSearch = 170, BrowserFavorites = 171, BrowserHome = 172,
        VolumeMute = 173, VolumeDown = 174, VolumeUp = 175, MediaNextTrack = 176, MediaPreviousTrack = 177, MediaStop = 178, MediaPlayPause = 179,
        LaunchMail = 180, SelectMedia = 181, LaunchApplication1 = 182, LaunchApplication2 = 183,
        OemSemicolon = 186, OemPlus = 187, OemComma = 188, OemMinus = 189, OemPeriod = 190, OemQuestion = 191, OemTilde = 192,
        ChatPadGreen = 202, ChatPadOrange = 203,
        OemOpenBrackets = 219, OemPipe = 220, OemCloseBrackets = 221, OemQuotes = 222, Oem8 = 223, OemBackslash = 226, ProcessKey = 229,
        OemCopy = 242, OemAuto = 243, OemEnlW = 244, Attn = 246, Crsel = 247, Exsel = 248, EraseEof = 249, Play = 250, Zoom = 251, Pa1 = 253, OemClear = 254
    }

    public enum ButtonState { Released, Pressed }

    public struct KeyboardState
    {
        ulong mBits0, mBits1, mBits2, mBits3;

        internal void Set(Keys _key, bool _bDown)
        {
            int i = (int)_key & 0xFF;
            ulong uiMask = 1UL << (i & 63);
            switch (i >> 6)
            {
            case 0: mBits0 = _bDown ? mBits0 | uiMask : mBits0 & ~uiMask; break;
            case 1: mBits1 = _bDown ? mBits1 | uiMask : mBits1 & ~uiMask; break;
            case 2: mBits2 = _bDown ? mBits2 | uiMask : mBits2 & ~uiMask; break;
            default: mBits3 = _bDown ? mBits3 | uiMask : mBits3 & ~uiMask; break;
            }
        }

        public bool IsKeyDown(Keys _key)
        {
            int i = (int)_key;
            if (i <= 0 || i > 255) return false;
            ulong uiBits = (i >> 6) == 0 ? mBits0 : (i >> 6) == 1 ? mBits1 : (i >> 6) == 2 ? mBits2 : mBits3;
            return (uiBits & (1UL << (i & 63))) != 0;
        }

        public static bool operator ==(KeyboardState _a, KeyboardState _b) { return _a.mBits0 == _b.mBits0 && _a.mBits1 == _b.mBits1 && _a.mBits2 == _b.mBits2 && _a.mBits3 == _b.mBits3; }
        public static bool operator !=(KeyboardState _a, KeyboardState _b) { return !(_a == _b); }
        public override bool Equals(object _obj) { return _obj is KeyboardState && this == (KeyboardState)_obj; }
        public override int GetHashCode() { return (mBits0 ^ mBits1 ^ mBits2 ^ mBits3).GetHashCode(); }
    }

    public struct MouseState
    {
        public MouseState(int _x, int _y, int _scrollWheel, ButtonState _leftButton, ButtonState _middleButton, ButtonState _rightButton, ButtonState _xButton1, ButtonState _xButton2)
            : this()
        {
            X = _x; Y = _y; ScrollWheelValue = _scrollWheel;
            LeftButton = _leftButton; MiddleButton = _middleButton; RightButton = _rightButton; XButton1 = _xButton1; XButton2 = _xButton2;
        }

        public int X { get; internal set; }
        public int Y { get; internal set; }
        public int ScrollWheelValue { get; internal set; }
        public ButtonState LeftButton { get; internal set; }
        public ButtonState MiddleButton { get; internal set; }
        public ButtonState RightButton { get; internal set; }
        public ButtonState XButton1 { get; internal set; }
        public ButtonState XButton2 { get; internal set; }

        public static bool operator ==(MouseState _a, MouseState _b)
        {
            return _a.X == _b.X && _a.Y == _b.Y && _a.ScrollWheelValue == _b.ScrollWheelValue && _a.LeftButton == _b.LeftButton && _a.MiddleButton == _b.MiddleButton
                && _a.RightButton == _b.RightButton && _a.XButton1 == _b.XButton1 && _a.XButton2 == _b.XButton2;
        }
        public static bool operator !=(MouseState _a, MouseState _b) { return !(_a == _b); }
        public override bool Equals(object _obj) { return _obj is MouseState && this == (MouseState)_obj; }
        public override int GetHashCode() { return X ^ (Y << 12) ^ (ScrollWheelValue << 20) ^ ((int)LeftButton << 1) ^ ((int)RightButton << 2) ^ ((int)MiddleButton << 3); }
        public override string ToString() { return "{X:" + X + " Y:" + Y + " LeftButton:" + LeftButton + " MiddleButton:" + MiddleButton + " RightButton:" + RightButton + " ScrollWheelValue:" + ScrollWheelValue + "}"; }
    }

    public static class Keyboard
    {
        static KeyboardState sState;

        public static KeyboardState GetState() { return sState; }

        internal static void Clear() { sState = new KeyboardState(); }

        internal static void Attach(System.Windows.Forms.Form _form)
        {
            _form.KeyDown += (object _sender, System.Windows.Forms.KeyEventArgs _e) => Apply(_e.KeyCode, true);
            _form.KeyUp += (object _sender, System.Windows.Forms.KeyEventArgs _e) => Apply(_e.KeyCode, false);
        }

        // WinForms key codes are the same virtual-key codes as XNA's Keys, except the generic Shift/Control/Alt
        static void Apply(System.Windows.Forms.Keys _keyCode, bool _bDown)
        {
            switch (_keyCode)
            {
            // This stub records right-hand Shift, Control and Alt as the left-hand key, so
            // RightShift, RightControl and RightAlt never read as down; XNA reports each side
            // separately. Releasing either side clears both sides.
            case System.Windows.Forms.Keys.ShiftKey:
                sState.Set(Keys.LeftShift, _bDown);
                if (!_bDown) sState.Set(Keys.RightShift, false);
                break;
            case System.Windows.Forms.Keys.ControlKey:
                sState.Set(Keys.LeftControl, _bDown);
                if (!_bDown) sState.Set(Keys.RightControl, false);
                break;
            case System.Windows.Forms.Keys.Menu:
                sState.Set(Keys.LeftAlt, _bDown);
                if (!_bDown) sState.Set(Keys.RightAlt, false);
                break;
            default:
                int iCode = (int)(_keyCode & System.Windows.Forms.Keys.KeyCode);
                if (iCode > 0 && iCode < 256) sState.Set((Keys)iCode, _bDown);
                break;
            }
        }
    }

    public static class Mouse
    {
        static MouseState sState;
        static System.Windows.Forms.Form sForm;

        /// <summary>
        /// This stub changes the returned state only through the form's mouse events, so the
        /// position stays at the last event's values instead of following the cursor outside the
        /// form; XNA reads the cursor position relative to the window on each call.
        /// </summary>
        public static MouseState GetState() { return sState; }

        public static void SetPosition(int _x, int _y)
        {
            sState.X = _x;
            sState.Y = _y;
            if (sForm != null && sForm.IsHandleCreated) System.Windows.Forms.Cursor.Position = sForm.PointToScreen(new System.Drawing.Point(_x, _y));
        }

        internal static void Attach(System.Windows.Forms.Form _form)
        {
            sForm = _form;
            _form.MouseMove += (object _sender, System.Windows.Forms.MouseEventArgs _e) => { sState.X = _e.X; sState.Y = _e.Y; };
            _form.MouseDown += (object _sender, System.Windows.Forms.MouseEventArgs _e) => SetButtons(_e, ButtonState.Pressed);
            _form.MouseUp += (object _sender, System.Windows.Forms.MouseEventArgs _e) => SetButtons(_e, ButtonState.Released);
            _form.MouseWheel += (object _sender, System.Windows.Forms.MouseEventArgs _e) => { sState.ScrollWheelValue += _e.Delta; };
        }

        static void SetButtons(System.Windows.Forms.MouseEventArgs _e, ButtonState _state)
        {
            sState.X = _e.X;
            sState.Y = _e.Y;
            if ((_e.Button & System.Windows.Forms.MouseButtons.Left) != 0) sState.LeftButton = _state;
            if ((_e.Button & System.Windows.Forms.MouseButtons.Right) != 0) sState.RightButton = _state;
            if ((_e.Button & System.Windows.Forms.MouseButtons.Middle) != 0) sState.MiddleButton = _state;
            if ((_e.Button & System.Windows.Forms.MouseButtons.XButton1) != 0) sState.XButton1 = _state;
            if ((_e.Button & System.Windows.Forms.MouseButtons.XButton2) != 0) sState.XButton2 = _state;
        }
    }
}
