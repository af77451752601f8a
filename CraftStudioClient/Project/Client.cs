using Ionic.Zip;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.Project;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using static CraftStudioCommon.ProjectData.Components.Camera;
using static CraftStudioCommon.ProjectData.Components.Physics;
using CraftStudioCommon.Serialization;
using CraftStudioMasterCommon;
using NuclearOT;
using NuclearWinter.UI;

namespace CraftStudio.Project
{
    /// <summary>
    /// One instance can be reused across connections: Connect builds a fresh NetClient and resets
    /// the introduction state, while Disconnect and Reset clear everything tied to the previous
    /// connection instead of replacing the collections.
    /// </summary>
    class Client : IAssetDataProvider
    {
        /// <summary>
        /// Update adds each frame's _fElapsedTime to mfIntroductionTimer and compares it against
        /// this value, so after 1.0 of those time units without a matching NatIntroductionSuccess
        /// the client stops waiting and connects directly to the resolved endpoint.
        /// </summary>
        private const float            sfIntroductionTimeout = 1.0f;
        /// <summary>
        /// Upload headers from UploadAsset and the chunks sent by Update share this sequence
        /// channel, so with ReliableOrdered delivery the header always reaches the server before
        /// the chunks, and the chunks arrive in order. Update also queries this channel's send
        /// window to pace the chunks.
        /// </summary>
        public const int               StreamingChannelIndex = 1;
        /// <summary>
        /// Chat goes on its own sequence channel, so chat text is ordered only against other chat
        /// and is not held back behind traffic on the default channel or the streaming channel.
        /// </summary>
        public const int               ChatChannelIndex = 2;
        /// <summary>
        /// Both id counters in this class advance modulo 65535, so they produce only 0 to 65534 and
        /// never issue this value.
        /// </summary>
        public const ushort            InvalidTicketId = 65535;

        /// <summary>
        /// Called from Pump with true when an AuthenticationRequest data message carries a nonzero
        /// byte and false when it carries zero; it is skipped while null.
        /// </summary>
        public Action<bool>            ConnectedHandler;
        /// <summary>
        /// The string is the reason shown to the user. The flag is false for hostname or resolution
        /// failures raised by Connect, true for authentication failures raised after the connection
        /// was established, and mbWasConnected for a network-level disconnect.
        /// </summary>
        public Action<string,bool>     DisconnectedHandler;
        /// <summary>
        /// Pump calls this without a null check for most data messages, so it has to be set before
        /// any project traffic arrives.
        /// </summary>
        public IProjectHandler         ProjectHandler;

        /// <summary>
        /// Set by QueryProjectList and stay registered until it is called again. While one of these
        /// handlers is null, Pump skips the matching message without reading its payload.
        /// </summary>
        private Action<List<LiveProjectListEntry>>      mProjectListHandler;
        private Action<LiveProjectListEntry>            mProjectListEntryAddedHandler;
        private Action<Guid>                            mProjectListEntryRemovedHandler;
        /// <summary>
        /// Set by GetTemplateList; while null, ProjectTemplateList messages are ignored.
        /// </summary>
        private Action<List<string>>                    mProjectTemplateListHandler;

        /// <summary>
        /// Null before the first Connect and after Disconnect. Pump re-checks it inside its loop
        /// and after several callbacks, because any handler it invokes may call Disconnect and null
        /// it mid-loop.
        /// </summary>
        private NetClient                               mClient;
        /// <summary>
        /// A new GUID string for each introduction attempt. Only a NatIntroductionSuccess carrying
        /// this exact token triggers a connect, and it is set back to null once used or once Update
        /// times out, so a late or foreign introduction cannot start a second connection.
        /// </summary>
        private string                                  mstrNatIntroductionToken;
        /// <summary>
        /// The endpoint resolved in Connect, kept so Update can fall back to a direct connection
        /// when the introduction times out.
        /// </summary>
        private IPEndPoint                              mExternalServerEndPoint;
        /// <summary>
        /// True between the master client confirming that the server is registered and either the
        /// introduction arriving or the timeout expiring; while true, Update advances
        /// mfIntroductionTimer.
        /// </summary>
        private bool                                    mbWaitingForIntroduction;
        private float                                   mfIntroductionTimer;
        /// <summary>
        /// The address the server reports about itself in its hail when it wants an authentication
        /// key; null until then and reset on each Connect.
        /// </summary>
        private IPAddress                               mServerIpAddress;

        /// <summary>
        /// Next id handed out by GetNextDownloadId; it keys maAssetDownloads and is sent to the
        /// server so its download replies can be matched.
        /// </summary>
        private ushort                                  muiNextDownloadId;
        /// <summary>
        /// Next id handed out by GetNextMapChannelId; it keys maMapChunkDataChannels and is echoed
        /// back in MapStreamingChunks messages.
        /// </summary>
        private ushort                                  muiNextMapChannelId;
        /// <summary>
        /// Holds one callback per outstanding request, keyed by the ushort ticket written into the
        /// request. Pump consumes a ticket when the matching reply arrives, so each callback runs
        /// at most once; Disconnect clears any that are still pending without calling them.
        /// </summary>
        private TicketDispenser                         mTicketDispenser;
        /// <summary>
        /// Pending downloads keyed by download id. An entry is removed when its data completes,
        /// when the server closes the ticket, when CancelAssetDownload is called, or on Disconnect;
        /// packs for an id that is no longer here are ignored.
        /// </summary>
        private Dictionary<ushort, AssetDownload>       maAssetDownloads;

        /// <summary>
        /// Uploads waiting to stream, first in first out. Update writes chunks only from the head,
        /// so one upload finishes before the next one starts.
        /// </summary>
        private Queue<AssetUpload>                      mlAssetUploads;

        /// <summary>
        /// Chunk callbacks per map streaming channel. They are registered in
        /// CreateMapStreamingChannel before the request is sent and removed by
        /// CancelMapStreamingChannel or Disconnect; chunks for unknown channels are dropped.
        /// </summary>
        private Dictionary<ushort, Action<IntVector3,byte[],uint>>  maMapChunkDataChannels;
        
        /// <summary>
        /// A generation counter. Each asynchronous callback captures its value when it is created
        /// and returns early if Disconnect has bumped it since, so results from a previous attempt
        /// cannot act on a newer connection.
        /// </summary>
        private uint muiActiveConnectionTicket;
        /// <summary>
        /// Set once the connection reaches Connected and reported with a network disconnect, so the
        /// handler can tell a dropped session from a failed attempt. Connect and Reset clear it;
        /// Disconnect alone keeps it.
        /// </summary>
        private bool mbWasConnected;

        /// <summary>
        /// True only while a NetClient exists and its server connection is established. The map
        /// streaming update and cancel methods use it to avoid touching a missing connection.
        /// </summary>
        public  bool            IsConnected     { get { return mClient != null && mClient.ConnectionStatus == NetConnectionStatus.Connected; } }
        /// <summary>
        /// True when no NetClient exists or the existing one has stopped running, for example after
        /// Shutdown has finished.
        /// </summary>
        public  bool            IsStopped       { get { return mClient == null || mClient.Status == NetPeerStatus.NotRunning; } }
        /// <summary>
        /// The member id the server assigns in ProjectMembershipSuccess; it keeps its last value
        /// until the next such message.
        /// </summary>
        public  ushort          MemberId        { get; private set; }
        public  CraftStudioClient     Game            { get; private set; }
        /// <summary>
        /// Stored from Connect. Hostname and Port also build the ProjectAddress of every listed
        /// project, and Port combines with the server-reported address to form the endpoint sent to
        /// the master client for authentication.
        /// </summary>
        public  string          Hostname        { get; private set; }
        public  int             Port            { get; private set; }
        /// <summary>
        /// Prefers the address the server reported about itself in its hail, falling back to the
        /// hostname the user typed; for example, it gives the server-reported address even when
        /// Connect was given a host name.
        /// </summary>
        public  string          PublicHostname  { get { return (mServerIpAddress != null ? mServerIpAddress.ToString() : Hostname); } }
        

        /// <summary>
        /// Creates the bookkeeping collections once for the lifetime of the instance; Disconnect
        /// clears them rather than replacing them. No network object exists until Connect is
        /// called.
        /// </summary>
        public Client(IProjectHandler _projectHandler, CraftStudioClient _game)
        {
            ProjectHandler = _projectHandler;
            Game = _game;

            mTicketDispenser = new TicketDispenser();
            maAssetDownloads = new Dictionary<ushort,AssetDownload>();

            mlAssetUploads = new Queue<AssetUpload>();

            maMapChunkDataChannels = new Dictionary<ushort,Action<IntVector3,byte[],uint>>();
        }

        /// <summary>
        /// Returns the current counter and advances it modulo 65535, so ids run from 0 to 65534 and
        /// wrap: after 65534 is returned, the counter becomes (65534 + 1) % 65535 = 0. A download
        /// still pending after a full wrap would have its entry overwritten by the indexer
        /// assignment in DownloadAsset.
        /// </summary>
        private ushort GetNextDownloadId()
        {
            ushort uiId = muiNextDownloadId;
            muiNextDownloadId = (ushort)((muiNextDownloadId + 1) % 65535);
            return uiId;
        }

        /// <summary>
        /// Same scheme as GetNextDownloadId with its own counter, so map channel ids and download
        /// ids are independent sequences, each in the range 0 to 65534.
        /// </summary>
        private ushort GetNextMapChannelId()
        {
            ushort uiId = muiNextMapChannelId;
            muiNextMapChannelId = (ushort)((muiNextMapChannelId + 1) % 65535);
            return uiId;
        }

        /// <summary>
        /// Starts a connection attempt without blocking: name resolution and the optional
        /// master-server introduction complete through callbacks, and the actual Lidgren connect
        /// happens in one of those callbacks, in Update after the introduction timeout, or in Pump
        /// when the introduction arrives. Failures are reported through DisconnectedHandler with
        /// false as the second argument.
        /// </summary>
        public void Connect(string _strHostname, int _iPort, Guid? _projectGuid = null)
        {
            // Cleared first so that a failure anywhere in this attempt reports that no connection
            // was established.
            mbWasConnected = false;

            mstrNatIntroductionToken = null;
            mbWaitingForIntroduction = false;
            mExternalServerEndPoint = null;

            Hostname = _strHostname;
            Port = _iPort;
            mServerIpAddress = null;

            // Lidgren only accepts a connection when both peers use the same application
            // identifier, so this string has to match the server's configuration.
            NetPeerConfiguration config = new NetPeerConfiguration("CraftStudio");
            // Lidgren leaves these message types disabled by default; without
            // NatIntroductionSuccess the introduction handling in Pump would never see its
            // message.
            config.EnableMessageType(NetIncomingMessageType.DiscoveryResponse);
            config.EnableMessageType(NetIncomingMessageType.NatIntroductionSuccess);
            mClient = new NetClient(config);
            // The peer has to be started before CreateMessage is used and before mClient.Port is
            // read for the introduction request.
            mClient.Start();
            
            // Captures the current generation. If Disconnect runs before the callbacks below fire,
            // the captured value no longer matches and they return without touching the new state.
            uint uiConnectionTicket = muiActiveConnectionTicket;

            // The catch covers a synchronous throw from ResolveAsync and reports it the same way
            // as an unresolvable name.
            try
            {
                NetUtility.ResolveAsync(_strHostname, _iPort, (_serverEndPoint) =>
                {
                    // Resolution may finish after the user has disconnected or started another
                    // attempt; a stale result must not send a connect on the current NetClient.
                    if (uiConnectionTicket != muiActiveConnectionTicket)
                        return;

                    // A null endpoint means the name did not resolve; the attempt ends here, and
                    // the NetClient stays started but unconnected until Disconnect.
                    if (_serverEndPoint == null)
                    {
                        if (DisconnectedHandler != null)
                            DisconnectedHandler("Invalid hostname", false);

                        return;
                    }

                    // The greeting is a single ushort hail value. The same value is written in
                    // Update's timeout fallback and in the NAT introduction path, so every route
                    // to the server sends an identical hail; changing it here means changing it in
                    // all three places.
                    NetOutgoingMessage greetingsMsg = mClient.CreateMessage();
                    greetingsMsg.Write((ushort)62);

                    // In offline mode there is no master server to broker an introduction, so the
                    // client connects straight to the resolved endpoint.
                    if (!Game.MasterClient.OfflineMode)
                    {
                        // A fresh token per attempt lets Pump tell this attempt's introduction
                        // apart from any other introduction message that arrives.
                        mstrNatIntroductionToken = Guid.NewGuid().ToString();
                        mExternalServerEndPoint = _serverEndPoint;

                        // Sends the local port of the just-started NetClient so the master server
                        // can introduce this client to the game server. The callback reports
                        // whether the server is registered with the master.
                        Game.MasterClient.RequestServerIntroduction(_serverEndPoint, _projectGuid, mClient.Port, mstrNatIntroductionToken, (_bServerFound) =>
                        {
                            if (uiConnectionTicket != muiActiveConnectionTicket)
                                return;

                            if (!_bServerFound)
                            {
                                // The server isn't registered on the master server, just connect to it normally
                                mClient.Connect(_serverEndPoint, greetingsMsg);
                                return;
                            }

                            // Otherwise, wait from the introduction to happen
                            mbWaitingForIntroduction = true;
                            // Restarts the timer at the moment the master replied, so the timeout
                            // in Update measures only the wait for the introduction itself.
                            mfIntroductionTimer = 0f;
                        });
                    }
                    else
                    {
                        // Offline path: connect directly, carrying the same greeting as the other
                        // paths.
                        mClient.Connect(_serverEndPoint, greetingsMsg);
                    }
                },
                (_e) =>
                {
                    // The resolution error is reported with the exception's message, but only if
                    // this attempt is still the current one.
                    if (uiConnectionTicket != muiActiveConnectionTicket)
                        return;

                    if (DisconnectedHandler != null)
                        DisconnectedHandler(_e.Message, false);
                });
            }
            catch
            {
                // Reached only when ResolveAsync throws before scheduling its callbacks; the
                // attempt is reported as a bad hostname.
                if (DisconnectedHandler != null)
                    DisconnectedHandler("Invalid hostname", false);
            }
        }

