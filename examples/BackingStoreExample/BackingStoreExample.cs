/*
 * Drives a BackingStoreProvider through the IBackingStore interface and prints what it reports.
 * The store is built from an empty settings collection. Items are added with no expiration, an
 * absolute expiration and a sliding expiration, and the count and loaded items are printed; one
 * item is then removed. Two items with 4-second sliding windows follow, and only one of them has
 * its last-access time refreshed during a 15-second wait, so the final Load shows which of them
 * are still held. A last Flush and count end the run.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

namespace StateMirror
{
    /// <summary>
    /// Creates BackingStoreProvider as the caching block does and calls its members on a few items,
    /// printing what comes back.
    /// </summary>
    public static class BackingStoreExample
    {
        static void Main()
        {
            using (IBackingStore store = new BackingStoreProvider(new NameValueCollection()))
            {
                // Flushing first makes the counts printed below reflect only the items added in
                // this run, not whatever the store already held.
                store.Flush();
                store.Add(new CacheItem("plain", "a value", CacheItemPriority.Normal, null));
                store.Add(new CacheItem("absolute", 42, CacheItemPriority.High, null, new AbsoluteTime(DateTime.Now.AddHours(1))));
                store.Add(new CacheItem("sliding", "slides", CacheItemPriority.Low, null, new SlidingTime(TimeSpan.FromMinutes(5))));
                Console.WriteLine("Count after 3 adds: {0}", store.Count);
                Print(store.Load());

                store.Remove("plain");
                Console.WriteLine("Count after removing plain: {0}", store.Count);

                store.Add(new CacheItem("fresh", 1, CacheItemPriority.Normal, null, new SlidingTime(TimeSpan.FromSeconds(4))));
                store.Add(new CacheItem("stale", 2, CacheItemPriority.Normal, null, new SlidingTime(TimeSpan.FromSeconds(4))));
                Console.WriteLine("Keeping fresh in use for 15 s while the server sweeps expired items...");
                // "fresh" gets its last-accessed time moved forward every second, well inside its
                // 4 s window, while "stale" is never touched after its add and so goes unused for
                // more than three of its windows.
                for (int i = 0; i < 15; i++)
                {
                    Thread.Sleep(1000);
                    store.UpdateLastAccessedTime("fresh", DateTime.Now);
                }
                Print(store.Load());

                store.Flush();
                Console.WriteLine("Count after flush: {0}", store.Count);
            }
        }

        static void Print(Hashtable items)
        {
            // Load returns a Hashtable keyed by item key; only the CacheItem values are printed,
            // in the table's own order.
            foreach (CacheItem item in items.Values)
            {
                Console.Write("  {0} = {1}, priority {2}", item.Key, item.Value, item.ScavengingPriority);
                foreach (ICacheItemExpiration expiration in item.GetExpirations())
                {
                    // Any expiration that is not an AbsoluteTime is cast to SlidingTime, which
                    // fits the items added above; "plain" carries no expiration, so this loop
                    // prints nothing for it.
                    AbsoluteTime absolute = expiration as AbsoluteTime;
                    if (absolute != null)
                        Console.Write(", expires at {0:u}", absolute.AbsoluteExpirationTime);
                    else
                        Console.Write(", slides {0}", ((SlidingTime)expiration).ItemSlidingExpiration);
                }
                Console.WriteLine();
            }
        }
    }
}
