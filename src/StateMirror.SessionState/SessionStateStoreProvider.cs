/*
 * Keeps ASP.NET session state in a cluster store and can also mirror application state there under
 * a reserved item id. Each store call first refreshes the client, then wraps the
 * SessionStateStoreData in a SessionStateItemWrapper that carries the lock cookie, an
 * initialization flag, a compression flag and the timeout in milliseconds. The wrapper writes data
 * in a binary layout of timeout, two presence flags, items, static objects and a trailing 255
 * byte, optionally deflated, then computes a CRC over the written range. Application state is
 * loaded into HttpApplicationState in InitializeRequest and written back in EndRequest. Initialize
 * must run first because it creates the client and API objects that every other call uses.
 */
using System.Configuration.Provider;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Web.SessionState;
using System.Collections.Specialized;
using System;
using System.IO;
using System.IO.Compression;

namespace StateMirror
{
    public class SessionStateStoreProvider : SessionStateStoreProviderBase
    {
        /// <summary>
        /// Created in Initialize; every store operation calls RefreshState on it before going
        /// through _api.
        /// </summary>
        private ClusterClient _client = null;
        private SessionStateStoreAPI _api = null;

        /// <summary>
        /// Set from the appKey setting, or on the first request from the application path; always
        /// starts with "SM_APPSTATE_", the prefix DoGet uses to skip expire callbacks.
        /// </summary>
        private string _appStateItemId = null;
        private bool _storeAppState = true;
        /// <summary>
        /// In minutes, like the session timeout, so the default of 60 is stored as 3,600,000 ms by
        /// SetAndReleaseItemExclusive.
        /// </summary>
        private int _appStateTimeout = 60;
        /// <summary>
        /// Reloaded from the registry by OnRegistryChanged; gates the expire callback in DoGet.
        /// </summary>
        private bool _triggerSessionEnd = false;

        private SessionStateItemExpireCallback _expireCallback;

        private RegistryMonitor _registryMonitor;

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            base.Initialize(name, config);
            _client = new ClusterClient();
            _client.Initialize();
            _api = new SessionStateStoreAPI(_client);
            _registryMonitor = RegistryMonitor.InitializeRegistryMonitor(OnRegistryChanged);
            // Called once here because the monitor only reports later changes; without it the flag
            // would keep its false default until the first registry change.
            OnRegistryChanged(this, EventArgs.Empty);
            InitializeAppStateMgmt(name, config);
        }

        void OnRegistryChanged(object sender, EventArgs e)
        {
            // Any stored value above zero turns the callback on; a missing value reads as 0 and
            // leaves it off.
            _triggerSessionEnd = (int) RegistryHelper.GetValue(Settings.Client.RootKey, Settings.Client.TriggerSessionEnd, 0) > 0;
        }

        public override void Dispose()
        {
            _client.Dispose();
            _client = null;
        }

        public override void InitializeRequest(HttpContext context)
        {
            if (_storeAppState)
            {
                RetrieveAppState(context);
            }
        }

        public override void EndRequest(HttpContext context)
        {
            if (_storeAppState)
            {
                SaveAppState(context);
            }
        }

        public override bool SetItemExpireCallback(SessionStateItemExpireCallback expireCallback)
        {
            // Returning true tells ASP.NET that this provider supports expire callbacks; the
            // delegate is kept for DoGet.
            _expireCallback = expireCallback;
            return true;
        }

        public override void CreateUninitializedItem(HttpContext context, string id, int timeout)
        {
            SessionStateStoreData data = SessionStateUtility.CreateLegitStoreData(context, null, null, timeout);
            _client.RefreshState();
            SessionStateItemWrapper w = new SessionStateItemWrapper();
            w.InnerObject = data;
            // Marked uninitialized so the next DoGet for this id reports
            // SessionStateActions.InitializeItem.
            w.IsInitialized = false;
            w.IsCompressed = _api.IsCompressItems;
            // Minutes to milliseconds, for example a timeout of 20 becomes 20 * 1000 * 60 =
            // 1,200,000.
            w.Timeout = (uint)(data.Timeout * 1000 * 60);
            _api.SetItem(id, w, true);
        }

