/*
 * Holds one request: its command, the RequestId that ClusterClient assigns, a body built through
 * DataWriter, and its recipients keyed by RemoteIPEP, with MsgPool reusing instances. Initialize
 * resets the state so a reused Msg starts with an empty body and no recipients. IsComplete reads
 * the recipients' statuses, and ClusterClient reads it while holding the Msg lock.
 */
using System;
using System.Collections;
using System.IO;

namespace StateMirror
{
    /// <summary>
    /// A request: its body, written through DataWriter, and its recipients keyed by RemoteIPEP.
    /// </summary>
    public class Msg : IDisposable
    {
        private RequestType _command;
        private int _requestId;
        private MemoryStream _dataStream = new MemoryStream();
        private BinaryWriter _dataWriter;
        private Hashtable _recipients = new Hashtable();

        public Msg(RequestType command)
        {
            _dataWriter = new BinaryWriter(_dataStream);
            Initialize(command);
        }

        internal void Initialize(RequestType command)
        {
            _command = command;
            _requestId = 0;
            // MemoryStream.SetLength(0) also pulls the position back to 0, so the same DataWriter
            // writes the new body from the start.
            _dataStream.SetLength(0);
            // A new table replaces the old one rather than clearing it.
            _recipients = new Hashtable();
        }

        public RequestType Command
        {
            get { return _command; }
        }

        internal int RequestId
        {
            get { return _requestId; }
            set { _requestId = value; }
        }

        public MemoryStream DataStream
        {
            get { return _dataStream; }
        }

        public BinaryWriter DataWriter
        {
            get { return _dataWriter; }
        }

        public Hashtable Recipients
        {
            get { return _recipients; }
            set { _recipients = value; }
        }

        public void AddRecp(MsgRecipient recipient)
        {
            // A second recipient with the same RemoteIPEP replaces the first.
            _recipients[recipient.RemoteIPEP] = recipient;
        }

        /// <summary>True once every recipient answered or failed.</summary>
        internal bool IsComplete
        {
            get
            {
                // A Msg with no recipients counts as complete.
                foreach (MsgRecipient recp in _recipients.Values)
                {
                    if (recp.Status == MsgRecipientStatus.AwaitingResponse)
                        return false;
                }
                return true;
            }
        }

        public void Dispose()
        {
            // Closing the writer also closes DataStream, which the writer owns.
            _dataWriter.Close();
        }
    }

}

namespace StateMirror.MessageProcessing
{
    /// <summary>Requests taken back by ClusterClient.RecycleRequest, for CreateRequest to reuse.</summary>
    public class MsgPool : ObjectPool
    {
        public Msg GetObject(RequestType command)
        {
            // An empty pool yields null and a new Msg is built; a reused one is reset with the new
            // command.
            Msg msg = (Msg)base.GetObject();
            if (msg == null)
                msg = new Msg(command);
            else
                msg.Initialize(command);
            return msg;
        }
    }
}
