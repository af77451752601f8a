/*
 * Wraps an asset's notebook tab with a chat room, a revision drop-down and a save-or-restore
 * button, and keeps them in step with the server. The revision id 65535 marks the live asset. With
 * it selected, the tab allows editing, subscribing and AssetEdited messages download current data,
 * and the button saves a new revision. Any other id downloads that stored revision, blocks editing
 * and turns the button into a restore action. Subclasses supply the spinning wheel and
 * ClearAssetData, which runs before each download so earlier content is dropped. Membership, chat
 * and connection events update the chat room's user list and log.
 */
using System.Collections.Generic;
using CraftStudio.Panes;
using CraftStudio.Render;
using CraftStudio.Render.Camera;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;

namespace CraftStudio.Project
{
    abstract class AssetTabChannel : AssetChannel
    {
        public AssetNotebookTab NotebookTab { get; private set; }

        protected ChatRoom mChatRoom;
        protected DropDownBox mAssetRevisionDropDownBox;
        protected Button mSaveOrRestoreRevisionButton;
        /// <summary>
        /// Revision shown in the tab; 65535 is the live asset and matches the tag of the first
        /// drop-down item that SetupAssetRevisions adds.
        /// </summary>
        protected ushort muiRevisionId = 65535;
        protected SpinningWheel mSpinningWheel;

        protected abstract void ShowSpinningWheel();
        protected abstract void HideSpinningWheel();
        protected abstract void ClearAssetData();

        public override bool CanEditAsset
        {
            // Editing also needs the live revision, so a stored revision opened for viewing can't
            // be changed through this tab.
            get { return base.CanEditAsset && muiRevisionId == 65535; }
        }

