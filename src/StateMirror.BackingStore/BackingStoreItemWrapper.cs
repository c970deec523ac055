using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using System.IO.Compression;

namespace StateMirror
{
    /// <summary>
    /// Represents item wrapper, used for working with single CacheItems.
    /// </summary>
    public class BackingStoreItemWrapper : CommonItemWrapperBase
    {
        /// <summary>
        /// The wrapped item. Only the CacheItem taken from here is serialized; other base-class
        /// properties are not written by SerializeData.
        /// </summary>
        private CacheItem _cacheObject;

        /// <summary>
        /// Contains actual data.
        /// </summary>
        public override object InnerObject
        {
            get
            {
                return _cacheObject;
            }
            set
            {
                // This is a hard cast, so a value that is not a CacheItem throws
                // InvalidCastException. Null is stored as is.
                _cacheObject = (CacheItem)value;
            }
        }

        /// <summary>
        /// Serializes items and stores the serialization result in the given stream.
        /// </summary>
        /// <param name="stream">The stream where serialized item will be saved.</param>
        /// <param name="compress">Whether the data should be compressed before writing on network.</param>
        public override void SerializeData(Stream stream, bool compress)
        {
            if (stream == null)
                throw new StateMirrorException("Underlying serialization stream could not be null");

            // The start position is remembered so the CRC covers only the bytes this call writes,
            // from offset up to the final position.
            long offset = stream.Position;
            if (compress)
            {
                using (MemoryStream tempStream = new MemoryStream())
                {
                    BackingStoreUtility.Serialize(_cacheObject, tempStream);
                    // GetBuffer returns the whole internal buffer, which can be longer than the
                    // data. That is why only tempStream.Length bytes are written.
                    byte[] buffer = tempStream.GetBuffer();
                    // With leaveOpen set to true, the caller's stream stays usable after disposal.
                    // Disposing the deflate stream flushes its last block before Position is read
                    // below.
                    using (DeflateStream compressionStream = new DeflateStream(stream, CompressionMode.Compress, true))
                    {
                        compressionStream.Write(buffer, 0, (int)tempStream.Length);
                    }
                }
            }
            else
            {
                BackingStoreUtility.Serialize(_cacheObject, stream);
            }
            
            long resultLength = stream.Position;
            // Position is moved back to offset before the CRC pass, so it reads the bytes just
            // written.
            stream.Position = offset;
            CalculateCrc(stream, offset, resultLength);
        }

        /// <summary>
        /// Deserializes item stored in the given stream and generates CacheItem object on the base of serialized data.
        /// </summary>
        /// <param name="stream">The stream containing serialized item data.</param>
        /// <param name="decompress">Whether incoming stream data should be decompressed.</param>
        public override void DeserializeData(Stream stream, bool decompress)
        {
            if (decompress)
            {
                using (MemoryStream tempStream = new MemoryStream())
                {
                    // This DeflateStream does not pass leaveOpen, so disposing it also closes the
                    // caller's stream.
                    using (DeflateStream compressionStream = new DeflateStream(stream, CompressionMode.Decompress))
                    {
                        int data;
                        while ((data = compressionStream.ReadByte()) != -1)
                        {
                            tempStream.WriteByte((byte)data);
                        }
                        
                        // Rewind so Deserialize reads from the start. Deserialize(Stream) treats
                        // the whole stream length as one item, so the temp stream must hold
                        // exactly one item.
                        tempStream.Position = 0;
                        _cacheObject = BackingStoreUtility.Deserialize(tempStream);
                    }
                }
            }
            else
            {
                _cacheObject = BackingStoreUtility.Deserialize(stream);
            }
        }
    }
}