        /// <summary>
        /// Tears down the connection and every piece of state tied to it. The order matters:
        /// bumping the generation first means that any callback from the master client or the
        /// resolver arriving later sees a mismatch and does nothing. Pending tickets, uploads,
        /// downloads and streaming channels are dropped without their callbacks being invoked.
        /// Calling this twice is harmless because mClient is checked for null.
        /// </summary>
        public void Disconnect()
        {
            mstrNatIntroductionToken = null;
            mbWaitingForIntroduction = false;
            mExternalServerEndPoint = null;
            muiActiveConnectionTicket++;

            if (mClient != null)
            {
                // Shutdown sends an empty reason string; afterwards the field is nulled so Pump's
                // loop and the null checks after callbacks stop processing.
                mClient.Shutdown("");
                mClient = null;
            }
            mTicketDispenser.Clear();
            mlAssetUploads.Clear();
            maAssetDownloads.Clear();
            maMapChunkDataChannels.Clear();
        }

        /// <summary>
        /// Same as Disconnect, but also clears mbWasConnected, so nothing from the previous session
        /// is carried forward.
        /// </summary>
        public void Reset()
        {
            Disconnect();
            mbWasConnected = false;
        }

        /// <summary>
        /// Drives the client once per frame. The order is: the introduction timeout check, then at
        /// most one upload chunk, then draining incoming messages. Nothing happens before Connect
        /// has been called or after Disconnect.
        /// </summary>
        public void Update(float _fElapsedTime)
        {
            if (mClient == null)
                return;

            // Only counts while waiting for an introduction that the master server promised; with
            // a 1.0 timeout and frames of 0.25, the fallback connect runs on the fourth call.
            if (mbWaitingForIntroduction)
            {
                mfIntroductionTimer += _fElapsedTime;

                if (mfIntroductionTimer >= sfIntroductionTimeout)
                {
                    mbWaitingForIntroduction = false;
                    // Clearing the token before connecting means an introduction that arrives late
                    // is ignored by Pump instead of starting a second connect.
                    mstrNatIntroductionToken = null;

                    NetOutgoingMessage greetingsMsg = mClient.CreateMessage();
                    greetingsMsg.Write((ushort)62);
                    // Falls back to the endpoint resolved in Connect, carrying the same greeting
                    // value.
                    mClient.Connect(mExternalServerEndPoint, greetingsMsg);
                }
            }

            if (mlAssetUploads.Count > 0)
            {
                int iQueueSize;
                int iWindowSize;

                // GetSendQueueInfo reports how many messages wait in the channel's send queue and
                // how much of its reliable window is still free. Chunks are only sent while the
                // window has room, so a large upload cannot flood the queue; at most one chunk
                // goes out per frame.
                mClient.ServerConnection.GetSendQueueInfo(NetDeliveryMethod.ReliableOrdered, StreamingChannelIndex, out iQueueSize, out iWindowSize);
                if (iWindowSize > 0)
                {
                    // Each chunk is sized to fit one transmission unit minus 20 bytes of headroom.
                    // For example, with an MTU of 1408 a chunk carries up to 1388 data bytes.
                    int iMaxChunkDataSize = mClient.ServerConnection.Peer.Configuration.MaximumTransmissionUnit - 20;

                    // The 3 extra bytes of capacity leave room for the fields
                    // WriteNextChunkMessage writes before the data; capacity is only a starting
                    // size for the buffer.
                    NetOutgoingMessage msg = mClient.CreateMessage(3 + iMaxChunkDataSize);
                    AssetUpload upload = mlAssetUploads.Peek();

                    // WriteNextChunkMessage fills the message with the next part of the head
                    // upload and returns true when that was the last part, which is when the
                    // upload leaves the queue. The message is sent in both cases, so the final
                    // chunk is not lost.
                    if (upload.WriteNextChunkMessage(msg, iMaxChunkDataSize))
                        mlAssetUploads.Dequeue();

                    mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, StreamingChannelIndex);
                }
            }

            // Incoming messages are processed after the outgoing work, so replies that trigger new
            // requests within this frame are handled in the same call.
            Pump();
        }