        public AssetTabChannel(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
            : base(_projectPane, _assetEntry)
        {
            NotebookTab = new AssetNotebookTab(this, AssetEntry.Name, ProjectPane.Manager.AssetIcons[AssetEntry.Type]);
            NotebookTab.Tag = AssetEntry;

            mSpinningWheel = new SpinningWheel(NotebookTab.Screen, NotebookTab.Screen.Style.SpinningWheel);
            mSpinningWheel.Color = Color.White * 0.5f;

            mChatRoom = new ChatRoom(_projectPane);
            mChatRoom.ChatMessageHandler = (_strText) =>
            {
                // Handled locally: "/assetid" alone or followed by a space prints this asset's id
                // into the chat and sends nothing; "/assetidx" doesn't match and falls through.
                if (_strText == "/assetid" || _strText.StartsWith("/assetid "))
                {
                    mChatRoom.AppendToChat(string.Format("/assetid: {0}", AssetEntry.Id), NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
                    return;
                }

                // Commands the project pane handles stop here; any other text goes to the server
                // as a chat message for this asset's room.
                if (ProjectPane.HandleChatCommand(_strText, mChatRoom)) return;

                ProjectPane.Client.SendChatMessage(_strText, MessageRoomType.Asset, AssetEntry.Id);
            };

            mAssetRevisionDropDownBox = new DropDownBox(NotebookTab.Screen, new List<DropDownItem>(), 0);
            mAssetRevisionDropDownBox.ChangeHandler = (_e) =>
            {
                // Offline, a selection change loads nothing and leaves muiRevisionId as it was.
                if (!ProjectPane.Client.IsConnected) return;

                // The previous revision's data is cleared before the new download starts, so it
                // doesn't stay on screen while the new one is fetched.
                ClearAssetData();

                // Item tags are revision ids; the first item's tag is 65535, so picking it reloads
                // the live asset.
                muiRevisionId = (ushort)mAssetRevisionDropDownBox.SelectedItem.Tag;
                if (muiRevisionId == 65535)
                {
                    RequestCurrentAsset();
                }
                else
                {
                    ProjectPane.Client.DownloadAssetRevision(AssetEntry.Id, muiRevisionId, OnAssetDataReceived, null);
                }

                mSaveOrRestoreRevisionButton.Text =
                    muiRevisionId == 65535
                        ? i18n.Common.SaveAssetRevision
                        : i18n.Common.RestoreAssetRevision;
            };
            // Fills the drop-down from AssetEntry.Revisions before the button below is created.
            SetupAssetRevisions();


            mSaveOrRestoreRevisionButton = new Button(NotebookTab.Screen, i18n.Common.SaveAssetRevision);
            mSaveOrRestoreRevisionButton.ClickHandler = (_e) =>
            {
                if (!ProjectPane.Client.IsConnected) return;

                // On the live asset the button saves a new revision; on a stored one it asks for
                // confirmation before restoring.
                if (muiRevisionId == 65535)
                {
                    OpenCreateRevisionPopup();
                }
                else
                {
                    ProjectPane.Manager.MessagePopup.Setup(
                        i18n.Common.ConfirmRestoreRevision,
                        i18n.Common.RestoringRevisionWillOverwriteCurrent,
                        i18n.Common.RestoreAssetRevision,
                        NuclearWinter.i18n.Common.Cancel,
                        _bConfirmed =>
                        {
                            // Connection is checked again because it can drop while the popup is
                            // open.
                            if (!ProjectPane.Client.IsConnected) return;
                            if (_bConfirmed)
                            {
                                ProjectPane.Client.RestoreAssetRevision(AssetEntry.Id, muiRevisionId);

                                // After the restore request, the tab switches back to the live
                                // asset locally: index 0 is the live item and the label returns to
                                // save.
                                muiRevisionId = 65535;
                                mAssetRevisionDropDownBox.SelectedItemIndex = 0;
                                mSaveOrRestoreRevisionButton.Text = i18n.Common.SaveAssetRevision;
                            }
                        });
                    ProjectPane.Manager.MessagePopup.Open(600, 250);
                }
            };
        }

        public override void Subscribe()
        {
            // Only while connected: clears shown data, joins the asset's room, then downloads the
            // live asset or the selected stored revision, so subscribing again keeps the chosen
            // revision.
            if (ProjectPane.Client.IsConnected)
            {
                ClearAssetData();

                ProjectPane.Client.SubscribeToRoom(MessageRoomType.Asset, AssetEntry.Id);

                if (muiRevisionId == 65535)
                {
                    ProjectPane.Client.DownloadAsset(AssetEntry.Id, null, OnAssetDataReceived, null);
                }
                else
                {
                    ProjectPane.Client.DownloadAssetRevision(AssetEntry.Id, muiRevisionId, OnAssetDataReceived, null);
                }
            }
        }

        public void OnAssetEntryChanged(ProjectAssetEntry _entry)
        {
            // Replaces the entry and rebuilds the drop-down so a new name or new revisions appear.
            AssetEntry = _entry;
            NotebookTab.Text = _entry.Name;
            SetupAssetRevisions();
        }

        public void OpenCreateRevisionPopup()
        {
            // Saving is only offered on the live asset, and any popup already on top blocks this
            // one.
            if (muiRevisionId != 65535 || ProjectPane.Manager.TopMostPopup != null)
                return;

            // The default revision name is the current local time in yyyy-MM-dd HH:mm:ss form.
            ProjectPane.Manager.EditBoxPopup.Open(
                i18n.Common.EnterRevisionName,
                i18n.Common.SaveAssetRevision,
                System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                null,
                80,
                _strRevisionName =>
                {
                    // A null name or a lost connection creates no revision.
                    if (_strRevisionName == null ||
                        !ProjectPane.Client.IsConnected) return;

                    ProjectPane.Client.CreateAssetRevision(AssetEntry.Id, _strRevisionName);
                });
        }

        private void SetupAssetRevisions()
        {
            // Rebuilds from scratch: the live item sits at index 0 with tag 65535, and each stored
            // revision is inserted at index 1, so the list ends up in reverse enumeration order.
            // Example: revisions enumerated as 1, 2, 3 give items [current, 3, 2, 1].
            mAssetRevisionDropDownBox.Items.Clear();
            mAssetRevisionDropDownBox.Items.Add(new DropDownItem(mAssetRevisionDropDownBox.Screen, i18n.Common.AssetRevisionCurrent, (ushort)65535));

            foreach (var pair in AssetEntry.Revisions)
            {
                mAssetRevisionDropDownBox.Items.Insert(1, new DropDownItem(mAssetRevisionDropDownBox.Screen, pair.Value, pair.Key));
                // Index 1 holds only at insertion time; later inserts push this item down, so the
                // loop below sets the final index.
                if (pair.Key == muiRevisionId)
                {
                    mAssetRevisionDropDownBox.SelectedItemIndex = 1;
                }
            }

            // Finds the shown revision in the finished list and selects its position; if no stored
            // item matches, no index is set here.
            for (int i = 1; i < mAssetRevisionDropDownBox.Items.Count; i++)
            {
                if ((ushort)mAssetRevisionDropDownBox.Items[i].Tag == muiRevisionId)
                {
                    mAssetRevisionDropDownBox.SelectedItemIndex = i;
                }
            }
        }

        public override void OnAssetRevisionCreated(ushort _uiRevisionId, string _strRevisionName)
        {
            mChatRoom.AppendToChat(string.Format(i18n.Common.AssetRevisionCreated, _strRevisionName, AssetEntry.Name), NotebookTab.Screen.Style.DefaultTextColor * 0.5f);

            SetupAssetRevisions();
        }

        public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
        {
            switch (_msgType)
            {
                case ServerMessageType.ChatMessage:
                    {
                        // Username is read before text, matching the order of the fields in the
                        // message.
                        string strUsername = _msg.ReadString();
                        string strText = _msg.ReadString();
                        OnChatMessageReceived(strUsername, strText);
                    }
                    break;

                case ServerMessageType.AssetEdited:
                    // Only a tab showing the live asset reloads after an edit; a tab viewing a
                    // stored revision keeps it.
                    if (muiRevisionId == 65535)
                    {
                        mAssetRevisionDropDownBox.SelectedItemIndex = 0;
                        RequestCurrentAsset();
                    }
                    break;

                default:
                    base.ApplyAssetMessage(_msgType, _msg);
                    break;
            }
        }

        public virtual void OnTabClosed()
        {
            // Clears the unread mark, removes this channel from the pane's lookup and leaves the
            // room if still connected.
            NotebookTab.IsUnread = false;
            ProjectPane.AssetChannels.Remove(AssetEntry.Id);

            if (ProjectPane.Client.IsConnected)
            {
                ProjectPane.Client.UnsubscribeFromRoom(MessageRoomType.Asset, AssetEntry.Id);
            }
        }

        public override void OnSubscriberListReceived(System.Collections.Generic.ICollection<AssetSubscriber> _luiSubscribers)
        {
            // The received list replaces the old one; AddSubscriber is virtual, so subclasses
            // rebuild their per-member state here too.
            ClearSubscriberList();

            foreach (AssetSubscriber subscriber in _luiSubscribers)
            {
                AddSubscriber(subscriber);
            }
        }

        public override void ClearSubscriberList()
        {
            mChatRoom.ClearUserList();
        }

        protected virtual void AddSubscriber(AssetSubscriber _subscriber)
        {
            mChatRoom.AddUserToList(_subscriber.MemberId);
        }

        public override void OnMemberSubscribed(AssetSubscriber _subscriber)
        {
            AddSubscriber(_subscriber);

            // This client's own join is listed but not announced in the chat.
            if (_subscriber.MemberId != ProjectPane.Client.MemberId)
            {
                mChatRoom.AppendToChat(
                    string.Format(i18n.Common.UserJoinedAssetTab,
                                  ProjectPane.Project.MembersById[_subscriber.MemberId].Username),
                    NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
            }
        }

        public override void OnMemberUnsubscribed(ushort _uiMemberId)
        {
            mChatRoom.RemoveUserFromList(_uiMemberId);

            if (_uiMemberId != ProjectPane.Client.MemberId)
            {
                mChatRoom.AppendToChat(
                    string.Format(i18n.Common.UserLeftAssetTab,
                                  ProjectPane.Project.MembersById[_uiMemberId].Username),
                    NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
            }
        }

        public void OnChatMessageReceived(string _strUsername, string _strText)
        {
            // An empty username marks a system line, shown dimmed without time or name; otherwise
            // the line gets a local HH:mm time and the sender in angle brackets, e.g. "[14:05]
            // <user> hi".
            if (_strUsername != "")
            {
                mChatRoom.AppendToChat(string.Format("[{0}] <{1}> ", System.DateTime.Now.ToString("HH:mm"), _strUsername) + _strText);
            }
            else
            {
                mChatRoom.AppendToChat(_strText, NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
            }

            MainMenu mainMenu = ProjectPane.Manager.MainMenu;
            // Marks the tab unread unless it is in view: no active project, another project
            // active, or this tab inactive each set the flag.
            if (mainMenu.ActiveProjectEntry == null || mainMenu.ActiveProjectEntry.Address.ProjectGUID != ProjectPane.Project.GUID || !NotebookTab.IsActive)
                NotebookTab.IsUnread = true;

            // Flashes the window only when the game window is inactive and the setting is on.
            if (!ProjectPane.Manager.Game.IsActive && ProjectPane.Manager.Game.Settings.FlashOnNewMessage)
                FlashWindow.Flash(ProjectPane.Manager.Game.Window.Handle);
        }

        public void OnConnecting()
        {
            // Shown asset data is dropped as soon as a connection attempt starts.
            ClearAssetData();
        }

        public void OnDisconnected(string _strReason)
        {
            // Example: reason "timeout" gives YouHaveBeenDisconnected, a space, then Reason
            // formatted with "timeout"; a null reason gives the first text alone.
            string strReason = i18n.Common.YouHaveBeenDisconnected;
            if (_strReason != null)
            {
                strReason = i18n.Common.YouHaveBeenDisconnected + " " + string.Format(i18n.Common.Reason, _strReason);
            }
            mChatRoom.AppendToChat(
                strReason,
                NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
        }

        internal void OnConnected()
        {
            mChatRoom.AppendToChat(i18n.Common.YouAreNowConnected, NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
        }
    }
}
