using System;
using System.Collections.Generic;
using CraftStudio.Panes;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using Lidgren.Network;

namespace CraftStudio.Project
{
    /// <summary>
    /// Relays one asset's room messages to a pane, queuing them until the asset data has arrived so
    /// they apply on top of it.
    /// </summary>
    abstract class AssetChannel
    {
        private bool mbHasReceivedAsset;
        private List<NetBuffer> mlPendingMessages;

        public AssetChannel(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
        {
            ProjectPane = _projectPane;
            AssetEntry = _assetEntry;
            mbHasReceivedAsset = false;
            mlPendingMessages = new List<NetBuffer>();
        }/* End of constructor */

        public ProjectPane ProjectPane
        {
            get;
            private set;
        }/* End of property ProjectPane */

        public ProjectAssetEntry AssetEntry
        {
            get;
            protected set;
        }/* End of property AssetEntry */

        public virtual bool CanEditAsset
        {
            get
            {
                // Editing needs a live connection, the project entry list and pane permission all
                // at once.
                return ProjectPane.Client.IsConnected
                    && ProjectPane.HasReceivedProjectEntryList
                    && ProjectPane.CanEditAssets;
            }/* End of getter CanEditAsset */
        }/* End of property CanEditAsset */

        public virtual void Subscribe()
        {
            // While disconnected nothing is subscribed or requested.
            if (ProjectPane.Client.IsConnected == false)
                return;
            ProjectPane.Client.SubscribeToRoom(MessageRoomType.Asset, AssetEntry.Id);
            RequestCurrentAsset();
        }/* End of function Subscribe */

        public virtual void Unsubscribe()
        {
            if (ProjectPane.Client.IsConnected == true)
                ProjectPane.Client.UnsubscribeFromRoom(MessageRoomType.Asset, AssetEntry.Id);
            // A later Subscribe must wait for fresh asset data before applying messages again.
            mbHasReceivedAsset = false;
        }/* End of function Unsubscribe */

        protected void RequestCurrentAsset()
        {
            ProjectPane.Client.DownloadAsset(AssetEntry.Id,
                                             null,
                                             OnAssetDataReceived,
                                             null);
            // Messages queued before this request are superseded by the data it brings back. The
            // cleared flag queues later ones until it arrives.
            mlPendingMessages.Clear();
            mbHasReceivedAsset = false;
        }/* End of function RequestCurrentAsset */

        public virtual void OnAssetDataReceived(ushort _uiAssetId,
                                                ushort _uiRevisionId,
                                                byte[] _data,
                                                ushort _uiTicketId)
        {
            // Apply any pending messages.
            mbHasReceivedAsset = true;
            // Queued messages replay in arrival order.
            foreach (NetBuffer msg in mlPendingMessages)
            {
                // Each copy holds the whole buffer, so reading restarts at the type byte.
                msg.Position = 0;
                ServerMessageType type = (ServerMessageType) msg.ReadByte();
                // The asset id follows the type byte and is skipped here.
                msg.ReadUInt16(); /* Discard _uiAssetId */
                ApplyAssetMessage(type, msg);
                // A ForceAssetReload clears the list inside the loop. Returning here avoids
                // advancing the enumerator over a changed list, which would throw.
                if (mbHasReceivedAsset == false)
                    return; /* A reload was requested: the new asset data holds the rest */
            }/* End of loop */
            mlPendingMessages.Clear();
        }/* End of function OnAssetDataReceived */

        public void OnAssetMessageReceived(ServerMessageType _msgType,
                                           NetIncomingMessage _msg)
        {
            // Chat doesn't depend on asset state, so it is applied even before the data arrives.
            if (mbHasReceivedAsset == true || _msgType == ServerMessageType.ChatMessage)
            {
                ApplyAssetMessage(_msgType, _msg);
                return;
            }
            NetBuffer copyMsg = new NetBuffer();
            // The bytes are cloned so the queued copy doesn't share the incoming message's buffer.
            copyMsg.Data = (byte[]) _msg.PeekDataBuffer().Clone();
            mlPendingMessages.Add(copyMsg);
        }/* End of function OnAssetMessageReceived */

        public virtual void ApplyAssetMessage(ServerMessageType _msgType,
                                              NetBuffer _msg)
        {
            switch (_msgType)
            {
                case ServerMessageType.ForceAssetReload:
                    RequestCurrentAsset();
                    break;
            }/* End of switch (_msgType) */
        }/* End of function ApplyAssetMessage */

        public virtual void OnMemberSubscribed(AssetSubscriber _subscriber)
        {
            /* Do nothing */
        }/* End of function OnMemberSubscribed */

        public virtual void OnMemberUnsubscribed(ushort _uiMemberId)
        {
            /* Do nothing */
        }/* End of function OnMemberUnsubscribed */

        public virtual void OnSubscriberListReceived(ICollection<AssetSubscriber> _lSubscribers)
        {
            /* Do nothing */
        }/* End of function OnSubscriberListReceived */

        public virtual void ClearSubscriberList()
        {
            /* Do nothing */
        }/* End of function ClearSubscriberList */

        public abstract void OnAssetRevisionCreated(ushort _uiRevisionId,
                                                    String _strRevisionName);
    }
}
