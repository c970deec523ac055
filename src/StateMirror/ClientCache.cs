/*
 * Keeps a local dictionary of ClientCacheItem entries keyed by id, guarded by a lock on the
 * dictionary itself. Capacity, cleanup period and maximum stay are read from the registry at
 * construction and again whenever the registry monitor reports a change. Adds are refused for new
 * ids once capacity is reached, and an add may trigger a sweep of expired entries. Reads return an
 * entry only when its stored CRC matches the one supplied.
 */
using System;
using System.Collections.Generic;

namespace StateMirror
{
    public class ClientCache
    {
        private Dictionary<string, ClientCacheItem> _localCache;
        private TickSpan _localCacheCleanupTick;

        private int _localCacheCleanupPeriod;
        private int _localCacheCapacity;
        private int _localCacheMaxItemStay;
        private RegistryMonitor _registryMonitor;
        
        public ClientCache()
        {
            _localCache = new Dictionary<string, ClientCacheItem>();
            _localCacheCleanupTick = new TickSpan();
            _registryMonitor = RegistryMonitor.InitializeRegistryMonitor(OnRegistryChanged);
            // The direct call loads the three settings at construction instead of waiting for a
            // change notification.
            OnRegistryChanged(this, EventArgs.Empty);
        }

        private void OnRegistryChanged(object sender, EventArgs e)
        {
            _localCacheCleanupPeriod = (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.CacheCleanupPeriod, Settings.Client.DefaultLocalCacheCleanupPeriod);
            _localCacheCapacity = (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.CacheCapacity, Settings.Client.DefaultLocalCacheCapacity);
            _localCacheMaxItemStay = (int)RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.CacheMaxItemStay, Settings.Client.DefaultLocalCacheMaxItemStay);
        }        

        public int Count
        {
            get
            {
                return _localCache.Count;
            }
        }

        /// <summary>
        /// Replacing an existing id is always allowed because the old entry is removed first. A new
        /// id is silently dropped when Count is already at capacity; for example, with capacity 2
        /// and two entries, a third id is refused but either existing id is accepted.
        /// </summary>
        public void AddToLocalStore(string id, ClientCacheItem localCacheItem)
        {
            lock (_localCache)
            {
                if (_localCache.ContainsKey(id))
                {
                    _localCache.Remove(id);
                }
                else
                {
                    // if capacity is exced, do no add item on the local cache
                    if (_localCache.Count >= _localCacheCapacity)
                        return;
                }

                _localCache[id] = localCacheItem;

                // clean local cache if timeout apeared
                if (_localCacheCleanupTick.Elapsed > _localCacheCleanupPeriod)
                {
                    // Expired ids are collected first and removed afterwards, because the
                    // dictionary cannot be modified while its Values are being enumerated. An
                    // entry expires when the time since its access tick exceeds either its own
                    // header timeout or the configured maximum stay.
                    List<string> itemsToRemove = new List<string>();

                    foreach (ClientCacheItem check in _localCache.Values)
                    {
                        uint duration = TickSpan.ElapsedFrom(check.Header.AccessTick);
                        if (duration > check.Header.Timeout || duration > _localCacheMaxItemStay)
                            itemsToRemove.Add(check.Id);
                    }

                    for (int i = 0; i < itemsToRemove.Count; i++)
                    {
                        string key = itemsToRemove[i];
                        if (key != string.Empty && _localCache.ContainsKey(key))
                            _localCache.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the id is absent or when the cached entry's CRC differs from crc, so
        /// callers can treat a stale copy as a miss.
        /// </summary>
        public ClientCacheItem GetFromLocalStore(string id, ulong crc)
        {
            ClientCacheItem returnValue = null;
            lock (_localCache)
            {
                if (_localCache.ContainsKey(id))
                {
                    returnValue = _localCache[id];

                    // If local cache item CRC differs from recieved one, return nothing.
                    if (returnValue != null && returnValue.Header.Crc != crc)
                        return null;
                }
            }
            return returnValue;
        }
    }
}
