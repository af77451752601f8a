/*
 * Shows a shared rich-text document asset with collaborative editing, a revision picker and a chat
 * pane, keeping the client in step with the server through operational transforms.
 * Document.Content holds the last server-confirmed text; local edits collect in mPendingTransform,
 * and only one transform at a time sits in mInflightTransform awaiting the server's echo. When a
 * DocumentStateChanged arrives, remote changes are transformed through the inflight and pending
 * edits, while our own echo releases the next pending batch. The editor then shows pending applied
 * over inflight applied over the confirmed content. Remote carets appear only when viewing the
 * latest revision, signalled by a revision id of 65535.
 */
using CraftStudio;
using CraftStudio.Panes;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;
using NuclearOT;
using NuclearWinter.Animation;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
namespace CraftStudio.Project.Document
{
    internal class DocumentTab : AssetTabChannel
    {
        public CraftStudioCommon.ProjectData.Document Document { get; private set; }

        /// <summary>
        /// Edits made in this editor arrive through EnqueueOps; caret moves arrive through
        /// SendCaretInformation.
        /// </summary>
        private OTRichTextEditor mOTTextEditor;
        /// <summary>
        /// Local ops not yet sent, based on Document.LatestStateIndex; null while no document is
        /// loaded.
        /// </summary>
        private DocTransform mPendingTransform;
        /// <summary>
        /// The single batch sent to the server and not yet echoed back; null when nothing is
        /// awaiting acknowledgement.
        /// </summary>
        private DocTransform mInflightTransform;

