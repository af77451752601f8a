/*
 * Wraps a Lua-highlighting text area for shared script editing, turning each local insert or
 * delete into document operations handed to MutateHandler, and showing other members' carets by
 * member id. When CanEditHandler returns false, the edit handlers return false instead of emitting
 * an operation. The owner applies incoming transforms through TransformLocalCaret and
 * TransformRemoteCarets, and adds, moves or removes remote carets as members come and go.
 * Shortcut+F opens a bottom search bar whose edit box and ignore-case box re-run DoSearch on every
 * change. CanEditHandler, MutateHandler and CaretMovedHandler are invoked without null checks, so
 * they must be assigned before the user types or moves the caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.Animation;
using NuclearWinter.Drawing;
using NuclearWinter.Input;
using NuclearWinter.UI;
using NuclearOT;

namespace CraftStudio.Project.Script
{
    internal class TextScriptEditor : Group
    {
        public System.Func<bool> CanEditHandler;
        public System.Action<List<DocOp>> MutateHandler;
        public System.Action<TextCaret> CaretMovedHandler;

        private TextArea mTextArea;
        private string mstrLocalContent;
        private BoxGroup mSearchBoxGroup;
        private EditBox mSearchEditBox;
        private CheckBox mIgnoreCaseCheckBox;

        public CraftStudio.Panes.ProjectPane ProjectPane { get; private set; }

        public bool IsReadOnly { 
            get { return mTextArea.IsReadOnly; } set { mTextArea.IsReadOnly = value; }
        }

        public TextScriptEditor(CraftStudio.Panes.ProjectPane _projectPane) : base(_projectPane.Notebook.Screen)
        {
            ProjectPane = _projectPane;

            mTextArea = new TextArea(Screen);
            mTextArea.Style = ProjectPane.Manager.ScriptTextAreaStyle;
            mTextArea.DisplayLineNumbers = true;
            mTextArea.EnableLuaHighlight = true;
            // Returns false when editing is not allowed. Otherwise the text is emitted as an
            // insert operation stamped with this client's member id, and true is returned.
            mTextArea.TextInsertedHandler = delegate(TextArea _textArea, int _iOffset, string _strValue)
            {
                if (!CanEditHandler.Invoke())
                    return false;
                MutateHandler.Invoke(DocTransform.Insert(_projectPane.Client.MemberId, _iOffset, _strValue));
                return true;
            };
            mTextArea.TextRemovedHandler = delegate(TextArea _textArea, int _iStartOffset, int _iEndOffset)
            {
                if (!CanEditHandler.Invoke())
                    return false;
                // The removed span becomes a start and a length, e.g. offsets 4 to 9 become a
                // delete of 5 characters at 4.
                int iStart = _iStartOffset;
                int iLength = _iEndOffset - iStart;
                MutateHandler.Invoke(DocTransform.Delete(_projectPane.Client.MemberId, iStart, iLength));
                return true;
            };
            mTextArea.CaretMovedHandler = delegate(TextCaret _textCaret)
            {
                CaretMovedHandler.Invoke(_textCaret);
            };
            AddChild(mTextArea);

            mSearchBoxGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Min);
            mSearchBoxGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 40);
            mSearchEditBox = new EditBox(Screen);
            mSearchBoxGroup.AddChild(mSearchEditBox, unboundedWidth: true);
            mSearchEditBox.TextInsertedHandler = delegate(EditBox _editBox, int _iIndex, string _strValue)
            {
                // The pending insert is applied to a copy of the box text, so the search uses the
                // text as it will read after the keystroke. Searching from the selection start
                // keeps the current match selected while the query grows.
                DoSearch(mSearchEditBox.Text.Insert(_iIndex, _strValue), mTextArea.Caret.StartOffset, mIgnoreCaseCheckBox.CheckState == CheckBoxState.Checked);
            };
            mSearchEditBox.TextRemovedHandler = delegate(EditBox _editBox, int _iIndex, int _iCount)
            {
                // As with inserts, the removal is applied to a copy so the search sees the
                // shortened query.
                DoSearch(mSearchEditBox.Text.Remove(_iIndex, _iCount), mTextArea.Caret.StartOffset, mIgnoreCaseCheckBox.CheckState == CheckBoxState.Checked);
            };
            mSearchEditBox.ValidateHandler = delegate
            {
                // Enter searches from the selection end, so repeated presses step to the next
                // match instead of finding the current one again.
                DoSearch(mSearchEditBox.Text, mTextArea.Caret.EndOffset, mIgnoreCaseCheckBox.CheckState == CheckBoxState.Checked);
            };
            mIgnoreCaseCheckBox = new CheckBox(Screen, CraftStudio.i18n.Common.IgnoreCase);
            // Searches ignore case until the user unchecks this box.
            mIgnoreCaseCheckBox.CheckState = CheckBoxState.Checked;
            mIgnoreCaseCheckBox.ChangeHandler = delegate(CheckBox _checkBox, CheckBoxState _state)
            {
                DoSearch(mSearchEditBox.Text, mTextArea.Caret.StartOffset, _state == CheckBoxState.Checked);
            };
            mSearchBoxGroup.AddChild(mIgnoreCaseCheckBox);
            mSearchBoxGroup.AddChild(new Button(Screen, "", Screen.Style.NotebookStyle.TabClose, Anchor.Min, CraftStudio.i18n.Common.Close)
            {
                Padding = new Box(0, -5),
                ClickHandler = delegate
                {
                    HideSearchUI();
                }
            });
        }

        /// <summary>
        /// Escape closes the search bar if it is shown, and the key still reaches the base handler.
        /// Shortcut+F opens the bar, or only refocuses it when it is already open, then selects its
        /// text; that key is not passed on.
        /// </summary>
        protected override void OnKeyPress(Keys _key)
        {
            bool bShortcutKeyDown = Screen.Game.InputMgr.IsShortcutKeyDown();
            if (_key == Keys.Escape && mSearchBoxGroup.Parent != null)
            {
                HideSearchUI();
            }
            if (bShortcutKeyDown && _key == Keys.F)
            {
                if (mSearchBoxGroup.Parent == null)
                {
                    // The text area leaves 40 pixels at the bottom, matching the height of the
                    // search bar's bottom anchor, so the two don't overlap.
                    mTextArea.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 40);
                    AddChild(mSearchBoxGroup);
                }
                Screen.Focus(mSearchEditBox);
                mSearchEditBox.SelectAll();
                return;
            }
            base.OnKeyPress(_key);
        }

        private void DoSearch(string _strText, int _iStartOffset, bool _bIgnoreCase)
        {
            StringComparison comparison = _bIgnoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture;
            // Looks forward from the start offset first, then wraps to the top. Example: matches
            // at 5 and 40 with the caret at 41: the first lookup fails and the second finds 5. An
            // empty query matches at the start offset, giving an empty selection there.
            int iCaretPosition = mTextArea.Text.IndexOf(_strText, _iStartOffset, comparison);
            if (iCaretPosition == -1)
                iCaretPosition = mTextArea.Text.IndexOf(_strText, comparison);
            if (iCaretPosition != -1)
            {
                // A match restores the normal frame; no match switches the box to the invalid
                // frame as feedback.
                mSearchEditBox.Frame = Screen.Style.EditBoxFrame;
                mTextArea.Caret.SetSelection(iCaretPosition, (iCaretPosition + _strText.Length));
                mTextArea.ScrollToCaret();
            }
            else
            {
                mSearchEditBox.Frame = ProjectPane.Manager.EditBoxInvalidFrame;
            }
        }

        private void HideSearchUI()
        {
            // Restores the full-size text area, detaches the bar and returns focus to the text,
            // undoing what Shortcut+F set up.
            mTextArea.AnchoredRect = AnchoredRect.Full;
            RemoveChild(mSearchBoxGroup);
            Screen.Focus(mTextArea);
        }

        public void ReplaceContent(string _strContent)
        {
            mstrLocalContent = _strContent;
            mTextArea.ReplaceContent(_strContent);
        }

        public void TransformLocalCaret(int _iSelectionStart, int _iSelectionEnd, DocTransform _transform)
        {
            // The offsets are passed by ref to the transform under this client's member id, then
            // written back to the local caret.
            _transform.TransformCaret(ref _iSelectionStart, ref _iSelectionEnd, ProjectPane.Client.MemberId);
            mTextArea.Caret.StartOffset = _iSelectionStart;
            mTextArea.Caret.EndOffset = _iSelectionEnd;
        }

        public void TransformRemoteCarets(DocTransform _transform)
        {
            // Each remote caret is shifted with its own member id as owner; only caret offsets
            // change, never the set of keys.
            foreach (var pair in mTextArea.RemoteCaretsById)
            {
                int startOffset = pair.Value.StartOffset;
                int endOffset = pair.Value.EndOffset;
                _transform.TransformCaret(ref startOffset, ref endOffset, pair.Key);
                pair.Value.StartOffset = startOffset;
                pair.Value.EndOffset = endOffset;
            }
        }

        public int GetSelectionStart()
        {
            return mTextArea.Caret.StartOffset;
        }

        public int GetSelectionEnd()
        {
            return mTextArea.Caret.EndOffset;
        }

        public void AddCaret(ushort _uiMemberId, string _strUsername, int _iCaretStart, int _iCaretEnd)
        {
            RemoteTextCaret caret = new RemoteTextCaret(_strUsername, mTextArea);
            caret.StartOffset = _iCaretStart;
            caret.EndOffset = _iCaretEnd;
            // Colors cycle by the current caret count modulo 5. With two carets present, the next
            // is orange, and the sixth reuses red. Removing a caret can make later carets repeat a
            // color that is still in use.
            switch (mTextArea.RemoteCaretsById.Count % 5)
            {
                case 0:
                    caret.CaretColor = Color.Red;
                    break;
                case 1:
                    caret.CaretColor = Color.Green;
                    break;
                case 2:
                    caret.CaretColor = Color.Orange;
                    break;
                case 3:
                    caret.CaretColor = Color.Cyan;
                    break;
                case 4:
                    caret.CaretColor = Color.Yellow;
                    break;
            }
            mTextArea.RemoteCaretsById.Add(_uiMemberId, caret);
        }

        public void UpdateCaret(ushort _uiMemberId, int _caretStart, int _caretEnd)
        {
            mTextArea.RemoteCaretsById[_uiMemberId].StartOffset = _caretStart;
            mTextArea.RemoteCaretsById[_uiMemberId].EndOffset = _caretEnd;
        }

        /// <summary>
        /// Detaches a member's caret.
        /// </summary>
        public void RemoveCaret(ushort _uiMemberId)
        {
            mTextArea.RemoteCaretsById.Remove(_uiMemberId);
        }

        public void ClearCarets()
        {
            mTextArea.RemoteCaretsById.Clear();
        }
    }
}
