/*
 * Lets the user choose between adding a friend and creating a group chat, type a name, and submit
 * it as a roster entry request. The constructor lays out a title, a padded container with two rows
 * (a radio choice and a name box), and a bottom row holding the action and Cancel buttons.
 * Changing the radio choice swaps the action button's caption. Open must be called to show the
 * popup: it resets the choice, name and caption, and sets the size. Pressing Enter in the name box
 * or clicking the action button both go through DoAddFriendOrGroupChat, which sends the request
 * and closes the popup.
 */
using System.Collections.Generic;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;

namespace CraftStudio.Popups
{
    /// <summary>
    /// A popup that allows entering the details of a user that we want to invite
    /// as a friend in chat, or to create a group chat
    /// </summary>
    class AddFriendOrGroupPopup : Popup<UIManager>
    {
        /// <summary>
        /// Each button's Tag holds a RosterEntryType, which is read back when the request is
        /// submitted.
        /// </summary>
        private RadioButtonSet mFriendOrGroupChatButtonSet;
        private EditBox mNameEditBox;
        /// <summary>
        /// The caption follows the radio choice; it is changed by the radio set's click handler and
        /// reset by Open.
        /// </summary>
        private Button mAddFriendOrGroupChatButton;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_manager">UIManager instance to use</param>
        public AddFriendOrGroupPopup(UIManager _manager)
            : base(_manager)
        {
            // Title label at the top
            Label MainTitle = new Label(this.Screen, CraftStudio.i18n.Common.AddFriendOrGroupChatPopupTitle);
            MainTitle.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, this.Screen.Style.DefaultButtonHeight);
            MainTitle.Font = this.Screen.Style.LargeFont;
            this.AddChild(MainTitle);

            // Container in the middle
            Panel ResourceContainer = new Panel(this.Screen, this.Manager.ContainerPanelTex, this.Screen.Style.PanelCornerSize);
            ResourceContainer.Padding = new Box(6);
            // The container starts 10 below the title and is two button heights tall plus 20 for
            // its padding and inner margin.
            ResourceContainer.AnchoredRect = AnchoredRect.CreateTopAnchored(
                0,
                this.Screen.Style.DefaultButtonHeight + 10,
                0,
                this.Screen.Style.DefaultButtonHeight * 2 + 20);
            this.AddChild(ResourceContainer);

            // fit group in the container
            Group ResourceContainerInnerGroup = new Group(this.Screen);
            ResourceContainerInnerGroup.AnchoredRect = AnchoredRect.CreateFull(4);
            ResourceContainer.AddChild(ResourceContainerInnerGroup);

            // Row index for the container's layout: each row's top is row * DefaultButtonHeight.
            // Row 0 holds the type choice and row 1 holds the name.
            int iContainerRow = 0;

            // Label and radio buttons for "what to add" selection
            Label ModelComboBoxLabel = new Label(this.Screen, CraftStudio.i18n.Common.WhatToAdd);
            ModelComboBoxLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(
                0,
                iContainerRow * this.Screen.Style.DefaultButtonHeight,
                200,
                this.Screen.Style.DefaultButtonHeight);
            ResourceContainerInnerGroup.AddChild(ModelComboBoxLabel);
            // The list order fixes the indices: 0 is Friend and 1 is MultiPersonChat. The click
            // handler below and the reset in Open depend on that order.
            this.mFriendOrGroupChatButtonSet = new RadioButtonSet(this.Screen, new List<Button> { 
                    new Button(this.Screen, CraftStudio.i18n.Common.Friend, null, Anchor.Center, "", CraftStudioMasterCommon.RosterEntryType.Friend),
                    new Button(this.Screen, CraftStudio.i18n.Common.GroupChat, null, Anchor.Center, "", CraftStudioMasterCommon.RosterEntryType.MultiPersonChat) }, 
                0, true);
            this.mFriendOrGroupChatButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(200, iContainerRow * this.Screen.Style.DefaultButtonHeight, 0, this.Screen.Style.DefaultButtonHeight);
            ResourceContainerInnerGroup.AddChild(this.mFriendOrGroupChatButtonSet);
            this.mFriendOrGroupChatButtonSet.ClickHandler = (_buttonSet, _iSelectedButtonIndex) => 
            {
                // Index 1 is the group-chat button because of the list order above.
                if (_iSelectedButtonIndex == 1)
                {
                    // The lambda reads the action button field when it is invoked, not when it is
                    // created, so assigning the field later in the constructor is enough.
                    mAddFriendOrGroupChatButton.Text = CraftStudio.i18n.Common.CreateGroupChat;
                }
                else
                {
                    mAddFriendOrGroupChatButton.Text = CraftStudio.i18n.Common.SendFriendRequest;
                }
            };

