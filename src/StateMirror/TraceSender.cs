/*
 * Routes trace messages to a remote trace server over TCP, to a Windows event log, or to both,
 * depending on which targets the constructor was given. Send drops messages above the priority
 * threshold and formats the rest, then hands them to SendToTraceServer and WriteToEventLog.
 * Event-log write failures move the log to the local machine, and a further failure turns it off.
 * When an event log is configured, a registry monitor refreshes the threshold whenever the trace
 * level setting changes.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace StateMirror
{
	public class TraceSender : ITraceSender
	{
        TracerType _type;
        int _priority;
        string _senderAddress;

        #region TraceSenderConnection part
        TraceSenderConnection _conn = null;
        #endregion

        #region LogEvent Part
        EventLog _log = null;
        RegistryMonitor _registryMonitor;
        #endregion	

        public TraceSender(string senderAddress, TracerType type, 
            string traceLoggerIP, int tracePort, string traceEventLogMachine, int priority)
		{
            _senderAddress = senderAddress;
            _type = type;
            _priority = priority;            

            #region TraceSenderConnection initialization part
            // The TCP target is used only when the IP is non-blank and the port is nonzero;
            // otherwise _conn stays null and server sends are skipped.
            if ((traceLoggerIP != null) && (traceLoggerIP.Trim().Length > 0) && (tracePort != 0))
            {   
                 _conn = new TraceSenderConnection();
                _conn.Open(traceLoggerIP, tracePort);
            }
            #endregion

            #region LogEvent Initialisation part
            if ((traceEventLogMachine != null) && (traceEventLogMachine.Trim().Length > 0))
            {
                _log = new EventLog();
                _log.MachineName = traceEventLogMachine;

                // The Client, Server and Logger types each have their own event source; any other
                // type leaves Source unset.
                switch (type)
                {
                    case TracerType.Client:
                        _log.Source = Settings.EventLog.EventSourceClient;                      
                        break;

                    case TracerType.Server:
                        _log.Source = Settings.EventLog.EventSourceServer;
                        break;

                    case TracerType.Logger:
                        _log.Source = Settings.EventLog.EventSourceLogger;
                        break;
                }

                // The monitor is only set up when an event log is configured, so without one the
                // threshold passed in here never changes.
                _registryMonitor = RegistryMonitor.InitializeRegistryMonitor(
                    new EventHandler(OnRegChanged));

                try
                {
                    // If the source check or creation fails, BailOutToLocalLog moves the log to
                    // the local machine, or disables it when it is already local.
                    if (!EventLog.SourceExists(_log.Source, _log.MachineName))
                    {
                        EventSourceCreationData crData =
                            new EventSourceCreationData(_log.Source, null);
                        crData.MachineName = _log.MachineName;
                        EventLog.CreateEventSource(crData);
                    }
                } 
                catch (System.Exception ex)
                {
                    BailOutToLocalLog(ex.ToString(), "Cannot create LogEvent source", 
                        EventLogEntryType.Warning);
                }
            }
            #endregion
        }

        public void Send(TracePriority priority, string text,
            params object[] args)
        {
			TraceSender.Send(this, priority, text, args);
        }
		 
		public static void Send(TraceSender tracer, TracePriority priority, string text, 
			params object[] args)
		{
		   // A larger number means a less important message: with a threshold of 2, priority 3 is
		   // dropped and priority 2 goes through.
		   if ((tracer == null) || ((int)priority > tracer._priority))
				return;

			string formattedText;
            try
            {
                // String.Format runs only when arguments are given, so text containing braces is
                // sent unchanged when there are none.
                formattedText = args.Length == 0 ? text : String.Format(text, args);
            } 
            catch (FormatException formatEx)
            {
                // A bad format string still produces a trace: it carries the raw text and the
                // exception's stack trace instead.
                formattedText = String.Format(
                    "ClientReadCallback: FormatException occured while formating '{0}'{1}{2}.{3}.",
                    text, Environment.NewLine,
                    formatEx.Source, formatEx.StackTrace);
            }

			tracer.SendToTraceServer(priority, formattedText);
            tracer.WriteToEventLog(priority, formattedText);
		}
 
		private void WriteToEventLog(TracePriority priority, string formattedText)
        {
            if (_log == null)
                return;

            // Critical and Warning both map to Warning, Error maps to Error, and anything else
            // becomes Information.
            EventLogEntryType entryType = EventLogEntryType.Error;
            switch (priority)
            {
                case TracePriority.Error:
                    entryType = EventLogEntryType.Error;
                    break;
                case TracePriority.Critical:
                case TracePriority.Warning:
                    entryType = EventLogEntryType.Warning;
                    break;
                default:
                    entryType = EventLogEntryType.Information;
                    break;
            }

            try
            {
                // The sender address is prefixed so entries from different senders can be told
                // apart in a shared log.
                _log.WriteEntry(_senderAddress + ": " + formattedText, entryType);
            }
            catch (Exception ex)
            {
                BailOutToLocalLog(ex.ToString(), formattedText, entryType);
            }
        }

        private void BailOutToLocalLog(string exceptionMsg, string formattedText, 
            EventLogEntryType entryType)
        {
            if (_log == null)
                return;

            // "." is the local machine. The switch to it is permanent, so every later entry also
            // goes to the local log.
            if (!_log.MachineName.Equals("."))
            {
                try
                {
                    string msg = String.Format(
                        "Cannot write to EventLog on machine " +
                        "{0}, switching to local EventLog. Error info: {1}",
                        _log.MachineName, exceptionMsg);
                    _log.MachineName = ".";
                    _log.WriteEntry(msg, EventLogEntryType.Error);
                    _log.WriteEntry(_senderAddress + ": " + formattedText, entryType);
                }
                catch (Exception)
                {
                    // A null _log makes WriteToEventLog return at once, so event logging stays off
                    // for the rest of this instance's life.
                    _log = null;
                }
            }
            else
            {
                _log = null;
            }
        }

        private void SendToTraceServer(TracePriority priority, string formattedText)
        {
            if (_conn == null)
                return;

            RequestType type;
            // Only Client and Server tracers send to the trace server; a Logger tracer returns
            // here.
            switch (_type)
            {
                case TracerType.Client:
                    type = RequestType.ClientTrace;
                    break;
                case TracerType.Server:
                    type = RequestType.ServerTrace;
                    break;
                default:
                    return;
            }

            // This is only the stream's starting size, since a MemoryStream grows if the header
            // and strings need more room.
            int capacity = 64 + formattedText.Length;
            MemoryStream msdata = new MemoryStream(capacity);
            BinaryWriter w = new BinaryWriter(msdata);
            // The header is written with length 0, and FixPacketLength runs only after the message
            // body is in the stream, so the header can carry the full length.
            PacketHeader pkt = new PacketHeader(type, 0);
            PacketHeader.Serialize(pkt, w);
            TraceMessage msg = new TraceMessage(_senderAddress, priority, formattedText);
            TraceMessage.Serialize(msg, w);
            PacketHeader.FixPacketLength(w, pkt);
            try
            {
                _conn.BeginSend(msdata, pkt.PacketLength, 1000);
            }
            catch (System.Net.Sockets.SocketException sockEx)
            {
                // 10061 is the Winsock connection-refused code; it gets a short message, and other
                // socket errors log the full exception. Both are logged as Critical, which becomes
                // a Warning entry.
                if (sockEx.ErrorCode == 10061)
                {
                    WriteToEventLog(TracePriority.Critical, String.Format(
                        @"TraceSender: Couldn't esatblish connection with Trace Server by address: {0}", _conn.RemoteIPEP));
                }
                else
                {
                    WriteToEventLog(TracePriority.Critical, sockEx.ToString());
                }
            }
        }

        private void OnRegChanged(object sender, EventArgs e)
        {
            // If the registry value is missing, the default trace level becomes the threshold.
            _priority = (int)RegistryHelper.GetValue(
                Settings.Trace.RootKey, Settings.Trace.TraceLevel, Settings.Trace.DefaultTraceLevel);
        }
    }
}
