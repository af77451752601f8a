// Replacement of NuclearWinter: Screen, the root of a widget tree (layout, input dispatch, focus, popups, drawing).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.Drawing;

namespace NuclearWinter.UI
{
    public class Screen
    {
        public NuclearGame Game { get; private set; }
        public Style Style { get; private set; }
        public Group Root { get; private set; }
        public Widget FocusedWidget { get; private set; }
        public Widget HoveredWidget { get; private set; }
        public bool IsActive { get { return Game.IsActive; } }
        internal int Width { get { return Game.GraphicsDevice.Viewport.Width; } }
        internal int Height { get { return Game.GraphicsDevice.Viewport.Height; } }

        internal readonly List<Popup> PopupStack = new List<Popup>();

        // A widget drawing outside of its rectangle (an open drop-down list): hit first, drawn last
        internal Widget Overlay;

        readonly Stack<Rectangle> mScissorStack = new Stack<Rectangle>();
        Widget mPressedWidget;
        int miPressedButton = -1;
        Point mLastClickPoint;
        int miLastClickTick = int.MinValue / 2;
        Point mPreviousMouse = new Point(int.MinValue, int.MinValue);

        public Screen(NuclearGame _game, Style _style)
        {
            Game = _game;
            Style = _style ?? new Style();
            Root = new Group(this);
        }

        Rectangle ScreenRect { get { var vp = Game.GraphicsDevice.Viewport; return new Rectangle(0, 0, vp.Width, vp.Height); } }

        Widget TopLayer { get { return PopupStack.Count > 0 ? (Widget)PopupStack[PopupStack.Count - 1] : Root; } }

        //----------------------------------------------------------------------
        public void Focus(Widget _widget)
        {
            if(_widget == FocusedWidget) return;
            var previous = FocusedWidget;
            FocusedWidget = _widget;
            if(previous != null) previous.OnBlur();
            if(_widget != null && FocusedWidget == _widget) _widget.OnFocus();
        }

        //----------------------------------------------------------------------
        internal void DoLayout()
        {
            var rect = ScreenRect;
            Root.DoLayout(rect);
            foreach(var popup in PopupStack.ToList()) popup.DoLayout(popup.AnchoredRect.Resolve(rect));
        }

        public void Update(float _fElapsedTime)
        {
            DoLayout();
            Root.Update(_fElapsedTime);
            foreach(var popup in PopupStack.ToList()) popup.Update(_fElapsedTime);
        }

        public void HandleInput()
        {
            var input = Game.InputMgr;
            var layer = TopLayer;
            var point = new Point(input.MouseState.X, input.MouseState.Y);

            // Hover
            var hovered = (Overlay != null && Overlay.IsDescendantOf(layer) ? Overlay.HitTest(point) : null) ?? layer.HitTest(point);
            if(hovered != HoveredWidget)
            {
                var previous = HoveredWidget;
                HoveredWidget = hovered;
                if(previous != null) previous.OnMouseOut(point);
                if(hovered != null) hovered.OnMouseEnter(point);
            }

            if(point != mPreviousMouse)
            {
                mPreviousMouse = point;
                var moveTarget = mPressedWidget ?? HoveredWidget;
                if(moveTarget != null) moveTarget.OnMouseMove(point);
            }

            // Buttons: 0 = left, 1 = middle, 2 = right
            for(int iButton = 0; iButton < 3; iButton++)
            {
                if(input.WasMouseButtonJustPressed(iButton))
                {
                    int iNow = Environment.TickCount;
                    bool bDoubleClick = iButton == input.PrimaryMouseButton && iNow - miLastClickTick < 400 && Math.Abs(point.X - mLastClickPoint.X) < 4 && Math.Abs(point.Y - mLastClickPoint.Y) < 4;
                    if(iButton == input.PrimaryMouseButton) { miLastClickTick = bDoubleClick ? int.MinValue / 2 : iNow; mLastClickPoint = point; }
                    for(var target = mPressedWidget == null ? HoveredWidget : null; target != null; target = target.Parent)
                    {
                        if(bDoubleClick && target.OnMouseDoubleClick(point)) break;
                        if(target.OnMouseDown(point, iButton)) { mPressedWidget = target; miPressedButton = iButton; break; }
                    }
                    if(mPressedWidget == null && iButton == input.PrimaryMouseButton && FocusedWidget != null && HoveredWidget != FocusedWidget) Focus(null);
                }
                if(input.WasMouseButtonJustReleased(iButton) && iButton == miPressedButton && mPressedWidget != null)
                {
                    var pressed = mPressedWidget;
                    mPressedWidget = null;
                    miPressedButton = -1;
                    pressed.OnMouseUp(point, iButton);
                }
            }

            int iWheel = input.MouseState.ScrollWheelValue - input.PreviousMouseState.ScrollWheelValue;
            if(iWheel != 0 && HoveredWidget != null) HoveredWidget.OnMouseWheel(point, iWheel);

            // Keyboard goes to the focused widget, kept inside the top-most popup
            foreach(var keyEvent in input.KeyEvents)
            {
                input.DispatchModifiers = keyEvent.Modifiers;
                if(keyEvent.IsChar) KeyTarget.OnTextEntered(keyEvent.Char);
                else
                {
                    KeyTarget.OnKeyPress(NuclearWinter.Input.InputManager.ToXnaKey(keyEvent.Key));
                    KeyTarget.OnOSKeyPress(keyEvent.Key);
                }
            }
            input.DispatchModifiers = System.Windows.Forms.Keys.None;
        }

