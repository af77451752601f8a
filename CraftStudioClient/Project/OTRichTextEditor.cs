/*
 * Keeps a RichTextArea and mstrLocalContent, a serialized string of its blocks, in step with a
 * shared document. Each Update serializes the displayed blocks and handles any difference in one
 * of two ways: it sends delete/insert DocOps through MutateHandler when CanEditHandler allows it,
 * or it undoes the change by reloading mstrLocalContent. Incoming content is applied with
 * ReplaceContent, and TransformLocalCaret and TransformRemoteCarets then move the carets through a
 * DocTransform. Carets hold a block index and an in-block offset, but DocTransform works on
 * offsets into the serialized string, so ToContentOffset and FromContentOffset convert between the
 * two around every transform.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using NuclearOT;
using NuclearWinter.UI;

namespace CraftStudio.Project
{
    /// <summary>
    /// Rich text editor shared through operational transforms: the document is the RichTextSerialization string of the blocks,
    /// every local edit becomes DocOps on that string, carets are block/offset pairs.
    /// </summary>
    internal class OTRichTextEditor : Group
    {
        public Func<bool> CanEditHandler;
        public Action<List<DocOp>> MutateHandler;
        public Action<RichTextCaret> CaretMovedHandler;

        public CraftStudio.Panes.ProjectPane ProjectPane { get; private set; }

        public bool IsReadOnly
        {
            get { return mTextArea.IsReadOnly; }
            set { mTextArea.IsReadOnly = value; }
        }

        RichTextArea mTextArea;
        string mstrLocalContent = "";
        /// <summary>
        /// Last caret seen by Update, as start block, start offset, end block and end offset;
        /// CaretMovedHandler is raised only when the caret differs from it.
        /// </summary>
        int[] maLastCaret = new int[4];

        public OTRichTextEditor(CraftStudio.Panes.ProjectPane _projectPane) : base(_projectPane.Screen)
        {
            ProjectPane = _projectPane;

            mTextArea = new RichTextArea(Screen);
            AddChild(mTextArea);
            // Sets mstrLocalContent to "" and shows one empty paragraph, so the first Update finds
            // nothing to send.
            ReplaceContent("");
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            string strContent = GetDisplayedContent();
            if (strContent != mstrLocalContent)
            {
                if (CanEditHandler != null && CanEditHandler())
                {
                    // The ops describe the change from the last known string to the displayed one,
                    // so mstrLocalContent is updated right after and the same edit is not sent
                    // twice.
                    List<DocOp> lOps = ComputeOps(ProjectPane.Client.MemberId, mstrLocalContent, strContent);
                    mstrLocalContent = strContent;
                    MutateHandler(lOps);
                }
                else
                {
                    // Editing is not allowed: the caret is read as offsets before the blocks are
                    // reloaded from mstrLocalContent, then put back so it does not jump.
                    int iStart = GetSelectionStart();
                    int iEnd = GetSelectionEnd();
                    ReplaceContent(mstrLocalContent);
                    SetSelection(iStart, iEnd);
                }
            }

            // Runs after the content check, so caret moves caused by the revert or by SetSelection
            // are already in maLastCaret and are not reported.
            RichTextCaret caret = mTextArea.Caret;
            if (caret.StartTextBlockIndex != maLastCaret[0] || caret.StartOffset != maLastCaret[1] || caret.EndTextBlockIndex != maLastCaret[2] || caret.EndOffset != maLastCaret[3])
            {
                maLastCaret = new int[] { caret.StartTextBlockIndex, caret.StartOffset, caret.EndTextBlockIndex, caret.EndOffset };
                if (CaretMovedHandler != null)
                    CaretMovedHandler(caret);
            }
        }

        string GetDisplayedContent()
        {
            string strContent = RichTextSerialization.Serialize(mTextArea.TextBlocks);
            // An empty document is shown as one empty paragraph
            if (mstrLocalContent == "" && strContent == sEmptyParagraph)
                return "";
            return strContent;
        }

        /// <summary>
        /// Serialized form of the placeholder paragraph that ReplaceContent adds when the content
        /// has no blocks.
        /// </summary>
        static readonly string sEmptyParagraph = "\0p" + RichTextSerialization.GetIndentLevelCode(0);

        public void ReplaceContent(string _strContent)
        {
            mstrLocalContent = _strContent;
            List<TextBlock> lBlocks = RichTextSerialization.Deserialize(mTextArea, _strContent);
            // Deserializing "" gives no blocks, so the area is never handed an empty block list.
            if (lBlocks.Count == 0)
                lBlocks.Add(new TextBlock(mTextArea, "", TextBlockType.Paragraph, 0));
            mTextArea.ReplaceContent(lBlocks);
        }

        public int GetSelectionStart()
        {
            return ToContentOffset(mstrLocalContent, mTextArea.Caret.StartTextBlockIndex, mTextArea.Caret.StartOffset);
        }

        public int GetSelectionEnd()
        {
            return ToContentOffset(mstrLocalContent, mTextArea.Caret.EndTextBlockIndex, mTextArea.Caret.EndOffset);
        }

        void SetSelection(int _iStart, int _iEnd)
        {
            SetCaret(mTextArea.Caret, _iStart, _iEnd);
            // Records the new caret so the next Update does not report this programmatic move
            // through CaretMovedHandler.
            maLastCaret = new int[] { mTextArea.Caret.StartTextBlockIndex, mTextArea.Caret.StartOffset, mTextArea.Caret.EndTextBlockIndex, mTextArea.Caret.EndOffset };
        }

        public void TransformLocalCaret(int _iSelectionStart, int _iSelectionEnd, DocTransform _transform)
        {
            // The offsets are transformed as this member's caret, then mapped into
            // mstrLocalContent, so ReplaceContent with the new content has to come first.
            _transform.TransformCaret(ref _iSelectionStart, ref _iSelectionEnd, ProjectPane.Client.MemberId);
            SetSelection(_iSelectionStart, _iSelectionEnd);
        }

        public void TransformRemoteCarets(DocTransform _transform, string _strPreviousContent)
        {
            foreach (var pair in mTextArea.RemoteCaretsById)
            {
                RemoteRichTextCaret caret = pair.Value;
                // Remote carets still point into the old blocks, so they are converted with the
                // previous string, transformed under their own member id, then mapped by SetCaret
                // into the current mstrLocalContent.
                int iStart = ToContentOffset(_strPreviousContent, caret.StartTextBlockIndex, caret.StartOffset);
                int iEnd = ToContentOffset(_strPreviousContent, caret.EndTextBlockIndex, caret.EndOffset);
                _transform.TransformCaret(ref iStart, ref iEnd, pair.Key);
                SetCaret(caret, iStart, iEnd);
            }
        }

        void SetCaret(RichTextCaret _caret, int _iStart, int _iEnd)
        {
            // Writes straight into the caret's fields through out parameters.
            FromContentOffset(mstrLocalContent, _iStart, out _caret.StartTextBlockIndex, out _caret.StartOffset);
            FromContentOffset(mstrLocalContent, _iEnd, out _caret.EndTextBlockIndex, out _caret.EndOffset);
        }

        public void AddCaret(ushort _uiMemberId, string _strUsername, int _iCaretStart, int _iCaretEnd)
        {
            RemoteRichTextCaret caret = new RemoteRichTextCaret(_strUsername, mTextArea);
            // Only the offsets are set here; the block indices keep whatever RemoteRichTextCaret
            // starts with until UpdateCaret or a transform sets them.
            caret.StartOffset = _iCaretStart;
            caret.EndOffset = _iCaretEnd;
            Color[] aColors = { Color.Red, Color.Green, Color.Orange, Color.Cyan, Color.Yellow };
            // The color comes from the count before insertion, so the first caret is red and the
            // sixth is red again. A member added twice gets its caret replaced but takes the next
            // color.
            caret.CaretColor = aColors[mTextArea.RemoteCaretsById.Count % aColors.Length];
            mTextArea.RemoteCaretsById[_uiMemberId] = caret;
        }

        public void UpdateCaret(ushort _uiMemberId, int _iCaretStart, int _iCaretEnd, int _iStartTextBlockIndex, int _iEndTextBlockIndex)
        {
            RemoteRichTextCaret caret;
            // Updates for a member that has no caret from AddCaret are ignored.
            if (!mTextArea.RemoteCaretsById.TryGetValue(_uiMemberId, out caret))
                return;
            caret.StartTextBlockIndex = _iStartTextBlockIndex;
            caret.StartOffset = _iCaretStart;
            caret.EndTextBlockIndex = _iEndTextBlockIndex;
            caret.EndOffset = _iCaretEnd;
        }

        public void RemoveCaret(ushort _uiMemberId)
        {
            mTextArea.RemoteCaretsById.Remove(_uiMemberId);
        }

        public void ClearCarets()
        {
            mTextArea.RemoteCaretsById.Clear();
        }

        /// <summary>
        /// Turns an edit of the serialized document into DocOps: the changed middle part is deleted then re-inserted.
        /// </summary>
        internal static List<DocOp> ComputeOps(ushort _uiSite, string _strOld, string _strNew)
        {
            // Example: "abc" to "abXc" gives a prefix of 2 ("ab") and a suffix of 1 ("c"), so
            // nothing is deleted and "X" is inserted at 2. Identical strings give an empty list.
            int iPrefix = 0;
            int iMaxPrefix = Math.Min(_strOld.Length, _strNew.Length);
            while (iPrefix < iMaxPrefix && _strOld[iPrefix] == _strNew[iPrefix])
                iPrefix++;

            int iSuffix = 0;
            // The suffix is bounded by what the prefix left of the shorter string, so the two
            // never overlap. For "aa" to "aaa" the prefix is 2 and the suffix 0, so one "a" is
            // inserted at 2 and no length comes out negative.
            while (iSuffix < iMaxPrefix - iPrefix && _strOld[_strOld.Length - 1 - iSuffix] == _strNew[_strNew.Length - 1 - iSuffix])
                iSuffix++;

            List<DocOp> lOps = new List<DocOp>();
            int iDeleted = _strOld.Length - iPrefix - iSuffix;
            // The delete comes before the insert and both start at iPrefix, so the inserted text
            // lands where the removed text was.
            if (iDeleted > 0)
                lOps.AddRange(DocTransform.Delete(_uiSite, iPrefix, iDeleted));
            string strInserted = _strNew.Substring(iPrefix, _strNew.Length - iPrefix - iSuffix);
            if (strInserted.Length > 0)
                lOps.AddRange(DocTransform.Insert(_uiSite, iPrefix, strInserted));
            return lOps;
        }

        /// <summary>
        /// Offset in the serialized document of a caret position (block index, offset in the block's text).
        /// Each block is serialized as '\0', a type code, an indent code, then its text.
        /// </summary>
        internal static int ToContentOffset(string _strContent, int _iBlock, int _iOffset)
        {
            List<int> liBlockStarts = GetBlockStarts(_strContent);
            // Content without any '\0' has no blocks, so every caret maps to 0.
            if (liBlockStarts.Count == 0)
                return 0;

            // Block indices out of range are clamped to the first or last block.
            int iBlock = Math.Min(Math.Max(_iBlock, 0), liBlockStarts.Count - 1);
            int iBlockEnd = (iBlock + 1 < liBlockStarts.Count) ? liBlockStarts[iBlock + 1] : _strContent.Length;
            // The result is capped at the next block's '\0'. Example with blocks starting at 0 and
            // 5 in a 10-character string: block 1, offset 1 gives 9, and block 0, offset 9 gives
            // 5.
            return Math.Min(liBlockStarts[iBlock] + 3 + Math.Max(0, _iOffset), iBlockEnd);
        }

        internal static void FromContentOffset(string _strContent, int _iContentOffset, out int _iBlock, out int _iOffset)
        {
            List<int> liBlockStarts = GetBlockStarts(_strContent);
            _iBlock = 0;
            _iOffset = 0;
            if (liBlockStarts.Count == 0)
                return;

            // The strict < means an offset equal to a block's '\0' belongs to the block before it,
            // at that block's end.
            while (_iBlock + 1 < liBlockStarts.Count && liBlockStarts[_iBlock + 1] < _iContentOffset)
                _iBlock++;
            int iBlockEnd = (_iBlock + 1 < liBlockStarts.Count) ? liBlockStarts[_iBlock + 1] : _strContent.Length;
            // Offsets that fall inside a header clamp to 0, and the result never goes past the
            // block's text end. With blocks at 0 and 5 in 10 characters, 5 gives block 0 offset 2
            // and 9 gives block 1 offset 1, which matches ToContentOffset in both directions.
            _iOffset = Math.Min(Math.Max(_iContentOffset - liBlockStarts[_iBlock] - 3, 0), iBlockEnd - liBlockStarts[_iBlock] - 3);
        }

        /// <summary>
        /// Positions of every '\0', which are the block starts in order.
        /// </summary>
        static List<int> GetBlockStarts(string _strContent)
        {
            List<int> liBlockStarts = new List<int>();
            for (int i = 0; i < _strContent.Length; i++)
            {
                if (_strContent[i] == '\0')
                    liBlockStarts.Add(i);
            }
            return liBlockStarts;
        }
    }
}
