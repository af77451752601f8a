// Replacement of NuclearWinter: container widgets (Group, BoxGroup, GridGroup, Panel) and the Scrollbar.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.Animation;

namespace NuclearWinter.UI
{
    public class Group : Widget
    {
        protected List<Widget> mlChildren = new List<Widget>();
        public bool HasDynamicHeight;

        public int Width { get { return AnchoredRect.Width; } set { AnchoredRect.Width = value; } }
        public int Height { get { return AnchoredRect.Height; } set { AnchoredRect.Height = value; } }

        public Group(Screen _screen) : base(_screen) { }

        public virtual void AddChild(Widget _widget)
        {
            AddChild(_widget, mlChildren.Count);
        }

        public virtual void AddChild(Widget _widget, int _iIndex)
        {
            if(_widget.Parent is Group && _widget.Parent != this) ((Group)_widget.Parent).RemoveChild(_widget);
            _widget.Parent = this;
            mlChildren.Remove(_widget);
            mlChildren.Insert(Math.Min(Math.Max(0, _iIndex), mlChildren.Count), _widget);
            UpdateContentSize();
        }

        public override void RemoveChild(Widget _widget)
        {
            if(!mlChildren.Remove(_widget)) return;
            if(_widget.Parent == this) _widget.Parent = null;
            if(Screen.FocusedWidget != null && Screen.FocusedWidget.IsDescendantOf(_widget)) Screen.Focus(null);
            UpdateContentSize();
        }

        public virtual void Clear()
        {
            foreach(var child in mlChildren.ToList()) RemoveChild(child);
        }

        public Widget GetChild(int _iIndex) { return mlChildren[_iIndex]; }

        protected Rectangle InnerRect { get { return Padding.Shrink(LayoutRect); } }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            var area = InnerRect;
            foreach(var child in mlChildren.ToList()) child.DoLayout(LayoutChildRect(child, area));
        }

        protected virtual Rectangle LayoutChildRect(Widget _child, Rectangle _area)
        {
            return _child.AnchoredRect.Resolve(_area);
        }

        protected override void UpdateContentSize()
        {
            int iWidth = 0, iHeight = 0;
            foreach(var child in mlChildren)
            {
                var anchored = child.AnchoredRect;
                int iChildWidth = (anchored.HasWidth ? anchored.Width : child.ContentWidth) + (anchored.Left ?? 0) + (anchored.Right ?? 0);
                int iChildHeight = (anchored.HasHeight ? anchored.Height : child.ContentHeight) + (anchored.Top ?? 0) + (anchored.Bottom ?? 0);
                iWidth = Math.Max(iWidth, iChildWidth);
                iHeight = Math.Max(iHeight, iChildHeight);
            }
            ContentWidth = iWidth + Padding.Horizontal;
            ContentHeight = iHeight + Padding.Vertical;
            NotifyParentOfContentSize();
        }

        public override Widget HitTest(Point _point)
        {
            if(!Visible || !HitBox.Contains(_point)) return null;
            for(int i = mlChildren.Count - 1; i >= 0; i--)
            {
                var hit = mlChildren[i].HitTest(_point);
                if(hit != null) return hit;
            }
            // A plain layout group is transparent: what lies under it (a sibling button) gets the click
            bool bTransparent = GetType() == typeof(Group) || GetType() == typeof(BoxGroup) || GetType() == typeof(GridGroup);
            return bTransparent ? null : this;
        }

        public override void Update(float _fElapsedTime)
        {
            foreach(var child in mlChildren.ToList()) child.Update(_fElapsedTime);
        }

        public override void Draw()
        {
            foreach(var child in mlChildren.ToList()) if(child.Visible) child.Draw();
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction)
        {
            foreach(var child in (_direction == Direction.Up || _direction == Direction.Left || _direction == Direction.Previous) ? Enumerable.Reverse(mlChildren) : mlChildren)
            {
                var focusable = child.GetFirstFocusableDescendant(_direction);
                if(focusable != null) return focusable;
            }
            return null;
        }

