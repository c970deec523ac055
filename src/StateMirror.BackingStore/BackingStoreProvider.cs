/*
 * Adapts the Enterprise Library caching block's IBackingStore contract to a cluster of state
 * mirror servers reached through a ClusterClient and a BackingStoreAPI built on it. Add, Count,
 * Flush and Remove refresh the client state and then forward to the API, and Add first wraps the
 * item with a timeout in milliseconds worked out from its expirations. Load is the involved path:
 * it learns which servers hold which items, then repeatedly picks a usable server, asks it for a
 * batch sized to a threshold and merges the results, retrying whole passes up to a configured
 * count until every item is fetched. Timeout, batch and retry settings are read from the registry
 * once, during construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections.Specialized;
using System.Runtime.Serialization.Formatters.Binary;
using EnterpriseLibraryCore = Microsoft.Practices.EnterpriseLibrary;
using EnterpriseLibraryCaching = Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using System.Collections;

namespace StateMirror
{
    /// <summary>
    /// Represents adapter to the state mirror server in Enterprise Library Caching Block 
    /// structure. Implements <see cref="EnterpriseLibraryCaching::IBackingStore"/> interface.
    /// </summary>
    [ConfigurationElementType(typeof(CustomCacheStorageData))]
    public sealed class BackingStoreProvider : IBackingStore
    {
        /// <summary>
        /// Cluster connection used for state refreshes, connection pool lookups and tracing; it is
        /// disposed in Dispose.
        /// </summary>
        private ClusterClient _client;
        private BackingStoreAPI _api;

        /// <summary>
        /// Default item lifetime in minutes; GetItemExpirationTime turns it into milliseconds.
        /// </summary>
        private int _itemCacheTimeout;
        /// <summary>
        /// Batch size budget for Load, scaled by _getMultipleThresholdPercent in GetItemsUpToSize.
        /// </summary>
        private int _maxPacketLength;
        /// <summary>
        /// Number of full passes Load may make; at zero or below no pass runs and Load returns an
        /// empty table.
        /// </summary>
        private int _getMultipleRetryCount;
        private int _getMultipleThresholdPercent;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="BackingStoreProvider"/> class 
        /// using specified set name/value pair for provider configuration.
        /// </summary>
        /// <param name="configAttributes">Name/value pair collection of provider configuration.</param>
        public BackingStoreProvider(NameValueCollection configAttributes)
        {
            _client = new ClusterClient();
            _client.Initialize();

            _api = new BackingStoreAPI(_client);
            // Reads the timeout, batch and retry settings described at Initialize.
            Initialize();
        }

        /// <summary>
        /// Adds new <see cref="EnterpriseLibraryCaching::CacheItem"/> to state mirror servers cluster.
        /// </summary>
        /// <param name="newCacheItem"><see cref="EnterpriseLibraryCaching::CacheItem"/> to be added to cache.</param>
        public void Add(CacheItem newCacheItem)
        {
            // Each single-item operation refreshes the client state before calling the API, as
            // Count, Flush and Remove also do.
            _client.RefreshState();

            BackingStoreItemWrapper wrapper = new BackingStoreItemWrapper();
            wrapper.InnerObject = newCacheItem;
            // A new item carries no lock cookie and is marked initialized; compression follows the
            // API setting and the timeout comes from GetItemExpirationTime in milliseconds.
            wrapper.LockCookie = 0;
            wrapper.IsInitialized = true;
            wrapper.IsCompressed = _api.IsCompressItems;
            wrapper.Timeout = GetItemExpirationTime(newCacheItem);

            _api.AddItem(newCacheItem.Key, wrapper, false);
        }

        /// <summary>
        /// Gets number of <see cref="EnterpriseLibraryCaching::CacheItem"/>s in state mirror servers cluster.
        /// </summary>
        public int Count
        {
            get
            {
                _client.RefreshState();
                return _api.GetItemsCount();
            }
        }

        /// <summary>
        /// Removes all <see cref="CacheItem"/>s from state mirror servers cluster.
        /// </summary>
        public void Flush()
        {
            _client.RefreshState();
            _api.RemoveAllItems();
        }

        /// <summary>
        /// Retrieves all <see cref="CacheItem"/>s from state mirror servers cluster.
        /// </summary>
        /// <returns>
        /// Requested <see cref="CacheItem"/>s list (with <see cref="String"/> type key).
        /// </returns>
        public System.Collections.Hashtable Load()
        {
            // The table is shared by every retry pass, so items merged in an earlier pass are kept
            // and skipped by later passes.
            System.Collections.Hashtable result = new Hashtable();
            bool isLoaded = false;
            int retries = 0;

            // Retry loop
            while (!isLoaded && retries < _getMultipleRetryCount)
            {
                // Item locations and the server queue are rebuilt on every pass rather than reused
                // from the previous one.
                ServerStoreItemInfoCollection infoCollection = _api.LoadAllServerItemsInfo();
                _client.RefreshState();
                ServerLoadInfoQueue serversInfo = GetServersLoadInfo();

                isLoaded = LoadItemsInternal(result, infoCollection, serversInfo);

                retries++;
            }

            // After the last failed pass the partly filled table is still returned, along with an
            // error trace.
            if (!isLoaded)
                TraceSender.Send(_client.Tracer, TracePriority.Error, "Cannot load multiple elements after {0} attempts. Either too many StateMirror servers are offline, or they are rebalanced too often.",
                    _getMultipleRetryCount);

            return result;
        }

        private bool LoadItemsInternal(Hashtable result, ServerStoreItemInfoCollection infoCollection, ServerLoadInfoQueue serversInfo)
        {
            // Items already merged by an earlier pass are dropped from this pass's work list;
            // ToArray iterates a copy, so removing from the collection inside the loop is allowed.
            if (result.Count > 0)
            {
                foreach (ServerStoreItemInfo item in infoCollection.ToArray())
                {
                    if (result.ContainsKey(item.Id))
                        infoCollection.Remove(item);
                }
            }

            // Servers found to hold none of the remaining items; GetNextServer dequeues them for
            // the rest of this pass.
            List<string> emptyServers = new List<string>();

            while (infoCollection.Count > 0)
            {
                // When no usable server is left the pass stops with items still pending, which
                // makes it return false.
                ServerLoadInfo gettingItemsServer = GetNextServer(serversInfo, emptyServers);
                if (gettingItemsServer == null)
                    break;

                List<ServerStoreItemInfo> itemsList = GetItemsUpToSize(infoCollection, gettingItemsServer.ServerIPEP);
                if (itemsList.Count == 0)
                {
                    emptyServers.Add(gettingItemsServer.ServerIPEP);
                }
                else
                {
                    // Getting items from the current stateMirror server
                    List<CacheItem> items = GetMultipleItemsFromServer(itemsList, gettingItemsServer);

                    // Merging received values
                    foreach (CacheItem item in items)
                    {
                        // The single-item path can yield null when nothing was deserialized, so
                        // nulls are skipped.
                        if (item != null)
                            result.Add(item.Key, item);
                    }

                    // Update local duplication information
                    foreach (ServerStoreItemInfo item in itemsList)
                    {
                        // An item asked for but not returned stays in the list and loses this
                        // server as a holder, so a later batch can seek it on another copy; since
                        // every batch item is either removed or loses this server, the server
                        // eventually has nothing to offer and the loop ends.
                        if (result.ContainsKey(item.Id))
                            infoCollection.Remove(item);
                        else
                            item.RemoveServer(gettingItemsServer.ServerIPEP);
                    }
                }
            }

            // True only when every listed item has been merged.
            return infoCollection.Count == 0;
        }

        private List<CacheItem> GetMultipleItemsFromServer(List<ServerStoreItemInfo> infos, ServerLoadInfo server)
        {
            List<CacheItem> items = new List<CacheItem>(infos.Count);

            // A single key goes through GetItem instead of the multi-item request.
            if (infos.Count == 1)
            {
                // No reason to perform GetMultiple requeast here
                BackingStoreItemWrapper item = new BackingStoreItemWrapper();
                _api.GetItem(item, infos[0].Id, server.ServerIPEP);
                items.Add(item.InnerObject as CacheItem);
            }
            else
            {
                List<string> keys = new List<string>();
                for (int i = 0; i < infos.Count; i++)
                {
                    keys.Add(infos[i].Id);
                }

                BackingStoreMultipleItemWrapper itemsWrapper = new BackingStoreMultipleItemWrapper();
                // The list is set first because the multi-item wrapper's DeserializeData appends
                // to its list field directly, without the lazy creation the getter does.
                itemsWrapper.InnerObject = new List<CacheItem>();
                _api.GetMultipleItems(itemsWrapper, keys.AsReadOnly(), server.ServerIPEP);

                items.AddRange(itemsWrapper.InnerObject as List<CacheItem>);
            }

            return items;
        }
        

        /// <summary>
        /// Removes from state mirror servers cluster <see cref="CacheItem"/> 
        /// for specified key.
        /// </summary>
        /// <param name="key"><see cref="String"/> key of <see cref="CacheItem"/> 
        /// for deleting.</param>
        public void Remove(string key)
        {
            _client.RefreshState();
            _api.RemoveItem(key);
        }

        /// <summary>
        /// Updates specified last access time of <see cref="EnterpriseLibraryCaching::CacheItem"/>.
        /// </summary>
        /// <param name="key"><see cref="String"/> key of <see cref="EnterpriseLibraryCaching::CacheItem"/>.</param>
        /// <param name="timestamp">The new timestamp.</param>
        public void UpdateLastAccessedTime(string key, DateTime timestamp)
        {
            // Example: a timestamp 90 seconds before now gives 90000 ms as the reset timeout; a
            // timestamp in the future gives a negative value.
            TimeSpan timeout = DateTime.Now.Subtract(timestamp);
            int ms = (int)timeout.TotalMilliseconds;
            _api.ResetItemTimeout(key, ms);
        }

        /// <summary>
        /// Performs object-defined tasks associated with freeing, releasing, or 
        /// resetting managed resources.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }

        private uint GetItemExpirationTime(EnterpriseLibraryCaching.CacheItem item)
        {
            // Default is the configured minutes times 60000, e.g. 20 minutes gives 1200000 ms; the
            // product is computed as int before the cast to uint.
            uint itemExpirationTime = (uint)(_itemCacheTimeout*1000*60);

            EnterpriseLibraryCaching.ICacheItemExpiration[] itemExpirations = item.GetExpirations();
            if (itemExpirations.Length > 0)
            {
                // Only the first expiration is taken into account
                EnterpriseLibraryCaching.Expirations.SlidingTime slidingExpiration =
                    itemExpirations[0] as EnterpriseLibraryCaching.Expirations.SlidingTime;

                if (slidingExpiration == null)
                {
                    // Check for absolute expiration
                    EnterpriseLibraryCaching.Expirations.AbsoluteTime absoluteExpiration =
                        itemExpirations[0] as EnterpriseLibraryCaching.Expirations.AbsoluteTime;
                    // Any other expiration type in the first position is rejected.
                    if (absoluteExpiration == null)
                        throw new StateMirrorException("Could not cast specified object neither to AbsoluteTime nor to SlidingTime types.");

                    // Absolute expiry becomes the milliseconds left from now, e.g. 5 minutes ahead
                    // gives 300000, and an expiry already passed gives 0.
                    DateTime t = absoluteExpiration.AbsoluteExpirationTime.ToLocalTime();
                    TimeSpan s = t - DateTime.Now;
                    itemExpirationTime = s.Ticks > 0 ? (uint)s.TotalMilliseconds : 0;
                }
                else
                {
                    // A sliding span is used as is, e.g. 10 minutes gives 600000 ms.
                    itemExpirationTime = (uint)slidingExpiration.ItemSlidingExpiration.TotalMilliseconds;
                }
            }

            return itemExpirationTime;
        }

        private void Initialize()
        {
            // Each value falls back to its default when the registry has none and is cast to int;
            // the expiration timeout is in minutes, matching the scaling in GetItemExpirationTime.
            _itemCacheTimeout = (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.ExpirationTimeout, Settings.Client.DefaultExpirationTimeout);
            _maxPacketLength = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Common.LoadMultipleBatchLength, Settings.Common.DefaultLoadMultipleBatchLength);
            _getMultipleRetryCount = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Client.GetMultipleRetryCount, Settings.Client.DefaultGetMultipleRetryCount);
            _getMultipleThresholdPercent = (int)RegistryHelper.GetValue(Settings.Common.RootKey, Settings.Client.GetMultipleThresholdPercent, Settings.Client.DefaultGetMultipleThresholdPercent);
        }

        private ServerLoadInfoQueue GetServersLoadInfo()
        {
            ServerLoadInfoQueue serverInfo = new ServerLoadInfoQueue();
            
            // Only connections not marked Inactive become candidates, each recorded with its
            // endpoint and load level.
            foreach (var conn in _client.ConnectionPool.TopConnections)
            {
                if (conn.Status == ConnectionStatus.Inactive)
                    continue;

                ServerLoadInfo info = new ServerLoadInfo(
                    conn.RemoteIPEP, conn.LoadLevel);

                serverInfo.Enqueue(info);
            }

            return serverInfo;
        }

        private ServerLoadInfo GetNextServer(ServerLoadInfoQueue serversInfo, List<string> emptyServers)
        {
            ClientConnection conn; 

            // The count taken before any dequeue limits the scan to one sweep of the queue, so the
            // method returns null instead of cycling when no server qualifies.
            int count = serversInfo.Count;
            // The queue's GetNextServer is called before the first peek and again after each
            // rejected candidate.
            serversInfo.GetNextServer();

            for (int i = 0; i < count; i++)
            {
                string server = serversInfo.Peek().ServerIPEP;
                // Servers with nothing left are dequeued for this pass; any other must have a
                // pooled connection whose status is None to be chosen.
                if (emptyServers.Contains(server))
                    serversInfo.Dequeue();
                else 
                if (_client.ConnectionPool.Connections.TryGetValue(server, out conn) && conn.Status == ConnectionStatus.None)
                    return serversInfo.Peek();
                else
                    serversInfo.GetNextServer();
            }

            return null;
        }

        private List<ServerStoreItemInfo> GetItemsUpToSize(ServerStoreItemInfoCollection infoCollection, string serverName)
        {
            List<ServerStoreItemInfo> result = new List<ServerStoreItemInfo>();
            int packetLength = 0;
            int nextPacketLength = 0;
            // Example: a budget of 65536 at 80 percent gives a threshold of 52428.
            int packetThreshold = _maxPacketLength * _getMultipleThresholdPercent / 100;

            for (int i = 0; i < infoCollection.Count; i++)
            {
                ServerStoreItemInfo info = infoCollection[i];
                // Only items this server holds count toward its batch.
                if (!info.ExistsOnServers.Contains(serverName))
                    continue;

                // The lookahead is the next item in the collection whether or not this server
                // holds it.
                ServerStoreItemInfo infoNext = (i + 1 >= infoCollection.Count ? null : infoCollection[i + 1]);

                packetLength += info.Size;
                nextPacketLength = (infoNext == null ? 0 : packetLength + infoNext.Size);
                // The item joins the batch before the size checks, so the first held item is
                // always returned even if it alone exceeds the threshold.
                result.Add(info);

                // Check current packet lenth. Here we should add all server info items starting from the first,
                // till the packet length will be grater then predefined threshold. We also should stop in case if 
                // next packet will be appropriate to the threshold.
                if (packetLength > packetThreshold ||
                    packetLength + nextPacketLength > packetThreshold ||
                    (packetLength < packetThreshold && i == infoCollection.Count))
                {
                    // Example with threshold 1000 and sizes 300, 300, 100: after the first item
                    // the sum is 300 and the check value 300 + 600 = 900, so scanning continues;
                    // after the second the sum is 600 and 600 + 700 = 1300, so two items are
                    // returned.
                    return result;
                }
            }

            // Reaching the end returns what was gathered, an empty list when the server holds none
            // of the items, which LoadItemsInternal records as an empty server.
            return result;
        }
    }
}
