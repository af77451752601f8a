/*
 * Asks the user for one line of text, optionally with one labelled checkbox and a row of X/Y/Z
 * mirror checkboxes. Three public Open overloads wrap narrower callbacks and forward them to the
 * private Open. The private Open resets the controls, rebuilds the optional checkbox rows, sizes
 * the popup to fit and pushes it. Confirming through the edit box or the confirm button runs
 * Validate, and cancelling runs Dismiss. Both clear the stored callback before invoking it, so
 * each Open delivers at most one result, and null text means the user cancelled.
 */
using System;
using NuclearWinter.UI;

namespace CraftStudio.Popups
{
    /// <summary>
    /// Asks for a name (create, rename, duplicate, revision...). The callback gets null when cancelled.
    /// </summary>
    class EditBoxPopup : Popup<UIManager>
    {
        Label mTitleLabel;
        EditBox mEditBox;
        Button mConfirmButton;
        BoxGroup mCheckBoxGroup;
        CheckBox mCheckBox;
        BoxGroup mMirrorGroup;
        CheckBox[] maMirrorCheckBoxes;

        /// <summary>
        /// Set by the private Open and taken back (set to null) by Validate or Dismiss. It receives
        /// the text, the single checkbox state and then the X, Y and Z mirror states.
        /// </summary>
        Action<string, CheckBoxState, CheckBoxState, CheckBoxState, CheckBoxState> mCallback;

        public EditBoxPopup(UIManager _manager)
            : base(_manager)
        {
            AnchoredRect.Width = 500;

            mTitleLabel = new Label(Screen, "", Anchor.Center);
            mTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            mTitleLabel.Font = Screen.Style.LargeFont;
            AddChild(mTitleLabel);

            mEditBox = new EditBox(Screen);
            mEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight);
            mEditBox.ValidateHandler = (EditBox _editBox) => Validate();
            AddChild(mEditBox);

