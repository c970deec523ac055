/*
 * Unit tests of the wire layer that use no sockets: chunk reassembly in ServerConnection, packet
 * framing in PacketBuffer, and how ClientConnectionPool picks its top connections. Packets are
 * built with PacketHeader and fed in through byte buffers, so each case can be traced byte by
 * byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace StateMirror.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// A reader over the ASCII bytes of the text, so one character is one byte of a chunk.
        /// </summary>
        static BinaryReader Chunk(string text)
        {
            return new BinaryReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(text)));
        }

        [Fact]
        public void ChunksOutOfOrderMakeTheRequestAndRepeatsOrStraysAreRefused()
        {
            ServerConnection conn = new ServerConnection(null);
            // Sequence 7 has three chunks of up to 4 bytes. Index 2 (2 bytes) comes first; then a
            // repeat of index 2 and an index 3 beyond the count of 3 return false; then index 0
            // and index 1 complete the sequence. Only the call that completes it returns true.
            Assert.False(conn.AddChunk(Chunk("cccc"), 4, 2, 7, 2, 3));
            Assert.False(conn.AddChunk(Chunk("cc"), 4, 2, 7, 2, 3));
            Assert.False(conn.AddChunk(Chunk("aaaa"), 4, 4, 7, 3, 3));
            Assert.False(conn.AddChunk(Chunk("aaaa"), 4, 4, 7, 0, 3));
            Assert.True(conn.AddChunk(Chunk("bbbb"), 4, 4, 7, 1, 3));
            ReceiveSequence seq = conn.Sequences[7];
            // RequestLength is 4 + 4 + 2 = 10, and only that many bytes of the stream are
            // compared.
            Assert.Equal(10, seq.RequestLength);
            Assert.Equal("aaaabbbbcc", System.Text.Encoding.ASCII.GetString(seq.SequenceStream.ToArray(), 0, seq.RequestLength));
            // A chunk sent for a sequence that is already complete returns false.
            Assert.False(conn.AddChunk(Chunk("bbbb"), 4, 4, 7, 1, 3));
        }

        /// <summary>
        /// Copies each part after the bytes already counted, as if they had arrived from a socket.
        /// </summary>
        static PacketBuffer Buffer(int length, params byte[][] parts)
        {
            PacketBuffer buffer = new PacketBuffer(length);
            foreach (byte[] part in parts)
            {
                part.CopyTo(buffer.Buffer, buffer.Count);
                buffer.Count += part.Length;
            }
            return buffer;
        }

        static byte[] Packet(RequestType command, int bodyLength)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            PacketHeader hdr = new PacketHeader(command, 5);
            PacketHeader.Serialize(hdr, writer);
            writer.Write(new byte[bodyLength]);
            // FixPacketLength writes the total length into the header once the body is written. A
            // 100-byte body gives 116, so the header takes 16 bytes.
            PacketHeader.FixPacketLength(writer, hdr);
            return ms.ToArray();
        }

        [Fact]
        public void PacketsAreTakenWholeAndOneByOne()
        {
            byte[] first = Packet(RequestType.GetReply, 100), second = Packet(RequestType.ChunkAck, 4);
            PacketBuffer buffer = Buffer(256, first, second);
            PacketHeader hdr = buffer.GetNextPacket();
            Assert.Equal(116, hdr.PacketLength);
            Assert.Equal(RequestType.GetReply, hdr.Command);
            // ShiftBuffer drops the first packet's 116 bytes so the second packet comes next.
            buffer.ShiftBuffer(hdr.PacketLength);
            hdr = buffer.GetNextPacket();
            Assert.Equal(RequestType.ChunkAck, hdr.Command);
            Assert.Equal(5, hdr.RequestId);

            // Only 50 of the 116 bytes are present, so no packet is returned, and the buffer must
            // have grown enough to hold the whole packet.
            PacketBuffer partial = Buffer(64, first.Take(50).ToArray());
            Assert.Null(partial.GetNextPacket());
            Assert.True(partial.Buffer.Length >= 116);

            byte[] garbage = Packet(RequestType.Get, 0);
            // With its first byte changed, the header is not accepted: no packet is returned and
            // the buffer is emptied.
            garbage[0] = 3;
            PacketBuffer bad = Buffer(64, garbage);
            Assert.Null(bad.GetNextPacket());
            Assert.Equal(0, bad.Count);
        }

        [Fact]
        public void TopConnectionsAreTheLeastLoadedThatAcceptItems()
        {
            ClientConnectionPool pool = new ClientConnectionPool();
            pool.MaxTopConnections = 2;
            // The loads are 50, 10, 5 and 30. The one at 5 doesn't accept items, so the two least
            // loaded servers that do accept are 10 and 30, in ascending order.
            int[] loads = { 50, 10, 5, 30 };
            for (int i = 0; i < loads.Length; i++)
            {
                ClientConnection conn = new ClientConnection(null);
                conn.LoadLevel = loads[i];
                conn.AcceptsItems = loads[i] != 5;
                pool.Connections["server" + i] = conn;
            }
            pool.OrderConnections();
            Assert.Equal(new[] { 10, 30 }, pool.TopConnections.ConvertAll(delegate(ClientConnection c) { return c.LoadLevel; }).ToArray());
        }
    }
}
