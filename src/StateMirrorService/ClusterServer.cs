/*
 * Runs a cluster node that keeps keyed binary items in memory and serves them to clients, while
 * exchanging heartbeats with peer nodes over multicast UDP. Initialize reads registry settings,
 * opens a control UDP connection, a client UDP receive connection and a TCP listener, then starts
 * a listener thread that registers accepted client sockets and a control thread that runs
 * throttled housekeeping about every 100 ms. Client request chunks arrive on the UDP receive
 * connection and are matched to a registered ServerConnection by address hash. They are handed to
 * AddChunk, and once it reports true they go to a Process*Msg handler that reads the sequence,
 * updates _itemStore and replies through that connection. The item store, connection table and
 * peer table are shared between these threads and callbacks, and ShutDown stops them in a fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Diagnostics;


using StateMirror.Core;


namespace StateMirror
{
/// <summary>
/// Four execution contexts touch this object: the listener thread, the control thread, the client
/// receive callback and the control receive callback. Enumeration and removal of the three shared
/// dictionaries is done under a lock on the dictionary object itself.
/// </summary>
public class ClusterServer
{
    /// <summary>
    /// Trace texts for CheckLicense and IsLicensePresent; the TPL entries are composite format
    /// templates whose {0} and {1} slots are filled by TraceSender.Send, for instance with the
    /// active peer count and the licensed maximum.
    /// </summary>
    private const string MESSAGE_LICENSE_NOT_FOUND = "License not found, StateMirror Server has limited functionality. If you are using trial version of the software, please find the license file in the email with StateMirror download link. If you want to buy StateMirror license, please contact StateMirror sales department.";
    private const string MESSAGE_LICENSE_EXPIRED = "License expired, StateMirror Server has limited functionality. If you want to buy StateMirror license, please contact StateMirror sales department.";
    private const string MESSAGE_TPL_SERVERS_COUNT_EXCEEDS = "The number of StateMirror servers in your deployment ({0}) exceeds the number of licensed servers ({1}). You have to buy additional licenses, please contact StateMirror sales department.";
    private const string MESSAGE_TPL_LICENSE_READ_FAILED = "License file reading failed. {0}";

    /// <summary>
    /// Thread running ListenerThreadProc; it is started only when the TCP listener initializes, so
    /// it can remain null, and ShutDown checks for that.
    /// </summary>
    private Thread _listenerThread = null;
    private TcpListener _listener = null;
    /// <summary>
    /// Thread running ControlThreadProc; it is started only if the multicast control connection
    /// opened.
    /// </summary>
    private Thread _controlThread = null;
    /// <summary>
    /// Multicast control socket: it receives peer heartbeats and accept or reject commands through
    /// CtrlReadCallback and sends this server's own heartbeats.
    /// </summary>
    private UdpConnection _ctrlConn = null;

    /// <summary>
    /// Throttle timers for the control-thread tasks. Each task returns early until its span has
    /// elapsed and then resets it, so one 100 ms loop drives work at different rates: the heartbeat
    /// interval, 1 s for clients and servers, 10 s for item expiry, 30 s for forced GC.
    /// </summary>
    private TickSpan _heartBeatTickSpan;
    private TickSpan _deadServersTickSpan;
    private TickSpan _deadClientsTickSpan;
    private TickSpan _expiredItemsTickSpan;
    private TickSpan _gcCollectTickSpan;
    /// <summary>
    /// Whether this node advertises itself as taking new items. It is flipped by AcceptItems and
    /// RejectNewItems control messages and reported in IsHave, Lock and UpdateServers replies and
    /// in heartbeats; ProcessSetMsg still stores items when it is false and only logs a warning.
    /// </summary>
    private bool _acceptsItems = true;
    /// <summary>
    /// Registered client connections keyed by an address-and-port hash; the same hash list carried
    /// in each client datagram is used to find the owning connection.
    /// </summary>
    private Dictionary<int, ServerConnection> _serverConnections;
    /// <summary>
    /// Receive-only UDP socket on the client-to-server port; its completion callback is
    /// ClientReadCallback.
    /// </summary>
    private UdpConnection _recvConn = null;
    private bool _isShutDown = false;
    /// <summary>
    /// Item store keyed by item id string; each StoreItem holds the header (lock flag, lock cookie,
    /// access tick, timeout) and the raw data bytes.
    /// </summary>
    private Dictionary<string, StoreItem> _itemStore;
    /// <summary>
    /// Used only by RemoveExpiredItems, to log the item count when it differs from the previous
    /// check.
    /// </summary>
    private int _lastStoreItemCount = 0;
    private int _clientPort = Settings.Common.DefaultSrv2CliPort;
    /// <summary>
    /// Ports and multicast address start from defaults and are overwritten from the registry in
    /// Initialize; an empty multicast setting falls back to the default there.
    /// </summary>
    private int _ctrlPort = Settings.Common.DefaultCtrlPort;
    private int _recvPort = Settings.Common.DefaultCli2SrvPort;
    private string _mcastIP = Settings.Common.DefaultBroadcastAddress;
    /// <summary>
    /// Millisecond values compared against elapsed tick spans; the dead-client and dead-server
    /// timeouts and the heartbeat interval are reloaded by OnRegChanged, the ack timeout only at
    /// startup.
    /// </summary>
    private int _deadClientTimeout = Settings.Server.DefaultDeadClientTimeout;
    private int _deadServerTimeout = Settings.Server.DefaultDeadServerTimeout;
    private int _ackTimeout = Settings.Server.DefaultAckTimeout;
    /// <summary>
    /// Payload length of a UDP datagram after the IP and UDP headers; Initialize recomputes it from
    /// the registry, and SendHeartBeat uses it as the initial capacity of its buffer.
    /// </summary>
    private int _udpBufLen = 1472;
    private int _heartBeatInterval = Settings.Server.DefaultServerHeartBeatInterval;
    /// <summary>
    /// Smoothed CPU load percentage, updated by SendHeartBeat and reported to clients and peers.
    /// </summary>
    private ushort _loadLevel = 0;
    private PerformanceCounter _perfCounter;
    /// <summary>
    /// Peer servers learned from heartbeats, keyed by their IP string; an entry for the local IP is
    /// never added.
    /// </summary>
    private Dictionary<string, ServerInfoForServer> _activeServers;
    /// <summary>
    /// Delegates created once in Initialize so every BeginReceive re-arm reuses the same instance.
    /// </summary>
    private AsyncCallback _clientReadCallback = null;
    private AsyncCallback _ctrlReadCallback = null;

    private TraceSender _tracer;

    /// <summary>
    /// Address used to open sockets, to identify the tracer, in heartbeats, and to recognize this
    /// node's own heartbeat.
    /// </summary>
    private string _localIP;
    private RegistryMonitor _registryMonitor;


    /// <summary>
    /// Has a side effect: when the file exists it decrypts it into LicenseData. A missing file, or
    /// any exception while reading or decrypting, yields false, the latter logged with the
    /// exception message. CheckLicense relies on this running before IsLicenseExpired, which reads
    /// LicenseData.
    /// </summary>
    private bool IsLicensePresent
    {
        get
        {
            if (File.Exists(LicenseFileName))
            {
                try
                {
                    ReadLicenseData();
                    return true;
                }
                catch (Exception ex)
                {
                    TraceSender.Send(_tracer, TracePriority.Error, MESSAGE_TPL_LICENSE_READ_FAILED, ex.Message);
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Resolved against the application base directory of the current AppDomain, not the process
    /// working directory.
    /// </summary>
    private string LicenseFileName
    {
        get { return Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "StateMirror.lic"); }
    }

    /// <summary>
    /// When true, ClientReadCallback sleeps 200 ms before dispatching each completed request; only
    /// CheckLicense sets it.
    /// </summary>
    private bool _isLimitedFunctionality;

    private bool IsLimitedFunctionality
    {
        get { return _isLimitedFunctionality; }
        set { _isLimitedFunctionality = value; }
    }

    /// <summary>
    /// Assigned only by ReadLicenseData; it stays null until a license file has been read
    /// successfully.
    /// </summary>
    private RegistrationData _licenseData;

    private RegistrationData LicenseData
    {
        get { return _licenseData; }
        set { _licenseData = value; }
    }

    /// <summary>
    /// DateTime.MinValue means no expiration; any other date is compared with the current UTC time.
    /// Reading this before LicenseData is set would dereference null.
    /// </summary>
    private bool IsLicenseExpired
    {
        get { return LicenseData.ExpirationDate != DateTime.MinValue && DateTime.UtcNow > LicenseData.ExpirationDate; }
    }



    /// <summary>
    /// Order matters: the local IP is resolved first because the TraceSender is built from it,
    /// timeout settings are loaded through OnRegChanged before the registry monitor exists, and
    /// each socket is opened before the thread or receive loop that uses it starts. Failed opens
    /// are not thrown; the matching thread or receive loop is simply not started.
    /// </summary>
    public void Initialize()
    {
        // An explicit local IP in the registry overrides DNS; an empty or absent setting falls
        // through to host name resolution.
        _localIP = (string)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.LocalIP, string.Empty);
        if (string.IsNullOrEmpty(_localIP))
        {
            // Takes whichever address DNS lists first for the host name. Any failure, including an
            // empty address list and the empty-result exception thrown just below, is caught and
            // rethrown wrapped with the message about not obtaining the local IP.
            try
            {
                // приходится определять единственный IP самому:
                _localIP = Dns.GetHostAddresses(Dns.GetHostName())[0].ToString();
                if (string.IsNullOrEmpty(_localIP))
                {
                    throw new StateMirrorException("Cannot resolve local IP address, please specify what local IP address should be used.");
                }
            }
            catch (Exception ex)
            {
                throw new StateMirrorException("Cannot obtain local IP address.", ex);
            }
        }

        // Trace settings come from their own registry root; a null logger IP or event-log machine
        // is passed unchanged to TraceSender.
        string traceLoggerIP = (string)RegistryHelper.GetValue(Settings.Trace.RootKey, Settings.Trace.TraceLoggerIP, null);
        int traceLevel = (int)RegistryHelper.GetValue(Settings.Trace.RootKey, Settings.Trace.TraceLevel, Settings.Trace.DefaultTraceLevel);
        string traceEventLogMachine = (string)RegistryHelper.GetValue(Settings.Trace.RootKey, Settings.Trace.TraceEventLogMachine, null);
        int tracePort = (int)RegistryHelper.GetValue(Settings.Trace.RootKey, Settings.Trace.TracePort, Settings.Trace.DefaultTracePort);
        _tracer = new TraceSender(_localIP, TracerType.Server, traceLoggerIP, tracePort, traceEventLogMachine, traceLevel);
        
        _clientPort = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.Srv2CliPort, Settings.Common.DefaultSrv2CliPort);
        _ctrlPort = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.ControlPort, Settings.Common.DefaultCtrlPort);
        _recvPort = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.Cli2SrvPort, Settings.Common.DefaultCli2SrvPort);
        // Read with a null default so the absent case can be detected and logged further down,
        // after the tracer exists.
        _mcastIP = (string)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.BroadcastIPAddress, null);

        _ackTimeout = (int)RegistryHelper.GetValue(Settings.Server.RootKey, Settings.Server.AckTimeout, Settings.Server.DefaultAckTimeout);

        // UDP datagram size
        int udpDatagramLength = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.UdpDatagramLen, Settings.Common.DefaultUdpDatagramLen);
        // Subtracting the combined IP and UDP header length leaves the payload size a single
        // datagram can carry.
        _udpBufLen = udpDatagramLength - Settings.Common.IpUdpHeaderLen;

        // Any payload above 32740 bytes is clamped to 32740; smaller values are kept as computed,
        // and no lower bound is applied.
        if (_udpBufLen > 32740)
        {
            _udpBufLen = 32740;
        }

        // Called directly with this as sender to load the dead-client, dead-server and heartbeat
        // interval settings before the control thread starts using them; later changes arrive
        // through the registry monitor registered at the end.
        OnRegChanged(this, EventArgs.Empty);

        if (_mcastIP == null || _mcastIP.Length == 0)
        {
            _mcastIP = Settings.Common.DefaultBroadcastAddress;
            TraceSender.Send(_tracer, TracePriority.Warning, "Broadcast address setting not found, using default: {0}", _mcastIP);
        }

        // Created before the control thread starts, because ControlThreadProc reads all five spans
        // on its first pass.
        _heartBeatTickSpan = new TickSpan();
        _deadServersTickSpan = new TickSpan();
        _deadClientsTickSpan = new TickSpan();
        _expiredItemsTickSpan = new TickSpan();
        _gcCollectTickSpan = new TickSpan();

        _clientReadCallback = new AsyncCallback(ClientReadCallback);
        _ctrlReadCallback = new AsyncCallback(CtrlReadCallback);

        // Total processor time across all CPUs; SendHeartBeat samples it with NextValue to update
        // _loadLevel.
        _perfCounter = new PerformanceCounter();
        _perfCounter.CategoryName = "Processor";
        _perfCounter.CounterName = "% Processor Time";
        _perfCounter.InstanceName = "_Total";

        _serverConnections = new Dictionary<int, ServerConnection>();

        _activeServers = new Dictionary<string, ServerInfoForServer>();

        _itemStore = new Dictionary<string, StoreItem>();

        // The control connection both receives and multicasts. Receiving is armed before the
        // control thread starts so peer heartbeats are collected from the start; if Open fails,
        // neither receiving nor the control thread runs, so there is no housekeeping and no
        // heartbeat.
        _ctrlConn = new UdpConnection( _tracer, ConnectionFlags.Recv | ConnectionFlags.Send | ConnectionFlags.Multicast );
        if (_ctrlConn.Open( _mcastIP, _localIP, _ctrlPort ))
        {
            _ctrlConn.BeginReceive( _ctrlReadCallback );

            _controlThread = new Thread( new ThreadStart( ControlThreadProc ) );
            _controlThread.Start();
        }

        // Client requests arrive on this socket; if Open fails, no client datagram is ever
        // processed.
        _recvConn = new UdpConnection( _tracer, ConnectionFlags.Recv );
        if (_recvConn.Open( _mcastIP, _localIP, _recvPort ))
        {
            _recvConn.BeginReceive( _clientReadCallback );
        }

        // TCP listener on the server-to-client port; accepted sockets become ServerConnection
        // objects through which replies and acks are sent.
        _listener = new TcpListener( _tracer, _localIP, _clientPort );

        if (_listener.Initialize())
        {
            _listenerThread = new Thread( new ThreadStart( ListenerThreadProc ) );
            _listenerThread.Start();
        }

        // Runs once the sockets are up; _activeServers is still empty here, so peer counts are
        // compared against the license only on the eight-hourly recheck in ControlThreadProc.
        CheckLicense();

        // Registers OnRegChanged so timeout and heartbeat settings are reloaded when the registry
        // changes.
        _registryMonitor = RegistryMonitor.InitializeRegistryMonitor( new EventHandler( OnRegChanged ) );
        
        TraceSender.Send(_tracer, TracePriority.Info, "Server started");
    }

    /// <summary>
    /// Sets _isShutDown first so the listener and control loops stop at their next check, closes
    /// the TCP listener and every client connection, waits for both threads, then closes the UDP
    /// sockets. The UDP sockets close last, so a heartbeat sent during the control thread's final
    /// pass still has an open socket.
    /// </summary>
    public void ShutDown()
    {
        TraceSender.Send(_tracer, TracePriority.Info, "Shutdown in progress...");

        _isShutDown = true;

        if (_listener != null)
        {
            _listener.Close();
        }

        if (_serverConnections != null)
        {
            // Closed under the connection lock so the listener and control threads cannot add or
            // remove entries during the enumeration; the entries stay in the dictionary.
            lock (_serverConnections)
            {
                foreach (ServerConnection conn in _serverConnections.Values)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        // Polls every 10 ms with no upper limit. The control thread leaves within about one 100 ms
        // sleep plus one pass; the listener thread leaves only after its blocking Accept call
        // comes back and the loop sees the flag.
        while ((_listenerThread != null && _listenerThread.IsAlive) || (_controlThread != null && _controlThread.IsAlive))
        {
            Thread.Sleep( 10 );
        }

        if (_recvConn != null)
        {
            _recvConn.Close();
        }

        if (_ctrlConn != null)
        {
            _ctrlConn.Close();
        }

        if (_activeServers != null)
        {
            _activeServers.Clear();
        }

        TraceSender.Send(_tracer, TracePriority.Info, "Shutdown complete");
    }

    /// <summary>
    /// Builds a header-only reply: PacketLength is exactly PacketHeader.SizeOf, the buffer is that
    /// size, and the stream is created with publiclyVisible true, which lets GetBuffer return the
    /// array. The requestId is echoed so the client can match the ack to its request. A failed
    /// BeginSend is only logged and not retried.
    /// </summary>
    private void SendAck(RequestType reqType, ServerConnection conn, int requestId)
    {
        PacketHeader ackHdr = new PacketHeader(reqType, requestId);
        ackHdr.PacketLength = PacketHeader.SizeOf;
        byte[] buf = new byte[ackHdr.PacketLength];
        MemoryStream ms = new MemoryStream(buf, 0, ackHdr.PacketLength, true, true);
        BinaryWriter writer = new BinaryWriter(ms);
        PacketHeader.Serialize(ackHdr, writer);

        TraceSender.Send(_tracer, TracePriority.Debug, "Sending ACK, msgId {0}, cmd={1} to {2}",
            requestId, reqType, conn.RemoteIPEP);
        if (!conn.BeginSend(ms, ackHdr.PacketLength, _ackTimeout))
        {
            TraceSender.Send(_tracer, TracePriority.Error, "Sending ACK failed, msgId {0}, cmd={1} to {2}",
                requestId, reqType, conn.RemoteIPEP);
        }
    }

    /// <summary>
    /// Stores or overwrites an item from a completed Set request whose body is the item id string,
    /// an ItemHeader, then data bytes filling the rest of the request. An existing item is
    /// overwritten even if its lock cookie differs from the supplied one, which is only logged, and
    /// the write happens even when this node rejects new items. Deserialization failures return
    /// without an ack.
    /// </summary>
    private void ProcessSetMsg(ServerConnection connection, int requestId)
    {
        TraceSender.Send(_tracer, TracePriority.Debug, "ClusterServer:ProcessSetMsg - Started.");

        // get the sequence
        BinaryReader reader;

        ReceiveSequence sequence;

        // Unlike the other handlers, this one checks that the sequence exists and returns without
        // an ack when it does not.
        if (connection.Sequences.ContainsKey( requestId ))
        {
            sequence = connection.Sequences[requestId];
            reader = sequence.SequenceReader;
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "ProcessSetMsg from {0}: sequence with key {1} dosn't exists.",
                connection.RemoteIPEP, requestId);

            return;
        }

        // deserialize the information
        string itemId = "unknown";
        ItemHeader itemHdr;
        try
        {
            itemId = reader.ReadString();
            itemHdr = ItemHeader.Deserialize(reader);
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "Set {0} from {1}: could not deserialize item id and item header. {2}",
                itemId, connection.RemoteIPEP, ex.ToString());

            return;
        }

        if (!_acceptsItems)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, 
                                    "Set {0} from {1}: client asked to save this itema regardless of the fact that this server does not accept items." +
                                    "Saving in progress.",
                                    itemId, connection.RemoteIPEP);
        }

        // deserialize the data
        int pos = (int)reader.BaseStream.Position;
        // Data length is whatever remains of the request: for example RequestLength 120 with the
        // reader at 40 after the id and header leaves 80 data bytes.
        byte[] storedData = reader.ReadBytes( sequence.RequestLength - pos );
        // The data has been copied out, so the sequence buffer is cleared before the store is
        // touched.
        sequence.Clear();

        // id from client? unlock always!
        itemHdr.Locked = false;
        // Storing counts as an access: RemoveExpiredItems measures an item's age from AccessTick
        // against its Header.Timeout.
        itemHdr.AccessTick = Environment.TickCount;

        // make new item
        StoreItem item;

        // save item
        StoreItem foundItem = null;
        // Captured inside the lock so the mismatch check below compares the cookie the item held
        // before it was replaced.
        int foundLockCookie = 0;

        lock (_itemStore)
        {
            // The header object is replaced wholesale, so the lock cookie, timeout and every other
            // header field take the client's values.
            if (_itemStore.ContainsKey(itemId))
            {
                foundItem = _itemStore[itemId];
                foundLockCookie = foundItem.Header.LockCookie;

                foundItem.Header = itemHdr;
                foundItem.Data = storedData;
            }
            else
            {
                item = new StoreItem(itemId, itemHdr, storedData);
                _itemStore.Add( itemId, item );
            }
        } // lock

        // lock cookie control
        if (foundItem != null && foundLockCookie != itemHdr.LockCookie)
        {
            TraceSender.Send(_tracer, TracePriority.Error,
                        "Set {0}: msgId={1}. LockCookie mismatch - existing lockId={2}, supplied lockId={3}. Item overwritten.",
                        itemId, requestId, foundLockCookie, itemHdr.LockCookie);
        }

        TraceSender.Send(_tracer, TracePriority.Debug, 
                                    "Set {0}: sending ack, msgId={1}. Item lockId={2}",
                                    itemId, requestId, itemHdr.LockCookie);

        SendAck(RequestType.Set, connection, requestId);
    }

    /// <summary>
    /// Clears the lock flag of an item regardless of lock cookie and leaves its access tick alone;
    /// an absent item is logged as an error but still acknowledged.
    /// </summary>
    private void ProcessUndoLockMsg(ServerConnection connection, int requestId)
    {
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        string itemId;

        try
        {
            itemId = reader.ReadString();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "UndoLock from {0}: could not deserialize item id. {1}",
                connection.RemoteIPEP, ex.ToString());

            return;
        }

        if (_itemStore.ContainsKey(itemId))
        {
            _itemStore[itemId].Header.Locked = false;
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.Error, "UndoLock {0} from {1}: failed, item not present", itemId,
                connection.RemoteIPEP);
        }

        SendAck( RequestType.UndoLock, connection, requestId );
    }

    /// <summary>
    /// Releases a lock only when the supplied cookie equals the stored one; a stale cookie leaves
    /// the item locked. Every outcome after a clean read, including an absent item or a cookie
    /// mismatch, is acknowledged, so the ack alone does not tell the client whether the release
    /// took effect.
    /// </summary>
    private void ProcessReleaseMsg(ServerConnection connection, int requestId)
    {
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        string itemId = "unknown";
        int lockCookie;

        try
        {
            itemId = reader.ReadString();
            lockCookie = reader.ReadInt32();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "Release {0} from {1}: could not deserialize item id and lock cookie. {2}",
                itemId, connection.RemoteIPEP, ex.ToString());

            return;
        }

        if (_itemStore.ContainsKey(itemId))
        {
            StoreItem item = _itemStore[itemId];
            if (item.Header.LockCookie == lockCookie)
            {
                item.Header.Locked = false;

                TraceSender.Send(_tracer, TracePriority.Debug, "Release {0} from {1}: ok", itemId, connection.RemoteIPEP);
            }
            else
            {
                TraceSender.Send(_tracer, TracePriority.AdvancedInfo, "Release {0} from {1}: failed, existing lock cookie is {2}, supplied lock cookie is {3}",
                    itemId, connection.RemoteIPEP, item.Header.LockCookie, lockCookie);
            }
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.AdvancedInfo, "Release {0} from {1}: ok, item not present", itemId, connection.RemoteIPEP);
        }

        SendAck( RequestType.Release, connection, requestId );
    }

    /// <summary>
    /// Overwrites the stored lock cookie with the client's value without touching the Locked flag
    /// or access tick, so later Release and Remove requests carrying that cookie will match on this
    /// node. Absent items are logged and still acknowledged.
    /// </summary>
    private void ProcessSyncLockMsg(ServerConnection connection, int requestId)
    {
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        string itemId = "unknown";
        int lockCookie;

        try
        {
            itemId = reader.ReadString();
            lockCookie = reader.ReadInt32();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "SyncLock {0} from {1}: could not deserialize item id and lock cookie. {2}",
                itemId, connection.RemoteIPEP, ex.ToString());

            return;
        }

        if (_itemStore.ContainsKey(itemId))
        {
            StoreItem item = _itemStore[itemId];
            item.Header.LockCookie = lockCookie;

            TraceSender.Send(_tracer, TracePriority.Debug, "SyncLock {0} from {1}: ok", itemId, connection.RemoteIPEP);
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.AdvancedInfo, "SyncLock {0} from {1}: ok, item not present", itemId, connection.RemoteIPEP);
        }

        SendAck(RequestType.Release, connection, requestId);
    }

    /// <summary>
    /// Removes an item only when its current lock cookie is among the cookies listed in the
    /// request. The body is the item id followed by 32-bit cookies up to RequestLength.
    /// </summary>
    private void ProcessRemoveMsg(ServerConnection connection, int requestId)
    {
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        string itemId;

        try
        {
            itemId = reader.ReadString();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "Remove from {0}: could not deserialize item id. {1}", 
                connection.RemoteIPEP, ex.ToString());
            return;
        }

        // Used as a set: duplicate cookies collapse into one key, and an empty list means an
        // existing item is never removed. Example: cookies 3, 5, 5 give keys {3, 5}; an item
        // holding cookie 5 is removed, one holding 4 is kept.
        Dictionary<int, int> cookies = new Dictionary<int, int>();

        // Reads cookies until the reader reaches the request length; any exception while reading
        // one abandons the request without an ack.
        while (reader.BaseStream.Position < sequence.RequestLength)
        {
            int cookie;

            try
            {
                cookie = reader.ReadInt32();
            }
            catch (Exception ex)
            {
                TraceSender.Send(_tracer, TracePriority.Warning,
                    "Remove {0} from {1}: could not deserialize lock cookie. {2}", itemId, connection.RemoteIPEP, ex.ToString());
                return;
            }

            if (!cookies.ContainsKey( cookie ))
            {
                cookies.Add( cookie, 0 );
            }
        }

        // Lookup, cookie test and removal share one lock, so the item cannot be replaced between
        // the check and Remove.
        lock (_itemStore)
        {
            if (_itemStore.ContainsKey( itemId ))
            {
                StoreItem item = _itemStore[itemId];
                if (cookies.ContainsKey( item.Header.LockCookie ))
                {
                    _itemStore.Remove( itemId );

                    TraceSender.Send(_tracer, TracePriority.Debug, "Remove {0} from {1}: ok", itemId, connection.RemoteIPEP);
                }
                else
                {
                    TraceSender.Send(_tracer, TracePriority.AdvancedInfo, "Remove {0} from {1}: failed, existing lock cookie is {2}, there is no such value amongst supplied {3} lock cookies",
                        itemId, connection.RemoteIPEP, item.Header.LockCookie, cookies.Count);
                }
            }
            else
            {
                TraceSender.Send(_tracer, TracePriority.Debug, "Remove {0} from {1}: ok, item not present", itemId, connection.RemoteIPEP);
            }
        }

        SendAck( RequestType.Remove, connection, requestId );
    }

    /// <summary>
    /// Pushes an item's access tick back by the supplied timeout. RemoveExpiredItems expires an
    /// item once the time since AccessTick exceeds Header.Timeout, so with Timeout 20000 and a
    /// request value of 5000 the item starts with 5000 already elapsed and expires about 15000
    /// later; a value of 0 acts like a fresh access.
    /// </summary>
    private void ProcessResetTimeoutMsg(ServerConnection connection, int requestId)
    {
        TraceSender.Send(_tracer, TracePriority.Debug, "ClusterServer:ProcessResetTimeoutMsg - Started.");

        ReceiveSequence sequence = connection.Sequences[requestId];
        if (sequence == null)
        {
            TraceSender.Send(_tracer, TracePriority.Error, "ClusterServer.ProcessResetTimeoutMsg - Unable to find receive sequence by ID: {0}", requestId);
            return;
        }

        BinaryReader reader = sequence.SequenceReader;
        // A null reader or a base stream that cannot be read stops processing with no ack.
        if (reader == null || !reader.BaseStream.CanRead)
        {
            TraceSender.Send(_tracer, TracePriority.Error, "ClusterServer:ProcessResetTimeoutMsg - Unable to instantate sequence reader.");
            return;
        }

        // process message
        string itemId;
        try
        {
            itemId = reader.ReadString();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "ClusterServer:ProcessResetTimeoutMsg - Request from {0}: could not deserialize item id." +
                              "{2}Stack trace: {1}", connection.RemoteIPEP, ex.ToString(), Environment.NewLine);

            return;
        }

        // Read separately from the id so a truncated timeout field is logged at Error level, while
        // an unreadable id is only a Warning.
        int timeout = 0;
        try
        {
            timeout = reader.ReadInt32();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Error, "ClusterServer:ProcessResetTimeoutMsg - Request from {0}: couldn't deserialize item timeout, " +
                              "item ID: {0}.{2}Stack trace: {1}.", connection.RemoteIPEP, ex.ToString(), Environment.NewLine);

            return;
        }

        if (_itemStore.ContainsKey(itemId))
        {
            StoreItem item = _itemStore[itemId];
            item.Header.AccessTick = Environment.TickCount - timeout;

            TraceSender.Send(_tracer, TracePriority.Debug, "ClusterServer:ProcessResetTimeoutMsg - Request {0} from {1}: processed successfully", itemId, connection.RemoteIPEP);
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.Debug, "ClusterServer:ProcessResetTimeoutMsg - Request {0} from {1}, succeeded, but item not found in storage.",
                itemId, connection.RemoteIPEP);
        }

        SendAck(RequestType.ResetTimeout, connection, requestId);

        TraceSender.Send(_tracer, TracePriority.Debug, "ClusterServer:ProcessResetTimeoutMsg - Completed.");
    }

    /// <summary>
    /// Clears the lock and refreshes the access tick, restarting the item's expiry window; the lock
    /// cookie is not checked. Absent items are still acknowledged.
    /// </summary>
    private void ProcessUnlockMsg(ServerConnection connection, int requestId)
    {
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        string itemId;

        try
        {
            itemId = reader.ReadString();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "Unlock from {0}: could not deserialize item id. {1}", 
                connection.RemoteIPEP, ex.ToString());
            return;
        }

        if (_itemStore.ContainsKey(itemId))
        {
            StoreItem item = _itemStore[itemId];
            item.Header.AccessTick = Environment.TickCount;
            item.Header.Locked = false;

            TraceSender.Send(_tracer, TracePriority.Debug, "Unlock {0} from {1}: ok", itemId, connection.RemoteIPEP);
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.Debug, "Unlock {0} from {1}: ok, item not present", itemId, connection.RemoteIPEP);
        }

        SendAck( RequestType.ResetTimeout, connection, requestId );
    }

    /// <summary>
    /// Answers whether this node holds an item and changes nothing in the store. The reply is a
    /// header plus a manifest; for an absent item the manifest is left as constructed, but in both
    /// cases it carries _acceptsItems and _loadLevel, so the client learns this node's state either
    /// way.
    /// </summary>
    private void ProcessIsHaveMsg(ServerConnection connection, int requestId)
    {
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        string itemId;
        try
        {
            itemId = reader.ReadString();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "IsHave from {0}: could not deserialize item id. {1}",
                connection.RemoteIPEP, ex.ToString());
            return;
        }

        ItemManifest manifest = new ItemManifest();

        PacketHeader replyHeader = new PacketHeader(RequestType.IsHaveReply, requestId);
        // The reply length is fixed because the manifest has a constant length, so the buffer can
        // be sized before the store lookup.
        replyHeader.PacketLength = PacketHeader.SizeOf + ItemManifest.ManifestLength;

        if (_itemStore.ContainsKey(itemId))
        {
            StoreItem item = _itemStore[itemId];
            manifest.FillFromHeader( item.Header );

            TraceSender.Send(_tracer, TracePriority.Debug, "IsHave {0} from {1}: ok, locked={2}, lockCookie={3}",
                itemId, connection.RemoteIPEP, item.Header.Locked, item.Header.LockCookie);
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.Debug, "IsHave {0} from {1}: ok, item not found", itemId, connection.RemoteIPEP);
        }

        manifest.ServerAcceptsItems = _acceptsItems;
        manifest.LoadLevel = _loadLevel;

        byte[] buf = new byte[replyHeader.PacketLength];
        MemoryStream ms = new MemoryStream( buf, 0, replyHeader.PacketLength, true, true );
        BinaryWriter writer = new BinaryWriter( ms );
        PacketHeader.Serialize( replyHeader, writer );
        ItemManifest.Serialize( manifest, writer );
        
        TraceSender.Send(_tracer, TracePriority.Debug, "IsHave {0} from {1}: sending reply {2} bytes", 
            itemId, connection.RemoteIPEP, replyHeader.PacketLength );

        if (connection.BeginSend(ms, replyHeader.PacketLength, _ackTimeout) == false)
        {
            TraceSender.Send(_tracer, TracePriority.Error, "IsHave {0} from {1}: failed, send error",
                itemId, connection.RemoteIPEP);
        }
    }

    /// <summary>
    /// Returns an item as header, manifest, then its raw data bytes. When the item is absent the
    /// reply still goes out with an unfilled manifest and no data, so its length stays header plus
    /// manifest. The item's lock and access tick are not changed.
    /// </summary>
    private void ProcessGetMsg(ServerConnection connection, int requestId)
    {
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        string itemId;
        try
        {
            itemId = reader.ReadString();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "Get from {0}: could not deserialize item id. {1}", 
                connection.RemoteIPEP, ex.ToString());
            return;
        }

        StoreItem item = null;
        ItemManifest manifest = new ItemManifest();

        PacketHeader replyHeader = new PacketHeader( RequestType.GetReply, requestId );
        replyHeader.PacketLength = PacketHeader.SizeOf + ItemManifest.ManifestLength;

        if (_itemStore.ContainsKey(itemId))
        {
            item = _itemStore[itemId];
            manifest.FillFromHeader( item.Header );

            // PacketLength grows by the data size so the buffer allocated below fits exactly: 500
            // data bytes add 500 to header plus manifest.
            replyHeader.PacketLength += item.Data.Length;

            TraceSender.Send(_tracer, TracePriority.Debug, "Get {0} from {1}: ok, msgId={2}", 
                itemId, connection.RemoteIPEP, requestId);
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.AdvancedInfo, "Get {0} from {1}: failed, item not found", 
                itemId, connection.RemoteIPEP);
        }

        byte[] buf = new byte[replyHeader.PacketLength];
        MemoryStream ms = new MemoryStream( buf, 0, replyHeader.PacketLength, true, true );
        BinaryWriter writer = new BinaryWriter( ms );
        PacketHeader.Serialize( replyHeader, writer );
        ItemManifest.Serialize( manifest, writer );
        
        if (item != null)
        {
            writer.Write( item.Data );
        }

        if (connection.BeginSend(ms, replyHeader.PacketLength, _ackTimeout) == false)
        {
            TraceSender.Send(_tracer, TracePriority.Error, "Get {0} from {1}: failed, send error", 
                itemId, connection.RemoteIPEP);
        }

    }

    /// <summary>
    /// Tries to lock an existing item. If the manifest built from the stored header says it is not
    /// already locked, the item is marked locked, its cookie incremented and LockTick recorded, and
    /// the reply carries the new cookie with lock age 0. If it was already locked, the manifest
    /// reports the existing lock unchanged. An absent item is not created.
    /// </summary>
    private void ProcessLockMsg(ServerConnection connection, int requestId)
    {
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        string itemId;

        try
        {
            itemId = reader.ReadString();
        }
        catch (Exception ex)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, "Lock from {0}: could not deserialize item id. {1}", 
                connection.RemoteIPEP, ex.ToString());

            return;
        }

        ItemManifest manifest = new ItemManifest();

        PacketHeader replyHeader = new PacketHeader(RequestType.IsHaveReply, requestId);
        replyHeader.PacketLength = PacketHeader.SizeOf + ItemManifest.ManifestLength;

        if (_itemStore.ContainsKey(itemId))
        {
            StoreItem item = _itemStore[itemId];
            manifest.FillFromHeader( item.Header );

            if (!manifest.AlreadyLocked)
            {
                // lock item
                manifest.LockAge = 0;
                item.Header.Locked = true;
                // Incrementing gives each lock a new cookie: a cookie of 4 becomes 5, so Release
                // or Remove requests still holding 4 no longer match.
                item.Header.LockCookie = item.Header.LockCookie + 1;
                item.Header.LockTick = Environment.TickCount;
                manifest.ExistingLockCookie = item.Header.LockCookie;
            }

            TraceSender.Send(_tracer, TracePriority.Debug, "Lock {0} from {1}: ok, alreadyLocked={2}, lockAge={3}",
                itemId, connection.RemoteIPEP, manifest.AlreadyLocked, manifest.LockAge);
        }
        else
        {
            TraceSender.Send(_tracer, TracePriority.Debug, "Lock {0} from {1}: ok, item not found", itemId, connection.RemoteIPEP);
        }

        // Load and acceptance state ride along on every lock reply, as in IsHave.
        manifest.ServerAcceptsItems = _acceptsItems;
        manifest.LoadLevel = _loadLevel;

        byte[] buf = new byte[replyHeader.PacketLength];
        MemoryStream ms = new MemoryStream( buf, 0, replyHeader.PacketLength, true, true );
        BinaryWriter writer = new BinaryWriter( ms );
        PacketHeader.Serialize( replyHeader, writer );
        ItemManifest.Serialize( manifest, writer );
        
        TraceSender.Send(_tracer, TracePriority.Debug, "Lock {0} from {1}: sending reply {2} bytes", 
            itemId, connection.RemoteIPEP, replyHeader.PacketLength);

        if (connection.BeginSend( ms, replyHeader.PacketLength, _ackTimeout ) == false)
        {
            TraceSender.Send(_tracer, TracePriority.Error, "Lock {0} from {1}: failed, send error",
                itemId, connection.RemoteIPEP);
        }
    }

    /// <summary>
    /// Control message that turns acceptance of items back on; the packet body is not read.
    /// </summary>
    private void ProcessAcceptItemsMsg(UdpConnection connection, PacketHeader pktHdr)
    {
        _acceptsItems = true;

        TraceSender.Send(_tracer, TracePriority.Verbose, "AcceptItems: ok, {0} items in store", _itemStore.Count);
    }

    /// <summary>
    /// Handles RejectNewItems: this node stops advertising acceptance of items, though Set requests
    /// are still stored.
    /// </summary>
    private void ProcessRejectItemsMsg(UdpConnection connection, PacketHeader pktHdr)
    {
        _acceptsItems = false;

        TraceSender.Send(_tracer, TracePriority.Info, "RejectItems: ok, {0} items in store", _itemStore.Count);
    }

    /// <summary>
    /// Sends the client a list of all known servers: a count, each peer from _activeServers, then
    /// this node last, hence Count + 1. The header is written before its length is known, and
    /// FixPacketLength fills in the real size once the body is complete. The reply carries request
    /// id 0.
    /// </summary>
    private void ProcessUpdateServersMsg(ServerConnection connection)
    {
        MemoryStream ms = new MemoryStream( 1024 * 4 );
        BinaryWriter writer = new BinaryWriter( ms );
        PacketHeader replyHeader = new PacketHeader( RequestType.UpdateReply, 0 );
        PacketHeader.Serialize( replyHeader, writer );

        // The count and the peer entries are written under one lock, so the count matches the
        // entries that follow.
        lock (_activeServers)
        {
            writer.Write( _activeServers.Count + 1 );
            foreach (ServerInfoForServer si in _activeServers.Values)
            {
                ServerInfoForClient otherServerInfo = new ServerInfoForClient( si.VersionHigh, si.VersionLow, si.IPAddress, si.LoadLevel, si.AcceptsItems );
                ServerInfoForClient.Serialize( otherServerInfo, writer );
            }
        }

        // The local entry uses the current protocol version and the live _loadLevel and
        // _acceptsItems values.
        ServerInfoForClient localServerInfo = new ServerInfoForClient( (byte)CurrentProtocolVersion.High, (byte)CurrentProtocolVersion.Low, _localIP, _loadLevel, _acceptsItems );
        ServerInfoForClient.Serialize( localServerInfo, writer );

        PacketHeader.FixPacketLength( writer, replyHeader );

        TraceSender.Send(_tracer, TracePriority.Debug, "UpdateServers from {0}: sending reply",
            connection.RemoteIPEP);

        if (connection.BeginSend(ms, replyHeader.PacketLength, _ackTimeout) == false)
        {
            TraceSender.Send(_tracer, TracePriority.Error, "UpdateServers: send failed"); 
        }
    }

    /// <summary>Process request to retreive set of ids stored and send it back</summary>
    /// <param name="connection">Connection object to send response</param>
    /// <param name="requestId">Incoming request id</param>
    private void ProcessGetIdsMsg(ServerConnection connection, int requestId)
    {
        TraceSender.Send( 
            _tracer, TracePriority.Debug, 
            "ClusterServer:ProcessGetIdsMsg from host {0} started", connection.RemoteIPEP );
        using (MemoryStream stream = new MemoryStream( 4096 ))
        {
            using (BinaryWriter writer = new BinaryWriter( stream ))
            {
                PacketHeader replyHeader = new PacketHeader( RequestType.GetIdsReply, requestId );
                PacketHeader.Serialize( replyHeader, writer );
                // Count and entries are written under the store lock, so the count equals the
                // number of pairs that follow; each pair is the id string and the item's data
                // length in bytes.
                lock (_itemStore)
                {
                    writer.Write( _itemStore.Count );

                    foreach (string itemId in _itemStore.Keys)
                    {
                        writer.Write( itemId );
                        int itemLength = _itemStore[itemId].Data.Length;
                        writer.Write( itemLength );
                    }
                }
                            
                // Patches the header's length once the body is written; the send uses that patched
                // length.
                PacketHeader.FixPacketLength( writer, replyHeader );

                TraceSender.Send(_tracer, TracePriority.Debug, 
                "ClusterServer:ProcessGetIdsMsg send response to host {0}", connection.RemoteIPEP );
                if (!connection.BeginSend( stream, replyHeader.PacketLength, _ackTimeout ))
                {
                    TraceSender.Send(_tracer, TracePriority.Error, 
                    "ClusterServer:ProcessGetIdsMsg send failed for host: {0}", connection.RemoteIPEP );
                }

                TraceSender.Send(_tracer, TracePriority.Debug, 
                "ClusterServer:ProcessGetIdsMsg completed for host {0}", connection.RemoteIPEP );
            }
        }
    }

    /// <summary>Clear all items in server store</summary>
    /// <param name="connection">Connection to send acknowledgement</param>
    /// <param name="requestID">Request id</param>
    public void ProcessFlushMsg(ServerConnection connection, int requestID)
    {
        TraceSender.Send(_tracer, TracePriority.Debug,
            "ClusterServer:ProcessFlushMsg started. Request ID: {0}", requestID);

        TraceSender.Send(_tracer, TracePriority.Debug,
            "ClusterServer:ProcessFlushMsg flushing {0} items from store", _itemStore.Count);

        // Every item is dropped, locked or not and regardless of cookies; the ack uses
        // RequestType.RemoveAll once the store is empty.
        lock (_itemStore)
        {
            _itemStore.Clear();
        }

        SendAck(RequestType.RemoveAll, connection, requestID);

        TraceSender.Send(_tracer, TracePriority.Debug,
            "ClusterServer:ProcessFulshMsg completed. Request ID: {0}", requestID);
    }

    /// <summary>Process request to retrieve the items for a set of string ids</summary>
    /// <param name="connection">TCP connection with request data</param>
    /// <param name="requestId">Request id</param>
    public void ProcessGetMultipleMsg(ServerConnection connection, int requestId)
    {
        TraceSender.Send(_tracer, TracePriority.Debug,
            "ClusterServer:ProcessGetMultipleMsg started");
        
        ReceiveSequence sequence = connection.Sequences[requestId];
        BinaryReader reader = sequence.SequenceReader;

        List<string> itemIDs = new List<string>();

        // reading all id's from request packet
        int allItems = 0;
        try
        {
            // Request body: a 32-bit id count followed by that many strings. A read failure at any
            // point drops the whole request without a reply.
            allItems = reader.ReadInt32();
        }
        catch (Exception e)
        {
            TraceSender.Send(_tracer, TracePriority.Warning, 
                "ClusterServer:ProcessGetMultipleMsg: could not deserialize number of requested items: {1} requested by {0}",
                connection.RemoteIPEP, e.ToString());
            return;
        }

        for (int i = 0; i < allItems; i++)
        {
            string itemId = string.Empty;
            try
            {
                itemId = reader.ReadString();
            }
            catch (Exception e)
            {
                TraceSender.Send(_tracer, TracePriority.Warning,
                    "ClusterServer:ProcessGetMultipleMsg: could not deserialize current item id: {1} asked by {0}",
                    connection.RemoteIPEP, e.ToString());
                return;
            }
            // Empty ids are skipped, so the reply can hold fewer entries than requested: asking
            // for 3 ids where one is empty yields 2 entries.
            if (!string.IsNullOrEmpty(itemId)) itemIDs.Add(itemId);
        }

        // writing appropriate response paket
        PacketHeader header = new PacketHeader(RequestType.GetMultipleReply, requestId);
        // Starts from whatever length the header constructor gives and adds 4 bytes for the item
        // count.
        header.PacketLength += 4; // number of Items

        List<StoreItem> storedItems = new List<StoreItem>();
        for (int i = 0; i < itemIDs.Count; ++i)
        {
            string id = itemIDs[i];
            StoreItem item = null;
            if (_itemStore.ContainsKey(id))
            {
                item = _itemStore[id];
            }
            else
            {
                TraceSender.Send(_tracer, TracePriority.Debug,
                    "ClusterServer:ProcessGetMultipleMsg - requested item {0} doesn't exists", id);
            }

            // A null is kept for each absent id so reply entries stay in request order; each
            // absent one is written as an unfilled manifest with data length 0.
            storedItems.Add(item);

            // Per entry: a manifest, a 4-byte data length and the data. Example: two ids, one
            // present with 100 bytes, add 4 + 2 * (ManifestLength + 4) + 100.
            header.PacketLength += ItemManifest.ManifestLength;
            header.PacketLength += 4; //length of serialized data
            header.PacketLength += item == null ? 0 : item.Data.Length; // data or empty
        }

        MemoryStream outStream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(outStream);
        try
        {
            PacketHeader.Serialize(header, writer);
            int itemCount = storedItems.Count;
            writer.Write(itemCount);
            for (int i = 0; i < itemCount; ++i)
            {
                StoreItem storedItem = storedItems[i];
                ItemManifest manifest = new ItemManifest();
                if (storedItem != null)
                {
                    manifest.FillFromHeader(storedItem.Header);
                    TraceSender.Send(_tracer, TracePriority.Debug,
                        "ClusterClient:ProcessGetMultipleMsg - OK, item id {0}, message id: {1}", storedItem.Id, requestId);
                }

                ItemManifest.Serialize(manifest, writer);
                int length = storedItem == null ? 0 : storedItem.Data.Length;
                writer.Write(length);

                if (storedItem != null)
                {
                    writer.Write(storedItem.Data);
                }
            }

            // Overwrites the precomputed length with the number of bytes actually written.
            PacketHeader.FixPacketLength(writer, header);
            // Uses a fixed 3000 ms timeout rather than _ackTimeout.
            if (!connection.BeginSend(outStream, header.PacketLength, 3000))
            {
                TraceSender.Send(_tracer, TracePriority.Error, 
                    "ClusterServer:ProcessGetMultipleMsg send failed to remote host: {0}", connection.RemoteIPEP);
            }
        }
        catch (Exception e)
        {
            TraceSender.Send(_tracer, TracePriority.Error,
                "ClusterServer:ProcessGetMultipleMsg: Error occurs: {0}", e.ToString());
            return;
        }
        finally
        {
            writer.Close();
            outStream.Close();
        }

        TraceSender.Send(_tracer, TracePriority.Debug,
            "ClusterServer:ProcessGetMultipleMsg completed");
    }

    /// <summary>This threaad processes incoming connection request</summary>
    public void ListenerThreadProc()
    {
        TraceSender.Send(_tracer, TracePriority.Info, "Started listening");

        while (!_isShutDown)
        {
            // Blocks for the next client socket; a null result is skipped and the loop re-checks
            // _isShutDown.
            Socket clientSocket = _listener.Accept();
            if (clientSocket == null)
            {
                continue;
            }

            // Get client's IP address and port.
            IPEndPoint ipEndPoint = (IPEndPoint)clientSocket.RemoteEndPoint;
            string clientEP = clientSocket.RemoteEndPoint.ToString();
            ushort clientPort = (ushort)ipEndPoint.Port;
            byte[] clientIPBytes = ipEndPoint.Address.GetAddressBytes();
            // A client's identity is a hash of its IP bytes and port; clients list the same hashes
            // in their UDP datagrams so ClientReadCallback can find this connection.
            int clientHash = IPUtils.GetAddressHash(clientIPBytes, clientPort);

            // A second TCP connection from an already registered address and port is refused by
            // closing the new socket; the existing connection is kept.
            if (_serverConnections.ContainsKey(clientHash))
            {
                clientSocket.Close();
                TraceSender.Send(_tracer, TracePriority.AdvancedInfo, "Client {0} asked for connection, but it is already there",
                    clientEP);
                continue;
            }

            ServerConnection newConnection = new ServerConnection(_tracer);
            newConnection.Open( clientSocket );
            lock (_serverConnections)
            {
                // Registered under the lock because the control thread enumerates and removes
                // entries concurrently.
                _serverConnections.Add( newConnection.RemoteIPEPHash, newConnection );
            }
        }

        TraceSender.Send(_tracer, TracePriority.Info, "Listener quits");
    }

    /// <summary>Receive callback</summary>
    /// <param name="ar">Asynchronous result</param>
    private void ClientReadCallback(IAsyncResult ar)
    {
        // Each call handles one received datagram and re-arms the receive at the end unless the
        // connection has entered the Error state.
        int numBytes = _recvConn.EndReceive( ar );

        TraceSender.Send(_tracer, TracePriority.Debug, "ClientReadCallback: got {0} bytes", numBytes);

        while (numBytes > 0)
        {
            // get packet header from socket
            PacketHeader pktHdr = _recvConn.GetNextPacket();
            if (pktHdr == null)
            {
                break;
            }

            // Datagram layout after the header: chunk index, chunk count, full chunk data length
            // and hash count as four UInt16 values, then hashCount Int32 client hashes, then the
            // chunk data.
            if (pktHdr.CheckVersion())
            {
                // Get ServerConnection to forward the request

                ServerConnection correctConn = null;
                ushort chunkIndex, chunkCount, fullChunkDataLen, hashCount;
                try
                {
                    // chunk index and count, full chunk length and client hashes follow the header
                    chunkIndex = _recvConn.Reader.ReadUInt16();
                    chunkCount = _recvConn.Reader.ReadUInt16();
                    fullChunkDataLen = _recvConn.Reader.ReadUInt16();
                    hashCount = _recvConn.Reader.ReadUInt16();

                    // read the client hashes in loop to find right connection
                    for (ushort i = 0; i < hashCount; ++i)
                    {
                        int clientHash = _recvConn.Reader.ReadInt32();
                        // The first hash that matches a registered connection wins, and the
                        // remaining hashes are skipped so the reader lands on the chunk data: with
                        // hashCount 3 and a match at i 0, the seek skips 4 * 2 = 8 bytes.
                        if (_serverConnections.ContainsKey(clientHash))
                        {
                            // client is resolved - break
                            correctConn = _serverConnections[clientHash];

                            // skip remaining lists
                            _recvConn.Reader.BaseStream.Seek( 4 * (hashCount - i - 1), SeekOrigin.Current );
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    TraceSender.Send(_tracer, TracePriority.Warning, 
                        "ClientReadCallback: could not deserialize chunk data {0}", e.ToString());
                        
                    // A malformed chunk header abandons this datagram but still re-arms receiving
                    // so later datagrams are read.
                    _recvConn.BeginReceive( _clientReadCallback );
                    return;
                }

                // Datagrams whose hashes match no registered connection are dropped without a
                // trace; a client must hold a TCP connection to this node before its requests are
                // served.
                if (correctConn != null)
                {
                    // Any datagram from a client counts as a sign of life and keeps
                    // DisconnectDeadClients from dropping it.
                    correctConn.HeartbeatTickSpan.ResetToNow();

                    // все правильно - пакет нам, клиент тоже наш - добавляем chunk в нужную очередь!!!
                    if (correctConn.AddChunk( _recvConn.Reader, fullChunkDataLen, pktHdr.PacketLength - (int)_recvConn.Reader.BaseStream.Position, 
                                              pktHdr.RequestId, chunkIndex, chunkCount ))
                    {
                        // AddChunk receives the chunk bytes left in the packet (PacketLength minus
                        // the reader position), and only when it returns true is the request
                        // handed to a handler, which reads the sequence stored under
                        // pktHdr.RequestId. In limited mode each dispatch waits 200 ms on this
                        // callback, which also delays the next receive.
                        if (IsLimitedFunctionality) Thread.Sleep( 200 );

                        switch (pktHdr.Command)
                        {
                            case RequestType.IsHave:
                                ProcessIsHaveMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.Set:
                                ProcessSetMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.Lock:
                                ProcessLockMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.Release:
                                ProcessReleaseMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.SyncLock:
                                ProcessSyncLockMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.Get:
                                ProcessGetMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.Remove:
                                ProcessRemoveMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.UndoLock:
                                ProcessUndoLockMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.ResetTimeout:
                                ProcessResetTimeoutMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.Unlock:
                                ProcessUnlockMsg( correctConn, pktHdr.RequestId );
                                break;
                            case RequestType.UpdateServers:
                                ProcessUpdateServersMsg(correctConn);
                                break;
                            case RequestType.GetIds:
                                ProcessGetIdsMsg(correctConn, pktHdr.RequestId);
                                break;
                            case RequestType.GetMultiple:
                                ProcessGetMultipleMsg(correctConn, pktHdr.RequestId);
                                break;
                            case RequestType.RemoveAll:
                                ProcessFlushMsg(correctConn, pktHdr.RequestId);
                                break;
                            default:
                                TraceSender.Send(_tracer, TracePriority.AdvancedInfo, 
                                    "Unknown command from client {0}: {1}. Ignored.",
                                    correctConn.RemoteIPEP, pktHdr.Command);
                                break;
                        }
                    }
                }
            }
            else
            {
                TraceSender.Send(_tracer, TracePriority.Verbose, 
                    "ClientReadCallback: wrong packet header version {0}.{1}. Ignored.",
                    pktHdr.VersionHigh, pktHdr.VersionLow);
            }

            // The receive buffer is emptied after one packet, whatever the outcome of its
            // handling.
            _recvConn.EmptyBuffer();
                
            numBytes = 0;
        }

        // No further receive is started once the connection reports Error, which ends client
        // request processing.
        if (_recvConn.Status != ConnectionStatus.Error)
        {
            _recvConn.BeginReceive( _clientReadCallback );
        }
    }

    /// <summary>
    /// Records a peer's heartbeat. Packets with an unsupported version or an unreadable body are
    /// ignored. A new peer is added with the current tick, and one carrying this node's own IP is
    /// ignored; for a known peer only LoadLevel and LastHeartBeat are refreshed, and every other
    /// field keeps the value from its first heartbeat.
    /// </summary>
    private void ProcessServerHeartBeatMsg(UdpConnection conn, PacketHeader pktHdr)
    {
        if (!pktHdr.CheckVersion())
        {
            return;
        }

        ServerInfoForServer otherServerInfo = new ServerInfoForServer();
        try
        {
            ServerInfo.Deserialize( otherServerInfo, conn.Reader );
        }
        catch (Exception e)
        {
            TraceSender.Send(_tracer, TracePriority.Error, "Could not deserialize server heartbeat message from {0}. {1}",
                conn.RemoteIPEP, e.ToString());

            return;
        }

        lock (_activeServers)
        {
            if (!_activeServers.ContainsKey( otherServerInfo.IPAddress ))
            {
                // NEW SERVER!

                if (!otherServerInfo.IPAddress.Equals( _localIP ))
                {
                    _activeServers.Add( otherServerInfo.IPAddress, otherServerInfo );
                    otherServerInfo.LastHeartBeat = Environment.TickCount;

                    TraceSender.Send(_tracer, TracePriority.Info, "New active server detected: {0}, load={1}, items={2}",
                        otherServerInfo.IPAddress, otherServerInfo.LoadLevel, otherServerInfo.ItemsInStore);
                }
            }
            else
            {
                ServerInfoForServer serverRegisteredInfo = _activeServers[otherServerInfo.IPAddress];
                serverRegisteredInfo.LoadLevel = otherServerInfo.LoadLevel;
                serverRegisteredInfo.LastHeartBeat = Environment.TickCount;
            }
        } // lock
    }

    /// <summary>
    /// Control socket callback; the connection comes from AsyncState. A zero-byte result marks it
    /// as Error and returns without re-arming, which stops control traffic; this is only logged
    /// when not shutting down. Otherwise every complete packet in the buffer is handled and shifted
    /// out by its PacketLength before the receive is re-armed.
    /// </summary>
    private void CtrlReadCallback(IAsyncResult ar)
    {
        UdpConnection conn = (UdpConnection)ar.AsyncState;
        int numBytes = conn.EndReceive( ar );

        if (numBytes == 0)
        {
            if (!_isShutDown)
            {
                TraceSender.Send(_tracer, TracePriority.AdvancedInfo, 
                    "CtrlReadCallback: EndReceive returns zero bytes, conn {0} marked as bad", 
                    conn.RemoteIPEP);
            }

            conn.Status = ConnectionStatus.Error;
            return;
        }

        while (true)
        {
            PacketHeader pktHdr = conn.GetNextPacket();
            if (pktHdr == null)
            {
                break;
            }

            if (pktHdr.CheckVersion())
            {
                switch (pktHdr.Command)
                {
                    case RequestType.ServerHeartBeat:
                        ProcessServerHeartBeatMsg( conn, pktHdr );
                        break;
                    case RequestType.RejectItems:
                        break;
                    case RequestType.AcceptItems:
                        ProcessAcceptItemsMsg( conn, pktHdr );
                        break;
                    case RequestType.RejectNewItems:
                        ProcessRejectItemsMsg( conn, pktHdr );
                        break;
                    default:
                        TraceSender.Send(_tracer, TracePriority.Error, "CtrlReadCallback: unknown command {0}", pktHdr.Command);
                        break;
                }
            }
            else
            {
                TraceSender.Send(_tracer, TracePriority.Verbose, "CtrlReadCallback: wrong packet header version {0}.{1} from {2}.Ignored",
                    pktHdr.VersionHigh, pktHdr.VersionLow, conn.RemoteIPEP);
            }
            // Shifting by the packet's own length moves the next packet to the front, so several
            // packets in one receive are each handled; the loop ends when GetNextPacket returns
            // null.
            conn.ShiftBuffer( pktHdr.PacketLength );
        }

        conn.BeginReceive( _ctrlReadCallback );
    }

    /// <summary>
    /// Housekeeping loop: about every 100 ms it calls the four tasks below, each throttling itself
    /// with its own TickSpan, and reruns CheckLicense after more than 8 hours since the last check.
    /// A shutdown request is noticed within one sleep plus one pass.
    /// </summary>
    public void ControlThreadProc()
    {
        TraceSender.Send(_tracer, TracePriority.Info, "Control thread proc started");

        DateTime licenseCheckThreshold = DateTime.UtcNow;

        while (!_isShutDown)
        {
            DisconnectDeadClients();
            RemoveDeadServers();
            RemoveExpiredItems();
            SendHeartBeat();

            // The threshold starts at the thread's start time, so the first recheck comes 8 hours
            // after startup; Initialize performed the initial check.
            if (licenseCheckThreshold.AddHours( 8 ) < DateTime.UtcNow)
            {
                CheckLicense();
                licenseCheckThreshold = DateTime.UtcNow;
            }

            Thread.Sleep( 100 );
        }

        TraceSender.Send(_tracer, TracePriority.Info, "Control thread proc exiting");
    }

    /// <summary>
    /// At most once a second, drops clients whose last datagram is older than _deadClientTimeout or
    /// whose status is Error. Candidates are gathered first and removed after the scan, because a
    /// Dictionary cannot be modified while it is enumerated; both steps run under the same lock.
    /// </summary>
    private void DisconnectDeadClients()
    {
        if (_deadClientsTickSpan.Elapsed < 1000) return;
        _deadClientsTickSpan.ResetToNow();

        List<ServerConnection> toDisconnect = new List<ServerConnection>();

        lock (_serverConnections)
        {
            foreach (ServerConnection conn in _serverConnections.Values)
            {
                uint hbElapsed = conn.HeartbeatTickSpan.Elapsed;
                // Example: with a timeout of 30000, a client silent for 30001 ms is disconnected,
                // while exactly 30000 ms is kept.
                if (hbElapsed > _deadClientTimeout)
                {
                    TraceSender.Send(_tracer, TracePriority.AdvancedInfo, 
                        "Dead client detected: {0}, keeps silence for {1} ms. Disconnecting...",
                        conn.RemoteIPEP, hbElapsed);
                    toDisconnect.Add( conn );
                    continue;
                }

                if (conn.Status == ConnectionStatus.Error)
                {
                    TraceSender.Send(_tracer, TracePriority.AdvancedInfo, 
                        "Dead client detected: {0}, status was set to error. Disconnecting...",
                        conn.RemoteIPEP);
                    toDisconnect.Add( conn );
                }
            }

            // delete bad ones

            foreach (ServerConnection conn in toDisconnect)
            {
                conn.Close();
                conn.Dispose();
                // Removal uses RemoteIPEPHash, the same key under which the listener registered
                // the connection.
                _serverConnections.Remove( conn.RemoteIPEPHash );
            }
        }
    }

    /// <summary>
    /// At most once a second, forgets peers whose last heartbeat is older than _deadServerTimeout.
    /// As with clients, candidates are collected during enumeration and removed afterwards, each
    /// removal under its own lock.
    /// </summary>
    private void RemoveDeadServers()
    {
        if (_deadServersTickSpan.Elapsed < 1000)
        {
            return;
        }
        
        _deadServersTickSpan.ResetToNow();

        List<ServerInfoForServer> toRemove = new List<ServerInfoForServer>();

        lock (_activeServers)
        {
            foreach (ServerInfoForServer otherServer in _activeServers.Values)
            {
                // LastHeartBeat holds an Environment.TickCount value set in
                // ProcessServerHeartBeatMsg.
                uint hbElapsed = TickSpan.ElapsedFrom(otherServer.LastHeartBeat);
                if (hbElapsed > _deadServerTimeout)
                {
                    TraceSender.Send(_tracer, TracePriority.AdvancedInfo, "Dead server detected: {0}, keeps silence for {1} ms.",
                        otherServer.IPAddress, hbElapsed);

                    toRemove.Add(otherServer);
                    continue;
                }
            }
        } // lock

        foreach (ServerInfoForServer otherServer in toRemove)
        {
            lock (_activeServers)
            {
                _activeServers.Remove(otherServer.IPAddress);
            } // lock
        }

    }

    /// <summary>
    /// Every 10 s, deletes items whose time since last access exceeds their own Header.Timeout.
    /// AccessTick is set by Set and Unlock and moved back by ResetTimeout; Get and Lock leave it
    /// unchanged. Expired ids are collected under the lock and then removed one by one, each
    /// removal under the lock again.
    /// </summary>
    private void RemoveExpiredItems()
    {
        TraceSender.Send(_tracer, TracePriority.Debug, "ClusterServer:RemoveExpiredItems - Started.");
        if (_expiredItemsTickSpan.Elapsed < 10000) return;
        _expiredItemsTickSpan.ResetToNow();

        // Logs the total only when it changed since the previous 10 s check, so an unchanged count
        // is not repeated.
        if (_lastStoreItemCount != _itemStore.Count)
        {
            _lastStoreItemCount = _itemStore.Count;

            TraceSender.Send(_tracer, TracePriority.Info, "ClusterServer:RemoveExpiredItems - Total items in storage: {0}.",
                              _lastStoreItemCount);
        }

        List<string> expiredItems = new List<string>();
        lock (_itemStore)
        {
            foreach (StoreItem item in _itemStore.Values)
            {
                // The timeout is per item: one with Timeout 60000 lasts a minute from its last
                // access, one with Timeout 5000 only five seconds.
                if (TickSpan.ElapsedFrom(item.Header.AccessTick) > item.Header.Timeout)
                {
                    expiredItems.Add(item.Id);
                }
            } // foreach
        } // lock

        if (expiredItems.Count != 0)
        {
            int count = expiredItems.Count;
            TraceSender.Send(_tracer, TracePriority.Info, "ClusterServer:RemoveExpiredItems - Removing {0} from storage.", count);

            for (int i = 0; i < count; ++i)
            {
                string itemId = expiredItems[i];
                lock (_itemStore)
                {
                    _itemStore.Remove(itemId);
                }
            }
        }
        TraceSender.Send(_tracer, TracePriority.Debug, "ClusterServer:RemoveExpiredItems - Completed.");
    }

    /// <summary>
    /// Runs once per _heartBeatInterval: refreshes _loadLevel, multicasts a ServerInfo packet with
    /// protocol version, IP, load, managed memory in KB, acceptance flag, item count and the client
    /// connection list, then may force a garbage collection.
    /// </summary>
    private void SendHeartBeat()
    {
        if (_heartBeatTickSpan.Elapsed < _heartBeatInterval)
        {
            return;
        }

        // The load is the average of the new CPU sample and the previous value, so older samples
        // fade by half each heartbeat: previous 40 and sample 60 give 50, and a next sample of 60
        // gives 55; the ushort cast drops any fraction.
        _heartBeatTickSpan.ResetToNow();

        // calculate weigthed moving average

        _loadLevel = (ushort)((_perfCounter.NextValue() + _loadLevel) / 2);

        // prepare message
        MemoryStream ms = new MemoryStream(_udpBufLen);
        BinaryWriter writer = new BinaryWriter(ms);
        PacketHeader header = new PacketHeader(RequestType.ServerHeartBeat, 0);
        PacketHeader.Serialize(header, writer);

        ServerInfo serverInfo = new ServerInfo((byte)CurrentProtocolVersion.High, (byte)CurrentProtocolVersion.Low, _localIP, _loadLevel, (uint)(GC.GetTotalMemory(false) / 1024), _acceptsItems, (uint)_itemStore.Count);

        // enum connections
        lock (_serverConnections)
        {
            foreach (ServerConnection conn in _serverConnections.Values)
            {
                // Only connections whose remote address bytes are known are listed; each entry
                // carries address, port and whole minutes since connect, keyed by address with
                // port.
                if (conn.RemoteAddressBytes != null)
                {
                    ServerConnectionInfo ci = new ServerConnectionInfo(conn.RemoteAddressBytes, conn.RemotePort, (int)DateTime.UtcNow.Subtract(conn.ConnectTime).TotalMinutes);
                    serverInfo.Connections.Add( ci.IPAddressWithPort(), ci );
                }
            }
        }

        ServerInfo.Serialize(serverInfo, writer);
        PacketHeader.FixPacketLength(writer, header);

        // Peers read this in ProcessServerHeartBeatMsg and drop nodes that stay silent longer than
        // their _deadServerTimeout.
        _ctrlConn.SendTo(ms, header.PacketLength, null, 1000);

        // A full collection is forced when load is under 10 percent, or otherwise once 30 s have
        // passed since the last forced one; since this sits behind the heartbeat throttle, an idle
        // node collects at every heartbeat.
        if (_loadLevel < 10 || _gcCollectTickSpan.Elapsed > 30000)
        {
            _gcCollectTickSpan.ResetToNow();
            GC.Collect();
        }
    }

    /// <summary>
    /// Decides limited mode: no readable license or an expired one turns it on, and otherwise it is
    /// turned off. Exceeding the licensed server count only logs a message. The checks must run in
    /// this order because IsLicenseExpired and MaxServerCount read LicenseData, which
    /// IsLicensePresent loads.
    /// </summary>
    private void CheckLicense()
    {
        if (!IsLicensePresent)
        {
            IsLimitedFunctionality = true;
            TraceSender.Send(_tracer, TracePriority.AdvancedInfo, MESSAGE_LICENSE_NOT_FOUND);
            return;
        }
        
        if (IsLicenseExpired)
        {
            IsLimitedFunctionality = true;
            TraceSender.Send(_tracer, TracePriority.AdvancedInfo, MESSAGE_LICENSE_EXPIRED);
            return;
        }
        
        // Compares the peers known from heartbeats, which exclude this node, with the licensed
        // maximum.
        if (LicenseData.MaxServerCount < _activeServers.Count)
        {
            TraceSender.Send(_tracer, TracePriority.AdvancedInfo, MESSAGE_TPL_SERVERS_COUNT_EXCEEDS, _activeServers.Count,
                             LicenseData.MaxServerCount);
        }

        IsLimitedFunctionality = false;
    }

    /// <summary>
    /// Reads the whole file, detecting the encoding from a byte order mark, and hands the text to
    /// CryptoProvider.Decrypt, which yields the registration data. Exceptions propagate to
    /// IsLicensePresent, which logs them and reports no license.
    /// </summary>
    private void ReadLicenseData()
    {
        string fileContent;
        using (TextReader reader = new StreamReader(LicenseFileName, true))
        {
            fileContent = reader.ReadToEnd();
        }

        CryptoProvider cryptoProvider = new CryptoProvider();
        LicenseData = cryptoProvider.Decrypt(fileContent);
    }

    /// <summary>
    /// Reloads the three settings the control thread reads on each pass; ports, addresses and the
    /// ack timeout are read only in Initialize. It runs once from Initialize and afterwards
    /// whenever the registry monitor raises it.
    /// </summary>
    void OnRegChanged(object sender, EventArgs e)
    {
        _deadClientTimeout = (int)RegistryHelper.GetValue(Settings.Server.RootKey, Settings.Server.DeadClientTimeout, Settings.Server.DefaultDeadClientTimeout);
        _deadServerTimeout = (int)RegistryHelper.GetValue(Settings.Server.RootKey, Settings.Server.DeadServerTimeout, Settings.Server.DefaultDeadServerTimeout);
        _heartBeatInterval = (int)RegistryHelper.GetValue(Settings.Server.RootKey, Settings.Server.ServerHeartBeatInterval, Settings.Server.DefaultServerHeartBeatInterval);
        TraceSender.Send(_tracer, TracePriority.Info, "Regitry settings trigger");
    }
}
}
