/*
 * Converts a CacheItem to and from the binary record exchanged with state mirror servers: key,
 * expiration count, a flag and a string per expiration, the priority name, then the value's bytes.
 * Serialize writes that record with a BinaryWriter, and Deserialize reads it back in the same
 * order, sizing the trailing value from the record length because the value bytes carry no length
 * of their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

namespace StateMirror
{
    internal static class BackingStoreUtility
    {
        internal static void Serialize(CacheItem item, Stream stream)
        {
            if (item == null)
                throw new StateMirrorException("CacheItem could not be null");
            if (stream == null)
                throw new StateMirrorException("Underlying serialization stream could not be null");

            BinaryWriter writer = new BinaryWriter(stream);

            writer.Write(item.Key);

            // Only AbsoluteTime and SlidingTime can be written; any other type throws partway
            // through, after earlier fields are already in the stream.
            int expirationsNumber = item.GetExpirations().Length;
            writer.Write(expirationsNumber);
            for (int i = 0; i < expirationsNumber; i++)
            {
                string expirationString = string.Empty;
                bool isAbsolute = false;

                object expObject = item.GetExpirations().GetValue(i);
                AbsoluteTime absExpiration = expObject as AbsoluteTime;

                if (absExpiration != null)
                {
                    isAbsolute = true;
                    // Absolute times use the round-trip "o" format in invariant culture and are
                    // read back with RoundtripKind, so the DateTime kind survives.
                    expirationString = absExpiration.AbsoluteExpirationTime.ToString("o", CultureInfo.InvariantCulture);
                }
                else
                {
                    SlidingTime slideExpiration = expObject as SlidingTime;

                    if (slideExpiration != null)
                    {
                        // Sliding spans are stored as a tick count string.
                        expirationString = slideExpiration.ItemSlidingExpiration.Ticks.ToString();
                    }
                    else
                        throw new StateMirrorException("StatMirror BackingStoreProvider supports only AbsoluteTime and SlidingTime as cache item expirations.");
                }

                writer.Write(isAbsolute);
                writer.Write(expirationString);
            }

            // Priority is written by enum name and parsed back by name.
            writer.Write(item.ScavengingPriority.ToString());
            byte[] data = SerializationUtility.ToBytes(item.Value);
            // No length prefix precedes the value bytes.
            writer.Write(data);
        }

        internal static CacheItem Deserialize(Stream stream)
        {
            // Treats the whole stream as a single record starting at position 0.
            return Deserialize(stream, stream.Length, 0);
        }

        internal static CacheItem Deserialize(Stream stream, long dataLength, long offset)
        {
            if (stream == null)
                throw new StateMirrorException("Underlying deserialization stream couldn't be null");

            BinaryReader reader = new BinaryReader(stream);
            string key = reader.ReadString();

            int expirationsNumber = reader.ReadInt32();

            List<ICacheItemExpiration> expirations = new List<ICacheItemExpiration>();

            for (int i = 0; i < expirationsNumber; i++)
            {
                bool isAbsolute = reader.ReadBoolean();
                string expString = reader.ReadString();

                if (isAbsolute)
                {
                    DateTime expTime = DateTime.Parse(expString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    expirations.Add(new AbsoluteTime(expTime));
                }
                else
                {
                    TimeSpan ts = TimeSpan.FromTicks(long.Parse(expString));
                    expirations.Add(new SlidingTime(ts));
                }
            }

            string cacheItemPriorityString = reader.ReadString();
            CacheItemPriority cacheItemPriority = CacheItemPriority.None;
            // An empty priority string falls back to None.
            if (!string.IsNullOrEmpty(cacheItemPriorityString))
                cacheItemPriority = (CacheItemPriority)Enum.Parse(typeof(CacheItemPriority), cacheItemPriorityString);

            // The value length is dataLength minus the bytes already read since offset, e.g.
            // dataLength 120, offset 40 and position 90 after the header give 120 - 90 + 40 = 70
            // bytes.
            object data = SerializationUtility.ToObject(reader.ReadBytes((int)(dataLength - stream.Position + offset)));

            // The rebuilt item gets no refresh action.
            return new CacheItem(key, data,
                cacheItemPriority, null, expirations.ToArray());
        }
    }
}
