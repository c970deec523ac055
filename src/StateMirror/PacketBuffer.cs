using System;
using System.IO;

namespace StateMirror
{
    /// <summary>
    /// Receive buffer of a connection. Packets are taken from its start: GetNextPacket leaves the
    /// reader just after the header of the first packet, ShiftBuffer drops it.
    /// </summary>
    internal class PacketBuffer
    {
        byte[] _buf;
        int _count;
        MemoryStream _stream;
        BinaryReader _reader;

        public PacketBuffer(int length)
        {
            Allocate(length);
        }

        private void Allocate(int length)
        {
            byte[] buf = new byte[length];
            if (_buf != null)
                System.Buffer.BlockCopy(_buf, 0, buf, 0, _count);
            _buf = buf;
            _stream = new MemoryStream(_buf, 0, _buf.Length, false, true);
            _reader = new BinaryReader(_stream);
        }

        public byte[] Buffer
        {
            get { return _buf; }
        }

        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        public BinaryReader Reader
        {
            get { return _reader; }
        }

        /// <summary>Room left after the buffered bytes; a full buffer is doubled first.</summary>
        public int Free
        {
            get
            {
                if (_count == _buf.Length)
                    Allocate(_buf.Length * 2);
                return _buf.Length - _count;
            }
        }

        /// <summary>
        /// The header of the first packet once all its bytes are here, else null. A length shorter
        /// than a header cannot be a packet: the buffer is emptied.
        /// </summary>
        public PacketHeader GetNextPacket()
        {
            if (_count < PacketHeader.SizeOf)
                return null;
            _stream.Position = 0;
            PacketHeader hdr = PacketHeader.Deserialize(_reader);
            if (hdr.PacketLength < PacketHeader.SizeOf || hdr.PacketLength > Settings.Common.MaxRecvBufLen)
            {
                _count = 0;
                return null;
            }
            if (hdr.PacketLength > _count)
            {
                if (hdr.PacketLength > _buf.Length)
                    Allocate(hdr.PacketLength);
                return null;
            }
            return hdr;
        }

        public void ShiftBuffer(int length)
        {
            length = Math.Min(length, _count);
            System.Buffer.BlockCopy(_buf, length, _buf, 0, _count - length);
            _count -= length;
        }
    }
}
