/*
 * Stores and fetches items across a cluster of servers through a ClusterClient. Both paths first
 * ask the servers for item manifests and read them to find the freshest copy, lock state, lock
 * cookies and CRCs. A write either sends Set to the top servers for a new item, or picks
 * recipients by whether they hold the item and their load, and removes surplus copies. A read
 * takes a lock or checks presence, repairs lock state, then fills the wrapper from the local cache
 * or from one server. Compression, skip-identical and cache-on-get settings come from the registry
 * and are re-read whenever the registry monitor reports a change.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using StateMirror.MessageProcessing;

namespace StateMirror {
   public class CommonStoreAPI{
      /// <summary>
      /// Ids with this prefix are written to the local cache after a successful Set or Get even
      /// when the cache flags would not allow it.
      /// </summary>
      public const string AppStatePrefix = @"SM_APPSTATE_";
      protected StateMirror.ClusterClient _client;
      private StateMirror.RegistryMonitor _registryMonitor;
      /// <summary>
      /// Reflects the registry value as of the last change notification, so it can change between
      /// calls.
      /// </summary>
      public bool IsCompressItems { get { return isCompressItems; } }

      public CommonStoreAPI(StateMirror.ClusterClient client) {
         _client = client;
         // The monitor is set up first so later registry changes reach OnRegistryChanged. The
         // direct call below loads the current values at once, because otherwise the fields would
         // keep their initializer defaults until the first change.
         _registryMonitor = RegistryMonitor.InitializeRegistryMonitor(new EventHandler(OnRegistryChanged));
         OnRegistryChanged(this, EventArgs.Empty);
      }

      private void OnRegistryChanged(object sender, EventArgs e) {

         // Try reading registry values
         _skipSavingIdenticalItems = (int)RegistryHelper.GetValue(
            Settings.Client.RootKey, Settings.Client.SkipSavingIdenticalItems, 1) != 0;

         // Both boolean settings default to 1 when the value is absent, and any nonzero value
         // counts as enabled.
         _updateCacheOnGet = (int)RegistryHelper.GetValue(
            Settings.Client.RootKey, Settings.Client.UpdateCacheOnGet, 1) != 0;

         int val = (int)RegistryHelper.GetValue(
            Settings.Client.RootKey, Settings.Client.CompressItems, Settings.Client.DefaultCompressItems);

         // Unlike the two flags above, compression is enabled only by exactly 1: a stored 2 turns
         // skip-identical on but leaves compression off.
         isCompressItems = (val == 1);
      }

      /// <summary>
      /// Field initializers run before the constructor body, so the three values refreshed from the
      /// registry are overwritten on construction. This one and _maxLockAge are not read from the
      /// registry.
      /// </summary>
      protected bool _useLocalCache = true;
      protected bool _skipSavingIdenticalItems = true;
      protected bool _updateCacheOnGet = true;
      /// <summary>
      /// Threshold compared against Manifest.LockAge in ProcessLockedRecp. A lock older than this
      /// gets a Release.
      /// </summary>
      protected int _maxLockAge = 5000;
      protected bool isCompressItems = false;

      /// <summary>
      /// When sendIsHave is false, the caller's checkReq must already carry the servers' answers.
      /// Only this method's own IsHave round parses manifests, so freshestRecp and
      /// lockedWrongRecp stay null and the existence and lock checks below never fire.
      /// </summary>
      public SetResult SetItemInternal(string id, CommonItemWrapperBase itemWrapper, bool inStorage, bool sendIsHave, ref Msg checkReq, ref Msg setReq) {
         _client.Tracer.Send(TracePriority.Verbose, "SetItemInternal: {0} begin, lockId={1}", id, itemWrapper.LockCookie);

         //1. Send 'Is present' request OR use the check request from the arguments
         MsgRecipient freshestRecp = null, lockedWrongRecp = null;
         // A fresh IsHave request goes to every server and is handed back to the caller through
         // the ref parameter.
         if (sendIsHave) {
            checkReq = _client.CreateRequest(RequestType.IsHave);
            _client.AddRecp(checkReq, SendFlag.SendToAll);

            checkReq.DataWriter.Write(id);

            // Only Error and NobodyAnswered stop the write. Any other result, including partial
            // answers, goes on to manifest analysis.
            SendResult sr = _client.RetrySendMsg(checkReq);
            switch (sr) {
               case SendResult.Error: return SetResult.InternalError;
               case SendResult.NobodyAnswered: return SetResult.NoServers;
            }

            // freshestRecp becomes the present copy with the lowest age. lockedWrongRecp becomes a
            // present copy locked under a cookie other than the wrapper's.
            if (!AnalyzeSetManifests(checkReq, out freshestRecp, out lockedWrongRecp, itemWrapper.LockCookie))
               return SetResult.InternalError;
         }

         // The header is written before the data, so its CRC is not known yet. It is patched in
         // the stream after SerializeData computes it.
         ItemHeader hdr = new ItemHeader(itemWrapper.LockCookie, itemWrapper.Timeout, itemWrapper.IsInitialized, itemWrapper.IsCompressed);

         //2. If the item is not in storage yet, no server may have it.
         if (!inStorage) {
            // Creating an item fails if any server reported a present copy.
            if (freshestRecp != null) {
               _client.Tracer.Send(TracePriority.Info, "SetItemInternal: {0} item already exists", id);
               return SetResult.ItemAlreadyExists;
            }

            //Send Set command to the top servers
            setReq = _client.CreateRequest(RequestType.Set);
            _client.AddRecp(setReq, SendFlag.SendToTop);
            setReq.DataWriter.Write(id);

            // Remembers where the header starts so FixCrc can overwrite its CRC once the
            // serialized data has set itemWrapper.Crc.
            int dataFixupPos = (int)setReq.DataStream.Position;
            ItemHeader.Serialize(hdr, setReq.DataWriter);           //replace in stream later 
            itemWrapper.SerializeData(setReq.DataStream, isCompressItems);

            // The in-memory header is kept equal to the patched one in the stream.
            hdr.Crc = itemWrapper.Crc;
            ItemHeader.FixCrc(setReq.DataWriter, dataFixupPos, itemWrapper.Crc);

            switch (_client.RetrySendMsg(setReq)) {
               case SendResult.Error: return SetResult.InternalError;
               // For the Set itself, silence maps to SelectedServersDied rather than NoServers.
               case SendResult.NobodyAnswered: return SetResult.SelectedServersDied;
            }
         }
         //3. Else, choose recipient(s).
         else {
            // An existing item locked under a different cookie is never overwritten.
            if (lockedWrongRecp != null) {
               _client.Tracer.Send(TracePriority.Info, "SetItemInternal: {0} end, item is locked with different cookie {1}, supplied cookie is {2}",
                  id, lockedWrongRecp.Manifest.ExistingLockCookie, itemWrapper.LockCookie);
               return SetResult.LockedByStranger;
            }

            //   Now we should find some good recipients
            //Order the peers: 
            //   Not accepting items are immediately send for remove
            //   Send 'Set' to TOP
            //   If more then top servers accepted the item, remove the item from rest(optimize delta) 
            setReq = _client.CreateRequest(RequestType.Set);
            // Collects servers that should drop their copy. SplitNotAccepting and
            // PopulateSetAndRemove both add to it.
            Msg removeReq = _client.CreateRequest(RequestType.Remove);

            bool crcMismatchFound = false;
            ulong existingCrc = 0;
            ArrayList goodRecps = new ArrayList();
            // Reads the manifests on checkReq. When sendIsHave is false, these are the caller's
            // manifests, not fresh ones.
            SplitNotAccepting(id, checkReq, ref crcMismatchFound, ref existingCrc, goodRecps, removeReq);

            //Find best server(s) to send Set to.
            PopulateSetAndRemove(setReq, removeReq, goodRecps);

            //If we created recipient for remove request, run it.
            if (removeReq.Recipients.Count > 0)
              RemoveExtraItems(id,removeReq);

            // The remove request is recycled whether or not it was sent.
            _client.RecycleRequest(removeReq);

            // setReq is not recycled here. It stays with the caller through the ref parameter.
            if (setReq.Recipients.Count == 0) {
               _client.Tracer.Send(TracePriority.Error, "SetItem: no servers to send the command");
               return SetResult.NoServers;
            }

            // The id and payload are written only after the recipients are known.
            setReq.DataWriter.Write(id);

            int dataFixupPos = (int)setReq.DataStream.Position;
            ItemHeader.Serialize(hdr, setReq.DataWriter);           //replace in stream later 
            itemWrapper.SerializeData(setReq.DataStream,isCompressItems);
            hdr.Crc = itemWrapper.Crc;
            ItemHeader.FixCrc(setReq.DataWriter, dataFixupPos, itemWrapper.Crc);
            // When every accepting server that holds the item reported the same CRC, and it equals
            // the new CRC, only Unlock is sent to the chosen servers and the data is not resent.
            // For example, existing CRC 0x1234 on two servers and new CRC 0x1234 with the flag on
            // means no data is transferred. A CRC disagreement always forces a full Set.
            if (!crcMismatchFound && hdr.Crc == existingCrc && _skipSavingIdenticalItems == true) {
               Msg resetAgeReq = _client.CreateRequest(RequestType.Unlock);
               // Shares setReq's recipient collection, so Unlock reaches exactly the servers
               // chosen for the Set.
               resetAgeReq.Recipients = setReq.Recipients;
               resetAgeReq.DataWriter.Write(id);

               SendResult resetResult = _client.RetrySendMsg(resetAgeReq);
               // Recycled before the result is checked, so it is released on every outcome.
               _client.RecycleRequest(resetAgeReq);
               switch (resetResult) {
                  case SendResult.Error: return SetResult.InternalError;
                  case SendResult.NobodyAnswered: return SetResult.SelectedServersDied;
               }
            } else {
               switch (_client.RetrySendMsg(setReq)) {
                  case SendResult.Error: return SetResult.InternalError;
                  case SendResult.NobodyAnswered: return SetResult.SelectedServersDied;
               }
            }
         }

         //This code is shared for both branches
         if (_useLocalCache || id.StartsWith(AppStatePrefix)) {
            UpdateItemInLocalCache(itemWrapper, id);
         }

         return SetResult.Done;
      }

      /// <summary>
      /// Sends the id and the timeout delta to every server after refreshing the client's state.
      /// The send result is not checked, so failures are silent apart from tracing.
      /// </summary>
      public void ResetItemTimeout(string id, int timeoutDelta) {
         TraceSender.Send(_client.Tracer, TracePriority.Verbose, "CommonStoreAPI.ResetItemTimeout: reseting timeout for item {0}, timeout delta: {1}", id, timeoutDelta);

         _client.RefreshState();
         Msg msg = _client.CreateRequest(RequestType.ResetTimeout);
         _client.AddRecp(msg, SendFlag.SendToAll);

         msg.DataWriter.Write(id);
         msg.DataWriter.Write(timeoutDelta);

         _client.RetrySendMsg(msg);
         _client.RecycleRequest(msg);

         TraceSender.Send(_client.Tracer, TracePriority.Verbose, "CommonStoreAPI.ResetItemTimeout: reseting timeout for item {0} completed.", id);
      }

      /// <summary>
      /// Fills recp.Manifest from the reply and updates the freshest candidate. It returns false
      /// only when deserialization throws. A recipient with no reader is skipped and keeps a null
      /// manifest, which later loops test for.
      /// </summary>
      private bool AnalyzeRecp(MsgRecipient recp, ref MsgRecipient freshestRecp, ref uint minAge) {
         if (recp.Reader == null) {
            return true;
         }
         try {
            recp.Manifest = ItemManifest.Deserialize(recp.Reader);
         } catch (Exception e) {
            _client.Tracer.Send(TracePriority.Error, "AnalyzeRecp: could not deserialize manifest info from {0}. {1}", recp.RemoteIPEP, e.ToString());
            return false;
         }

         if (!recp.Manifest.Present)
            return true;

         // Records on the pooled connection whether that server currently accepts items. This
         // happens only when the item is present there.
         ClientConnection clientConnection = null;
         if (_client.ConnectionPool.Connections.TryGetValue(recp.RemoteIPEP, out clientConnection) && clientConnection != null)
            clientConnection.AcceptsItems = recp.Manifest.ServerAcceptsItems;

         // Uses <= so on equal ages the later recipient wins. Ages 30, 10, 10 in enumeration order
         // pick the third.
         if (recp.Manifest.Age <= minAge) {
            minAge = recp.Manifest.Age;
            freshestRecp = recp;
         }

         return true;
      }

      /// <summary>
      /// Besides the freshest copy, it returns the last present locked recipient, the largest lock
      /// cookie among present copies, and whether any present cookies disagree.
      /// </summary>
      private bool AnalyzeGetManifests(Msg msg, out MsgRecipient freshestRecp, out MsgRecipient lockedRecp, out int maxLockCookie, out bool isLockCookiesDiffer) {
         bool first = false;
         freshestRecp = null;
         lockedRecp = null;
         maxLockCookie = 0;
         isLockCookiesDiffer = false;

         uint minAge = UInt32.MaxValue;
         foreach (MsgRecipient recp in msg.Recipients.Values) {
            if (!AnalyzeRecp(recp, ref freshestRecp, ref minAge))
               return false;

            if (((recp.Manifest == null) || (!recp.Manifest.Present)))
               continue;

            if (recp.Manifest.AlreadyLocked) {
               lockedRecp = recp;
            }
            // The first present copy seeds maxLockCookie. Each later copy compared against the
            // running maximum flags a difference. Cookies 3, 5, 5 give maxLockCookie 5 with
            // isLockCookiesDiffer true.
            if (!first) {
               maxLockCookie = recp.Manifest.ExistingLockCookie;
               first = true;
            } else {
               if (maxLockCookie != recp.Manifest.ExistingLockCookie) isLockCookiesDiffer = true;
               if (maxLockCookie < recp.Manifest.ExistingLockCookie) maxLockCookie = recp.Manifest.ExistingLockCookie;
            }
         }

         return true;
      }

      /// <summary>
      /// Only present, locked copies are checked against lockCookieToCheck. If several mismatch,
      /// the last one in enumeration order is kept.
      /// </summary>
      private bool AnalyzeSetManifests(Msg msg, out MsgRecipient freshestRecp, out MsgRecipient lockedWrongRecp, int lockCookieToCheck) {
         freshestRecp = null;
         lockedWrongRecp = null;

         uint minAge = UInt32.MaxValue;
         foreach (MsgRecipient recp in msg.Recipients.Values) {
            if (!AnalyzeRecp(recp, ref freshestRecp, ref minAge))
               return false;
            if (recp.Manifest == null || !recp.Manifest.Present) {
               continue;
            } else if (recp.Manifest.AlreadyLocked) {
               if (recp.Manifest.ExistingLockCookie != lockCookieToCheck) {
                  lockedWrongRecp = recp;
               }
            }
         }
         return true;
      }

      /// <summary>
      /// Targets servers whose manifest says the item was not already locked and that accept items,
      /// whether or not they hold the item. The id is written only when at least one such server
      /// exists. Otherwise the request is recycled unsent.
      /// </summary>
      private void SendUndoLock(Msg checkReq, string itemId) {
         Msg undoReq = _client.CreateRequest(RequestType.UndoLock);
         foreach (MsgRecipient recp in checkReq.Recipients.Values) {
            if (recp.Manifest != null && !recp.Manifest.AlreadyLocked && recp.Manifest.ServerAcceptsItems) {
               undoReq.AddRecp(recp);
               _client.Tracer.Send(TracePriority.Info, "UndoLock: sending to {0}...", recp.RemoteIPEP);
            }
         }
         if (undoReq.Recipients.Count == 0)
            _client.RecycleRequest(undoReq);
         else {
            undoReq.DataWriter.Write(itemId);
            if (_client.RetrySendMsg(undoReq) != SendResult.EverybodyAnswered) {
               _client.Tracer.Send(TracePriority.Warning, "SendUndoLock: {0} not all servers answered.", itemId);
            }
            _client.RecycleRequest(undoReq);
         }
      }

      /// <summary>
      /// Called when an exclusive Get finds a lock held elsewhere. It first undoes the locks this
      /// request may have taken, then releases a stale lock and fills the wrapper from the locked
      /// server's manifest.
      /// </summary>
      private void ProcessLockedRecp(string id, CommonItemWrapperBase itemWrapper, StateMirror.MsgRecipient lockedRecp, Msg checkReq) {
         _client.Tracer.Send(TracePriority.Verbose, "GetItem(Exclusive): locked items found, maybe UndoLock {0} required...", id);

         //Send UNDOLOCK directly because I know the lock cookie
         SendUndoLock(checkReq, id);

         // With the default _maxLockAge of 5000, a LockAge of 6000 triggers a Release carrying the
         // holder's existing cookie. The caller still returns ItemLocked either way.
         if (lockedRecp.Manifest.LockAge > _maxLockAge) {
            _client.Tracer.Send(TracePriority.Warning, "PrcocessLockedRecp: locked item {0} has been locked for {1} by {2}, lockCookie={3}. Sending Release...",
               id, lockedRecp.Manifest.LockAge, lockedRecp.RemoteIPEP, lockedRecp.Manifest.ExistingLockCookie);

            Msg releaseReq = _client.CreateRequest(RequestType.Release);
            releaseReq.AddRecp(lockedRecp);

            releaseReq.DataWriter.Write(id);
            releaseReq.DataWriter.Write(lockedRecp.Manifest.ExistingLockCookie);

            if (_client.RetrySendMsg(releaseReq) != SendResult.EverybodyAnswered) {
               _client.Tracer.Send(TracePriority.Warning, "PrcocessLockedRecp: Release {0} - not all servers answered.", id);
            }

            _client.RecycleRequest(releaseReq);
         }

         itemWrapper.Present = true;
         itemWrapper.Locked = true;
         itemWrapper.LockAge = lockedRecp.Manifest.LockAge;
         itemWrapper.LockCookie = lockedRecp.Manifest.ExistingLockCookie;
         itemWrapper.IsInitialized = lockedRecp.Manifest.IsInitialized;
         itemWrapper.IsCompressed = lockedRecp.Manifest.IsCompressed;
      }

      /// <summary>
      /// Sends SyncLock with the chosen cookie only to present copies that hold a different one. If
      /// none differ, it reports EverybodyAnswered without sending anything.
      /// </summary>
      private SendResult SyncLockCookies(string id, Msg checkReq, int bestLockCookie) {
         Msg syncReq = _client.CreateRequest(RequestType.SyncLock);
         foreach (MsgRecipient recp in checkReq.Recipients.Values) {
            if ((recp.Manifest != null) && (recp.Manifest.Present) && (recp.Manifest.ExistingLockCookie != bestLockCookie)) {
               syncReq.AddRecp(recp);
            }
         }
         if (syncReq.Recipients.Count == 0) {
            return SendResult.EverybodyAnswered;
         }
         syncReq.DataWriter.Write(id);
         syncReq.DataWriter.Write(bestLockCookie);
         SendResult sr = _client.RetrySendMsg(syncReq);
         _client.RecycleRequest(syncReq);
         return sr;
      }

      /// <summary>
      /// An exclusive read locks through a Lock request and a shared read uses IsHave. Both
      /// requests go out to every server. The check request and any Get request are handed back
      /// through the ref parameters.
      /// </summary>
      public GetResult GetItemInternal(CommonItemWrapperBase itemWrapper, string id, bool exclusive, ref Msg checkReq, ref Msg getReq) {
         _client.Tracer.Send(TracePriority.Verbose, "GetItemInternal: {0} begin", id);

         // Clears the wrapper first so early failure returns leave it marked absent.
         itemWrapper.Present = false;
         itemWrapper.InnerObject = null;

         if (exclusive) {
            checkReq = _client.CreateRequest(RequestType.Lock);
         } else {
            checkReq = _client.CreateRequest(RequestType.IsHave);
         }
         _client.AddRecp(checkReq, SendFlag.SendToAll);

         checkReq.DataWriter.Write(id);

         SendResult sr = _client.RetrySendMsg(checkReq);
         switch (sr) {
            case SendResult.NobodyAnswered: return GetResult.NoServers;
            case SendResult.Error: return GetResult.InternalError;
         }

         MsgRecipient freshestRecp;
         MsgRecipient lockedRecp;
         int maxLockCookie;
         bool isLockCookiesDiffer;
         if (!AnalyzeGetManifests(checkReq, out freshestRecp, out lockedRecp, out maxLockCookie, out isLockCookiesDiffer))
            return GetResult.InternalError;

         //Means nobody has this item
         if (freshestRecp == null) {
            _client.Tracer.Send(TracePriority.Warning, "GetItem: nobody has this item {0}", id);
            return GetResult.NoItem;
         }

         // Only exclusive reads stop on a foreign lock. Shared reads continue and report the lock
         // state from the data manifest.
         if ((exclusive) && (lockedRecp != null)) {
            ProcessLockedRecp(id, itemWrapper, lockedRecp, checkReq);
            _client.Tracer.Send(TracePriority.Verbose, "GetItem: {0} end, item locked", id);
            return GetResult.ItemLocked;
         }

         // Disagreeing cookies are brought to the largest one before any data is read. If a server
         // fails to answer, the read fails with CookieSyncError.
         if (isLockCookiesDiffer) {
            _client.Tracer.Send(TracePriority.Info, "GetItem {0}: lockCookies are out of sync. Synchronizing...", id);
            if (SyncLockCookies(id, checkReq, maxLockCookie) != SendResult.EverybodyAnswered) {
               _client.Tracer.Send(TracePriority.Warning, "GetItem: {0} could not synchronize lock cookies.", id);
               return GetResult.CookieSyncError;
            }
         }

         // A cache hit needs a matching id and the freshest server's CRC. On a hit no Get is sent
         // and getReq stays as the caller passed it.
         if (_useLocalCache) {
            if (GetItemFromLocalCache(itemWrapper, id, freshestRecp.Manifest)) {
               _client.Tracer.Send(TracePriority.Verbose, "GetItem: {0} end, item found in local cache", id);
               return GetResult.GotItem;
            }
         }

         getReq = _client.CreateRequest(RequestType.Get);
         // Data is fetched from the freshest server only, through a new recipient built from its
         // endpoint.
         getReq.AddRecp(new MsgRecipient(freshestRecp.RemoteIPEP));

         getReq.DataWriter.Write(id);
         sr = _client.RetrySendMsg(getReq);
         // On an exclusive read the locks taken by the Lock request are undone before
         // SelectedServerDied is returned.
         if ((sr == SendResult.Error) || (sr == SendResult.NobodyAnswered)) {
            if (exclusive) {
               _client.Tracer.Send(TracePriority.Warning, "GetItem(Exclusive): Get {0} command failed, maybe UndoLock required.", id);
               SendUndoLock(checkReq, id);
            } else {
               _client.Tracer.Send(TracePriority.Info, "GetItem: Get {0} command failed", id);
            }
            return GetResult.SelectedServerDied;
         }

         MsgRecipient dataRecp;
         try {
            // The reply recipient is looked up by endpoint. Its stream begins with a manifest,
            // which must be read before the item data that follows.
            dataRecp = (MsgRecipient)getReq.Recipients[freshestRecp.RemoteIPEP];
            dataRecp.Manifest = ItemManifest.Deserialize(dataRecp.Reader);
         } catch (Exception e) {
            _client.Tracer.Send(TracePriority.Error, "GetItem: could not deserialize item manifest from {0}. {1}", freshestRecp.RemoteIPEP, e.ToString());
            return GetResult.InternalError;
         }

         // The copy vanished after the check round, so ItemStolen is returned. An exclusive read
         // first undoes its locks.
         if (!dataRecp.Manifest.Present) {
            if (exclusive) {
               _client.Tracer.Send(TracePriority.Info, "GetItem(Exclusive): between Lock and Get command, the item {0} has been deleted from the node" +
                  "{1}, sending UndoLock...", id, dataRecp.RemoteIPEP);
               SendUndoLock(checkReq, id);
            } else {
               _client.Tracer.Send(TracePriority.Info, "GetItem: between Lock and Get command, the item {0} has been deleted from the node" +
                  "{1}", id, dataRecp.RemoteIPEP);
            }
            return GetResult.ItemStolen;
         }

         itemWrapper.Present = true;
         // After a successful exclusive Get this client holds the lock, so the wrapper is not
         // marked as locked by someone else.
         if (exclusive) {
            itemWrapper.Locked = false;
         } else {
            itemWrapper.Locked = dataRecp.Manifest.AlreadyLocked;
            itemWrapper.LockCookie = 0;
            itemWrapper.LockAge = dataRecp.Manifest.LockAge;
         }
         // In both branches the final cookie comes from the data manifest.
         itemWrapper.LockCookie = dataRecp.Manifest.ExistingLockCookie;
         itemWrapper.IsInitialized = dataRecp.Manifest.IsInitialized;
         itemWrapper.IsCompressed = dataRecp.Manifest.IsCompressed;
         try {
            // Decompression follows the manifest's IsCompressed flag, not the current registry
            // setting.
            itemWrapper.DeserializeData(dataRecp.DataStream, itemWrapper.IsCompressed);
         } catch (Exception e) {
            _client.Tracer.Send(TracePriority.Error, "GetItem: could not deserialize item from {0}. {1}", dataRecp.RemoteIPEP, e.ToString());
            return GetResult.InternalError;
         }

         // && binds tighter than ||. Prefixed ids are cached after every successful Get, and other
         // ids only when both cache flags are on.
         if (_useLocalCache && _updateCacheOnGet || id.StartsWith(AppStatePrefix)) {
            UpdateItemInLocalCache(itemWrapper, id);
         }

         return GetResult.GotItem;
      }

      /// <summary>
      /// A cached entry counts only if its CRC matches the server manifest's. The object and
      /// timeout come from the cache, while presence, flags, lock state and cookie come from the
      /// manifest.
      /// </summary>
      private bool GetItemFromLocalCache(CommonItemWrapperBase itemWrapper, string id, ItemManifest mft) {
         ClientCacheItem cachedItem = _client.Cache.GetFromLocalStore(id, mft.Crc);
         if (cachedItem == null)
            return false;

         itemWrapper.InnerObject = cachedItem.Object;
         itemWrapper.Timeout = cachedItem.Header.Timeout;

         itemWrapper.Present = true;
         itemWrapper.IsInitialized = mft.IsInitialized;
         itemWrapper.IsCompressed = mft.IsCompressed;
         itemWrapper.Locked = mft.AlreadyLocked;
         itemWrapper.LockCookie = mft.ExistingLockCookie;
         return true;
      }

      /// <summary>
      /// Replaces the cache entry for this id, stamping it with the current tick count and the
      /// wrapper's CRC.
      /// </summary>
      private void UpdateItemInLocalCache(CommonItemWrapperBase itemWrapper, string id) {
         ClientCacheItem cachedItem = new ClientCacheItem();
         cachedItem.Header.Timeout = itemWrapper.Timeout;
         cachedItem.Header.Crc = itemWrapper.Crc;
         cachedItem.Header.AccessTick = System.Environment.TickCount;
         cachedItem.Id = id;
         cachedItem.Object = itemWrapper.InnerObject;

         _client.Cache.AddToLocalStore(id, cachedItem);
      }

      /// <summary>
      /// Appends all the recipients that accept items to the &lt;b&gt;goodRecps&lt;/b&gt;. 
      /// Recipients that don't accept items but hold the item are added to the remove request. 
      /// </summary>
      private void SplitNotAccepting(string itemId, Msg checkReq, ref bool crcMismatchFound, ref ulong existingCrc, ArrayList goodRecps, Msg removeReq) {
         // Recipients with a null manifest, such as those that sent no reply data, are ignored.
         bool crcFound = false;
         crcMismatchFound = false;
         foreach (MsgRecipient recp in checkReq.Recipients.Values) {
            if (recp.Manifest == null)
               continue;

            if (recp.Manifest.ServerAcceptsItems) {
               goodRecps.Add(recp);
               if (recp.Manifest.Present) {
                  // The first present accepting copy sets existingCrc, and any later copy with
                  // another CRC flags a mismatch. CRCs A, A, B give existingCrc A with
                  // crcMismatchFound true. With no present copy, existingCrc keeps the value
                  // passed in.
                  if (crcFound) {
                     //we've got more then one server with the crc, they should all 
                     //	have the same crc, regardless what/how many data is passed from client
                     if (recp.Manifest.Crc != existingCrc) {
                        crcMismatchFound = true;
                        _client.Tracer.Send(TracePriority.Info, "AddSetRecipients: servers reported different CRCs for the same item. Already existing CRC={0} for item {1}, and server {2} has this item with CRC={3}", existingCrc, itemId, recp.RemoteIPEP, recp.Manifest.Crc);
                     }
                  } else {
                     existingCrc = recp.Manifest.Crc;
                     crcFound = true;
                  }
               }
            } else {
               //Not accepting, just mark for remove, no other matter
               if (recp.Manifest.Present)
                  removeReq.AddRecp(recp);
            }
         }
      }

      //setReq,removeReq - are empty requests. This populates them with recipients.
      private void PopulateSetAndRemove(Msg setReq, Msg removeReq, ArrayList goodRecps) {
         // Sorted by MsgRecipient's own comparison. The loop below reads the result as runs of
         // servers with and without the item.
         MsgRecipient[] recps = (MsgRecipient[])goodRecps.ToArray(typeof(MsgRecipient));
         Array.Sort(recps);

         // i walks forward taking present copies until it meets a server without the item. j walks
         // backward to the last present copy. If recps[i] is loaded below recps[j] by more than a
         // factor of 1.25, the emptier server is added as well. With flags P,P,N,P,N and loads 10
         // at index 2 and 20 at index 3, 12.5 < 20, so index 2 joins the Set.
         int i = -1;
         int j = recps.Length;
         while (true) {
            //servers that have the item
            while (++i < recps.Length) {
               if (!recps[i].Manifest.Present)
                  break;

               if (setReq.Recipients.Count < _client.ConnectionPool.MaxTopConnections) {
                  setReq.AddRecp(recps[i]);
               }
            }

            //from the end, skip the servers without the item
            while (--j >= 0) {
               if (recps[j].Manifest.Present)
                  break;
            }

            // The scans have met, so every remaining pairing has been considered.
            if (i >= j)
               break;

            //compare the load levels
            if (recps[i].Manifest.LoadLevel * 1.25 < recps[j].Manifest.LoadLevel) {
               if (setReq.Recipients.Count < _client.ConnectionPool.MaxTopConnections) {
                  setReq.AddRecp(recps[i]);
               }
            }
         }

         // Fill up setReq up to the top connections count,
         //  the rest that have the item go to the remove list
         foreach (MsgRecipient recp in recps) {
            if (setReq.Recipients.Count < _client.ConnectionPool.MaxTopConnections) {
               if (!setReq.Recipients.Contains(recp.RemoteIPEP)) {
                  setReq.AddRecp(recp);
               }
            } else {
               if (recp.Manifest.Present && !setReq.Recipients.Contains(recp.RemoteIPEP)) {
                  removeReq.AddRecp(recp);
               }
            }
         }
      }

      /// <summary>
      /// The body is the id followed by one lock cookie per remove recipient, in the collection's
      /// enumeration order. Every recipient receives the same body. Partial answers are only
      /// traced.
      /// </summary>
      private void RemoveExtraItems(string id, Msg remReq) {
         remReq.DataWriter.Write(id);
         foreach (MsgRecipient recp in remReq.Recipients.Values) {
            remReq.DataWriter.Write(recp.Manifest.ExistingLockCookie);
         }
         if (_client.RetrySendMsg(remReq) != SendResult.EverybodyAnswered) {
            _client.Tracer.Send(TracePriority.Warning, "RemoveExtraItems: not all servers answered.");
         }
      }
      /// <summary>
      /// Builds one entry per item id, listing every server that reported it. The size is taken
      /// from the first server that reported the item.
      /// </summary>
      public ServerStoreItemInfoCollection LoadAllServerItemsInfo() {
         // Each reply is read as an Int32 count followed by an id string and an Int32 size per
         // item. Replies without a data stream are skipped, and the send result is not checked.
         ServerStoreItemInfoCollection coll = new ServerStoreItemInfoCollection();
         Msg getInfoReq = _client.CreateRequest(RequestType.GetIds);
         _client.AddRecp(getInfoReq, SendFlag.SendToAll);
         // The client state is refreshed after the recipients are added and before the send,
         // matching the order shown.
         _client.RefreshState();
         _client.RetrySendMsg(getInfoReq);
         foreach (DictionaryEntry de in getInfoReq.Recipients) {
            MsgRecipient recp = (MsgRecipient)de.Value;
            if (recp.DataStream != null) {
               BinaryReader reader = new BinaryReader(recp.DataStream);
               int numItems = reader.ReadInt32();
               for (int i = 0; i < numItems; i++) {
                  string itemId = reader.ReadString();
                  int itemSize = reader.ReadInt32();
                  // A repeated id only adds the reporting server. The size stays the one first
                  // reported.
                  ServerStoreItemInfo itemInfo = coll.FindByItemID(itemId);
                  if (itemInfo == null) {
                     itemInfo = new ServerStoreItemInfo(itemId, itemSize, recp.RemoteIPEP);
                     coll.Add(itemInfo);
                  } else {
                     itemInfo.AddServer(recp.RemoteIPEP);
                  }
               }
            }
         }
         // Recycled only after every reply stream has been read, since the readers use the
         // recipients' streams.
         _client.RecycleRequest(getInfoReq);
         return coll;
      }
   }
}
