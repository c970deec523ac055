/*
 * Runs the backing store provider against a real cluster server on loopback. Each test starts its
 * own server on its own port, and in finally it disposes the store before shutting the server
 * down.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using Xunit;

namespace StateMirror.Tests
{
    public class BackingStoreTests
    {
        static BackingStoreProvider StartStore(int port)
        {
            TestRegistry.Cluster("127.0.0.1", port);
            TestRegistry.Set(Settings.Client.RootKey, Settings.Client.DefaultServers, "127.0.0.1");
            // The provider gets no configuration attributes, so it finds the server only through
            // the settings written above.
            return new BackingStoreProvider(new NameValueCollection());
        }

        [Fact]
        public void ItemsAreAddedCountedLoadedRemovedAndFlushed()
        {
            const int port = 27180;
            ClusterServer server = TestRegistry.StartServer("127.0.0.1", port);
            BackingStoreProvider store = StartStore(port);
            // UtcNow already has UTC kind, so AbsoluteTime keeps it unchanged and the exact
            // comparison after Load holds.
            DateTime expires = DateTime.UtcNow.AddHours(1);
            try
            {
                // Adds one item without expiration, one with an absolute and one with a sliding
                // expiration, each with its own priority, so Load can be checked for values,
                // priorities and expirations.
                store.Add(new CacheItem("plain", "a value", CacheItemPriority.Normal, null));
                store.Add(new CacheItem("absolute", 42, CacheItemPriority.High, null, new AbsoluteTime(expires)));
                store.Add(new CacheItem("sliding", 2.5, CacheItemPriority.Low, null, new SlidingTime(TimeSpan.FromMinutes(5))));
                Assert.Equal(3, store.Count);

                Hashtable loaded = store.Load();
                Assert.Equal(3, loaded.Count);
                CacheItem plain = (CacheItem)loaded["plain"], absolute = (CacheItem)loaded["absolute"], sliding = (CacheItem)loaded["sliding"];
                Assert.Equal("a value", plain.Value);
                Assert.Empty(plain.GetExpirations());
                Assert.Equal(42, absolute.Value);
                Assert.Equal(CacheItemPriority.High, absolute.ScavengingPriority);
                Assert.Equal(expires, ((AbsoluteTime)absolute.GetExpirations()[0]).AbsoluteExpirationTime);
                Assert.Equal(2.5, sliding.Value);
                Assert.Equal(TimeSpan.FromMinutes(5), ((SlidingTime)sliding.GetExpirations()[0]).ItemSlidingExpiration);

                store.Remove("plain");
                Assert.Equal(2, store.Count);
                // Flush empties the store, and the Add after it shows that the store still works.
                store.Flush();
                Assert.Equal(0, store.Count);

                store.Add(new CacheItem("single", "one", CacheItemPriority.Normal, null));
                Assert.Equal("one", ((CacheItem)store.Load()["single"]).Value);
            }
            finally
            {
                store.Dispose();
                server.ShutDown();
            }
        }

        [Fact]
        public void ItemKeptInUseOutlivesTheExpirySweep()
        {
            const int port = 27190;
            ClusterServer server = TestRegistry.StartServer("127.0.0.1", port);
            BackingStoreProvider store = StartStore(port);
            try
            {
                // Both items expire after 3 seconds without use.
                store.Add(new CacheItem("fresh", 1, CacheItemPriority.Normal, null, new SlidingTime(TimeSpan.FromSeconds(3))));
                store.Add(new CacheItem("stale", 2, CacheItemPriority.Normal, null, new SlidingTime(TimeSpan.FromSeconds(3))));
                // There are fourteen 1-second pauses. Fresh is touched every second, so its idle
                // time stays near 1 s, while stale sits idle for about 14 s, well past its 3 s.
                for (int i = 0; i < 14; i++)
                {
                    Thread.Sleep(1000);
                    store.UpdateLastAccessedTime("fresh", DateTime.Now);
                }
                Hashtable loaded = store.Load();
                Assert.True(loaded.ContainsKey("fresh"));
                // Passes only if stale was removed during the wait while fresh survived.
                Assert.False(loaded.ContainsKey("stale"));
            }
            finally
            {
                store.Dispose();
                server.ShutDown();
            }
        }
    }
}
