using System;
using System.Linq;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework.Input;

namespace CraftStudio.Popups
{
    /// <summary>
    /// A popup which displays a progress bar
    /// </summary>
    class ProgressPopup : Popup<UIManager>
    {
        /// <summary>
        /// Action done after cancelation (return true from callback to dismiss)
        /// </summary>
        public Func<bool> CancelHandler;

        private Label mTitleLabel;
        private ProgressBar mProgressBar;
        private Label mProgressLabel;

        /// <summary>
        /// Get the maximum progress value for the progress bar
        /// </summary>
        public int MaxProgress { get { return mProgressBar.Max; } }

        /// <summary>
        /// Get/set the progress value for the progress bar
        /// </summary>
        public int Progress { get { return mProgressBar.Value; } set { mProgressBar.Value = value; } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_manager">UIManager instance to user</param>
        public ProgressPopup(UIManager _manager)
            : base(_manager)
        {
            // base incorporation
            AnchoredRect.Width = 600;
            // Two frame corners, plus three button heights (title, label, bottom row), plus the
            // 25-pixel bar, plus 20 for the two 10-pixel gaps. With height 40 and corner 10: 20 +
            // 120 + 45 = 185.
            AnchoredRect.Height = this.Screen.Style.PopupFrameCornerSize * 2
                                + this.Screen.Style.DefaultButtonHeight * 3
                                + 25 + 20;

            // Title label on top
            mTitleLabel = new Label(this.Screen, "", Anchor.Left);
            mTitleLabel.Font = this.Screen.Style.LargeFont;
            mTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, this.Screen.Style.DefaultButtonHeight);
            this.AddChild(mTitleLabel);

            // Progress label under progress bar
            mProgressLabel = new Label(this.Screen, "", Anchor.Left);
            // This label sits 10 below the title and directly above the bar.
            mProgressLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(
                0, 
                this.Screen.Style.DefaultButtonHeight + 10, 
                0, 
                this.Screen.Style.DefaultButtonHeight);
            this.AddChild(mProgressLabel);
           
            // Progress bar in the middle
            mProgressBar = new ProgressBar(this.Screen, 0, 100);
            mProgressBar.AnchoredRect = AnchoredRect.CreateTopAnchored(
                0,
                this.Screen.Style.DefaultButtonHeight*2 + 10,
                0,
                25);
            this.AddChild(mProgressBar);

            // Bottom row with cancel button
            BoxGroup BottomRow = new BoxGroup(this.Screen, Orientation.Horizontal, 0, Anchor.Right);
            BottomRow.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, this.Screen.Style.DefaultButtonHeight);
            this.AddChild(BottomRow);

            Button CancelButton = new Button(this.Screen, CraftStudio.i18n.Common.Cancel);
            // Goes through the overridden Dismiss, so CancelHandler can keep the popup open.
            CancelButton.ClickHandler = (e) => { this.Dismiss(); };
            BottomRow.AddChild(CancelButton);
        }

        /// <summary>
        /// Open the popump
        /// </summary>
        /// <param name="_strTitle">Title to set at the top of the popup</param>
        /// <param name="_iMaxProgress">Maximum progress value for the bar</param>
        /// <param name="_strInitialText">Initial text under the progress bar</param>
        public void Open(string _strTitle, int _iMaxProgress, string _strInitialText)
        {
            mTitleLabel.Text = _strTitle;
            mProgressLabel.Text = _strInitialText;
            // Resets to 0 so a reused popup starts empty.
            mProgressBar.Value = 0;
            mProgressBar.Max = _iMaxProgress;
            // Texts are set before the push so the popup is first shown with the new title.
            Manager.PushPopup(this);
            // Cancel is the only button in this popup.
            Screen.Focus(this.GetFirstFocusableDescendant(Direction.Down));
        }

        /// <summary>
        /// Increase progress by one and update the label under the progress bar
        /// </summary>
        /// <param name="_strText">Text to set under the progress bar</param>
        public void IncrementProgress(string _strText)
        {
            // Continues from the bar's current value, including a value set through SetProgress.
            this.SetProgress(mProgressBar.Value + 1, _strText);
        }

        /// <summary>
        /// Set the progress bar to a specific value
        /// </summary>
        /// <param name="_iValue">Value to set on progress bar</param>
        /// <param name="_strText">Text to set under the progress bar</param>
        public void SetProgress(int _iValue, string _strText)
        {
            mProgressLabel.Text = _strText;
            mProgressBar.SetProgress(_iValue);
        }

        /// <summary>
        /// Handler of the dismiss, which calls the CancelHandler if exists, any may abort the dismiss.
        /// </summary>
        protected override void Dismiss()
        {
            // With no handler the popup always dismisses. A handler returning false keeps it open.
            // A null handler is never invoked.
            if (CancelHandler == null || CancelHandler())
            {
                base.Dismiss();
            }
        }
    }
}
