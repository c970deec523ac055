// Stand-in for the Enterprise Library Caching Block's expirations: only the members that the
// backing store (src/StateMirror.BackingStore) calls.
using System;

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    /// <summary>Expires at a point in time, kept in UTC.</summary>
    public class AbsoluteTime : ICacheItemExpiration
    {
        private DateTime _absoluteExpirationTime;

        public AbsoluteTime(DateTime absoluteTime)
        {
            _absoluteExpirationTime = absoluteTime.ToUniversalTime();
        }

        public DateTime AbsoluteExpirationTime
        {
            get { return _absoluteExpirationTime; }
        }
    }

    /// <summary>Expires when the item was not used for a span of time.</summary>
    public class SlidingTime : ICacheItemExpiration
    {
        private TimeSpan _itemSlidingExpiration;

        public SlidingTime(TimeSpan slidingExpiration)
        {
            _itemSlidingExpiration = slidingExpiration;
        }

        public TimeSpan ItemSlidingExpiration
        {
            get { return _itemSlidingExpiration; }
        }
    }
}