            iContainerRow++;

            // Label and edit box for chat/user name
            Label NameLabel = new Label(this.Screen, CraftStudio.i18n.Common.FriendOrGroupChatName);
            NameLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(
                0,
                iContainerRow * this.Screen.Style.DefaultButtonHeight,
                200,
                this.Screen.Style.DefaultButtonHeight);
            ResourceContainerInnerGroup.AddChild(NameLabel);

            this.mNameEditBox = new EditBox(this.Screen, "");
            this.mNameEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(
                200, 
                iContainerRow * this.Screen.Style.DefaultButtonHeight, 
                0, 
                this.Screen.Style.DefaultButtonHeight);
            // Validating the edit box, for example by pressing Enter, submits exactly as the
            // action button does.
            this.mNameEditBox.ValidateHandler = (e) => { DoAddFriendOrGroupChat(); };
            ResourceContainerInnerGroup.AddChild(this.mNameEditBox);

            iContainerRow++;

            // buttom row for Accept and Cancel
            BoxGroup BottomRow = new BoxGroup(this.Screen, Orientation.Horizontal, 0, Anchor.Right);
            BottomRow.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, this.Screen.Style.DefaultButtonHeight);
            this.AddChild(BottomRow);

            this.mAddFriendOrGroupChatButton = new Button(this.Screen, CraftStudio.i18n.Common.SendFriendRequest);
            this.mAddFriendOrGroupChatButton.ClickHandler = (e) => { DoAddFriendOrGroupChat(); };
            BottomRow.AddChild(this.mAddFriendOrGroupChatButton);

            Button CancelButton = new Button(this.Screen, CraftStudio.i18n.Common.Cancel);
            CancelButton.ClickHandler = (e) => { this.Dismiss(); };
            BottomRow.AddChild(CancelButton);
        }


        /// <summary>
        /// Open the popup and reset the selection and the name
        /// </summary>
        public void Open()
        {
            Manager.PushPopup(this);

            // The selection is put back on Friend, and the caption below is set to match it, so a
            // reopened popup starts in a consistent state.
            mFriendOrGroupChatButtonSet.SelectedButtonIndex = 0;
            mNameEditBox.Text = "";
            mAddFriendOrGroupChatButton.Text = CraftStudio.i18n.Common.SendFriendRequest;
            AnchoredRect.Width = 600;
            // The height is the top and bottom frame corners, four button heights (title, two
            // rows, bottom row) and 40 of gaps. For example, with a corner size of 10 and a button
            // height of 30, the height is 20 + 120 + 40 = 180.
            AnchoredRect.Height = this.Screen.Style.PopupFrameCornerSize * 2
                                + this.Screen.Style.DefaultButtonHeight * 4
                                + 20 + 20;

            // The name box gets focus so the user can start typing right away.
            this.Screen.Focus(mNameEditBox);
        }

        /// <summary>
        /// Request the friend or group chat roster entry and close the popup
        /// </summary>
        private void DoAddFriendOrGroupChat()
        {
            // The entry type comes from the selected button's Tag, which was set when the radio
            // set was built.
            CraftStudioMasterCommon.RosterEntryType type = (CraftStudioMasterCommon.RosterEntryType)mFriendOrGroupChatButtonSet.SelectedButton.Tag;

            Manager.Game.MasterClient.AddRosterEntry(type, mNameEditBox.Text, (_uiRosterId, _bIsInChat) =>
            {
            });

            // The popup closes as soon as the request is issued, without waiting for the callback.
            this.Close();
        }
    }
}
