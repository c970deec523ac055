/*
 * Carries one trace entry (sender address, numeric priority, text) and turns it into bytes and
 * back with a BinaryWriter and BinaryReader, so a tracer can ship it inside a packet.
 */
using System;
using System.IO;

namespace StateMirror
{
    public class TraceMessage
    {
        uint _priority = 0;

        string _text = String.Empty;
        string _senderAddress = string.Empty;

        /// <summary>
        /// Deserialize uses this constructor to create an empty instance and then fills its fields
        /// straight from the stream.
        /// </summary>
        protected TraceMessage()
        {

        }

        public TraceMessage(string senderAddress, TracePriority priority,
            string text)
        {
            _senderAddress = senderAddress;
			_priority = (uint)priority;
            _text = text;
        }
        	 
		public string SenderAddress
		{
			get{return _senderAddress;}
		}
		 
		public string Text
		{
			get{return _text;}
		}

		public uint Priority
		{
			get{return _priority;}
		}


        /// <summary>
        /// Writes the sender address, then the priority as a uint, then the text; Deserialize reads
        /// the fields back in this same order, so the two must change together.
        /// </summary>
        public static void Serialize(TraceMessage msg, BinaryWriter w)
        {
            w.Write(msg._senderAddress);
            w.Write(msg._priority);
            w.Write(msg._text);
        }

        public static TraceMessage Deserialize(BinaryReader r)
        {
            TraceMessage msg = new TraceMessage();
            
            msg._senderAddress = r.ReadString();
            msg._priority = r.ReadUInt32();
            msg._text = r.ReadString();

            return msg;
        }	 	 
    }
}
