/*
 * Drives SessionStateStoreProvider against a server in the same process, passing a null context.
 * One test walks an item through creation, exclusive gets, lock contention, save and release,
 * timeout reset and removal. The other checks that asking for a session the server doesn't have
 * raises the expire callback when TriggerSessionEnd is on.
 */
using System;
using System.Collections.Specialized;
using System.Web.SessionState;
using Xunit;

namespace StateMirror.Tests
{
    public class SessionStateProviderTests
    {
        static SessionStateStoreProvider StartProvider(int port, SessionStateItemExpireCallback onExpire)
        {
            TestRegistry.Cluster("127.0.0.1", port);
            TestRegistry.Set(Settings.Client.RootKey, Settings.Client.DefaultServers, "127.0.0.1");
            SessionStateStoreProvider provider = new SessionStateStoreProvider();
            NameValueCollection config = new NameValueCollection();
            config["storeAppState"] = "false";
            provider.Initialize("StateMirror", config);
            provider.SetItemExpireCallback(onExpire);
            return provider;
        }

        [Fact]
        public void RequestTakesTheLockAndReleasesIt()
        {
            const int port = 27160;
            ClusterServer server = TestRegistry.StartServer("127.0.0.1", port);
            SessionStateStoreProvider provider = StartProvider(port, null);
            bool locked;
            TimeSpan lockAge;
            object lockId, otherLockId;
            SessionStateActions actions;
            try
            {
                provider.CreateUninitializedItem(null, "p1", 20);
                // A newly created uninitialized item comes back unlocked with InitializeItem, and
                // this call now holds its lock.
                SessionStateStoreData data = provider.GetItemExclusive(null, "p1", out locked, out lockAge, out lockId, out actions);
                Assert.False(locked);
                Assert.Equal(SessionStateActions.InitializeItem, actions);

                // While the lock is held, a second exclusive get returns null, reports the item as
                // locked and gives the holder's lock id.
                Assert.Null(provider.GetItemExclusive(null, "p1", out locked, out lockAge, out otherLockId, out actions));
                Assert.True(locked);
                Assert.Equal(lockId, otherLockId);

                data.Items["count"] = 1;
                // Saving with the lock id releases the lock, so the next exclusive get succeeds
                // and the item is no longer flagged for initialization.
                provider.SetAndReleaseItemExclusive(null, "p1", data, lockId, false);
                data = provider.GetItemExclusive(null, "p1", out locked, out lockAge, out lockId, out actions);
                Assert.False(locked);
                Assert.Equal(SessionStateActions.None, actions);
                Assert.Equal(1, data.Items["count"]);

                // The lock is released and the timeout reset before the lock is taken once more
                // for removal.
                provider.ReleaseItemExclusive(null, "p1", lockId);
                provider.ResetItemTimeout(null, "p1");
                data = provider.GetItemExclusive(null, "p1", out locked, out lockAge, out lockId, out actions);
                Assert.False(locked);

                provider.RemoveItem(null, "p1", lockId, data);
                Assert.Null(provider.GetItem(null, "p1", out locked, out lockAge, out lockId, out actions));
            }
            finally
            {
                provider.Dispose();
                server.ShutDown();
            }
        }

        [Fact]
        public void SessionThatTheServerLostEnds()
        {
            const int port = 27170;
            ClusterServer server = TestRegistry.StartServer("127.0.0.1", port);
            // TriggerSessionEnd is 1 only while the provider starts and is set back to 0 right
            // after, so other providers aren't affected.
            TestRegistry.Set(Settings.Client.RootKey, Settings.Client.TriggerSessionEnd, 1);
            string ended = null;
            SessionStateStoreProvider provider = StartProvider(port, delegate(string id, SessionStateStoreData item) { ended = id; });
            TestRegistry.Set(Settings.Client.RootKey, Settings.Client.TriggerSessionEnd, 0);
            bool locked;
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actions;
            try
            {
                // No item "lost" was ever stored, so GetItem returns null and the callback
                // receives that id.
                Assert.Null(provider.GetItem(null, "lost", out locked, out lockAge, out lockId, out actions));
                Assert.Equal("lost", ended);
            }
            finally
            {
                provider.Dispose();
                server.ShutDown();
            }
        }
    }
}