        public override Widget GetSibling(Direction _direction, Widget _child)
        {
            int iIndex = mlChildren.IndexOf(_child);
            bool bBackward = _direction == Direction.Up || _direction == Direction.Left || _direction == Direction.Previous;
            for(int i = iIndex + (bBackward ? -1 : 1); i >= 0 && i < mlChildren.Count; i += bBackward ? -1 : 1)
            {
                var focusable = mlChildren[i].GetFirstFocusableDescendant(_direction);
                if(focusable != null) return focusable;
            }
            return Parent != null ? Parent.GetSibling(_direction, this) : null;
        }
    }

    //--------------------------------------------------------------------------
    public class BoxGroup : Group
    {
        public Orientation Orientation;
        public int Spacing;
        public Anchor ContentAnchor;
        readonly HashSet<Widget> mExpandedChildren = new HashSet<Widget>();

        public BoxGroup(Screen _screen, Orientation _orientation, int _iSpacing = 0, Anchor _anchor = Anchor.Center) : base(_screen)
        {
            Orientation = _orientation;
            Spacing = _iSpacing;
            ContentAnchor = _anchor;
        }

        public override void AddChild(Widget _widget) { AddChild(_widget, false); }
        public override void AddChild(Widget _widget, int _iIndex) { AddChild(_widget, _iIndex, false); }

        public void AddChild(Widget _widget, bool _bExpand = false, bool unboundedWidth = false)
        {
            AddChild(_widget, mlChildren.Count, _bExpand || unboundedWidth);
        }

        public void AddChild(Widget _widget, int _iIndex, bool _bExpand)
        {
            if(_bExpand) mExpandedChildren.Add(_widget); else mExpandedChildren.Remove(_widget);
            base.AddChild(_widget, _iIndex);
        }

        public override void RemoveChild(Widget _widget)
        {
            mExpandedChildren.Remove(_widget);
            base.RemoveChild(_widget);
        }

        bool Vertical { get { return Orientation == Orientation.Vertical; } }

        int MainSize(Widget _child)
        {
            var anchored = _child.AnchoredRect;
            if(Vertical) return (anchored.HasHeight ? anchored.Height : _child.ContentHeight) + (anchored.Top ?? 0) + (anchored.Bottom ?? 0);
            return (anchored.HasWidth ? anchored.Width : _child.ContentWidth) + (anchored.Left ?? 0) + (anchored.Right ?? 0);
        }

        protected override void UpdateContentSize()
        {
            int iMain = 0, iCross = 0;
            foreach(var child in mlChildren)
            {
                iMain += MainSize(child);
                var anchored = child.AnchoredRect;
                int iCrossSize = Vertical
                    ? (anchored.HasWidth ? anchored.Width : child.ContentWidth) + (anchored.Left ?? 0) + (anchored.Right ?? 0)
                    : (anchored.HasHeight ? anchored.Height : child.ContentHeight) + (anchored.Top ?? 0) + (anchored.Bottom ?? 0);
                iCross = Math.Max(iCross, iCrossSize);
            }
            iMain += Math.Max(0, mlChildren.Count - 1) * Spacing;
            ContentWidth = (Vertical ? iCross : iMain) + Padding.Horizontal;
            ContentHeight = (Vertical ? iMain : iCross) + Padding.Vertical;
            base.NotifyParentOfContentSize();
        }

        public override void DoLayout(Rectangle _rect)
        {
            LayoutRect = _rect;
            HitBox = _rect;
            var area = InnerRect;
            int iAvailable = Vertical ? area.Height : area.Width;
            int iTotal = 0;
            var lSizes = new List<int>();
            foreach(var child in mlChildren) { int iSize = MainSize(child); lSizes.Add(iSize); iTotal += iSize; }
            iTotal += Math.Max(0, mlChildren.Count - 1) * Spacing;

            int iExpandCount = mlChildren.Count(x => mExpandedChildren.Contains(x));
            int iExtra = Math.Max(0, iAvailable - iTotal);
            int iPos = Vertical ? area.Y : area.X;
            if(iExpandCount == 0)
            {
                if(ContentAnchor == Anchor.Center) iPos += iExtra / 2;
                else if(ContentAnchor == Anchor.End) iPos += iExtra;
            }

            for(int i = 0; i < mlChildren.Count; i++)
            {
                var child = mlChildren[i];
                var anchored = child.AnchoredRect;
                int iSize = lSizes[i];
                if(iExpandCount > 0 && mExpandedChildren.Contains(child)) iSize += iExtra / iExpandCount;
                Rectangle rect;
                if(Vertical)
                {
                    var cross = new AnchoredRect(anchored.Left, 0, anchored.Right, 0, anchored.Width, 0).Resolve(new Rectangle(area.X, 0, area.Width, 0));
                    rect = new Rectangle(cross.X, iPos + (anchored.Top ?? 0), cross.Width, Math.Max(0, iSize - (anchored.Top ?? 0) - (anchored.Bottom ?? 0)));
                }
                else
                {
                    var cross = new AnchoredRect(0, anchored.Top, 0, anchored.Bottom, 0, anchored.Height).Resolve(new Rectangle(0, area.Y, 0, area.Height));
                    rect = new Rectangle(iPos + (anchored.Left ?? 0), cross.Y, Math.Max(0, iSize - (anchored.Left ?? 0) - (anchored.Right ?? 0)), cross.Height);
                }
                child.DoLayout(rect);
                iPos += iSize + Spacing;
            }
        }
    }

    //--------------------------------------------------------------------------
    public class GridGroup : Group
    {
        readonly int miColumns;
        readonly int miRows;
        readonly int miSpacing;
        readonly Dictionary<Widget, Point> mCells = new Dictionary<Widget, Point>();

        public GridGroup(Screen _screen, int _iColumns, int _iRows, bool _bExpand = true, int _iSpacing = 0) : base(_screen)
        {
            miColumns = Math.Max(1, _iColumns);
            miRows = Math.Max(1, _iRows);
            miSpacing = _iSpacing;
        }

        public void AddChildAt(Widget _widget, int _iColumn, int _iRow)
        {
            foreach(var pair in mCells.Where(x => x.Value == new Point(_iColumn, _iRow)).ToList()) RemoveChild(pair.Key);
            mCells[_widget] = new Point(_iColumn, _iRow);
            base.AddChild(_widget, mlChildren.Count);
        }

        public override void RemoveChild(Widget _widget)
        {
            mCells.Remove(_widget);
            base.RemoveChild(_widget);
        }

        protected override void UpdateContentSize()
        {
            int iCellWidth = 0, iCellHeight = 0;
            foreach(var child in mlChildren) { iCellWidth = Math.Max(iCellWidth, child.ContentWidth); iCellHeight = Math.Max(iCellHeight, child.ContentHeight); }
            ContentWidth = iCellWidth * miColumns + miSpacing * (miColumns - 1) + Padding.Horizontal;
            ContentHeight = iCellHeight * miRows + miSpacing * (miRows - 1) + Padding.Vertical;
            base.NotifyParentOfContentSize();
        }

        public override void DoLayout(Rectangle _rect)
        {
            LayoutRect = _rect;
            HitBox = _rect;
            var area = InnerRect;
            int iCellWidth = (area.Width - miSpacing * (miColumns - 1)) / miColumns;
            int iCellHeight = (area.Height - miSpacing * (miRows - 1)) / miRows;
            foreach(var child in mlChildren)
            {
                Point cell;
                if(!mCells.TryGetValue(child, out cell)) continue;
                var cellRect = new Rectangle(area.X + cell.X * (iCellWidth + miSpacing), area.Y + cell.Y * (iCellHeight + miSpacing), iCellWidth, iCellHeight);
                child.DoLayout(child.AnchoredRect.Resolve(cellRect));
            }
        }
    }

    //--------------------------------------------------------------------------
    public class Scrollbar
    {
        readonly Widget mParent;
        public int Offset;
        public int Max;
        public float LerpOffset;
        public bool ScrollToBottom;
        internal bool IsDragging;
        int miDragOffset;

        public Scrollbar(Widget _parent) { mParent = _parent; }

        internal Rectangle HandleRect(Rectangle _area)
        {
            int iContent = _area.Height + Max;
            int iHandleHeight = Math.Max(20, _area.Height * _area.Height / Math.Max(1, iContent));
            int iY = _area.Y + (Max == 0 ? 0 : (int)((_area.Height - iHandleHeight) * LerpOffset / Max));
            var scrollbarTex = mParent.Screen.Style.VerticalScrollbar;
            int iWidth = scrollbarTex != null ? Math.Min(scrollbarTex.Width, 16) : 10;
            return new Rectangle(_area.Right - iWidth - 2, iY, iWidth, iHandleHeight);
        }

        internal void Update(float _fElapsedTime, int _iMax)
        {
            Max = Math.Max(0, _iMax);
            if(ScrollToBottom) Offset = Max;
            Offset = Math.Min(Math.Max(0, Offset), Max);
            LerpOffset = Smoothing.Lerp(LerpOffset, Offset, _fElapsedTime);
            LerpOffset = Math.Min(Math.Max(0, LerpOffset), Max);
        }

        internal bool OnMouseDown(Rectangle _area, Point _point)
        {
            if(Max == 0) return false;
            var handle = HandleRect(_area);
            if(_point.X < handle.X) return false;
            IsDragging = true;
            miDragOffset = handle.Contains(_point) ? _point.Y - handle.Y : handle.Height / 2;
            OnMouseMove(_area, _point);
            return true;
        }

        internal void OnMouseMove(Rectangle _area, Point _point)
        {
            if(!IsDragging) return;
            var handle = HandleRect(_area);
            int iRange = Math.Max(1, _area.Height - handle.Height);
            Offset = (int)((float)(_point.Y - miDragOffset - _area.Y) / iRange * Max);
            Offset = Math.Min(Math.Max(0, Offset), Max);
            LerpOffset = Offset;
            ScrollToBottom = false;
        }

        internal void OnMouseWheel(int _iDelta)
        {
            Offset = Math.Min(Math.Max(0, Offset - _iDelta * 60 / 120), Max);
            ScrollToBottom = false;
        }

        internal void Draw(Rectangle _area)
        {
            if(Max == 0) return;
            var screen = mParent.Screen;
            var handle = HandleRect(_area);
            if(screen.Style.VerticalScrollbar != null) screen.DrawBox(screen.Style.VerticalScrollbar, handle, screen.Style.VerticalScrollbarCornerSize, Color.White);
            else screen.Game.SpriteBatch.Draw(screen.Game.WhitePixelTex, handle, Color.Black * 0.3f);
        }
    }

    //--------------------------------------------------------------------------
    public class Panel : Group
    {
        public Texture2D Texture;
        public int CornerSize;
        public bool DoClipping;
        public bool EnableScrolling;
        public Scrollbar Scrollbar { get; private set; }

        public Panel(Screen _screen, Texture2D _texture, int _iCornerSize) : base(_screen)
        {
            Texture = _texture;
            CornerSize = _iCornerSize;
            Scrollbar = new Scrollbar(this);
        }

        protected override Rectangle LayoutChildRect(Widget _child, Rectangle _area)
        {
            var rect = _child.AnchoredRect.Resolve(_area);
            if(EnableScrolling)
            {
                if(!_child.AnchoredRect.HasHeight) rect.Height = Math.Max(rect.Height, _child.ContentHeight);
                rect.Y -= (int)Scrollbar.LerpOffset;
            }
            return rect;
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            if(!EnableScrolling) return;
            UpdateContentSize();
            int iBottom = LayoutRect.Y;
            foreach(var child in mlChildren) iBottom = Math.Max(iBottom, child.LayoutRect.Bottom + (int)Scrollbar.LerpOffset);
            int iContent = iBottom - LayoutRect.Y + Padding.Bottom;
            if(ContentHeight > iContent) iContent = ContentHeight;
            Scrollbar.Max = Math.Max(0, iContent - LayoutRect.Height);
        }

        public override void Update(float _fElapsedTime)
        {
            if(EnableScrolling) Scrollbar.Update(_fElapsedTime, Scrollbar.Max);
            base.Update(_fElapsedTime);
        }

        public override Widget HitTest(Point _point)
        {
            if(DoClipping && !LayoutRect.Contains(_point)) return null;
            if(EnableScrolling && Scrollbar.Max > 0 && Visible && LayoutRect.Contains(_point) && _point.X >= Scrollbar.HandleRect(LayoutRect).X) return this;
            return base.HitTest(_point);
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            return EnableScrolling && _iButton == Screen.Game.InputMgr.PrimaryMouseButton && Scrollbar.OnMouseDown(LayoutRect, _hitPoint);
        }

        public override void OnMouseMove(Point _hitPoint) { if(Scrollbar.IsDragging) Scrollbar.OnMouseMove(LayoutRect, _hitPoint); }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton) { Scrollbar.IsDragging = false; }

        protected internal override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            if(EnableScrolling && Scrollbar.Max > 0) Scrollbar.OnMouseWheel(_iDelta);
            else base.OnMouseWheel(_hitPoint, _iDelta);
        }

        public override void Draw()
        {
            if(Texture != null) Screen.DrawBox(Texture, LayoutRect, CornerSize, Color.White);
            if(DoClipping) Screen.PushScissorRectangle(LayoutRect);
            base.Draw();
            if(EnableScrolling) Scrollbar.Draw(LayoutRect);
            if(DoClipping) Screen.PopScissorRectangle();
        }
    }
}
