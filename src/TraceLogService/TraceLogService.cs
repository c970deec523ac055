/*
 * Runs as a Windows service that accepts TCP trace connections and appends one formatted line per
 * received trace message to a timestamped log file in the executable's directory. OnStart opens
 * the file, then starts a listener thread that accepts sockets, registers each connection in a
 * shared table and arms an asynchronous receive. The receive callback decodes the buffered packets
 * and writes trace lines straight to the file under its lock. A second thread flushes a memory
 * buffer to the same file once a second. OnStop sets the shutdown flag, closes the listener and
 * all clients, waits for both threads to end, then closes the file.
 */
using System;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Reflection;
using System.Text;

namespace StateMirror
{
	public class TraceLogService : ServiceBase
	{		
		/// <summary>
		/// Replaced in OnStart by the registry value, with this default as the fallback.
		/// </summary>
		private static int _tracePort = Settings.Trace.DefaultTracePort;

		/// <summary>
		/// Polled by the listener and flush loops, which exit once it is set.
		/// </summary>
		private static bool			_isShutDown = false;
		private static Thread		_listenerThread = null;
		private static TcpListener	_listener = null;
		private static FileStream	_file = null;
	
		/// <summary>
		/// Maps the remote endpoint string (address:port) to its connection, and is locked whenever
		/// it is changed.
		/// </summary>
		private static Hashtable	_traceConnections = null;
		/// <summary>
		/// Caches the resolved host name per client address, or the address itself when DNS lookup
		/// fails.
		/// </summary>
		private static Hashtable	_nodeNames = null;

		private static TraceSender	_tracer = null;

		private static AsyncCallback	_traceReadCallback = null;

		private static MemoryStream _bufferStream = null;
		private static StreamWriter _bufferWriter = null;
		private static Thread		_flushThread = null;
		
		private static string _path;
		 
		private System.ComponentModel.Container components = null;

		public TraceLogService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			_traceReadCallback = new AsyncCallback(TraceReadCallback);

			_path = Assembly.GetExecutingAssembly().Location;
			// Keeps the directory with its trailing backslash: "C:\svc\app.exe" gives "C:\svc\".
			// With no backslash, LastIndexOf returns -1 and the path becomes empty, so the log
			// goes to the current directory.
			int pathLength = _path.LastIndexOf('\\');
			_path = _path.Substring(0, pathLength + 1);
		}

		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
		
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new TraceLogService() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.ServiceName = "StateMirrorTraceLogService";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			// Start trace listener
			_tracer = new TraceSender("StateMirrorLoggerService", TracerType.Logger, null, 0, ".", Settings.Trace.DefaultTraceLevel);
			
			// Start main lister thread
			_tracePort = (int)RegistryHelper.GetValue(Settings.Trace.RootKey,
														Settings.Trace.TracePort, Settings.Trace.DefaultTracePort);

			_isShutDown = false;

			_traceConnections = new Hashtable();
			_nodeNames = new Hashtable();

			// Open trace log fiel
			string logFileName = _path + "StateMirror-" + 
								DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".log";
			_file = new FileStream(logFileName, FileMode.OpenOrCreate, FileAccess.Write);
			// OpenOrCreate plus seeking to the end appends when a file with the same
			// second-resolution name already exists.
			_file.Seek(0, SeekOrigin.End);

			// Start listener thread and service main port
			_listenerThread = new Thread(new  ThreadStart(ListenerThreadProc));
			_listenerThread.Start();

