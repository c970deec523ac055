using System;
using System.IO;

namespace StateMirror
{
    /// <summary>
    /// Header of every packet, 16 bytes: packet length (header included), command, request id,
    /// protocol version high and low, and two reserved bytes.
    /// </summary>
    public class PacketHeader
    {
        public const int SizeOf = 16;

        int _packetLength;
        RequestType _command;
        int _requestId;
        byte _versionHigh = (byte)CurrentProtocolVersion.High;
        byte _versionLow = (byte)CurrentProtocolVersion.Low;

        private PacketHeader()
        {
        }

        public PacketHeader(RequestType command, int requestId)
        {
            _command = command;
            _requestId = requestId;
        }

        public int PacketLength
        {
            get { return _packetLength; }
            set { _packetLength = value; }
        }

        public RequestType Command
        {
            get { return _command; }
        }

        public int RequestId
        {
            get { return _requestId; }
        }

        public byte VersionHigh
        {
            get { return _versionHigh; }
        }

        public byte VersionLow
        {
            get { return _versionLow; }
        }

        public bool CheckVersion()
        {
            return _versionHigh == (byte)CurrentProtocolVersion.High && _versionLow == (byte)CurrentProtocolVersion.Low;
        }

        /// <summary>PacketLength is the first field, so FixPacketLength patches offset 0.</summary>
        public static void Serialize(PacketHeader hdr, BinaryWriter w)
        {
            w.Write(hdr._packetLength);
            w.Write((int)hdr._command);
            w.Write(hdr._requestId);
            w.Write(hdr._versionHigh);
            w.Write(hdr._versionLow);
            w.Write((ushort)0);
        }

        public static PacketHeader Deserialize(BinaryReader r)
        {
            PacketHeader hdr = new PacketHeader();
            hdr._packetLength = r.ReadInt32();
            hdr._command = (RequestType)r.ReadInt32();
            hdr._requestId = r.ReadInt32();
            hdr._versionHigh = r.ReadByte();
            hdr._versionLow = r.ReadByte();
            r.ReadUInt16();
            return hdr;
        }

        /// <summary>
        /// Sets the length to what the writer's stream holds and writes it into the header that
        /// was serialized at the start of that stream.
        /// </summary>
        public static void FixPacketLength(BinaryWriter w, PacketHeader hdr)
        {
            w.Flush();
            long currPos = w.BaseStream.Position;
            hdr._packetLength = (int)w.BaseStream.Length;
            w.BaseStream.Position = 0;
            w.Write(hdr._packetLength);
            w.BaseStream.Position = currPos;
        }
    }
}
