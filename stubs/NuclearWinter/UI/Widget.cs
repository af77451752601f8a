// Replacement of NuclearWinter: Widget, the base of every UI element (layout, input, focus, drawing).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public abstract class Widget
    {
        public Screen Screen { get; private set; }
        public Widget Parent { get; set; }
        public AnchoredRect AnchoredRect = AnchoredRect.CreateFull();
        public Box Padding { get { return mPadding; } set { mPadding = value; UpdateContentSize(); } }
        protected Box mPadding;
        public object Tag { get; set; }
        public bool Visible = true;

        public Rectangle LayoutRect { get; protected set; }
        public Rectangle HitBox { get; protected set; }
        public int ContentWidth { get; protected set; }
        public int ContentHeight { get; protected set; }

        public bool HasFocus { get { return Screen.FocusedWidget == this; } }
        public bool IsHovered { get { return Screen.HoveredWidget == this; } }
        public virtual bool CanFocus { get { return false; } }

        protected Widget(Screen _screen)
        {
            Screen = _screen;
        }

        //----------------------------------------------------------------------
        public virtual void DoLayout(Rectangle _rect)
        {
            LayoutRect = _rect;
            HitBox = _rect;
        }

        protected virtual void UpdateContentSize()
        {
            NotifyParentOfContentSize();
        }

        bool mbNotifyingParent;
        protected void NotifyParentOfContentSize()
        {
            if(Parent == null || mbNotifyingParent) return;
            mbNotifyingParent = true;
            try { Parent.UpdateContentSize(); }
            finally { mbNotifyingParent = false; }
        }

        public virtual Widget HitTest(Point _point)
        {
            return (Visible && HitBox.Contains(_point)) ? this : null;
        }

        public virtual void Update(float _fElapsedTime) { }
        public virtual void Draw() { }

        public void DrawWithOffset(Point _pOffset)
        {
            var rect = LayoutRect;
            DoLayout(new Rectangle(rect.X + _pOffset.X, rect.Y + _pOffset.Y, rect.Width, rect.Height));
            Draw();
            DoLayout(rect);
        }

        protected internal virtual void DrawFocused() { }
        protected internal virtual void DrawHovered() { }
        internal virtual void DrawOverlay() { }

        public Point TransformPointScreenToWidget(Point _point)
        {
            return new Point(_point.X - LayoutRect.X, _point.Y - LayoutRect.Y);
        }

        public virtual Widget GetFirstFocusableDescendant(Direction _direction)
        {
            return CanFocus ? this : null;
        }

        public virtual Widget GetSibling(Direction _direction, Widget _child) { return Parent != null ? Parent.GetSibling(_direction, this) : null; }

        public virtual void RemoveChild(Widget _widget) { }

        //----------------------------------------------------------------------
        // Input, dispatched by the Screen. Unhandled keys and the wheel go up to the parent.
        public virtual void OnMouseEnter(Point _hitPoint) { }
        public virtual void OnMouseOut(Point _hitPoint) { }
        public virtual void OnMouseMove(Point _hitPoint) { }

        protected internal virtual bool OnMouseDown(Point _hitPoint, int _iButton) { return false; }
        protected internal virtual void OnMouseUp(Point _hitPoint, int _iButton) { }
        protected internal virtual bool OnMouseDoubleClick(Point _hitPoint) { return false; }
        protected internal virtual void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            if(Parent != null) Parent.OnMouseWheel(_hitPoint, _iDelta);
        }

        protected internal virtual void OnKeyPress(Keys _key)
        {
            if(_key == Keys.Tab && HasFocus) Screen.FocusNext(this);
            else if(Parent != null) Parent.OnKeyPress(_key);
        }

        protected internal virtual void OnOSKeyPress(System.Windows.Forms.Keys _key)
        {
            if(Parent != null) Parent.OnOSKeyPress(_key);
        }

        protected internal virtual void OnTextEntered(char _char)
        {
            if(Parent != null) Parent.OnTextEntered(_char);
        }

        protected internal virtual bool OnActivateDown() { return false; }
        protected internal virtual void OnActivateUp() { }

        protected internal virtual void OnFocus() { }
        protected internal virtual void OnBlur() { }

        internal bool IsDescendantOf(Widget _ancestor)
        {
            for(var w = this; w != null; w = w.Parent) if(w == _ancestor) return true;
            return false;
        }
    }
}