        public override void SetAndReleaseItemExclusive(HttpContext context, string id, SessionStateStoreData item, object lockId, bool newItem)
        {
            _client.RefreshState();
            SessionStateItemWrapper w = new SessionStateItemWrapper();
            w.InnerObject = item;
            // A null lockId becomes cookie 0; any other value must be the boxed int that DoGet
            // handed out as lockId.
            w.LockCookie = lockId == null ? 0 : (int)lockId;
            w.IsInitialized = true;
            w.IsCompressed = _api.IsCompressItems;
            w.Timeout = (uint)(item.Timeout * 1000 * 60);
            // The last argument is the negation of newItem, the same flag CreateUninitializedItem
            // always passes as true.
            _api.SetItem(id, w, !newItem);
        }

        public override SessionStateStoreData GetItem(HttpContext context, string id, out bool locked, out TimeSpan lockAge, out object lockId, out SessionStateActions actionFlags)
        {
            return DoGet(context, id, false, out locked, out lockAge, out lockId, out actionFlags);
        }

        public override SessionStateStoreData GetItemExclusive(HttpContext context, string id, out bool locked, out TimeSpan lockAge, out object lockId, out SessionStateActions actionFlags)
        {
            return DoGet(context, id, true, out locked, out lockAge, out lockId, out actionFlags);
        }

        private SessionStateStoreData DoGet(HttpContext context, string id, bool exclusive, out bool locked, out TimeSpan lockAge, out object lockId, out SessionStateActions actionFlags)
        {
            // Mono's session module asks for the data of a request that has no session id yet.
            if (id == null)
            {
                locked = false;
                lockAge = TimeSpan.Zero;
                lockId = null;
                actionFlags = SessionStateActions.None;
                return null;
            }
            _client.RefreshState();
            SessionStateItemWrapper w = new SessionStateItemWrapper();
            // The API fills the wrapper's lock state, presence and data; exclusive asks it to take
            // the lock.
            _api.GetItem(w, id, exclusive);

            // Lock state is reported even when the item is locked, so ASP.NET can wait or break a
            // stale lock; the age arrives in ticks.
            locked = w.Locked;
            lockAge = TimeSpan.FromTicks(w.LockAge);
            lockId = w.LockCookie;
            actionFlags = SessionStateActions.None;
            if (w.Locked)
                return null;
            SessionStateStoreData data = (SessionStateStoreData) w.InnerObject;
            if (data != null)
            {
                // Serialize drops static objects that are null or never accessed, so after a round
                // trip they come back null and are rebuilt here from the request context.
                if (data.StaticObjects == null)
                {
                    HttpStaticObjectsCollection staticObjects;
                    if (context != null)
                    {
                        staticObjects = System.Web.SessionState.SessionStateUtility.GetSessionStaticObjects(context);
                    }
                    else
                    {
                        staticObjects = null;
                    }
                    data = new SessionStateStoreData(data.Items, staticObjects, data.Timeout);
                }
            }
            if (!w.IsInitialized)
            {
                actionFlags = SessionStateActions.InitializeItem;
            }
            // A missing item is treated as expired, but only when the registry flag is on and
            // ASP.NET registered a callback. This runs on every lookup of a missing id, and the
            // callback gets empty data because nothing is left.
            if (!w.Present && _triggerSessionEnd && _expireCallback != null)
            {
                if (!id.StartsWith("SM_APPSTATE_"))
                {
                    _expireCallback(id, SessionStateUtility.CreateLegitStoreData(null, null, null, 0));
                }
            }
            return data;
        }

        public override void ReleaseItemExclusive(HttpContext context, string id, object lockId)
        {
            _client.RefreshState();
            // The cast requires the int cookie that GetItemExclusive returned.
            _api.ReleaseItem(id, (int)lockId);
        }

        public override SessionStateStoreData CreateNewStoreData(HttpContext context, int timeout)
        {
            return SessionStateUtility.CreateLegitStoreData(context, null, null, timeout);
        }

