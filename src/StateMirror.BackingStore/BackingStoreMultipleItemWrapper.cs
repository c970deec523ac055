using System.Collections.Generic;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using System.IO.Compression;

namespace StateMirror
{
    /// <summary>
    /// Represents item wrapper, used for working with multiple CacheItem objects. 
    /// </summary>
    public sealed class BackingStoreMultipleItemWrapper : BackingStoreItemWrapper
    {
        /// <summary>
        /// Items decoded so far. Each DeserializeData call appends one item, in stream order.
        /// </summary>
        private List<CacheItem> _cachedItems;
        
        /// <summary>
        /// Contains actual data.
        /// </summary>
        public override object InnerObject
        {
            get
            {
                // The list is created on first read, so the getter never returns null.
                if (_cachedItems == null)
                    _cachedItems = new List<CacheItem>();

                return _cachedItems;
            }
            set
            {
                // This is an "as" cast, so any value that is not a List<CacheItem> leaves the
                // field null instead of throwing.
                _cachedItems = value as List<CacheItem>;
            }
        }

        /// <summary>
        /// Deserializes item stored in the given stream and generates CacheItem object on the base of serialized data.
        /// </summary>
        /// <param name="stream">The stream containing serialized item data.</param>
        /// <param name="isCompressed">Whether incoming stream data should be decompressed.</param>
        public override void DeserializeData(Stream stream, bool isCompressed)
        {
            // Each record starts with a 32-bit length. The reader is not disposed, so the stream
            // stays open for the next record.
            BinaryReader reader = new BinaryReader(stream);
            int dataLength = reader.ReadInt32();

            // This is the position just after the length prefix, where the item bytes begin. The
            // uncompressed path uses it to find how many value bytes remain.
            int offset = (int)stream.Position;
            CacheItem newItem = null;

            if (isCompressed)
            {
                // Exactly dataLength bytes are consumed. This leaves the stream at the next
                // record, and decompression cannot run past this item.
                using (MemoryStream compressedData = new MemoryStream(reader.ReadBytes(dataLength)))
                {
                    using (MemoryStream tempStream = new MemoryStream())
                    {
                        using (DeflateStream compressionStream = new DeflateStream(compressedData, CompressionMode.Decompress, true))
                        {
                            int data;
                            while ((data = compressionStream.ReadByte()) != -1)
                            {
                                tempStream.WriteByte((byte)data);
                            }
                            
                            tempStream.Position = 0;
                            newItem = BackingStoreUtility.Deserialize(tempStream);
                        }
                    }
                }
            }
            else
            {
                newItem = BackingStoreUtility.Deserialize(stream, dataLength, offset);
            }

            _cachedItems.Add(newItem);
        }
    }
}
