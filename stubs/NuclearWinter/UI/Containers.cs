// Replacement of NuclearWinter: DropDownBox, Splitter, Notebook / NotebookTab and CustomViewport.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public class DropDownItem
    {
        public string Text;
        public object Tag;

        public DropDownItem(Screen _screen, string _strText, object _tag = null)
        {
            Text = _strText ?? "";
            Tag = _tag;
        }
    }

    public class DropDownBox : Widget
    {
        public List<DropDownItem> Items { get; private set; }
        int miSelectedItemIndex;
        public int SelectedItemIndex { get { return miSelectedItemIndex; } set { miSelectedItemIndex = value; } }
        public DropDownItem SelectedItem { get { return miSelectedItemIndex >= 0 && miSelectedItemIndex < Items.Count ? Items[miSelectedItemIndex] : null; } }
        public Texture2D ButtonFrame;
        public Action<DropDownBox> ChangeHandler;
        internal bool IsOpen { get; private set; }
        int miHoveredItemIndex = -1;
        public override bool CanFocus { get { return true; } }

        public DropDownBox(Screen _screen, List<DropDownItem> _lItems, int _iSelectedItemIndex = 0) : base(_screen)
        {
            Items = _lItems;
            miSelectedItemIndex = _iSelectedItemIndex;
            ButtonFrame = _screen.Style.ButtonFrame;
            UpdateContentSize();
        }

        UIFont Font { get { return Screen.Style.MediumFont; } }
        int ItemHeight { get { return Screen.Style.DefaultButtonHeight; } }

        protected override void UpdateContentSize()
        {
            int iTextWidth = 0;
            if(Font != null) foreach(var item in Items) iTextWidth = Math.Max(iTextWidth, (int)Font.MeasureString(item.Text).X);
            ContentWidth = iTextWidth + Screen.Style.DropDownBoxPadding.Horizontal + 30 + Padding.Horizontal;
            ContentHeight = Screen.Style.DefaultButtonHeight + Padding.Vertical;
            base.UpdateContentSize();
        }

        Rectangle ListRect
        {
            get
            {
                int iHeight = Items.Count * ItemHeight;
                int iY = LayoutRect.Bottom;
                if(iY + iHeight > Screen.Height && LayoutRect.Y - iHeight >= 0) iY = LayoutRect.Y - iHeight;
                return new Rectangle(LayoutRect.X, iY, Math.Max(LayoutRect.Width, ContentWidth), iHeight);
            }
        }

        void Open() { IsOpen = true; miHoveredItemIndex = miSelectedItemIndex; Screen.Overlay = this; Screen.Focus(this); }
        void CloseList() { IsOpen = false; if(Screen.Overlay == this) Screen.Overlay = null; }

        void Select(int _iIndex)
        {
            CloseList();
            if(_iIndex < 0 || _iIndex >= Items.Count || _iIndex == miSelectedItemIndex) return;
            miSelectedItemIndex = _iIndex;
            if(ChangeHandler != null) ChangeHandler(this);
        }

        public override Widget HitTest(Point _point)
        {
            if(IsOpen && ListRect.Contains(_point)) return this;
            return base.HitTest(_point);
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if(IsOpen) miHoveredItemIndex = ListRect.Contains(_hitPoint) ? (_hitPoint.Y - ListRect.Y) / ItemHeight : -1;
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton) return false;
            if(IsOpen)
            {
                if(ListRect.Contains(_hitPoint)) Select((_hitPoint.Y - ListRect.Y) / ItemHeight);
                else CloseList();
            }
            else Open();
            return true;
        }

        protected internal override void OnBlur() { CloseList(); }

        protected internal override void OnKeyPress(Keys _key)
        {
            if(IsOpen)
            {
                if(_key == Keys.Down) miHoveredItemIndex = Math.Min(Items.Count - 1, miHoveredItemIndex + 1);
                else if(_key == Keys.Up) miHoveredItemIndex = Math.Max(0, miHoveredItemIndex - 1);
                else if(_key == Keys.Enter || _key == Keys.Space) Select(miHoveredItemIndex);
                else if(_key == Keys.Escape) CloseList();
                else base.OnKeyPress(_key);
            }
            else if(_key == Keys.Enter || _key == Keys.Space) Open();
            else if(_key == Keys.Down && miSelectedItemIndex < Items.Count - 1) Select(miSelectedItemIndex + 1);
            else if(_key == Keys.Up && miSelectedItemIndex > 0) Select(miSelectedItemIndex - 1);
            else base.OnKeyPress(_key);
        }

        public override void Draw()
        {
            var rect = LayoutRect;
            if(ButtonFrame != null) Screen.DrawBox(ButtonFrame, rect, Screen.Style.ButtonCornerSize, Color.White);
            if(IsHovered && Screen.Style.ButtonHoverOverlay != null) Screen.DrawBox(Screen.Style.ButtonHoverOverlay, rect, Screen.Style.ButtonCornerSize, Color.White);
            if(HasFocus && Screen.Style.ButtonFocusOverlay != null) Screen.DrawBox(Screen.Style.ButtonFocusOverlay, rect, Screen.Style.ButtonCornerSize, Color.White);
            var textRect = Screen.Style.DropDownBoxTextPadding.Shrink(rect);
            var arrow = Screen.Style.DropDownArrow;
            if(arrow != null) Screen.Game.SpriteBatch.Draw(arrow, new Rectangle(rect.Right - arrow.Width - 10, rect.Center.Y - arrow.Height / 2, arrow.Width, arrow.Height), Color.White);
            else TextDrawer.Draw(Screen, Font, "v", new Rectangle(rect.Right - 25, rect.Y, 20, rect.Height), Anchor.Center, Screen.Style.DefaultTextColor);
            if(SelectedItem != null) TextDrawer.Draw(Screen, Font, SelectedItem.Text, new Rectangle(textRect.X + 5, textRect.Y, textRect.Width - 25, textRect.Height), Anchor.Start, Screen.Style.DefaultTextColor);
        }

        internal override void DrawOverlay()
        {
            if(!IsOpen) return;
            var list = ListRect;
            var frame = Screen.Style.Panel ?? Screen.Style.ButtonFrame;
            Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, list, Color.White);
            if(frame != null) Screen.DrawBox(frame, list, Math.Min(Screen.Style.PanelCornerSize, 8), Color.White);
            for(int i = 0; i < Items.Count; i++)
            {
                var itemRect = new Rectangle(list.X, list.Y + i * ItemHeight, list.Width, ItemHeight);
                if(i == miHoveredItemIndex)
                {
                    if(Screen.Style.DropDownBoxEntryHoverOverlay != null) Screen.DrawBox(Screen.Style.DropDownBoxEntryHoverOverlay, itemRect, 5, Color.White);
                    else Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, itemRect, Color.Black * 0.1f);
                }
                TextDrawer.Draw(Screen, Font, Items[i].Text, new Rectangle(itemRect.X + 10, itemRect.Y, itemRect.Width - 20, itemRect.Height), Anchor.Start, Screen.Style.DefaultTextColor);
            }
        }
    }

    //--------------------------------------------------------------------------
    public class Splitter : Widget
    {
        readonly Direction mDirection;
        readonly bool mbCollapsible;
        Widget mFirstPane;
        Widget mSecondPane;
        public Widget FirstPane { get { return mFirstPane; } set { SetPane(ref mFirstPane, value); } }
        public Widget SecondPane { get { return mSecondPane; } set { SetPane(ref mSecondPane, value); } }
        public int FirstPaneMinSize = 100;
        public int SecondPaneMinSize = 100;
        int miSplitterOffset = 200;
        bool mbOffsetSet;
        bool mbOffsetSizesSecondPane;
        public int SplitterOffset { get { return miSplitterOffset; } set { miSplitterOffset = value; mbOffsetSet = true; mbOffsetSizesSecondPane = mSecondPane != null; } }
        public bool Enabled = true;
        internal bool IsCollapsed { get; private set; }
        bool mbDragging;
        int miDragOffset;
        Rectangle mHandleRect;

        public Splitter(Screen _screen, Direction _direction, bool _bCollapsible = false) : base(_screen)
        {
            mDirection = _direction;
            mbCollapsible = _bCollapsible;
        }

        void SetPane(ref Widget _pane, Widget _value)
        {
            if(_pane != null && _pane.Parent == this) _pane.Parent = null;
            _pane = _value;
            if(_value != null) _value.Parent = this;
        }

        bool Horizontal { get { return mDirection == Direction.Left || mDirection == Direction.Right; } }
        // The first pane is on the left / at the top. The offset is the size of the first pane, except with Up, when no offset
        // was given, or when it was given once the second pane was in place (ChatRoom.ToggleChat: a chat under or beside an editor)
        bool SizesSecondPane { get { return mDirection == Direction.Up || !mbOffsetSet || mbOffsetSizesSecondPane; } }

        public void ToggleCollapse() { IsCollapsed = !IsCollapsed; }

        protected internal override bool OnMouseDoubleClick(Point _hitPoint)
        {
            if(!mbCollapsible || !mHandleRect.Contains(_hitPoint)) return false;
            ToggleCollapse();
            return true;
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            int iSize = Screen.Style.SplitterSize;
            int iTotal = Horizontal ? _rect.Width : _rect.Height;
            int iWanted = SizesSecondPane ? iTotal - iSize - (mbOffsetSet ? miSplitterOffset : Math.Max(SecondPaneMinSize, Horizontal ? 300 : 200)) : miSplitterOffset;
            int iOffset = IsCollapsed ? 0 : Math.Max(0, Math.Max(FirstPaneMinSize, Math.Min(iWanted, iTotal - iSize - SecondPaneMinSize)));
            if(mFirstPane == null) iOffset = 0;
            int iFirstStart = 0;
            int iHandleStart = iOffset;
            int iSecondStart = iOffset + iSize;
            int iSecondSize = Math.Max(0, iTotal - iOffset - iSize);
            if(mFirstPane == null) { iSecondStart = 0; iSecondSize = iTotal; }
            if(Horizontal)
            {
                mHandleRect = new Rectangle(_rect.X + iHandleStart, _rect.Y, iSize, _rect.Height);
                if(mFirstPane != null) mFirstPane.DoLayout(mFirstPane.AnchoredRect.Resolve(new Rectangle(_rect.X + iFirstStart, _rect.Y, iOffset, _rect.Height)));
                if(mSecondPane != null) mSecondPane.DoLayout(mSecondPane.AnchoredRect.Resolve(new Rectangle(_rect.X + iSecondStart, _rect.Y, iSecondSize, _rect.Height)));
            }
            else
            {
                mHandleRect = new Rectangle(_rect.X, _rect.Y + iHandleStart, _rect.Width, iSize);
                if(mFirstPane != null) mFirstPane.DoLayout(mFirstPane.AnchoredRect.Resolve(new Rectangle(_rect.X, _rect.Y + iFirstStart, _rect.Width, iOffset)));
                if(mSecondPane != null) mSecondPane.DoLayout(mSecondPane.AnchoredRect.Resolve(new Rectangle(_rect.X, _rect.Y + iSecondStart, _rect.Width, iSecondSize)));
            }
        }

        public override Widget HitTest(Point _point)
        {
            if(!Visible || !HitBox.Contains(_point)) return null;
            if(mFirstPane != null && mHandleRect.Contains(_point)) return this;
            Widget hit = null;
            if(mFirstPane != null && !IsCollapsed) hit = mFirstPane.HitTest(_point);
            if(hit == null && mSecondPane != null) hit = mSecondPane.HitTest(_point);
            return hit ?? this;
        }

        public override void OnMouseEnter(Point _hitPoint) { if(Enabled && mHandleRect.Contains(_hitPoint)) Screen.Game.SetCursor(MouseCursor.LRResize); }
        public override void OnMouseOut(Point _hitPoint) { Screen.Game.SetCursor(MouseCursor.Default); }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(!Enabled || _iButton != Screen.Game.InputMgr.PrimaryMouseButton || !mHandleRect.Contains(_hitPoint)) return false;
            mbDragging = true;
            int iPos = Horizontal ? _hitPoint.X : _hitPoint.Y;
            int iHandle = Horizontal ? mHandleRect.X : mHandleRect.Y;
            miDragOffset = iPos - iHandle;
            return true;
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if(!mbDragging) return;
            IsCollapsed = false;
            int iPos = (Horizontal ? _hitPoint.X - LayoutRect.X : _hitPoint.Y - LayoutRect.Y) - miDragOffset;
            int iTotal = Horizontal ? LayoutRect.Width : LayoutRect.Height;
            mbOffsetSet = true;
            miSplitterOffset = SizesSecondPane ? iTotal - iPos - Screen.Style.SplitterSize : iPos;
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton) { mbDragging = false; }

        public override void Update(float _fElapsedTime)
        {
            if(mFirstPane != null) mFirstPane.Update(_fElapsedTime);
            if(mSecondPane != null) mSecondPane.Update(_fElapsedTime);
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction)
        {
            return (mFirstPane != null ? mFirstPane.GetFirstFocusableDescendant(_direction) : null) ?? (mSecondPane != null ? mSecondPane.GetFirstFocusableDescendant(_direction) : null);
        }

        public override void Draw()
        {
            if(mFirstPane != null && !IsCollapsed && mFirstPane.Visible) mFirstPane.Draw();
            if(mSecondPane != null && mSecondPane.Visible) mSecondPane.Draw();
            if(mFirstPane != null && Screen.Style.SplitterFrame != null) Screen.DrawBox(Screen.Style.SplitterFrame, mHandleRect, Screen.Style.SplitterFrameCornerSize, Color.White);
        }
    }

    //--------------------------------------------------------------------------
    public class Notebook : Widget
    {
        public List<NotebookTab> Tabs { get; private set; }
        internal NotebookTab ActiveTab { get; private set; }
        public Action<NotebookTab> TabClosedHandler;
        int miActiveIndex;

        public Notebook(Screen _screen) : base(_screen)
        {
            Tabs = new List<NotebookTab>();
        }

        public void SetActiveTab(NotebookTab _tab)
        {
            ActiveTab = _tab;
            miActiveIndex = Tabs.IndexOf(_tab);
            if(_tab != null) _tab.IsUnread = false;
        }

        internal void CloseTab(NotebookTab _tab)
        {
            if(!Tabs.Remove(_tab)) return;
            if(TabClosedHandler != null) TabClosedHandler(_tab);
        }

        void CheckActiveTab()
        {
            if(ActiveTab != null && Tabs.Contains(ActiveTab)) { miActiveIndex = Tabs.IndexOf(ActiveTab); return; }
            if(Tabs.Count == 0) { ActiveTab = null; return; }
            SetActiveTab(Tabs[Math.Max(0, Math.Min(miActiveIndex, Tabs.Count - 1))]);
        }

        int TabHeight { get { return Screen.Style.DefaultButtonHeight; } }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            CheckActiveTab();
            int iX = _rect.X;
            foreach(var tab in Tabs)
            {
                tab.Parent = this;
                tab.DoLayout(new Rectangle(iX, _rect.Y, tab.ContentWidth, TabHeight));
                iX += tab.ContentWidth + 2;
            }
            if(ActiveTab != null) ActiveTab.PageGroup.DoLayout(new Rectangle(_rect.X, _rect.Y + TabHeight, _rect.Width, Math.Max(0, _rect.Height - TabHeight)));
        }

        public override Widget HitTest(Point _point)
        {
            if(!Visible || !HitBox.Contains(_point)) return null;
            foreach(var tab in Tabs) { var hit = tab.HitTest(_point); if(hit != null) return hit; }
            if(ActiveTab != null) { var hit = ActiveTab.PageGroup.HitTest(_point); if(hit != null) return hit; }
            return this;
        }

        public override void Update(float _fElapsedTime)
        {
            CheckActiveTab();
            foreach(var tab in Tabs.ToList()) tab.Update(_fElapsedTime);
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction)
        {
            return ActiveTab != null ? ActiveTab.PageGroup.GetFirstFocusableDescendant(_direction) : null;
        }

        public override void Draw()
        {
            var pageRect = new Rectangle(LayoutRect.X, LayoutRect.Y + TabHeight, LayoutRect.Width, Math.Max(0, LayoutRect.Height - TabHeight));
            if(Screen.Style.Panel != null) Screen.DrawBox(Screen.Style.Panel, pageRect, Screen.Style.PanelCornerSize, Color.White);
            foreach(var tab in Tabs) tab.Draw();
            if(ActiveTab != null) ActiveTab.PageGroup.Draw();
        }
    }

    public class NotebookTab : Widget
    {
        public Notebook Notebook { get; private set; }
        public Group PageGroup { get; private set; }
        string mstrText;
        public string Text { get { return mstrText; } set { mstrText = value ?? ""; UpdateContentSize(); } }
        public Texture2D Icon;
        public bool IsPinned;
        bool mbIsUnread;
        public bool IsUnread
        {
            get { return mbIsUnread; }
            set
            {
                bool bUnread = value && !IsActive;
                if(bUnread == mbIsUnread) return;
                mbIsUnread = bUnread;
                if(OnUnreadStatusChanged != null) OnUnreadStatusChanged(bUnread);
            }
        }
        public Action<bool> OnUnreadStatusChanged;
        public bool IsActive { get { return Notebook.ActiveTab == this; } }
        Rectangle mCloseRect;

        public NotebookTab(Notebook _notebook, string _strText, Texture2D _iconTex) : base(_notebook.Screen)
        {
            Notebook = _notebook;
            Parent = _notebook;
            mstrText = _strText ?? "";
            Icon = _iconTex;
            PageGroup = new Group(Screen);
            PageGroup.Parent = this;
            UpdateContentSize();
        }

        protected override void UpdateContentSize()
        {
            var font = Screen.Style.MediumFont;
            int iWidth = 20 + (Icon != null ? Icon.Width + 5 : 0) + (font != null ? (int)font.MeasureString(mstrText).X : 0);
            if(!IsPinned) iWidth += 25;
            ContentWidth = Math.Max(iWidth, Screen.Style.DefaultButtonHeight);
            ContentHeight = Screen.Style.DefaultButtonHeight;
        }

        public override void DoLayout(Rectangle _rect)
        {
            UpdateContentSize();
            base.DoLayout(new Rectangle(_rect.X, _rect.Y, ContentWidth, _rect.Height));
            mCloseRect = IsPinned ? Rectangle.Empty : new Rectangle(LayoutRect.Right - 25, LayoutRect.Center.Y - 10, 20, 20);
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if(_iButton == Screen.Game.InputMgr.PrimaryMouseButton && !mCloseRect.Contains(_hitPoint)) Notebook.SetActiveTab(this);
            return true;
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if(IsPinned || !HitBox.Contains(_hitPoint)) return;
            if(_iButton == 1 || (_iButton == Screen.Game.InputMgr.PrimaryMouseButton && mCloseRect.Contains(_hitPoint))) Notebook.CloseTab(this);
        }

        public override void Update(float _fElapsedTime)
        {
            if(IsActive) PageGroup.Update(_fElapsedTime);
        }

        public override void Draw()
        {
            var rect = LayoutRect;
            var frame = IsActive ? (Screen.Style.ButtonDownFrame ?? Screen.Style.ButtonFrame) : Screen.Style.ButtonFrame;
            if(frame != null) Screen.DrawBox(frame, rect, Screen.Style.NotebookStyle.TabCornerSize, Color.White);
            else Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, rect, IsActive ? Color.White : Color.LightGray);
            if(IsHovered && Screen.Style.ButtonHoverOverlay != null) Screen.DrawBox(Screen.Style.ButtonHoverOverlay, rect, Screen.Style.NotebookStyle.TabCornerSize, Color.White);
            int iX = rect.X + 10;
            if(Icon != null)
            {
                Screen.Game.SpriteBatch.Draw(Icon, new Rectangle(iX, rect.Center.Y - Icon.Height / 2, Icon.Width, Icon.Height), Color.White);
                iX += Icon.Width + 5;
            }
            var textColor = mbIsUnread ? Screen.Style.DefaultLinkColor : Screen.Style.DefaultTextColor;
            TextDrawer.Draw(Screen, Screen.Style.MediumFont, mstrText, new Rectangle(iX, rect.Y, Math.Max(0, rect.Right - iX), rect.Height), Anchor.Start, textColor);
            if(!IsPinned)
            {
                var closeTex = Screen.Style.NotebookStyle.TabClose;
                if(closeTex != null) Screen.Game.SpriteBatch.Draw(closeTex, new Rectangle(mCloseRect.Center.X - Math.Min(16, closeTex.Width) / 2, mCloseRect.Center.Y - Math.Min(16, closeTex.Height) / 2, Math.Min(16, closeTex.Width), Math.Min(16, closeTex.Height)), Color.White);
                else TextDrawer.Draw(Screen, Screen.Style.SmallFont ?? Screen.Style.MediumFont, "x", mCloseRect, Anchor.Center, Screen.Style.DefaultTextColor);
            }
        }
    }

    //--------------------------------------------------------------------------
    public class CustomViewport : Widget
    {
        Viewport mPreviousViewport;

        public CustomViewport(Screen _screen) : base(_screen) { }

        public override bool CanFocus { get { return true; } }

        protected void BeginDraw()
        {
            Screen.SuspendBatch();
            mPreviousViewport = Screen.Game.GraphicsDevice.Viewport;
            Screen.Game.GraphicsDevice.Viewport = new Viewport(Rectangle.Intersect(LayoutRect, new Rectangle(0, 0, mPreviousViewport.Width, mPreviousViewport.Height)));
        }

        protected void EndDraw()
        {
            Screen.Game.GraphicsDevice.Viewport = mPreviousViewport;
            Screen.ResumeBatch();
        }
    }
}
