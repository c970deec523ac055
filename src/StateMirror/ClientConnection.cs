/*
 * A client-side TCP connection that carries a load level and an accepts-items flag. CompareTo
 * orders connections so that sorting places those that accept items first and, among connections
 * with the same flag, lower load first.
 */
using System;
using System.Net.Sockets;

namespace StateMirror
{
    public class ClientConnection : TcpConnection, IComparable
    {
        private int _loadLevel;
        private bool _acceptsItems = true;

        public ClientConnection(TraceSender tracer)
            : base(tracer, ConnectionFlags.Client | ConnectionFlags.RetryReceive)
        {
        }

        public int LoadLevel
        {
            get
            {
                return _loadLevel;
            }
            set
            {
                _loadLevel = value;
            }
        }

        public bool AcceptsItems
        {
            get
            {
                return _acceptsItems;
            }
            set
            {
                _acceptsItems = value;
            }
        }
        #region IComparable Members

        /// <summary>
        /// For example, A accepting at load 5 sorts before B not accepting at load 1. If both
        /// accept, the lower load wins, and equal loads or a non-ClientConnection argument give 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            ClientConnection connection = obj as ClientConnection;
            if (connection != null)
            {
                // find out if this connection accepts data 
                if (_acceptsItems && !connection.AcceptsItems)
                {
                    return -1;
                }

                if (!_acceptsItems && connection.AcceptsItems)
                {
                    return 1;
                }

                // If both connections accepts data, choose one with less load level
                if (_loadLevel < connection.LoadLevel)
                {
                    return -1;
                }

                if (_loadLevel > connection.LoadLevel)
                {
                    return 1;
                }
            }
            return 0;
        }

        #endregion
    }
}
