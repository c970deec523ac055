using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Diagnostics;

namespace StateMirror
{
	/// <summary>
	/// Tracks servers and clients from the heartbeats that arrive on the control port.
	/// </summary>
	public class ExplorerMonitor
	{
		private const string _messageIpAddressError = "Cannot resolve local IP address, please specfy what local IP address should be used";
		private const string _messageInvalidServerHeartbeat = "Invalid server heartbeat message received";
		private const string _messageInvalidClientHeartbeat = "Invalid client heartbeat message received";

		private Hashtable _servers = new Hashtable();
		private Hashtable _clients = new Hashtable();
		private UdpConnection _ctrlConn = null;
		private int		_ctrlPort = Settings.Common.DefaultCtrlPort;
		private string _localIP = String.Empty;
		
		private AsyncCallback _ctrlReadCallback;
		private EventLog _eventLogger;
		private const string _localMachineIdentifier = ".";

		/// <summary>
		/// These flags stay set for the monitor's lifetime, so a stream of bad heartbeats writes
		/// only one event log entry of each kind.
		/// </summary>
		private bool _invalidServerHeartbeatReceived = false;
		private bool _invalidClientHeartbeatReceived = false;
		
		public ExplorerMonitor()
		{
			// create event log
			_eventLogger = new EventLog();
			_eventLogger.Source = Settings.EventLog.EventSourceExplorer;
			_eventLogger.MachineName = _localMachineIdentifier;

			// read control port number
			_ctrlPort = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.ControlPort, Settings.Common.DefaultCtrlPort);

