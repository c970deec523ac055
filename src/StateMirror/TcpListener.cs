/*
 * Owns one listening socket: Initialize binds and listens, Accept polls it for half a second and
 * returns a connected socket or null, and Close releases it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StateMirror
{
    /// <summary>
    /// Listens for TCP connections. Accept waits a short while and returns null when nothing came,
    /// so the caller's loop can see that it has to stop.
    /// </summary>
    public class TcpListener
    {
        TraceSender _tracer;
        string _localIP;
        int _port;
        Socket _socket;

        public TcpListener(TraceSender tracer, string localIP, int port)
        {
            _tracer = tracer;
            _localIP = localIP;
            _port = port;
        }

        public bool Initialize()
        {
            try
            {
                // An empty address listens on all local interfaces.
                IPAddress local = string.IsNullOrEmpty(_localIP) ? IPAddress.Any : IPAddress.Parse(_localIP);
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // ReuseAddress lets the port be bound again right after an earlier listener
                // closed.
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _socket.Bind(new IPEndPoint(local, _port));
                _socket.Listen(100);
                return true;
            }
            catch (Exception ex)
            {
                TraceSender.Send(_tracer, TracePriority.Error, "Cannot listen on {0}:{1}. {2}", _localIP, _port, ex.Message);
                Close();
                return false;
            }
        }

        public Socket Accept()
        {
            Socket socket = _socket;
            try
            {
                // Poll takes microseconds, so 500000 is half a second. After Close the field is
                // null, and Accept returns null without waiting.
                if (socket != null && socket.Poll(500000, SelectMode.SelectRead))
                    return socket.Accept();
            }
            catch (Exception)
            {
                // A socket that keeps failing, for example one closed during the poll, would make
                // a calling loop spin; the pause slows that loop.
                Thread.Sleep(100);
            }
            return null;
        }

        public void Close()
        {
            Socket socket = _socket;
            _socket = null;
            if (socket != null)
                socket.Close();
        }
    }
}
