/*
 * Holds the reassembly state for one client request that may arrive in chunks: a reusable
 * MemoryStream with a BinaryReader over it, a set of chunk indices already received, a running
 * chunk count, the expected length and creation/completion timers. SequencePool hands these out by
 * request id. It builds a new object when the base pool yields null, and otherwise calls
 * Initialize so a recycled object starts clean.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace StateMirror
{
	/// <summary>
	/// Client's send command incapsulated in a big buffer may arrive 
	/// in small chunks. The chunks are copied to a sequence (like here)
	/// before they are dispatched for further processing.
	/// </summary>
	public class ReceiveSequence : IDisposable
	{
		/// <summary>
		/// The stream, reader, chunk set and timers are allocated only here and then reused across
		/// requests; Initialize does the per-request reset.
		/// </summary>
		public ReceiveSequence(int requestId)
		{
			_sequenceChunks = new Dictionary<int,int>();
			_sequenceCreated = new TickSpan();
			_sequenceCompleted = new TickSpan();
			_sequenceStream = new MemoryStream(64);
			_sequenceReader = new BinaryReader(_sequenceStream);
			this.Initialize(requestId);
		}

		public int RequestId
		{
			get {	return _sequenceRequestId;						}
			set {	_sequenceRequestId = value;						}
		}

		public TickSpan Created
		{
			get {	return _sequenceCreated;						}
			set {	_sequenceCreated = value;						}
		}

		public bool Complete
		{
			get {	return _sequenceComplete;						}
			set {	_sequenceComplete = value;						}
		}

		public TickSpan Completed
		{
			get {	return _sequenceCompleted;						}
			set {	_sequenceCompleted = value;						}
		}

		public int RequestLength
		{
			get {	return _sequenceRequestLength;					}
			set {	_sequenceRequestLength = value;					}
		}

		public MemoryStream SequenceStream
		{
			get {	return _sequenceStream;							}
		}

		public BinaryReader SequenceReader
		{
			get {	return _sequenceReader;							}
		}

		public int TotalChunks
		{
			get {	return _sequenceTotalChunks;					}
		}

		/// <summary>
		/// The stream's length and buffer are kept, so a recycled object keeps the capacity it grew
		/// to; only Position returns to 0, and the Completed timer is not touched.
		/// </summary>
		public void Initialize(int requestId)
		{
			// Whatever is in this object is outdated now.
			this.Clear();
			_sequenceTotalChunks = 0;
			// Now set this object up to receive another sequence.
			_sequenceRequestId = requestId;
			_sequenceCreated.ResetToNow();
			_sequenceRequestLength = 0;
			_sequenceComplete = false;
			_sequenceStream.Position = 0;
		}

		public void Dispose()
		{
			this.Clear();
			_sequenceReader = null;
			_sequenceStream = null;
			_sequenceChunks = null;
		}

		/// <summary>
		/// Dictionary.Add throws on a repeated index, so callers check Contains first; the count is
		/// zeroed only by Initialize, not by Clear.
		/// </summary>
		public void AddChunk(int chunkIndex)
		{
			_sequenceChunks.Add(chunkIndex, chunkIndex);
			++_sequenceTotalChunks;
		}

		public bool Contains(int chunkIndex)
		{
			return _sequenceChunks.ContainsKey(chunkIndex);
		}

		public void Clear()
		{
			_sequenceChunks.Clear();
		}

		/// <summary>
		/// Key and value are both the chunk index; only key membership is ever queried.
		/// </summary>
		private Dictionary<int, int> _sequenceChunks;		// Kind like a set.
		private int _sequenceRequestId;
		private TickSpan _sequenceCreated, _sequenceCompleted;
		private int _sequenceRequestLength;
		private bool _sequenceComplete;
		MemoryStream _sequenceStream;
		BinaryReader _sequenceReader;
		private int _sequenceTotalChunks;
	}

	public class SequencePool : ObjectPool
	{
		public ReceiveSequence GetObject(int requestId)
		{
			ReceiveSequence sequence = (ReceiveSequence)base.GetObject();

			if (sequence == null)
			{
				sequence = new ReceiveSequence(requestId);
			}
			else
			{
				sequence.Initialize(requestId);
			}

			return sequence;
		}
	}
}
