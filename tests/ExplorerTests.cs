/*
 * Checks that the explorer window's tree fills in from what its monitor hears. A server and a
 * client are started on loopback and the form is shown. The test then pumps window messages until
 * the tree lists the state server and, under the web server, its connection to that server.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace StateMirror.Tests
{
    public class ExplorerTests
    {
        /// <summary>
        /// Returns the first node whose text begins with the prefix, or null when none does.
        /// </summary>
        static TreeNode Find(TreeNodeCollection nodes, string text)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Text.StartsWith(text))
                    return node;
            }
            return null;
        }

        [Fact]
        public void TreeShowsTheServersAndClientsThatTheMonitorHears()
        {
            const int port = 27210;
            ClusterServer server = TestRegistry.StartServer("127.0.0.1", port);
            ClusterClient client = TestRegistry.StartClient("127.0.0.1", port);
            TestRegistry.Set(Settings.Common.RootKey, Settings.Common.LocalIP, "127.0.0.3");
            ExplorerForm form = new ExplorerForm();
            TreeNode servers = null, webServers = null;
            try
            {
                form.Show();
                // Application.DoEvents processes the form's queued messages in this loop. The loop
                // waits up to 8 seconds in 50 ms steps and stops once both branches, and the web
                // server's first child, have nodes.
                for (int waited = 0; waited < 8000; waited += 50)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                    TreeNode root = form.TreeView.Nodes[0];
                    servers = Find(root.Nodes, "State Servers");
                    webServers = Find(root.Nodes, "Web Servers");
                    if (servers.Nodes.Count > 0 && webServers.Nodes.Count > 0 && webServers.Nodes[0].Nodes.Count > 0)
                        break;
                }
                TreeNode serverNode = Find(servers.Nodes, "127.0.0.1");
                Assert.NotNull(serverNode);
                // The web server node's first grandchild names the server's Srv2CliPort address.
                Assert.Contains("127.0.0.1:" + (port + 1), Find(webServers.Nodes, "127.0.0.1").Nodes[0].Nodes[0].Text);
            }
            finally
            {
                form.Close();
                client.Dispose();
                server.ShutDown();
            }
        }
    }
}
