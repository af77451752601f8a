/*
 * Keeps the client's connection to the master server over a Lidgren NetClient and routes the
 * server's replies back to callers. Connect resolves the master host asynchronously and connects
 * with the username and password as the hail message. Update is meant to be called each frame:
 * while online with no running client it retries with a growing delay, then Pump drains and
 * dispatches incoming messages. Each request registers its callback with a TicketDispenser and
 * writes the returned ticket into the message; Pump reads the ticket back from the reply and
 * passes the payload to that callback, while unsolicited roster and chat messages go to
 * RosterHandler. Server introduction and authentication-key requests made while not connected are
 * queued and replayed once a Connected status arrives; Disconnect clears the dispenser and both
 * queues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CraftStudioCommon.Project;
using CraftStudioMasterCommon;
using CraftStudioMasterCommon.Network;
using Lidgren.Network;
using CraftStudioCommon;
using CraftStudio.Project;


namespace CraftStudio
{
    /// <summary>
    /// The constructor opens no connection; the first Update call while not offline triggers
    /// Connect.
    /// </summary>
    class MasterClient
    {	
        /// <summary>
        /// The retry wait grows linearly: it is this value times the failed-attempt count, so after
        /// 0, 1 and 2 failures Update waits 0, 5 and 10 units of the elapsed time it is given.
        /// </summary>
        private const float sfMasterServerConnectionRetryDelayIncrement = 5.0f;
        /// <summary>
        /// When the failed-attempt count reaches this value, whether from resolution failures or
        /// from disconnects while online, GoOffline is called and Update stops retrying.
        /// </summary>
        private const int siMasterServerConnectionMaxConnectionAttempts = 3;

		public Action ConnectingHandler;
		public Action<UserAccountType> ConnectedHandler;
		/// <summary>
		/// The bool argument is mbWasConnected on a normal disconnect, false when hostname
		/// resolution fails, and true for a protocol mismatch or an unreadable hail.
		/// </summary>
		public Action<string, bool> DisconnectedHandler;
        public Action GoOfflineHandler;

        private TicketDispenser mTicketDispenser;
        /// <summary>
        /// Accumulates elapsed time only while online with no running client; it is reset to zero
        /// whenever Update triggers Connect, and by GoOnline.
        /// </summary>
        private float mfMasterServerReconnectionTimer;
        /// <summary>
        /// Counts failed attempts; it is reset only in GoOnline, not when a connection succeeds.
        /// </summary>
        private int miMasterServerConnectionAttempt;
        /// <summary>
        /// The roster cases in Pump call this without a null check; any exception there is caught
        /// and the message is ignored.
        /// </summary>
        public IRosterHandler RosterHandler;
        
        /// <summary>
        /// Generation counter for hostname resolution: Connect captures the current value, and any
        /// later increment, from a resolve callback, the catch block or Disconnect, makes an older
        /// callback return early.
        /// </summary>
        private uint muiActiveResolveTicket;
        
        /// <summary>
        /// Set when a Connected status arrives and cleared by Connect and Reset, so
        /// DisconnectedHandler can tell a dropped session from a connection that never came up.
        /// </summary>
        private bool mbWasConnected;

        /// <summary>
        /// When true, Update does not reconnect. It is set by the constructor argument, GoOffline
        /// and a protocol mismatch, and cleared only by GoOnline.
        /// </summary>
        public bool OfflineMode
        {
            get; private set;
        }

		/// <summary>
		/// A client that is running but still handshaking is neither connected nor stopped, so
		/// queued requests wait for it instead of starting another Connect.
		/// </summary>
		public bool IsConnected
		{
			get { return mClient != null && mClient.ConnectionStatus == NetConnectionStatus.Connected; }
		}

		public bool IsStopped
		{
			get { return mClient == null || mClient.Status == NetPeerStatus.NotRunning; }
		}

		/// <summary>
		/// Replaced by each Connect and set to null by Disconnect; Pump re-checks it after every
		/// message because a handler can disconnect in the middle of the loop.
		/// </summary>
		private NetClient mClient;

		public CraftStudioClient Game
		{
			get;
			private set;
		}

        /// <summary>
        /// Arguments of an introduction request made while not connected, kept so the same call can
        /// be replayed after connecting.
        /// </summary>
        private class ServerIntroductionRequest
	    {
			public IPEndPoint ServerEndPoint;
			public Guid? ProjectGuid;
	        public int LocalPort;
	        public string Token;
	        public Action<bool> Callback;
	    }

        /// <summary>
        /// Arguments of an authentication-key request made while not connected, kept for replay
        /// after connecting.
        /// </summary>
        private class ServerAuthKeyRequest
	    {
	        public IPEndPoint ServerEndPoint;
	        public string ServerInstanceUniqueId;
	        public Action<string> Callback;
	    }

        private List<ServerIntroductionRequest> mlServerIntroductionPendingRequests = new List<ServerIntroductionRequest>();
        private List<ServerAuthKeyRequest> mlServerAuthKeyPendingRequests = new List<ServerAuthKeyRequest>();
        
		/// <summary>
		/// With the attempt count at zero, the retry delay is zero, so if not offline the first
		/// Update connects at once.
		/// </summary>
		public MasterClient(CraftStudioClient _game, bool _bOfflineMode)
		{
			Game = _game;

			OfflineMode = _bOfflineMode;

			mTicketDispenser = new TicketDispenser();
		}

		/// <summary>
		/// OfflineMode is set before tearing down so Update will not start a new connection;
		/// GoOfflineHandler runs last, after the client is gone.
		/// </summary>
		public void GoOffline()
		{
			OfflineMode = true;
			Disconnect();

            if (GoOfflineHandler != null)
                GoOfflineHandler();
		}

		/// <summary>
		/// Resetting the counter and timer makes the retry delay start from zero again before
		/// connecting.
		/// </summary>
		public void GoOnline()
		{
			OfflineMode = false;

			miMasterServerConnectionAttempt = 0;
			mfMasterServerReconnectionTimer = 0;
			Connect();
		}



		private void Connect()
		{
			var config = new NetPeerConfiguration("CraftStudioMaster");
			mClient = new NetClient(config);
			mClient.Start();
            
            //	Reset any associated mutable state
		    mbWasConnected = false;
		    
			if (ConnectingHandler != null)
				ConnectingHandler();
		    
            // Initial buffer size allows one length byte plus the character count for each string,
            // plus one: "bob" and "pw" give 4 + 3 + 1 = 8 bytes. Lidgren grows the buffer if more
            // is needed.
            NetOutgoingMessage authMsg = mClient.CreateMessage((1 + Game.Authentication.Username.Length) + (1 + Game.Authentication.Password.Length) + 1);
			authMsg.Write(Game.Authentication.Username);
			authMsg.Write(Game.Authentication.Password);

            // Captured generation; the success callback compares it with the current value to
            // decide whether it still belongs to this call.
            uint uiResolveTicket = muiActiveResolveTicket;
            try
			{
				// Host and port can be overridden by environment variables and otherwise fall back
				// to fixed defaults. A non-numeric port makes int.Parse throw, which reaches the
				// catch below and counts as a failed attempt.
				string strSentinelAddress = Environment.GetEnvironmentVariable("CRAFTSTUDIO_MASTER_HOST") ?? "master-server.example";
				var sentinelPort = int.Parse(Environment.GetEnvironmentVariable("CRAFTSTUDIO_MASTER_PORT") ?? "4231");
				
                NetUtility.ResolveAsync(strSentinelAddress, sentinelPort, delegate (IPEndPoint _serverEndPoint)
				{
				    if(uiResolveTicket != muiActiveResolveTicket)
                    {   //  Resolution has either timed out or failed,
                        //  and the callback is not for this Connect call
				        return;
				    }
                    
                    // Advancing the generation here makes any later callback carrying the same
                    // captured value return early.
                    muiActiveResolveTicket++;
                    
				    // A null endpoint counts as a failed attempt; on the third consecutive failure
				    // GoOffline is called.
				    if(_serverEndPoint == null)
				    {
						if (DisconnectedHandler != null)
							DisconnectedHandler("Invalid hostname", false);

				        ++miMasterServerConnectionAttempt;
						if (miMasterServerConnectionAttempt >= siMasterServerConnectionMaxConnectionAttempts)
							GoOffline();

				        return;
				    }
                    
					// The hail carries the credentials written above; the server's answer arrives
					// later in Pump as a StatusChanged message.
					mClient.Connect(_serverEndPoint, authMsg);
				}, delegate (Exception e)
				{
                    // Resolution errors are reported and counted like a null endpoint.
                    muiActiveResolveTicket++;
                    
					if (DisconnectedHandler != null)
						DisconnectedHandler("Invalid hostname", false);

					++miMasterServerConnectionAttempt;
					if (miMasterServerConnectionAttempt >= siMasterServerConnectionMaxConnectionAttempts)
						GoOffline();
				});
			}
			catch
			{
                // Synchronous failures, such as an unparsable port, are counted the same way as a
                // failed resolution.
                muiActiveResolveTicket++;
                
				if (DisconnectedHandler != null)
					DisconnectedHandler("Invalid hostname", false);

				++miMasterServerConnectionAttempt;
				if (miMasterServerConnectionAttempt >= siMasterServerConnectionMaxConnectionAttempts)
					GoOffline();
			}
		}

		/// <summary>
		/// Tears down without calling DisconnectedHandler. Queued requests are discarded, so their
		/// callbacks are never invoked.
		/// </summary>
		public void Disconnect()
		{
		    //	Invalidate any resolution request
            muiActiveResolveTicket++;

            mTicketDispenser.Clear();
			
			if (mClient != null)
			{
				// Shutdown is given an empty reason string.
				mClient.Shutdown("");
				mClient = null;
			}

            mlServerIntroductionPendingRequests.Clear();
            mlServerAuthKeyPendingRequests.Clear();
		}

        /// <summary>
        /// Drops the connected and disconnected handlers before tearing down; ConnectingHandler and
        /// GoOfflineHandler are left in place.
        /// </summary>
        public void Reset()
        {
            mbWasConnected = false;

            ConnectedHandler = null;
            DisconnectedHandler = null;
            
            Disconnect();
        }

        public void Update(float _fElapsedTime)
        {
            // Reconnection runs only while online and when no client is running, so a client that
            // is still connecting is not replaced.
            if (!OfflineMode && IsStopped)
            {
                mfMasterServerReconnectionTimer += _fElapsedTime;

                // Example: after two failures, Connect runs once the timer reaches 5 × 2 = 10.
                if (mfMasterServerReconnectionTimer >= (sfMasterServerConnectionRetryDelayIncrement * miMasterServerConnectionAttempt))
                {
                    mfMasterServerReconnectionTimer = 0;
                    Connect();
                }
            }

            // Pump is called even when offline; it returns at once without a running client.
            Pump();
        }

        private void Pump()
        {
			if (mClient == null || mClient.Status != NetPeerStatus.Running)
				return;

			NetIncomingMessage msgIn;
			// mClient is re-checked on every pass because Disconnect, called from inside a case,
			// sets it to null.
			while (mClient != null && (msgIn = mClient.ReadMessage()) != null)
			{
				switch (msgIn.MessageType)
				{
					case NetIncomingMessageType.StatusChanged:
						// The first byte of a status message is the new connection status.
						NetConnectionStatus state = (NetConnectionStatus)msgIn.ReadByte();
						switch (state)
						{
							case NetConnectionStatus.Connected:
                                mbWasConnected = true;
                                
								// The server's hail begins with a UInt16 protocol number; Draft is
								// treated as Release, and any other value forces offline mode so
								// no retries follow.
								UInt16 usProtocol = msgIn.SenderConnection.RemoteHailMessage.ReadUInt16();
							    if (usProtocol == (ushort) Protocol.Draft)
							        usProtocol = (ushort) Protocol.Release;
                                if (usProtocol != (ushort)Protocol.Release)
                                {
                                    OfflineMode = true;
                                    Disconnect();

                                    if (DisconnectedHandler != null)
                                        DisconnectedHandler("Client must be updated", true);
                                    
								    // This break leaves the inner switch only; mClient is now
								    // null, so the Recycle check and the loop condition end
								    // processing.
								    break;
                                }

								UserAccountType accountType;
								try
								{
									// The next hail byte is the account type; if it cannot be read
									// the connection is dropped without marking offline, so Update
									// will retry.
									accountType = (UserAccountType)msgIn.SenderConnection.RemoteHailMessage.ReadByte();
								}
								catch
								{
									Disconnect();

									if (DisconnectedHandler != null)
										DisconnectedHandler("Got invalid message from master server", true);

									break;
								}

                                // ConnectedHandler runs before queued requests are replayed, so
                                // callers see the connection before any replayed reply.
                                if (ConnectedHandler != null)
				                    ConnectedHandler(accountType);

                                // Replay goes through the public methods; with the connection up
                                // they send instead of re-queuing, so the lists are not added to
                                // during iteration, then they are cleared.
                                foreach (var request in mlServerIntroductionPendingRequests)
                                    RequestServerIntroduction(request.ServerEndPoint, request.ProjectGuid, request.LocalPort, request.Token, request.Callback);
                                mlServerIntroductionPendingRequests.Clear();

                                foreach (var request in mlServerAuthKeyPendingRequests)
                                    GetAuthenticationKey(request.ServerEndPoint, request.ServerInstanceUniqueId, request.Callback);
                                mlServerAuthKeyPendingRequests.Clear();

								break;

							case NetConnectionStatus.Disconnected:
								// A Disconnected status carries the reason text after the status
								// byte.
								string strReason = msgIn.ReadString();
								Disconnect();

								if (DisconnectedHandler != null)
									DisconnectedHandler(strReason, mbWasConnected);

                                // The failure counts toward going offline only while online; a
                                // disconnect that follows GoOffline or a protocol mismatch is not
                                // counted.
                                if(!OfflineMode)
                                {
								    ++miMasterServerConnectionAttempt;
								    if (miMasterServerConnectionAttempt >= siMasterServerConnectionMaxConnectionAttempts)
									    GoOffline();
                                }
								break;
						}
						break;

					case NetIncomingMessageType.Data:
						// Every data message starts with a type byte that selects how the rest is
						// parsed.
						var type = (MasterServerMessageType)msgIn.ReadByte();
						switch (type)
						{
							case MasterServerMessageType.LiveProjectList:
								// Ticket-bearing replies start with the ticket; if the dispenser
								// has no callback for it, the reply is dropped.
								var ticket = msgIn.ReadUInt16();
								Action<ushort, List<LiveProjectListEntry>> sessionCallback;
	                            
                                if (!mTicketDispenser.TryConsumeTicket(ticket, out sessionCallback))
	                                break;
								
								var sessionsJsonSize = msgIn.ReadUInt16();
								if (sessionsJsonSize > 2)
								{
                                    sessionCallback(ticket, new List<LiveProjectListEntry>());
									break;
								}
								
								// The entry count is one byte, so one reply can list at most 255
								// projects.
								var totalEntries = msgIn.ReadByte();

								var entries = new List<LiveProjectListEntry>();

								// Fields are read in wire order: 16-byte GUID, address, port,
								// launch time, type, name, membership policy, description, then
								// online and total member counts. Any change on the sending side
								// must keep this order.
								for(byte i=0; i < totalEntries; ++i)
								{
									var guid = new Guid(msgIn.ReadBytes(16));
									var address = msgIn.ReadString();
									var port = msgIn.ReadInt32();
	                                var launchTime = msgIn.ReadInt64();
                                    var projectType = (ProjectType)msgIn.ReadByte();	// Bad to read this way since will break if new ones are added in middle eg Private = 2
	                                var name = msgIn.ReadString();
                                    var membershipPolicy = (CraftStudioCommon.Project.ProjectMembershipPolicy)msgIn.ReadByte();
									var description = msgIn.ReadString();
	                                
	                                var projectAddress = new ProjectAddress(address, port, guid);
                                    var entry = new LiveProjectListEntry(projectAddress, projectType, name, description);
									// The member counts follow the description on the wire, so
									// they are set after constructing the entry.
									entry.OnlineMemberCount = msgIn.ReadUInt16();
									entry.MemberCount = msgIn.ReadUInt16();
                                    entry.LaunchTime = launchTime;
                                    entry.MembershipPolicy = membershipPolicy;

									entries.Add(entry);
								}

								sessionCallback(ticket, entries);
								break;

							case MasterServerMessageType.ServerIntroduction:
								ticket = msgIn.ReadUInt16();
								// Any nonzero byte means the introduction succeeded.
								var introductionSuccess = msgIn.ReadByte() != 0;

							    Action<bool> introductionCallback;
                                if (!mTicketDispenser.TryConsumeTicket(ticket, out introductionCallback))
							        break;

							    introductionCallback(introductionSuccess);
								break;

							case MasterServerMessageType.ServerAuthenticationKey:
								ticket = msgIn.ReadUInt16();

							    // If the read throws, the callback is still invoked, with a null
							    // key.
							    var authenticationKeyAvailable = false;
							    string authenticationKey = null;
							    try
                                {
								    authenticationKeyAvailable = msgIn.ReadByte() != 0;
    							    // The key string is present only when the preceding flag byte
    							    // is nonzero.
    							    authenticationKey = authenticationKeyAvailable ? msgIn.ReadString() : null;
                                }
                                catch (Exception e)
                                {
                                }

							    Action<string> authenticationKeyCallback;
							    if (!mTicketDispenser.TryConsumeTicket(ticket, out authenticationKeyCallback))
							        break;

							    authenticationKeyCallback(authenticationKey);
								break;

                            case MasterServerMessageType.OnlinePlayersCount:
                                // If the read or the callback throws, the exception is swallowed
                                // and the reply is dropped.
                                try
                                {
                                    ticket = msgIn.ReadUInt16();
                                    uint onlinePlayersCount = msgIn.ReadUInt32();

                                    Action<ushort, uint> countCallback;
                                    if (!mTicketDispenser.TryConsumeTicket(ticket, out countCallback))
                                        break;

                                    countCallback(ticket, onlinePlayersCount);
                                }
                                catch (Exception e)
                                {
                                }
                                break;
                                
                            /*	Chat	*/
                            
                            case MasterServerMessageType.FetchRosterResponse:
                                try
                                {
                                    // The roster arrives as a length-prefixed byte block that is
                                    // deserialized through a BinaryReader.
                                    var data = new Roster();

                                    ticket = msgIn.ReadUInt16();
                                    var bytesCount = msgIn.ReadInt32();
                                    var bytes = msgIn.ReadBytes(bytesCount);
                                    using(var bytesStream = new MemoryStream(bytes))
                                    using(var reader = new BinaryReader(bytesStream))
                                        data.Deserialize(reader);

                                    Action<ushort, Roster> callback;
                                    if (!mTicketDispenser.TryConsumeTicket(ticket, out callback))
                                        break;

                                    callback(ticket, data);
                                }
                                catch (Exception e)
                                {
                                }
                                break;

                            case MasterServerMessageType.AddedRosterEntry:
                                try
                                {
                                    // Unsolicited notification with no ticket; it goes straight to
                                    // RosterHandler.
                                    var entry = RosterEntry.Deserialize(msgIn);
                                    var presence = (UserPresence)msgIn.ReadByte();

                                    RosterHandler.OnRosterEntryAdded(entry, presence);
                                }
                                catch (Exception e)
                                {
                                }
                                break;

                            case MasterServerMessageType.AddRosterEntryResponse:
                                try
                                {
                                    ticket = msgIn.ReadUInt16();
                                    var success = msgIn.ReadBoolean();

                                    Action<ushort, bool> callback;
                                    if (!mTicketDispenser.TryConsumeTicket(ticket, out callback))
                                        break;

                                    callback(ticket, success);
                                }
                                catch (Exception e)
                                {
                                }
                                break;

                            case MasterServerMessageType.ConfirmedRosterEntry:
                                // Unsolicited: only the entry ID is sent.
                                try
                                {
                                    var entryId = msgIn.ReadInt64();

                                    RosterHandler.OnRosterEntryConfirmed(entryId);
                                }
                                catch (Exception e)
                                {
                                }
                                break;

                            case MasterServerMessageType.ConfirmRosterEntryResponse:
                                try
                                {
                                    ticket = msgIn.ReadUInt16();
                                    var entryId = msgIn.ReadInt64();

                                    Action<ushort, long> callback;
                                    if (!mTicketDispenser.TryConsumeTicket(ticket, out callback))
                                        break;

                                    callback(ticket, entryId);
                                }
                                catch (Exception e)
                                {
                                }
                                break;
                                
                            case MasterServerMessageType.RemovedRosterEntry:
                                try
                                {
                                    var entryId = msgIn.ReadInt64();

                                    RosterHandler.OnRosterEntryRemoved(entryId);
                                }
                                catch (Exception e)
                                {
                                }
                                break;

                            case MasterServerMessageType.RemoveRosterEntryResponse:
                                try
                                {
                                    ticket = msgIn.ReadUInt16();
                                    var entryId = msgIn.ReadInt64();

                                    Action<ushort, long> callback;
                                    if (!mTicketDispenser.TryConsumeTicket(ticket, out callback))
                                        break;

                                    callback(ticket, entryId);
                                }
                                catch (Exception e)
                                {
                                }
                                break;

                            case MasterServerMessageType.UpdatedRosterEntry:
                                try
                                {
                                    var entryId = msgIn.ReadInt64();
                                    var presence = (CraftStudioMasterCommon.UserPresence)msgIn.ReadByte();
                                    
                                    RosterHandler.OnUserPresenceUpdated(entryId, presence);
                                }
                                catch (Exception e)
                                {
                                }
                                break;

                            case MasterServerMessageType.ChatMessageReceived:
                                try
                                {
                                    // Incoming chat has no ticket: sender entry ID, subject and
                                    // text are passed to RosterHandler.
                                    var senderEntryId = msgIn.ReadInt64();
                                    var subject = msgIn.ReadString();
                                    var text = msgIn.ReadString();
                                    
                                    RosterHandler.OnChatMessageReceived(senderEntryId, subject, text);
                                }
                                catch (Exception e)
                                {
                                }
                                break;

                            case MasterServerMessageType.SendChatMessageResponse:
                                try
                                {
                                    ticket = msgIn.ReadUInt16();
                                    var success = msgIn.ReadBoolean();

                                    Action<ushort, bool> callback;
                                    if (!mTicketDispenser.TryConsumeTicket(ticket, out callback))
                                        break;

                                    callback(ticket, success);
                                }
                                catch (Exception e)
                                {
                                }
                                break;
								
                            // Unknown message types are ignored but still recycled below.
                            default:
								break;

						}
						break;
				}

				// Recycling returns the message to Lidgren's pool; it is skipped once Disconnect
				// has cleared the client.
				if (mClient != null)
					mClient.Recycle(msgIn);
			}
		}

		/// <summary>
		/// Requires a client: unlike introductions and key requests, this is not queued when
		/// disconnected. The returned ticket equals the first argument later passed to the
		/// callback.
		/// </summary>
		public ushort RequestPublicProjects(ProjectFilter _filter, Action<ushort, List<LiveProjectListEntry>> _callback)
		{
            ushort ticket = mTicketDispenser.CreateTicket(_callback);

			var msgOut = mClient.CreateMessage();
			msgOut.Write((byte)MasterServerMessageType.LiveProjectListRequest);
			msgOut.Write(ticket);
			msgOut.Write((byte)_filter);
			mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);

			return ticket;
		}

		/// <summary>
		/// When not connected, the request is queued and a connection is started only if none is
		/// running; the callback runs later, once the reply arrives.
		/// </summary>
		internal void RequestServerIntroduction(IPEndPoint _endPoint, Guid? _projectGuid, int _iLocalPort, string _strToken, Action<bool> _introductionSuccessCallback)
		{
            if(!IsConnected)
            {
                mlServerIntroductionPendingRequests.Add(new ServerIntroductionRequest
                {
                    ServerEndPoint = _endPoint,
                    ProjectGuid = _projectGuid,
                    LocalPort = _iLocalPort,
                    Token = _strToken,
                    Callback = _introductionSuccessCallback
                });

                if (IsStopped)
                    Connect();
                
                return;
            }
            
            // Loopback is kept if looking up the local address throws.
            var myIpAddress = IPAddress.Loopback;
            try
			{
                IPAddress gatewayAddress;
				myIpAddress = NetUtility.GetMyAddress(out gatewayAddress);
			}
            catch
            {
            }

            ushort ticket = mTicketDispenser.CreateTicket(_introductionSuccessCallback);

		    var msgOut = mClient.CreateMessage(1 + 2 + (1 + _strToken.Length) + 14);
		    msgOut.Write((byte)MasterServerMessageType.ServerIntroduction);
		    msgOut.Write(ticket);
		    // Sent in this order: type, ticket, token, this client's own address with the given
		    // local port, the target endpoint, then the project GUID as text.
		    msgOut.Write(_strToken);
            msgOut.Write(new IPEndPoint(myIpAddress, _iLocalPort));
		    msgOut.Write(_endPoint);
			// An empty string stands for no project.
			msgOut.Write(_projectGuid.HasValue ? _projectGuid.Value.ToString() : "");
			mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);
		}

	    /// <summary>
	    /// Queued like introductions when not connected; once connected the reply's key, or null,
	    /// is passed to the callback.
	    /// </summary>
	    internal void GetAuthenticationKey(IPEndPoint _endPoint, string _strServerInstanceUniqueId, Action<string> _authKeyCallback)
	    {
            if(!IsConnected)
            {
                mlServerAuthKeyPendingRequests.Add(new ServerAuthKeyRequest
                {
                    ServerEndPoint = _endPoint,
                    ServerInstanceUniqueId = _strServerInstanceUniqueId,
                    Callback = _authKeyCallback
                });

                if (IsStopped)
                    Connect();

                return;
            }

            var ticket = mTicketDispenser.CreateTicket(_authKeyCallback);

	        var msgOut = mClient.CreateMessage();
	        msgOut.Write((byte)MasterServerMessageType.ServerAuthenticationKey);
	        msgOut.Write(ticket);
	        msgOut.Write(_endPoint);
	        msgOut.Write(_strServerInstanceUniqueId);
	        mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);
	    }

        /// <summary>
        /// Sent immediately with no queuing; the reply passes the ticket and the count to the
        /// callback.
        /// </summary>
        public ushort GetOnlinePlayersCount(Action<ushort, uint> _callback)
        {
            ushort ticket = mTicketDispenser.CreateTicket(_callback);
            
            var msgOut = mClient.CreateMessage();
            msgOut.Write((byte)MasterServerMessageType.OnlinePlayersCount);
            msgOut.Write(ticket);
            mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);
            
            return ticket;
        }

        //	Chat
        
        public ushort GetRoster(Action<ushort, Roster> _callback)
        {
            // All the roster and chat requests below follow the same pattern: register the
            // callback, write type byte and ticket, then any arguments, and send reliably in
            // order.
            ushort ticket = mTicketDispenser.CreateTicket(_callback);
            
            var msgOut = mClient.CreateMessage();
            msgOut.Write((byte)MasterServerMessageType.FetchRoster);
            msgOut.Write(ticket);
            mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);
            
            return ticket;
        }

        internal ushort AddRosterEntry(RosterEntryType _entryType, string _strName, Action<ushort, bool> _callback)
        {
            ushort ticket = mTicketDispenser.CreateTicket(_callback);
            
            var msgOut = mClient.CreateMessage();
            msgOut.Write((byte)MasterServerMessageType.AddRosterEntry);
            msgOut.Write(ticket);
            // The entry type is sent as one byte, before the name.
            msgOut.Write((byte)_entryType);
            msgOut.Write(_strName);
            mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);
            
            return ticket;
        }

        internal ushort ConfirmRosterEntry(long _id, Action<ushort, long> _callback)
        {
            ushort ticket = mTicketDispenser.CreateTicket(_callback);
            
            var msgOut = mClient.CreateMessage();
            msgOut.Write((byte)MasterServerMessageType.ConfirmRosterEntry);
            msgOut.Write(ticket);
            msgOut.Write(_id);
            mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);
            
            return ticket;
        }

        internal ushort RemoveRosterEntry(long _id, Action<ushort, long> _callback)
        {
            ushort ticket = mTicketDispenser.CreateTicket(_callback);
            
            var msgOut = mClient.CreateMessage();
            msgOut.Write((byte)MasterServerMessageType.RemoveRosterEntry);
            msgOut.Write(ticket);
            msgOut.Write(_id);
            mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);

            return ticket;
        }

        internal ushort SendChatMessage(long _rosterEntryId, string _strText, Action<ushort, bool> _callback)
        {
            ushort ticket = mTicketDispenser.CreateTicket(_callback);
            
            var msgOut = mClient.CreateMessage();
            msgOut.Write((byte)MasterServerMessageType.SendChatMessage);
            msgOut.Write(ticket);
            // The target is identified by its roster entry ID, not by name.
            msgOut.Write(_rosterEntryId);
            msgOut.Write(_strText);
            mClient.SendMessage(msgOut, NetDeliveryMethod.ReliableOrdered);

            return ticket;
        }

    }
}