            mCheckBoxGroup = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Start);
            // Reserves two button heights directly below the edit box, enough for the optional
            // checkbox row plus the mirror row.
            mCheckBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, Screen.Style.DefaultButtonHeight * 2 + 20, 0, Screen.Style.DefaultButtonHeight * 2);
            AddChild(mCheckBoxGroup);

            // This checkbox and the mirror group are built once; Open attaches them to
            // mCheckBoxGroup only when the caller asks for them.
            mCheckBox = new CheckBox(Screen, "");
            mCheckBoxGroup.AddChild(mCheckBox);

            mMirrorGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Start);
            mMirrorGroup.AddChild(new Label(Screen, i18n.Common.MirrorAlong, Anchor.Start));
            maMirrorCheckBoxes = new CheckBox[] { new CheckBox(Screen, "X"), new CheckBox(Screen, "Y"), new CheckBox(Screen, "Z") };
            foreach (CheckBox checkBox in maMirrorCheckBoxes)
                mMirrorGroup.AddChild(checkBox);

            BoxGroup buttonGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.End);
            buttonGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            AddChild(buttonGroup);

            mConfirmButton = new Button(Screen, "");
            mConfirmButton.ClickHandler = (Button _button) => Validate();
            buttonGroup.AddChild(mConfirmButton);

            Button cancelButton = new Button(Screen, NuclearWinter.i18n.Common.Cancel);
            cancelButton.ClickHandler = (Button _button) => Dismiss();
            buttonGroup.AddChild(cancelButton);
        }

        public void Open(string _strTitle, string _strConfirm, string _strText, Func<char, bool> _textEnteredHandler, int _iMaxLength, Action<string> _callback)
        {
            // A null check state hides the checkbox row, and the adapter drops all four checkbox
            // states before calling the caller's one-argument callback.
            Open(_strTitle, _strConfirm, _strText, _textEnteredHandler, _iMaxLength, null, null, false, (_strValue, _checkState, _x, _y, _z) => _callback(_strValue));
        }

        public void Open(string _strTitle, string _strConfirm, string _strText, Func<char, bool> _textEnteredHandler, int _iMaxLength, CheckBoxState _checkState, string _strCheckLabel, Action<string, CheckBoxState> _callback)
        {
            Open(_strTitle, _strConfirm, _strText, _textEnteredHandler, _iMaxLength, _checkState, _strCheckLabel, false, (_strValue, _state, _x, _y, _z) => _callback(_strValue, _state));
        }

        public void Open(string _strTitle, string _strConfirm, string _strText, Func<char, bool> _textEnteredHandler, int _iMaxLength, CheckBoxState _checkState, string _strCheckLabel, Action<string, CheckBoxState, CheckBoxState, CheckBoxState, CheckBoxState> _callback)
        {
            // Only this overload passes true for the mirror row.
            Open(_strTitle, _strConfirm, _strText, _textEnteredHandler, _iMaxLength, _checkState, _strCheckLabel, true, _callback);
        }

        void Open(string _strTitle, string _strConfirm, string _strText, Func<char, bool> _textEnteredHandler, int _iMaxLength, CheckBoxState? _checkState, string _strCheckLabel, bool _bMirror, Action<string, CheckBoxState, CheckBoxState, CheckBoxState, CheckBoxState> _callback)
        {
            mCallback = _callback;
            mTitleLabel.Text = _strTitle;
            mConfirmButton.Text = _strConfirm;
            mEditBox.Text = _strText ?? "";
            mEditBox.TextEnteredHandler = _textEnteredHandler;
            mEditBox.MaxLength = _iMaxLength;

            // Detaching both rows first stops rows from an earlier Open from staying visible when
            // the popup is reused.
            mCheckBoxGroup.Clear();
            if (_checkState.HasValue)
            {
                mCheckBox.Text = _strCheckLabel;
                mCheckBox.CheckState = _checkState.Value;
                mCheckBoxGroup.AddChild(mCheckBox);
            }
            if (_bMirror)
            {
                // The mirror boxes always start unchecked on each Open, while the single checkbox
                // takes its state from the caller.
                foreach (CheckBox checkBox in maMirrorCheckBoxes)
                    checkBox.CheckState = CheckBoxState.Unchecked;
                mCheckBoxGroup.AddChild(mMirrorGroup);
            }

            int iCheckBoxRows = (_checkState.HasValue ? 1 : 0) + (_bMirror ? 1 : 0);
            // Two frame corners, plus three button heights (title, edit box, buttons), plus one
            // height per checkbox row, plus 30 pixels of spacing. With both rows shown this comes
            // to five button heights.
            AnchoredRect.Height = Screen.Style.PopupFrameCornerSize * 2 + Screen.Style.DefaultButtonHeight * (3 + iCheckBoxRows) + 30;

            Manager.PushPopup(this);
            Screen.Focus(mEditBox);
            // Selecting the prefilled text means typing replaces it.
            mEditBox.SelectAll();
        }

        void Validate()
        {
            // The callback is taken and cleared before closing and invoking. It therefore runs
            // once, and a callback that calls Open again keeps the newly stored callback.
            var callback = mCallback;
            mCallback = null;
            Close();
            // All checkbox states are read even when their rows are hidden; the narrower
            // overloads' adapters discard them.
            if (callback != null)
                callback(mEditBox.Text, mCheckBox.CheckState, maMirrorCheckBoxes[0].CheckState, maMirrorCheckBoxes[1].CheckState, maMirrorCheckBoxes[2].CheckState);
        }

        /// <summary>
        /// Cancel path: the same take-and-clear order as Validate, then the callback gets null text
        /// and all four states Unchecked.
        /// </summary>
        protected override void Dismiss()
        {
            var callback = mCallback;
            mCallback = null;
            base.Dismiss();
            if (callback != null)
                callback(null, CheckBoxState.Unchecked, CheckBoxState.Unchecked, CheckBoxState.Unchecked, CheckBoxState.Unchecked);
        }
    }
}