        public DocumentTab(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
            : base(_projectPane, _assetEntry)
        {
            Splitter splitter = new Splitter(base.NotebookTab.Screen, Direction.Right, false);
            splitter.AnchoredRect = AnchoredRect.CreateFull(10);
            base.NotebookTab.PageGroup.AddChild(splitter);
            this.mSpinningWheel.Color = base.NotebookTab.Screen.Style.DefaultTextColor * 0.3f;

            Group textEditorGroup = new Group(base.NotebookTab.Screen);
            splitter.FirstPane = textEditorGroup;
            splitter.FirstPaneMinSize = 200;

            this.mOTTextEditor = new OTRichTextEditor(_projectPane);
            // Editing is refused while the document is cleared or loading, so EnqueueOps always
            // has a pending transform to append to.
            this.mOTTextEditor.CanEditHandler = () => this.Document != null && this.CanEditAsset;
            this.mOTTextEditor.MutateHandler = EnqueueOps;
            this.mOTTextEditor.CaretMovedHandler = SendCaretInformation;
            textEditorGroup.AddChild(this.mOTTextEditor);

            BoxGroup topBar = new BoxGroup(base.NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.TopLeft);
            topBar.AnchoredRect = AnchoredRect.CreateTopAnchored(300, 0, 0, 30);
            textEditorGroup.AddChild(topBar);
            topBar.AddChild(this.mAssetRevisionDropDownBox, true);
            topBar.AddChild(this.mSaveOrRestoreRevisionButton);

            splitter.SecondPane = this.mChatRoom;
            this.mChatRoom.ToggleChat(true);

            this.Subscribe();
        }

        /// <summary>
        /// When nothing is in flight the ops are sent at once and a fresh pending transform is
        /// started from the latest state; otherwise they wait in pending until our previous batch
        /// is echoed.
        /// </summary>
        private void EnqueueOps(List<DocOp> _lOps)
        {
            if (this.mInflightTransform == null)
            {
                this.mPendingTransform.Append(_lOps);

                this.ProjectPane.Client.MutateDocument(this.Document.Id, this.mPendingTransform);
                this.mInflightTransform = this.mPendingTransform;
                this.mPendingTransform = new DocTransform(this.Document.LatestStateIndex);
            }
            else
            {
                this.mPendingTransform.Append(_lOps);
            }
        }

        /// <summary>
        /// Replaces any previous document state with the received revision and resets the transform
        /// queue to that document's latest state index.
        /// </summary>
        public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
        {
            this.ClearAssetData();

            this.Document = (CraftStudioCommon.ProjectData.Document)Asset.Deserialize(_uiAssetId, _data, true);
            this.mPendingTransform = new DocTransform(this.Document.LatestStateIndex);

            this.mOTTextEditor.ReplaceContent(this.Document.Content);

            // If it's the latest revision, show existing carets.
            if (this.muiRevisionId == 65535)
            {
                Dictionary<ushort, AssetSubscriber> subscribers;
                // Shows the stored caret of every other subscribed member; our own member id is
                // skipped because the editor draws the local caret itself.
                if (ProjectPane.AssetSubscribersByChannel.TryGetValue(AssetEntry.Id, out subscribers))
                {
                    foreach (var subscriber in subscribers.Values)
                    {
                        if (subscriber.MemberId != ProjectPane.Client.MemberId)
                        {
                            mOTTextEditor.AddCaret(subscriber.MemberId, ProjectPane.Project.MembersById[subscriber.MemberId].Username, subscriber.CaretStart, subscriber.CaretEnd);
                        }
                    }
                }
            }

            this.HideSpinningWheel();

            base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
        }

        /// <summary>
        /// Drops the document and both transforms and shows the spinner until new data arrives.
        /// </summary>
        protected override void ClearAssetData()
        {
            this.Document = null;
            this.mPendingTransform = null;
            this.mInflightTransform = null;
            this.ShowSpinningWheel();
        }

        /// <summary>
        /// Caret messages are handled in every state; other messages go to the base class unless
        /// the latest revision is loaded, where DocumentStateChanged is handled here.
        /// </summary>
        public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
        {
            if (_msgType == ServerMessageType.MemberCaretChanged)
            {
                // These reads must stay in the order the message fields arrive in the buffer.
                var memberId = _msg.ReadUInt16();
                var caretStart = _msg.ReadInt32();
                var caretEnd = _msg.ReadInt32();
                var startTextBlockIndex = _msg.ReadInt32();
                var endTextBlockIndex = _msg.ReadInt32();

                // Update subscriber.
                AssetSubscriber subscriber;
                // The stored caret is updated even for past revisions, so it is current when the
                // latest revision is displayed again.
                if (ProjectPane.AssetSubscribersByChannel[AssetEntry.Id].TryGetValue(memberId, out subscriber))
                {
                    subscriber.CaretStart = caretStart;
                    subscriber.CaretEnd = caretEnd;
                }

                if (this.muiRevisionId == 65535 && this.Document != null && memberId != ProjectPane.Client.MemberId)
                {
                    UpdateDocumentCaret(memberId, caretStart, caretEnd, startTextBlockIndex, endTextBlockIndex);
                }
            }
            else if (this.muiRevisionId != 65535 || this.Document == null)
            {
                base.ApplyAssetMessage(_msgType, _msg);
            }
            else
            {
                switch (_msgType)
                {
                    case ServerMessageType.DocumentStateChanged:
                        var memberId = _msg.ReadUInt16();
                        var transform = DocTransform.Deserialize(_msg);

                        // The received transform was built on ParentStateIndex, so applying it
                        // produces the next state.
                        Document.LatestStateIndex = transform.ParentStateIndex + 1;
                        // The text before this transform is kept so remote carets can be mapped
                        // from it.
                        string prevRemoteDestState = Document.Content;
                        Document.Content = transform.Apply(Document.Content);

                        bool isMemberClient = memberId == ProjectPane.Client.MemberId;
                        if (!isMemberClient)
                        {
                            // Another member's change is rebased into our unacknowledged inflight
                            // and pending edits so they still apply on top of the new confirmed
                            // text.
                            if (this.mInflightTransform != null)
                            {
                                this.mInflightTransform.Transform(transform);
                            }
                            this.mPendingTransform.Transform(transform);
                        }
                        else
                        {
                            // Our own batch came back, so it is now part of Content; any pending
                            // ops are sent next, rebased onto the new state index.
                            this.mInflightTransform = null;

                            if (this.mPendingTransform.OpCount > 0)
                            {
                                mPendingTransform.ParentStateIndex = Document.LatestStateIndex;
                                ProjectPane.Client.MutateDocument(Document.Id, this.mPendingTransform);
                                this.mInflightTransform = this.mPendingTransform;
                            }

                            this.mPendingTransform = new DocTransform(this.Document.LatestStateIndex);
                        }

                        string currDestState = Document.Content;
                        if (this.mInflightTransform != null)
                        {
                            currDestState = this.mInflightTransform.Apply(currDestState);
                        }
                        // Selection is read before the content is replaced so it can be shifted by
                        // the remote transform afterwards.
                        int selectionStart = mOTTextEditor.GetSelectionStart();
                        int selectionEnd = mOTTextEditor.GetSelectionEnd();
                        this.mOTTextEditor.ReplaceContent(mPendingTransform.Apply(currDestState));

                        // Our own echo needs no caret shift, since those edits were already
                        // present locally.
                        if (!isMemberClient)
                        {
                            this.mOTTextEditor.TransformLocalCaret(selectionStart, selectionEnd, transform);
                        }
                        this.mOTTextEditor.TransformRemoteCarets(transform, prevRemoteDestState);

                        break;

                    default:
                        base.ApplyAssetMessage(_msgType, _msg);
                        break;
                }
            }
        }

        /// <summary>
        /// The Parent check keeps the spinner from being added twice.
        /// </summary>
        protected override void ShowSpinningWheel()
        {
            if (this.mSpinningWheel.Parent == null)
            {
                this.mSpinningWheel.Reset();
                this.mOTTextEditor.AddChild(this.mSpinningWheel);
            }
        }

        protected override void HideSpinningWheel()
        {
            if (this.mSpinningWheel.Parent != null)
            {
                this.mOTTextEditor.RemoveChild(this.mSpinningWheel);
            }
        }

        /// <summary>
        /// Sends only when nothing is in flight; pending is always sent as soon as inflight is
        /// empty, so the editor text then matches the confirmed state and the caret is valid at
        /// LatestStateIndex.
        /// </summary>
        private void SendCaretInformation(RichTextCaret _caret)
        {
            // Don't send caret information for past revisions.
            if (this.muiRevisionId == 65535 && this.Document != null && this.mInflightTransform == null && this.ProjectPane.Client.IsConnected)
            {
                ProjectPane.Client.UpdateAssetSubscriberCaret(this.Document.Id, Document.LatestStateIndex, _caret);
            }
        }

        private void UpdateDocumentCaret(ushort _memberId, int _caretStart, int _caretEnd, int _startTextBlockIndex, int _endTextBlockIndex)
        {
            this.mOTTextEditor.UpdateCaret(_memberId, _caretStart, _caretEnd, _startTextBlockIndex, _endTextBlockIndex);
        }

        /// <summary>
        /// The editor null check guards calls made before the constructor has created it.
        /// </summary>
        public override void ClearSubscriberList()
        {
            if (this.mOTTextEditor != null)
            {
                this.mOTTextEditor.ClearCarets();
            }
            base.ClearSubscriberList();
        }

        /// <summary>
        /// Remote carets are drawn only for other members, with a loaded document at the latest
        /// revision.
        /// </summary>
        protected override void AddSubscriber(AssetSubscriber _subscriber)
        {
            base.AddSubscriber(_subscriber);

            // Add a remote caret.
            if (_subscriber.MemberId != this.ProjectPane.Client.MemberId && this.Document != null && this.muiRevisionId == 65535)
            {
                mOTTextEditor.AddCaret(_subscriber.MemberId, ProjectPane.Project.MembersById[_subscriber.MemberId].Username, _subscriber.CaretStart, _subscriber.CaretEnd);
            }
        }

        public override void OnMemberUnsubscribed(ushort _uiMemberId)
        {
            base.OnMemberUnsubscribed(_uiMemberId);

            // Remove remote caret.
            if (_uiMemberId != this.ProjectPane.Client.MemberId && this.mOTTextEditor != null)
            {
                this.mOTTextEditor.RemoveCaret(_uiMemberId);
            }
        }
    }
}
