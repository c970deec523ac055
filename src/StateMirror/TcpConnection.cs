/*
 * Wraps one TCP socket for whole-packet traffic. Open either dials an address or takes over a
 * connected socket; it then sets socket options from the flags, records both endpoints and empties
 * the receive buffer. Sends run synchronously under a lock. Receives are asynchronous:
 * BeginReceive appends to the PacketBuffer at its current count, EndReceive grows the count, and
 * the caller then takes packets out with GetNextPacket, Reader and ShiftBuffer. A failed send or
 * receive sets Status to Error, and Close sets it to Closed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace StateMirror
{
    /// <summary>
    /// A TCP connection that sends whole packets and receives them into a buffer, from which
    /// GetNextPacket and Reader take them one by one.
    /// </summary>
    public class TcpConnection
    {
        protected TraceSender _tracer;
        protected ConnectionFlags _flags;
        protected ConnectionStatus _status = ConnectionStatus.Closed;
        protected Socket _socket;

        /// <summary>
        /// Received bytes not yet consumed; its Count is where the next receive writes.
        /// </summary>
        PacketBuffer _buffer = new PacketBuffer(Settings.Common.DefaultRecvBufLen);
        /// <summary>
        /// Serializes BeginSend callers so the chunks of two packets do not interleave on the
        /// stream.
        /// </summary>
        object _sendLock = new object();
        string _remoteIPEP = string.Empty;
        byte[] _remoteAddressBytes;
        ushort _remotePort;
        /// <summary>
        /// Computed once at Open, whereas RemoteIPEPHash is recomputed from the stored address and
        /// port on every read.
        /// </summary>
        int _localIPEPHash;
        DateTime _connectTime;

        public TcpConnection(TraceSender tracer, ConnectionFlags flags)
        {
            _tracer = tracer;
            _flags = flags;
        }

        public virtual bool Open(string ip, int port)
        {
            // Releases any earlier socket first, so a reopened connection does not keep the old
            // one.
            Close();
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(ip, port);
            }
            catch (Exception ex)
            {
                // The new socket is closed on failure, and the connection stays Closed from the
                // call above.
                socket.Close();
                TraceSender.Send(_tracer, TracePriority.Warning, "Cannot connect to {0}:{1}. {2}", ip, port, ex.Message);
                return false;
            }
            return Open(socket);
        }

        /// <summary>Takes over a connected socket, an accepted one for instance.</summary>
        public bool Open(Socket socket)
        {
            if ((_flags & ConnectionFlags.SendTimeout3000) != 0)
                socket.SendTimeout = 3000;
            if ((_flags & ConnectionFlags.ReceiveTimeout10000) != 0)
                socket.ReceiveTimeout = 10000;
            // LingerOption counts seconds, so Close waits up to 2 seconds for unsent data.
            if ((_flags & ConnectionFlags.LingerMsTimeout2000) != 0)
                socket.LingerState = new LingerOption(true, 2);
            if ((_flags & ConnectionFlags.ReceiveKeepAlive) != 0)
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.NoDelay = true;

            IPEndPoint remote = (IPEndPoint)socket.RemoteEndPoint;
            _remoteIPEP = remote.ToString();
            _remoteAddressBytes = remote.Address.GetAddressBytes();
            _remotePort = (ushort)remote.Port;
            IPEndPoint local = (IPEndPoint)socket.LocalEndPoint;
            _localIPEPHash = IPUtils.GetAddressHash(local.Address.GetAddressBytes(), (ushort)local.Port);
            _connectTime = DateTime.UtcNow;
            _buffer.Count = 0;
            _socket = socket;
            _status = ConnectionStatus.None;
            return true;
        }

        public void Close()
        {
            Socket socket = _socket;
            // The field is cleared before the socket is shut, so a BeginSend or BeginReceive
            // started after this point finds null and gives up.
            _socket = null;
            _status = ConnectionStatus.Closed;
            if (socket != null)
            {
                try
                {
                    // Shutdown can throw, for instance on a socket that is not connected; that is
                    // ignored so the socket is still closed.
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                socket.Close();
            }
        }

        /// <summary>Sends the first length bytes of the stream; false when they could not go.</summary>
        public virtual bool BeginSend(MemoryStream stream, int length, int timeout)
        {
            Socket socket = _socket;
            if (socket == null)
                return false;
            lock (_sendLock)
            {
                try
                {
                    // The timeout is in milliseconds and applies to each Send call, not to the
                    // whole packet.
                    socket.SendTimeout = timeout;
                    // GetBuffer gives the stream's underlying array, so bytes are sent from index
                    // 0 whatever the stream's Position is; length must not exceed what was
                    // written.
                    byte[] buf = stream.GetBuffer();
                    // Send may take fewer bytes than asked, so the loop sends the rest; for
                    // example, 100 bytes sent out of 300 leaves 200 to send from offset 100.
                    for (int sent = 0; sent < length; )
                        sent += socket.Send(buf, sent, length - sent, SocketFlags.None);
                    return true;
                }
                catch (Exception ex)
                {
                    _status = ConnectionStatus.Error;
                    TraceSender.Send(_tracer, TracePriority.Warning, "Send to {0} failed. {1}", _remoteIPEP, ex.Message);
                    return false;
                }
            }
        }

        /// <summary>Receives into the buffer; the callback gets this connection as AsyncState.</summary>
        public void BeginReceive(AsyncCallback callback)
        {
            Socket socket = _socket;
            if (socket == null)
                return;
            try
            {
                int free = _buffer.Free;
                // Appends after the unconsumed bytes and fills at most the free tail of the
                // buffer. When this call throws, no callback comes and only Status shows the
                // failure.
                socket.BeginReceive(_buffer.Buffer, _buffer.Count, free, SocketFlags.None, callback, this);
            }
            catch (Exception)
            {
                _status = ConnectionStatus.Error;
            }
        }

        /// <summary>Bytes received, 0 when the connection was closed.</summary>
        public int EndReceive(IAsyncResult ar)
        {
            Socket socket = _socket;
            int received = 0;
            try
            {
                if (socket != null)
                    received = socket.EndReceive(ar);
            }
            catch (Exception)
            {
            }
            // The count grows by what arrived, so GetNextPacket sees the new bytes.
            _buffer.Count += received;
            return received;
        }

        public PacketHeader GetNextPacket()
        {
            return _buffer.GetNextPacket();
        }

        public void ShiftBuffer(int length)
        {
            _buffer.ShiftBuffer(length);
        }

        public BinaryReader Reader
        {
            get { return _buffer.Reader; }
        }

        public ConnectionStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>"a.b.c.d:port" of the other end</summary>
        public string RemoteIPEP
        {
            get { return _remoteIPEP; }
        }

        public int RemoteIPEPHash
        {
            get { return IPUtils.GetAddressHash(_remoteAddressBytes, _remotePort); }
        }

        /// <summary>The hash that the other end computes for this end as RemoteIPEPHash</summary>
        public int LocalIPEPHash
        {
            get { return _localIPEPHash; }
        }

        public byte[] RemoteAddressBytes
        {
            get { return _remoteAddressBytes; }
        }

        public ushort RemotePort
        {
            get { return _remotePort; }
        }

        public DateTime ConnectTime
        {
            get { return _connectTime; }
        }
    }
}