        /// <summary>
        /// Drains every queued incoming message and dispatches it by Lidgren message type, then by
        /// the server's type byte for data messages. Any handler may call Disconnect, so the loop
        /// re-checks mClient each iteration and returns early after callbacks that can tear down
        /// the connection.
        /// </summary>
        private void Pump()
        {
            // A NetClient that is not running, for example after Shutdown has started, has nothing
            // useful to read.
            if (mClient.Status != NetPeerStatus.Running)
                return;

            NetIncomingMessage im;

            // Checking mClient before each read ends the loop as soon as a handler has
            // disconnected, instead of reading from a discarded client.
            while (mClient != null && (im = mClient.ReadMessage()) != null)
            {
                // handle incoming message
                switch (im.MessageType)
                {
                    case NetIncomingMessageType.StatusChanged:
                        // For StatusChanged messages, Lidgren puts the new status in the first
                        // byte and a reason string after it.
                        NetConnectionStatus status = (NetConnectionStatus)im.ReadByte();
                        switch (status)
                        {
                            case NetConnectionStatus.Connected:
                                // Recorded before any authentication step, so a disconnect after
                                // this point reports that the connection had been established.
                                mbWasConnected = true;

                                // The server's hail layout: a boolean for "authentication key
                                // required", padding to the next byte boundary, then, only when
                                // the boolean is true, the server's public address and a token
                                // string.
                                bool bAuthKeyRequired = im.SenderConnection.RemoteHailMessage.ReadBoolean();
                                // The boolean takes one bit; strings are read from a byte
                                // boundary, so the padding bits must be skipped before ReadString
                                // or it would read misaligned data.
                                im.SenderConnection.RemoteHailMessage.ReadPadBits();
                                if (bAuthKeyRequired)
                                {
                                    // The server wants an authentication key from the master server
                                    string strServerIpAddress = im.SenderConnection.RemoteHailMessage.ReadString();
                                    string strServerToken = im.SenderConnection.RemoteHailMessage.ReadString();

                                    IPAddress serverIpAddress;
                                    // An address that does not parse ends the session immediately,
                                    // since the master server request needs an IPEndPoint.
                                    if (IPAddress.TryParse(strServerIpAddress, out serverIpAddress))
                                    {
                                        // Stored so PublicHostname reports the server's own view
                                        // of its address from now on.
                                        mServerIpAddress = serverIpAddress;
                                        // Captured so the authentication key callback can detect a
                                        // Disconnect or reconnect that happened while the master
                                        // server was answering.
                                        uint uiConnectionTicket = muiActiveConnectionTicket;

                                        // The key can only come from the master server, so in
                                        // offline mode the session cannot proceed and is closed
                                        // with a message asking the user to go online.
                                        if (Game.MasterClient.OfflineMode)
                                        {
                                            Disconnect();
                                            if (DisconnectedHandler != null)
                                                DisconnectedHandler(i18n.Common.ServerAuthMustGoOnline, true);
                                            return;
                                        }

                                        // Asks the master server for a key for this server's
                                        // address and the port used in Connect, presenting the
                                        // token the server supplied.
                                        Game.MasterClient.GetAuthenticationKey(new IPEndPoint(serverIpAddress, Port), strServerToken, (_strAuthKey) =>
                                        {
                                            // A stale reply is ignored entirely; otherwise it
                                            // would write to a NetClient that was shut down or
                                            // belongs to a newer attempt.
                                            if (uiConnectionTicket != muiActiveConnectionTicket)
                                                return;

                                            // A null key means the master server refused or
                                            // failed; the session is closed and reported with true
                                            // because the connection had been established.
                                            if (_strAuthKey == null)
                                            {
                                                Disconnect();
                                                if (DisconnectedHandler != null)
                                                    DisconnectedHandler(i18n.Common.CouldNotGetAuthKeyFromMasterServer, true);
                                                return;
                                            }

                                            // The capacity counts one byte per character plus
                                            // length prefixes as a size estimate; the message
                                            // buffer grows if the actual encoding is longer.
                                            NetOutgoingMessage authMsg = mClient.CreateMessage(1 + Game.Authentication.Username.Length + 1 + (1 + _strAuthKey.Length));
                                            // Field order is username, account type byte, key; the
                                            // server reads them in this order.
                                            authMsg.Write(Game.Authentication.Username);
                                            authMsg.Write((byte)Game.Authentication.AccountType);
                                            authMsg.Write(_strAuthKey);
                                            mClient.SendMessage(authMsg, NetDeliveryMethod.ReliableOrdered);
                                        });
                                    }
                                    else
                                    {
                                        Disconnect();
                                        if (DisconnectedHandler != null)
                                            DisconnectedHandler("Could not parse server-supplied IP address for authentication", true);
                                        return;
                                    }
                                }
                                else
                                {
                                    // Without an authentication key the login message is just the
                                    // username and the account type byte, in that order.
                                    NetOutgoingMessage msg = mClient.CreateMessage();
                                    msg.Write(Game.Authentication.Username);
                                    msg.Write((byte)Game.Authentication.AccountType);
                                    mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
                                }
                                break;
                            case NetConnectionStatus.Disconnected:
                                // The reason string that Lidgren puts after the status byte.
                                string strClosedMsg = im.ReadString();
                                if (DisconnectedHandler != null)
                                {
                                    // mbWasConnected is false when the attempt never reached
                                    // Connected, for example when the server refused the
                                    // connection.
                                    DisconnectedHandler(strClosedMsg, mbWasConnected);

                                    // If the handler disconnected or reset this client, the loop
                                    // must stop here; the return also skips Recycle because the
                                    // client is gone.
                                    if (mClient == null)
                                        return;
                                }
                                break;
                        }
                        break;
                    case NetIncomingMessageType.NatIntroductionSuccess:
                        // An introduction carries back the token passed to the master server in
                        // Connect.
                        string strIntroductionToken = im.ReadString();
                        // Connects only for the current attempt's token and only while not already
                        // connected or connecting, so a duplicate introduction or one that arrives
                        // after the timeout fallback is ignored.
                        if (mstrNatIntroductionToken != null && strIntroductionToken == mstrNatIntroductionToken && mClient.ConnectionStatus == NetConnectionStatus.Disconnected)
                        {
                            mstrNatIntroductionToken = null;
                            mbWaitingForIntroduction = false;

                            // Now, connect
                            NetOutgoingMessage greetingsMsg = mClient.CreateMessage();
                            greetingsMsg.Write((ushort)62);
                            // Uses the endpoint the introduction arrived from rather than the
                            // resolved one, because that is the address the introduction opened.
                            mClient.Connect(im.SenderEndPoint, greetingsMsg);
                        }
                        break;
                    case NetIncomingMessageType.Data:
                        ServerMessageType messageType;

                        try
                        {
                            // The first byte of every data message selects the handler; a message
                            // too short to hold it throws here.
                            messageType = (ServerMessageType)im.ReadByte();
                        }
                        catch
                        {
                            // An empty or truncated message is dropped; this break leaves the
                            // outer switch and the message is still recycled.
                            break;
                        }

                        switch (messageType)
                        {
                            case ServerMessageType.AuthenticationRequest:
                                {
                                    // Any nonzero byte counts as true.
                                    bool bConnected = im.ReadByte() != 0;
                                    if (ConnectedHandler != null)
                                        ConnectedHandler(bConnected);
                                }
                                break;
                            case ServerMessageType.ProjectList:
                                if (mProjectListHandler != null)
                                {
                                    // The count is a single byte, so one ProjectList message
                                    // carries at most 255 entries.
                                    byte iProjectsCount = im.ReadByte();
                                    List<LiveProjectListEntry> lProjectEntry = new List<LiveProjectListEntry>();
                                    for (int iProjectIndex = 0; iProjectIndex < iProjectsCount; iProjectIndex++)
                                    {
                                        // C# evaluates arguments left to right, so the reads
                                        // happen in wire order: 16-byte GUID, type byte, then two
                                        // strings, followed by the policy byte and the two ushort
                                        // counts. Every entry gets this connection's Hostname and
                                        // Port in its address.
                                        LiveProjectListEntry projectListEntry = new LiveProjectListEntry(new ProjectAddress(Hostname, Port, new Guid(im.ReadBytes(16))), (ProjectType)im.ReadByte(), im.ReadString(), im.ReadString());
                                        projectListEntry.MembershipPolicy = (ProjectMembershipPolicy)im.ReadByte();
                                        projectListEntry.OnlineMemberCount = im.ReadUInt16();
                                        projectListEntry.MemberCount = im.ReadUInt16();

                                        lProjectEntry.Add(projectListEntry);
                                    }

                                    // The handler receives the whole list at once, after every
                                    // entry has been read.
                                    mProjectListHandler(lProjectEntry);
                                }
                                break;
                            case ServerMessageType.ProjectTemplateList:
                                if (mProjectTemplateListHandler != null)
                                {
                                    // One byte of count followed by that many strings; for
                                    // example, a count byte of 2 followed by two strings yields a
                                    // two-item list.
                                    byte iTemplatesCount = im.ReadByte();
                                    List<string> lTemplates = new List<string>();
                                    for (int iTemplateIndex = 0; iTemplateIndex < iTemplatesCount; iTemplateIndex++)
                                        lTemplates.Add(im.ReadString());

                                    mProjectTemplateListHandler(lTemplates);
                                }
                                break;
                            case ServerMessageType.ProjectAdded:
                                if (mProjectListEntryAddedHandler != null)
                                {
                                    // Same entry layout as in ProjectList, read for a single
                                    // project that the server has just announced.
                                    LiveProjectListEntry projectListEntry = new LiveProjectListEntry(
                                       new ProjectAddress(Hostname, Port, new System.Guid(im.ReadBytes(16))), (ProjectType)im.ReadByte(), im.ReadString(), im.ReadString());
                                    projectListEntry.MembershipPolicy = (ProjectMembershipPolicy)im.ReadByte();
                                    projectListEntry.OnlineMemberCount = im.ReadUInt16();
                                    projectListEntry.MemberCount = im.ReadUInt16();

                                    mProjectListEntryAddedHandler(projectListEntry);
                                }
                                break;
                            case ServerMessageType.CreateProject:
                                {
                                    // The ticket id comes first so the reply can be matched to the
                                    // callback stored by CreateProject.
                                    ushort uiTicketId = im.ReadUInt16();
                                    Guid projectGuid = new Guid(im.ReadBytes(16));

                                    Action<ushort, Guid> callback;
                                    // TryConsumeTicket removes the ticket, so a second reply with
                                    // the same id finds nothing and is ignored.
                                    if (mTicketDispenser.TryConsumeTicket(uiTicketId, out callback))
                                    {
                                        callback(uiTicketId, projectGuid);

                                        // The callback may open the new project and fail, which
                                        // can disconnect this client; reading further from a
                                        // discarded client is avoided by returning.
                                        if (mClient == null)
                                            return; // If we've been disconnected from successfully opening this project (because the project doesn't exist), stop here
                                    }
                                    break;
                                }
                            case ServerMessageType.ProjectRemoved:
                                if (mProjectListEntryRemovedHandler != null)
                                {
                                    // The payload is only the removed project's 16-byte GUID.
                                    mProjectListEntryRemovedHandler(new Guid(im.ReadBytes(16)));
                                }
                                break;
                            case ServerMessageType.OpenProject:
                                // The handler receives the message positioned just after the type
                                // byte and reads the metadata itself.
                                ProjectHandler.OnProjectMetadataReceived(im);
                                break;
                            case ServerMessageType.SetProjectType:
                                {
                                    // Each of the project setting messages below carries exactly
                                    // one value after the type byte and is forwarded to the
                                    // matching handler method.
                                    ProjectType type = (ProjectType)im.ReadByte();
                                    ProjectHandler.OnProjectTypeChanged(type);
                                    break;
                                }
                            case ServerMessageType.SetProjectName:
                                {
                                    string strName = im.ReadString();
                                    ProjectHandler.OnProjectNameChanged(strName);
                                    break;
                                }
                            case ServerMessageType.SetProjectStartupScene:
                                {
                                    ushort iSceneId = im.ReadUInt16();
                                    ProjectHandler.OnProjectStartupSceneChanged(iSceneId);
                                    break;
                                }
                            case ServerMessageType.SetProjectScriptAPIVersion:
                                {
                                    ushort uiScriptAPIVersion = im.ReadUInt16();
                                    ProjectHandler.OnProjectScriptAPIVersionChanged(uiScriptAPIVersion);
                                    break;
                                }
                            case ServerMessageType.SetProjectMembershipPolicy:
                                {
                                    ProjectMembershipPolicy policy = (ProjectMembershipPolicy)im.ReadByte();
                                    ProjectHandler.OnProjectMembershipPolicyChanged(policy);
                                    break;
                                }
                            case ServerMessageType.SetProjectDefaultMemberRole:
                                {
                                    ProjectMember.MemberRole role = (ProjectMember.MemberRole)im.ReadByte();
                                    ProjectHandler.OnProjectDefaultMemberRoleChanged(role);
                                    break;
                                }
                            case ServerMessageType.SetProjectDescription:
                                {
                                    string strDescription = im.ReadString();
                                    ProjectHandler.OnProjectDescriptionChanged(strDescription);
                                    break;
                                }
                            case ServerMessageType.SetProjectWhiteboard:
                                {
                                    // Everything after the one type byte is the whiteboard data;
                                    // for a 120-byte message the handler gets 119 bytes.
                                    byte[] whiteboardData = im.ReadBytes(im.LengthBytes - 1);
                                    ProjectHandler.OnProjectWhiteboardReceived(whiteboardData);
                                    break;
                                }
                            case ServerMessageType.MutateProjectWhiteboard:
                                {
                                    // The server's latest whiteboard version comes before the
                                    // transform, so the handler can rebase local edits made
                                    // against an older version.
                                    ushort iLatestServerVersion = im.ReadUInt16();
                                    DocTransform transform = DocTransform.Deserialize(im);

                                    ProjectHandler.OnProjectWhiteboardMutated(iLatestServerVersion, transform);
                                    break;
                                }
                            case ServerMessageType.GameControlsList:
                                {
                                    List<GameControl> lControls = new List<GameControl>();
                                    // Unlike the project list, the count here is a ushort, so up
                                    // to 65535 controls fit in one message.
                                    ushort uiControlsCount = im.ReadUInt16();
                                    for (int iControlIndex = 0; iControlIndex < uiControlsCount; iControlIndex++)
                                    {
                                        // Each control is deserialized with format version 1;
                                        // GameControlAdded uses the same version, so both must
                                        // change together.
                                        lControls.Add(GameControl.Deserialize(im, (ushort)1));
                                    }
                                    ProjectHandler.OnGameControlsListReceived(lControls);
                                    break;
                                }
                            case ServerMessageType.GameControlAdded:
                                {
                                    GameControl control = GameControl.Deserialize(im, (ushort)1);
                                    ProjectHandler.OnGameControlAdded(control);
                                    break;
                                }
                            case ServerMessageType.GameControlRemoved:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    ProjectHandler.OnGameControlRemoved(uiGameControlId);
                                    break;
                                }
                            case ServerMessageType.GameControlOrderSet:
                                {
                                    // Carries the control id and its new position in the list.
                                    ushort uiGameControlId = im.ReadUInt16();
                                    ushort uiGameControlIndex = im.ReadUInt16();
                                    ProjectHandler.OnGameControlReordered(uiGameControlId, uiGameControlIndex);
                                    break;
                                }
                            case ServerMessageType.GameControlNameSet:
                                {
                                    ushort uiControlId = im.ReadUInt16();
                                    string strName = im.ReadString();
                                    ProjectHandler.OnGameControlNameUpdated(uiControlId, strName);
                                    break;
                                }
                            case ServerMessageType.GameControlTypeSet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    GameControl.ControlType type = (GameControl.ControlType)im.ReadByte();
                                    ProjectHandler.OnGameControlTypeUpdated(uiGameControlId, type);
                                    break;
                                }
                            case ServerMessageType.GameControlSourceSet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    GameControl.ControlSource source = (GameControl.ControlSource)im.ReadByte();
                                    ProjectHandler.OnGameControlSourceUpdated(uiGameControlId, source);
                                    break;
                                }
                            case ServerMessageType.GameControlKeySet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    bool bPositive = im.ReadBoolean();
                                    // Keys is read from a single byte, matching SetGameControlKey,
                                    // which writes (byte)_key.
                                    Keys key = (Keys)im.ReadByte();
                                    ProjectHandler.OnGameControlKeyUpdated(uiGameControlId, bPositive, key);
                                    break;
                                }
                            case ServerMessageType.GameControlJoystickButtonIndexSet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    bool bPositive = im.ReadBoolean();
                                    byte uiButtonIndex = im.ReadByte();
                                    ProjectHandler.OnGameControlButtonIndexUpdated(uiGameControlId, bPositive, uiButtonIndex);
                                    break;
                                }
                            case ServerMessageType.GameControlJoystickIndexSet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    byte uiJoystickIndex = im.ReadByte();
                                    ProjectHandler.OnGameControlJoystickIndexUpdated(uiGameControlId, uiJoystickIndex);
                                    break;
                                }
                            case ServerMessageType.GameControlJoystickAxisIndexSet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    byte uiJoystickAxisIndex = im.ReadByte();
                                    ProjectHandler.OnGameControlJoystickAxisIndexUpdated(uiGameControlId, uiJoystickAxisIndex);
                                    break;
                                }
                            case ServerMessageType.GameControlJoystickAxisDeadZoneSet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    // The float value messages for dead zone, sensitivity and
                                    // gravity share the layout: control id, then a
                                    // single-precision value.
                                    float fDeadZone = im.ReadSingle();
                                    ProjectHandler.OnGameControlJoystickAxisDeadZoneUpdated(uiGameControlId, fDeadZone);
                                    break;
                                }
                            case ServerMessageType.GameControlAxisSensitivitySet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    float fSensitivity = im.ReadSingle();
                                    ProjectHandler.OnGameControlAxisSensitivityUpdated(uiGameControlId, fSensitivity);
                                    break;
                                }
                            case ServerMessageType.GameControlAxisGravitySet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    float fGravity = im.ReadSingle();
                                    ProjectHandler.OnGameControlAxisGravityUpdated(uiGameControlId, fGravity);
                                    break;
                                }
                            case ServerMessageType.GameControlAxisSnapSet:
                                {
                                    ushort uiGameControlId = im.ReadUInt16();
                                    bool bSnap = im.ReadBoolean();
                                    ProjectHandler.OnGameControlAxisSnapUpdated(uiGameControlId, bSnap);
                                    break;
                                }
                            case ServerMessageType.ProjectMembershipRequestRequired:
                                {
                                    // Carries no payload; the handler decides how to ask the user
                                    // for membership.
                                    ProjectHandler.OnProjectMembershipRequestRequired();
                                    break;
                                }
                            case ServerMessageType.RequestProjectMembership:
                                {
                                    // The reply to RequestProjectMembership: the ticket id
                                    // followed by a 16-byte request GUID.
                                    ushort uiTicketId = im.ReadUInt16();
                                    Guid requestId = new Guid(im.ReadBytes(16));

                                    Action<ushort> membershipRequestCallback;
                                    // Consumes the callback stored by RequestProjectMembership; it
                                    // is called with the ticket id only.
                                    if (mTicketDispenser.TryConsumeTicket<Action<ushort>>(uiTicketId, out membershipRequestCallback))
                                    {
                                        membershipRequestCallback(uiTicketId);

                                        // As with CreateProject, the callback can lead to a
                                        // disconnect, after which the loop must not continue.
                                        if (mClient == null)
                                            return; // If we've been disconnected from successfully opening this project (because the project doesn't exist), stop here
                                    }
                                    break;
                                }
                            case ServerMessageType.ProjectMemberList:
                                {
                                    // Members can arrive in several packs; each pack is forwarded
                                    // as it comes, and ProjectMembershipSuccess marks the end.
                                    ushort uiMemberCount = im.ReadUInt16();
                                    List<ProjectMember> lMembers = new List<ProjectMember>(uiMemberCount);
                                    for (int iMemberIndex = 0; iMemberIndex < uiMemberCount; iMemberIndex++)
                                        lMembers.Add(ProjectMember.Deserialize(im, true, (byte)1));
                                    ProjectHandler.OnMemberListPackReceived(lMembers);
                                    break;
                                }
                            case ServerMessageType.ProjectMembershipSuccess:
                                {
                                    // Records the member id assigned to this client before
                                    // signalling that the member list is complete.
                                    MemberId = im.ReadUInt16();
                                    ProjectHandler.OnMemberListComplete();
                                    break;
                                }
                            case ServerMessageType.AddProjectMember:
                                {
                                    ProjectMember member = ProjectMember.Deserialize(im, false, (byte)1);
                                    ProjectHandler.OnMemberAdded(member);
                                    break;
                                }
                            case ServerMessageType.RemoveProjectMember:
                                {
                                    ushort uiMemberId = im.ReadUInt16();
                                    ProjectHandler.OnMemberRemoved(uiMemberId);
                                    break;
                                }
                            case ServerMessageType.SetProjectMemberPresence:
                                {
                                    ushort uiMemberId = im.ReadUInt16();
                                    ProjectMember.MemberPresence presence = (ProjectMember.MemberPresence)im.ReadByte();
                                    ProjectHandler.OnMemberPresenceUpdated(uiMemberId, presence);
                                    break;
                                }
                            case ServerMessageType.SetProjectMemberRole:
                                {
                                    ushort uiMemberId = im.ReadUInt16();
                                    ProjectMember.MemberRole role = (ProjectMember.MemberRole)im.ReadByte();
                                    ProjectHandler.OnMemberRoleUpdated(uiMemberId, role);
                                    break;
                                }
                            case ServerMessageType.SetProjectMemberAccountType:
                                {
                                    ushort uiMemberId = im.ReadUInt16();
                                    UserAccountType accountType = (UserAccountType)im.ReadByte();
                                    ProjectHandler.OnMemberAccountTypeUpdated(uiMemberId, accountType);
                                    break;
                                }
                            case ServerMessageType.SendChatMessage:
                                {
                                    // Every chat message starts with the room type and a channel
                                    // id. Asset rooms are handed to the asset channel handler with
                                    // the reader left after the channel id, while other rooms
                                    // carry sender and text strings.
                                    MessageRoomType roomMessageType = (MessageRoomType)im.ReadByte();
                                    ushort uiChannelId = im.ReadUInt16();
                                    if (roomMessageType == MessageRoomType.Asset)
                                    {
                                        ProjectHandler.OnAssetChannelMessageReceived(uiChannelId, messageType, im);
                                    }
                                    else
                                    {
                                        string strSender = im.ReadString();
                                        string strMessage = im.ReadString();
                                        ProjectHandler.OnChatMessageReceived(roomMessageType, uiChannelId, strSender, strMessage);
                                    }
                                }
                                break;
                            case ServerMessageType.ProjectEntryList:
                                {
                                    ushort uiEntryCount;
                                    // A message too short to hold the count is dropped; this break
                                    // leaves the case without calling the handler.
                                    try { uiEntryCount = im.ReadUInt16(); }
                                    catch { break; }
                                    List<ProjectEntry> entries = new List<ProjectEntry>(uiEntryCount);
                                    // Entries are deserialized with format version 9, the same as
                                    // in AddProjectEntry.
                                    for (ushort uiEntryIndex = 0; uiEntryIndex < uiEntryCount; uiEntryIndex++)
                                    {
                                        ProjectEntry entry = ProjectEntry.Deserialize(im, (byte)9);
                                        entries.Add(entry);
                                    }

                                    ProjectHandler.OnProjectEntryListPackReceived(entries);
                                    break;
                                }
                            case ServerMessageType.ProjectEntryListProcessed:
                                {
                                    // Signals that all ProjectEntryList packs have been received.
                                    ProjectHandler.OnProjectEntryListComplete();
                                    break;
                                }
                            case ServerMessageType.AddProjectEntry:
                                {
                                    ProjectEntry entry = ProjectEntry.Deserialize(im, (byte)9);
                                    ProjectHandler.OnProjectEntryAdded(entry);
                                    break;
                                }
                            case ServerMessageType.CreateProjectEntry:
                                {
                                    // The reply to CreateProjectFolderEntry or CreateProjectEntry,
                                    // which both send the same request type; the callback receives
                                    // the ticket and the new entry id.
                                    ushort uiTicketId = im.ReadUInt16();
                                    ushort uiEntryId = im.ReadUInt16();

                                    Action<ushort, ushort> createEntryCallback;
                                    if (mTicketDispenser.TryConsumeTicket<Action<ushort, ushort>>(uiTicketId, out createEntryCallback))
                                        createEntryCallback(uiTicketId, uiEntryId);
                                    break;
                                }
                            case ServerMessageType.DuplicateProjectEntry:
                                {
                                    // The reply to DuplicateAsset, with the same ticket and entry
                                    // id layout as entry creation.
                                    ushort uiTicketId = im.ReadUInt16();
                                    ushort uiEntryId = im.ReadUInt16();

                                    Action<ushort, ushort> duplicateEntryCallback;
                                    if (mTicketDispenser.TryConsumeTicket<Action<ushort, ushort>>(uiTicketId, out duplicateEntryCallback))
                                        duplicateEntryCallback(uiTicketId, uiEntryId);
                                    break;
                                }
                            case ServerMessageType.SetProjectEntryName:
                                {
                                    ushort uiEntryId = im.ReadUInt16();
                                    string strName = im.ReadString();
                                    ProjectHandler.OnProjectEntryNameChanged(uiEntryId, strName);
                                    break;
                                }
                            case ServerMessageType.SetProjectEntryParent:
                                {
                                    // Carries the entry, its new parent and its insert index among
                                    // the parent's children, mirroring SetProjectEntryParent.
                                    ushort uiEntryId = im.ReadUInt16();
                                    ushort uiNewParentId = im.ReadUInt16();
                                    ushort uiNewIndex = im.ReadUInt16();
                                    ProjectHandler.OnProjectEntryParentChanged(uiEntryId, uiNewParentId, uiNewIndex);
                                    break;
                                }
                            case ServerMessageType.TrashProjectEntry:
                                {
                                    ushort uiEntryId = im.ReadUInt16();
                                    ProjectHandler.OnAssetTrashed(uiEntryId);
                                    break;
                                }
                            case ServerMessageType.UntrashProjectEntry:
                                {
                                    ushort uiEntryId = im.ReadUInt16();
                                    ProjectHandler.OnAssetUntrashed(uiEntryId);
                                    break;
                                }
                            case ServerMessageType.RemoveProjectEntry:
                                {
                                    ushort uiEntryId = im.ReadUInt16();
                                    ProjectHandler.OnProjectEntryDeleted(uiEntryId);
                                    break;
                                }
                            case ServerMessageType.SetProjectEntryLock:
                                {
                                    ushort uiEntryID = im.ReadUInt16();
                                    bool bIsLocked = im.ReadBoolean();
                                    ProjectHandler.OnProjectEntryLockUpdated(uiEntryID, bIsLocked);
                                    break;
                                }
                            case ServerMessageType.SubscriberList:
                                {
                                    // Room type and channel id identify the room, followed by a
                                    // ushort count of subscribers.
                                    MessageRoomType roomType = (MessageRoomType)im.ReadByte();
                                    ushort uiChannelId = im.ReadUInt16();
                                    ushort uiSubscribersCount = im.ReadUInt16();
                                    List<AssetSubscriber> lSubscribers = new List<AssetSubscriber>(uiSubscribersCount);
                                    for (ushort uiSubscriberIndex = 0; uiSubscriberIndex < uiSubscribersCount; uiSubscriberIndex++)
                                    {
                                        ushort uiSubscriberId = im.ReadUInt16();
                                        Vector3 position = im.ReadVector3();
                                        // Each subscriber record is the member id, camera
                                        // position, a compressed rotation read with precision
                                        // argument 8 (matching WriteRotation in
                                        // UpdateAssetCamera), then two ints for the selection
                                        // start and end.
                                        Quaternion orientation = im.ReadRotation(8);
                                        int iSelectionStartIndex = im.ReadInt32();
                                        int iSelectionEndIndex = im.ReadInt32();

                                        lSubscribers.Add(new AssetSubscriber(uiSubscriberId, position, orientation, iSelectionStartIndex, iSelectionEndIndex));
                                    }

                                    ProjectHandler.OnRoomSubscriberListReceived(roomType, uiChannelId, lSubscribers);
                                    break;
                                }
                            case ServerMessageType.SubscriberAdded:
                                {
                                    MessageRoomType eRoomType = (MessageRoomType)im.ReadByte();
                                    ushort uiChannelId = im.ReadUInt16();
                                    ushort uiSubscriberId = im.ReadUInt16();

                                    // Subscriber added and removed share the layout: room type,
                                    // channel id, subscriber id.
                                    ProjectHandler.OnRoomSubscriberAdded(eRoomType, uiChannelId, uiSubscriberId);
                                    break;
                                }
                            case ServerMessageType.SubscriberRemoved:
                                {
                                    MessageRoomType eRoomType = (MessageRoomType)im.ReadByte();
                                    ushort uiChannelId = im.ReadUInt16();
                                    ushort uiSubscriberId = im.ReadUInt16();

                                    ProjectHandler.OnRoomSubscriberRemoved(eRoomType, uiChannelId, uiSubscriberId);
                                    break;
                                }
                            case ServerMessageType.CreateProjectEntryRevision:
                                {
                                    ushort uiEntryId = im.ReadUInt16();
                                    // Carries the asset, the id the server gave the new revision
                                    // and its name.
                                    ushort uiRevisionId = im.ReadUInt16();
                                    string strName = im.ReadString();

                                    ProjectHandler.OnAssetRevisionCreated(uiEntryId, uiRevisionId, strName);
                                    break;
                                }
                            case ServerMessageType.CreateProjectEntryDownloadTicket:
                            case ServerMessageType.CreateProjectEntryRevisionDownloadTicket:
                                {
                                    // Both download reply types append data to the same pending
                                    // download; only the latest-version reply carries a 32-bit
                                    // total size before the data, and only it sets up the buffer.
                                    bool bIsLatest = (messageType == ServerMessageType.CreateProjectEntryDownloadTicket);

                                    ushort uiTicketId = im.ReadUInt16();
                                    AssetDownload assetDownload;
                                    // Replies for a download that was cancelled or already
                                    // finished find no entry and are dropped.
                                    if (!maAssetDownloads.TryGetValue(uiTicketId, out assetDownload))
                                        break;

                                    if (bIsLatest)
                                    {
                                        int iSize = im.ReadInt32();
                                        assetDownload.SetupBuffer(iSize);
                                    }

                                    // The rest of the message after the read fields is raw asset
                                    // data and is appended in order.
                                    byte[] dataPack = im.ReadBytes(im.LengthBytes - im.PositionInBytes);
                                    assetDownload.Writer.Write(dataPack);
                                    // The download completes once the bytes written reach the
                                    // expected size. For example, with a size of 5000 and packs of
                                    // 1400 bytes, the first three packs report progress at 1400,
                                    // 2800 and 4200, and a final 800-byte pack completes the
                                    // download at 5000.
                                    if (assetDownload.MemoryStream.Position >= assetDownload.Size)
                                    {
                                        // The completion callback gets the asset id, revision id,
                                        // the full byte array and the download id; the entry is
                                        // removed afterwards, so later packs for this id are
                                        // ignored.
                                        assetDownload.Callback(assetDownload.AssetId, assetDownload.RevisionId, assetDownload.MemoryStream.ToArray(), uiTicketId);
                                        maAssetDownloads.Remove(uiTicketId);
                                    }
                                    else
                                    {
                                        if (assetDownload.ProgressCallback != null)
                                            assetDownload.ProgressCallback(assetDownload.AssetId, assetDownload.RevisionId, (int)assetDownload.MemoryStream.Position, assetDownload.Size, uiTicketId);
                                    }
                                    break;
                                }
                            case ServerMessageType.CloseProjectEntryDownloadTicket:
                                {
                                    ushort uiTicketId = im.ReadUInt16();
                                    AssetDownload assetDownload;
                                    if (!maAssetDownloads.TryGetValue(uiTicketId, out assetDownload))
                                        break;

                                    // A server-side close completes the download with null data,
                                    // which tells the callback that no data will come.
                                    assetDownload.Callback(assetDownload.AssetId, assetDownload.RevisionId, null, uiTicketId);
                                    maAssetDownloads.Remove(uiTicketId);
                                    break;
                                }
                            case ServerMessageType.CreateProjectEntryUploadTicket:
                                {
                                    // The reply to CreateAssetForUpload: request ticket, new entry
                                    // id and revision id.
                                    ushort uiRequestTicketId = im.ReadUInt16();
                                    ushort uiEntryId = im.ReadUInt16();
                                    ushort uiRevisionId = im.ReadUInt16();

                                    Action<ushort, ushort> createUploadTicketCallback;
                                    if (mTicketDispenser.TryConsumeTicket<Action<ushort, ushort>>(uiRequestTicketId, out createUploadTicketCallback))
                                        createUploadTicketCallback(uiRequestTicketId, uiEntryId);
                                    break;
                                }
                            case ServerMessageType.MapStreamingChunks:
                                {
                                    // The channel id selects the callback registered by
                                    // CreateMapStreamingChannel; chunks for a cancelled or unknown
                                    // channel are dropped whole.
                                    ushort uiChannelId = im.ReadUInt16();

                                    Action<IntVector3,byte[],uint> channelAction;
                                    if (!maMapChunkDataChannels.TryGetValue(uiChannelId, out channelAction))
                                        break;

                                    // A message can pack several chunks. Each record is the chunk
                                    // position, a 32-bit compressed length, that many bytes of
                                    // data and a 32-bit revision id; records are read until the
                                    // read position reaches the end of the message.
                                    do
                                    {
                                        IntVector3 chunkPos = im.ReadIntVector3();
                                        uint uiCompressedLength = im.ReadUInt32();
                                        byte[] chunkData = im.ReadBytes((int)uiCompressedLength);
                                        uint uiRevisionId = im.ReadUInt32();
                                        channelAction(chunkPos, chunkData, uiRevisionId);
                                    }
                                    while (im.Position < im.LengthBits);
                                    break;
                                }
                            case ServerMessageType.ProjectEntryTicketCreationFailed:
                                {
                                    ushort uiTicketId = im.ReadUInt16();
                                    ushort uiProjectId = im.ReadUInt16();
                                    // Carries the failed request's ticket, a ushort id and a
                                    // 32-bit error code.
                                    uint uiError = im.ReadUInt32();

                                    object entryTicketRequestFailedCallback;
                                    // The ticket is consumed whatever type its callback has, but
                                    // the callback is only invoked when it takes a ushort and a
                                    // uint.
                                    if (mTicketDispenser.TryConsumeTicket<object>(uiTicketId, out entryTicketRequestFailedCallback) && entryTicketRequestFailedCallback is Action<ushort, uint>)
                                        ((Action<ushort, uint>)entryTicketRequestFailedCallback)(uiProjectId, uiError);
                                    break;
                                }
                            case ServerMessageType.NodeCreated:
                                {
                                    // The reply to every node creation request; the node id is
                                    // sent as 32 bits.
                                    ushort uiTicketId = im.ReadUInt16();
                                    ushort uiAssetId = im.ReadUInt16();
                                    uint uiNodeId = im.ReadUInt32();

                                    object nodeCreatedCallback;
                                    if (mTicketDispenser.TryConsumeTicket<object>(uiTicketId, out nodeCreatedCallback))
                                    {
                                        // Two callback shapes share this reply. Model and scene
                                        // node requests store Action<ushort, ushort> and get the
                                        // asset id and the node id truncated to 16 bits (for
                                        // example, node id 70000 becomes 4464). Script node
                                        // requests store Action<ushort, uint> and get the ticket
                                        // id and the full node id.
                                        if (nodeCreatedCallback is Action<ushort, ushort>) ((Action<ushort, ushort>)nodeCreatedCallback)(uiAssetId, (ushort)uiNodeId);
                                        else if (nodeCreatedCallback is Action<ushort, uint>) ((Action<ushort, uint>)nodeCreatedCallback)(uiTicketId, uiNodeId);
                                    }
                                    break;
                                }
                            default:
                                {
                                    // All messages received here are normally messages of type Data
                                    ushort uiAssetId = im.ReadUInt16();
                                    ProjectHandler.OnAssetChannelMessageReceived(uiAssetId, messageType, im);
                                    break;
                                }
                        }
                        break;
                }
                // Messages are returned to Lidgren's pool only while the client still exists;
                // after a Disconnect inside a handler, the message belongs to a discarded client.
                if (mClient != null)
                    mClient.Recycle(im);
            }
        }

        #region Outgoing Messages
        /// <summary>
        /// Registers the list handlers before sending, so the reply cannot arrive while they are
        /// still unset. They stay registered afterwards, so later ProjectAdded and ProjectRemoved
        /// messages keep reaching them.
        /// </summary>
        public void QueryProjectList(Action<List<LiveProjectListEntry>> _projectListHandler, Action<LiveProjectListEntry> _projectListEntryAddedHandler, Action<Guid> _projectListEntryRemovedHandler)
        {
            mProjectListHandler = _projectListHandler;
            mProjectListEntryAddedHandler = _projectListEntryAddedHandler;
            mProjectListEntryRemovedHandler = _projectListEntryRemovedHandler;

            // Like nearly every sender below, this assumes an existing NetClient; called before
            // Connect or after Disconnect it throws on the null field.
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.QueryProjectList);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Registers the template list handler and asks the server for the list; the reply is
        /// delivered through Pump.
        /// </summary>
        public void GetTemplateList(Action<List<string>> _templateListHandler)
        {
            mProjectTemplateListHandler = _templateListHandler;

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.QueryProjectTemplateList);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Stores the callback under a new ticket, writes the ticket right after the type byte so
        /// the server can echo it in its CreateProject reply, and returns the ticket to the caller.
        /// The remaining fields are written in the order the server reads them: type, name,
        /// description, membership policy, default role, template name.
        /// </summary>
        public ushort CreateProject(ProjectType _type, string _strName, string _strDescription, ProjectMembershipPolicy _membershipPolicy, ProjectMember.MemberRole _defaultMemberRole, string _strProjectTemplate, Action<ushort, Guid> _callback)
        {
            ushort uiCreateProjectTicket = mTicketDispenser.CreateTicket(_callback);
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.CreateProject);
            msg.Write(uiCreateProjectTicket);
            msg.Write((byte)_type);
            msg.Write(_strName);
            msg.Write(_strDescription);
            msg.Write((byte)_membershipPolicy);
            msg.Write((byte)_defaultMemberRole);
            msg.Write(_strProjectTemplate);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
            return uiCreateProjectTicket;
        }

        /// <summary>
        /// The project is identified by its 16-byte GUID; no reply is matched here, so any list
        /// change arrives as ProjectRemoved.
        /// </summary>
        public void DeleteProject(Guid _projectGuid)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.DeleteProject);
            msg.Write(_projectGuid.ToByteArray());
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// A bare request with only the type byte.
        /// </summary>
        public void LoadProjects()
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.ListProjects);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The project is identified by its 16-byte GUID; the server's answer comes back as
        /// OpenProject metadata or as ProjectMembershipRequestRequired.
        /// </summary>
        public void OpenProject(Guid _projectGuid)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.OpenProject);
            msg.Write(_projectGuid.ToByteArray());
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The ticket precedes the GUID so the server's RequestProjectMembership reply can be
        /// matched to this callback.
        /// </summary>
        public void RequestProjectMembership(Guid _projectGuid, Action<ushort> _membershipRequestAdded)
        {
            ushort uiRequestTicket = mTicketDispenser.CreateTicket(_membershipRequestAdded);

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.RequestProjectMembership);
            msg.Write(uiRequestTicket);
            msg.Write(_projectGuid.ToByteArray());
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The project setting senders from here on all act on the currently open project, so they
        /// carry only the type byte and the new value.
        /// </summary>
        public void SetProjectType(ProjectType _type)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectType);
            msg.Write((byte)_type);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetProjectName(string _strName)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectName);
            msg.Write(_strName);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetProjectStartupSceneId(ushort _uiSceneId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectStartupScene);
            msg.Write(_uiSceneId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetProjectScriptAPIVersion(ushort _uiScriptAPIVersion)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectScriptAPIVersion);
            msg.Write(_uiScriptAPIVersion);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetProjectMembershipPolicy(ProjectMembershipPolicy _membershipPolicy)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectMembershipPolicy);
            msg.Write((byte)_membershipPolicy);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetProjectDefaultMemberRole(ProjectMember.MemberRole _role)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectDefaultMemberRole);
            msg.Write((byte)_role);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The member id precedes the role, the same layout the server uses when it broadcasts
        /// SetProjectMemberRole.
        /// </summary>
        public void SetProjectMemberRole(ushort _uiMemberId, ProjectMember.MemberRole _role)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectMemberRole);
            msg.Write(_uiMemberId);
            msg.Write((byte)_role);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetProjectDescription(string _strDescription)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectDescription);
            msg.Write(_strDescription);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The whitelist, remove and blacklist requests share one layout: the type byte and the
        /// target member's id.
        /// </summary>
        internal void WhitelistProjectMember(ushort _uiMemberId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.WhitelistProjectMember);
            msg.Write(_uiMemberId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        internal void RemoveProjectMember(ushort _uiMemberId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.RemoveProjectMember);
            msg.Write(_uiMemberId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        internal void BlacklistProjectMember(ushort _uiMemberId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.BlacklistProjectMember);
            msg.Write(_uiMemberId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Only the name and type are sent; the server assigns the id and announces the control
        /// through GameControlAdded.
        /// </summary>
        public void AddGameControl(string _strName, GameControl.ControlType _type)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.AddGameControl);
            msg.Write(_strName);
            msg.Write((byte)_type);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void RemoveGameControl(ushort _uiControlId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.RemoveGameControl);
            msg.Write(_uiControlId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameControlName(ushort _uiControlId, string _strName)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlName);
            msg.Write(_uiControlId);
            msg.Write(_strName);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The control id and its new index among the controls, matching what GameControlOrderSet
        /// carries back.
        /// </summary>
        public void SetGameControlOrder(ushort _uiControlId, ushort _uiIndex)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlOrder);
            msg.Write(_uiControlId);
            msg.Write(_uiIndex);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameControlType(ushort _uiControlId, GameControl.ControlType _type)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlType);
            msg.Write(_uiControlId);
            msg.Write((byte)_type);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameControlSource(ushort _uiControlId, GameControl.ControlSource _source)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlSource);
            msg.Write(_uiControlId);
            msg.Write((byte)_source);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The flag selects which of the control's two keys is set, and the key is truncated to a
        /// byte, which Pump reads back the same way.
        /// </summary>
        public void SetGameControlKey(ushort _uiControlId, bool _bPositive, Keys _key)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlKey);
            msg.Write(_uiControlId);
            msg.Write(_bPositive);
            msg.Write((byte)_key);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Same flag layout as SetGameControlKey, with a joystick button index instead of a key.
        /// </summary>
        public void SetGameControlButtonIndex(ushort _uiControlId, bool _bPositive, byte _uiButtonIndex)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlButtonIndex);
            msg.Write(_uiControlId);
            msg.Write(_bPositive);
            msg.Write(_uiButtonIndex);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameControlJoystickIndex(ushort _uiControlId, byte _uiJoystickIndex)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlJoystickIndex);
            msg.Write(_uiControlId);
            msg.Write(_uiJoystickIndex);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameControlJoystickAxisIndex(ushort _uiControlId, byte _uiJoystickAxisIndex)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlJoystickAxisIndex);
            msg.Write(_uiControlId);
            msg.Write(_uiJoystickAxisIndex);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The float-valued axis settings (dead zone, sensitivity, gravity) share the layout:
        /// control id followed by a single-precision value.
        /// </summary>
        public void SetGameControlJoystickAxisDeadZone(ushort _uiControlId, float _fDeadZone)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlJoystickAxisDeadZone);
            msg.Write(_uiControlId);
            msg.Write(_fDeadZone);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameControlAxisSensitivity(ushort _uiControlId, float _fSensitivity)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlAxisSensitivity);
            msg.Write(_uiControlId);
            msg.Write(_fSensitivity);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameControlAxisGravity(ushort _uiControlId, float _fGravity)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlAxisGravity);
            msg.Write(_uiControlId);
            msg.Write(_fGravity);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameControlAxisSnap(ushort _uiControlId, bool _bSnap)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetGameControlAxisSnap);
            msg.Write(_uiControlId);
            msg.Write(_bSnap);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Chat uses ChatChannelIndex rather than the default channel. ushort.MaxValue is the
        /// default channel id when none is given; asset rooms pass a real channel id.
        /// </summary>
        public void SendChatMessage(string _strText, MessageRoomType _roomType, ushort _uiChannelId = ushort.MaxValue)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SendChatMessage);
            msg.Write((byte)_roomType);
            msg.Write(_uiChannelId);
            msg.Write(_strText);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, ChatChannelIndex);
        }

        /// <summary>
        /// Writes the same request type as CreateProjectEntry but with the trailing flag true and
        /// no type-specific payload; the reply comes back through the same CreateProjectEntry
        /// ticket handling.
        /// </summary>
        public ushort CreateProjectFolderEntry(ushort _uiParentId, string _strName, ProjectEntryType _type, Action<ushort, ushort> _callback)
        {
            ushort uiCreateEntryTicket = mTicketDispenser.CreateTicket(_callback);
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.CreateProjectEntry);
            msg.Write(uiCreateEntryTicket);
            msg.Write(_uiParentId);
            msg.Write(_strName);
            msg.Write((byte)_type);
            msg.Write(true);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
            return uiCreateEntryTicket;
        }

        /// <summary>
        /// Same header as CreateProjectFolderEntry with the flag false, followed by a payload that
        /// depends on the entry type. _data is unboxed directly, so it must hold a ushort for Map
        /// and TileSet and a bool for Script; any other boxed type throws InvalidCastException
        /// before anything is sent.
        /// </summary>
        public ushort CreateProjectEntry(ushort _uiParentId, string _strName, ProjectEntryType _type, object _data, Action<ushort, ushort> _callback)
        {
            ushort uiCreateEntryTicket = mTicketDispenser.CreateTicket(_callback);
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.CreateProjectEntry);
            msg.Write(uiCreateEntryTicket);
            msg.Write(_uiParentId);
            msg.Write(_strName);
            msg.Write((byte)_type);
            msg.Write(false);

            switch (_type)
            {
                case ProjectEntryType.Map:
                    {
                        // For maps the payload is a ushort template id.
                        ushort uiTemplateId = (ushort)_data;
                        msg.Write(uiTemplateId);
                        break;
                    }
                case ProjectEntryType.TileSet:
                    {
                        // For tile sets the payload is a ushort asset id.
                        ushort uiAssetId = (ushort)_data;
                        msg.Write(uiAssetId);
                        break;
                    }
                case ProjectEntryType.Script:
                    {
                        // For scripts the payload is a single boolean.
                        bool bFull = (bool)_data;
                        msg.Write(bFull);
                        break;
                    }
                // Folders, and any type without a case here, add nothing after the flag.
                case ProjectEntryType.Folder:
                    {
                        break;
                    }
            }

            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
            return uiCreateEntryTicket;
        }

        /// <summary>
        /// Asks the server to create an empty entry meant to receive an upload; the callback gets
        /// the request ticket and the new entry id from the CreateProjectEntryUploadTicket reply.
        /// </summary>
        public ushort CreateAssetForUpload(ushort _uiParentId, string _strName, ProjectEntryType _type, Action<ushort, ushort> _callback)
        {
            ushort uiCreateEntryTicket = mTicketDispenser.CreateTicket(_callback);
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.CreateProjectEntryUploadTicket);
            msg.Write(uiCreateEntryTicket);
            msg.Write(_uiParentId);
            msg.Write(_strName);
            msg.Write((byte)_type);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
            return uiCreateEntryTicket;
        }

        /// <summary>
        /// Sends a 9-byte header (1 type byte, 2 ticket bytes, 2 asset id bytes, 4 length bytes)
        /// and queues the data for Update to stream. The header goes on the streaming channel so
        /// that, with ordered delivery, the server sees it before the first chunk.
        /// </summary>
        public ushort UploadAsset(ushort _uiAssetId, byte[] _data, Action<ushort, ushort> _callback)
        {
            ushort uiRequestUploadTicket = mTicketDispenser.CreateTicket(_callback);
            NetOutgoingMessage msg = mClient.CreateMessage(1 + 2 + 2 + 4);
            msg.Write((byte)ClientMessageType.CreateProjectEntryRevisionUploadTicket);
            msg.Write(uiRequestUploadTicket);
            msg.Write(_uiAssetId);
            msg.Write(_data.Length);

            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, StreamingChannelIndex);

            // Queued after the header is sent, so even a chunk written in the same frame follows
            // its header on the channel.
            mlAssetUploads.Enqueue(new AssetUpload(_uiAssetId, _data));

            return uiRequestUploadTicket;
        }

        /// <summary>
        /// A one-byte request on the default channel that asks the server to stop accepting
        /// streamed uploads.
        /// </summary>
        public void CancelPendingAssetUploads()
        {
            NetOutgoingMessage msg = mClient.CreateMessage(1);
            msg.Write((byte)ClientMessageType.CancelAssetStreaming);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The new copy's id comes back through the DuplicateProjectEntry reply, matched by this
        /// ticket.
        /// </summary>
        public void DuplicateAsset(ushort _uiAssetId, string _strNewName, Action<ushort, ushort> _callback)
        {
            ushort uiDuplicateEntryTicket = mTicketDispenser.CreateTicket(_callback);
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.DuplicateProjectEntry);
            msg.Write(uiDuplicateEntryTicket);
            msg.Write(_uiAssetId);
            msg.Write(_strNewName);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Trash, untrash and delete requests all carry just the entry id; the resulting state
        /// changes come back as separate server messages.
        /// </summary>
        public void TrashAsset(ushort _uiEntryId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.TrashProjectEntry);
            msg.Write(_uiEntryId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void UntrashAsset(ushort _uiAssetId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.UntrashProjectEntry);
            msg.Write(_uiAssetId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void DeleteProjectEntry(ushort _uiEntryId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.DeleteProjectEntry);
            msg.Write(_uiEntryId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetProjectEntryName(ushort _uiEntryId, string _strNewName)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectEntryName);
            msg.Write(_uiEntryId);
            msg.Write(_strNewName);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The insert index places the entry among the new parent's children, in the same order the
        /// server reports back through SetProjectEntryParent.
        /// </summary>
        public void SetProjectEntryParent(ushort _uiEntryId, ushort _uiParentId, ushort _uiInsertIndex)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectEntryParent);
            msg.Write(_uiEntryId);
            msg.Write(_uiParentId);
            msg.Write(_uiInsertIndex);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Carries the entry id and a lock flag; the confirmed state arrives through
        /// SetProjectEntryLock.
        /// </summary>
        public void SetProjectEntryLock(ushort _uiEntryId, bool _bIsLocked)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetProjectEntryLock);
            msg.Write(_uiEntryId);
            msg.Write(_bIsLocked);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The server answers with CreateProjectEntryRevision, which carries the new revision id.
        /// </summary>
        public void CreateAssetRevision(ushort _uiAssetId, string _strRevisionName)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.CreateProjectEntryRevision);
            msg.Write(_uiAssetId);
            msg.Write(_strRevisionName);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void RestoreAssetRevision(ushort _uiAssetId, ushort _uiRevisionId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.RestoreProjectEntryRevision);
            msg.Write(_uiAssetId);
            msg.Write(_uiRevisionId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// ushort.MaxValue is the default channel id when the room needs none.
        /// </summary>
        public void SubscribeToRoom(MessageRoomType _roomType, ushort _uiChannelId = ushort.MaxValue)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.Subscribe);
            msg.Write((byte)_roomType);
            msg.Write(_uiChannelId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void UnsubscribeFromRoom(MessageRoomType _roomType, ushort _uiChannelId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.Unsubscribe);
            msg.Write((byte)_roomType);
            msg.Write(_uiChannelId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Registers the pending download before sending, so the first data pack finds its entry.
        /// ushort.MaxValue is stored and sent as the revision id, the same value
        /// DownloadAssetRevision refuses, and the server answers with
        /// CreateProjectEntryDownloadTicket, whose first pack carries the total size. The 23-byte
        /// capacity is 1 + 2 + 2 + 2 + 16.
        /// </summary>
        public ushort DownloadAsset(ushort _uiAssetId, byte[] _hash, Action<ushort, ushort, byte[], ushort> _dataReceivedCallback, Action<ushort, ushort, int, int, ushort> _progressCallback = null)
        {
            ushort uiTicketId = GetNextDownloadId();
            maAssetDownloads[uiTicketId] = new AssetDownload(_uiAssetId, ushort.MaxValue, _dataReceivedCallback, _progressCallback);

            NetOutgoingMessage msg = mClient.CreateMessage(1 + 2 + 2 + 2 + 16);
            msg.Write((byte)ClientMessageType.CreateProjectEntryDownloadTicket);
            msg.Write(uiTicketId);
            msg.Write(_uiAssetId);
            msg.Write(ushort.MaxValue);
            // The hash field always takes 16 bytes; zeros are written when no hash is given, so
            // the message layout stays the same.
            msg.Write(_hash ?? new byte[16]);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
            return uiTicketId;
        }

        /// <summary>
        /// Downloads a specific revision. Its replies arrive as the revision download ticket type,
        /// which in Pump carries no size field; no hash is sent.
        /// </summary>
        public ushort DownloadAssetRevision(ushort _uiAssetId, ushort _uiRevisionId, Action<ushort, ushort, byte[], ushort> _dataReceivedCallback, Action<ushort, ushort, int, int, ushort> _progressCallback = null)
        {
            // ushort.MaxValue is the revision id DownloadAsset uses for the latest version, so it
            // cannot name a specific revision.
            if (_uiRevisionId == ushort.MaxValue)
                throw new ArgumentOutOfRangeException();

            ushort uiTicketId = GetNextDownloadId();
            maAssetDownloads[uiTicketId] = new AssetDownload(_uiAssetId, _uiRevisionId, _dataReceivedCallback, _progressCallback);

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.CreateProjectEntryDownloadTicket);
            msg.Write(uiTicketId);
            msg.Write(_uiAssetId);
            msg.Write(_uiRevisionId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
            return uiTicketId;
        }

        /// <summary>
        /// Removing the entry locally means any packs already in flight for this id are dropped by
        /// Pump, and neither the completion nor the progress callback runs for it.
        /// </summary>
        public void CancelAssetDownload(ushort _uiTicketId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.CloseProjectEntryDownloadTicket);
            msg.Write(_uiTicketId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
            maAssetDownloads.Remove(_uiTicketId);
        }

        /// <summary>
        /// Sent unreliable and sequenced: a lost camera update is not resent, and an older one
        /// arriving after a newer one is dropped, so only the latest pose matters. The rotation is
        /// packed with precision argument 8, the same value ReadRotation uses in SubscriberList.
        /// </summary>
        public void UpdateAssetCamera(ushort _uiAssetId, Vector3 _vPosition, Quaternion _qOrientation)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.UpdateCamera);
            msg.Write(_uiAssetId);
            msg.Write(_vPosition);
            msg.WriteRotation(_qOrientation, 8);
            mClient.SendMessage(msg, NetDeliveryMethod.UnreliableSequenced);
        }

        /// <summary>
        /// The callback stored under the ticket has the Action&lt;ushort, ushort&gt; shape, so the
        /// NodeCreated reply calls it with the asset id and the node id truncated to 16 bits.
        /// </summary>
        public void CreateNode(ushort _uiAssetId, ushort _uiParentNodeId, string _strNodeName, Vector3 _vPos, Action<ushort, ushort> _nodeCreatedCallback)
        {
            ushort uiCreateNodeTicket = mTicketDispenser.CreateTicket(_nodeCreatedCallback);

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.CreateProjectNode);
            msg.Write(uiCreateNodeTicket);
            msg.Write(_uiAssetId);
            msg.Write(_uiParentNodeId);
            msg.Write(_strNodeName);
            msg.Write(_vPos);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Uses the same ticket and callback shape as CreateNode. The three mirror flags are
        /// written after the recursive flag, in X, Y, Z order.
        /// </summary>
        public void DuplicateModelNode(ushort _uiAssetId, ushort _uiDuplicatedNodeId, string _strNodeName, bool _bRecursive, bool _bMirrorX, bool _bMirrorY, bool _bMirrorZ, Action<ushort, ushort> _nodeCreatedCallback)
        {
            ushort uiCreateNodeTicket = mTicketDispenser.CreateTicket(_nodeCreatedCallback);

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.DuplicateModelNode);
            msg.Write(uiCreateNodeTicket);
            msg.Write(_uiAssetId);
            msg.Write(_uiDuplicatedNodeId);
            msg.Write(_strNodeName);
            msg.Write(_bRecursive);
            msg.Write(_bMirrorX);
            msg.Write(_bMirrorY);
            msg.Write(_bMirrorZ);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Like DuplicateModelNode without the mirror flags; the copy's id comes back through
        /// NodeCreated.
        /// </summary>
        public void DuplicateSceneNode(ushort _uiAssetId, ushort _uiDuplicatedNodeId, string _strNodeName, bool _bRecursive, Action<ushort, ushort> _nodeCreatedCallback)
        {
            ushort uiCreateNodeTicket = mTicketDispenser.CreateTicket(_nodeCreatedCallback);

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.DuplicateSceneNode);
            msg.Write(uiCreateNodeTicket);
            msg.Write(_uiAssetId);
            msg.Write(_uiDuplicatedNodeId);
            msg.Write(_strNodeName);
            msg.Write(_bRecursive);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// _bKeepLocalTransform defaults to false and is written last, after the insert index.
        /// </summary>
        public void SetNodeParent(ushort _uiAssetId, ushort _uiNodeId, ushort _uiParentNodeId, ushort _uiInsertIndex, bool _bKeepLocalTransform = false)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetNodeParent);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            msg.Write(_uiParentNodeId);
            msg.Write(_uiInsertIndex);
            msg.Write(_bKeepLocalTransform);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetNodeName(ushort _uiAssetId, ushort _uiNodeId, string _strName)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetNodeName);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            msg.Write(_strName);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void DeleteNode(ushort _uiAssetId, ushort _uiNodeId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.DeleteNode);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetNodePosition(ushort _uiAssetId, ushort _uiNodeId, Vector3 _vPos)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetNodePosition);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            msg.Write(_vPos);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetNodeScale(ushort _uiAssetId, ushort _uiNodeId, Vector3 _vScale)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetNodeScale);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            msg.Write(_vScale);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The explicit call to XNAExtensions.Write selects that quaternion serializer rather than
        /// any other Write overload in scope.
        /// </summary>
        public void SetNodeOrientation(ushort _uiAssetId, ushort _uiNodeId, Quaternion _qOrientation)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetNodeOrientation);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            CraftStudioCommon.Serialization.XNAExtensions.Write(msg, _qOrientation);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetModelNodePivotOffset(ushort _uiAssetId, ushort _uiNodeId, Vector3 _vOffset)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelNodePivotOffset);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            msg.Write(_vOffset);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Each axis is truncated to a ushort on the wire; for example, a size of 70000 on one axis
        /// would be sent as 4464.
        /// </summary>
        public void SetModelBlockSize(ushort _uiAssetId, ushort _uiNodeId, IntVector3 _vSize)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelBlockSize);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            msg.Write((ushort)_vSize.X);
            msg.Write((ushort)_vSize.Y);
            msg.Write((ushort)_vSize.Z);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetModelBlockUVUnwrapMode(ushort _uiModelId, ushort _uiBlockId, BlockUVUnwrapMode _unwrapMode)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetBlockUVUnwrapMode);
            msg.Write(_uiModelId);
            msg.Write(_uiBlockId);
            msg.Write((byte)_unwrapMode);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The quad index selects which face of the block the offset applies to.
        /// </summary>
        public void SetModelBlockUVQuadOffset(ushort _uiModelId, ushort _uiBlockId, byte _uiQuad, Point _uvQuadOffset)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetBlockUVQuadOffset);
            msg.Write(_uiModelId);
            msg.Write(_uiBlockId);
            msg.Write(_uiQuad);
            msg.Write(_uvQuadOffset);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetModelBlockUVQuadTransform(ushort _uiModelId, ushort _uiBlockId, byte _uiQuad, BlockUVQuadTransform _transform)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetBlockUVQuadTransform);
            msg.Write(_uiModelId);
            msg.Write(_uiBlockId);
            msg.Write(_uiQuad);
            msg.Write((byte)_transform);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        ///  Updates the size of a texture
        /// </summary>
        public void SetTextureSize(ushort _uiAssetId, ushort _uiSizeX, ushort _uiSizeY)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetTextureSize);
            msg.Write(_uiAssetId);
            msg.Write(_uiSizeX);
            msg.Write(_uiSizeY);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        ///   Sets the color of a rectangle of texels
        /// </summary>
        public void SetTexelRect(ushort _uiAssetId, Rectangle _rect, Color _color)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetTexelRect);
            msg.Write(_uiAssetId);
            msg.Write((ushort)_rect.X);
            msg.Write((ushort)_rect.Y);
            msg.Write((ushort)_rect.Width);
            msg.Write((ushort)_rect.Height);
            // Converts the color to a 32-bit ARGB integer with alpha in the highest byte; for
            // example, A=255, R=0, G=128, B=255 gives 0xFF0080FF.
            msg.Write(System.Drawing.Color.FromArgb(_color.A, _color.R, _color.G, _color.B).ToArgb());
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Updates the associated texture with a PNG stream containing the 
        /// actual texture data.
        /// </summary>
        public void SetTexelDataRect(ushort _uiAssetId, ushort _uiX, ushort _uiY, byte[] _pngData)
        {
            // The capacity is the 11 header bytes (1 type byte, three ushorts and a 4-byte length)
            // plus the PNG bytes.
            NetOutgoingMessage msg = mClient.CreateMessage(11 + _pngData.Length);
            msg.Write((byte)ClientMessageType.SetTexelDataRect);
            msg.Write(_uiAssetId);
            msg.Write(_uiX);
            msg.Write(_uiY);
            // The explicit uint length lets the server read exactly that many PNG bytes.
            msg.Write((uint)_pngData.Length);
            msg.Write(_pngData);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void AddAnimationToModel(ushort _uiModelId, ushort _uiAnimId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.AddAnimationToModel);
            msg.Write(_uiModelId);
            msg.Write(_uiAnimId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void RemoveAnimationFromModel(ushort _uiModelId, ushort _uiAnimId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.RemoveAnimationFromModel);
            msg.Write(_uiModelId);
            msg.Write(_uiAnimId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Animation messages address the model's animation through _uiModelAnimId rather than
        /// through a model and animation pair.
        /// </summary>
        public void SetModelAnimationDuration(ushort _uiModelAnimId, ushort _uiDuration)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelAnimationDuration);
            msg.Write(_uiModelAnimId);
            msg.Write(_uiDuration);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetModelAnimationHoldLastKeyframe(ushort _uiModelAnimId, bool _bHoldLastKeyframe)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelAnimationHoldLastKeyframe);
            msg.Write(_uiModelAnimId);
            // The flag is sent as a whole byte, 1 or 0, rather than as a single-bit boolean.
            msg.Write((byte)(_bHoldLastKeyframe ? 1 : 0));
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// All key frame setters share one request type and tell the server which property they set
        /// with a byte after the frame index: 0 position, 1 orientation, 2 block size, 3 pivot
        /// offset, 4 scale.
        /// </summary>
        public void SetModelAnimationNodeKeyFramePosition(ushort _uiModelAnimId, string _strNodeName, ushort _uiFrameIndex, Vector3 _vPos)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelAnimationNodeKeyFrame);
            msg.Write(_uiModelAnimId);
            msg.Write(_strNodeName);
            msg.Write(_uiFrameIndex);
            msg.Write((byte)0);
            msg.Write(_vPos);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Kind 1; the orientation uses the same explicit quaternion serializer as
        /// SetNodeOrientation.
        /// </summary>
        public void SetModelAnimationNodeKeyFrameOrientation(ushort _uiModelAnimId, string _strNodeName, ushort _uiFrameIndex, Quaternion _qOrientation)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelAnimationNodeKeyFrame);
            msg.Write(_uiModelAnimId);
            msg.Write(_strNodeName);
            msg.Write(_uiFrameIndex);
            msg.Write((byte)1);
            CraftStudioCommon.Serialization.XNAExtensions.Write(msg, _qOrientation);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Kind 2; the size components are written as they are, unlike SetModelBlockSize, which
        /// truncates each axis to a ushort.
        /// </summary>
        public void SetModelAnimationNodeKeyFrameBlockSize(ushort _uiModelAnimId, string _strNodeName, ushort _uiFrameIndex, IntVector3 _vSize)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelAnimationNodeKeyFrame);
            msg.Write(_uiModelAnimId);
            msg.Write(_strNodeName);
            msg.Write(_uiFrameIndex);
            msg.Write((byte)2);
            msg.Write(_vSize.X);
            msg.Write(_vSize.Y);
            msg.Write(_vSize.Z);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetModelAnimationNodeKeyFramePivotOffset(ushort _uiModelAnimId, string _strNodeName, ushort _uiFrameIndex, Vector3 _vOffset)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelAnimationNodeKeyFrame);
            msg.Write(_uiModelAnimId);
            msg.Write(_strNodeName);
            msg.Write(_uiFrameIndex);
            msg.Write((byte)3);
            msg.Write(_vOffset);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetModelAnimationNodeKeyFrameScale(ushort _uiModelAnimId, string _strNodeName, ushort _uiFrameIndex, Vector3 _vScale)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetModelAnimationNodeKeyFrame);
            msg.Write(_uiModelAnimId);
            msg.Write(_strNodeName);
            msg.Write(_uiFrameIndex);
            msg.Write((byte)4);
            msg.Write(_vScale);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Removal and move identify a key frame by node name, frame index and transform mode,
        /// written as a byte.
        /// </summary>
        public void RemoveModelAnimationNodeKeyFrame(ushort _uiModelAnimId, string _strNodeName, ushort _uiFrameIndex, TransformMode _transformMode)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.RemoveModelAnimationNodeKeyFrame);
            msg.Write(_uiModelAnimId);
            msg.Write(_strNodeName);
            msg.Write(_uiFrameIndex);
            msg.Write((byte)_transformMode);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The new frame index goes last, after the transform mode byte.
        /// </summary>
        public void MoveModelAnimationNodeKeyFrame(ushort _uiModelAnimId, string _strNodeName, ushort _uiFrameIndex, TransformMode _transformMode, ushort _uiNewFrameIndex)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MoveModelAnimationNodeKeyFrame);
            msg.Write(_uiModelAnimId);
            msg.Write(_strNodeName);
            msg.Write(_uiFrameIndex);
            msg.Write((byte)_transformMode);
            msg.Write(_uiNewFrameIndex);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetTileSetTileSize(ushort _uiTileSetId, ushort _uiTileSize)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetTileSetTileSize);
            msg.Write(_uiTileSetId);
            msg.Write(_uiTileSize);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Tile set block settings address a block type by a byte index within the tile set.
        /// </summary>
        public void SetBlockTypeShape(ushort _uiTileSetId, byte _uiBlockType, BlockShape _shape)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetBlockTypeShape);
            msg.Write(_uiTileSetId);
            msg.Write(_uiBlockType);
            msg.Write((byte)_shape);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetBlockTypeUVUnwrapMode(ushort _uiTileSetId, byte _uiBlockType, BlockUVUnwrapMode _unwrapMode)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetBlockTypeUVUnwrapMode);
            msg.Write(_uiTileSetId);
            msg.Write(_uiBlockType);
            msg.Write((byte)_unwrapMode);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetBlockTypeUVQuadOffset(ushort _uiTileSetId, byte _uiBlockType, byte _uiQuad, Point _uvOffset)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetBlockTypeUVQuadOffset);
            msg.Write(_uiTileSetId);
            msg.Write(_uiBlockType);
            msg.Write(_uiQuad);
            msg.Write(_uvOffset);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetBlockTypeUVQuadTransform(ushort _uiTileSetId, byte _uiBlockType, byte _uiQuad, BlockUVQuadTransform _transform)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetBlockTypeUVQuadTransform);
            msg.Write(_uiTileSetId);
            msg.Write(_uiBlockType);
            msg.Write(_uiQuad);
            msg.Write((byte)_transform);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Registers the chunk callback before sending, so chunks that arrive before this method
        /// returns are still routed. The server receives the map, revision, and the center and
        /// per-axis distance of the cube of chunks to stream, each written as three separate
        /// components. The returned id is needed to move or cancel the channel later.
        /// </summary>
        public ushort CreateMapStreamingChannel(ushort _uiMapId, ushort _uiRevisionId, IntVector3 _chunkCubeCenter, IntVector3 _chunkCubeDistance, Action<IntVector3, byte[], uint> _callback)
        {
            ushort uiMapChannelId = GetNextMapChannelId();
            maMapChunkDataChannels[uiMapChannelId] = _callback;

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.RequestMapStreaming);
            msg.Write(uiMapChannelId);
            msg.Write(_uiMapId);
            msg.Write(_uiRevisionId);
            msg.Write(_chunkCubeCenter.X);
            msg.Write(_chunkCubeCenter.Y);
            msg.Write(_chunkCubeCenter.Z);
            msg.Write(_chunkCubeDistance.X);
            msg.Write(_chunkCubeDistance.Y);
            msg.Write(_chunkCubeDistance.Z);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
            return uiMapChannelId;
        }

        /// <summary>
        /// Moves the cube of streamed chunks. It silently does nothing while disconnected, unlike
        /// most senders, which would fail on a missing client.
        /// </summary>
        public void UpdateMapStreamingChannelLocation(ushort _uiChannelId, IntVector3 _chunkCubeCenter, IntVector3 _chunkCubeDistance)
        {
            if (!IsConnected)
                return;

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MoveMapStreamingChannel);
            msg.Write(_uiChannelId);
            msg.Write(_chunkCubeCenter.X);
            msg.Write(_chunkCubeCenter.Y);
            msg.Write(_chunkCubeCenter.Z);
            msg.Write(_chunkCubeDistance.X);
            msg.Write(_chunkCubeDistance.Y);
            msg.Write(_chunkCubeDistance.Z);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Unregisters the callback before telling the server, so chunks already in flight for this
        /// channel are dropped by Pump. While disconnected it returns early and leaves the
        /// registration as it is, but Disconnect has already cleared all channels.
        /// </summary>
        public void CancelMapStreamingChannel(ushort _uiChannelId)
        {
            if (!IsConnected)
                return;

            maMapChunkDataChannels.Remove(_uiChannelId);

            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.StopMapStreaming);
            msg.Write(_uiChannelId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetMapTileSetId(ushort _uiMapId, ushort _uiTileSetId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetMapTileSetId);
            msg.Write(_uiMapId);
            msg.Write(_uiTileSetId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Start and end positions are written as IntVector3 values, followed by the block type
        /// byte and the orientation as a byte.
        /// </summary>
        public void SetMapBlockCuboidAt(ushort _uiMapId, IntVector3 _startBlockPosition, IntVector3 _endBlockPosition, byte _uiBlockType, BlockOrientation _blockOrientation)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.SetMapBlockCuboidAt);
            msg.Write(_uiMapId);
            msg.Write(_startBlockPosition);
            msg.Write(_endBlockPosition);
            msg.Write(_uiBlockType);
            msg.Write((byte)_blockOrientation);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The scene and node id identify the game object; the server assigns the component id.
        /// </summary>
        public void CreateGameObjectComponent(ushort _uiSceneId, ushort _uiNodeId, GameObjectComponentType _type)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.AddGameObjectComponent);
            msg.Write(_uiSceneId);
            msg.Write(_uiNodeId);
            msg.Write((byte)_type);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void DeleteGameObjectComponent(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.RemoveGameObjectComponent);
            msg.Write(_uiSceneId);
            msg.Write(_uiNodeId);
            msg.Write(_uiComponentId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Builds the common header for a component change: type byte, scene id, node id, component
        /// id. Each caller appends a property selector byte and the value. The selectors are per
        /// component type, so the same number means different things for, say, a camera and a
        /// physics body; the server interprets it from the component the id refers to.
        /// </summary>
        NetOutgoingMessage CreateGameObjectComponentMessage(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateGameObjectComponent);
            msg.Write(_uiSceneId);
            msg.Write(_uiNodeId);
            msg.Write(_uiComponentId);
            return msg;
        }

        public void SetGameObjectModelRendererModelId(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiModelId)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Selector 0 on a model renderer carries the model id; selector 2 below carries the
            // opacity.
            msg.Write((byte)0);
            msg.Write(_uiModelId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        internal void SetGameObjectModelRendererOpacity(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fAlpha)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)2);
            msg.Write(_fAlpha);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectMapRendererMapId(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiMapId)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Map renderers use the same selectors as model renderers: 0 for the asset id and 2
            // for opacity.
            msg.Write((byte)0);
            msg.Write(_uiMapId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        internal void SetGameObjectMapRendererOpacity(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fAlpha)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)2);
            msg.Write(_fAlpha);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectScriptedBehaviorScriptId(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiScriptId)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Selector 0 on a scripted behavior carries the script id; selectors 2, 3 and 4 below
            // add, remove and set property references.
            msg.Write((byte)0);
            msg.Write(_uiScriptId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void AddScriptedBehaviorPropertyReference(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiPropertyId, bool _bDefaultValue)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Adding a reference writes the property id, a type byte and a default value; three
            // overloads cover booleans, doubles and strings, and the type byte tells the server
            // how to read the value.
            msg.Write((byte)2);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.Boolean);
            msg.Write(_bDefaultValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void AddScriptedBehaviorPropertyReference(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiPropertyId, double _fDefaultValue)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)2);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.Number);
            msg.Write(_fDefaultValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void AddScriptedBehaviorPropertyReference(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiPropertyId, string _strDefaultValue)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)2);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.String);
            msg.Write(_strDefaultValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void RemoveScriptedBehaviorPropertyReference(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiPropertyId)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Removal needs only the property id after the selector.
            msg.Write((byte)3);
            msg.Write(_uiPropertyId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetScriptedBehaviorPropertyReferenceValue(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiPropertyId, bool _bCustomValue)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Same layout as adding a reference, under selector 4, with the value as the custom
            // value rather than the default.
            msg.Write((byte)4);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.Boolean);
            msg.Write(_bCustomValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetScriptedBehaviorPropertyReferenceValue(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiPropertyId, double _fCustomValue)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)4);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.Number);
            msg.Write(_fCustomValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetScriptedBehaviorPropertyReferenceValue(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiPropertyId, string _strCustomValue)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)4);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.String);
            msg.Write(_strCustomValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectCameraProjectionMode(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, CameraProjectionMode _projectionMode)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Camera selectors run from 0 to 4: projection mode, field of view, orthographic
            // scale, viewport position and viewport size.
            msg.Write((byte)0);
            msg.Write((byte)_projectionMode);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectCameraFOV(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fFOV)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)1);
            msg.Write(_fFOV);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectCameraOrthographicScale(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fScale)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)2);
            msg.Write(_fScale);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectCameraRenderViewportPosition(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, Vector2 _vPos)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)3);
            msg.Write(_vPos);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectCameraRenderViewportSize(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, Vector2 _vSize)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)4);
            msg.Write(_vSize);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsBodyType(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, RigidBodyType _bodyType)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Physics selectors used here are 0 body type, 1 mass, 2 collider type, 4 box size, 5
            // sphere radius, 6 capsule radius, 7 capsule height, 8 model, 9 map, 10 tile set, 12
            // freeze position and 13 freeze rotation.
            msg.Write((byte)0);
            msg.Write((byte)_bodyType);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsMass(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fMass)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)1);
            msg.Write(_fMass);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsFreezePosition(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, int _iAxisIndex, bool _bFreeze)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)12);
            // The axis index is truncated to a byte and the flag is sent as a full byte of 1 or 0.
            msg.Write((byte)_iAxisIndex);
            msg.Write(_bFreeze ? (byte)1 : (byte)0);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsFreezeRotation(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, int _iAxisIndex, bool _bFreeze)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)13);
            msg.Write((byte)_iAxisIndex);
            msg.Write(_bFreeze ? (byte)1 : (byte)0);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsColliderType(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, PhysicsColliderType _colliderType)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)2);
            msg.Write((byte)_colliderType);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsBoxSize(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, Vector3 _vBoxSize)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)4);
            msg.Write(_vBoxSize);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsSphereRadius(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fRadius)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)5);
            msg.Write(_fRadius);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsCapsuleRadius(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fRadius)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)6);
            msg.Write(_fRadius);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsCapsuleHeight(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fHeight)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)7);
            msg.Write(_fHeight);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsModelId(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiModelId)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)8);
            msg.Write(_uiModelId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsMapId(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiMapId)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)9);
            msg.Write(_uiMapId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectPhysicsTileSetId(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiTileSetId)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)10);
            msg.Write(_uiTileSetId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectTextRendererFontId(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, ushort _uiFontId)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            // Text renderer selectors are 0 font, 1 text, 2 alignment and 3 opacity.
            msg.Write((byte)0);
            msg.Write(_uiFontId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectTextRendererText(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, string _strText)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)1);
            msg.Write(_strText);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectTextRendererAlignment(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, CraftStudioCommon.TextAlignment _alignment)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)2);
            msg.Write((byte)_alignment);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetGameObjectTextRendererOpacity(ushort _uiSceneId, ushort _uiNodeId, ushort _uiComponentId, float _fAlpha)
        {
            NetOutgoingMessage msg = CreateGameObjectComponentMessage(_uiSceneId, _uiNodeId, _uiComponentId);
            msg.Write((byte)3);
            msg.Write(_fAlpha);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The 64-byte capacity is only an initial buffer size; the transform serializes itself
        /// after the document id and the buffer grows as needed.
        /// </summary>
        public void MutateDocument(ushort _uiDocumentId, DocTransform _transform)
        {
            NetOutgoingMessage msg = mClient.CreateMessage(64);
            msg.Write((byte)ClientMessageType.MutateDocument);
            msg.Write(_uiDocumentId);
            _transform.Serialize(msg);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The whiteboard is the single per-project document, so no id is written; the server
        /// answers with MutateProjectWhiteboard to every client.
        /// </summary>
        public void MutateWhiteboard(DocTransform _transform)
        {
            NetOutgoingMessage msg = mClient.CreateMessage(64);
            msg.Write((byte)ClientMessageType.MutateProjectWhiteboard);
            _transform.Serialize(msg);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void MutateScript(ushort _uiScriptId, DocTransform _transform)
        {
            // The capacity estimate grows with the transform's operation count; for 3 operations
            // it is 11 + 3 * 9 = 38 bytes.
            NetOutgoingMessage msg = mClient.CreateMessage(1 + 4 + 4 + 2 + _transform.OpCount * 9);
            msg.Write((byte)ClientMessageType.MutateScript);
            msg.Write(_uiScriptId);
            _transform.Serialize(msg);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The state index comes before the caret offsets, so the server can place the caret
        /// against a specific version of the document.
        /// </summary>
        public void UpdateAssetSubscriberCaret(ushort _uiScriptId, int _iStateIndex, TextCaret _caret)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.UpdateDocumentSubscriberCaret);
            msg.Write(_uiScriptId);
            msg.Write(_iStateIndex);
            msg.Write(_caret.StartOffset);
            msg.Write(_caret.EndOffset);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The rich text overload uses the same request type and adds the start and end text block
        /// indices after the two offsets.
        /// </summary>
        public void UpdateAssetSubscriberCaret(ushort _uiDocumentId, int _iStateIndex, RichTextCaret _caret)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.UpdateDocumentSubscriberCaret);
            msg.Write(_uiDocumentId);
            msg.Write(_iStateIndex);
            msg.Write(_caret.StartOffset);
            msg.Write(_caret.EndOffset);
            msg.Write(_caret.StartTextBlockIndex);
            msg.Write(_caret.EndTextBlockIndex);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Only the script id is sent; the server creates the property and assigns its id.
        /// </summary>
        public void AddScriptProperty(ushort _uiScriptId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptAddInput);
            msg.Write(_uiScriptId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void RemoveScriptProperty(ushort _uiScriptId, ushort _uiPropertyId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptRemoveInput);
            msg.Write(_uiScriptId);
            msg.Write(_uiPropertyId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetScriptPropertyName(ushort _uiScriptId, ushort _uiPropertyId, string _strName)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptInputName);
            msg.Write(_uiScriptId);
            msg.Write(_uiPropertyId);
            msg.Write(_strName);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetScriptPropertyType(ushort _uiScriptId, ushort _uiPropertyId, ScriptProperty.ScriptPropertyType _propertyType)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptInputType);
            msg.Write(_uiScriptId);
            msg.Write(_uiPropertyId);
            msg.Write((byte)_propertyType);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Default value setters write a type byte before the value, with one overload each for
        /// booleans, doubles and strings, so the server knows how to read it.
        /// </summary>
        public void SetScriptPropertyDefaultValue(ushort _uiScriptId, ushort _uiPropertyId, bool _bDefaultValue)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptInputDefaultValue);
            msg.Write(_uiScriptId);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.Boolean);
            msg.Write(_bDefaultValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }
        
        public void SetScriptPropertyDefaultValue(ushort _uiScriptId, ushort _uiPropertyId, double _fDefaultValue)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptInputDefaultValue);
            msg.Write(_uiScriptId);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.Number);
            msg.Write(_fDefaultValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetScriptPropertyDefaultValue(ushort _uiScriptId, ushort _uiPropertyId, string _strDefaultValue)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptInputDefaultValue);
            msg.Write(_uiScriptId);
            msg.Write(_uiPropertyId);
            msg.Write((byte)ScriptProperty.ScriptPropertyType.String);
            msg.Write(_strDefaultValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The ticket stores an Action&lt;ushort, uint&gt;, so the NodeCreated reply calls it with
        /// the ticket id and the full 32-bit node id. The node data serializes itself after the
        /// position.
        /// </summary>
        public void CreateScriptNode(ushort _uiScriptId, Point _pPosition, ScriptNodeData _nodeData, Action<ushort, uint> _nodeCreatedCallback)
        {
            ushort uiTicketId = mTicketDispenser.CreateTicket(_nodeCreatedCallback);
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptCreateNode);
            msg.Write(uiTicketId);
            msg.Write(_uiScriptId);
            msg.Write(_pPosition);
            _nodeData.Serialize(msg);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// A node string is named by its first and last node ids; the copy is placed at the given
        /// position and reported through the same NodeCreated path as CreateScriptNode.
        /// </summary>
        public void DuplicateScriptNodeString(ushort _uiScriptId, Point _pPosition, uint _uiStartNodeId, uint _uiEndNodeId, Action<ushort, uint> _nodeCreatedCallback)
        {
            ushort uiTicketId = mTicketDispenser.CreateTicket(_nodeCreatedCallback);
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptDuplicateNodeString);
            msg.Write(uiTicketId);
            msg.Write(_uiScriptId);
            msg.Write(_pPosition);
            msg.Write(_uiStartNodeId);
            msg.Write(_uiEndNodeId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void DeleteScriptNodeString(ushort _uiScriptId, uint _uiStartNodeId, uint _uiEndNodeId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptDeleteNodeString);
            msg.Write(_uiScriptId);
            msg.Write(_uiStartNodeId);
            msg.Write(_uiEndNodeId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetScriptNodePosition(ushort _uiScriptId, uint _uiNodeId, Point _pPosition)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptSetNodePosition);
            msg.Write(_uiScriptId);
            msg.Write(_uiNodeId);
            msg.Write(_pPosition);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void AttachScriptNode(ushort _uiScriptId, uint _uiNodeId, uint _uiUpNodeId, bool _bAsChild)
        {
            // The 12-byte capacity matches the fields exactly: 1 type byte, 2 for the script id,
            // two 4-byte node ids and 1 byte for the child flag.
            NetOutgoingMessage msg = mClient.CreateMessage(1 + 2 + 4 + 4 + 1);
            msg.Write((byte)ClientMessageType.MutateScriptAttachNodeString);
            msg.Write(_uiScriptId);
            msg.Write(_uiNodeId);
            msg.Write(_uiUpNodeId);
            msg.Write((byte)(_bAsChild ? 1 : 0));
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void DetachScriptNodeString(ushort _uiScriptId, uint _uiStartNodeId, uint _uiEndNodeId)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptDetachNodeString);
            msg.Write(_uiScriptId);
            msg.Write(_uiStartNodeId);
            msg.Write(_uiEndNodeId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Same layout as AttachScriptNode, except the last byte is the index of the hole the piece
        /// fills rather than a child flag.
        /// </summary>
        public void AttachScriptNodePiece(ushort _uiScriptId, uint _uiNodeId, uint _uiUpNodeId, byte _uiHoleIndex)
        {
            NetOutgoingMessage msg = mClient.CreateMessage(1 + 2 + 4 + 4 + 1);
            msg.Write((byte)ClientMessageType.MutateScriptAttachNodePiece);
            msg.Write(_uiScriptId);
            msg.Write(_uiNodeId);
            msg.Write(_uiUpNodeId);
            msg.Write(_uiHoleIndex);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        internal void DetachScriptNodePiece(ushort _uiScriptId, uint _uiNodeId)
        {
            // Seven bytes: the type byte, the script id and the 4-byte node id.
            NetOutgoingMessage msg = mClient.CreateMessage(1 + 2 + 4);
            msg.Write((byte)ClientMessageType.MutateScriptDetachNodePiece);
            msg.Write(_uiScriptId);
            msg.Write(_uiNodeId);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The hole value's encoding depends on _holeType; ScriptNodeData.SerializeHoleValue writes
        /// it so the server can read it by the same type.
        /// </summary>
        internal void SetScriptNodeHoleValue(ushort _uiScriptId, uint _uiNodeId, byte _uiHoleIndex, ScriptNodeHoleType _holeType, object value)
        {
            NetOutgoingMessage msg = mClient.CreateMessage();
            msg.Write((byte)ClientMessageType.MutateScriptSetNodeHoleValue);
            msg.Write(_uiScriptId);
            msg.Write(_uiNodeId);
            msg.Write(_uiHoleIndex);
            ScriptNodeData.SerializeHoleValue(msg, _holeType, value);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetSoundRawData(ushort _uiAssetId, byte[] _rawData)
        {
            // The capacity covers the 7-byte header (type byte, asset id, 4-byte length) plus the
            // raw data; the explicit length lets the server read the data exactly.
            NetOutgoingMessage msg = mClient.CreateMessage(1 + 2 + 4 + _rawData.Length);
            msg.Write((byte)ClientMessageType.MutateSoundRawData);
            msg.Write(_uiAssetId);
            msg.Write((uint)_rawData.Length);
            msg.Write(_rawData);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SetFontBaseCharacterSize(ushort _uiAssetId, ushort _uiBaseCharacterWidth, ushort _uiBaseCharacterHeight)
        {
            // Seven bytes: the type byte and three ushorts.
            NetOutgoingMessage msg = mClient.CreateMessage(1 + 2 + 2 + 2);
            msg.Write((byte)ClientMessageType.MutateFontBaseCharacterSize);
            msg.Write(_uiAssetId);
            msg.Write(_uiBaseCharacterWidth);
            msg.Write(_uiBaseCharacterHeight);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        internal void SetFontCharacterOffset(ushort _uiAssetId, uint _uiCharacterIndex, bool _bStartOffset, ushort _uiOffsetValue)
        {
            // The flag selects whether the start or the end offset of the character is set, and is
            // written as a byte of 1 or 0 before the offset value.
            NetOutgoingMessage msg = mClient.CreateMessage(8);
            msg.Write((byte)ClientMessageType.MutateFontCharacterOffset);
            msg.Write(_uiAssetId);
            msg.Write(_uiCharacterIndex);
            msg.Write((byte)(_bStartOffset ? 1 : 0));
            msg.Write(_uiOffsetValue);
            mClient.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }
        #endregion
    }
}
