/*
 * Provides the project's chat panel: a user list, a read-only message log and an input box, which
 * can collapse to a single row showing the toggle button and a label listing the users. mlstrUsers
 * is the one list of usernames. Username completion, the collapsed label and the add and remove
 * methods all use it, and the add and remove methods keep it in step with the list rows and the
 * id-to-row dictionary. Messages the user submits leave only through ChatMessageHandler, and
 * incoming text comes back in through AppendToChat. ToggleChat expects the group's parent to be a
 * Splitter.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudio.Panes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Mono.Options;
using NuclearWinter.UI;

namespace CraftStudio.Project
{
    internal class ChatRoom : Group, IChatRoom
    {
        public ProjectPane ProjectPane
        {
            get;
            private set;
        }

        /// <summary>
        /// Called with the typed text each time a non-empty message is submitted while connected.
        /// It is never assigned here, so the owner must set it before the user can send.
        /// </summary>
        public Action<string> ChatMessageHandler;

        private ListView mUserListView;
        /// <summary>
        /// Maps a member id to the row shown for that member, so removal can find the row without
        /// searching the list view.
        /// </summary>
        private Dictionary<ushort, ListViewRow> maUserRowsByMemberId;
        /// <summary>
        /// Usernames in the order they joined. Tab completion and the collapsed label both read
        /// this list.
        /// </summary>
        private List<string> mlstrUsers;

        private EditBox mChatEditBox;
        private RichTextArea mChatTextArea;
        private Button mToggleChatButton;
        private Label mChatUsersInfoLabel;

        private Texture2D mCollapseDownIcon;
        private Texture2D mSlideUpIcon;
        /// <summary>
        /// Splitter offset restored when the chat is expanded again. 200 applies only if no
        /// collapse has saved a value yet.
        /// </summary>
        private int miSavedChatRoomSplitterOffset = 200;

        public ChatRoom(ProjectPane _projectPane) : base(_projectPane.Notebook.Screen)
        {
            ProjectPane = _projectPane;

            mUserListView = new ListView(ProjectPane.Notebook.Screen);
            mUserListView.DisplayColumnHeaders = false;
            mUserListView.MergeColumns = true;
            // Three merged, headerless columns: an empty spacer, the presence icon and the
            // username.
            mUserListView.AddColumn("", 5, Anchor.Left);
            mUserListView.AddColumn("", 20, Anchor.Left);
            mUserListView.AddColumn("", 170, Anchor.Expand);
            maUserRowsByMemberId = new Dictionary<ushort, ListViewRow>();
            mlstrUsers = new List<string>();

            mChatTextArea = new RichTextArea(ProjectPane.Notebook.Screen);
            mChatTextArea.IsReadOnly = true;
            mChatTextArea.Scrollbar.ScrollToBottom = true;
            mChatTextArea.TextBlocks.Clear();
            mChatEditBox = new EditBox(ProjectPane.Notebook.Screen, "");
            mChatEditBox.PlaceholderText = i18n.Common.TypeToChat;
            mChatEditBox.CanBeEscapeCleared = true;
            mChatEditBox.MaxLength = 500;
            // Completion uses the shared username list. When more than one name matches, the
            // candidates are echoed into the log at half the default text color, so the user can
            // see the choices without sending anything.
            mChatEditBox.LookupHandler = _strLookup =>
            {
                List<string> lUsername;
                var strLookupResult = ProjectPane.CompleteUsername(_strLookup, mlstrUsers, mChatEditBox.Text, out lUsername);
                if (lUsername.Count > 1)
                    AppendToChat(string.Join(" ", lUsername), Screen.Style.DefaultTextColor * 0.5f);
                return strLookupResult;
            };
            // Pressing validate in the box only sends the message; the gating happens in
            // SendChatMessage.
            mChatEditBox.ValidateHandler = e => SendChatMessage();

            mCollapseDownIcon = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Icons/Chat/CollapseDown");
            mSlideUpIcon = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Icons/Chat/SlideUp");
            mToggleChatButton = new Button(Screen, "", mCollapseDownIcon)
            {
                ClickHandler = e => ToggleChat(mChatTextArea.Parent == null)
            };

            mChatUsersInfoLabel = new Label(Screen, "", Anchor.Expand)
            {
                AnchoredRect = AnchoredRect.CreateBottomAnchored(40, 0, 0, 40)
            };

            mUserListView.AnchoredRect = AnchoredRect.CreateRightAnchored(0, 0, 40, 200);
            AddChild(mUserListView);
            // Margins of 200 and 40 keep room for the 200-wide user list and the 40-high input
            // row.
            mChatTextArea.AnchoredRect = AnchoredRect.CreateFull(0, 0, 200, 40);
            AddChild(mChatTextArea);
            mToggleChatButton.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0, 0, 40, 40);
            AddChild(mToggleChatButton);
            mChatEditBox.AnchoredRect = AnchoredRect.CreateBottomAnchored(40, 0, 0, 40);
            AddChild(mChatEditBox);
        }

        public void ToggleChat(bool _bEnabled)
        {
            // The Parent checks stop children from being added or removed twice when the requested
            // state already holds. The splitter settings below are applied either way.
            if (!_bEnabled && mChatTextArea.Parent != null)
            {
                RemoveChild(mUserListView);
                RemoveChild(mChatTextArea);
                RemoveChild(mChatEditBox);
                AddChild(mChatUsersInfoLabel);
            }
            else if (_bEnabled && mChatTextArea.Parent == null)
            {
                RemoveChild(mChatUsersInfoLabel);
                AddChild(mUserListView);
                AddChild(mChatTextArea);
                AddChild(mChatEditBox);
            }

            // This cast fails unless the group sits inside a Splitter.
            var splitter = (Splitter) Parent;
            splitter.Enabled = _bEnabled;
            if (_bEnabled)
            {
                mToggleChatButton.Icon = mCollapseDownIcon;
                splitter.SecondPaneMinSize = 140;
                splitter.SplitterOffset = miSavedChatRoomSplitterOffset;
            }
            else
            {
                mToggleChatButton.Icon = mSlideUpIcon;
                // The current offset is saved first, then both the minimum size and the offset are
                // pinned to 40. Example: collapsing at offset 260 shows just the 40-high row, and
                // expanding later restores 260.
                miSavedChatRoomSplitterOffset = splitter.SplitterOffset;
                splitter.SecondPaneMinSize = splitter.SplitterOffset = 40;
            }
        }

        private void UpdateChatInfo()
        {
            mChatUsersInfoLabel.Text = string.Join(", ", mlstrUsers);
        }

        public void ClearUserList()
        {
            maUserRowsByMemberId.Clear();
            mUserListView.Rows.Clear();
            mlstrUsers.Clear();
        }

        public void AddUserToList(ushort _uiMemberId)
        {
            // The member must already be in the project's MembersById.
            var user = ProjectPane.Project.MembersById[_uiMemberId];
            // New rows always start with the Idle presence icon and carry the member id as their
            // tag.
            var row = new ListViewRow(new ListViewCell[] {
                new ListViewTextCell(mUserListView, ""),
                new ListViewImageCell(mUserListView, ProjectPane.Manager.MemberPresenceIcons[(int)ProjectMember.MemberPresence.Idle]),
                new ListViewTextCell(mUserListView, user.Username) }, _uiMemberId);
            // If the id was already added, the dictionary entry is replaced but a second row and a
            // second name are appended.
            maUserRowsByMemberId[_uiMemberId] = row;
            mUserListView.Rows.Add(row);
            mlstrUsers.Add(user.Username);
            UpdateChatInfo();
        }

        public void RemoveUserFromList(ushort _uiMemberId)
        {
            // The Dictionary indexer throws KeyNotFoundException for an id that was never added.
            mUserListView.Rows.Remove(maUserRowsByMemberId[_uiMemberId]);
            maUserRowsByMemberId.Remove(_uiMemberId);

            var user = ProjectPane.Project.MembersById[_uiMemberId];
            // List.Remove drops only the first matching username.
            mlstrUsers.Remove(user.Username);
            UpdateChatInfo();
        }

        private void SendChatMessage()
        {
            // An empty box or a lost connection leaves the typed text in place and sends nothing.
            if (mChatEditBox.Text == "" || !ProjectPane.Client.IsConnected)
                return;

            ChatMessageHandler(mChatEditBox.Text);
            mChatEditBox.Text = "";
        }

        public void AppendToChat(string _strText)
        {
            // Text goes through RichTextSerialization.CreateLinks before it is added as a new
            // block at the end of the log.
            mChatTextArea.TextBlocks.Add(new TextBlock(mChatTextArea, RichTextSerialization.CreateLinks(_strText)));
        }

        public void AppendToChat(string _strText, Color _color)
        {
            mChatTextArea.TextBlocks.Add(new TextBlock(mChatTextArea, RichTextSerialization.CreateLinks(_strText), _color));
        }

        public void ClearChat()
        {
            mChatTextArea.TextBlocks.Clear();
        }
    }
}
