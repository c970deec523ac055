/*
 * Listens as a UDP receiver on the control port (base port plus two) and checks that two servers
 * and one client all send heartbeats there. Each server's ServerInfo is kept by address, and the
 * client's ClientInfo must list its connection to the first server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace StateMirror.Tests
{
    public class ServerTests
    {
        [Fact]
        public void HeartbeatsOfServersAndClientsReachTheControlPort()
        {
            const int port = 27100;
            ClusterServer first = TestRegistry.StartServer("127.0.0.1", port);
            ClusterServer second = TestRegistry.StartServer("127.0.0.2", port);
            ClusterClient client = TestRegistry.StartClient("127.0.0.1", port);
            ClientInfo clientInfo = null;
            Dictionary<string, ServerInfo> heard = new Dictionary<string, ServerInfo>();
            UdpConnection conn = new UdpConnection(null, ConnectionFlags.Bind | ConnectionFlags.NoBlocking);
            try
            {
                Assert.True(conn.Open("", "127.0.0.1", port + 2));
                AsyncCallback onReceive = null;
                // The callback re-arms itself after each datagram, so it is declared null first in
                // order to refer to itself in its own body. A receive of 0 bytes ends the chain.
                onReceive = delegate(IAsyncResult ar)
                {
                    if (conn.EndReceive(ar) == 0)
                        return;
                    PacketHeader hdr = conn.GetNextPacket();
                    if (hdr != null && hdr.Command == RequestType.ServerHeartBeat)
                    {
                        ServerInfo si = ServerInfo.Deserialize(conn.Reader);
                        // The callback runs on a different thread from the waiting loop, so the
                        // map is locked.
                        lock (heard)
                            heard[si.IPAddress] = si;
                    }
                    if (hdr != null && hdr.Command == RequestType.ClientHeartBeat)
                        clientInfo = ClientInfo.Deserialize(conn.Reader);
                    // The buffer is emptied before the next receive, so each datagram is parsed on
                    // its own.
                    conn.EmptyBuffer();
                    conn.BeginReceive(onReceive);
                };
                conn.BeginReceive(onReceive);
                // Waits up to 5 seconds for both servers and the client to be heard.
                for (int i = 0; i < 50 && (heard.Count < 2 || clientInfo == null); i++)
                    Thread.Sleep(100);
            }
            finally
            {
                conn.Close();
                client.Dispose();
                first.ShutDown();
                second.ShutDown();
            }
            // The asserts run after shutdown. Nothing has been stored, so the first server reports
            // 0 items.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, new SortedSet<string>(heard.Keys));
            Assert.Equal(0u, heard["127.0.0.1"].ItemsInStore);
            Assert.Contains("127.0.0.1:" + (port + 1), clientInfo.Connections.Keys.Cast<string>());
        }
    }
}
