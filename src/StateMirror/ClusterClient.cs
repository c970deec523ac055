/*
 * Keeps a client's TCP connections to the state servers and sends requests to those servers as
 * multicast UDP datagrams. Initialize reads the settings, opens the request and control senders,
 * connects the servers and starts a heartbeat timer; each tick calls RefreshState, which drops
 * dead connections, connects new servers and asks the servers which servers they know. Every
 * connection's receive callback passes packets to ProcessReply, which stores server information or
 * uses RequestId to match a reply or chunk acknowledgement to a pending Msg and pulses it.
 * RetrySendMsg waits on that pulse and resends what is still missing. The timer, the receive
 * callbacks and the callers share the pool and the maps, each guarded by its own lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using StateMirror.MessageProcessing;

namespace StateMirror
{
    /// <summary>
    /// The client's connections to the state servers, ordered so that the first MaxTopConnections
    /// that accept items are the top ones.
    /// </summary>
    public class ClientConnectionPool
    {
        /// <summary>
        /// Keyed by each connection's RemoteIPEP; ClusterClient locks the pool object whenever it
        /// changes or enumerates this dictionary.
        /// </summary>
        private Dictionary<string, ClientConnection> _connections = new Dictionary<string, ClientConnection>();
        /// <summary>
        /// OrderConnections replaces this list with a new one rather than editing it, so a list
        /// obtained earlier from TopConnections keeps its old contents.
        /// </summary>
        private List<ClientConnection> _topConnections = new List<ClientConnection>();
        private int _maxTopConnections = Settings.Client.DefaultMaxTopConnections;

        /// <summary>Connections keyed by the server's "a.b.c.d:port"</summary>
        public Dictionary<string, ClientConnection> Connections
        {
            get { return _connections; }
        }

        public List<ClientConnection> TopConnections
        {
            get { return _topConnections; }
        }

        public int MaxTopConnections
        {
            get { return _maxTopConnections; }
            set { _maxTopConnections = value; }
        }

        /// <summary>
        /// Sorts every connection by its own comparison and keeps, in that order, up to
        /// MaxTopConnections of those that accept items. For example, with a maximum of 2 and a
        /// sorted order A, B, C, D where only B refuses items, the top list is A, C. Callers hold
        /// the pool lock.
        /// </summary>
        internal void OrderConnections()
        {
            List<ClientConnection> ordered = new List<ClientConnection>(_connections.Values);
            ordered.Sort();
            List<ClientConnection> top = new List<ClientConnection>();
            foreach (ClientConnection conn in ordered)
            {
                if (conn.AcceptsItems && top.Count < _maxTopConnections)
                    top.Add(conn);
            }
            _topConnections = top;
        }
    }

    /// <summary>
    /// Client of the state servers. Requests go out as UDP datagrams to Client2ServerPort, each
    /// naming the connections of its recipients; the replies come back over the client's TCP
    /// connections to Server2ClientPort.
    /// </summary>
    public class ClusterClient : IDisposable
    {
        /// <summary>
        /// Shared by every instance in the process and raised with Interlocked, so two clients in
        /// one process get different ids.
        /// </summary>
        private static int _instanceCount;

        private TraceSender _tracer;
        private ClientCache _cache;
        private ClientConnectionPool _connectionPool = new ClientConnectionPool();
        private MsgPool _msgPool = new MsgPool();
        /// <summary>
        /// Requests waiting for replies, keyed by RequestId; ProcessReply drops a reply whose id is
        /// not found here.
        /// </summary>
        private Dictionary<int, Msg> _pendingRequests = new Dictionary<int, Msg>();
        /// <summary>
        /// Keyed by server IP without a port, filled from UpdateReply packets; ConnectServers tries
        /// every server listed here.
        /// </summary>
        private Dictionary<string, ServerInfoForClient> _knownServers = new Dictionary<string, ServerInfoForClient>();
        /// <summary>
        /// Connection key mapped to the Environment.TickCount of its last failed open, so the
        /// server is not retried until _reconnectTimeout has passed.
        /// </summary>
        private Dictionary<string, int> _failedServers = new Dictionary<string, int>();
        private int _lastRequestId;

        private string _localIP;
        private string _clientId;
        private long _creationTime = DateTime.UtcNow.Ticks;
        private List<string> _defaultServers = new List<string>();
        private int _srv2CliPort;
        /// <summary>
        /// Payload room in one datagram: the configured length, capped at the maximum, minus the IP
        /// and UDP header bytes.
        /// </summary>
        private int _udpDataLength;
        private int _updateServerInfoPeriod;
        private int _reconnectTimeout;
        private int _ackTimeout;
        private UdpConnection _requestConn;
        private UdpConnection _ctrlConn;
        private AsyncCallback _replyCallback;
        private TickSpan _refreshTick = new TickSpan();
        private object _refreshLock = new object();
        private Timer _heartBeatTimer;

        public TraceSender Tracer
        {
            get { return _tracer; }
        }

        public ClientCache Cache
        {
            get { return _cache; }
        }

        public ClientConnectionPool ConnectionPool
        {
            get { return _connectionPool; }
        }

        public void Initialize()
        {
            // The registry setting wins; when it is empty, the first address DNS lists for the
            // host name is used, whatever its address family.
            _localIP = (string)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.LocalIP, string.Empty);
            if (string.IsNullOrEmpty(_localIP))
                _localIP = Dns.GetHostAddresses(Dns.GetHostName())[0].ToString();
            // The local IP, the process id and this instance's number, joined as ip/pid.n.
            _clientId = string.Format("{0}/{1}.{2}", _localIP, Process.GetCurrentProcess().Id, Interlocked.Increment(ref _instanceCount));

            _tracer = new TraceSender(_localIP, TracerType.Client,
                (string)RegistryHelper.GetValue(Settings.Trace.RootKey, Settings.Trace.TraceLoggerIP, null),
                (int)RegistryHelper.GetValue(Settings.Trace.RootKey, Settings.Trace.TracePort, Settings.Trace.DefaultTracePort),
                (string)RegistryHelper.GetValue(Settings.Trace.RootKey, Settings.Trace.TraceEventLogMachine, Settings.Trace.DefaultTraceEventLogMachine),
                (int)RegistryHelper.GetValue(Settings.Trace.RootKey, Settings.Trace.TraceLevel, Settings.Trace.DefaultTraceLevel));
            _cache = new ClientCache();

            string servers = (string)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.DefaultServers, string.Empty);
            // Names may be separated by semicolons, commas or spaces; each adds only its first
            // IPv4 address, and a name that resolves to none adds nothing.
            foreach (string server in servers.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (IPAddress address in Dns.GetHostAddresses(server))
                {
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        _defaultServers.Add(address.ToString());
                        break;
                    }
                }
            }
            _connectionPool.MaxTopConnections = (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.MaxTopConnections, Settings.Client.DefaultMaxTopConnections);
            _updateServerInfoPeriod = (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.UpdateServerInfoPeriod, Settings.Client.DefaultUpdateServerInfoPeriod);
            _reconnectTimeout = (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.ReconnectTimeout, Settings.Client.DefaultReconnectTimeout);
            // RetrySendMsg's first wait for replies: the base UDP timeout times the configured
            // multiplier.
            _ackTimeout = Settings.Common.InitialUdpSequenceTimeout * (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.UdpAckTimeoutMultiplier, Settings.Client.DefaultUdpAckTimeoutMultiplier);
            int heartBeatInterval = (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.ClientHeartBeatInterval, Settings.Client.DefaultClientHeartBeatInterval);

            _srv2CliPort = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.Srv2CliPort, Settings.Common.DefaultSrv2CliPort);
            int cli2SrvPort = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.Cli2SrvPort, Settings.Common.DefaultCli2SrvPort);
            int ctrlPort = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.ControlPort, Settings.Common.DefaultCtrlPort);
            string broadcastIP = (string)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.BroadcastIPAddress, Settings.Common.DefaultBroadcastAddress);
            _udpDataLength = Math.Min((int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.UdpDatagramLen, Settings.Common.DefaultUdpDatagramLen),
                Settings.Common.MaxUdpDatagramLen) - Settings.Common.IpUdpHeaderLen;

            _requestConn = new UdpConnection(_tracer, ConnectionFlags.Send | ConnectionFlags.Multicast);
            _requestConn.Open(broadcastIP, _localIP, cli2SrvPort);
            _ctrlConn = new UdpConnection(_tracer, ConnectionFlags.Send | ConnectionFlags.Multicast);
            _ctrlConn.Open(broadcastIP, _localIP, ctrlPort);
            _replyCallback = new AsyncCallback(ReplyCallback);

            // Connects directly once; the timer's zero due time then runs HeartBeat at once and
            // repeats it every heartBeatInterval milliseconds.
            ConnectServers();
            _heartBeatTimer = new Timer(HeartBeat, null, 0, heartBeatInterval);
            TraceSender.Send(_tracer, TracePriority.Info, "Client {0} started, {1} server(s) connected", _clientId, _connectionPool.Connections.Count);
        }

        public void Dispose()
        {
            // The timer is disposed first, so no further heartbeats are scheduled while the
            // connections close.
            if (_heartBeatTimer != null)
                _heartBeatTimer.Dispose();
            lock (_connectionPool)
            {
                foreach (ClientConnection conn in _connectionPool.Connections.Values)
                    conn.Close();
                _connectionPool.Connections.Clear();
                _connectionPool.TopConnections.Clear();
            }
            if (_requestConn != null)
                _requestConn.Close();
            if (_ctrlConn != null)
                _ctrlConn.Close();
            _msgPool.Dispose();
        }

        /// <summary>
        /// Once every UpdateServerInfoPeriod: drops dead connections, connects to the servers it
        /// knows and has no connection to, orders the connections and asks the servers for the
        /// servers they know.
        /// </summary>
        public void RefreshState()
        {
            // Returns at once when the period has not passed or another thread holds the refresh;
            // TryEnter keeps timer ticks from queuing behind a slow refresh.
            if (_refreshTick.Elapsed < _updateServerInfoPeriod || !Monitor.TryEnter(_refreshLock))
                return;
            try
            {
                _refreshTick.ResetToNow();
                ConnectServers();
                Msg msg = CreateRequest(RequestType.UpdateServers);
                AddRecp(msg, SendFlag.SendToAll);
                // The request gets an id but is not registered in _pendingRequests, because
                // ProcessReply handles UpdateReply packets before it looks up pending requests.
                lock (_pendingRequests)
                    msg.RequestId = ++_lastRequestId;
                if (msg.Recipients.Count > 0)
                    SendChunks(msg, false);
                RecycleRequest(msg);
            }
            finally
            {
                Monitor.Exit(_refreshLock);
            }
        }

        private void ConnectServers()
        {
            // Default servers first, then any server learned from replies, with no duplicates.
            List<string> servers = new List<string>(_defaultServers);
            lock (_knownServers)
            {
                foreach (string server in _knownServers.Keys)
                {
                    if (!servers.Contains(server))
                        servers.Add(server);
                }
            }

            lock (_connectionPool)
            {
                // Keys are collected before removal because the dictionary cannot change while it
                // is enumerated; any status other than None counts as dead, including the
                // ConnClosed that ReplyCallback sets.
                List<string> dead = new List<string>();
                foreach (ClientConnection conn in _connectionPool.Connections.Values)
                {
                    if (conn.Status != ConnectionStatus.None)
                        dead.Add(conn.RemoteIPEP);
                }
                foreach (string remoteIPEP in dead)
                {
                    TraceSender.Send(_tracer, TracePriority.Warning, "Connection to server {0} lost", remoteIPEP);
                    _connectionPool.Connections[remoteIPEP].Close();
                    _connectionPool.Connections.Remove(remoteIPEP);
                }

                foreach (string server in servers)
                {
                    string remoteIPEP = server + ":" + _srv2CliPort;
                    int failedAt;
                    // Skips a server that is already connected or whose last failed open is
                    // younger than _reconnectTimeout.
                    if (_connectionPool.Connections.ContainsKey(remoteIPEP) ||
                        _failedServers.TryGetValue(remoteIPEP, out failedAt) && TickSpan.ElapsedFrom(failedAt) < _reconnectTimeout)
                        continue;
                    ClientConnection conn = new ClientConnection(_tracer);
                    if (!conn.Open(server, _srv2CliPort))
                    {
                        // Records the failure time so the next refreshes skip this server until
                        // the timeout passes.
                        _failedServers[remoteIPEP] = Environment.TickCount;
                        continue;
                    }
                    _failedServers.Remove(remoteIPEP);
                    ServerInfoForClient si;
                    lock (_knownServers)
                    {
                        // Copies the known load and acceptance so the connection is ordered
                        // correctly before its own UpdateReply arrives.
                        if (_knownServers.TryGetValue(server, out si))
                        {
                            conn.LoadLevel = si.LoadLevel;
                            conn.AcceptsItems = si.AcceptsItems;
                        }
                    }
                    _connectionPool.Connections[conn.RemoteIPEP] = conn;
                    conn.BeginReceive(_replyCallback);
                    TraceSender.Send(_tracer, TracePriority.Info, "Connected to server {0}", conn.RemoteIPEP);
                }
                // Orders the connections again after the removals and additions so the top list
                // matches the current set.
                _connectionPool.OrderConnections();
            }
        }

        private void ReplyCallback(IAsyncResult ar)
        {
            ClientConnection conn = (ClientConnection)ar.AsyncState;
            // Zero bytes means the server closed the connection; no new receive is posted, and the
            // next ConnectServers removes the connection.
            if (conn.EndReceive(ar) == 0)
            {
                conn.Status = ConnectionStatus.ConnClosed;
                return;
            }

            PacketHeader hdr;
            // Handles every complete packet in the buffer. The packet is shifted out even when
            // processing throws, so one bad packet does not block the ones after it.
            while ((hdr = conn.GetNextPacket()) != null)
            {
                try
                {
                    ProcessReply(conn, hdr);
                }
                catch (Exception ex)
                {
                    TraceSender.Send(_tracer, TracePriority.Error, "Could not read reply {0} from {1}. {2}", hdr.Command, conn.RemoteIPEP, ex.ToString());
                }
                conn.ShiftBuffer(hdr.PacketLength);
            }
            // Posts the next receive only after the buffer is drained, so one callback at a time
            // works on this connection's buffer.
            conn.BeginReceive(_replyCallback);
        }

        private void ProcessReply(ClientConnection conn, PacketHeader hdr)
        {
            if (hdr.Command == RequestType.UpdateReply)
            {
                // An UpdateReply body is a count followed by that many serialized
                // ServerInfoForClient records.
                int count = conn.Reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    ServerInfoForClient si = ServerInfoForClient.Deserialize(conn.Reader);
                    lock (_knownServers)
                        _knownServers[si.IPAddress] = si;
                    // A server's word on itself is current; what it says of the others is as old as their last heartbeat.
                    if (si.IPAddress + ":" + _srv2CliPort != conn.RemoteIPEP)
                        continue;
                    lock (_connectionPool)
                    {
                        conn.LoadLevel = si.LoadLevel;
                        conn.AcceptsItems = si.AcceptsItems;
                        _connectionPool.OrderConnections();
                    }
                }
                return;
            }

            Msg msg;
            lock (_pendingRequests)
            {
                // A reply to a request that has already finished or timed out is no longer
                // registered and is ignored.
                if (!_pendingRequests.TryGetValue(hdr.RequestId, out msg))
                    return;
            }
            lock (msg)
            {
                // The Hashtable indexer returns null for a connection that is not a recipient of
                // this request.
                MsgRecipient recp = (MsgRecipient)msg.Recipients[conn.RemoteIPEP];
                if (recp == null)
                    return;
                if (hdr.Command == RequestType.ChunkAck)
                    recp.AckedChunks.Add(conn.Reader.ReadInt32());
                else
                    recp.SetReply(conn.Reader.ReadBytes(hdr.PacketLength - PacketHeader.SizeOf));
                // Wakes RetrySendMsg, which waits on this same Msg.
                Monitor.PulseAll(msg);
            }
        }

        /// <summary>Tells the Explorer about this client and keeps the server connections alive.</summary>
        private void HeartBeat(object state)
        {
            try
            {
                // The heartbeat also drives RefreshState, which throttles itself to once per
                // update period.
                RefreshState();
                ClientInfo info;
                lock (_pendingRequests)
                    info = new ClientInfo(_clientId, _creationTime, (uint)_cache.Count, (ushort)_pendingRequests.Count);
                lock (_connectionPool)
                {
                    foreach (ClientConnection conn in _connectionPool.Connections.Values)
                    {
                        info.Connections[conn.RemoteIPEP] = new ClientConnectionInfo(conn.RemoteAddressBytes, conn.RemotePort,
                            conn.AcceptsItems, _connectionPool.TopConnections.Contains(conn));
                    }
                }
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // Request id 0: the heartbeat expects no reply. The length is filled in after the
                // body is written.
                PacketHeader hdr = new PacketHeader(RequestType.ClientHeartBeat, 0);
                PacketHeader.Serialize(hdr, writer);
                ClientInfo.Serialize(info, writer);
                PacketHeader.FixPacketLength(writer, hdr);
                // Goes out on the control port, separate from the request datagrams.
                _ctrlConn.SendTo(ms, hdr.PacketLength, null, 1000);
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception from leaving the timer callback on a
                // thread-pool thread.
                TraceSender.Send(_tracer, TracePriority.Error, "Client heartbeat failed. {0}", ex.ToString());
            }
        }

        public Msg CreateRequest(RequestType command)
        {
            return _msgPool.GetObject(command);
        }

        public void RecycleRequest(Msg msg)
        {
            if (msg != null)
                _msgPool.StoreObject(msg);
        }

        /// <summary>
        /// Adds the servers to the request: SendToTop the top connections, every other flag every
        /// connection.
        /// </summary>
        public void AddRecp(Msg msg, SendFlag flag)
        {
            lock (_connectionPool)
            {
                // SendToTop uses only the top connections; any other flag sends to every
                // connection, with recipients keyed by RemoteIPEP so a server is never added
                // twice.
                IEnumerable connections = flag == SendFlag.SendToTop ?
                    (IEnumerable)_connectionPool.TopConnections : _connectionPool.Connections.Values;
                foreach (ClientConnection conn in connections)
                    msg.AddRecp(new MsgRecipient(conn.RemoteIPEP));
            }
        }

        /// <summary>
        /// Sends the request and waits for every recipient's reply. Datagrams that were not
        /// answered or acknowledged go again, with a longer wait each time.
        /// </summary>
        public SendResult RetrySendMsg(Msg msg)
        {
            lock (_pendingRequests)
            {
                // Registered before the first datagram goes out, so a fast reply still finds its
                // request.
                msg.RequestId = ++_lastRequestId;
                _pendingRequests[msg.RequestId] = msg;
            }
            try
            {
                lock (msg)
                {
                    // Clears replies and acknowledgements from any earlier send of the same Msg.
                    foreach (MsgRecipient recp in msg.Recipients.Values)
                        recp.Reset();
                }
                int wait = _ackTimeout;
                TickSpan sent = new TickSpan();
                for (int attempt = 0; attempt < Settings.Common.MaxUdpSequenceAttempts; attempt++)
                {
                    // The first attempt sends every chunk to every recipient; later attempts send
                    // only what is still unanswered. A failed send ends the attempt with Error,
                    // and finally still unregisters the request.
                    if (!SendChunks(msg, attempt > 0))
                        return SendResult.Error;
                    lock (msg)
                    {
                        if (!msg.IsComplete)
                            Monitor.Wait(msg, wait);
                        // Stops when every recipient has answered or failed, or when the total
                        // time since the first send exceeds the overall limit.
                        if (msg.IsComplete || sent.Elapsed > Settings.Server.DefaultMultipleSendTimeout)
                            break;
                    }
                    // The wait doubles on each attempt up to the maximum; for example, a 200 ms
                    // start gives 200, 400, 800 ms and so on until it reaches the cap.
                    wait = Math.Min(wait * 2, Settings.Common.MaxUdpSequenceTimeout);
                }
                lock (msg)
                {
                    int answered = 0;
                    // Recipients still without a reply are marked Error, so callers see which
                    // servers failed.
                    foreach (MsgRecipient recp in msg.Recipients.Values)
                    {
                        if (recp.Status == MsgRecipientStatus.ResponseReceived)
                            answered++;
                        else
                            recp.Status = MsgRecipientStatus.Error;
                    }
                    if (answered == 0)
                        return SendResult.NobodyAnswered;
                    return answered == msg.Recipients.Count ? SendResult.EverybodyAnswered : SendResult.NotEverybodyAnswered;
                }
            }
            finally
            {
                lock (_pendingRequests)
                    _pendingRequests.Remove(msg.RequestId);
            }
        }

        private static bool IsAcknowledged(Msg msg, List<MsgRecipient> recipients, int chunk)
        {
            lock (msg)
                return recipients.TrueForAll(delegate(MsgRecipient r) { return r.AckedChunks.Contains(chunk); });
        }

        /// <summary>
        /// Sends the request body in chunks, each datagram naming the connections of the
        /// recipients. On a resend, only the recipients that have not answered get
        /// the chunks that they have not acknowledged. False when a datagram could not be sent.
        /// </summary>
        private bool SendChunks(Msg msg, bool resend)
        {
            List<int> hashes = new List<int>();
            List<MsgRecipient> recipients = new List<MsgRecipient>();
            lock (_connectionPool)
            {
                foreach (MsgRecipient recp in msg.Recipients.Values)
                {
                    ClientConnection conn;
                    // On a resend, recipients that already answered or failed are skipped.
                    if (resend && recp.Status != MsgRecipientStatus.AwaitingResponse)
                        continue;
                    // A recipient whose connection has gone or is unhealthy cannot be reached, so
                    // it is marked failed, which lets IsComplete finish without it.
                    if (!_connectionPool.Connections.TryGetValue(recp.RemoteIPEP, out conn) || conn.Status != ConnectionStatus.None)
                    {
                        recp.Status = MsgRecipientStatus.Error;
                        continue;
                    }
                    // The hash of the connection's local endpoint identifies this recipient inside
                    // the datagram.
                    hashes.Add(conn.LocalIPEPHash);
                    recipients.Add(recp);
                }
            }
            // With nobody left to send to, this counts as success; the statuses already settle
            // IsComplete.
            if (hashes.Count == 0)
                return true;

            int bodyLength = (int)msg.DataStream.Length;
            // The room left after the header, the four ushort fields (8 bytes) and 4 bytes per
            // recipient hash.
            int chunkLength = _udpDataLength - PacketHeader.SizeOf - 8 - 4 * hashes.Count;
            // A ceiling division with at least one chunk: with a 2500-byte body and 1000-byte
            // chunks there are 3 chunks of 1000, 1000 and 500 bytes, and an empty body still sends
            // one chunk of length 0.
            int chunkCount = Math.Max(1, (bodyLength + chunkLength - 1) / chunkLength);
            // GetBuffer returns the underlying array, which may be longer than the data;
            // bodyLength limits what is read from it.
            byte[] body = msg.DataStream.GetBuffer();
            MemoryStream ms = new MemoryStream(_udpDataLength);
            BinaryWriter writer = new BinaryWriter(ms);
            for (int chunk = 0; chunk < chunkCount; chunk++)
            {
                // Only a multi-chunk request skips chunks that every recipient acknowledged; a
                // single chunk is always sent again.
                if (resend && chunkCount > 1 && IsAcknowledged(msg, recipients, chunk))
                    continue;
                int offset = chunk * chunkLength;
                int length = Math.Min(chunkLength, bodyLength - offset);
                // One buffer is reused for every datagram and emptied before each one is written.
                ms.SetLength(0);
                PacketHeader hdr = new PacketHeader(msg.Command, msg.RequestId);
                PacketHeader.Serialize(hdr, writer);
                writer.Write((ushort)chunk);
                writer.Write((ushort)chunkCount);
                // The chunk length is sent so a receiver can place each chunk at chunk times
                // chunkLength.
                writer.Write((ushort)chunkLength);
                writer.Write((ushort)hashes.Count);
                foreach (int hash in hashes)
                    writer.Write(hash);
                writer.Write(body, offset, length);
                PacketHeader.FixPacketLength(writer, hdr);
                if (!_requestConn.SendTo(ms, hdr.PacketLength, null, 1000))
                    return false;
            }
            return true;
        }
    }
}
