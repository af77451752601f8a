// Replacement of NuclearWinter: TextArea, a multi-line code editor (caret, selection, clipboard, line numbers, Lua highlighting, remote carets).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public class TextCaret
    {
        protected readonly TextArea mTextArea;
        int miStartOffset;
        int miEndOffset;
        public int StartOffset { get { return miStartOffset; } set { miStartOffset = Clamp(value); } }
        public int EndOffset { get { return miEndOffset; } set { miEndOffset = Clamp(value); } }
        public bool HasSelection { get { return miStartOffset != miEndOffset; } }
        public int SelectionStart { get { return Math.Min(miStartOffset, miEndOffset); } }
        public int SelectionEnd { get { return Math.Max(miStartOffset, miEndOffset); } }

        public TextCaret(TextArea _textArea) { mTextArea = _textArea; }

        int Clamp(int _iOffset) { return Math.Max(0, Math.Min(_iOffset, mTextArea.Text.Length)); }

        public void SetSelection(int _iStartOffset, int _iEndOffset)
        {
            StartOffset = _iStartOffset;
            EndOffset = _iEndOffset;
            mTextArea.OnCaretMoved(this);
        }

        internal void SetCaret(int _iOffset, bool _bSelect)
        {
            EndOffset = _iOffset;
            if(!_bSelect) StartOffset = EndOffset;
            mTextArea.OnCaretMoved(this);
        }
    }

    public class RemoteTextCaret : TextCaret
    {
        public Color CaretColor = Color.Red;

        public RemoteTextCaret(string _strName, TextArea _textArea) : base(_textArea) { }
    }

    public class TextArea : Widget
    {
        static readonly HashSet<string> sLuaKeywords = new HashSet<string> { "and", "break", "do", "else", "elseif", "end", "false", "for", "function", "if", "in", "local", "nil", "not", "or", "repeat", "return", "then", "true", "until", "while" };

        public TextAreaStyle Style;
        string mstrText = "";
        public string Text { get { return mstrText; } }
        public bool IsReadOnly;
        public bool DisplayLineNumbers;
        public bool EnableLuaHighlight;
        public TextCaret Caret { get; private set; }
        public Dictionary<ushort, RemoteTextCaret> RemoteCaretsById { get; private set; }
        public Scrollbar Scrollbar { get; private set; }

        public Func<TextArea, int, string, bool> TextInsertedHandler;
        public Func<TextArea, int, int, bool> TextRemovedHandler;
        public Action<TextCaret> CaretMovedHandler;

        List<int> mliLineStarts = new List<int> { 0 };
        int miHorizontalScroll;
        float mfCaretTimer;
        bool mbSelecting;
        bool mbScrollToCaret;

        public override bool CanFocus { get { return true; } }

        public TextArea(Screen _screen) : base(_screen)
        {
            Style = new TextAreaStyle { Font = _screen.Style.MediumFont };
            Caret = new TextCaret(this);
            RemoteCaretsById = new Dictionary<ushort, RemoteTextCaret>();
            Scrollbar = new Scrollbar(this);
            mPadding = _screen.Style.TextAreaPadding;
        }

        UIFont Font { get { return Style.Font ?? Screen.Style.MediumFont; } }
        int LineHeight { get { return Math.Max(Font.LineSpacing, (int)Font.MeasureString("Ay").Y); } }
        int GutterWidth { get { return DisplayLineNumbers ? (int)Font.MeasureString(mliLineStarts.Count.ToString()).X + 30 : 0; } }
        Rectangle TextRect { get { var inner = Padding.Shrink(LayoutRect); return new Rectangle(inner.X + GutterWidth, inner.Y, Math.Max(0, inner.Width - GutterWidth), inner.Height); } }

        internal void OnCaretMoved(TextCaret _caret)
        {
            if(_caret != Caret) return;
            mfCaretTimer = 0f;
            if(CaretMovedHandler != null) CaretMovedHandler(_caret);
        }

        //----------------------------------------------------------------------
        public void ReplaceContent(string _strText)
        {
            mstrText = (_strText ?? "").Replace("\r", "");
            mliLineStarts = new List<int> { 0 };
            for(int i = 0; i < mstrText.Length; i++) if(mstrText[i] == '\n') mliLineStarts.Add(i + 1);
            Caret.StartOffset = Caret.StartOffset;
            Caret.EndOffset = Caret.EndOffset;
            foreach(var caret in RemoteCaretsById.Values) { caret.StartOffset = caret.StartOffset; caret.EndOffset = caret.EndOffset; }
        }

        public void ScrollToCaret() { mbScrollToCaret = true; }

        int LineOf(int _iOffset)
        {
            int iLine = mliLineStarts.BinarySearch(_iOffset);
            return iLine >= 0 ? iLine : ~iLine - 1;
        }

        int LineEnd(int _iLine) { return _iLine + 1 < mliLineStarts.Count ? mliLineStarts[_iLine + 1] - 1 : mstrText.Length; }
        string LineText(int _iLine) { return mstrText.Substring(mliLineStarts[_iLine], LineEnd(_iLine) - mliLineStarts[_iLine]); }
        static string Display(string _strText) { return _strText.Replace("\t", "    "); }
        int XOf(int _iOffset) { int iLine = LineOf(_iOffset); return (int)Font.MeasureString(Display(mstrText.Substring(mliLineStarts[iLine], _iOffset - mliLineStarts[iLine]))).X; }

        int OffsetAt(int _iLine, int _iX)
        {
            _iLine = Math.Max(0, Math.Min(_iLine, mliLineStarts.Count - 1));
            string strLine = LineText(_iLine);
            for(int i = 0; i < strLine.Length; i++)
            {
                float fLeft = Font.MeasureString(Display(strLine.Substring(0, i))).X;
                float fRight = Font.MeasureString(Display(strLine.Substring(0, i + 1))).X;
                if(_iX < (fLeft + fRight) / 2) return mliLineStarts[_iLine] + i;
            }
            return mliLineStarts[_iLine] + strLine.Length;
        }

        int OffsetFromPoint(Point _point)
        {
            var rect = TextRect;
            int iLine = (_point.Y - rect.Y + (int)Scrollbar.LerpOffset) / LineHeight;
            return OffsetAt(iLine, _point.X - rect.X + miHorizontalScroll);
        }

        //----------------------------------------------------------------------
        bool DeleteRange(int _iStart, int _iEnd)
        {
            if(_iEnd <= _iStart) return true;
            if(TextRemovedHandler != null && !TextRemovedHandler(this, _iStart, _iEnd)) return false;
            ReplaceContent(mstrText.Remove(_iStart, _iEnd - _iStart));
            Caret.SetCaret(_iStart, false);
            mbScrollToCaret = true;
            return true;
        }

        void InsertText(string _strText)
        {
            if(IsReadOnly) return;
            _strText = (_strText ?? "").Replace("\r", "");
            if(Caret.HasSelection && !DeleteRange(Caret.SelectionStart, Caret.SelectionEnd)) return;
            if(_strText.Length == 0) return;
            int iOffset = Caret.EndOffset;
            if(TextInsertedHandler != null && !TextInsertedHandler(this, iOffset, _strText)) return;
            ReplaceContent(mstrText.Insert(iOffset, _strText));
            Caret.SetCaret(iOffset + _strText.Length, false);
            mbScrollToCaret = true;
        }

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
            int iCaret = Caret.EndOffset;
            int iLine = LineOf(iCaret);
            int iPageLines = Math.Max(1, TextRect.Height / LineHeight);
            switch(_key)
            {
                case Keys.Left: Move(!bShift && Caret.HasSelection ? Caret.SelectionStart : iCaret - 1, bShift); break;
                case Keys.Right: Move(!bShift && Caret.HasSelection ? Caret.SelectionEnd : iCaret + 1, bShift); break;
                case Keys.Up: Move(iLine == 0 ? 0 : OffsetAt(iLine - 1, XOf(iCaret)), bShift); break;
                case Keys.Down: Move(iLine + 1 >= mliLineStarts.Count ? mstrText.Length : OffsetAt(iLine + 1, XOf(iCaret)), bShift); break;
                case Keys.PageUp: Move(OffsetAt(iLine - iPageLines, XOf(iCaret)), bShift); break;
                case Keys.PageDown: Move(OffsetAt(iLine + iPageLines, XOf(iCaret)), bShift); break;
                case Keys.Home: Move(bCtrl ? 0 : mliLineStarts[iLine], bShift); break;
                case Keys.End: Move(bCtrl ? mstrText.Length : LineEnd(iLine), bShift); break;
                case Keys.Back:
                    if(IsReadOnly) break;
                    if(Caret.HasSelection) DeleteRange(Caret.SelectionStart, Caret.SelectionEnd);
                    else if(iCaret > 0) DeleteRange(iCaret - 1, iCaret);
                    break;
                case Keys.Delete:
                    if(IsReadOnly) break;
                    if(Caret.HasSelection) DeleteRange(Caret.SelectionStart, Caret.SelectionEnd);
                    else if(iCaret < mstrText.Length) DeleteRange(iCaret, iCaret + 1);
                    break;
                case Keys.Enter:
                {
                    string strLine = LineText(iLine);
                    string strIndent = new string(strLine.TakeWhile(c => c == ' ' || c == '\t').ToArray());
                    InsertText("\n" + strIndent);
                    break;
                }
                case Keys.Tab: if(!IsReadOnly) InsertText("\t"); else base.OnKeyPress(_key); break;
                default:
                    if(bCtrl && _key == Keys.A) { Caret.SetSelection(0, mstrText.Length); }
                    else if(bCtrl && _key == Keys.C) ClipboardHelper.SetText(SelectedText);
                    else if(bCtrl && _key == Keys.X && !IsReadOnly) { ClipboardHelper.SetText(SelectedText); if(Caret.HasSelection) DeleteRange(Caret.SelectionStart, Caret.SelectionEnd); }
                    else if(bCtrl && _key == Keys.V && !IsReadOnly) InsertText(ClipboardHelper.GetText());
                    else base.OnKeyPress(_key);
                    break;
            }
        }

        string SelectedText { get { return mstrText.Substring(Caret.SelectionStart, Caret.SelectionEnd - Caret.SelectionStart); } }

        void Move(int _iOffset, bool _bSelect)
        {
            Caret.SetCaret(_iOffset, _bSelect);
            mbScrollToCaret = true;
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton) return false;
            Screen.Focus(this);
            if(Scrollbar.OnMouseDown(Padding.Shrink(LayoutRect), _hitPoint)) return true;
            bool bShift = Screen.Game.InputMgr.IsShiftDown;
            Caret.SetCaret(OffsetFromPoint(_hitPoint), bShift);
            mbSelecting = true;
            return true;
        }

        protected internal override bool OnMouseDoubleClick(Point _hitPoint)
        {
            int iOffset = OffsetFromPoint(_hitPoint);
            int iStart = iOffset, iEnd = iOffset;
            while(iStart > 0 && (char.IsLetterOrDigit(mstrText[iStart - 1]) || mstrText[iStart - 1] == '_')) iStart--;
            while(iEnd < mstrText.Length && (char.IsLetterOrDigit(mstrText[iEnd]) || mstrText[iEnd] == '_')) iEnd++;
            Caret.SetSelection(iStart, iEnd);
            return true;
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if(Scrollbar.IsDragging) Scrollbar.OnMouseMove(Padding.Shrink(LayoutRect), _hitPoint);
            else if(mbSelecting) { Caret.SetCaret(OffsetFromPoint(_hitPoint), true); mbScrollToCaret = true; }
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton) { mbSelecting = false; Scrollbar.IsDragging = false; }
        protected internal override void OnMouseWheel(Point _hitPoint, int _iDelta) { Scrollbar.OnMouseWheel(_iDelta); }
        public override void OnMouseEnter(Point _hitPoint) { Screen.Game.SetCursor(MouseCursor.IBeam); }
        public override void OnMouseOut(Point _hitPoint) { Screen.Game.SetCursor(MouseCursor.Default); }

        public override void Update(float _fElapsedTime)
        {
            mfCaretTimer += _fElapsedTime;
            var rect = TextRect;
            if(Font == null) return;
            int iLineHeight = LineHeight;
            if(mbScrollToCaret && rect.Height > 0)
            {
                mbScrollToCaret = false;
                int iCaretY = LineOf(Caret.EndOffset) * iLineHeight;
                if(iCaretY < Scrollbar.Offset) Scrollbar.Offset = iCaretY;
                else if(iCaretY + iLineHeight > Scrollbar.Offset + rect.Height) Scrollbar.Offset = iCaretY + iLineHeight - rect.Height;
                Scrollbar.LerpOffset = Scrollbar.Offset;
                int iCaretX = XOf(Caret.EndOffset);
                if(iCaretX < miHorizontalScroll) miHorizontalScroll = Math.Max(0, iCaretX - 50);
                else if(iCaretX > miHorizontalScroll + rect.Width - 10) miHorizontalScroll = iCaretX - rect.Width + 50;
            }
            Scrollbar.Update(_fElapsedTime, mliLineStarts.Count * iLineHeight - rect.Height);
        }

        //----------------------------------------------------------------------
        Color TokenColor(string _strToken, bool _bIsString)
        {
            if(_bIsString) return Style.StringColor;
            if(_strToken.Length > 0 && char.IsDigit(_strToken[0])) return Style.NumberColor;
            if(sLuaKeywords.Contains(_strToken)) return Style.KeywordColor;
            if(Style.CustomKeywords != null && Style.CustomKeywords.Contains(_strToken)) return Style.CustomKeywordColor;
            return Screen.Style.EditBoxTextColor;
        }

        void DrawLine(string _strLine, Vector2 _vPos)
        {
            var defaultColor = Screen.Style.EditBoxTextColor;
            if(!EnableLuaHighlight) { TextDrawer.Draw(Screen, Font, Display(_strLine), _vPos, defaultColor); return; }
            int i = 0;
            while(i < _strLine.Length)
            {
                int iStart = i;
                Color color;
                char c = _strLine[i];
                if(c == '-' && i + 1 < _strLine.Length && _strLine[i + 1] == '-') { i = _strLine.Length; color = Color.Gray; }
                else if(c == '"' || c == '\'')
                {
                    i++;
                    while(i < _strLine.Length && _strLine[i] != c) { if(_strLine[i] == '\\') i++; i++; }
                    i = Math.Min(_strLine.Length, i + 1);
                    color = Style.StringColor;
                }
                else if(char.IsLetterOrDigit(c) || c == '_')
                {
                    while(i < _strLine.Length && (char.IsLetterOrDigit(_strLine[i]) || _strLine[i] == '_' || (char.IsDigit(c) && _strLine[i] == '.'))) i++;
                    color = TokenColor(_strLine.Substring(iStart, i - iStart), false);
                }
                else { i++; color = defaultColor; }
                float fX = Font.MeasureString(Display(_strLine.Substring(0, iStart))).X;
                TextDrawer.Draw(Screen, Font, Display(_strLine.Substring(iStart, i - iStart)), new Vector2(_vPos.X + fX, _vPos.Y), color);
            }
        }

        void DrawSelection(int _iStart, int _iEnd, Color _color, int _iFirstLine, int _iLastLine, Rectangle _rect)
        {
            int iLineHeight = LineHeight;
            for(int iLine = Math.Max(_iFirstLine, LineOf(_iStart)); iLine <= Math.Min(_iLastLine, LineOf(_iEnd)); iLine++)
            {
                int iFrom = Math.Max(_iStart, mliLineStarts[iLine]);
                int iTo = Math.Min(_iEnd, LineEnd(iLine));
                int iX1 = XOf(iFrom), iX2 = XOf(iTo) + (iTo < _iEnd ? 6 : 0);
                int iY = _rect.Y + iLine * iLineHeight - (int)Scrollbar.LerpOffset;
                Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(_rect.X + iX1 - miHorizontalScroll, iY, iX2 - iX1, iLineHeight), _color);
            }
        }

        void DrawCaretAt(int _iOffset, Color _color, Rectangle _rect)
        {
            int iY = _rect.Y + LineOf(_iOffset) * LineHeight - (int)Scrollbar.LerpOffset;
            Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(_rect.X + XOf(_iOffset) - miHorizontalScroll, iY, 2, LineHeight), _color);
        }

        public override void Draw()
        {
            if(Screen.Style.TextAreaFrame != null) Screen.DrawBox(Screen.Style.TextAreaFrame, LayoutRect, 30, Color.White);
            if(Font == null) return;
            var inner = Padding.Shrink(LayoutRect);
            var rect = TextRect;
            int iLineHeight = LineHeight;
            int iFirstLine = Math.Max(0, (int)Scrollbar.LerpOffset / iLineHeight);
            int iLastLine = Math.Min(mliLineStarts.Count - 1, ((int)Scrollbar.LerpOffset + rect.Height) / iLineHeight + 1);

            if(DisplayLineNumbers)
            {
                var gutter = new Rectangle(LayoutRect.X, LayoutRect.Y, inner.X - LayoutRect.X + GutterWidth - 10, LayoutRect.Height);
                if(Screen.Style.TextAreaGutterFrame != null) Screen.DrawBox(Screen.Style.TextAreaGutterFrame, gutter, Screen.Style.TextAreaGutterCornerSize, Color.White);
                Screen.PushScissorRectangle(new Rectangle(gutter.X, inner.Y, gutter.Width, inner.Height));
                for(int iLine = iFirstLine; iLine <= iLastLine; iLine++)
                {
                    string strNumber = (iLine + 1).ToString();
                    float fWidth = Font.MeasureString(strNumber).X;
                    TextDrawer.Draw(Screen, Font, strNumber, new Vector2(gutter.Right - 10 - fWidth, rect.Y + iLine * iLineHeight - (int)Scrollbar.LerpOffset), Screen.Style.DefaultTextColor * 0.5f);
                }
                Screen.PopScissorRectangle();
            }

            int iScissorOffset = Screen.Style.TextAreaScissorOffset;
            Screen.PushScissorRectangle(new Rectangle(rect.X - iScissorOffset, rect.Y - iScissorOffset, rect.Width + iScissorOffset * 2, rect.Height + iScissorOffset * 2));
            foreach(var caret in RemoteCaretsById.Values)
            {
                if(caret.HasSelection) DrawSelection(caret.SelectionStart, caret.SelectionEnd, caret.CaretColor * 0.3f, iFirstLine, iLastLine, rect);
                DrawCaretAt(caret.EndOffset, caret.CaretColor, rect);
            }
            if(Caret.HasSelection) DrawSelection(Caret.SelectionStart, Caret.SelectionEnd, Screen.Style.DefaultLinkColor * 0.3f, iFirstLine, iLastLine, rect);
            for(int iLine = iFirstLine; iLine <= iLastLine; iLine++)
                DrawLine(LineText(iLine), new Vector2(rect.X - miHorizontalScroll, rect.Y + iLine * iLineHeight - (int)Scrollbar.LerpOffset));
            if(HasFocus && !IsReadOnly && (mfCaretTimer % 1f) < 0.5f) DrawCaretAt(Caret.EndOffset, Screen.Style.EditBoxTextColor, rect);
            Screen.PopScissorRectangle();
            Scrollbar.Draw(inner);
        }
    }
}
