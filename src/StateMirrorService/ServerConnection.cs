using System;
using System.Collections.Generic;
using System.IO;

namespace StateMirror
{
	public class ServerConnection : TcpConnection, IDisposable
	{
		const ConnectionFlags ServerConnectionFlags = 
			ConnectionFlags.SendTimeout3000 | 
			ConnectionFlags.ReceiveTimeout10000 |
			ConnectionFlags.LingerMsTimeout2000 |
			ConnectionFlags.ReceiveKeepAlive;
		
		public ServerConnection(TraceSender tracer)
			: base(tracer, ServerConnectionFlags)
		{
			_hbTickSpan = new TickSpan();
			_updateServersTickSpan = new TickSpan();
			_seqCleanupTickSpan = new TickSpan();
			_sequences = new Dictionary<int,ReceiveSequence>();
			_seqPool = new SequencePool();
			_shortSeqPool = new SequencePool();
		}

		public void Dispose()
		{
			_sequences.Clear();
			_seqPool.Dispose();
			_shortSeqPool.Dispose();
			_sequences = null;
			_seqPool = null;
			_shortSeqPool = null;
		}

		public Dictionary<int,ReceiveSequence> Sequences { get { return _sequences; } }
		public TickSpan HeartbeatTickSpan { get { return _hbTickSpan; } }
		public TickSpan UpdateServersTickSpan { get { return _updateServersTickSpan; } }

		protected void SequenceCleanup()
		{
			// Here we remove old sequences that client didn't complete.

			List<ReceiveSequence> tobeRemoved = new List<ReceiveSequence>();

			foreach (ReceiveSequence seq in _sequences.Values)
			{
				// Incomplete sequences get at least 10000 of age, plus one unit per 20 bytes. For
				// example, a RequestLength of 400000 keeps one until 20000. Complete sequences
				// older than that also match the second test.
				if (seq.Complete && seq.Completed.Elapsed > 3000 
					||
					seq.Created.Elapsed > 10000 && seq.Created.Elapsed > seq.RequestLength / 20)
				{
					// If it was complete more than 3 sec ago, remove it.
					// If it was not complete and age is more than 10 sec ago, remove it.
					tobeRemoved.Add(seq);
				}
			}

			// Removal happens in a second loop because changing _sequences inside its own foreach
			// throws InvalidOperationException.
			foreach (ReceiveSequence seq in tobeRemoved)
			{
				// Multi chunk sequences need cleanup and return to the origin pool.
				// Single chunk sequences just need to be removed.
				seq.Clear();
				_sequences.Remove(seq.RequestId);
				// Single-chunk sequences never call seq.AddChunk, so a TotalChunks of 0 sends them
				// back to the short pool.
				if (seq.TotalChunks > 0) _seqPool.StoreObject(seq); else _shortSeqPool.StoreObject(seq);
			}
		}

