// Stand-in for the Enterprise Library Caching Block, which NuGet does not serve here: only the
// members that the backing store (src/StateMirror.BackingStore) calls, written from those callers.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    public enum CacheItemPriority
    {
        None = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        NotRemovable = 4
    }

    /// <summary>An expiration policy of a cache item.</summary>
    public interface ICacheItemExpiration
    {
    }

    /// <summary>Refreshes an item that left the cache.</summary>
    public interface ICacheItemRefreshAction
    {
    }

    /// <summary>Where the cache keeps its items besides memory.</summary>
    public interface IBackingStore : IDisposable
    {
        int Count { get; }
        void Add(CacheItem newCacheItem);
        void Remove(string key);
        void UpdateLastAccessedTime(string key, DateTime timestamp);
        void Flush();
        Hashtable Load();
    }

    public class CacheItem
    {
        private string _key;
        private object _value;
        private CacheItemPriority _scavengingPriority;
        private ICacheItemRefreshAction _refreshAction;
        private ICacheItemExpiration[] _expirations;

        public CacheItem(string key, object value, CacheItemPriority scavengingPriority,
            ICacheItemRefreshAction refreshAction, params ICacheItemExpiration[] expirations)
        {
            _key = key;
            _value = value;
            _scavengingPriority = scavengingPriority;
            _refreshAction = refreshAction;
            _expirations = expirations;
        }

        public string Key
        {
            get { return _key; }
        }

        public object Value
        {
            get { return _value; }
        }

        public CacheItemPriority ScavengingPriority
        {
            get { return _scavengingPriority; }
        }

        public ICacheItemExpiration[] GetExpirations()
        {
            return (ICacheItemExpiration[])_expirations.Clone();
        }
    }

    /// <summary>Turns an object into bytes and back with the binary formatter.</summary>
    public static class SerializationUtility
    {
        public static byte[] ToBytes(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static object ToObject(byte[] serializedObject)
        {
            using (MemoryStream stream = new MemoryStream(serializedObject))
                return new BinaryFormatter().Deserialize(stream);
        }
    }
}