        public override void RemoveItem(HttpContext context, string id, object lockId, SessionStateStoreData item)
        {
            _client.RefreshState();
            _api.RemoveItem(id, (int)lockId);
        }

        public override void ResetItemTimeout(HttpContext context, string id)
        {
            _client.RefreshState();
            _api.ResetItemTimeout(id, 0);
        }

        private void InitializeAppStateMgmt(string name, System.Collections.Specialized.NameValueCollection config)
        {
            // Missing settings keep the defaults (enabled, 60 minutes); values that cannot be
            // parsed make bool.Parse or int.Parse throw, and Initialize fails.
            string storeAppState = config["storeAppState"];
            if (storeAppState != null)
            {
                _storeAppState = bool.Parse(storeAppState);
            }
            if (_storeAppState)
            {
                string appKey = config["appKey"];
                if (appKey != null)
                {
                    // Every application configured with the same appKey reads and writes one
                    // shared item.
                    _appStateItemId = ("SM_APPSTATE_" + appKey);
                }
                string appStateTimeout = config["appStateTimeout"];
                if (appStateTimeout != null)
                {
                    _appStateTimeout = int.Parse(appStateTimeout);
                }
            }
        }

        private string AppStateItemId(HttpContext context)
        {
            if (_appStateItemId == null)
            {
                // Cached after the first call, so an application at "/shop" always uses
                // "SM_APPSTATE_/shop".
                _appStateItemId = "SM_APPSTATE_" + context.Request.ApplicationPath;
            }
            return _appStateItemId;
        }

        private void RetrieveAppState(HttpContext context)
        {
            bool locked;
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actionFlags;
            // The read is non-exclusive and takes no lock; if another request holds the lock,
            // DoGet returns null and nothing is copied in.
            SessionStateStoreData item = this.GetItem(context, AppStateItemId(context), out locked, out lockAge, out lockId, out actionFlags);
            HttpApplicationState appState = context.ApplicationInstance.Application;
            // The application lock is held while keys are replaced so other requests do not see a
            // half-loaded state.
            appState.Lock();
            if (item != null)
            {
                foreach (string key in item.Items.Keys)
                {
                    // The old entry is removed first, so the stored value replaces it instead of
                    // being added next to it. Keys that are not in the stored item are left as
                    // they are.
                    if (appState[key] != null)
                    {
                        appState.Remove(key);
                    }
                    appState.Add(key, item.Items[key]);
                }
            }
            appState.UnLock();
        }