		/// <summary>
		/// Add a chunk of client's command to the sequence.
		/// </summary>
		public bool AddChunk(BinaryReader reader, ushort fullChunkDataLen, int dataLen, int requestId, int packetIndexInTheSequence, int totalPacketsInTheSequence)
		{
			// Periodically clean up obsolete sequences.

			if (_seqCleanupTickSpan.Elapsed > 500)
			{
				_seqCleanupTickSpan.ResetToNow();
				this.SequenceCleanup();
			}

			// Reject chunks whose sizes and positions do not describe a valid sequence.

			if (dataLen < 0 || totalPacketsInTheSequence < 1)
				return false;

			// Multi-chunk requests need an index inside the sequence and a chunk no larger than
			// the full size. The product must fit an int because the int multiplication below
			// relies on it.
			if (totalPacketsInTheSequence > 1 &&
				(packetIndexInTheSequence < 0 || packetIndexInTheSequence >= totalPacketsInTheSequence ||
				 dataLen > fullChunkDataLen ||
				 (long)totalPacketsInTheSequence * fullChunkDataLen > int.MaxValue))
				return false;

			ReceiveSequence seq = null;

			// Is this a continued sequence?
			if (!_sequences.ContainsKey(requestId))
			{
				// No, it's a new sequence.

				// Short sequences are handled differently, with a different pool.

				if (totalPacketsInTheSequence == 1)
				{
					// Get a short sequene object.
					seq = _shortSeqPool.GetObject(requestId);
					// A single-chunk request only reaches this branch when its id is new. A
					// repeated id goes to the existing-sequence path and is rejected once
					// complete.
					_sequences.Add(requestId, seq);	// save it locally in the server connection

					// this is the whole message (the only chunk)
					seq.RequestLength = dataLen;
					if (seq.SequenceStream.Length < seq.RequestLength) 
						seq.SequenceStream.SetLength(seq.RequestLength);

					// Copy received bytes to a buffer

					if (dataLen != 0)
						reader.Read(seq.SequenceStream.GetBuffer(), 0, dataLen);

					// The bytes were written through GetBuffer, which leaves Position alone, so it
					// is set to 0 here for the reader.
					seq.SequenceStream.Position = 0;

					seq.Completed.ResetToNow();
					seq.Complete = true;

					if(_tracer!=null) _tracer.Send(TracePriority.Debug, "SrvConn.AddChunk: single chunk message, data size {0}, msgId {1}.", dataLen, requestId);

					return true;
				}

				// Alloc a separate sequence memory for the client and store it
				// in our cache under requestId.

				// Get a sequence object.
				seq = _seqPool.GetObject(requestId);
				_sequences.Add(requestId, seq);

				// This is the preliminary size. A shorter chunk reduces it below, e.g. 5 chunks of
				// 1000 bytes with a last one of 400 give 5000, then 4400.
				seq.RequestLength = totalPacketsInTheSequence * fullChunkDataLen;
				if (seq.SequenceStream.Length < seq.RequestLength) 
					seq.SequenceStream.SetLength(seq.RequestLength);

				if(_tracer!=null) _tracer.Send(TracePriority.Debug, "SrvConn.AddChunk: started new sequense msgId {0}, preliminary sequense size is {1} bytes", requestId, seq.RequestLength);
			}
			else
			{
				// Yes, it's an existing sequence.
				seq = _sequences[requestId];

				// Reject it if it's already complete.

				if (seq.Complete) return false;	
			}
			
			// It's a normal, multi-chunk sequence.

			// First, refuse it if we already have this chunk.
			// this may happen if the ack packet gets lost in the networl.

			if (seq.Contains(packetIndexInTheSequence)) 
				return false;

			// The chunk must fit inside the sequence buffer.

			long chunkOffset = (long)packetIndexInTheSequence * fullChunkDataLen;
			// chunkOffset + dataLen stays within the stream's Length, which is int-sized. That
			// keeps the int product used in the copy from overflowing.
			if (packetIndexInTheSequence < 0 || dataLen > fullChunkDataLen ||
				chunkOffset + dataLen > seq.SequenceStream.Length ||
				seq.RequestLength - (fullChunkDataLen - dataLen) < 0)
				return false;

			// Copy received bytes to the memory.

			if (dataLen != 0)
			{
				reader.Read(seq.SequenceStream.GetBuffer(), packetIndexInTheSequence * fullChunkDataLen, dataLen);
			}

			// Decrease sequence length if this chunk is shorter than all others (may be the case with the last chunk).
			
			if (fullChunkDataLen != dataLen)
			{
				seq.RequestLength -= (fullChunkDataLen - dataLen);
				seq.SequenceStream.SetLength(seq.RequestLength);
			}

			// Remember that we got this chunk and count chunks received so far

			if(_tracer!=null) _tracer.Send(TracePriority.Debug, "SrvConn.AddChunk: added another chunk, index{0} of {1} data size {2}, msgId {3}. {4} chunks in the lis.", packetIndexInTheSequence, totalPacketsInTheSequence, dataLen, requestId, seq.TotalChunks);
			seq.AddChunk(packetIndexInTheSequence);

			// Send ACK

			this.SendChunkAck(requestId, packetIndexInTheSequence);

			// The total is taken from the current packet, and completion happens once every
			// distinct index has arrived.
			if (seq.TotalChunks == totalPacketsInTheSequence) 
			{
				// All bytes received, we're ready to accept buffered packets.

				seq.SequenceStream.Position = 0;

				seq.Completed.ResetToNow();
				seq.Complete = true;
			}

			// The result is true only on the chunk that completes the sequence, because later
			// chunks are rejected.
			return seq.Complete;
		}

		private void SendChunkAck(int requestId, int chunkIndex)
		{
			// Compose the packet.

			PacketHeader hdr = new PacketHeader(RequestType.ChunkAck, requestId);
			// The 20 bytes hold the serialized header followed by the 4-byte chunk index written
			// by BinaryWriter.
			hdr.PacketLength = 20;

			byte[] buf = new byte[hdr.PacketLength];
			// The final true makes GetBuffer usable on this stream.
			using (MemoryStream ms = new MemoryStream(buf, 0, hdr.PacketLength, true, true))
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				PacketHeader.Serialize(hdr, bw);
				bw.Write(chunkIndex);

				// Send it.

				if (!this.BeginSend(ms, hdr.PacketLength, 1000) && _tracer!=null)
					_tracer.Send(TracePriority.Warning,"Sending chunk ACK failed, msgId {0}, cmd={1} to {2}, chunk {3}", requestId, RequestType.ChunkAck, this.RemoteIPEP, chunkIndex);
			}

		}

		protected TickSpan _hbTickSpan;
		protected TickSpan _updateServersTickSpan;

		protected Dictionary<int, ReceiveSequence> _sequences;	// Keeps sequences while they are unpacked and executed.
		protected SequencePool _seqPool, _shortSeqPool;
		protected TickSpan _seqCleanupTickSpan = new TickSpan();
	}
}
