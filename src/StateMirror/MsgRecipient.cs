using System;
using System.Collections.Generic;
using System.IO;

namespace StateMirror
{
    /// <summary>
    /// One server that a request goes to, keyed by the "a.b.c.d:port" of the client's connection
    /// to it, with the server's reply once it came. Servers that hold the item sort first, then
    /// the less loaded ones.
    /// </summary>
    public class MsgRecipient : IComparable
    {
        private string _remoteIPEP;
        private ItemManifest _manifest;
        private MemoryStream _dataStream;
        private BinaryReader _reader;
        private MsgRecipientStatus _status;
        private List<int> _ackedChunks = new List<int>();

        public MsgRecipient(string server)
        {
            _remoteIPEP = server;
        }

        public string RemoteIPEP
        {
            get { return _remoteIPEP; }
        }

        public ItemManifest Manifest
        {
            get { return _manifest; }
            set { _manifest = value; }
        }

        /// <summary>Body of the reply, null when the reply had none.</summary>
        public MemoryStream DataStream
        {
            get { return _dataStream; }
        }

        /// <summary>Reader of DataStream, null when the reply had no body.</summary>
        public BinaryReader Reader
        {
            get { return _reader; }
        }

        public MsgRecipientStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>Chunks of the request that the server acknowledged.</summary>
        internal List<int> AckedChunks
        {
            get { return _ackedChunks; }
        }

        /// <summary>Forgets the reply before the recipient's request is sent.</summary>
        internal void Reset()
        {
            _status = MsgRecipientStatus.AwaitingResponse;
            _dataStream = null;
            _reader = null;
            _ackedChunks.Clear();
        }

        internal void SetReply(byte[] body)
        {
            if (body.Length > 0)
            {
                _dataStream = new MemoryStream(body, 0, body.Length, false, true);
                _reader = new BinaryReader(_dataStream);
            }
            _status = MsgRecipientStatus.ResponseReceived;
        }

        public int CompareTo(object obj)
        {
            MsgRecipient other = (MsgRecipient)obj;
            if (_manifest.Present != other._manifest.Present)
                return _manifest.Present ? -1 : 1;
            return _manifest.LoadLevel.CompareTo(other._manifest.LoadLevel);
        }
    }
}
