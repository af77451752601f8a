// Replacement of NuclearWinter: EditBox, a one-line text field (caret, selection, clipboard, filters, validation).
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    internal static class ClipboardHelper
    {
        public static string GetText()
        {
            // Any clipboard failure gives empty text here, where Windows Forms would throw: a
            // ThreadStateException when the calling thread is not STA, or an ExternalException
            // when the clipboard is busy.
            try { return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : ""; }
            catch(Exception) { return ""; }
        }

        public static void SetText(string _strText)
        {
            // Windows Forms throws ArgumentNullException for null or empty text. Here such text is
            // dropped, so copying an empty selection leaves the clipboard unchanged.
            if(string.IsNullOrEmpty(_strText)) return;
            // Failures to set the clipboard are swallowed here, while Windows Forms throws; a
            // failed copy or cut leaves the old clipboard content with no error.
            try { System.Windows.Forms.Clipboard.SetText(_strText); }
            catch(Exception) { }
        }
    }

    public class EditBox : Widget
    {
        public static Func<char, bool> IntegerValidator = (char _char) => char.IsDigit(_char) || _char == '-';
        public static Func<char, bool> FloatValidator = (char _char) => char.IsDigit(_char) || _char == '-' || _char == '.' || _char == ',';

        public static void SelectAll(EditBox _editBox) { _editBox.SelectAll(); }

        string mstrText = "";
        public string Text
        {
            get { return mstrText; }
            set
            {
                mstrText = value ?? "";
                if(MaxLength > 0 && mstrText.Length > MaxLength) mstrText = mstrText.Substring(0, MaxLength);
                CaretOffset = Math.Min(CaretOffset, mstrText.Length);
                SelectionOffset = Math.Min(SelectionOffset, mstrText.Length);
            }
        }
        public string PlaceholderText = "";
        public int MaxLength;
        public bool IsReadOnly;
        public Texture2D Frame;
        public Color TextColor;
        public UIFont Font;
        public bool EnableScrolling = true;
        public bool CanBeEscapeCleared;

        internal int CaretOffset { get; private set; }
        internal int SelectionOffset { get; private set; }
        internal bool HasSelection { get { return CaretOffset != SelectionOffset; } }
        int SelectionStart { get { return Math.Min(CaretOffset, SelectionOffset); } }
        int SelectionEnd { get { return Math.Max(CaretOffset, SelectionOffset); } }

        public int TextWidth { get { return Font != null ? (int)Font.MeasureString(mstrText).X : 0; } }

        public Action<EditBox> BlurHandler;
        public Action<EditBox> FocusHandler;
        public Action<EditBox> ValidateHandler;
        public Func<char, bool> TextEnteredHandler;
        public Action<EditBox, int, string> TextInsertedHandler;
        public Action<EditBox, int, int> TextRemovedHandler;
        public Func<string, string> LookupHandler;

        int miScrollOffset;
        float mfCaretTimer;
        bool mbSelecting;

        public override bool CanFocus { get { return true; } }

        public EditBox(Screen _screen, string _strText = "", Func<char, bool> _textEnteredHandler = null) : base(_screen)
        {
            mstrText = _strText ?? "";
            TextEnteredHandler = _textEnteredHandler;
            Frame = _screen.Style.EditBoxFrame;
            TextColor = _screen.Style.EditBoxTextColor;
            Font = _screen.Style.MediumFont;
            mPadding = _screen.Style.EditBoxPadding;
            UpdateContentSize();
        }

        protected override void UpdateContentSize()
        {
            ContentWidth = Math.Max(100, TextWidth + Padding.Horizontal);
            ContentHeight = Screen.Style.DefaultButtonHeight;
            base.UpdateContentSize();
        }

        //----------------------------------------------------------------------
        public void SelectAll()
        {
            SelectionOffset = 0;
            CaretOffset = mstrText.Length;
        }

        public void ClearSelection()
        {
            SelectionOffset = CaretOffset;
        }

        void MoveCaret(int _iOffset, bool _bSelect)
        {
            CaretOffset = Math.Max(0, Math.Min(mstrText.Length, _iOffset));
            if(!_bSelect) SelectionOffset = CaretOffset;
            mfCaretTimer = 0f;
        }

        void DeleteSelection()
        {
            if(!HasSelection) return;
            int iStart = SelectionStart, iCount = SelectionEnd - SelectionStart;
            RemoveText(iStart, iCount);
        }

        void RemoveText(int _iStart, int _iCount)
        {
            if(_iCount <= 0) return;
            if(TextRemovedHandler != null) TextRemovedHandler(this, _iStart, _iCount);
            mstrText = mstrText.Remove(_iStart, _iCount);
            CaretOffset = SelectionOffset = _iStart;
            mfCaretTimer = 0f;
        }

        void InsertText(string _strText)
        {
            if(IsReadOnly) return;
            _strText = new string((_strText ?? "").Where(c => !char.IsControl(c) && (TextEnteredHandler == null || TextEnteredHandler(c))).ToArray());
            if(HasSelection) DeleteSelection();
            if(MaxLength > 0) _strText = _strText.Substring(0, Math.Max(0, Math.Min(_strText.Length, MaxLength - mstrText.Length)));
            if(_strText.Length == 0) return;
            int iOffset = CaretOffset;
            if(TextInsertedHandler != null) TextInsertedHandler(this, iOffset, _strText);
            mstrText = mstrText.Insert(iOffset, _strText);
            CaretOffset = SelectionOffset = iOffset + _strText.Length;
            mfCaretTimer = 0f;
        }

        int WordBoundary(int _iOffset, int _iDirection)
        {
            int i = _iOffset;
            if(_iDirection < 0)
            {
                while(i > 0 && char.IsWhiteSpace(mstrText[i - 1])) i--;
                while(i > 0 && !char.IsWhiteSpace(mstrText[i - 1])) i--;
            }
            else
            {
                while(i < mstrText.Length && !char.IsWhiteSpace(mstrText[i])) i++;
                while(i < mstrText.Length && char.IsWhiteSpace(mstrText[i])) i++;
            }
            return i;
        }

        //----------------------------------------------------------------------
        protected internal override void OnTextEntered(char _char)
        {
            if(IsReadOnly) return;
            InsertText(_char.ToString());
        }

        protected internal override void OnKeyPress(Keys _key)
        {
            var input = Screen.Game.InputMgr;
            bool bShift = input.IsShiftDown;
            bool bCtrl = input.IsShortcutKeyDown();
            switch(_key)
            {
                case Keys.Left: MoveCaret(!bShift && HasSelection ? SelectionStart : bCtrl ? WordBoundary(CaretOffset, -1) : CaretOffset - 1, bShift); break;
                case Keys.Right: MoveCaret(!bShift && HasSelection ? SelectionEnd : bCtrl ? WordBoundary(CaretOffset, 1) : CaretOffset + 1, bShift); break;
                case Keys.Home: MoveCaret(0, bShift); break;
                case Keys.End: MoveCaret(mstrText.Length, bShift); break;
                case Keys.Back:
                    if(IsReadOnly) break;
                    if(HasSelection) DeleteSelection();
                    else if(CaretOffset > 0) { int iStart = bCtrl ? WordBoundary(CaretOffset, -1) : CaretOffset - 1; RemoveText(iStart, CaretOffset - iStart); }
                    break;
                case Keys.Delete:
                    if(IsReadOnly) break;
                    if(HasSelection) DeleteSelection();
                    else if(CaretOffset < mstrText.Length) { int iEnd = bCtrl ? WordBoundary(CaretOffset, 1) : CaretOffset + 1; RemoveText(CaretOffset, iEnd - CaretOffset); }
                    break;
                case Keys.Enter:
                    if(ValidateHandler != null) ValidateHandler(this);
                    else base.OnKeyPress(_key);
                    break;
                case Keys.Escape:
                    if(CanBeEscapeCleared && mstrText.Length > 0 && !IsReadOnly) { SelectAll(); DeleteSelection(); }
                    else base.OnKeyPress(_key);
                    break;
                case Keys.Tab:
                    if(LookupHandler != null && !IsReadOnly)
                    {
                        int iWordStart = CaretOffset;
                        while(iWordStart > 0 && !char.IsWhiteSpace(mstrText[iWordStart - 1])) iWordStart--;
                        string strLookup = mstrText.Substring(iWordStart, CaretOffset - iWordStart);
                        if(strLookup.Length == 0) break;
                        string strResult = LookupHandler(strLookup);
                        if(strResult != null && strResult != strLookup)
                        {
                            SelectionOffset = iWordStart;
                            InsertText(strResult);
                        }
                    }
                    else base.OnKeyPress(_key);
                    break;
                default:
                    if(bCtrl && _key == Keys.A) SelectAll();
                    else if(bCtrl && _key == Keys.C) ClipboardHelper.SetText(mstrText.Substring(SelectionStart, SelectionEnd - SelectionStart));
                    else if(bCtrl && _key == Keys.X && !IsReadOnly) { ClipboardHelper.SetText(mstrText.Substring(SelectionStart, SelectionEnd - SelectionStart)); DeleteSelection(); }
                    else if(bCtrl && _key == Keys.V && !IsReadOnly) InsertText(ClipboardHelper.GetText().Replace("\r", "").Replace("\n", " "));
                    else base.OnKeyPress(_key);
                    break;
            }
        }

        protected internal override void OnFocus()
        {
            mfCaretTimer = 0f;
            if(FocusHandler != null) FocusHandler(this);
        }

        protected internal override void OnBlur()
        {
            ClearSelection();
            if(BlurHandler != null) BlurHandler(this);
        }

        int OffsetFromPoint(Point _point)
        {
            if(Font == null) return 0;
            int iX = _point.X - (Padding.Shrink(LayoutRect).X - miScrollOffset);
            for(int i = 0; i < mstrText.Length; i++)
            {
                float fLeft = Font.MeasureString(mstrText.Substring(0, i)).X;
                float fRight = Font.MeasureString(mstrText.Substring(0, i + 1)).X;
                if(iX < (fLeft + fRight) / 2) return i;
            }
            return mstrText.Length;
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton) return false;
            bool bHadFocus = HasFocus;
            Screen.Focus(this);
            if(bHadFocus || !HasSelection)
            {
                bool bShift = Screen.Game.InputMgr.IsShiftDown;
                MoveCaret(OffsetFromPoint(_hitPoint), bShift);
            }
            mbSelecting = true;
            return true;
        }

        protected internal override bool OnMouseDoubleClick(Point _hitPoint)
        {
            int iOffset = OffsetFromPoint(_hitPoint);
            int iStart = iOffset, iEnd = iOffset;
            while(iStart > 0 && !char.IsWhiteSpace(mstrText[iStart - 1])) iStart--;
            while(iEnd < mstrText.Length && !char.IsWhiteSpace(mstrText[iEnd])) iEnd++;
            SelectionOffset = iStart;
            CaretOffset = iEnd;
            return true;
        }

        public override void OnMouseMove(Point _hitPoint) { if(mbSelecting) MoveCaret(OffsetFromPoint(_hitPoint), true); }
        protected internal override void OnMouseUp(Point _hitPoint, int _iButton) { mbSelecting = false; }
        public override void OnMouseEnter(Point _hitPoint) { Screen.Game.SetCursor(MouseCursor.IBeam); }
        public override void OnMouseOut(Point _hitPoint) { Screen.Game.SetCursor(MouseCursor.Default); }

        public override void Update(float _fElapsedTime) { mfCaretTimer += _fElapsedTime; }

        public override void Draw()
        {
            var rect = LayoutRect;
            if(Frame != null) Screen.DrawBox(Frame, rect, Screen.Style.EditBoxCornerSize, Color.White);
            if(IsHovered && Screen.Style.EditBoxHoverOverlay != null && !IsReadOnly) Screen.DrawBox(Screen.Style.EditBoxHoverOverlay, rect, Screen.Style.EditBoxCornerSize, Color.White);
            if(Font == null) return;
            var inner = Padding.Shrink(rect);

            // Keep the caret visible
            int iCaretX = (int)Font.MeasureString(mstrText.Substring(0, CaretOffset)).X;
            if(iCaretX - miScrollOffset > inner.Width - 2) miScrollOffset = iCaretX - inner.Width + 2;
            if(iCaretX - miScrollOffset < 0) miScrollOffset = iCaretX;
            if(TextWidth - miScrollOffset < inner.Width) miScrollOffset = Math.Max(0, TextWidth - inner.Width + 2);

            Screen.PushScissorRectangle(new Rectangle(inner.X - 1, rect.Y, inner.Width + 2, rect.Height));
            int iTextHeight = (int)Font.MeasureString("Ay").Y;
            int iY = inner.Center.Y - iTextHeight / 2;
            if(HasFocus && HasSelection)
            {
                int iStartX = (int)Font.MeasureString(mstrText.Substring(0, SelectionStart)).X;
                int iEndX = (int)Font.MeasureString(mstrText.Substring(0, SelectionEnd)).X;
                Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(inner.X + iStartX - miScrollOffset, iY, iEndX - iStartX, iTextHeight), Screen.Style.DefaultLinkColor * 0.3f);
            }
            if(mstrText.Length > 0) TextDrawer.Draw(Screen, Font, mstrText, new Vector2(inner.X - miScrollOffset, iY), TextColor);
            else if(!string.IsNullOrEmpty(PlaceholderText) && !HasFocus) TextDrawer.Draw(Screen, Font, PlaceholderText, new Vector2(inner.X, iY), TextColor * 0.5f);
            if(HasFocus && !IsReadOnly && (mfCaretTimer % 1f) < 0.5f)
                Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(inner.X + iCaretX - miScrollOffset, iY, 2, iTextHeight), TextColor);
            Screen.PopScissorRectangle();
        }
    }
}