        private void SaveAppState(HttpContext context)
        {
            HttpApplicationState appState = context.ApplicationInstance.Application;
            // The whole item is rebuilt from every application key, so each EndRequest overwrites
            // all previously stored application state.
            SessionStateStoreData item = SessionStateUtility.CreateLegitStoreData(context, null, null, _appStateTimeout);
            appState.Lock();
            foreach (string key in appState.Keys)
            {
                item.Items[key] = appState.Get(key);
            }
            appState.UnLock();
            // Lock cookie 0 and newItem false match the cookie a non-locking read hands out.
            this.SetAndReleaseItemExclusive(context, AppStateItemId(context), item, 0, false);
        }
    }

    public class SessionStateItemWrapper : CommonItemWrapperBase
    {
        private SessionStateStoreData _data;

        public override object InnerObject
        {
            get { return _data; }
            set { _data = (SessionStateStoreData) value; }
        }

        public override void SerializeData(Stream stream, bool compress)
        {
            long startPosition = stream.Position; 
            if (compress)
            {
                // The data is serialized uncompressed first, so the full payload can be deflated
                // in a single write.
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    SessionStateUtility.Serialize(_data, memoryStream);
                    // GetBuffer can be larger than the data written, so only memoryStream.Length
                    // bytes are passed on.
                    byte[] bytes = memoryStream.GetBuffer();
                    // leaveOpen keeps the target stream usable, and disposing the deflater flushes
                    // its output before the end position is read.
                    using (DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Compress, true))
                    {
                        deflateStream.Write(bytes, 0, (int)memoryStream.Length);
                    }
                }

            }
            else
            {
                SessionStateUtility.Serialize(_data, stream);
            }
            long endPosition = stream.Position;
            // The CRC covers exactly the bytes from startPosition to endPosition, whether or not
            // they were compressed.
            stream.Position = startPosition;
            CalculateCrc(stream, startPosition, endPosition);
        }

        public override void DeserializeData(Stream stream, bool decompress)
        {
            if (decompress)
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Without leaveOpen, disposing the deflater also closes the source stream, so
                    // nothing can be read from it after this block.
                    using (DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                    {
                        int blockSize;
                        // The data is inflated byte by byte into a seekable buffer, then rewound
                        // so Deserialize reads from the start.
                        while ((blockSize = deflateStream.ReadByte()) != -1)
                        {
                            memoryStream.WriteByte((byte) blockSize);
                        }
                        memoryStream.Position = 0;
                        _data = SessionStateUtility.Deserialize(memoryStream);
                    }
                }
            }
            else
            {
                _data = SessionStateUtility.Deserialize(stream);
            }
            // The timeout is taken from the stored data, so it matches the milliseconds value
            // written by the setters.
            Timeout = (uint)(_data.Timeout*1000*60);
        }
    }
    
    public static class SessionStateUtility
    {
        /// <summary>
        /// Fills in an empty item collection, and takes static objects from the context only when a
        /// context is given; with a null context and no static objects they stay null.
        /// </summary>
        internal static SessionStateStoreData CreateLegitStoreData(HttpContext context, ISessionStateItemCollection sessionItems, HttpStaticObjectsCollection staticObjects, int timeout)
        {
            if (sessionItems == null)
            {
                sessionItems = new SessionStateItemCollection();
            }
            if ((staticObjects == null) && (context != null))
            {
                staticObjects = System.Web.SessionState.SessionStateUtility.GetSessionStaticObjects(context);
            }
            return new SessionStateStoreData(sessionItems, staticObjects, timeout);
        }

        /// <summary>
        /// Reads the layout that Serialize writes: Int32 timeout, items flag, static-objects flag,
        /// the optional sections, then a closing 255 byte.
        /// </summary>
        internal static SessionStateStoreData Deserialize(Stream stream)
        {
            int timeout;
            SessionStateItemCollection sessionItems;
            HttpStaticObjectsCollection staticObjects = null;
            try
            {
                BinaryReader reader = new BinaryReader(stream);
                timeout = reader.ReadInt32();
                bool hasItems = reader.ReadBoolean();
                bool hasStaticObjects = reader.ReadBoolean();
                if (hasItems)
                {
                    sessionItems = SessionStateItemCollection.Deserialize(reader);
                }
                else
                {
                    sessionItems = new SessionStateItemCollection();
                }
                if (hasStaticObjects)
                {
                    staticObjects = HttpStaticObjectsCollection.Deserialize(reader);
                }
                // A missing or wrong trailing byte means the data is corrupt or the stream is
                // misaligned, and it is reported as an HttpException.
                if (reader.ReadByte() != 255)
                {
                    throw new HttpException("Invalid session state signature");
                }
            }
            catch (EndOfStreamException)
            {
                // A stream that ends too early is reported as an HttpException rather than an I/O
                // error.
                throw new HttpException("Invalid session state, unexpected end of stream.");
            }
            return new SessionStateStoreData(sessionItems, staticObjects, timeout);
        }

        internal static void Serialize(SessionStateStoreData item, Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(item.Timeout);
            bool hasItems = true;
            // An empty collection is not written, and Deserialize replaces it with a new empty
            // collection.
            if ((item.Items == null) || (item.Items.Count == 0))
            {
                hasItems = false;
            }
            writer.Write(hasItems);
            bool hasStaticObjects = true;
            if ((item.StaticObjects == null) || item.StaticObjects.NeverAccessed)
            {
                hasStaticObjects = false;
            }
            writer.Write(hasStaticObjects);
            if (hasItems)
            {
                ((SessionStateItemCollection)item.Items).Serialize(writer);
            }
            if (hasStaticObjects)
            {
                item.StaticObjects.Serialize(writer);
            }
            writer.Write((byte)255);
        }
    }
}
