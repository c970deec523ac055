/*
 * Sends and receives datagrams of the packet protocol. Open binds a sending socket and, when a
 * receiving flag is set, a second socket on the remote address. Each BeginReceive starts a
 * background thread that waits on both sockets with Select, puts one datagram into the
 * PacketBuffer and calls back with the finished Task as the IAsyncResult. Close clears the
 * sockets, which ends a waiting receive without a callback.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace StateMirror
{
    /// <summary>
    /// UDP endpoint. It sends from the local address; opened with Recv or Bind it receives on the
    /// local address and, on a second socket, the broadcasts to the remote address (to any address
    /// when none is given), since a socket bound to one address gets no broadcasts on every system.
    /// </summary>
    public class UdpConnection
    {
        TraceSender _tracer;
        ConnectionFlags _flags;
        ConnectionStatus _status = ConnectionStatus.Closed;
        Socket _socket;
        Socket _broadcastSocket;
        IPEndPoint _remoteEP;
        int _port;
        string _remoteIPEP = string.Empty;
        PacketBuffer _buffer = new PacketBuffer(Settings.Common.DefaultRecvBufLen);

        public UdpConnection(TraceSender tracer, ConnectionFlags flags)
        {
            _tracer = tracer;
            _flags = flags;
        }

        public bool Open(string remoteIP, string localIP, int port)
        {
            bool receives = (_flags & (ConnectionFlags.Recv | ConnectionFlags.Bind)) != 0;
            _port = port;
            try
            {
                IPAddress local = string.IsNullOrEmpty(localIP) ? IPAddress.Any : IPAddress.Parse(localIP);
                IPAddress remote = string.IsNullOrEmpty(remoteIP) ? IPAddress.Any : IPAddress.Parse(remoteIP);
                _remoteEP = new IPEndPoint(remote, port);
                // A receiving connection binds the fixed port; a send-only one binds port 0 and
                // gets any free port.
                _socket = OpenSocket(new IPEndPoint(local, receives ? port : 0));
                // When both addresses are empty, both are Any and therefore equal, so a single
                // socket on Any:port receives everything and no second socket is made.
                if (receives && !remote.Equals(local))
                    _broadcastSocket = OpenSocket(_remoteEP);
            }
            catch (Exception ex)
            {
                // Close drops whichever socket was already bound.
                TraceSender.Send(_tracer, TracePriority.Error, "Cannot open UDP port {0} on {1}. {2}", port, localIP, ex.Message);
                Close();
                return false;
            }
            _status = ConnectionStatus.None;
            return true;
        }

        private static Socket OpenSocket(IPEndPoint localEP)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // ReuseAddress lets the second socket, and other processes, bind the same port;
            // EnableBroadcast allows sending to a broadcast address.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            socket.Bind(localEP);
            return socket;
        }

        public void Close()
        {
            _status = ConnectionStatus.Closed;
            foreach (Socket socket in new Socket[] { _socket, _broadcastSocket })
            {
                if (socket != null)
                    socket.Close();
            }
            // With the fields null, a receive thread leaves its loop with 0 and makes no callback.
            _socket = null;
            _broadcastSocket = null;
        }

        /// <summary>
        /// Waits on another thread for the next datagram; the callback gets this connection as
        /// AsyncState. Nothing is called back once the connection is closed.
        /// </summary>
        public void BeginReceive(AsyncCallback callback)
        {
            if (_socket == null)
                return;
            // The Task is both the work and the IAsyncResult, and its AsyncState is this
            // connection.
            Task<int> receive = new Task<int>(ReceiveDatagram, this);
            Thread thread = new Thread(delegate()
            {
                // RunSynchronously runs ReceiveDatagram on this thread, so the task is complete
                // before the callback reads Result.
                receive.RunSynchronously();
                if (_socket != null)
                    callback(receive);
            });
            // A background thread does not keep the process alive while it waits.
            thread.IsBackground = true;
            thread.Start();
        }

        private int ReceiveDatagram(object state)
        {
            // Each datagram replaces the buffer's contents; nothing of an earlier one is kept.
            _buffer.Count = 0;
            while (true)
            {
                Socket socket = _socket;
                if (socket == null)
                    return 0;
                IList readable = new ArrayList();
                readable.Add(socket);
                if (_broadcastSocket != null)
                    readable.Add(_broadcastSocket);
                try
                {
                    // Select removes the sockets that are not readable. Its timeout is in
                    // microseconds, half a second here, after which the loop checks again whether
                    // Close ran.
                    Socket.Select(readable, null, null, 500000);
                    if (readable.Count == 0)
                        continue;
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    // One datagram is read from the first ready socket into the whole buffer, and
                    // its size becomes the count.
                    _buffer.Count = ((Socket)readable[0]).ReceiveFrom(_buffer.Buffer, ref sender);
                    _remoteIPEP = sender.ToString();
                    return _buffer.Count;
                }
                catch (Exception)
                {
                    // Errors such as a datagram larger than the buffer, or a socket closed
                    // meanwhile, are retried after 10 ms.
                    Thread.Sleep(10);
                }
            }
        }

        public int EndReceive(IAsyncResult ar)
        {
            return ((Task<int>)ar).Result;
        }

        public PacketHeader GetNextPacket()
        {
            return _buffer.GetNextPacket();
        }

        public void ShiftBuffer(int length)
        {
            _buffer.ShiftBuffer(length);
        }

        /// <summary>
        /// Discards the rest of the current datagram.
        /// </summary>
        public void EmptyBuffer()
        {
            _buffer.Count = 0;
        }

        /// <summary>Sends to ip, or to the remote address given to Open when ip is null.</summary>
        public bool SendTo(MemoryStream stream, int length, string ip, int timeout)
        {
            Socket socket = _socket;
            if (socket == null)
                return false;
            try
            {
                // Sends go to the port given to Open, on the named address or else on the remote
                // endpoint.
                EndPoint to = ip == null ? _remoteEP : new IPEndPoint(IPAddress.Parse(ip), _port);
                socket.SendTimeout = timeout;
                // Sends one datagram of the first length bytes of the stream's underlying array.
                // Unlike the TCP send, a failure leaves Status unchanged.
                socket.SendTo(stream.GetBuffer(), 0, length, SocketFlags.None, to);
                return true;
            }
            catch (Exception ex)
            {
                TraceSender.Send(_tracer, TracePriority.Warning, "UDP send to {0} failed. {1}", ip, ex.Message);
                return false;
            }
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

        /// <summary>"a.b.c.d:port" of the sender of the last datagram</summary>
        public string RemoteIPEP
        {
            get { return _remoteIPEP; }
        }
    }
}
