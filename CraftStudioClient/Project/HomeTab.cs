/*
 * Builds the project's pinned home tab and routes project events into it. The left column holds
 * the project entry list and an asset preview. The right column splits a whiteboard editor and
 * chat log from a member list with admin, find and export buttons, and has a chat edit box along
 * its bottom. Connection, member and entry events from the project pane are forwarded to the
 * member list or entry list, and many also write a dimmed status line into the chat log. The
 * whiteboard stays in sync through one inflight transform awaiting the server and one pending
 * transform collecting local edits. OnWhiteboardDataReceived must run before any whiteboard
 * mutation or edit arrives, since it creates the document and the pending transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NuclearWinter;
using NuclearWinter.UI;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.Network;
using CraftStudioMasterCommon;
using CraftStudio.Panes;
using CraftStudio.i18n;
using NuclearOT;

namespace CraftStudio.Project
{
	internal class HomeTab : IChatRoom
	{
		MemberList mMemberList;
		EditBox mChatEditBox;
		RichTextArea mChatTextArea;
		/// <summary>
		/// Unread events this tab has added to the pane's total, kept so that marking the tab read
		/// subtracts exactly its own share.
		/// </summary>
		int miUnreadMessage;
		Splitter mAssetListAndPreviewSplitter;
		ProjectEntryList mProjectEntryList;
		AssetPreviewPanel mAssetPreview;
		Splitter mContentSplitter;
		OTRichTextEditor mWhiteboardEditor;
		/// <summary>
		/// Server-confirmed whiteboard content and state index; the editor shows this content with
		/// the inflight and then the pending transform applied on top.
		/// </summary>
		CraftStudioCommon.ProjectData.Document mWhiteboardDocument;
		/// <summary>
		/// Local edits not yet sent, based on the document's latest state index; null until
		/// whiteboard data arrives and after ClearWhiteboardData.
		/// </summary>
		DocTransform mPendingTransform;
		/// <summary>
		/// The single transform sent to the server whose echo has not come back yet; null when
		/// nothing is outstanding.
		/// </summary>
		DocTransform mInflightTransform;
		
		public ProjectPane ProjectPane { get; private set; }
		public NotebookTab NotebookTab { get; private set; }

		public HomeTab(ProjectPane _projectPane)
		{
			ProjectPane = _projectPane;

			NotebookTab = new NotebookTab(ProjectPane.Notebook, "", ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Icons/HomeTab"));
			NotebookTab.IsPinned = true;
			// Each switch to unread adds one to both counts, and a switch back to read removes the
			// whole tally. For example, three unread events add 3, then one read event subtracts 3
			// and resets the tally to 0.
			NotebookTab.OnUnreadStatusChanged = (bool _bUnread) => {
				if (_bUnread) {
					ProjectPane.ChangeUnreadMessageCount(1);
					miUnreadMessage++;
				} else {
					ProjectPane.ChangeUnreadMessageCount(-miUnreadMessage);
					miUnreadMessage = 0;
				}
			};
			ProjectPane.Notebook.Tabs.Add(NotebookTab);

			var hSplitter = new Splitter(NotebookTab.Screen, Direction.Left);
			hSplitter.AnchoredRect = AnchoredRect.CreateFull(10);
			NotebookTab.PageGroup.AddChild(hSplitter);

			var leftGroup = new Group(NotebookTab.Screen);
			hSplitter.FirstPane = leftGroup;
			hSplitter.SplitterOffset = 270;
			hSplitter.FirstPaneMinSize = 200;

			mAssetListAndPreviewSplitter = new Splitter(NotebookTab.Screen, Direction.Down);
			mAssetListAndPreviewSplitter.SplitterOffset = 200;
			leftGroup.AddChild(mAssetListAndPreviewSplitter);
			
			mProjectEntryList = new ProjectEntryList(ProjectPane, NotebookTab.Screen, false, false, true);
			mAssetListAndPreviewSplitter.FirstPane = mProjectEntryList;
			mAssetListAndPreviewSplitter.FirstPaneMinSize = 130;
			// Changing the filter drops the preview. Selecting an entry shows a preview only for
			// an asset entry while connected, so other entry kinds and offline selections leave
			// the preview empty.
			mProjectEntryList.AssetFilterChangeHandler = () => {
				mAssetPreview.ClearAssetPreview();
			};
			mProjectEntryList.EntrySelectHandler = (ProjectEntry _entry) => {
				mAssetPreview.ClearAssetPreview();
				if (_entry != null && ProjectPane.Client.IsConnected) {
					if (_entry is ProjectAssetEntry) {
						mAssetPreview.SetupAssetPreview(_entry as ProjectAssetEntry);
					}
				}
			};
			// Opening an entry opens an asset tab only for asset entries; other entry kinds are
			// ignored.
			mProjectEntryList.EntryOpenHandler = (ProjectEntry _entry) => {
				if (_entry is ProjectAssetEntry) {
					ProjectPane.OpenAssetTab(_entry as ProjectAssetEntry);
				}
			};

			// The handlers above read mAssetPreview only when they are invoked, so assigning it
			// here works as long as no selection or filter event fires before this line.
			mAssetPreview = new AssetPreviewPanel(NotebookTab.Screen, ProjectPane.Manager, ProjectPane.Client);
			mAssetListAndPreviewSplitter.SecondPane = mAssetPreview;

			var rightGroup = new Group(NotebookTab.Screen);
			hSplitter.SecondPaneMinSize = 400;
			
			var centerGroup = new Group(NotebookTab.Screen);
			var vSplitter = new Splitter(NotebookTab.Screen, Direction.Up);
			// The 40-pixel bottom margin leaves room for the chat edit box, which is added to
			// rightGroup outside this splitter.
			vSplitter.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 40);
			vSplitter.SplitterOffset = 200;
			vSplitter.SecondPaneMinSize = 120;
			rightGroup.AddChild(vSplitter);
			hSplitter.SecondPane = rightGroup;
			
			var chatGroup = new Group(NotebookTab.Screen);
			var topChatButtonsBox = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Start);
			topChatButtonsBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			chatGroup.AddChild(topChatButtonsBox);

			var settingsButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.AdministrationIcon, Anchor.Start, Common.Administration);
			settingsButton.ClickHandler = (Button e) => {
				ProjectPane.ShowAdminTab();
			};
			topChatButtonsBox.AddChild(settingsButton, true);
			
			Texture2D findIcon = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Find");
			var searchAssetButton = new Button(NotebookTab.Screen, "", findIcon, Anchor.Start, Common.OpenAsset + " (Ctrl+O)");
			searchAssetButton.ClickHandler = (Button e) => {
				// The search popup opens only when no other popup is topmost.
				if (ProjectPane.Manager.TopMostPopup == null) {
					ProjectPane.SearchAssetPopup.Open();
				}
			};
			topChatButtonsBox.AddChild(searchAssetButton, true);
			
			var exportButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.ExportIcon, Anchor.Start, Common.ExportProject);
			exportButton.ClickHandler = (Button e) => {
				ProjectPane.ExportProject();
			};
			topChatButtonsBox.AddChild(exportButton, true);
			
			mMemberList = new MemberList(ProjectPane, NotebookTab.Screen);
			mMemberList.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
			chatGroup.AddChild(mMemberList);
			vSplitter.SecondPane = chatGroup;

			mContentSplitter = new Splitter(NotebookTab.Screen, Direction.Down);
			centerGroup.AddChild(mContentSplitter);
			vSplitter.FirstPane = centerGroup;
			mContentSplitter.SplitterOffset = 300;

			mWhiteboardEditor = new OTRichTextEditor(ProjectPane);
			mWhiteboardEditor.IsReadOnly = true;
			// The editor starts read-only, and editing also requires received whiteboard data and
			// a live connection. OnOwnRoleUpdated later lifts read-only for roles that may edit.
			mWhiteboardEditor.CanEditHandler = () => { return mWhiteboardDocument != null && ProjectPane.Client.IsConnected; };
			// Every local whiteboard edit goes through EnqueueWhiteboardOps, which decides whether
			// to send now or batch.
			mWhiteboardEditor.MutateHandler = EnqueueWhiteboardOps;
			mContentSplitter.FirstPane = mWhiteboardEditor;
			mContentSplitter.FirstPaneMinSize = 100;

			mContentSplitter.SecondPaneMinSize = 100;
			mChatTextArea = new RichTextArea(NotebookTab.Screen);
			mChatTextArea.IsReadOnly = true;
			mChatTextArea.Scrollbar.ScrollToBottom = true;
			mChatTextArea.TextBlocks.Clear();
			mContentSplitter.SecondPane = mChatTextArea;

			mChatEditBox = new EditBox(NotebookTab.Screen, "");
			mChatEditBox.PlaceholderText = Common.TypeToChat;
			mChatEditBox.CanBeEscapeCleared = true;
			mChatEditBox.MaxLength = 500;
			// Username completion against the project's member names. When more than one name
			// matches, the candidates are listed dimmed in the chat log, and the completed text is
			// returned to the edit box.
			mChatEditBox.LookupHandler = (string _strLookup) => {
				// check for username completion
				List<string> lMatches;
				string strResult = ProjectPane.CompleteUsername(_strLookup, ProjectPane.Project.MembersByName.Keys, mChatEditBox.Text, out lMatches);
				if (lMatches.Count > 1) {
					AppendToChat(string.Join(" ", lMatches), NotebookTab.Screen.Style.DefaultTextColor*0.5f);
				}
				return strResult;
			};
			mChatEditBox.ValidateHandler = (EditBox e) => {
				SendChatMessage();
			};
			mChatEditBox.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 40);
			rightGroup.AddChild(mChatEditBox);
		}

		/// <summary>
		/// Stops loading indicators and logs a dimmed disconnection line, adding the reason only
		/// when one is given.
		/// </summary>
		internal void OnDisconnected(string _strReason)
		{
			mProjectEntryList.HideSpinningWheel();
			mMemberList.HideSpinningWheel();
			mAssetPreview.HideAssetPreviewSpinningWheel();
			string strReason = Common.YouHaveBeenDisconnected;
			if (_strReason != null) {
				strReason += " " + string.Format(Common.Reason, _strReason);
			}
			AppendToChat(strReason, NotebookTab.Screen.Style.DefaultTextColor*0.5f);
		}

		/// <summary>
		/// Empties the entry list, member list and preview so that a reconnect starts from empty
		/// lists.
		/// </summary>
		internal void OnConnecting()
		{
			mProjectEntryList.ClearAssets();
			mMemberList.ClearMembers();
			mAssetPreview.ClearAssetPreview();
		}

		internal void OnConnected()
		{
			mProjectEntryList.ShowSpinningWheel();
			mMemberList.ShowSpinningWheel();
			AppendToChat(Common.YouAreNowConnected, NotebookTab.Screen.Style.DefaultTextColor*0.5f);
		}

		public void OnMemberListPackReceived(List<ProjectMember> _lMembers)
		{
			mMemberList.OnMemberListPackReceived(_lMembers);
		}

		/// <summary>
		/// After the full list arrives, the client's own member entry is looked up by its member id
		/// to set whiteboard edit rights.
		/// </summary>
		public void OnMemberListReceived(List<ProjectMember> _lMembers)
		{
			mMemberList.OnMemberListReceived(_lMembers);
			OnOwnRoleUpdated(ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].Role);
		}

		/// <summary>
		/// Member, Moderator and Administrator can edit the whiteboard. Any other role, such as
		/// Viewer, makes it read-only.
		/// </summary>
		private void OnOwnRoleUpdated(ProjectMember.MemberRole _role)
		{
			switch (_role) {
				case ProjectMember.MemberRole.Member:
				case ProjectMember.MemberRole.Moderator:
				case ProjectMember.MemberRole.Administrator:
					mWhiteboardEditor.IsReadOnly = false;
					break;
				default:
					mWhiteboardEditor.IsReadOnly = true;
					break;
			}
		}
		
		public void OnMemberAdded(ProjectMember _newMember)
		{
			mMemberList.OnMemberAdded(_newMember);
			// A join notice is suppressed only for a viewer in an open-policy project. For
			// example, a viewer joining a project with any other policy is still announced.
			if (_newMember.Role != ProjectMember.MemberRole.Viewer || ProjectPane.Project.MembershipPolicy != CraftStudioCommon.Project.ProjectMembershipPolicy.Open) {
				AppendToChat(string.Format(Common.ProjectMemberAdded, _newMember.Username), NotebookTab.Screen.Style.DefaultTextColor*0.5f); 
			}
		}

		public void OnMemberRemoved(UInt16 _uiMemberId)
		{
			mMemberList.OnMemberRemoved(_uiMemberId);
			// Applies the same viewer and open-policy rule as additions, reading the departing
			// member's role and name from MembersById.
			if (ProjectPane.Project.MembersById[_uiMemberId].Role != ProjectMember.MemberRole.Viewer || ProjectPane.Project.MembershipPolicy != CraftStudioCommon.Project.ProjectMembershipPolicy.Open) {
				AppendToChat(string.Format(Common.ProjectMemberRemoved, ProjectPane.Project.MembersById[_uiMemberId].Username), NotebookTab.Screen.Style.DefaultTextColor*0.5f); 
			}
		}

		public void OnMemberPresenceUpdated(UInt16 _uiMemberId, ProjectMember.MemberPresence _presence)
		{
			mMemberList.OnMemberPresenceUpdated(_uiMemberId, _presence);
			// Only Connected and Disconnected produce chat lines; other presence values just
			// update the list.
			switch (_presence) {
				case ProjectMember.MemberPresence.Connected:
					AppendToChat(string.Format(Common.ProjectMemberConnected, ProjectPane.Project.MembersById[_uiMemberId].Username), NotebookTab.Screen.Style.DefaultTextColor*0.5f);
					break;
				case ProjectMember.MemberPresence.Disconnected:
					AppendToChat(string.Format(Common.ProjectMemberDisconnected, ProjectPane.Project.MembersById[_uiMemberId].Username), NotebookTab.Screen.Style.DefaultTextColor*0.5f);
					break;
			}
		}

		public void OnMemberRoleUpdated(UInt16 _uiMemberId, ProjectMember.MemberRole _role)
		{
			mMemberList.OnMemberRoleUpdated(_uiMemberId, _role);
			// Only a change to the client's own role affects whiteboard editing.
			if (ProjectPane.Client.MemberId == _uiMemberId) {
				OnOwnRoleUpdated(_role);
			}
		}

		public void OnMemberAccountTypeUpdated(UInt16 _uiMemberId, UserAccountType _accountType)
		{
			mMemberList.OnMemberAccountTypeUpdated(_uiMemberId, _accountType);
		}

		/// <summary>
		/// This handler and the entry, trash, lock and subscription handlers below pass their
		/// events unchanged to the entry list.
		/// </summary>
		public void OnProjectEntryListPackReceived(List<ProjectEntry> _lProjectEntries)
		{
			mProjectEntryList.OnProjectEntryListPackReceived(_lProjectEntries);
		}

		public void OnProjectEntryListReceived(List<ProjectEntry> _lProjectEntries)
		{
			mProjectEntryList.OnProjectEntryListReceived(_lProjectEntries);
		}

		public void OnProjectEntryAdded(ProjectEntry _projectEntry)
		{
			mProjectEntryList.OnProjectEntryAdded(_projectEntry);
		}

		public void OnProjectEntryNameChanged(UInt16 _uiAssetId, string _strName)
		{
			mProjectEntryList.OnProjectEntryNameChanged(_uiAssetId, _strName);
		}

		public void OnProjectEntryParentChanged(UInt16 _uiAssetId, UInt16 _uiParentAssetId, UInt16 _uiInsertIndex)
		{
			mProjectEntryList.OnProjectEntryParentChanged(_uiAssetId, _uiParentAssetId, _uiInsertIndex);
		}

		public void OnAssetTrashed(UInt16 _uiAssetId)
		{
			mProjectEntryList.OnAssetTrashed(_uiAssetId);
		}

		public void OnAssetUntrashed(UInt16 _uiAssetId)
		{
			mProjectEntryList.OnAssetUntrashed(_uiAssetId);
		}

		public void OnProjectEntryDeleted(UInt16 _uiAssetId)
		{
			mProjectEntryList.OnProjectEntryDeleted(_uiAssetId);
		}
		
		public void OnProjectEntryLockUpdated(UInt16 _uiEntryId, bool _bIsLocked)
		{
			mProjectEntryList.OnProjectEntryLockUpdated(_uiEntryId, _bIsLocked);
		}

		public void OnAssetSubscriberListReceived(UInt16 _uiAssetId, List<UInt16> _lSubscribers)
		{
			mProjectEntryList.OnProjectEntrySubscriberListReceived(_uiAssetId, _lSubscribers);
		}

		public void OnAssetSubscribed(UInt16 _uiAssetId, UInt16 _uiMemberId)
		{
			mProjectEntryList.OnProjectEntrySubscribed(_uiAssetId, _uiMemberId);
		}

		public void OnAssetUnsubscribed(UInt16 _uiAssetId, UInt16 _uiMemberId)
		{
			mProjectEntryList.OnProjectEntryUnsubscribed(_uiAssetId, _uiMemberId);
		}

		public void OnChatMessageReceived(string _strUsername, string _strText)
		{
			// Named messages are shown as "[HH:mm] <name> text" using local time. An empty
			// username marks a system message, which is shown dimmed.
			if (_strUsername != "") {
				AppendToChat("["+DateTime.Now.ToString("HH:mm")+"] <"+_strUsername+"> " + _strText);
			} else {
				AppendToChat(_strText, NotebookTab.Screen.Style.DefaultTextColor*0.5f);
			}
			// The tab is flagged unread when no project entry is active in the main menu, the
			// active entry belongs to another project, or this tab is not the active one.
			if (ProjectPane.Manager.MainMenu.ActiveProjectEntry == null || ProjectPane.Manager.MainMenu.ActiveProjectEntry.Address.ProjectGUID != ProjectPane.Project.GUID || !NotebookTab.IsActive) {
				NotebookTab.IsUnread = true;
			}
			// The window flashes only while the game window is inactive and the flash setting is
			// on.
			if (!ProjectPane.Manager.Game.IsActive && ProjectPane.Manager.Game.Settings.FlashOnNewMessage) {
				FlashWindow.Flash(ProjectPane.Manager.Game.Window.Handle);
			}
		}

		public void AppendToChat(string _strText)
		{
			// CreateLinks turns the plain text into rich text with links before it is added as a
			// block.
			mChatTextArea.TextBlocks.Add(new TextBlock(mChatTextArea, RichTextSerialization.CreateLinks(_strText), TextBlockType.Default));
		}

		public void AppendToChat(string _strText, Color _color)
		{
			mChatTextArea.TextBlocks.Add(new TextBlock(mChatTextArea, RichTextSerialization.CreateLinks(_strText), _color, TextBlockType.Default));
		}

		public void ClearChat()
		{
			mChatTextArea.TextBlocks.Clear();
		}

		private void SendChatMessage()
		{
			// Empty text or no connection does nothing and keeps the typed text. Otherwise the
			// pane handles chat commands locally, other text is sent to the server, and the box is
			// cleared either way.
			if (mChatEditBox.Text == "" || !ProjectPane.Client.IsConnected) {
				return;
			}

			if (!ProjectPane.HandleChatCommand(mChatEditBox.Text, this)) {
				ProjectPane.Client.SendChatMessage(mChatEditBox.Text, MessageRoomType.HomeTab, 65535); // 65535 = invalid parameter = Home tab
			}
			mChatEditBox.Text = "";
		}

		/// <summary>
		/// Replaces whiteboard state entirely: inflight and pending edits are discarded, a new
		/// pending transform starts at the received state index, and the editor shows the confirmed
		/// content.
		/// </summary>
		public void OnWhiteboardDataReceived(byte[] _data)
		{
			ClearWhiteboardData();
			mWhiteboardDocument = (CraftStudioCommon.ProjectData.Document)Asset.Deserialize(65535, _data, true);
			mPendingTransform = new DocTransform(mWhiteboardDocument.LatestStateIndex);
			mWhiteboardEditor.ReplaceContent(mWhiteboardDocument.Content);
		}

		private void ClearWhiteboardData()
		{
			mWhiteboardDocument = null;
			mPendingTransform = null;
			mInflightTransform = null;
		}

		/// <summary>
		/// Applies a server-confirmed transform. For example, a transform with parent index 7 moves
		/// the document to 8. A remote transform is folded into the inflight and pending transforms
		/// so they stay valid on the new state. The echo of our own transform acknowledges the
		/// inflight one; any pending edits are then rebased, sent and become inflight.
		/// </summary>
		public void OnWhiteboardMutated(UInt16 _uiMemberId, DocTransform _transform)
		{
			// tick forward to next state
			mWhiteboardDocument.LatestStateIndex = _transform.ParentStateIndex + 1;
			mWhiteboardDocument.Content = _transform.Apply(mWhiteboardDocument.Content);
			bool bFromSelf = _uiMemberId == ProjectPane.Client.MemberId;
			if (!bFromSelf) {
				// remote transforms can affect our pending and inflight transforms
				if (mInflightTransform != null) {
					mInflightTransform.Transform(_transform);
				}
				mPendingTransform.Transform(_transform);
			} else {
				// local transforms clear out inflight and possibly send the next pending transform
				mInflightTransform = null;
				if (mPendingTransform.OpCount > 0) {
					// Pending edits were collected against an older state, so they are rebased
					// onto the latest index before sending.
					mPendingTransform.ParentStateIndex = mWhiteboardDocument.LatestStateIndex;
					ProjectPane.Client.MutateWhiteboard(mPendingTransform);
					mInflightTransform = mPendingTransform;
				}
				// A fresh pending transform is created in both cases, so an empty pending
				// transform is simply replaced by one at the newer index.
				mPendingTransform = new DocTransform(mWhiteboardDocument.LatestStateIndex);
			}

			// tick forward through inflight then pending to show changes
			string strPresented = mWhiteboardDocument.Content;
			if (mInflightTransform != null) {
				strPresented = mInflightTransform.Apply(strPresented);
			}
			// The selection is read before the content is replaced. Only remote changes move the
			// caret through the transform, since after our own echo the shown text should already
			// match.
			int iSelStart = mWhiteboardEditor.GetSelectionStart();
			int iSelEnd = mWhiteboardEditor.GetSelectionEnd();
			mWhiteboardEditor.ReplaceContent(mPendingTransform.Apply(strPresented));
			if (!bFromSelf) {
				mWhiteboardEditor.TransformLocalCaret(iSelStart, iSelEnd, _transform);
			}
		}

		/// <summary>
		/// Keeps at most one transform in flight. With none outstanding, the edits are sent at once
		/// and become inflight. Otherwise they accumulate in pending until OnWhiteboardMutated
		/// receives the echo. For example, three edits made while waiting go out later as one
		/// transform.
		/// </summary>
		private void EnqueueWhiteboardOps(List<DocOp> _lOps)
		{
			if (mInflightTransform == null) {
				// eagerly send
				mPendingTransform.Append(_lOps);
				ProjectPane.Client.MutateWhiteboard(mPendingTransform);
				mInflightTransform = mPendingTransform;
				// The next pending transform starts at the current confirmed index, ready for
				// further edits.
				mPendingTransform = new DocTransform(mWhiteboardDocument.LatestStateIndex);
			} else {
				// append pending transform
				mPendingTransform.Append(_lOps);
			}
		}

	}
}
