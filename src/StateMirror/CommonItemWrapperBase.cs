/*
 * Wraps an item object with the state servers keep beside it: presence, lock cookie, lock age,
 * timeout, and initialized and compressed flags. Subclasses supply InnerObject and its stream
 * serialization, while CalculateCrc derives a checksum from a byte range of a stream and
 * FillFromManifest copies the state a server reported. Crc has no setter, so CalculateCrc is its
 * only source.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace StateMirror
{
    /// <summary>
    /// An item as the store APIs send and receive it: the object, its serialization, and the state
    /// that the servers keep beside it.
    /// </summary>
    public abstract class CommonItemWrapperBase
    {
        /// <summary>
        /// Zero until CalculateCrc runs, then holds the first 8 of the 16 MD5 digest bytes, read in
        /// machine byte order.
        /// </summary>
        private ulong _crc;
        private int _lockCookie;
        private uint _timeout;
        private bool _locked;
        private uint _lockAge;
        /// <summary>
        /// Starts true, unlike the other flags, which start false.
        /// </summary>
        private bool _isInitialized = true;
        private bool _isCompressed;
        private bool _present;

        public abstract object InnerObject { get; set; }

        public abstract void SerializeData(Stream stream, bool compress);

        public abstract void DeserializeData(Stream stream, bool decompress);

        /// <summary>Sets Crc from the bytes from start to end and leaves the stream at end.</summary>
        public void CalculateCrc(Stream stream, long start, long end)
        {
            // The range length becomes the array size, so end must not be less than start.
            byte[] data = new byte[end - start];
            stream.Position = start;
            // Read may return fewer bytes than asked, so it repeats until the buffer is full.
            for (int read = 0; read < data.Length; )
                read += stream.Read(data, read, data.Length - read);
            using (MD5 md5 = MD5.Create())
                _crc = BitConverter.ToUInt64(md5.ComputeHash(data), 0);
            // Left at end so that writing or reading can continue after the hashed range.
            stream.Position = end;
        }

        /// <summary>Takes the state that a server reported for the item.</summary>
        public void FillFromManifest(ItemManifest manifest)
        {
            // Crc and Timeout keep their current values.
            _present = manifest.Present;
            _locked = manifest.AlreadyLocked;
            _lockCookie = manifest.ExistingLockCookie;
            _lockAge = manifest.LockAge;
            _isInitialized = manifest.IsInitialized;
            _isCompressed = manifest.IsCompressed;
        }

        public ulong Crc
        {
            get { return _crc; }
        }

        public int LockCookie
        {
            get { return _lockCookie; }
            set { _lockCookie = value; }
        }

        /// <summary>Milliseconds</summary>
        public uint Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        public bool Locked
        {
            get { return _locked; }
            set { _locked = value; }
        }

        public uint LockAge
        {
            get { return _lockAge; }
            set { _lockAge = value; }
        }

        public bool IsInitialized
        {
            get { return _isInitialized; }
            set { _isInitialized = value; }
        }

        public bool IsCompressed
        {
            get { return _isCompressed; }
            set { _isCompressed = value; }
        }

        public bool Present
        {
            get { return _present; }
            set { _present = value; }
        }
    }
}
