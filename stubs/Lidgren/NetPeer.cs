// Replacement of Lidgren.Network: peers, connections and their approval over TCP sockets (every delivery method is reliable and ordered).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType { Error, StatusChanged, UnconnectedData, ConnectionApproval, Data, Receipt, DiscoveryRequest, DiscoveryResponse, VerboseDebugMessage, DebugMessage, WarningMessage, ErrorMessage, NatIntroductionSuccess, ConnectionLatencyUpdated }
    public enum NetConnectionStatus : byte { None, InitiatedConnect, ReceivedInitiation, RespondedAwaitingApproval, RespondedConnect, Connected, Disconnecting, Disconnected }
    public enum NetPeerStatus { NotRunning, Starting, Running, ShutdownRequested }
    public enum NetDeliveryMethod : byte { Unknown, Unreliable, UnreliableSequenced, ReliableUnordered, ReliableSequenced, ReliableOrdered }

    public class NetPeerConfiguration
    {
        readonly HashSet<NetIncomingMessageType> mEnabledTypes = new HashSet<NetIncomingMessageType>();

        public NetPeerConfiguration(string _strAppIdentifier) { AppIdentifier = _strAppIdentifier; }

        public string AppIdentifier { get; private set; }
        public int Port { get; set; }
        public int MaximumTransmissionUnit { get; set; } = 1408;

        public void EnableMessageType(NetIncomingMessageType _type) { mEnabledTypes.Add(_type); }
        public bool IsMessageTypeEnabled(NetIncomingMessageType _type) { return mEnabledTypes.Contains(_type); }
    }

    internal enum FrameKind : byte { Connect, Approve, Deny, Data, Disconnect }

    public class NetPeer
    {
        readonly Queue<NetIncomingMessage> mIncoming = new Queue<NetIncomingMessage>();
        readonly List<NetConnection> mConnections = new List<NetConnection>();
        TcpListener mListener;

        public NetPeer(NetPeerConfiguration _config) { Configuration = _config; }

        public NetPeerConfiguration Configuration { get; private set; }
        public NetPeerStatus Status { get; private set; }
        public int Port { get; private set; }
        public List<NetConnection> Connections { get { lock (mConnections) return new List<NetConnection>(mConnections); } }

        //----------------------------------------------------------------------
        public void Start()
        {
            // A peer opens a listener only if it is a server or has a nonzero port, and only on
            // the loopback address. Lidgren always binds a UDP socket, by default on all local
            // addresses, so there a client gets a socket too and a server is reachable from other
            // machines.
            if (Configuration.Port != 0 || this is NetServer)
            {
                mListener = new TcpListener(IPAddress.Loopback, Configuration.Port);
                mListener.Start();
                Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
                new Thread(AcceptLoop) { IsBackground = true, Name = "NetPeer accept" }.Start();
            }
            Status = NetPeerStatus.Running;
        }

        public void Shutdown(string _strReason)
        {
            foreach (NetConnection connection in Connections) connection.Disconnect(_strReason);
            if (mListener != null) mListener.Stop();
            // Shutdown completes here and sets NotRunning at once, while Lidgren passes through
            // ShutdownRequested and finishes on its network thread.
            mListener = null;
            Status = NetPeerStatus.NotRunning;
        }

        public NetOutgoingMessage CreateMessage() { return new NetOutgoingMessage(); }
        /// <summary>
        /// The capacity is ignored; Lidgren preallocates the buffer to it.
        /// </summary>
        public NetOutgoingMessage CreateMessage(int _iInitialCapacity) { return new NetOutgoingMessage(); }
        /// <summary>
        /// Empty body: nothing is pooled, unlike Lidgren, which returns the message to its pool for
        /// reuse.
        /// </summary>
        public void Recycle(NetIncomingMessage _msg) { }

        public NetIncomingMessage ReadMessage()
        {
            lock (mIncoming) return mIncoming.Count > 0 ? mIncoming.Dequeue() : null;
        }

        public void SendMessage(NetOutgoingMessage _msg, NetConnection _recipient, NetDeliveryMethod _method) { SendMessage(_msg, _recipient, _method, 0); }
        public void SendMessage(NetOutgoingMessage _msg, NetConnection _recipient, NetDeliveryMethod _method, int _iChannel) { _recipient.SendFrame(FrameKind.Data, w => WriteBuffer(w, _msg)); }

        //----------------------------------------------------------------------
        public NetConnection Connect(IPEndPoint _endPoint, NetOutgoingMessage _hail)
        {
            NetConnection connection = new NetConnection(this, _endPoint) { Status = NetConnectionStatus.InitiatedConnect };
            lock (mConnections) mConnections.Add(connection);

            new Thread(() =>
            {
                TcpClient tcpClient = new TcpClient(_endPoint.AddressFamily);
                try { tcpClient.Connect(_endPoint); }
                catch (SocketException)
                {
                    connection.Close("Failed to establish connection - no response from remote host");
                    return;
                }
                connection.Attach(tcpClient);
                connection.SendFrame(FrameKind.Connect, w => { w.Write(Configuration.AppIdentifier); WriteBuffer(w, _hail ?? CreateMessage()); });
                connection.ReceiveLoop();
            }) { IsBackground = true, Name = "NetPeer connect" }.Start();

            return connection;
        }

        void AcceptLoop()
        {
            TcpListener listener = mListener;
            while (true)
            {
                TcpClient tcpClient;
                try { tcpClient = listener.AcceptTcpClient(); }
                catch { return; }

                NetConnection connection = new NetConnection(this, (IPEndPoint)tcpClient.Client.RemoteEndPoint) { Status = NetConnectionStatus.ReceivedInitiation };
                connection.Attach(tcpClient);
                new Thread(connection.ReceiveLoop) { IsBackground = true, Name = "NetPeer receive" }.Start();
            }
        }

        //----------------------------------------------------------------------
        static void WriteBuffer(BinaryWriter _writer, NetBuffer _buffer)
        {
            _writer.Write(_buffer.LengthBits);
            _writer.Write(_buffer.PeekDataBuffer(), 0, _buffer.LengthBytes);
        }

        static NetIncomingMessage ReadBuffer(BinaryReader _reader, NetIncomingMessageType _type, NetConnection _sender)
        {
            int iLengthBits = _reader.ReadInt32();
            NetIncomingMessage msg = new NetIncomingMessage { Data = _reader.ReadBytes((iLengthBits + 7) / 8), MessageType = _type, SenderConnection = _sender, SenderEndPoint = _sender.RemoteEndPoint };
            msg.LengthBits = iLengthBits;
            return msg;
        }

        internal void Enqueue(NetIncomingMessage _msg)
        {
            lock (mIncoming) mIncoming.Enqueue(_msg);
        }

        /// <summary>
        /// Only Connected and Disconnected are ever posted through here, whereas Lidgren also
        /// reports intermediate statuses such as InitiatedConnect and RespondedAwaitingApproval.
        /// </summary>
        internal void EnqueueStatus(NetConnection _connection, NetConnectionStatus _status, string _strReason)
        {
            NetIncomingMessage msg = new NetIncomingMessage { MessageType = NetIncomingMessageType.StatusChanged, SenderConnection = _connection, SenderEndPoint = _connection.RemoteEndPoint };
            msg.Write((byte)_status);
            msg.Write(_strReason ?? "");
            Enqueue(msg);
        }

        internal void Remove(NetConnection _connection)
        {
            lock (mConnections) mConnections.Remove(_connection);
        }

        internal void HandleFrame(NetConnection _connection, byte _kind, BinaryReader _reader)
        {
            switch ((FrameKind)_kind)
            {
                case FrameKind.Connect:
                    string strAppIdentifier = _reader.ReadString();
                    NetIncomingMessage hail = ReadBuffer(_reader, NetIncomingMessageType.ConnectionApproval, _connection);
                    if (strAppIdentifier != Configuration.AppIdentifier) { _connection.Deny("Wrong application identifier!"); break; }
                    _connection.RemoteHailMessage = hail;
                    _connection.Status = NetConnectionStatus.RespondedAwaitingApproval;
                    if (Configuration.IsMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval)) Enqueue(hail);
                    else _connection.Approve();
                    break;
                case FrameKind.Approve:
                    _connection.RemoteHailMessage = ReadBuffer(_reader, NetIncomingMessageType.Data, _connection);
                    _connection.Status = NetConnectionStatus.Connected;
                    EnqueueStatus(_connection, NetConnectionStatus.Connected, "");
                    break;
                case FrameKind.Deny:
                case FrameKind.Disconnect:
                    _connection.Close(_reader.ReadString());
                    break;
                case FrameKind.Data:
                    Enqueue(ReadBuffer(_reader, NetIncomingMessageType.Data, _connection));
                    break;
            }
        }

        internal void OnApproved(NetConnection _connection, NetOutgoingMessage _hail)
        {
            lock (mConnections) mConnections.Add(_connection);
            _connection.Status = NetConnectionStatus.Connected;
            EnqueueStatus(_connection, NetConnectionStatus.Connected, "");
            _connection.SendFrame(FrameKind.Approve, w => WriteBuffer(w, _hail ?? CreateMessage()));
        }
    }

    public class NetClient : NetPeer
    {
        public NetClient(NetPeerConfiguration _config) : base(_config) { }

        public NetConnection ServerConnection { get { List<NetConnection> connections = Connections; return connections.Count > 0 ? connections[0] : null; } }
        public NetConnectionStatus ConnectionStatus { get { NetConnection connection = ServerConnection; return connection != null ? connection.Status : NetConnectionStatus.Disconnected; } }

        public void Disconnect(string _strReason) { NetConnection connection = ServerConnection; if (connection != null) connection.Disconnect(_strReason); }
        public void SendMessage(NetOutgoingMessage _msg, NetDeliveryMethod _method) { SendMessage(_msg, _method, 0); }

        public void SendMessage(NetOutgoingMessage _msg, NetDeliveryMethod _method, int _iChannel)
        {
            NetConnection connection = ServerConnection;
            // Returns nothing and drops the message silently when there is no Connected server
            // connection, whereas Lidgren's SendMessage returns a NetSendResult that says why a
            // message was not sent.
            if (connection != null && connection.Status == NetConnectionStatus.Connected) SendMessage(_msg, connection, _method, _iChannel);
        }
    }

    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration _config) : base(_config) { }
    }

    public class NetConnection
    {
        readonly object mSendLock = new object();
        TcpClient mTcpClient;
        NetworkStream mStream;

        internal NetConnection(NetPeer _peer, IPEndPoint _endPoint) { Peer = _peer; RemoteEndPoint = _endPoint; }

        public NetPeer Peer { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
        public NetConnectionStatus Status { get; internal set; }
        public NetIncomingMessage RemoteHailMessage { get; internal set; }
        public object Tag { get; set; }

        public void Approve() { Approve(null); }
        public void Approve(NetOutgoingMessage _hail) { Peer.OnApproved(this, _hail); }

        public void Deny(string _strReason)
        {
            SendFrame(FrameKind.Deny, w => w.Write(_strReason ?? ""));
            Shut();
            Status = NetConnectionStatus.Disconnected;
        }

        public void Disconnect(string _strReason)
        {
            if (Status == NetConnectionStatus.Disconnected) return;
            SendFrame(FrameKind.Disconnect, w => w.Write(_strReason ?? ""));
            Close(_strReason);
        }

        public void SendMessage(NetOutgoingMessage _msg, NetDeliveryMethod _method, int _iChannel) { Peer.SendMessage(_msg, this, _method, _iChannel); }

        /// Every send is handed to the socket at once: the window is always free
        public void GetSendQueueInfo(NetDeliveryMethod _method, int _iSequenceChannel, out int _iWindowSize, out int _iFreeWindowSlots)
        {
            _iWindowSize = 64;
            _iFreeWindowSlots = Status == NetConnectionStatus.Connected ? 64 : 0;
        }

        //----------------------------------------------------------------------
        internal void Attach(TcpClient _tcpClient)
        {
            mTcpClient = _tcpClient;
            mTcpClient.NoDelay = true;
            mStream = _tcpClient.GetStream();
        }

        internal void SendFrame(FrameKind _kind, Action<BinaryWriter> _write)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            writer.Write(0);
            writer.Write((byte)_kind);
            _write(writer);
            writer.Flush();
            byte[] bytes = frame.ToArray();
            BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);

            try
            {
                lock (mSendLock)
                {
                    if (mStream != null) mStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception) { Close("Connection lost"); }
        }

        internal void ReceiveLoop()
        {
            try
            {
                BinaryReader reader = new BinaryReader(mStream);
                while (Status != NetConnectionStatus.Disconnected)
                {
                    int iLength = reader.ReadInt32();
                    byte[] frame = reader.ReadBytes(iLength);
                    if (frame.Length < iLength) break;
                    BinaryReader frameReader = new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
                    Peer.HandleFrame(this, frame[0], frameReader);
                }
            }
            catch (Exception) { }
            Close("Connection lost");
        }

        void Shut()
        {
            lock (mSendLock)
            {
                if (mTcpClient != null) mTcpClient.Close();
                mStream = null;
            }
        }

        internal void Close(string _strReason)
        {
            bool bWasConnected;
            lock (this)
            {
                if (Status == NetConnectionStatus.Disconnected) return;
                bWasConnected = Status == NetConnectionStatus.Connected || Peer is NetClient;
                Status = NetConnectionStatus.Disconnected;
            }
            Shut();
            Peer.Remove(this);
            if (bWasConnected) Peer.EnqueueStatus(this, NetConnectionStatus.Disconnected, _strReason);
        }
    }

    public static class NetUtility
    {
        public static IPEndPoint Resolve(string _strHost, int _iPort)
        {
            IPAddress address;
            if (!IPAddress.TryParse(_strHost, out address))
            {
                address = null;
                foreach (IPAddress candidate in Dns.GetHostAddresses(_strHost))
                {
                    if (candidate.AddressFamily == AddressFamily.InterNetwork) { address = candidate; break; }
                }
            }
            return address != null ? new IPEndPoint(address, _iPort) : null;
        }

        public static void ResolveAsync(string _strHost, int _iPort, Action<IPEndPoint> _callback) { ResolveAsync(_strHost, _iPort, _callback, null); }

        public static void ResolveAsync(string _strHost, int _iPort, Action<IPEndPoint> _callback, Action<Exception> _errorCallback)
        {
            IPAddress address;
            if (IPAddress.TryParse(_strHost, out address)) { _callback(new IPEndPoint(address, _iPort)); return; }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                IPEndPoint endPoint;
                try { endPoint = Resolve(_strHost, _iPort); }
                catch (Exception e)
                {
                    if (_errorCallback != null) _errorCallback(e); else _callback(null);
                    return;
                }
                _callback(endPoint);
            });
        }

        public static IPAddress GetMyAddress(out IPAddress _mask)
        {
            _mask = IPAddress.Parse("255.0.0.0");
            return IPAddress.Loopback;
        }
    }
}
