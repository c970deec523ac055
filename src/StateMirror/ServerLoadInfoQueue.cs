/*
 * Holds server endpoints with their load levels and hands them out in round-robin order. The
 * queue's head is taken and put back at its tail, so repeated calls cycle through every entry
 * without removing any.
 */
namespace StateMirror
{
    #region Using directives

    using System;
    using System.Collections.Generic;


    using System.Diagnostics;

    #endregion

    [DebuggerDisplay("ServerLoadInfo: IP: {_infoIPEP}, LoadLevel: {_infoLoadLevel}")]
    public sealed class ServerLoadInfo
    {
        #region Constructors

        public ServerLoadInfo(string serverIPEP, int loadLevel)
        {
            _infoIPEP = serverIPEP;
            _infoLoadLevel = loadLevel;
        }

        #endregion

        #region Properties

        #region Public properties

        public string ServerIPEP
        {
            get { return _infoIPEP; }
        }

        public Int32 LoadLevel
        {
            get { return _infoLoadLevel; }
        }

        #endregion Public properties

        #endregion Properties

        #region Private fields

        private string _infoIPEP;
        private Int32 _infoLoadLevel;

        #endregion Private fields
    }

    [DebuggerDisplay("ServerLoadInfoQueue: Items {this.Count}")]
    public class ServerLoadInfoQueue : Queue<ServerLoadInfo>
    {
        #region Methods

        #region Public methods

        /// <summary>
        /// With A, B, C queued, this returns A and leaves B, C, A, so Count never changes. On an
        /// empty queue, Dequeue throws InvalidOperationException.
        /// </summary>
        public ServerLoadInfo GetNextServer()
        {
            ServerLoadInfo info = Dequeue();
            Enqueue(info);

            return info;
        }

        #endregion Public methods

        #endregion Methods
    }
}
