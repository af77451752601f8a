// Replacement of NuclearWinter: simple widgets (Label, Button, Image, CheckBox, RadioButtonSet, Slider, ProgressBar, SpinningWheel, Tooltip, KeyBox).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    internal static class TextDrawer
    {
        public static void Draw(Screen _screen, UIFont _font, string _strText, Vector2 _vPos, Color _color)
        {
            if(_font == null || string.IsNullOrEmpty(_strText)) return;
            _screen.Game.SpriteBatch.DrawString(_font, _strText, new Vector2((int)_vPos.X, (int)_vPos.Y), _color);
        }

        // Draws a line of text aligned inside a rectangle (vertically centered)
        public static void Draw(Screen _screen, UIFont _font, string _strText, Rectangle _rect, Anchor _anchor, Color _color)
        {
            if(_font == null || string.IsNullOrEmpty(_strText)) return;
            var size = _font.MeasureString(_strText);
            float fX = _anchor == Anchor.Center ? _rect.Center.X - size.X / 2 : _anchor == Anchor.End ? _rect.Right - size.X : _rect.X;
            Draw(_screen, _font, _strText, new Vector2(fX, _rect.Center.Y - size.Y / 2), _color);
        }

        public static List<string> Wrap(UIFont _font, string _strText, int _iWidth)
        {
            var lLines = new List<string>();
            foreach(var strParagraph in (_strText ?? "").Replace("\r", "").Split('\n'))
            {
                string strLine = "";
                foreach(var strWord in strParagraph.Split(' '))
                {
                    string strCandidate = strLine.Length == 0 ? strWord : strLine + " " + strWord;
                    if(strLine.Length > 0 && _font.MeasureString(strCandidate).X > _iWidth) { lLines.Add(strLine); strLine = strWord; }
                    else strLine = strCandidate;
                }
                lLines.Add(strLine);
            }
            return lLines;
        }
    }

    //--------------------------------------------------------------------------
    public class Label : Widget
    {
        string mstrText;
        public string Text { get { return mstrText; } set { mstrText = value ?? ""; mlWrappedLines = null; UpdateContentSize(); } }
        UIFont mFont;
        public UIFont Font { get { return mFont; } set { mFont = value; mlWrappedLines = null; UpdateContentSize(); } }
        public Color Color;
        public Color OutlineColor;
        public int OutlineRadius;
        bool mbWrapText;
        public bool WrapText { get { return mbWrapText; } set { mbWrapText = value; mlWrappedLines = null; UpdateContentSize(); } }
        public Anchor Anchor;
        public Action<Label> ClickHandler;
        List<string> mlWrappedLines;
        int miWrapWidth;

        public Label(Screen _screen, string _strText = "", Anchor _anchor = Anchor.Center) : this(_screen, _strText, _anchor, _screen.Style.DefaultTextColor) { }

        public Label(Screen _screen, string _strText, Anchor _anchor, Color _color) : base(_screen)
        {
            mstrText = _strText ?? "";
            Anchor = _anchor;
            Color = _color;
            mFont = _screen.Style.MediumFont;
            mPadding = _screen.Style.LabelPadding;
            UpdateContentSize();
        }

        protected override void UpdateContentSize()
        {
            if(mFont != null)
            {
                ContentWidth = (int)mFont.MeasureString(mstrText).X + Padding.Horizontal;
                int iLines = (mbWrapText && mlWrappedLines != null) ? mlWrappedLines.Count : 1;
                ContentHeight = iLines * LineHeight + Padding.Vertical;
            }
            base.UpdateContentSize();
        }

        int LineHeight { get { return Math.Max(mFont.LineSpacing, (int)mFont.MeasureString("Ay").Y); } }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            if(mbWrapText && mFont != null)
            {
                int iWidth = Math.Max(1, LayoutRect.Width - Padding.Horizontal);
                if(mlWrappedLines == null || iWidth != miWrapWidth)
                {
                    miWrapWidth = iWidth;
                    mlWrappedLines = TextDrawer.Wrap(mFont, mstrText, iWidth);
                    UpdateContentSize();
                }
            }
        }

        // Without a click handler a label is transparent to the mouse
        public override Widget HitTest(Point _point) { return ClickHandler != null ? base.HitTest(_point) : null; }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            return ClickHandler != null && _iButton == Screen.Game.InputMgr.PrimaryMouseButton;
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if(ClickHandler != null && HitBox.Contains(_hitPoint)) ClickHandler(this);
        }

        public override void OnMouseEnter(Point _hitPoint) { if(ClickHandler != null) Screen.Game.SetCursor(MouseCursor.Hand); }
        public override void OnMouseOut(Point _hitPoint) { if(ClickHandler != null) Screen.Game.SetCursor(MouseCursor.Default); }

        public override void Draw()
        {
            if(mFont == null) return;
            var rect = Padding.Shrink(LayoutRect);
            if(mbWrapText && mlWrappedLines != null)
            {
                int iLineHeight = LineHeight;
                int iY = mlWrappedLines.Count * iLineHeight <= rect.Height ? rect.Center.Y - mlWrappedLines.Count * iLineHeight / 2 : rect.Y;
                if(Anchor == Anchor.Start && AnchoredRect.HasHeight) iY = rect.Y;
                foreach(var strLine in mlWrappedLines)
                {
                    DrawLine(strLine, new Rectangle(rect.X, iY, rect.Width, iLineHeight));
                    iY += iLineHeight;
                }
            }
            else DrawLine(mstrText, rect);
        }

        void DrawLine(string _strLine, Rectangle _rect)
        {
            var anchor = Anchor == Anchor.Fill || Anchor == Anchor.Auto ? Anchor.Start : Anchor;
            if(OutlineRadius > 0)
            {
                for(int x = -OutlineRadius; x <= OutlineRadius; x += OutlineRadius)
                    for(int y = -OutlineRadius; y <= OutlineRadius; y += OutlineRadius)
                        if(x != 0 || y != 0) TextDrawer.Draw(Screen, mFont, _strLine, new Rectangle(_rect.X + x, _rect.Y + y, _rect.Width, _rect.Height), anchor, OutlineColor);
            }
            TextDrawer.Draw(Screen, mFont, _strLine, _rect, anchor, Color);
        }
    }

    //--------------------------------------------------------------------------
    public class Button : Widget
    {
        public class ButtonStyle
        {
            public int CornerSize;
            public Texture2D Frame;
            public Texture2D DownFrame;
            public Texture2D HoverOverlay;
            public Texture2D DownOverlay;
            public Texture2D FocusOverlay;
            public int VerticalPadding;
            public int HorizontalPadding;

            public ButtonStyle(int _iCornerSize, Texture2D _frame, Texture2D _downFrame, Texture2D _hoverOverlay, Texture2D _downOverlay, Texture2D _focusOverlay, int _iVerticalPadding, int _iHorizontalPadding)
            {
                CornerSize = _iCornerSize;
                Frame = _frame;
                DownFrame = _downFrame;
                HoverOverlay = _hoverOverlay;
                DownOverlay = _downOverlay;
                FocusOverlay = _focusOverlay;
                VerticalPadding = _iVerticalPadding;
                HorizontalPadding = _iHorizontalPadding;
            }
        }

        string mstrText;
        public string Text { get { return mstrText; } set { mstrText = value ?? ""; UpdateContentSize(); } }
        Texture2D mIcon;
        public Texture2D Icon { get { return mIcon; } set { mIcon = value; UpdateContentSize(); } }
        public Color IconColor = Color.White;
        public Color TextColor;
        UIFont mFont;
        public UIFont Font { get { return mFont; } set { mFont = value; UpdateContentSize(); } }
        public Anchor Anchor;
        public string TooltipText { get { return mTooltip.Text; } set { mTooltip.Text = value; } }
        ButtonStyle mStyle;
        public ButtonStyle Style { get { return mStyle; } set { mStyle = value; UpdateContentSize(); } }
        public Action<Button> ClickHandler;
        internal bool IsPressed { get; private set; }
        internal bool IsSelected;
        readonly Tooltip mTooltip;

        public override bool CanFocus { get { return true; } }

        public Button(Screen _screen, string _strText = "", Texture2D _iconTex = null, Anchor _anchor = Anchor.Center, string _strTooltipText = "", object _tag = null)
            : this(_screen, new ButtonStyle(_screen.Style.ButtonCornerSize, _screen.Style.ButtonFrame, _screen.Style.ButtonDownFrame, _screen.Style.ButtonHoverOverlay, _screen.Style.ButtonDownOverlay, _screen.Style.ButtonFocusOverlay, _screen.Style.ButtonVerticalPadding, _screen.Style.ButtonHorizontalPadding),
                _strText, _iconTex, _anchor, _strTooltipText, _tag)
        {
        }

        public Button(Screen _screen, ButtonStyle _style, string _strText = "", Texture2D _iconTex = null, Anchor _anchor = Anchor.Center, string _strTooltipText = "", object _tag = null)
            : base(_screen)
        {
            mTooltip = new Tooltip(_screen, _strTooltipText ?? "");
            mStyle = _style;
            mstrText = _strText ?? "";
            mIcon = _iconTex;
            Anchor = _anchor;
            Tag = _tag;
            TextColor = _screen.Style.DefaultTextColor;
            mFont = _screen.Style.MediumFont;
            UpdateContentSize();
        }

        protected override void UpdateContentSize()
        {
            int iWidth = Padding.Horizontal + mStyle.HorizontalPadding * 2;
            if(mIcon != null) iWidth += mIcon.Width;
            if(mFont != null && mstrText.Length > 0) iWidth += (int)mFont.MeasureString(mstrText).X + (mIcon != null ? 5 : 0);
            ContentWidth = Math.Max(iWidth, mIcon == null && mstrText.Length == 0 ? Screen.Style.DefaultButtonHeight : 0);
            ContentHeight = Screen.Style.DefaultButtonHeight + Padding.Vertical;
            base.UpdateContentSize();
        }

        public override void Update(float _fElapsedTime)
        {
            mTooltip.EnableDisplayTimer = IsHovered && !IsPressed;
            mTooltip.Update(_fElapsedTime);
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton) return false;
            IsPressed = true;
            return true;
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            IsPressed = false;
            if(HitBox.Contains(_hitPoint)) Click();
        }

        protected internal override bool OnActivateDown() { IsPressed = true; return true; }
        protected internal override void OnActivateUp() { IsPressed = false; Click(); }

        protected internal override void OnKeyPress(Keys _key)
        {
            if(_key == Keys.Enter || _key == Keys.Space) { OnActivateDown(); OnActivateUp(); }
            else base.OnKeyPress(_key);
        }

        internal void Click()
        {
            mTooltip.EnableDisplayTimer = false;
            if(ClickHandler != null) ClickHandler(this);
        }

        public override void Draw()
        {
            var rect = LayoutRect;
            bool bDown = IsPressed && IsHovered || IsSelected;
            var frame = bDown && mStyle.DownFrame != null ? mStyle.DownFrame : mStyle.Frame;
            if(frame != null) Screen.DrawBox(frame, rect, mStyle.CornerSize, Color.White);
            if(bDown && mStyle.DownOverlay != null) Screen.DrawBox(mStyle.DownOverlay, rect, mStyle.CornerSize, Color.White);
            else if(IsHovered && mStyle.HoverOverlay != null) Screen.DrawBox(mStyle.HoverOverlay, rect, mStyle.CornerSize, Color.White);
            if(HasFocus && mStyle.FocusOverlay != null) Screen.DrawBox(mStyle.FocusOverlay, rect, mStyle.CornerSize, Color.White);

            var inner = Padding.Shrink(rect);
            inner = new Rectangle(inner.X + mStyle.HorizontalPadding, inner.Y + mStyle.VerticalPadding, Math.Max(0, inner.Width - mStyle.HorizontalPadding * 2), Math.Max(0, inner.Height - mStyle.VerticalPadding * 2));
            int iTextWidth = (mFont != null && mstrText.Length > 0) ? (int)mFont.MeasureString(mstrText).X : 0;
            int iContentWidth = (mIcon != null ? mIcon.Width : 0) + iTextWidth + (mIcon != null && iTextWidth > 0 ? 5 : 0);
            int iX = Anchor == Anchor.Start ? inner.X : Anchor == Anchor.End ? inner.Right - iContentWidth : inner.Center.X - iContentWidth / 2;
            if(mIcon != null)
            {
                Screen.Game.SpriteBatch.Draw(mIcon, new Rectangle(iX, inner.Center.Y - mIcon.Height / 2, mIcon.Width, mIcon.Height), IconColor);
                iX += mIcon.Width + 5;
            }
            if(iTextWidth > 0) TextDrawer.Draw(Screen, mFont, mstrText, new Rectangle(iX, inner.Y, iTextWidth, inner.Height), Anchor.Start, TextColor);
        }

        protected internal override void DrawHovered()
        {
            mTooltip.Draw();
        }
    }

    //--------------------------------------------------------------------------
    public class Tooltip : Widget
    {
        public string Text;
        public bool EnableDisplayTimer;
        float mfTimer;

        public Tooltip(Screen _screen, string _strText) : base(_screen)
        {
            Text = _strText ?? "";
        }

        public void ResetTimer() { mfTimer = 0f; }

        public void DoUpdate(float _fElapsedTime) { Update(_fElapsedTime); }
        public void DoDraw() { Draw(); }

        public override void Update(float _fElapsedTime)
        {
            if(EnableDisplayTimer) mfTimer += _fElapsedTime;
            else mfTimer = 0f;
        }

        public override void Draw()
        {
            if(mfTimer < 0.5f || string.IsNullOrEmpty(Text)) return;
            var font = Screen.Style.MediumFont;
            if(font == null) return;
            var size = font.MeasureString(Text);
            var mouse = Screen.Game.InputMgr.MouseState;
            var rect = new Rectangle(mouse.X + 10, mouse.Y + 20, (int)size.X + 20, (int)size.Y + 16);
            rect.X = Math.Max(0, Math.Min(rect.X, Screen.Width - rect.Width));
            rect.Y = Math.Max(0, Math.Min(rect.Y, Screen.Height - rect.Height));
            if(Screen.Style.TooltipFrame != null) Screen.DrawBox(Screen.Style.TooltipFrame, rect, Screen.Style.TooltipCornerSize, Color.White);
            else Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, rect, new Color(255, 255, 220));
            TextDrawer.Draw(Screen, font, Text, rect, Anchor.Center, Screen.Style.DefaultTextColor);
        }
    }

    //--------------------------------------------------------------------------
    public class Image : Widget
    {
        Texture2D mTexture;
        public Texture2D Texture { get { return mTexture; } set { mTexture = value; UpdateContentSize(); } }
        public Color Color = Color.White;
        public bool Stretch;
        public Action<Image> ClickHandler;
        public Action<Image> MouseEnterHandler;
        public Action<Image> MouseOutHandler;
        public Action<Image, float> UpdateHandler;

        public Image(Screen _screen, Texture2D _texture = null, bool _bStretch = false) : base(_screen)
        {
            mTexture = _texture;
            Stretch = _bStretch;
            UpdateContentSize();
        }

        protected override void UpdateContentSize()
        {
            ContentWidth = (mTexture != null ? mTexture.Width : 0) + Padding.Horizontal;
            ContentHeight = (mTexture != null ? mTexture.Height : 0) + Padding.Vertical;
            base.UpdateContentSize();
        }

        // Without mouse handlers an image is transparent to the mouse
        public override Widget HitTest(Point _point) { return ClickHandler != null || MouseEnterHandler != null || MouseOutHandler != null ? base.HitTest(_point) : null; }

        public override void Update(float _fElapsedTime) { if(UpdateHandler != null) UpdateHandler(this, _fElapsedTime); }
        public override void OnMouseEnter(Point _hitPoint) { if(MouseEnterHandler != null) MouseEnterHandler(this); }
        public override void OnMouseOut(Point _hitPoint) { if(MouseOutHandler != null) MouseOutHandler(this); }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton) { return ClickHandler != null && _iButton == Screen.Game.InputMgr.PrimaryMouseButton; }
        protected internal override void OnMouseUp(Point _hitPoint, int _iButton) { if(ClickHandler != null && HitBox.Contains(_hitPoint)) ClickHandler(this); }

        public override void Draw()
        {
            if(mTexture == null) return;
            var inner = Padding.Shrink(LayoutRect);
            var rect = Stretch ? inner : new Rectangle(inner.Center.X - mTexture.Width / 2, inner.Center.Y - mTexture.Height / 2, mTexture.Width, mTexture.Height);
            Screen.Game.SpriteBatch.Draw(mTexture, rect, Color);
        }
    }

    //--------------------------------------------------------------------------
    public class CheckBox : Widget
    {
        string mstrText;
        public string Text { get { return mstrText; } set { mstrText = value ?? ""; UpdateContentSize(); } }
        public CheckBoxState CheckState;
        public Texture2D Frame;
        public Action<CheckBox, CheckBoxState> ChangeHandler;
        public override bool CanFocus { get { return true; } }

        public CheckBox(Screen _screen, string _strText, object _tag = null) : base(_screen)
        {
            mstrText = _strText ?? "";
            Tag = _tag;
            Frame = _screen.Style.CheckBoxFrame;
            CheckState = CheckBoxState.Unchecked;
            UpdateContentSize();
        }

        protected override void UpdateContentSize()
        {
            var font = Screen.Style.MediumFont;
            ContentWidth = Screen.Style.DefaultButtonHeight + (font != null && mstrText.Length > 0 ? (int)font.MeasureString(mstrText).X + 10 : 0) + Padding.Horizontal;
            ContentHeight = Screen.Style.DefaultButtonHeight + Padding.Vertical;
            base.UpdateContentSize();
        }

        // Only the box and its label take clicks, not the rest of the widget's rectangle
        Rectangle ClickRect { get { var inner = Padding.Shrink(LayoutRect); return new Rectangle(inner.X, LayoutRect.Y, Math.Min(ContentWidth - Padding.Horizontal, inner.Width), LayoutRect.Height); } }

        public override Widget HitTest(Point _point)
        {
            return Visible && ClickRect.Contains(_point) ? this : null;
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton) return false;
            Screen.Focus(this);
            return true;
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if(ClickRect.Contains(_hitPoint)) Toggle();
        }

        protected internal override void OnKeyPress(Keys _key)
        {
            if(_key == Keys.Space || _key == Keys.Enter) Toggle();
            else base.OnKeyPress(_key);
        }

        void Toggle()
        {
            var newState = CheckState == CheckBoxState.Checked ? CheckBoxState.Unchecked : CheckBoxState.Checked;
            CheckState = newState;
            if(ChangeHandler != null) ChangeHandler(this, newState);
        }

        public override void Draw()
        {
            var inner = Padding.Shrink(LayoutRect);
            int iSize = Screen.Style.DefaultButtonHeight;
            var boxRect = new Rectangle(inner.X, inner.Center.Y - iSize / 2, iSize, iSize);
            if(Frame != null) Screen.DrawBox(Frame, boxRect, 10, Color.White);
            else Screen.Game.DrawRect(new Vector2(boxRect.X + 8, boxRect.Y + 8), new Vector2(boxRect.Right - 8, boxRect.Bottom - 8), Screen.Style.DefaultTextColor, 2);
            if(IsHovered && Screen.Style.CheckBoxFrameHover != null) Screen.DrawBox(Screen.Style.CheckBoxFrameHover, boxRect, 10, Color.White);
            var mark = CheckState == CheckBoxState.Checked ? Screen.Style.CheckBoxChecked : Screen.Style.CheckBoxUnchecked;
            if(mark != null) Screen.Game.SpriteBatch.Draw(mark, new Rectangle(boxRect.Center.X - mark.Width / 2, boxRect.Center.Y - mark.Height / 2, mark.Width, mark.Height), Color.White);
            else if(CheckState == CheckBoxState.Checked) Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(boxRect.X + 12, boxRect.Y + 12, iSize - 24, iSize - 24), Screen.Style.DefaultTextColor);
            TextDrawer.Draw(Screen, Screen.Style.MediumFont, mstrText, new Rectangle(boxRect.Right + 10, inner.Y, Math.Max(0, inner.Right - boxRect.Right - 10), inner.Height), Anchor.Start, Screen.Style.DefaultTextColor);
        }
    }

    //--------------------------------------------------------------------------
    public class RadioButtonSet : Widget
    {
        public List<Button> Buttons { get; private set; }
        int miSelectedButtonIndex;
        public int SelectedButtonIndex
        {
            get { return miSelectedButtonIndex; }
            set { miSelectedButtonIndex = value; for(int i = 0; i < Buttons.Count; i++) Buttons[i].IsSelected = i == value; }
        }
        public Button SelectedButton { get { return miSelectedButtonIndex >= 0 && miSelectedButtonIndex < Buttons.Count ? Buttons[miSelectedButtonIndex] : null; } }
        public bool Expand;
        public Action<RadioButtonSet, int> ClickHandler;

        public RadioButtonSet(Screen _screen, List<Button> _lButtons, bool _bExpand = false) : this(_screen, _lButtons, 0, _bExpand) { }

        public RadioButtonSet(Screen _screen, List<Button> _lButtons, int _iSelectedIndex, bool _bExpand = false) : base(_screen)
        {
            Buttons = _lButtons;
            Expand = _bExpand;
            foreach(var button in Buttons)
            {
                button.Parent = this;
                var captured = button;
                button.ClickHandler = (Button _button) =>
                {
                    int iIndex = Buttons.IndexOf(captured);
                    SelectedButtonIndex = iIndex;
                    if(ClickHandler != null) ClickHandler(this, iIndex);
                };
            }
            SelectedButtonIndex = _iSelectedIndex;
            UpdateContentSize();
        }

        protected override void UpdateContentSize()
        {
            if(Buttons == null) return;
            ContentWidth = Buttons.Sum(x => x.ContentWidth) + Padding.Horizontal;
            ContentHeight = Screen.Style.DefaultButtonHeight + Padding.Vertical;
            base.UpdateContentSize();
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            var inner = Padding.Shrink(LayoutRect);
            int iTotal = Buttons.Sum(x => x.ContentWidth);
            int iX = inner.X + (Expand ? 0 : Math.Max(0, (inner.Width - iTotal) / 2));
            for(int i = 0; i < Buttons.Count; i++)
            {
                int iWidth = Expand ? inner.Width / Math.Max(1, Buttons.Count) : Buttons[i].ContentWidth;
                Buttons[i].DoLayout(new Rectangle(iX, inner.Y, iWidth, inner.Height));
                iX += iWidth;
            }
        }

        public override Widget HitTest(Point _point)
        {
            if(!Visible) return null;
            foreach(var button in Buttons) { var hit = button.HitTest(_point); if(hit != null) return hit; }
            return base.HitTest(_point);
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction) { return SelectedButton ?? Buttons.FirstOrDefault(); }

        public override void Update(float _fElapsedTime) { foreach(var button in Buttons) button.Update(_fElapsedTime); }
        public override void Draw() { foreach(var button in Buttons) button.Draw(); }
    }

    //--------------------------------------------------------------------------
    public class Slider : Widget
    {
        public int MinValue;
        public int MaxValue;
        public int Step;
        int miValue;
        public int Value { get { return miValue; } set { miValue = Math.Max(MinValue, Math.Min(MaxValue, value)); } }
        public Texture2D Frame;
        public Action ChangeHandler;
        bool mbDragging;
        public override bool CanFocus { get { return true; } }

        public Slider(Screen _screen, int _iMin, int _iMax, int _iValue = 0, int _iStep = 1) : base(_screen)
        {
            MinValue = _iMin;
            MaxValue = _iMax;
            Step = Math.Max(1, _iStep);
            Value = _iValue;
            Frame = _screen.Style.EditBoxFrame;
            ContentWidth = 100;
            ContentHeight = _screen.Style.DefaultButtonHeight;
        }

        Rectangle Track { get { int iHandle = Screen.Style.SliderHandleSize; var inner = Padding.Shrink(LayoutRect); return new Rectangle(inner.X + iHandle / 2, inner.Y, Math.Max(1, inner.Width - iHandle), inner.Height); } }

        void SetFromPoint(Point _point)
        {
            var track = Track;
            float fRatio = MathHelper.Clamp((float)(_point.X - track.X) / track.Width, 0f, 1f);
            int iValue = MinValue + (int)Math.Round(fRatio * (MaxValue - MinValue) / Step) * Step;
            if(iValue != Value) { Value = iValue; if(ChangeHandler != null) ChangeHandler(); }
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton) return false;
            Screen.Focus(this);
            mbDragging = true;
            SetFromPoint(_hitPoint);
            return true;
        }

        public override void OnMouseMove(Point _hitPoint) { if(mbDragging) SetFromPoint(_hitPoint); }
        protected internal override void OnMouseUp(Point _hitPoint, int _iButton) { mbDragging = false; }

        protected internal override void OnKeyPress(Keys _key)
        {
            int iDelta = _key == Keys.Left ? -Step : _key == Keys.Right ? Step : 0;
            if(iDelta == 0) { base.OnKeyPress(_key); return; }
            int iOld = Value;
            Value = Value + iDelta;
            if(Value != iOld && ChangeHandler != null) ChangeHandler();
        }

        public override void Draw()
        {
            var inner = Padding.Shrink(LayoutRect);
            var trackRect = new Rectangle(inner.X, inner.Center.Y - 5, inner.Width, 10);
            if(Frame != null) Screen.DrawBox(Frame, trackRect, 4, Color.White);
            else Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, trackRect, Color.Black * 0.2f);
            var track = Track;
            int iHandle = Screen.Style.SliderHandleSize;
            float fRatio = MaxValue > MinValue ? (float)(Value - MinValue) / (MaxValue - MinValue) : 0f;
            var handle = new Rectangle(track.X + (int)(fRatio * track.Width) - iHandle / 2, inner.Center.Y - iHandle / 2, iHandle, iHandle);
            if(Screen.Style.ButtonFrame != null) Screen.DrawBox(Screen.Style.ButtonFrame, handle, Math.Min(Screen.Style.ButtonCornerSize, iHandle / 2), Color.White);
            else Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, handle, Color.Gray);
        }
    }

    //--------------------------------------------------------------------------
    public class ProgressBar : Widget
    {
        public int Value;
        public int Max;

        public ProgressBar(Screen _screen, int _iValue, int _iMax) : base(_screen)
        {
            Value = _iValue;
            Max = _iMax;
            ContentHeight = _screen.Style.DefaultButtonHeight;
        }

        public void SetProgress(int _iValue) { Value = _iValue; }

        public override void Draw()
        {
            var inner = Padding.Shrink(LayoutRect);
            var barRect = new Rectangle(inner.X, inner.Center.Y - 10, inner.Width, 20);
            if(Screen.Style.EditBoxFrame != null) Screen.DrawBox(Screen.Style.EditBoxFrame, barRect, 8, Color.White);
            else Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, barRect, Color.Black * 0.2f);
            float fRatio = Max > 0 ? MathHelper.Clamp((float)Value / Max, 0f, 1f) : 0f;
            Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(barRect.X + 3, barRect.Y + 3, (int)((barRect.Width - 6) * fRatio), barRect.Height - 6), Screen.Style.DefaultLinkColor);
        }
    }

    //--------------------------------------------------------------------------
    public class SpinningWheel : Widget
    {
        public Texture2D Texture;
        public Color Color = Color.White;
        float mfAngle;

        public SpinningWheel(Screen _screen, Texture2D _texture) : base(_screen)
        {
            Texture = _texture;
            ContentWidth = _texture != null ? _texture.Width : 40;
            ContentHeight = _texture != null ? _texture.Height : 40;
        }

        public void Reset() { mfAngle = 0f; }

        public override void Update(float _fElapsedTime) { mfAngle += _fElapsedTime * MathHelper.TwoPi; }

        public override void Draw()
        {
            var center = new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y);
            if(Texture != null)
            {
                Screen.Game.SpriteBatch.Draw(Texture, center, null, Color, mfAngle, new Vector2(Texture.Width / 2f, Texture.Height / 2f), 1f, SpriteEffects.None, 0f);
                return;
            }
            for(int i = 0; i < 8; i++)
            {
                float fAngle = mfAngle + i * MathHelper.TwoPi / 8;
                var dot = center + new Vector2((float)Math.Cos(fAngle), (float)Math.Sin(fAngle)) * 14f;
                Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle((int)dot.X - 3, (int)dot.Y - 3, 6, 6), Color * (i / 8f));
            }
        }
    }

    //--------------------------------------------------------------------------
    public class KeyBox : Widget
    {
        Keys mKey;
        public Keys Key { get { return mKey; } set { mKey = value; } }
        public bool StoreKeyAsUSEnglish;
        public Func<Keys, bool> ChangeHandler;
        public override bool CanFocus { get { return true; } }

        public KeyBox(Screen _screen, Keys _key) : base(_screen)
        {
            mKey = _key;
            ContentWidth = 120;
            ContentHeight = _screen.Style.DefaultButtonHeight;
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            Screen.Focus(this);
            return true;
        }

        protected internal override void OnKeyPress(Keys _key)
        {
            if(_key == Keys.Escape || _key == Keys.Tab) { base.OnKeyPress(_key); return; }
            var key = StoreKeyAsUSEnglish ? NuclearWinter.Windows.Forms.KeyboardLayout.LocalToUSEnglish(_key) : _key;
            if(ChangeHandler == null || ChangeHandler(key)) mKey = key;
        }

        public override void Draw()
        {
            var rect = LayoutRect;
            if(Screen.Style.EditBoxFrame != null) Screen.DrawBox(Screen.Style.EditBoxFrame, rect, Screen.Style.EditBoxCornerSize, Color.White);
            if(HasFocus && Screen.Style.ButtonFocusOverlay != null) Screen.DrawBox(Screen.Style.ButtonFocusOverlay, rect, Screen.Style.EditBoxCornerSize, Color.White);
            var key = StoreKeyAsUSEnglish ? NuclearWinter.Windows.Forms.KeyboardLayout.USEnglishToLocal(mKey) : mKey;
            TextDrawer.Draw(Screen, Screen.Style.MediumFont, key.ToString(), rect, Anchor.Center, Screen.Style.EditBoxTextColor);
        }
    }
}
