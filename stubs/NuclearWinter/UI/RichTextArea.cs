// Replacement of NuclearWinter: RichTextArea, a block/span rich text view and editor (TextBlock, TextSoup, TextSpan, carets).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public enum TextBlockType
    {
        Paragraph,
        Header1,
        Header2,
        OrderedList,
        UnorderedList,
        Default = Paragraph,
        Normal = Paragraph,
        Text = Paragraph,
    }

    public enum TextSpanType
    {
        Text,
        Link,
    }

    public class TextSpan
    {
        public string Text;
        public TextSpanType SpanType;
        public string Link;

        public TextSpan(string _strText) : this(_strText, TextSpanType.Text) { }
        public TextSpan(string _strText, TextSpanType _spanType) { Text = _strText ?? ""; SpanType = _spanType; }
        public TextSpan(string _strText, string _strLink) { Text = _strText ?? ""; SpanType = TextSpanType.Link; Link = _strLink; }

        internal TextSpan CloneWith(string _strText) { return new TextSpan(_strText, SpanType) { Link = Link }; }
    }

    public class TextSoup
    {
        public List<TextSpan> Spans { get; private set; }

        public TextSoup(List<TextSpan> _lSpans) { Spans = _lSpans ?? new List<TextSpan>(); }

        public string Text { get { var sb = new StringBuilder(); foreach(var span in Spans) sb.Append(span.Text); return sb.ToString(); } }

        public void Insert(int _iOffset, string _strText)
        {
            if(Spans.Count == 0) Spans.Add(new TextSpan(""));
            int iPos = 0;
            foreach(var span in Spans)
            {
                if(_iOffset <= iPos + span.Text.Length) { span.Text = span.Text.Insert(_iOffset - iPos, _strText); return; }
                iPos += span.Text.Length;
            }
            var last = Spans[Spans.Count - 1];
            last.Text += _strText;
        }

        public void Remove(int _iOffset, int _iCount)
        {
            int iPos = 0;
            foreach(var span in Spans)
            {
                int iStart = Math.Max(_iOffset, iPos), iEnd = Math.Min(_iOffset + _iCount, iPos + span.Text.Length);
                int iLength = span.Text.Length;
                if(iEnd > iStart) span.Text = span.Text.Remove(iStart - iPos, iEnd - iStart);
                iPos += iLength;
            }
            if(Spans.Count > 1) Spans.RemoveAll(x => x.Text.Length == 0);
        }

        // Splits at _iOffset: this soup keeps the start, the returned one gets the end
        public TextSoup Split(int _iOffset)
        {
            var lStart = new List<TextSpan>();
            var lEnd = new List<TextSpan>();
            int iPos = 0;
            foreach(var span in Spans)
            {
                int iCut = Math.Max(0, Math.Min(span.Text.Length, _iOffset - iPos));
                if(iCut > 0 || lStart.Count == 0) lStart.Add(span.CloneWith(span.Text.Substring(0, iCut)));
                if(iCut < span.Text.Length) lEnd.Add(span.CloneWith(span.Text.Substring(iCut)));
                iPos += span.Text.Length;
            }
            if(lEnd.Count == 0) lEnd.Add(new TextSpan(""));
            Spans = lStart;
            return new TextSoup(lEnd);
        }

        public void Append(TextSoup _soup)
        {
            Spans.AddRange(_soup.Spans.Where(x => x.Text.Length > 0));
            if(Spans.Count > 1) Spans.RemoveAll(x => x.Text.Length == 0);
        }
    }

    public class TextBlockData
    {
        public TextBlockType BlockType;
        public int IndentLevel;
        public TextSoup Content;

        public TextBlockData(string _strText, int indentationLevel = 0)
            : this(new List<TextSpan> { new TextSpan(_strText) }, indentationLevel, TextBlockType.Paragraph) { }

        public TextBlockData(List<TextSpan> _lSpans, int indentationLevel = 0, TextBlockType _blockType = TextBlockType.Paragraph)
        {
            Content = new TextSoup(_lSpans);
            IndentLevel = indentationLevel;
            BlockType = _blockType;
        }
    }

    public class TextBlock
    {
        public RichTextArea TextArea { get; private set; }
        public TextBlockType BlockType;
        public int IndentLevel;
        public Color Color;
        public TextSoup Content;

        public string Text { get { return Content.Text; } }

        // Layout cache
        internal string LayoutKey;
        internal List<int> LineStarts = new List<int>();
        internal List<int> LineEnds = new List<int>();
        internal int Y;
        internal int Height;

        public TextBlock(RichTextArea _textArea, string _strText, TextBlockType _blockType = TextBlockType.Paragraph, int _iIndentLevel = 0)
            : this(_textArea, new List<TextSpan> { new TextSpan(_strText) }, _textArea.Screen.Style.DefaultTextColor, _blockType, _iIndentLevel) { }

        public TextBlock(RichTextArea _textArea, string _strText, Color _color, TextBlockType _blockType = TextBlockType.Paragraph, int _iIndentLevel = 0)
            : this(_textArea, new List<TextSpan> { new TextSpan(_strText) }, _color, _blockType, _iIndentLevel) { }

        public TextBlock(RichTextArea _textArea, List<TextSpan> _lSpans, TextBlockType _blockType = TextBlockType.Paragraph)
            : this(_textArea, _lSpans, _textArea.Screen.Style.DefaultTextColor, _blockType, 0) { }

        public TextBlock(RichTextArea _textArea, List<TextSpan> _lSpans, Color _color, TextBlockType _blockType = TextBlockType.Paragraph, int _iIndentLevel = 0)
        {
            TextArea = _textArea;
            Content = new TextSoup(_lSpans != null && _lSpans.Count > 0 ? _lSpans : new List<TextSpan> { new TextSpan("") });
            Color = _color;
            BlockType = _blockType;
            IndentLevel = _iIndentLevel;
        }

        internal UIFont Font
        {
            get
            {
                var style = TextArea.Screen.Style;
                switch(BlockType)
                {
                    case TextBlockType.Header1: return style.LargeFont ?? style.MediumFont;
                    case TextBlockType.Header2: return style.ParagraphFont ?? style.MediumFont;
                    default: return style.MediumFont;
                }
            }
        }

        internal int LineHeight { get { return Math.Max(Font.LineSpacing, (int)Font.MeasureString("Ay").Y); } }
    }

    public class RichTextCaret
    {
        protected readonly RichTextArea mTextArea;
        public int StartTextBlockIndex;
        public int StartOffset;
        public int EndTextBlockIndex;
        public int EndOffset;

        public RichTextCaret(RichTextArea _textArea) { mTextArea = _textArea; }

        public bool HasSelection { get { return StartTextBlockIndex != EndTextBlockIndex || StartOffset != EndOffset; } }

        internal bool StartIsFirst { get { return StartTextBlockIndex < EndTextBlockIndex || (StartTextBlockIndex == EndTextBlockIndex && StartOffset <= EndOffset); } }

        internal void Clamp()
        {
            int iCount = mTextArea.TextBlocks.Count;
            if(iCount == 0) { StartTextBlockIndex = EndTextBlockIndex = StartOffset = EndOffset = 0; return; }
            StartTextBlockIndex = Math.Max(0, Math.Min(StartTextBlockIndex, iCount - 1));
            EndTextBlockIndex = Math.Max(0, Math.Min(EndTextBlockIndex, iCount - 1));
            StartOffset = Math.Max(0, Math.Min(StartOffset, mTextArea.TextBlocks[StartTextBlockIndex].Text.Length));
            EndOffset = Math.Max(0, Math.Min(EndOffset, mTextArea.TextBlocks[EndTextBlockIndex].Text.Length));
        }

        internal void Set(int _iBlock, int _iOffset, bool _bSelect)
        {
            EndTextBlockIndex = _iBlock;
            EndOffset = _iOffset;
            if(!_bSelect) { StartTextBlockIndex = _iBlock; StartOffset = _iOffset; }
            Clamp();
        }
    }

    public class RemoteRichTextCaret : RichTextCaret
    {
        public Color CaretColor = Color.Red;

        public RemoteRichTextCaret(string _strName, RichTextArea _textArea) : base(_textArea) { }
    }

    public class RichTextArea : Widget
    {
        public List<TextBlock> TextBlocks { get; private set; }
        public bool IsReadOnly;
        public Texture2D PanelTex;
        public Scrollbar Scrollbar { get; private set; }
        public RichTextCaret Caret { get; private set; }
        public Dictionary<ushort, RemoteRichTextCaret> RemoteCaretsById { get; private set; }

        float mfCaretTimer;
        bool mbSelecting;
        bool mbScrollToCaret;
        int miLayoutWidth;

        public override bool CanFocus { get { return !IsReadOnly; } }

        public RichTextArea(Screen _screen) : base(_screen)
        {
            TextBlocks = new List<TextBlock>();
            Scrollbar = new Scrollbar(this);
            Caret = new RichTextCaret(this);
            RemoteCaretsById = new Dictionary<ushort, RemoteRichTextCaret>();
            PanelTex = _screen.Style.RichTextAreaFrame;
            mPadding = _screen.Style.RichTextAreaPadding;
        }

        public void ReplaceContent(List<TextBlock> _lBlocks)
        {
            TextBlocks.Clear();
            TextBlocks.AddRange(_lBlocks);
            Caret.Clamp();
            foreach(var caret in RemoteCaretsById.Values) caret.Clamp();
            UpdateTextLayout();
        }

        //----------------------------------------------------------------------
        // Layout: blocks wrapped into lines, in content coordinates (0 at the top of the text)
        int IndentOf(TextBlock _block)
        {
            int iIndent = _block.IndentLevel * Screen.Style.RichTextAreaIndentOffset;
            if(_block.BlockType == TextBlockType.OrderedList || _block.BlockType == TextBlockType.UnorderedList) iIndent += Screen.Style.RichTextAreaIndentOffset;
            return iIndent;
        }

        void UpdateTextLayout()
        {
            var inner = Padding.Shrink(LayoutRect);
            int iWidth = Math.Max(20, inner.Width - 12);
            miLayoutWidth = iWidth;
            int iY = 0;
            foreach(var block in TextBlocks)
            {
                if(block.Font == null) continue;
                int iBlockWidth = Math.Max(20, iWidth - IndentOf(block));
                string strText = block.Text;
                string strKey = iBlockWidth + ":" + (int)block.BlockType + ":" + strText;
                if(block.LayoutKey != strKey)
                {
                    block.LayoutKey = strKey;
                    Wrap(block, strText, iBlockWidth);
                }
                block.Y = iY;
                block.Height = block.LineStarts.Count * block.LineHeight;
                iY += block.Height + 8;
            }
            int iContentHeight = iY + Padding.Vertical;
            if(iContentHeight != ContentHeight)
            {
                ContentHeight = iContentHeight;
                NotifyParentOfContentSize();
            }
        }

        static void Wrap(TextBlock _block, string _strText, int _iWidth)
        {
            var font = _block.Font;
            _block.LineStarts.Clear();
            _block.LineEnds.Clear();
            int iLineStart = 0, iLastBreak = -1, i = 0;
            while(i < _strText.Length)
            {
                char c = _strText[i];
                if(c == '\n') { _block.LineStarts.Add(iLineStart); _block.LineEnds.Add(i); iLineStart = i + 1; iLastBreak = -1; i++; continue; }
                if(c == ' ') iLastBreak = i;
                if(i > iLineStart && font.MeasureString(_strText.Substring(iLineStart, i - iLineStart + 1)).X > _iWidth)
                {
                    if(iLastBreak > iLineStart) { _block.LineStarts.Add(iLineStart); _block.LineEnds.Add(iLastBreak); iLineStart = iLastBreak + 1; }
                    else { _block.LineStarts.Add(iLineStart); _block.LineEnds.Add(i); iLineStart = i; }
                    iLastBreak = -1;
                    i = Math.Max(i, iLineStart);
                    continue;
                }
                i++;
            }
            _block.LineStarts.Add(iLineStart);
            _block.LineEnds.Add(_strText.Length);
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            UpdateTextLayout();
        }

        Rectangle TextRect { get { return Padding.Shrink(LayoutRect); } }

        Point PositionOf(int _iBlock, int _iOffset)
        {
            if(_iBlock < 0 || _iBlock >= TextBlocks.Count) return Point.Zero;
            var block = TextBlocks[_iBlock];
            if(block.LineStarts.Count == 0 || block.Font == null) return new Point(0, block.Y);
            int iLine = block.LineStarts.Count - 1;
            for(int i = 0; i < block.LineStarts.Count; i++) if(_iOffset <= block.LineEnds[i]) { iLine = i; break; }
            string strText = block.Text;
            int iStart = Math.Min(block.LineStarts[iLine], strText.Length);
            int iX = (int)block.Font.MeasureString(strText.Substring(iStart, Math.Max(0, Math.Min(_iOffset, strText.Length) - iStart))).X;
            return new Point(IndentOf(block) + iX, block.Y + iLine * block.LineHeight);
        }

        void HitText(Point _point, out int _iBlock, out int _iOffset)
        {
            var rect = TextRect;
            int iX = _point.X - rect.X, iY = _point.Y - rect.Y + (int)Scrollbar.LerpOffset;
            _iBlock = 0; _iOffset = 0;
            if(TextBlocks.Count == 0) return;
            _iBlock = TextBlocks.Count - 1;
            for(int i = 0; i < TextBlocks.Count; i++) if(iY < TextBlocks[i].Y + TextBlocks[i].Height + 4) { _iBlock = i; break; }
            var block = TextBlocks[_iBlock];
            if(block.LineStarts.Count == 0 || block.Font == null) return;
            int iLine = Math.Max(0, Math.Min(block.LineStarts.Count - 1, (iY - block.Y) / block.LineHeight));
            string strText = block.Text;
            int iStart = block.LineStarts[iLine], iEnd = block.LineEnds[iLine];
            iX -= IndentOf(block);
            _iOffset = iEnd;
            for(int i = iStart; i < iEnd; i++)
            {
                float fLeft = block.Font.MeasureString(strText.Substring(iStart, i - iStart)).X;
                float fRight = block.Font.MeasureString(strText.Substring(iStart, i - iStart + 1)).X;
                if(iX < (fLeft + fRight) / 2) { _iOffset = i; break; }
            }
        }

        //----------------------------------------------------------------------
        // Editing
        void Order(RichTextCaret _caret, out int _iStartBlock, out int _iStartOffset, out int _iEndBlock, out int _iEndOffset)
        {
            if(_caret.StartIsFirst) { _iStartBlock = _caret.StartTextBlockIndex; _iStartOffset = _caret.StartOffset; _iEndBlock = _caret.EndTextBlockIndex; _iEndOffset = _caret.EndOffset; }
            else { _iStartBlock = _caret.EndTextBlockIndex; _iStartOffset = _caret.EndOffset; _iEndBlock = _caret.StartTextBlockIndex; _iEndOffset = _caret.StartOffset; }
        }

        void DeleteSelection()
        {
            if(!Caret.HasSelection) return;
            int iStartBlock, iStartOffset, iEndBlock, iEndOffset;
            Order(Caret, out iStartBlock, out iStartOffset, out iEndBlock, out iEndOffset);
            var first = TextBlocks[iStartBlock];
            if(iStartBlock == iEndBlock) first.Content.Remove(iStartOffset, iEndOffset - iStartOffset);
            else
            {
                first.Content.Remove(iStartOffset, first.Text.Length - iStartOffset);
                var last = TextBlocks[iEndBlock];
                last.Content.Remove(0, iEndOffset);
                first.Content.Append(last.Content);
                TextBlocks.RemoveRange(iStartBlock + 1, iEndBlock - iStartBlock);
            }
            Caret.Set(iStartBlock, iStartOffset, false);
        }

        string SelectedText()
        {
            if(!Caret.HasSelection) return "";
            int iStartBlock, iStartOffset, iEndBlock, iEndOffset;
            Order(Caret, out iStartBlock, out iStartOffset, out iEndBlock, out iEndOffset);
            var sb = new StringBuilder();
            for(int i = iStartBlock; i <= iEndBlock; i++)
            {
                string strText = TextBlocks[i].Text;
                int iFrom = i == iStartBlock ? iStartOffset : 0, iTo = i == iEndBlock ? iEndOffset : strText.Length;
                sb.Append(strText.Substring(iFrom, iTo - iFrom));
                if(i < iEndBlock) sb.Append("\n");
            }
            return sb.ToString();
        }

        void InsertText(string _strText)
        {
            if(IsReadOnly) return;
            if(TextBlocks.Count == 0) TextBlocks.Add(new TextBlock(this, ""));
            Caret.Clamp();
            DeleteSelection();
            var lines = _strText.Replace("\r", "").Split('\n');
            for(int i = 0; i < lines.Length; i++)
            {
                if(i > 0) SplitBlock();
                var block = TextBlocks[Caret.EndTextBlockIndex];
                block.Content.Insert(Caret.EndOffset, lines[i]);
                Caret.Set(Caret.EndTextBlockIndex, Caret.EndOffset + lines[i].Length, false);
            }
            Edited();
        }

        void SplitBlock()
        {
            var block = TextBlocks[Caret.EndTextBlockIndex];
            var rest = block.Content.Split(Caret.EndOffset);
            var newBlock = new TextBlock(this, rest.Spans, block.Color, block.BlockType, block.IndentLevel);
            TextBlocks.Insert(Caret.EndTextBlockIndex + 1, newBlock);
            Caret.Set(Caret.EndTextBlockIndex + 1, 0, false);
        }

        void Edited()
        {
            mfCaretTimer = 0f;
            mbScrollToCaret = true;
            UpdateTextLayout();
        }

        void Backspace()
        {
            if(Caret.HasSelection) { DeleteSelection(); Edited(); return; }
            int iBlock = Caret.EndTextBlockIndex, iOffset = Caret.EndOffset;
            if(iOffset > 0) { TextBlocks[iBlock].Content.Remove(iOffset - 1, 1); Caret.Set(iBlock, iOffset - 1, false); }
            else if(TextBlocks[iBlock].IndentLevel > 0) TextBlocks[iBlock].IndentLevel--;
            else if(TextBlocks[iBlock].BlockType != TextBlockType.Paragraph) TextBlocks[iBlock].BlockType = TextBlockType.Paragraph;
            else if(iBlock > 0)
            {
                var previous = TextBlocks[iBlock - 1];
                int iLength = previous.Text.Length;
                previous.Content.Append(TextBlocks[iBlock].Content);
                TextBlocks.RemoveAt(iBlock);
                Caret.Set(iBlock - 1, iLength, false);
            }
            Edited();
        }

        void Delete()
        {
            if(Caret.HasSelection) { DeleteSelection(); Edited(); return; }
            int iBlock = Caret.EndTextBlockIndex, iOffset = Caret.EndOffset;
            var block = TextBlocks[iBlock];
            if(iOffset < block.Text.Length) block.Content.Remove(iOffset, 1);
            else if(iBlock + 1 < TextBlocks.Count) { block.Content.Append(TextBlocks[iBlock + 1].Content); TextBlocks.RemoveAt(iBlock + 1); }
            Edited();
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
            Caret.Clamp();
            if(TextBlocks.Count == 0) { if(!IsReadOnly && (_key == Keys.Enter)) InsertText("\n"); else base.OnKeyPress(_key); return; }
            int iBlock = Caret.EndTextBlockIndex, iOffset = Caret.EndOffset;
            var block = TextBlocks[iBlock];
            switch(_key)
            {
                case Keys.Left:
                    if(iOffset > 0) Move(iBlock, iOffset - 1, bShift);
                    else if(iBlock > 0) Move(iBlock - 1, TextBlocks[iBlock - 1].Text.Length, bShift);
                    break;
                case Keys.Right:
                    if(iOffset < block.Text.Length) Move(iBlock, iOffset + 1, bShift);
                    else if(iBlock + 1 < TextBlocks.Count) Move(iBlock + 1, 0, bShift);
                    break;
                case Keys.Up:
                case Keys.Down:
                {
                    var pos = PositionOf(iBlock, iOffset);
                    var rect = TextRect;
                    int iTargetY = _key == Keys.Up ? pos.Y - 2 : pos.Y + block.LineHeight + 2;
                    int iNewBlock, iNewOffset;
                    HitText(new Point(rect.X + pos.X, rect.Y + iTargetY - (int)Scrollbar.LerpOffset), out iNewBlock, out iNewOffset);
                    if(_key == Keys.Up && iTargetY < 0) { iNewBlock = 0; iNewOffset = 0; }
                    Move(iNewBlock, iNewOffset, bShift);
                    break;
                }
                case Keys.Home: Move(bCtrl ? 0 : iBlock, 0, bShift); break;
                case Keys.End: Move(bCtrl ? TextBlocks.Count - 1 : iBlock, bCtrl ? TextBlocks[TextBlocks.Count - 1].Text.Length : block.Text.Length, bShift); break;
                case Keys.Back: if(!IsReadOnly) Backspace(); break;
                case Keys.Delete: if(!IsReadOnly) Delete(); break;
                case Keys.Enter: if(!IsReadOnly) InsertText("\n"); else base.OnKeyPress(_key); break;
                case Keys.Tab:
                    if(IsReadOnly) { base.OnKeyPress(_key); break; }
                    if(bShift) block.IndentLevel = Math.Max(0, block.IndentLevel - 1); else block.IndentLevel = Math.Min(10, block.IndentLevel + 1);
                    Edited();
                    break;
                default:
                    if(bCtrl && _key == Keys.A) { Caret.StartTextBlockIndex = 0; Caret.StartOffset = 0; Caret.Set(TextBlocks.Count - 1, TextBlocks[TextBlocks.Count - 1].Text.Length, true); }
                    else if(bCtrl && _key == Keys.C) ClipboardHelper.SetText(SelectedText());
                    else if(bCtrl && _key == Keys.X && !IsReadOnly) { ClipboardHelper.SetText(SelectedText()); DeleteSelection(); Edited(); }
                    else if(bCtrl && _key == Keys.V && !IsReadOnly) InsertText(ClipboardHelper.GetText());
                    else base.OnKeyPress(_key);
                    break;
            }
        }

        void Move(int _iBlock, int _iOffset, bool _bSelect)
        {
            Caret.Set(_iBlock, _iOffset, _bSelect);
            mfCaretTimer = 0f;
            mbScrollToCaret = true;
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton) return false;
            if(Scrollbar.OnMouseDown(LayoutRect, _hitPoint)) return true;
            if(IsReadOnly && Parent != null && Scrollbar.Max == 0) return false;
            Screen.Focus(this);
            int iBlock, iOffset;
            HitText(_hitPoint, out iBlock, out iOffset);
            bool bShift = Screen.Game.InputMgr.IsShiftDown;
            Move(iBlock, iOffset, bShift);
            mbSelecting = true;
            return true;
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if(Scrollbar.IsDragging) { Scrollbar.OnMouseMove(LayoutRect, _hitPoint); return; }
            if(!mbSelecting) return;
            int iBlock, iOffset;
            HitText(_hitPoint, out iBlock, out iOffset);
            Move(iBlock, iOffset, true);
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton) { mbSelecting = false; Scrollbar.IsDragging = false; }

        protected internal override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            if(Scrollbar.Max > 0) Scrollbar.OnMouseWheel(_iDelta);
            else base.OnMouseWheel(_hitPoint, _iDelta);
        }

        public override void OnMouseEnter(Point _hitPoint) { if(!IsReadOnly) Screen.Game.SetCursor(MouseCursor.IBeam); }
        public override void OnMouseOut(Point _hitPoint) { Screen.Game.SetCursor(MouseCursor.Default); }

        public override void Update(float _fElapsedTime)
        {
            mfCaretTimer += _fElapsedTime;
            Caret.Clamp();
            var rect = TextRect;
            if(mbScrollToCaret && TextBlocks.Count > 0)
            {
                mbScrollToCaret = false;
                var pos = PositionOf(Caret.EndTextBlockIndex, Caret.EndOffset);
                int iLineHeight = TextBlocks[Caret.EndTextBlockIndex].LineHeight;
                if(pos.Y < Scrollbar.Offset) Scrollbar.Offset = pos.Y;
                else if(pos.Y + iLineHeight > Scrollbar.Offset + rect.Height) Scrollbar.Offset = pos.Y + iLineHeight - rect.Height;
                Scrollbar.ScrollToBottom = false;
            }
            int iTextHeight = TextBlocks.Count > 0 ? TextBlocks[TextBlocks.Count - 1].Y + TextBlocks[TextBlocks.Count - 1].Height : 0;
            Scrollbar.Update(_fElapsedTime, iTextHeight - rect.Height);
        }

        //----------------------------------------------------------------------
        void DrawSelection(RichTextCaret _caret, Color _color, Rectangle _rect)
        {
            int iStartBlock, iStartOffset, iEndBlock, iEndOffset;
            Order(_caret, out iStartBlock, out iStartOffset, out iEndBlock, out iEndOffset);
            for(int iBlock = iStartBlock; iBlock <= iEndBlock && iBlock < TextBlocks.Count; iBlock++)
            {
                var block = TextBlocks[iBlock];
                if(block.Font == null) continue;
                for(int iLine = 0; iLine < block.LineStarts.Count; iLine++)
                {
                    int iFrom = Math.Max(block.LineStarts[iLine], iBlock == iStartBlock ? iStartOffset : 0);
                    int iTo = Math.Min(block.LineEnds[iLine], iBlock == iEndBlock ? iEndOffset : block.Text.Length);
                    if(iTo < iFrom || (iTo == iFrom && !(iBlock < iEndBlock && iLine == block.LineStarts.Count - 1))) continue;
                    var p1 = PositionOf(iBlock, iFrom);
                    var p2 = PositionOf(iBlock, iTo);
                    int iWidth = Math.Max(p2.X - p1.X, 0) + (iBlock < iEndBlock && iLine == block.LineStarts.Count - 1 ? 6 : 0);
                    Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(_rect.X + p1.X, _rect.Y + p1.Y - (int)Scrollbar.LerpOffset, iWidth, block.LineHeight), _color);
                }
            }
        }

        void DrawCaret(int _iBlock, int _iOffset, Color _color, Rectangle _rect)
        {
            if(_iBlock < 0 || _iBlock >= TextBlocks.Count || TextBlocks[_iBlock].Font == null) return;
            var pos = PositionOf(_iBlock, _iOffset);
            Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(_rect.X + pos.X, _rect.Y + pos.Y - (int)Scrollbar.LerpOffset, 2, TextBlocks[_iBlock].LineHeight), _color);
        }

        public override void Draw()
        {
            if(PanelTex != null) Screen.DrawBox(PanelTex, LayoutRect, 30, Color.White);
            var rect = TextRect;
            if(miLayoutWidth != Math.Max(20, rect.Width - 12)) UpdateTextLayout();
            int iScissorOffset = Screen.Style.RichTextAreaScissorOffset;
            Screen.PushScissorRectangle(new Rectangle(rect.X - iScissorOffset, rect.Y - iScissorOffset, rect.Width + iScissorOffset * 2, rect.Height + iScissorOffset * 2));
            foreach(var caret in RemoteCaretsById.Values)
            {
                caret.Clamp();
                if(caret.HasSelection) DrawSelection(caret, caret.CaretColor * 0.3f, rect);
                DrawCaret(caret.EndTextBlockIndex, caret.EndOffset, caret.CaretColor, rect);
            }
            if(Caret.HasSelection && (HasFocus || IsReadOnly)) DrawSelection(Caret, Screen.Style.DefaultLinkColor * 0.3f, rect);

            int iOrderedIndex = 0;
            for(int iBlock = 0; iBlock < TextBlocks.Count; iBlock++)
            {
                var block = TextBlocks[iBlock];
                var font = block.Font;
                iOrderedIndex = block.BlockType == TextBlockType.OrderedList ? iOrderedIndex + 1 : 0;
                if(font == null) continue;
                int iTop = rect.Y + block.Y - (int)Scrollbar.LerpOffset;
                if(iTop > rect.Bottom || iTop + block.Height < rect.Y) continue;
                int iIndent = IndentOf(block);
                if(block.BlockType == TextBlockType.UnorderedList || block.BlockType == TextBlockType.OrderedList)
                {
                    string strBullet = block.BlockType == TextBlockType.OrderedList ? iOrderedIndex + "." : "\u2022";
                    TextDrawer.Draw(Screen, font, strBullet, new Vector2(rect.X + iIndent - Screen.Style.RichTextAreaIndentOffset, iTop), block.Color);
                }
                string strText = block.Text;
                for(int iLine = 0; iLine < block.LineStarts.Count; iLine++)
                {
                    int iLineStart = block.LineStarts[iLine], iLineEnd = block.LineEnds[iLine];
                    float fX = rect.X + iIndent;
                    int iY = iTop + iLine * block.LineHeight;
                    int iSpanStart = 0;
                    foreach(var span in block.Content.Spans)
                    {
                        int iFrom = Math.Max(iSpanStart, iLineStart), iTo = Math.Min(iSpanStart + span.Text.Length, iLineEnd);
                        if(iTo > iFrom)
                        {
                            string strPart = strText.Substring(iFrom, iTo - iFrom).Replace("\n", "");
                            var color = span.SpanType == TextSpanType.Link ? Screen.Style.DefaultLinkColor : block.Color;
                            TextDrawer.Draw(Screen, font, strPart, new Vector2(fX, iY), color);
                            float fWidth = font.MeasureString(strPart).X;
                            if(span.SpanType == TextSpanType.Link) Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle((int)fX, iY + block.LineHeight - 2, (int)fWidth, 1), color);
                            fX += fWidth;
                        }
                        iSpanStart += span.Text.Length;
                    }
                }
            }
            if(HasFocus && !IsReadOnly && (mfCaretTimer % 1f) < 0.5f) DrawCaret(Caret.EndTextBlockIndex, Caret.EndOffset, Screen.Style.DefaultTextColor, rect);
            Screen.PopScissorRectangle();
            Scrollbar.Draw(LayoutRect);
        }
    }
}
