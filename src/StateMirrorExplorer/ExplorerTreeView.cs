/*
 * Mirrors the monitor's server and client data into a tree with a fixed root, a "State Servers"
 * branch and a "Web Servers" branch, with server, client and connection nodes below them.
 * RefreshData builds the skeleton on its first call and then reconciles the monitor's Servers and
 * Clients hashtables on every call. It drops entries older than the dead timeouts, greys out or
 * removes nodes that lost their data, adds nodes for new entries and rewrites each node's Props.
 * Known servers are kept in HKLM so they reappear greyed at the next start. Right-click menus act
 * on the selected node: starting or stopping the Windows service, sending accept/reject commands,
 * marking dead servers for removal and opening the settings dialog.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Text;
using System.Drawing;
using System.Net;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;

namespace StateMirror
{
	/// <summary>
	/// Explorer state tree.
	/// </summary>
	public class ExplorerTreeView : TreeView
	{
		#region editor visible properties
		/// <summary>
		/// The maximum time interval for which we may not receive new info about the server. 
		/// When this interval expires, server is considered dead. Time value in miliseconds.
		/// 3000 ms by default.
		/// </summary>
		public int DeadServerTimeout
		{
			get 
			{ 
				return _deadServerTimeout; 
			}
			set 
			{ 
				_deadServerTimeout = value;
				// Saved under the explorer root key so the constructor reads it back at the next
				// start. RefreshServerData compares entry age against it in milliseconds: with
				// 3000, an entry last updated 3.5 s ago is pruned.
				RegistryHelper.SetValue(Settings.Explorer.RootKey, Settings.Explorer.DeadServerTimeout, _deadServerTimeout);
			}
		}

		/// <summary>
		/// The maximum time interval for which we may not receive new info about the client. 
		/// When this interval expires, client is considered dead. Time value in miliseconds.
		/// 10000 ms by default.
		/// </summary>
		public int DeadClientTimeout
		{
			get 
			{ 
				return _deadClientTimeout; 
			}
			set 
			{ 
				_deadClientTimeout = value; 
				// Saved like the server timeout. RefreshClientData prunes client entries whose
				// LastUpdated is older than this many milliseconds.
				RegistryHelper.SetValue(Settings.Explorer.RootKey, Settings.Explorer.DeadClientTimeout, _deadClientTimeout);
			}
		}
		#endregion

		#region public methods
		/// <summary>
		/// Starts the stateserver executive.
		/// </summary>
		/// <param name="sender">The menu item.</param>
		/// <param name="e">Event arguments.</param>
		public void OnServerStart(object sender, EventArgs e)
		{
			// The menu handlers read SelectedNode, which OnMouseDown sets to the right-clicked
			// node before the menu appears.
			ExplorerTreeNode n = (ExplorerTreeNode)this.SelectedNode;
			if (n.NodeType != TreeNodeType.StateServer)
				return;

			ExplorerTreeNodeStateServer sn = (ExplorerTreeNodeStateServer)n;
			// Alive is checked again here because it can change between the menu being enabled and
			// the click.
			if (sn.Alive)
				return;

			try
			{
				FindForm().Cursor = Cursors.WaitCursor;
				// The node Key is the server's IP address and is used as the service host. Start
				// is called only from Stopped, so pending states are left alone, and the call does
				// not wait for Running.
				using(ServiceController sc = new ServiceController())
				{
					sc.MachineName = n.Key;
					sc.ServiceName = "StateMirrorService";
					if (sc.Status == ServiceControllerStatus.Stopped)
						sc.Start();
				}
				FindForm().Cursor = Cursors.Arrow;
			}
			catch(Exception ex)
			{
				// The cursor is reset on both paths so that a failed service call does not leave
				// the wait cursor showing.
				FindForm().Cursor = Cursors.Arrow;
				MessageBox.Show(FindForm(), ex.Message);
			}
		}

		/// <summary>
		/// Stops the stateserver executive.
		/// </summary>
		/// <param name="sender">The menu item.</param>
		/// <param name="e">Event arguments.</param>
		public void OnServerStop(object sender, EventArgs e)
		{
			ExplorerTreeNode n = (ExplorerTreeNode)this.SelectedNode;
			if (n.NodeType != TreeNodeType.StateServer)
				return;

			ExplorerTreeNodeStateServer sn = (ExplorerTreeNodeStateServer)n;
			if (!sn.Alive)
				return;

			try
			{
				FindForm().Cursor = Cursors.WaitCursor;
				using(ServiceController sc = new ServiceController())
				{
					sc.MachineName = n.Key;
					sc.ServiceName = "StateMirrorService";
					// Nothing happens if the service is already stopped or reports that it cannot
					// stop.
					if (sc.Status != ServiceControllerStatus.Stopped && sc.CanStop)
						sc.Stop();
				}
				FindForm().Cursor = Cursors.Arrow;
			}
			catch(Exception ex)
			{
				FindForm().Cursor = Cursors.Arrow;
				MessageBox.Show(FindForm(), ex.Message);
			}
		}

		/// <summary>
		/// Switches the state server in the accept items mode.
		/// </summary>
		/// <param name="sender">The menu item.</param>
		/// <param name="e">Event arguments.</param>
		public void OnServerAccept(object sender, EventArgs e)
		{
			ExplorerTreeNode sn = (ExplorerTreeNode)this.SelectedNode;
			if (sn.NodeType != TreeNodeType.StateServer)
				return;

			// send accept items command
			ExplorerMonitor monitor = ((ExplorerForm)FindForm()).Monitor;
			// The node's AcceptsItems flag is not changed here. It follows later, when the
			// server's next report makes RefreshServerNode copy it.
			monitor.SendCommand(sn.Key, RequestType.AcceptItems);
		}

		/// <summary>
		/// Switches the state server in the reject items mode.
		/// </summary>
		/// <param name="sender">The menu item.</param>
		/// <param name="e">Event arguments.</param>
		public void OnServerReject(object sender, EventArgs e)
		{
			ExplorerTreeNode sn = (ExplorerTreeNode)this.SelectedNode;
			if (sn.NodeType != TreeNodeType.StateServer)
				return;

			// send reject items command
			ExplorerMonitor monitor = ((ExplorerForm)FindForm()).Monitor;
			// Sends the reject command by IP key. The menu state updates only after the server
			// reports back.
			monitor.SendCommand(sn.Key, RequestType.RejectNewItems);
		}

		/// <summary>
		/// Marks the server for removal.
		/// </summary>
		/// <param name="sender">The menu item.</param>
		/// <param name="e">Event arguments.</param>
		public void OnServerDelete(object sender, EventArgs e)
		{
			ExplorerTreeNode n = (ExplorerTreeNode)this.SelectedNode;
			if (n.NodeType != TreeNodeType.StateServer && n.NodeType != TreeNodeType.WebServer)
				return;

			ExplorerTreeNodeServer sn = (ExplorerTreeNodeServer)n;
			// Only dead servers can be marked, and the node stays for now. RefreshServerData
			// removes it once the monitor has no info for it, and RefreshClientData removes it
			// once it has no clients. Both also delete its registry entry.
			if (!sn.Alive)
				sn.MarkedForRemoval = true;
		}

		/// <summary>
		/// Shows the server settings dialog.
		/// </summary>
		/// <param name="sender">The menu item.</param>
		/// <param name="e">Event arguments.</param>
		public void OnServerSettings(object sender, EventArgs e)
		{
			ExplorerTreeNode n = (ExplorerTreeNode)this.SelectedNode;
			if (n.NodeType != TreeNodeType.StateServer && n.NodeType != TreeNodeType.WebServer)
				return;

			// First tries the current identity, passing null login and password. The user is
			// prompted only when that fails.
			if (RegistryHelper.CheckRemoteRegistryAccess(n.Key, null, null))
			{
				ShowServerSettingsDialog(n, null, null);
				return;
			}

			PromtLoginPasswordDialog dlg = new PromtLoginPasswordDialog();
			dlg.Text = Application.ProductName;
			dlg.RemoteMachine = n.Key;

			// Any result other than NO_ERROR, such as a cancel, ends the method silently. Access
			// is then checked again with the typed credentials.
			if (dlg.Show(this) == CredUIReturnCodes.NO_ERROR)
			{
				if (RegistryHelper.CheckRemoteRegistryAccess(dlg.RemoteMachine, dlg.RemoteLogin, dlg.RemotePassword))
				{
					ShowServerSettingsDialog(n, dlg.RemoteLogin, dlg.RemotePassword);
				}
				else
					MessageBox.Show("Cannot open registry on remote host. Verify that you have typed the correct login/password and then try connecting again.", "Remote host connection failure.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		/// <summary>
		/// The settings type comes from the node kind. Null credentials mean the current identity.
		/// The dialog is modal and is disposed when it closes.
		/// </summary>
		private static void ShowServerSettingsDialog(ExplorerTreeNode n, string remoteLogin, string remotePassword)
		{
			SettingsServerDlg dlg = new SettingsServerDlg();
			if (n.NodeType == TreeNodeType.StateServer)
				dlg.SettingsType = SettingsType.StateServer;
			else if (n.NodeType == TreeNodeType.WebServer)
				dlg.SettingsType = SettingsType.WebServer;

			dlg.RemoteMachine = n.Key;
			dlg.RemoteLogin = remoteLogin;
			dlg.RemotePassword = remotePassword;
			dlg.ShowDialog();
			dlg.Dispose();
		}
		#endregion

		#region private methods
		/// <summary>
		/// Updates the property view.
		/// </summary>
		private void UpdatePropertyView(ExplorerTreeNode node)
		{
			// The list is rebuilt from scratch, with one row per Props key and its value as the
			// sub-item. Values are cast to string, so Props must hold strings. The form is then
			// told which node is shown.
			PropertyListView pv = ((ExplorerForm)FindForm()).PropListView;
			pv.Items.Clear();

			foreach (string p in node.Props.Keys)
			{
				ListViewItem i = new ListViewItem(p);
				i.SubItems.Add((string)node.Props[p]);
				pv.Items.Add(i);
			}

			((ExplorerForm)FindForm()).OnSelectionChanged(node);
		}

		/// <summary>
		/// Processes the node selection change event.
		/// </summary>
		private void OnAfterSelect(object sender, TreeViewEventArgs e)
		{
			ExplorerTreeNode n = (ExplorerTreeNode)e.Node;
			UpdatePropertyView(n);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// The tooltip is reset only when the pointer moves to a different node or off all
			// nodes, so moving inside one node does not restart it. The text is chosen by
			// ImageIndex rather than NodeType, which gives numeric indexes 8 to 12 their own
			// texts.
			ExplorerTreeNode n = (ExplorerTreeNode)this.GetNodeAt(e.X, e.Y);
			if (n != _lastMouseOverNode)
			{
				string s = String.Empty;
				if (n != null)
				{
					switch(n.ImageIndex)
					{
						case (int)TreeNodeType.ServerRoot:
							s = "StateMirror Servers";
							break;
						case (int)TreeNodeType.ClientRoot:
							s = "Web Servers";
							break;
						case (int)TreeNodeType.StateServer:
							s = "StateMirror Server";
							break;
						case (int)TreeNodeType.WebServer:
							s = "Web Server";
							break;
						case (int)TreeNodeType.Client:
							s = "StateMirror Client";
							break;
						case (int)TreeNodeType.ServerConnection:
						case (int)TreeNodeType.ClientConnection:
							s = "Connection";
							break;
						case 8:
							s = "StateMirror Server, 25% load";
							break;
						case 9:
							s = "StateMirror Server, 50% load";
							break;
						case 10:
							s = "StateMirror Server, 75% load";
							break;
						case 11:
							s = "Inactive StateMirror Server";
							break;
						case 12:
							s = "Inactive Web Server";
							break;
					}
				}
				// _toolTip is created in InitializeTree, so before the first RefreshData call,
				// hovering only updates _lastMouseOverNode.
				if (_toolTip != null)
				{
					_toolTip.SetToolTip(this, s);
				}
				// A null is stored too, so leaving the nodes clears the tooltip once and not on
				// every move.
				_lastMouseOverNode = n;
			}		
		}

		/// <summary>
		/// Finds the node by its unique key.
		/// </summary>
		/// <param name="rootNode">Root for searching.</param>
		/// <param name="key">Its unique key.</param>
		/// <returns>Node found.</returns>
		private ExplorerTreeNode FindNodeByKey(ExplorerTreeNode rootNode, string key)
		{
			// Scans only the direct children of rootNode, with a case-sensitive string comparison.
			// It returns the first match, or null when nothing matches.
			foreach ( ExplorerTreeNode n in rootNode.Nodes )
			{
				if (n.Key.Equals(key))
					return n;
			}
			return null;
		}

		/// <summary>
		/// Refreshes the state servers in the tree.
		/// </summary>
		/// <param name="serverInfos">Server infos list.</param>
		private void RefreshServerData(Hashtable serverInfos)
		{
			int ssCount = 0, connCount = 0;
			ArrayList deleteList = new ArrayList();
			// Stale keys are collected during enumeration and removed in a second pass, because a
			// Hashtable cannot be changed while foreach walks it. Locking serverInfos serialises
			// both passes with any other code that locks the same table.
			lock(serverInfos)
			{
				foreach ( ServerInfoForExplorer si in serverInfos.Values )
				{
					// With a 3000 ms timeout, an entry updated 4 s ago gives 4000 > 3000 and is
					// dropped without being counted. An entry aged exactly 3000 ms stays.
					if (DateTime.UtcNow.Subtract(si.LastUpdated).TotalMilliseconds > _deadServerTimeout)
						deleteList.Add(si.IPAddress);
					else
					{
						ssCount++;
						connCount += si.Connections.Count;
					}
				}
			}

			lock(serverInfos)
			{
				foreach (string id in deleteList)
				{
					// Entries are removed by IPAddress, so the table must be keyed by the server
					// IP, which also serves as the node Key.
					serverInfos.Remove(id);
				}
			}

			ArrayList deletedNodes = new ArrayList();
			// A node without info is removed if marked, and is cleared and greyed with a timestamp
			// if it was alive. A dead, unmarked node is left as is. A node with info is rebuilt
			// only when the info is dirty, so unchanged servers cost nothing.
			foreach ( ExplorerTreeNodeStateServer n in _serverRootNode.Nodes )
			{
				ServerInfoForExplorer si = (ServerInfoForExplorer)serverInfos[n.Key];
				if (si == null)
				{
					if (n.MarkedForRemoval)
					{
						// Removal waits until after the loop because the node collection cannot
						// change during foreach.
						deletedNodes.Add(n);
					}
					if (n.Alive)
					{
						n.Nodes.Clear();
						n.Props.Clear();
						n.Props.Add("Reported unavailable", DateTime.UtcNow.ToString());
						n.SetAppearance(false, 0);
						if (n.IsSelected)
						{
							UpdatePropertyView(n);
						}
					}
				}
				else if (si.IsDirty)
				{
					RefreshServerNode(n, si);
				}
			}

			foreach (ExplorerTreeNode n in deletedNodes)
			{
				_serverRootNode.Nodes.Remove(n);
                // Forgetting the registry entry keeps the server from reappearing as a known
                // server at the next start.
                RemoveKnownServer(Settings.Explorer.KnownStateServersKey, n.Key);
			}

			lock(serverInfos)
			{
				foreach (ServerInfoForExplorer si in serverInfos.Values)
				{
					// Only servers without a node get one here, since existing nodes were handled
					// above. Resolving the name may block on DNS, and RefreshServerNode clears
					// IsDirty.
					ExplorerTreeNodeStateServer n = (ExplorerTreeNodeStateServer)FindNodeByKey(_serverRootNode, si.IPAddress);
					if (n == null)
					{
						string name = GetFullMachineName(si.IPAddress);
						n = new ExplorerTreeNodeStateServer(name, si.IPAddress);
						n.Expand();
						_serverRootNode.Nodes.Add(n);
						SaveKnownServer(Settings.Explorer.KnownStateServersKey, si.IPAddress, name);
						RefreshServerNode(n, si);
					}
				}
			}

			// The root's single property is rebuilt on each pass from the count of servers that
			// were not pruned.
			_serverRootNode.Props.Clear();
			_serverRootNode.Props.Add("State servers", ssCount.ToString());
			if (_serverRootNode.IsSelected)
			{
				UpdatePropertyView(_serverRootNode);
			}
			((ExplorerForm)FindForm()).UpdateServerCount(ssCount, connCount);
		}

		/// <summary>
		/// Registry value names are server IPs, which become node keys, and value data are display
		/// labels. If reading the data fails, the IP is used as the label. Nodes start greyed until
		/// the monitor reports them.
		/// </summary>
		private void AddKnownStateServers()
		{
            RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(Settings.Explorer.KnownStateServersKey);
			}
			catch(Exception)
			{}

			if (rk != null)
			{
				string[] names = rk.GetValueNames();
				foreach (string name in names)
				{
					string dnsName;
					try
					{
						dnsName = (string)rk.GetValue(name);
					}
					catch(Exception)
					{
						dnsName = name;
					}

					ExplorerTreeNodeStateServer n = new ExplorerTreeNodeStateServer(dnsName, name);
					n.SetAppearance(false, 0);
					_serverRootNode.Nodes.Add(n);
				}
				rk.Close();
			}
		}

		/// <summary>
		/// Works like AddKnownStateServers, but fills the Web Servers branch from its own key.
		/// </summary>
		private void AddKnownWebServers()
		{
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(Settings.Explorer.KnownWebServersKey);
			}
			catch(Exception)
			{}

			if (rk != null)
			{
				string[] names = rk.GetValueNames();
				foreach (string name in names)
				{
					string dnsName;
					try
					{
						dnsName = (string)rk.GetValue(name);
					}
					catch(Exception)
					{
						dnsName = name;
					}

					ExplorerTreeNodeWebServer n = new ExplorerTreeNodeWebServer(dnsName, name);
					n.SetAppearance(false);
					_clientRootNode.Nodes.Add(n);
				}
				rk.Close();
			}
		}

		/// <summary>
		/// DeleteValue is told not to throw on a missing value. Other errors are swallowed, and the
		/// key is closed whenever it was opened.
		/// </summary>
		private void RemoveKnownServer(string keyName, string serverIp)
		{
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(keyName, true);
				if (rk != null)
					rk.DeleteValue(serverIp, false);
			}
			catch(Exception)
			{}

			if (rk != null)
				rk.Close();
		}

		/// <summary>
		/// Opens the key for writing, creating it if absent, and stores IP to label, where the
		/// label is the "ip (host)" text from GetFullMachineName. Failures such as lacking HKLM
		/// rights are ignored.
		/// </summary>
		private void SaveKnownServer(string keyName, string serverIp, string serverName)
		{
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(keyName, true);
				if (rk == null)
					rk = Registry.LocalMachine.CreateSubKey(keyName);
				if (rk != null)
					rk.SetValue(serverIp, serverName);
			}
			catch(Exception)
			{}

			if (rk != null)
				rk.Close();
		}

        /// <summary>
		/// Refreshes the client servers in the tree.
		/// </summary>
		/// <param name="clientInfos">Client infos list.</param>
		private void RefreshClientData(Hashtable clientInfos)
		{
			// Uses the same two-phase pruning as the server data, keyed by ClientId.
			ArrayList deleteList = new ArrayList();
			lock (clientInfos)
			{
				foreach (ClientInfoForExplorer ci in clientInfos.Values)
				{
					if (DateTime.UtcNow.Subtract(ci.LastUpdated).TotalMilliseconds > _deadClientTimeout)
						deleteList.Add(ci.ClientId);
				}
			}

			lock (clientInfos)
			{
				foreach (string id in deleteList)
				{
					clientInfos.Remove(id);
				}
			}

			// Clients sit one level below web server nodes. Unlike servers, a client without info
			// is removed rather than kept greyed, and a dirty client is rebuilt.
			foreach (ExplorerTreeNode n in _clientRootNode.Nodes)
			{
				// A new list is made for each web server so that removals happen after that
				// server's children have been walked.
				ArrayList deletedNodes = new ArrayList();
				foreach (ExplorerTreeNode clientNode in n.Nodes)
				{
					ClientInfoForExplorer ci = (ClientInfoForExplorer)clientInfos[clientNode.Key];
					if (ci == null)
					{
						deletedNodes.Add(clientNode);
					}
					else if (ci.IsDirty)
					{
						RefreshClientNode(clientNode, ci);
					}
				}

				foreach (ExplorerTreeNode clientNode in deletedNodes)
				{
					n.Nodes.Remove(clientNode);
				}
			}

			lock (clientInfos)
			{
				foreach (ClientInfoForExplorer ci in clientInfos.Values)
				{
					string ip = GetIpAddress(ci.ClientId);
					ExplorerTreeNode n = FindNodeByKey(_clientRootNode, ip);
					if (n == null)
					{
						string name = GetFullMachineName(ip);
						n = new ExplorerTreeNodeWebServer(name, ip);
						n.Expand();
						_clientRootNode.Nodes.Add(n);
						SaveKnownServer(Settings.Explorer.KnownWebServersKey, ip, name);
					}

					// Existing client nodes were already refreshed above, so only new clients are
					// built here.
					ExplorerTreeNode clientNode = FindNodeByKey(n, ci.ClientId);
					if (clientNode != null)
						continue;

					clientNode = new ExplorerTreeNode(ci.ClientId, ci.ClientId, TreeNodeType.Client);
					clientNode.Expand();
					n.Nodes.Add(clientNode);
					
					RefreshClientNode(clientNode, ci);
				}
			}

			// The loop walks backwards so that RemoveAt(i) does not shift entries not yet visited.
			// A web server with no clients is removed if marked, or greyed if it was alive. One
			// with clients is shown alive and counted.
			int webServerCount = 0;
			int clientCount = 0;
			for(int i = _clientRootNode.Nodes.Count - 1; i >= 0 ; i--)
			{
				ExplorerTreeNodeWebServer n = (ExplorerTreeNodeWebServer)_clientRootNode.Nodes[i];
				if (n.Nodes.Count == 0)
				{
					if (n.MarkedForRemoval)
					{
						_clientRootNode.Nodes.RemoveAt(i);
                        RemoveKnownServer(Settings.Explorer.KnownWebServersKey, n.Key);
					}
					else if (n.Alive)
					{
						n.Nodes.Clear();
						n.Props.Clear();
						n.Props.Add("Reported unavailable", DateTime.UtcNow.ToString());
						n.SetAppearance(false);
						if (n.IsSelected)
						{
							UpdatePropertyView(n);
						}
					}
				}
				else
				{
					n.Props.Clear();
					n.Props.Add("Clients", n.Nodes.Count.ToString());
					n.SetAppearance(true);
					if (n.IsSelected)
					{
						UpdatePropertyView(n);
					}
					clientCount += n.Nodes.Count;
					webServerCount++;
				}
			}

			_clientRootNode.Props.Clear();
			_clientRootNode.Props.Add("Web servers", webServerCount.ToString());
			if (_clientRootNode.IsSelected)
			{
				UpdatePropertyView(_clientRootNode);
			}
			((ExplorerForm)FindForm()).UpdateClientCount(webServerCount, clientCount);
		}

		private string GetIpAddress(string src)
		{
			string res = src;
			try
			{
				if (src.IndexOf(':') > 0)
					res = src.Split(':')[0];
				else if (src.IndexOf('/') > 0)
					res = src.Split('/')[0];
			}
			catch(Exception)
			{}

			return res;
		}

		private string GetFullMachineName(string ip)
		{
			string res;

			// fill in the machine name cache and resolve machine DNS name
			string resolvee = ip;
			
			StatusBar sb = ((ExplorerForm)FindForm()).StatusBar;
			try
			{
				if (ip.IndexOf(':') > 0)
					resolvee = ip.Split(':')[0];
				else if (ip.IndexOf('/') > 0)
					resolvee = ip.Split('/')[0];

				res = (string)_machineNames[resolvee];
				if (res == null)
				{
					sb.Panels[0].Text = String.Format("Resolving node name {0}...", resolvee);
					FindForm().Cursor = Cursors.WaitCursor;
					res = Dns.GetHostEntry(resolvee).HostName;
				}
			}
			catch(Exception)
			{
				res = "unresolved";
			}

			// The status text and cursor are reset on every path, including cache hits and
			// failures.
			sb.Panels[0].Text = "Ready";
			FindForm().Cursor = Cursors.Arrow;

			// Only the first result for a host is kept. The Contains check avoids the exception a
			// duplicate Add would throw.
			lock(_machineNames)
			{
				if (!_machineNames.Contains(resolvee))
				{
					_machineNames.Add(resolvee, res);
				}

			}

			StringBuilder sbTooltip = new StringBuilder(ip, 64);
			sbTooltip.Append(" (");
			sbTooltip.Append(res);
			sbTooltip.Append(')'); 

			return sbTooltip.ToString();
		}

		/// <summary>
		/// Connection children are matched by IP-with-port key: matches are updated, missing ones
		/// removed and new ones added with resolved names. The node's Props, AcceptsItems and
		/// appearance are then rebuilt from si.
		/// </summary>
		private void RefreshServerNode(ExplorerTreeNodeStateServer serverNode, ServerInfoForExplorer si)
		{
			ArrayList deletedNodes = new ArrayList();
			foreach ( ExplorerTreeNode n in serverNode.Nodes )
			{
				ServerConnectionInfo sci = (ServerConnectionInfo)si.Connections[n.Key];
				if (sci == null)
				{
					deletedNodes.Add(n);
				}
				else
				{
					UpdateServerConnProps(n, sci);
					if (n.IsSelected)
					{
						UpdatePropertyView(n);
					}
				}
			}

			foreach (ExplorerTreeNode n in deletedNodes)
			{
				serverNode.Nodes.Remove(n);
			}

			foreach ( ServerConnectionInfo sci in si.Connections.Values )
			{
				string ipAddress = sci.IPAddressWithPort();
				ExplorerTreeNode n = FindNodeByKey(serverNode, ipAddress);
				if (n == null)
				{
					n = new ExplorerTreeNode(GetFullMachineName(ipAddress), ipAddress, TreeNodeType.ServerConnection);
					serverNode.Nodes.Add(n);
				}
			
				UpdateServerConnProps(n, sci);
			}
			
			serverNode.Props.Clear();
			serverNode.Props.Add("Info updated", si.LastUpdated.ToString());
			serverNode.Props.Add("Load level", si.LoadLevel.ToString());
			// The custom format groups thousands, so 1234567 shows as "1,234,567 K".
			serverNode.Props.Add("Memory allocated", si.KbAllocated.ToString("###,###,### K"));
			serverNode.Props.Add("Items in store", si.ItemsInStore.ToString());
			serverNode.Props.Add("Accepts items", si.AcceptsItems.ToString());
			serverNode.Props.Add("Connections", si.Connections.Count.ToString());

			// RefreshStateServerMenu reads this copy to decide whether Accept or Reject is
			// enabled.
			serverNode.AcceptsItems = si.AcceptsItems;
			serverNode.SetAppearance(true, si.LoadLevel);

			if (serverNode.IsSelected)
			{
				UpdatePropertyView(serverNode);
			}

			// Clearing the flag makes RefreshServerData skip this server until its info is marked
			// dirty again.
			si.IsDirty = false;
		}

		private void UpdateServerConnProps(ExplorerTreeNode connNode, ServerConnectionInfo sci)
		{
			connNode.Props.Clear();
			// Whole minutes, with 0 or less shown as "< 1 min", so 5 gives "5 min".
			connNode.Props.Add("Connected", (sci._minConnected > 0 ? sci._minConnected.ToString() : "< 1") + " min");

			if (connNode.IsSelected)
			{
				UpdatePropertyView(connNode);
			}
		}

		/// <summary>
		/// Works like RefreshServerNode for one client, with connection keys built from the raw
		/// address bytes and port joined by ":".
		/// </summary>
		private void RefreshClientNode(ExplorerTreeNode clientNode, ClientInfoForExplorer ci)
		{
			ArrayList deletedNodes = new ArrayList();
			foreach ( ExplorerTreeNode n in clientNode.Nodes )
			{
				ClientConnectionInfo cci = (ClientConnectionInfo)ci.Connections[n.Key];
				if (cci == null)
				{
					deletedNodes.Add(n);
				}
				else
				{
					UpdateClientConnProps(n, cci);
					if (n.IsSelected)
					{
						UpdatePropertyView(n);
					}
				}
			}

			foreach (ExplorerTreeNode n in deletedNodes)
			{
				clientNode.Nodes.Remove(n);
			}

			foreach ( ClientConnectionInfo cci in ci.Connections.Values )
			{
				string ipAddress = IPUtils.IPAddressWithValue(cci._ipBytes, ":", cci._port);
				ExplorerTreeNode n = FindNodeByKey(clientNode, ipAddress);
				if (n == null)
				{
					n = new ExplorerTreeNode(GetFullMachineName(ipAddress), ipAddress, TreeNodeType.ClientConnection);
					clientNode.Nodes.Add(n);
				}
			
				UpdateClientConnProps(n, cci);
			}
			
			clientNode.Props.Clear();
			clientNode.Props.Add("Info updated", ci.LastUpdated.ToString());
			// CreationTime is read as a tick count for the DateTime constructor.
			clientNode.Props.Add("Created", new DateTime(ci.CreationTime).ToString());
			clientNode.Props.Add("Items in cache", ci.ItemsInCache.ToString());
			clientNode.Props.Add("Request backlog", ci.ReqBackLog.ToString());
			clientNode.Props.Add("Connections", ci.Connections.Count.ToString());

			if (clientNode.IsSelected)
			{
				UpdatePropertyView(clientNode);
			}

			ci.IsDirty = false;
		}

		private void UpdateClientConnProps(ExplorerTreeNode connNode, ClientConnectionInfo cci)
		{
			connNode.Props.Clear();
			connNode.Props.Add("Accepts items", cci.AcceptsItems.ToString());
			connNode.Props.Add("Top connection", cci.Top.ToString());

			if (connNode.IsSelected)
			{
				UpdatePropertyView(connNode);
			}
		}

		/// <summary>
		/// Refreshes the tree data.
		/// </summary>
		public void RefreshData()
		{
			// The tree is built on the first call and then servers are refreshed before clients.
			// Any exception is written to the local event log instead of reaching the caller,
			// leaving the tree as far as it got.
			try
			{
				if (_rootNode == null)
				{
					InitializeTree();
				}

				ExplorerMonitor monitor = ((ExplorerForm)FindForm()).Monitor;
				// Without a monitor, a call only ensures the tree exists.
				if (monitor != null)
				{
					RefreshServerData(monitor.Servers);
					RefreshClientData(monitor.Clients);
				}
			}
			catch(Exception x)
			{
				using (System.Diagnostics.EventLog l = new System.Diagnostics.EventLog())
				{
					l.Source = Settings.EventLog.EventSourceExplorer;
					l.MachineName = ".";
					l.WriteEntry(x.ToString(), System.Diagnostics.EventLogEntryType.Error);
				}
			}
		}

		/// <summary>
		/// On right mouse button click, finds the right node in tree and shows corresponding context menu.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Mouse event arguments.</param>
		private void OnMouseDown(object sender, MouseEventArgs e)
		{
			// Only a right click changes the selection and the menu. The node is selected first so
			// the menu handlers act on it. Node kinds other than the two server kinds get no menu.
			ExplorerTreeNode sn;
			if (e.Button == MouseButtons.Right)
			{
				sn = (ExplorerTreeNode)GetNodeAt(e.X, e.Y);
				if (sn == null)
					return;

				SelectedNode = sn;
				if (sn.NodeType == TreeNodeType.StateServer)
				{
					RefreshStateServerMenu((ExplorerTreeNodeStateServer)sn);
					this.ContextMenu = _ctxStateServerMenu;
				}
				else if (sn.NodeType == TreeNodeType.WebServer)
				{
					RefreshWebServerMenu((ExplorerTreeNodeWebServer)sn);
					this.ContextMenu = _ctxWebServerMenu;
				}
				else
					this.ContextMenu = null;
			}
		}

		/// <summary>
		/// Refreshes the web server context menu.
		/// </summary>
		private void RefreshWebServerMenu(ExplorerTreeNodeWebServer node)
		{
			// Index 0 is Delete, which is enabled only for dead web servers.
			_ctxWebServerMenu.MenuItems[0].Enabled = !node.Alive;
		}

		/// <summary>
		/// Refreshes the state server context menu.
		/// </summary>
		private void RefreshStateServerMenu(ExplorerTreeNodeStateServer node)
		{
			// The indexes follow the order of items added in InitializeTree: 0 Start, 1 Stop, 3
			// Accept, 4 Reject and 6 Delete. Indexes 2, 5 and 7 are separators, and Settings at 8
			// stays enabled. Accept needs a live server that currently rejects items.
			_ctxStateServerMenu.MenuItems[0].Enabled = !node.Alive;
			_ctxStateServerMenu.MenuItems[1].Enabled = node.Alive;
			_ctxStateServerMenu.MenuItems[3].Enabled = !node.AcceptsItems && node.Alive;
			_ctxStateServerMenu.MenuItems[4].Enabled = node.AcceptsItems && node.Alive;
			_ctxStateServerMenu.MenuItems[6].Enabled = !node.Alive;
		}
		#endregion

		#region private fields
		/// <summary>
		/// Null until the first RefreshData call, which uses it to decide whether to build the
		/// tree.
		/// </summary>
		private ExplorerTreeNode _rootNode = null;
		private ExplorerTreeNode _serverRootNode = null;
		private ExplorerTreeNode _clientRootNode = null;
		/// <summary>
		/// Maps a host to its resolved name or "unresolved". It is static but replaced by each
		/// constructor.
		/// </summary>
		private static Hashtable _machineNames = null;
		/// <summary>
		/// The node last under the pointer, which OnMouseMove compares to decide whether to reset
		/// the tooltip.
		/// </summary>
		private ExplorerTreeNode _lastMouseOverNode = null;
		private ContextMenu _ctxStateServerMenu;
		private ContextMenu _ctxWebServerMenu;
		private ImageList _treeImageList;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Both values are in milliseconds and are overwritten from the registry in the
		/// constructor.
		/// </summary>
		private int _deadServerTimeout = Settings.Explorer.DefaultDeadServerTimeout;
		private int _deadClientTimeout = 3000;
		ToolTip _toolTip = null;
		#endregion

		#region class constructor
		/// <summary>
		/// Loads both timeouts from the registry, falling back to the defaults. The returned
		/// objects are unboxed to int, so the stored values must be integers.
		/// </summary>
		public ExplorerTreeView()
		{
			InitializeComponent();
			_machineNames = new Hashtable();
			_deadServerTimeout = (int)RegistryHelper.GetValue(Settings.Explorer.RootKey, Settings.Explorer.DeadServerTimeout, Settings.Explorer.DefaultDeadServerTimeout);
			_deadClientTimeout = (int)RegistryHelper.GetValue(Settings.Explorer.RootKey, Settings.Explorer.DeadClientTimeout, Settings.Explorer.DefaultDeadClientTimeout);
		}

		/// <summary>
		/// Runs once, when _rootNode is null. It builds the fixed skeleton, adds persisted servers
		/// as greyed nodes, fills both menus and creates the tooltip.
		/// </summary>
		private void InitializeTree()
		{
			_rootNode = new ExplorerTreeNode("StateMirror Explorer", String.Empty, TreeNodeType.Root);
			_rootNode.Expand();
			Nodes.Add(_rootNode);

			_serverRootNode = new ExplorerTreeNode("State Servers", String.Empty, TreeNodeType.ServerRoot);
			_serverRootNode.Expand();
			_rootNode.Nodes.Add(_serverRootNode);

			_clientRootNode = new ExplorerTreeNode("Web Servers", String.Empty, TreeNodeType.ClientRoot);
			_clientRootNode.Expand();
			_rootNode.Nodes.Add(_clientRootNode);

            AddKnownStateServers();
    		AddKnownWebServers();

            // The order of these Add calls fixes the indexes used by RefreshStateServerMenu and
            // RefreshWebServerMenu, so inserting an item shifts them.
            _ctxStateServerMenu.MenuItems.Add("Start", new EventHandler(OnServerStart));
			_ctxStateServerMenu.MenuItems.Add("Stop", new EventHandler(OnServerStop));
			_ctxStateServerMenu.MenuItems.Add("-");
			_ctxStateServerMenu.MenuItems.Add("Accept items", new EventHandler(OnServerAccept));
			_ctxStateServerMenu.MenuItems.Add("Reject items", new EventHandler(OnServerReject));
			_ctxStateServerMenu.MenuItems.Add("-");
			_ctxStateServerMenu.MenuItems.Add("Delete", new EventHandler(OnServerDelete));
			_ctxStateServerMenu.MenuItems.Add("-");
			_ctxStateServerMenu.MenuItems.Add("Settings...", new EventHandler(OnServerSettings));
			_ctxWebServerMenu.MenuItems.Add("Delete", new EventHandler(OnServerDelete));
			_ctxWebServerMenu.MenuItems.Add("-");
			_ctxWebServerMenu.MenuItems.Add("Settings...", new EventHandler(OnServerSettings));
			_toolTip = new ToolTip();
			_toolTip.AutoPopDelay = 5000;
			_toolTip.InitialDelay = 1000;
			_toolTip.ReshowDelay = 500;
			_toolTip.ShowAlways = true;
			_toolTip.SetToolTip(this, String.Empty); 
		}

		/// <summary>
		/// Loads the image list from resources, which supplies the images for the ImageIndex values
		/// used in OnMouseMove, and connects the MouseDown and AfterSelect handlers.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ExplorerTreeView));
			this._treeImageList = new System.Windows.Forms.ImageList(this.components);
			this._ctxStateServerMenu = new System.Windows.Forms.ContextMenu();
			this._ctxWebServerMenu = new System.Windows.Forms.ContextMenu();
			// 
			// _treeImageList
			// 
			this._treeImageList.ImageSize = new System.Drawing.Size(16, 16);
			this._treeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_treeImageList.ImageStream")));
			this._treeImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// ExplorerTreeView
			// 
			this.ImageIndex = 0;
			this.ImageList = this._treeImageList;
			this.ItemHeight = 18;
			this.SelectedImageIndex = 0;
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDown);
			this.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.OnAfterSelect);
		}
		#endregion
	}
}
