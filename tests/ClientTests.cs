/*
 * Exercises the session store client end to end against servers started in the same process on
 * loopback addresses. It covers setting, getting, locking, releasing and removing items, large and
 * compressed items, moving items off a server that stops accepting them, the server dropping a
 * silent connection and an expired item, and the errors raised when no server answers. Each test
 * starts its servers and client through TestRegistry on its own base port, builds a
 * SessionStateStoreAPI over the client and shuts everything down in finally. Helpers wrap a string
 * in session data, read it back, and poll for conditions that only become true after network
 * traffic.
 */
using System;
using System.Threading;
using System.Web.SessionState;
using Xunit;

namespace StateMirror.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Wraps one string under the key "value" in session data. Timeout is in milliseconds, so
        /// 20 minutes becomes 20 * 60 * 1000 = 1,200,000.
        /// </summary>
        static SessionStateItemWrapper Session(string value, int minutes)
        {
            SessionStateItemWrapper w = new SessionStateItemWrapper();
            SessionStateItemCollection items = new SessionStateItemCollection();
            items["value"] = value;
            w.InnerObject = new SessionStateStoreData(items, null, minutes);
            w.Timeout = (uint)(minutes * 60 * 1000);
            return w;
        }

        /// <summary>
        /// Reads back the string that Session stored, assuming InnerObject holds
        /// SessionStateStoreData.
        /// </summary>
        static string Value(SessionStateItemWrapper w)
        {
            return (string)((SessionStateStoreData)w.InnerObject).Items["value"];
        }

        /// <summary>
        /// GetItem fills the wrapper it is given. The tests then read Present, Locked and
        /// LockCookie from that wrapper.
        /// </summary>
        static SessionStateItemWrapper Get(SessionStateStoreAPI api, string id, bool exclusive)
        {
            SessionStateItemWrapper w = new SessionStateItemWrapper();
            api.GetItem(w, id, exclusive);
            return w;
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or about ms has passed (5000 gives at most
        /// 50 sleeps). It then asserts the condition once more, so a condition that never turns
        /// true fails the test.
        /// </summary>
        static void WaitFor(Func<bool> condition, int ms)
        {
            for (int waited = 0; !condition() && waited < ms; waited += 100)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void SessionItemIsSetGotLockedReleasedAndRemoved()
        {
            const int port = 27110;
            ClusterServer server = TestRegistry.StartServer("127.0.0.1", port);
            ClusterClient client = TestRegistry.StartClient("127.0.0.1", port);
            try
            {
                SessionStateStoreAPI api = new SessionStateStoreAPI(client);
                api.SetItem("s1", Session("hello", 20), false);
                Assert.Equal("hello", Value(Get(api, "s1", false)));

                // The first exclusive get takes the lock, so it reports Locked false. The second
                // exclusive get finds the lock held and reports the same cookie.
                SessionStateItemWrapper first = Get(api, "s1", true);
                Assert.True(first.Present);
                Assert.False(first.Locked);
                SessionStateItemWrapper second = Get(api, "s1", true);
                Assert.True(second.Locked);
                Assert.Equal(first.LockCookie, second.LockCookie);

                // Releasing with the holder's cookie frees the item, so the third exclusive get
                // takes the lock again without finding it locked.
                api.ReleaseItem("s1", first.LockCookie);
                SessionStateItemWrapper third = Get(api, "s1", true);
                Assert.False(third.Locked);

                // Removal uses the cookie of the lock taken by the third get.
                api.RemoveItem("s1", third.LockCookie);
                Assert.False(Get(api, "s1", false).Present);
            }
            finally
            {
                client.Dispose();
                server.ShutDown();
            }
        }

        [Fact]
        public void LargeAndCompressedItemsRoundTrip()
        {
            const int port = 27120;
            ClusterServer server = TestRegistry.StartServer("127.0.0.1", port);
            // CompressItems is written before the client starts and set back to 0 in finally,
            // because the registry keeps values between tests.
            TestRegistry.Set(Settings.Client.RootKey, Settings.Client.CompressItems, 0);
            ClusterClient client = TestRegistry.StartClient("127.0.0.1", port);
            try
            {
                SessionStateStoreAPI api = new SessionStateStoreAPI(client);
                // The value is 10,000 characters plus a Guid, so it differs from any value left by
                // an earlier run.
                string large = new string('x', 10000) + Guid.NewGuid();
                api.SetItem("large", Session(large, 20), false);
                Assert.Equal(large, Value(Get(api, "large", false)));

                // A second SessionStateStoreAPI is made after the setting changes, and its
                // IsCompressItems is copied onto the wrapper. The item read back must keep the
                // compressed flag and the same value.
                TestRegistry.Set(Settings.Client.RootKey, Settings.Client.CompressItems, 1);
                SessionStateStoreAPI compressing = new SessionStateStoreAPI(client);
                SessionStateItemWrapper w = Session("compressed", 20);
                w.IsCompressed = compressing.IsCompressItems;
                compressing.SetItem("small", w, false);
                SessionStateItemWrapper got = Get(compressing, "small", false);
                Assert.True(got.IsCompressed);
                Assert.Equal("compressed", Value(got));
            }
            finally
            {
                TestRegistry.Set(Settings.Client.RootKey, Settings.Client.CompressItems, 0);
                client.Dispose();
                server.ShutDown();
            }
        }

        [Fact]
        public void ItemsMoveOffAServerThatRejectsThem()
        {
            const int port = 27130;
            ClusterServer first = TestRegistry.StartServer("127.0.0.1", port);
            ClusterServer second = TestRegistry.StartServer("127.0.0.2", port);
            // Both servers share the ports and differ only in address. With MaxTopConnections 2
            // the client can use both, even though its DefaultServers lists only 127.0.0.1.
            TestRegistry.Set(Settings.Client.RootKey, Settings.Client.MaxTopConnections, 2);
            ClusterClient client = TestRegistry.StartClient("127.0.0.1", port);
            // Connections are keyed by address and Srv2CliPort, which TestRegistry.Cluster sets to
            // the base port plus one.
            string firstIPEP = "127.0.0.1:" + (port + 1), secondIPEP = "127.0.0.2:" + (port + 1);
            try
            {
                SessionStateStoreAPI api = new SessionStateStoreAPI(client);
                // RefreshState is called on each poll until the second server has also joined the
                // top connections, within 8 seconds.
                WaitFor(delegate { client.RefreshState(); return client.ConnectionPool.TopConnections.Count == 2; }, 8000);

                api.SetItem("both", Session("1", 20), false);
                Assert.Equal(new[] { firstIPEP, secondIPEP }, Holders(api, "both"));

                new ExplorerMonitor().SendCommand("127.0.0.2", RequestType.RejectNewItems);

                WaitFor(delegate { client.RefreshState(); return !client.ConnectionPool.Connections[secondIPEP].AcceptsItems; }, 5000);
                api.SetItem("new", Session("2", 20), false);
                Assert.Equal(new[] { firstIPEP }, Holders(api, "new"));

                // Setting the existing item again with true as the last argument leaves it on the
                // first server only, holding the new value.
                api.SetItem("both", Session("3", 20), true);
                Assert.Equal(new[] { firstIPEP }, Holders(api, "both"));
                Assert.Equal("3", Value(Get(api, "both", false)));
            }
            finally
            {
                client.Dispose();
                first.ShutDown();
                second.ShutDown();
            }
        }

        /// <summary>
        /// Lists the servers holding an item, sorted so the comparison doesn't depend on their
        /// order. The info is loaded twice, once for the count and once for the copy.
        /// </summary>
        static string[] Holders(CommonStoreAPI api, string id)
        {
            string[] servers = new string[api.LoadAllServerItemsInfo().FindByItemID(id).ExistsOnServers.Count];
            api.LoadAllServerItemsInfo().FindByItemID(id).ExistsOnServers.CopyTo(servers, 0);
            Array.Sort(servers);
            return servers;
        }

        [Fact]
        public void ServerDropsSilentClientsAndExpiredItems()
        {
            const int port = 27140;
            // DeadClientTimeout is 2000 only while this server initializes and is put back to the
            // default right after, so later servers start with the default.
            TestRegistry.Set(Settings.Server.RootKey, Settings.Server.DeadClientTimeout, 2000);
            ClusterServer server = TestRegistry.StartServer("127.0.0.1", port);
            TestRegistry.Set(Settings.Server.RootKey, Settings.Server.DeadClientTimeout, Settings.Server.DefaultDeadClientTimeout);
            ClusterClient client = TestRegistry.StartClient("127.0.0.1", port);
            // A raw connection that never sends anything, which the server is expected to close as
            // dead.
            ClientConnection silent = new ClientConnection(null);
            try
            {
                SessionStateStoreAPI api = new SessionStateStoreAPI(client);
                SessionStateItemWrapper w = Session("short", 20);
                // The item expires after 1000 ms, and the test later waits up to 12 seconds for
                // the server to drop it.
                w.Timeout = 1000;
                api.SetItem("short", w, false);

                // It connects to Srv2CliPort. A receive that completes with 0 bytes means the
                // server has closed the connection.
                Assert.True(silent.Open("127.0.0.1", port + 1));
                int received = -1;
                silent.BeginReceive(delegate(IAsyncResult ar) { received = silent.EndReceive(ar); });
                WaitFor(delegate { return received == 0; }, 5000);

                WaitFor(delegate { return !Get(api, "short", false).Present; }, 12000);
                Assert.Equal(ConnectionStatus.None, client.ConnectionPool.Connections["127.0.0.1:" + (port + 1)].Status);
            }
            finally
            {
                silent.Close();
                client.Dispose();
                server.ShutDown();
            }
        }

        [Fact]
        public void WithoutServersSetAndGetReportThem()
        {
            // No server is started on this base port, so the client has none to reach.
            ClusterClient client = TestRegistry.StartClient("127.0.0.1", 27150);
            try
            {
                SessionStateStoreAPI api = new SessionStateStoreAPI(client);
                // Both SetItem and GetItem must fail with a message asking for a default server to
                // be available.
                Exception set = Assert.ThrowsAny<Exception>(delegate { api.SetItem("s", Session("x", 20), false); });
                Assert.Contains("Please ensure that at least one of the default StateMirror servers is available", set.Message);
                Exception get = Assert.ThrowsAny<Exception>(delegate { Get(api, "s", false); });
                Assert.Contains("Please ensure that at least one of the default StateMirror servers is available", get.Message);
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
