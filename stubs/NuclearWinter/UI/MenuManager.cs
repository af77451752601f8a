// Replacement of NuclearWinter: MenuManager<T> (screen + popup stack), Popup<T>, MessagePopup and ManagerPane<T>.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public interface IMenuManager
    {
        Screen MenuScreen { get; }
        void PushPopup(Popup _popup);
        void PopPopup(Popup _popup);
    }

    public class MenuManager<T> : IMenuManager where T : NuclearGame
    {
        public T Game { get; private set; }
        public ContentManager Content { get; private set; }
        public Screen MenuScreen { get; private set; }
        public MessagePopup MessagePopup { get; private set; }
        public List<Popup> PopupStack { get { return MenuScreen.PopupStack; } }
        public Popup TopMostPopup { get { return PopupStack.Count > 0 ? PopupStack[PopupStack.Count - 1] : null; } }

        public MenuManager(T _game, Style _style, ContentManager _content)
        {
            Game = _game;
            Content = _content;
            MenuScreen = new Screen(_game, _style);
            MessagePopup = new MessagePopup(this);
        }

        public void PushPopup(Popup _popup)
        {
            PopupStack.Remove(_popup);
            PopupStack.Add(_popup);
            _popup.PreviousFocus = MenuScreen.FocusedWidget;
            MenuScreen.Focus(_popup.GetFirstFocusableDescendant(Direction.Down) ?? _popup);
        }

        public void PopPopup(Popup _popup)
        {
            if(!PopupStack.Remove(_popup)) return;
            if(MenuScreen.FocusedWidget == null || MenuScreen.FocusedWidget.IsDescendantOf(_popup))
            {
                MenuScreen.Focus(_popup.PreviousFocus);
            }
        }

        public virtual void Update(float _fElapsedTime)
        {
            MenuScreen.DoLayout();
            if(Game.IsActive) MenuScreen.HandleInput();
            MenuScreen.Update(_fElapsedTime);
        }

        public virtual void Draw()
        {
            MenuScreen.DoLayout();
            MenuScreen.Draw();
        }
    }

    //--------------------------------------------------------------------------
    public abstract class Popup : Group
    {
        public Texture2D Texture;
        internal Widget PreviousFocus;
        internal abstract IMenuManager BaseManager { get; }

        protected Popup(Screen _screen) : base(_screen)
        {
            AnchoredRect = AnchoredRect.CreateCentered(600, 300);
            Texture = _screen.Style.Panel;
            Padding = new Box(_screen.Style.PopupFrameCornerSize);
        }

        public virtual void Close()
        {
            BaseManager.PopPopup(this);
        }

        protected virtual void Dismiss()
        {
            Close();
        }

        protected internal override void OnKeyPress(Keys _key)
        {
            if(_key == Keys.Escape) Dismiss();
            else base.OnKeyPress(_key);
        }

        public override Widget HitTest(Point _point)
        {
            return base.HitTest(_point) ?? this;
        }

        public override void Draw()
        {
            if(Texture != null) Screen.DrawBox(Texture, LayoutRect, Screen.Style.PopupFrameCornerSize, Color.White);
            base.Draw();
        }
    }

    public class Popup<T> : Popup where T : IMenuManager
    {
        public T Manager { get; private set; }
        internal override IMenuManager BaseManager { get { return Manager; } }

        public Popup(T _manager) : base(_manager.MenuScreen)
        {
            Manager = _manager;
        }
    }

    //--------------------------------------------------------------------------
    public class MessagePopup : Popup<IMenuManager>
    {
        public Group ContentGroup { get; private set; }

        readonly Label mTitleLabel;
        readonly Label mMessageLabel;
        readonly BoxGroup mActionsGroup;
        readonly SpinningWheel mSpinningWheel;
        Action<bool> mConfirmCallback;
        Action mCloseCallback;

        public MessagePopup(IMenuManager _manager) : base(_manager)
        {
            mTitleLabel = new Label(Screen, "", Anchor.Start);
            mTitleLabel.Font = Screen.Style.LargeFont;
            mTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            AddChild(mTitleLabel);

            mMessageLabel = new Label(Screen, "", Anchor.Start);
            mMessageLabel.WrapText = true;
            mMessageLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, Screen.Style.DefaultButtonHeight, 0, Screen.Style.DefaultButtonHeight * 2);
            AddChild(mMessageLabel);

            ContentGroup = new Group(Screen);
            ContentGroup.AnchoredRect = AnchoredRect.CreateFull(0, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight + 10);
            AddChild(ContentGroup);

            mSpinningWheel = new SpinningWheel(Screen, Screen.Style.SpinningWheel);

            mActionsGroup = new BoxGroup(Screen, Orientation.Horizontal, 10, Anchor.End);
            mActionsGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            AddChild(mActionsGroup);
        }

        void SetupCommon(string _strTitle, string _strMessage)
        {
            mTitleLabel.Text = _strTitle ?? "";
            mMessageLabel.Text = _strMessage ?? "";
            mMessageLabel.Visible = !string.IsNullOrEmpty(_strMessage);
            ContentGroup.AnchoredRect.Top = Screen.Style.DefaultButtonHeight + (mMessageLabel.Visible ? Screen.Style.DefaultButtonHeight * 2 : 10);
            ContentGroup.Clear();
            mActionsGroup.Clear();
            mConfirmCallback = null;
            mCloseCallback = null;
        }

        public void Setup(string _strTitle, string _strMessage, string _strConfirmLabel, string _strCancelLabel, Action<bool> _callback)
        {
            SetupCommon(_strTitle, _strMessage);
            mConfirmCallback = _callback;
            var confirmButton = new Button(Screen, _strConfirmLabel ?? "");
            confirmButton.ClickHandler = (Button _button) => Confirm();
            mActionsGroup.AddChild(confirmButton);
            var cancelButton = new Button(Screen, _strCancelLabel ?? "");
            cancelButton.ClickHandler = (Button _button) => Dismiss();
            mActionsGroup.AddChild(cancelButton);
        }

        public void Setup(string _strTitle, string _strMessage, string _strCloseLabel, bool _bShowSpinningWheel, Action _callback)
        {
            SetupCommon(_strTitle, _strMessage);
            mCloseCallback = _callback;
            if(_bShowSpinningWheel)
            {
                mSpinningWheel.Reset();
                ContentGroup.AddChild(mSpinningWheel);
            }
            var closeButton = new Button(Screen, _strCloseLabel ?? "");
            closeButton.ClickHandler = (Button _button) => Dismiss();
            mActionsGroup.AddChild(closeButton);
        }

        public void Open(int _iWidth, int _iHeight)
        {
            AnchoredRect.Width = _iWidth;
            AnchoredRect.Height = _iHeight;
            Manager.PushPopup(this);
        }

        protected virtual void Confirm()
        {
            var callback = mConfirmCallback;
            Close();
            if(callback != null) callback(true);
            else if(mCloseCallback != null) mCloseCallback();
        }

        protected override void Dismiss()
        {
            var confirmCallback = mConfirmCallback;
            var closeCallback = mCloseCallback;
            Close();
            if(confirmCallback != null) confirmCallback(false);
            else if(closeCallback != null) closeCallback();
        }

        protected internal override void OnKeyPress(Keys _key)
        {
            if(_key == Keys.Enter) Confirm();
            else base.OnKeyPress(_key);
        }
    }

    //--------------------------------------------------------------------------
    public class ManagerPane<T> : Group where T : IMenuManager
    {
        public T Manager { get; private set; }

        public ManagerPane(T _manager) : base(_manager.MenuScreen)
        {
            Manager = _manager;
        }
    }
}