			// read local ip to listen on
			_localIP = (string)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.LocalIP, String.Empty);
			// With no configured address, the first address DNS returns for the host name is used.
			// Any failure, including an empty address list, is rethrown with the fixed message.
			if (_localIP.Length == 0)
			{
				try
				{
					_localIP = Dns.GetHostAddresses(Dns.GetHostName())[0].ToString();
				}
				catch (Exception)
				{
					throw new Exception(_messageIpAddressError);
				}
			}
		}

		#region Public methods
		public bool StartReceiving()
		{
			// Returns false without starting a receive if binding fails.
			_ctrlConn = new UdpConnection(null, ConnectionFlags.Bind|ConnectionFlags.NoBlocking);
			if (!_ctrlConn.Open("", _localIP, _ctrlPort))
			{
				return false;
			}
			_ctrlReadCallback = new AsyncCallback(CtrlReadCallback);
			_ctrlConn.BeginReceive(_ctrlReadCallback);
			return true;
		}

		public void StopReceiving()
		{
			if (_ctrlConn != null)
				_ctrlConn.Close();
		}

		/// <summary>
		/// Heartbeats update this table from the receive callback. Readers should lock the table
		/// the same way.
		/// </summary>
		public Hashtable Servers
		{
			get { return _servers; }
		}

		public Hashtable Clients
		{
			get { return _clients; }
		}
		#endregion

		#region Private methods
		private void ProcessServerHeartBeat(UdpConnection conn, PacketHeader pktHdr)
		{
			if (!pktHdr.CheckVersion())
			{
				return;
			}
			ServerInfoForExplorer siFromServer, siFromExplorer;
			siFromServer = new ServerInfoForExplorer();
			try
			{
				ServerInfo.Deserialize(siFromServer, conn.Reader);
			}
			catch (Exception)
			{
				if (!_invalidServerHeartbeatReceived)
				{
					_invalidServerHeartbeatReceived = true;
					_eventLogger.WriteEntry(_messageInvalidServerHeartbeat, EventLogEntryType.Error);
				}
				return;
			}
			lock(_servers)
			{
				// Servers are keyed by IP address. An existing entry is updated in place, so
				// references already held by readers keep seeing current data.
				siFromExplorer = (ServerInfoForExplorer)_servers[siFromServer.IPAddress];
				if (siFromExplorer == null)
				{
					_servers.Add(siFromServer.IPAddress, siFromServer);
					siFromExplorer = siFromServer;
				}
				else
				{
					siFromExplorer.CopyFrom(siFromServer);
				}
				// LastUpdated is in UTC. IsDirty marks the entry as changed for whoever reads the
				// table.
				siFromExplorer.LastUpdated = DateTime.UtcNow;
				siFromExplorer.IsDirty = true;
			}
		}

		private void ProcessClientHeartBeat(UdpConnection conn, PacketHeader pktHdr)
		{
			if (!pktHdr.CheckVersion())
			{
				return;
			}
			ClientInfoForExplorer ciFromClient, ciFromExplorer;
			ciFromClient = new ClientInfoForExplorer();
			try
			{
				ClientInfo.Deserialize(ciFromClient, conn.Reader);
			}
			catch (Exception)
			{
				if (!_invalidClientHeartbeatReceived)
				{
					_invalidClientHeartbeatReceived = true;
					_eventLogger.WriteEntry(_messageInvalidClientHeartbeat, EventLogEntryType.Error);
				}
				return;
			}
			lock(_clients)
			{
				// Clients are keyed by ClientId rather than by address.
				ciFromExplorer = (ClientInfoForExplorer)_clients[ciFromClient.ClientId];
				if (ciFromExplorer == null)
				{
					_clients.Add(ciFromClient.ClientId, ciFromClient);
					ciFromExplorer = ciFromClient;
				}
				else
				{
					ciFromExplorer.CopyFrom(ciFromClient);
				}
				ciFromExplorer.LastUpdated = DateTime.UtcNow;
				ciFromExplorer.IsDirty = true;
			}
		}
		#endregion
		
		private void CtrlReadCallback(IAsyncResult ar)
		{
			// ar.AsyncState will contain a reference to the UdpConnection object
			// which initialised the operation.
			UdpConnection conn = (UdpConnection)ar.AsyncState;
			PacketHeader pktHdr;
			try
			{
				// Calling EndReceive() will return the number of bytes read into the buffer.
				int	nReceived = conn.EndReceive(ar);
				// It is common practice for applications to signal the end of a stream by
				// returning 0 from EndReceive(). However this will only happen if we use a
				// hard-closed connection. With datagram connections the number of bytes 
				// received will always be >0 as a datagram is always sent with a payload -
				// even if nothing's in the message body. So, applications using this
				// connection class must use some other techniques to work out when the
				// stream has ended or has been closed.

				if (nReceived == 0)
				{
					// This returns early so receiving is not re-armed a second time below.
					if (conn.Status != ConnectionStatus.Closed)
					{
						conn.BeginReceive(_ctrlReadCallback);
					}
					// no more data to read
					return;
				}

				// extract as many packets from stream as possible
				while ((pktHdr = conn.GetNextPacket()) != null)
				{
					// check headers, command should be something we are able to understand
					if (pktHdr.CheckVersion())
					{
						switch (pktHdr.Command)
						{
							case RequestType.ServerHeartBeat:
								ProcessServerHeartBeat(conn, pktHdr);
								break;
							case RequestType.ClientHeartBeat:
								ProcessClientHeartBeat(conn, pktHdr);
								break;
						}
					}
					// shift buffer left by number of bytes reported in the header
					conn.ShiftBuffer(pktHdr.PacketLength);
				}
			}
			catch (Exception e)
			{
				// Receiving is re-armed below whether or not this path was taken.
				conn.Status = ConnectionStatus.Closed;
				_eventLogger.WriteEntry(e.Message, EventLogEntryType.Error);
				// do not throw any exceptions here, we'ere already at top level method
				// there is nothing else we can do about it
			}
			conn.BeginReceive(_ctrlReadCallback);
		}

		public void SendCommand(string ip, RequestType cmd)
		{
			UdpConnection conn = new UdpConnection(null, ConnectionFlags.Reader);
			conn.Open(ip, _localIP, _ctrlPort);
			// The packet is header-only. Its length equals the header size, so the receiver's
			// shift consumes exactly the header.
			PacketHeader pkt = new PacketHeader(cmd, 0);
			pkt.PacketLength = PacketHeader.SizeOf;
			MemoryStream ms = new MemoryStream(pkt.PacketLength);
			BinaryWriter writer = new BinaryWriter(ms);
			PacketHeader.Serialize(pkt, writer);
			conn.SendTo(ms, pkt.PacketLength, ip, 3000);
			conn.Close();
		}
	}
}