			_bufferStream = new MemoryStream();
			_bufferWriter = new StreamWriter(_bufferStream);
			_flushThread = new Thread(new ThreadStart(FlushThreadProc));
			_flushThread.Start();
		}

		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop()
		{
			// Set first so both loops stop once the listener is closed and the flush thread has
			// run its final pass.
			_isShutDown = true;
			
			_listener.Close();

			// Disconnect all clients
			lock (_traceConnections)
			{
				foreach (TcpConnection conn in _traceConnections.Values)
				{
					conn.Close();
				}
				
				_traceConnections.Clear();
			}

			// Waiting here lets the flush thread's last FlushBuffer finish before the file is
			// closed.
			while (_listenerThread.IsAlive || _flushThread.IsAlive)
			{
				Thread.Sleep(10);
			}

			lock (_file)
			{
				_file.Close();
			}
		}

		private void FlushBuffer()
		{
			lock (_bufferStream)
			{
				// Position is zero when nothing was written since the last flush. WriteTo copies
				// the whole buffer. If the write fails, the error is swallowed and the contents
				// are still cleared below.
				if (_bufferStream.Position != 0)
				{
					lock (_file)
					{
						try
						{
							_bufferStream.WriteTo(_file);
							_file.Flush();
						}
						catch (Exception)
						{					
						}
					}

					_bufferStream.SetLength(0);
				}
			}
		}

		private void FlushThreadProc()
		{			
			while (!_isShutDown)
			{
				Thread.Sleep(1000);
				// Flushes about once a second, plus one final flush after shutdown is signalled.
				FlushBuffer();
			}
			
			FlushBuffer();			
		}

		private void ListenerThreadProc()
		{
			_listener = new TcpListener(_tracer, string.Empty, _tracePort);
			
			// If the listener cannot initialize, the thread ends and no connections are accepted.
			if (!_listener.Initialize())
			{
				return;
			}
			
			TraceSender.Send(_tracer, TracePriority.Info, "Started listening");
			
			while (!_isShutDown)
			{
				global::System.Net.Sockets.Socket clientSock = _listener.Accept();
				
				// Accept returns null on failure, and the loop simply tries again unless shutdown
				// was set.
				if (clientSock == null)
				{
					// Failed 
					continue;
				}

				global::System.Net.IPEndPoint clientIP = (global::System.Net.IPEndPoint)clientSock.RemoteEndPoint;

				TcpConnection conn = (TcpConnection)_traceConnections[clientIP.ToString()];
				// A second connection from the same address and port is refused while the first is
				// still registered.
				if (conn != null)
				{
					// Already there !
					clientSock.Close();

					TraceSender.Send(_tracer, TracePriority.Warning, "Trace client {0} asked for connection, but it is already there", clientIP.ToString());
					continue;
				}
				
				// Create new connection object
				conn = new TcpConnection(_tracer, ConnectionFlags.Server);

				conn.Open(clientSock);

				lock (_traceConnections)
				{
					_traceConnections.Add(clientIP.ToString(), conn);
				}

				try
				{
					// The callback fires on a pool thread, which is why the table changes are
					// locked.
					conn.BeginReceive(_traceReadCallback);

					TraceSender.Send(_tracer, TracePriority.Info, "New trace connection created: {0}", conn.RemoteIPEP);
				}
				catch (Exception ex)
				{
					// Close connection

					conn.Close();
					
					lock (_traceConnections)
					{
						// Removal uses the connection's own RemoteIPEP string rather than the key
						// built from clientIP.
						_traceConnections.Remove(conn.RemoteIPEP);
					}

					TraceSender.Send(_tracer, TracePriority.Warning, "New trace connection to {0} created, but BeginReceive failed. {1}", conn.RemoteIPEP, ex.ToString());
				}
			}
			
			TraceSender.Send(_tracer, TracePriority.Info, "Listener quits");
		}

		private void TraceReadCallback(IAsyncResult ar)
		{
			// The cast requires BeginReceive to pass the connection as the async state.
			TcpConnection conn = (TcpConnection)ar.AsyncState;

			int readLength = conn.EndReceive(ar);

			// A zero-length read means the peer closed the socket.
			if (readLength == 0)
			{
				// Connection closed
				conn.Status = ConnectionStatus.ConnClosed;				
				
				conn.Close();
				
				lock (_traceConnections)
				{
					_traceConnections.Remove(conn.RemoteIPEP);
				}

				return;
			}

			// Process available packets and execute corresponding callbacks
			while (true)
			{
				// Returns null once no complete packet remains buffered, so the loop drains every
				// whole packet received so far.
				PacketHeader pktHdr = conn.GetNextPacket();
				if (pktHdr == null)
				{
					// No more packets
					break;
				}

				// Packets that fail the version check are skipped but still removed from the
				// buffer below.
				if (pktHdr.CheckVersion())
				{
					switch (pktHdr.Command)
					{
					case RequestType.ClientTrace:
					case RequestType.ServerTrace:
						// Get trace message
						ProcessTraceMsg(conn, pktHdr);
						break;

					default:
						TraceSender.Send(_tracer, TracePriority.Error, "TraceReadCallback: unknown trace command {0}", 
							(int)pktHdr.Command);
						break;
					}
				}

				conn.ShiftBuffer(pktHdr.PacketLength);
			}

			// Call BeginReceive again to support asynchronous reads
			conn.BeginReceive(_traceReadCallback);

			// If something happened during packet processing - close connection
			if (conn.Status == ConnectionStatus.ConnClosed)
			{
				// Status may have been set to closed while the packets were processed, and then
				// the connection is dropped even though a receive was just re-armed.
				conn.Close();
				lock (_traceConnections)
				{
					_traceConnections.Remove(conn.RemoteIPEP);
				}
			}						
		}

		private void ProcessTraceMsg(TcpConnection conn, PacketHeader pktHdr)
		{
			TraceMessage msg;
			string ip;
			try
			{
				// If deserialization fails, the error is logged and the message is dropped without
				// writing a line.
				msg = TraceMessage.Deserialize(conn.Reader);	

				// Extract actual client IP 
				string[] endp = conn.RemoteIPEP.Split(':');
				ip = endp[0];
			}
			catch (Exception ex)
			{
				TraceSender.Send(_tracer, TracePriority.Error, 
							"ProcessTraceMsg: could not handle trace message. {0}", ex.ToString());
				return;
			}

			// Try to get cached node name
			string nodeName = (string)_nodeNames[ip];
			if (nodeName == null)
			{
				try
				{
					// The lookup runs outside the lock, so two threads may resolve the same
					// address. The Contains check stops the second Add from throwing.
					nodeName = global::System.Net.Dns.GetHostEntry(ip).HostName;
				}
				catch (Exception)
				{
					nodeName = ip;
				}
				lock (_nodeNames)
				{
					if (!_nodeNames.Contains(ip))
					{
						_nodeNames.Add(ip, nodeName);
					}				
				}
			}				

			StringBuilder trace = new StringBuilder(msg.Text);
			StringBuilder remoteIPEP = new StringBuilder(msg.SenderAddress, 64);				
			remoteIPEP.Append('(');
			remoteIPEP.Append(nodeName);
			remoteIPEP.Append(')');

			// Line breaks become spaces so each message takes one line, and commas become
			// semicolons so the comma-separated columns stay intact: "a,b\nc" becomes "a;b c".
			trace.Replace('\r', ' ');
			trace.Replace('\n', ' ');
			trace.Replace(',', ';');					
			
			string tracerType = "Server";
			if (pktHdr.Command == RequestType.ClientTrace)
			{
				tracerType = "Client";
			}

			// The columns are UTC time with milliseconds, the tracer type right-aligned to width 7
			// ("Client" becomes " Client"), the sender plus node name to width 36, the priority to
			// width 8, then the text.
			string traceString = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}, {1,7}, {2,36}, {3,8}, {4}\r\n", 
										DateTime.UtcNow, tracerType, remoteIPEP.ToString(), 
										PriorityToString(msg.Priority), trace.ToString());

			// Each message gets its own writer over the shared stream. It is flushed inside the
			// lock so the whole line reaches the file before the flush thread or another callback
			// writes.
			StreamWriter writer = new StreamWriter(_file);
			lock (_file)
			{
				writer.Write(traceString);
				writer.Flush();					
			}
		}

		string PriorityToString(uint priority)
		{
			// Values with no matching case yield "Unknown". AdvancedInfo is printed as "MoreInfo".
			string ret = "Unknown";
	
			switch (priority)
			{
			case (uint)TracePriority.Critical:
				ret = "Critical";
				break;

			case (uint)TracePriority.Error:
				ret = "Error";
				break;

			case (uint)TracePriority.Warning:
				ret = "Warning";
				break;

			case (uint)TracePriority.Info:
				ret = "Info";
				break;

			case (uint)TracePriority.AdvancedInfo:
				ret = "MoreInfo";
				break;

			case (uint)TracePriority.Verbose:
				ret = "Verbose";
				break;
			}

			return ret;
		}
	}
}
