/*
 * Shows a fixed-size dialog with a localized title, the running assembly's version and one close
 * button. The constructor builds the layout once. Open pushes the popup onto the manager's popup
 * stack and then focuses the close button.
 */
using System.Reflection;
using NuclearWinter.UI;

namespace CraftStudio.Popups
{
    /// <summary>
    /// The popup opened from the version label of the main menu
    /// </summary>
    class AboutPopup : Popup<UIManager>
    {
        Button mCloseButton;

        public AboutPopup(UIManager _manager)
            : base(_manager)
        {
            AnchoredRect.Width = 500;
            AnchoredRect.Height = 250;

            Label titleLabel = new Label(Screen, i18n.Common.AboutCraftStudio, Anchor.Center);
            titleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            titleLabel.Font = Screen.Style.LargeFont;
            AddChild(titleLabel);

            string strVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            Label versionLabel = new Label(Screen, "CraftStudio v" + strVersion, Anchor.Center);
            // The version label fills the space between the title row and the button row, with a
            // 10-pixel gap on each side.
            versionLabel.AnchoredRect = AnchoredRect.CreateFull(0, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight + 10);
            AddChild(versionLabel);

            BoxGroup buttonGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Center);
            buttonGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            AddChild(buttonGroup);

            mCloseButton = new Button(Screen, i18n.Common.Close);
            mCloseButton.ClickHandler = (Button _button) => Dismiss();
            buttonGroup.AddChild(mCloseButton);
        }

        public void Open()
        {
            Manager.PushPopup(this);
            Screen.Focus(mCloseButton);
        }
    }
}