        // Tab moves the focus to the next (Shift: previous) focusable widget of the top-most layer
        internal void FocusNext(Widget _widget)
        {
            if(_widget.Parent == null) return;
            var input = Game.InputMgr;
            bool bShift = input.IsShiftDown;
            var next = _widget.Parent.GetSibling(bShift ? Direction.Previous : Direction.Next, _widget);
            if(next != null && next.IsDescendantOf(TopLayer)) Focus(next);
        }

        Widget KeyTarget
        {
            get
            {
                var layer = TopLayer;
                return (FocusedWidget != null && FocusedWidget.IsDescendantOf(layer)) ? FocusedWidget : layer;
            }
        }

        //----------------------------------------------------------------------
        internal void BeginBatch()
        {
            Game.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, Game.ScissorRasterizerState, null, Game.SpriteMatrix);
        }

        public void ResumeBatch()
        {
            Game.GraphicsDevice.ScissorRectangle = mScissorStack.Count > 0 ? mScissorStack.Peek() : ScreenRect;
            BeginBatch();
        }

        internal void SuspendBatch()
        {
            Game.SpriteBatch.End();
        }

        public void PushScissorRectangle(Rectangle _rect)
        {
            var clipped = mScissorStack.Count > 0 ? Rectangle.Intersect(mScissorStack.Peek(), _rect) : Rectangle.Intersect(ScreenRect, _rect);
            SuspendBatch();
            mScissorStack.Push(clipped);
            ResumeBatch();
        }

        public void PopScissorRectangle()
        {
            SuspendBatch();
            if(mScissorStack.Count > 0) mScissorStack.Pop();
            ResumeBatch();
        }

        public void DrawBox(Texture2D _tex, Rectangle _rect, int _iCornerSize, Color _color)
        {
            BoxDrawer.DrawBox(Game.SpriteBatch, _tex, _rect, _iCornerSize, _color);
        }

        public void Draw()
        {
            mScissorStack.Clear();
            ResumeBatch();
            Root.Draw();
            foreach(var popup in PopupStack.ToList())
            {
                Game.SpriteBatch.Draw(Game.WhitePixelTex, ScreenRect, Style.PopupBackgroundFadeColor);
                popup.Draw();
            }
            if(FocusedWidget != null && FocusedWidget.IsDescendantOf(TopLayer)) FocusedWidget.DrawFocused();
            if(Overlay != null && Overlay.IsDescendantOf(TopLayer)) Overlay.DrawOverlay();
            if(HoveredWidget != null) HoveredWidget.DrawHovered();
            SuspendBatch();
        }
    }
}
