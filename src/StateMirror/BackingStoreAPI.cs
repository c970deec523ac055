/*
 * Client-side operations against the backing store servers, built on the CommonStoreAPI base and
 * its shared _client. Each public read or add wraps one request-building method in a loop of at
 * most RetryAttemptsNumber attempts. The loop retries only on chosen results and turns NoServers
 * (and, for adds, InternalError) into exceptions. Reads target one named server and decode a
 * manifest followed by item data into the caller's wrapper. Removals go to every server picked by
 * SendFlag.SendToAll.
 */
using System;
using System.Collections.ObjectModel;

namespace StateMirror
{
    public class BackingStoreAPI : CommonStoreAPI
    {
        /// <summary>
        /// This is the total number of attempts, not the number of extra retries: with 2, each
        /// retrying operation sends its request at most twice.
        /// </summary>
        private const int RetryAttemptsNumber = 2;

        public BackingStoreAPI(ClusterClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Stores an item through the base SetItemInternal. Only SelectedServersDied and ItemStolen
        /// lead to a second attempt. After the loop, NoServers or InternalError raise
        /// StateMirrorException, while any other result returns normally, including a retry result
        /// still present after the last attempt.
        /// </summary>
        public void AddItem(string ID, CommonItemWrapperBase itemWrapper, bool inStorage)
        {
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:AddItem {0} started", ID);
            SetResult setResult = SetResult.InternalError;
            for (int i = 0; i < RetryAttemptsNumber; i++)
            {
                Msg checkReq = null;
                Msg setReq = null;
                // The check and set requests come back through the ref arguments and are recycled
                // after each attempt, so every attempt starts from null requests.
                setResult = SetItemInternal(ID, itemWrapper, inStorage, false, ref checkReq, ref setReq);
                _client.RecycleRequest(checkReq);
                _client.RecycleRequest(setReq);
                if (setResult != SetResult.SelectedServersDied && setResult != SetResult.ItemStolen)
                {
                    _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:AddItem {0} finished", ID);
                    break;
                }
            }

            if (setResult == SetResult.NoServers || setResult == SetResult.InternalError)
            {
                _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:AddItem {0} finished", ID);
                throw new StateMirrorException(Constants.ErrorMessageCacheSet);
            }
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:AddItem {0} finished", ID);
        }

        /// <summary>
        /// Counts the entries in the server item info loaded by the base LoadAllServerItemsInfo; no
        /// retry or exception handling is done here.
        /// </summary>
        public int GetItemsCount()
        {
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:GetItemsCount started");
            // query server to get item count
            ServerStoreItemInfoCollection itemsInfo = LoadAllServerItemsInfo();
            int returnValue = itemsInfo.Count;

            // return value
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:GetItemsCount completed. {0} item(s) obtained.", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Reads one item from the given server into itemWrapper. ItemStolen and InternalError are
        /// retried, while GotItem and SelectedServerDied end the loop. Only NoServers throws, so
        /// after a failed read the caller returns normally with a wrapper that may not be filled.
        /// </summary>
        public void GetItem(CommonItemWrapperBase itemWrapper, string id, string server)
        {
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:GetItem: {0} stated", id);
            GetResult getResult = GetResult.InternalError;
            for (int i = 0; i < RetryAttemptsNumber; i++)
            {
                // Refreshing before every attempt, including the first, lets each attempt run
                // against updated client state.
                _client.RefreshState();
                getResult = GetBackingItemInternal(itemWrapper, id, server);
                if (getResult == GetResult.ItemStolen || getResult == GetResult.InternalError)
                {
                    continue;
                }
                else
                {
                    break;
                }
            }
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:GetItem: {0} completed", id);
            if (getResult == GetResult.NoServers)
            {
                throw new Exception(Constants.ErrorMessageCacheGet);
            }
        }

        /// <summary>
        /// Sends a Get request carrying only the id to the single named server, then decodes the
        /// reply: an ItemManifest from the reader, followed by the item data from the recipient's
        /// data stream. Returns GotItem on success and ItemStolen if the manifest says the item is
        /// absent. Returns SelectedServerDied if nobody answered, and InternalError on decode
        /// failures or other send results.
        /// </summary>
        private GetResult GetBackingItemInternal(CommonItemWrapperBase itemWrapper, string id, string server)
        {
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:GetItemInternal: {0} begin", id);
            GetResult result = GetResult.InternalError;
            Msg requestMsg = _client.CreateRequest(RequestType.Get);

            MsgRecipient recipient = new MsgRecipient(server);
            requestMsg.AddRecp(recipient);

            requestMsg.DataWriter.Write(id);

            SendResult sendResult = _client.RetrySendMsg(requestMsg);
            if (sendResult == SendResult.EverybodyAnswered)
            {
                try
                {
                    recipient.Manifest = ItemManifest.Deserialize(recipient.Reader);
                }
                catch (Exception e)
                {
                    _client.Tracer.Send(TracePriority.Error, "BackingStore:GetItemInternal: could not deserialize item manifest from {0}, msgId {1}. {2}", recipient.RemoteIPEP, id, e.ToString());
                    return GetResult.InternalError;
                }

                // A manifest marked not present means the server no longer holds the item; the
                // wrapper is left untouched in that case.
                if (!recipient.Manifest.Present)
                {
                    _client.Tracer.Send(TracePriority.Verbose, "BackingStore:GetItemInternal: item {0} was stolen from sever: {1}", id, recipient.RemoteIPEP);
                    return GetResult.ItemStolen;
                }

                // Manifest fields are applied before the data is read, so on a data decode failure
                // the wrapper may already hold the manifest values.
                itemWrapper.FillFromManifest(recipient.Manifest);
                try
                {
                    itemWrapper.DeserializeData(recipient.DataStream, recipient.Manifest.IsCompressed);
                }
                catch (Exception e)
                {
                    _client.Tracer.Send(TracePriority.Error, "BackingStoreAPI:GetItemInternal: could not deserialize item from {0}, msgId {1}. {2}", recipient.RemoteIPEP, id, e.ToString());
                    return GetResult.InternalError;
                }
                result = GetResult.GotItem;
            }
            else if (sendResult == SendResult.NobodyAnswered)
            {
                return GetResult.SelectedServerDied;
            }
            // Any other send result leaves InternalError, its starting value.
            return result;
        }

        /// <summary>
        /// Unlike GetItem, SelectedServerDied is also retried here. Only NoServers throws, and any
        /// other failure returns normally.
        /// </summary>
        public void GetMultipleItems(CommonItemWrapperBase multipleWrapper, ReadOnlyCollection<string> itemIds, string server)
        {
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:GetMultipleItems: stated");
            GetResult returnValue = GetResult.InternalError;
            for (int i = 0; i < RetryAttemptsNumber; i++)
            {
                _client.RefreshState();
                returnValue = GetMultipleItemsInternal(multipleWrapper, itemIds, server);
                if ((returnValue == GetResult.SelectedServerDied) || (returnValue == GetResult.ItemStolen) || (returnValue == GetResult.InternalError))
                {
                    continue;
                }
                else
                {
                    break;
                }
            }
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:GetMultipleItems: completed");
            if (returnValue == GetResult.NoServers)
            {
                throw new StateMirrorException(Constants.ErrorMessageCacheGet);
            }
        }

        /// <summary>
        /// The request body is the id count followed by each id; for example, ids a and b are
        /// written as 2, a, b. The reply is read as a count n and then up to n manifest-and-data
        /// pairs, each fed into the same multipleWrapper.
        /// </summary>
        public GetResult GetMultipleItemsInternal(CommonItemWrapperBase multipleWrapper, ReadOnlyCollection<string> itemIds, string server)
        {
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:GetMultipleItemsInternal: started");
            GetResult returnValue = GetResult.InternalError;
            Msg requestMsg = _client.CreateRequest(RequestType.GetMultiple);
           
            MsgRecipient recipient = new MsgRecipient(server);
            requestMsg.AddRecp(recipient);
            requestMsg.DataWriter.Write(itemIds.Count);
            for (int j = 0; j < itemIds.Count; j++)
                requestMsg.DataWriter.Write(itemIds[j]);
            SendResult sendResult = _client.RetrySendMsg(requestMsg);
            if (sendResult == SendResult.EverybodyAnswered)
            {
                int n;
                try
                {
                    n = recipient.Reader.ReadInt32();                  
                    for (int i = 0; i < n; i++)
                    {
                        ItemManifest manifest = ItemManifest.Deserialize(recipient.Reader);
                        // The first manifest marked not present stops reading; items applied
                        // before it stay in the wrapper and the result is still GotItem.
                        if (!manifest.Present)
                        {
                            break;
                        }
                        multipleWrapper.FillFromManifest(manifest);                        
                        // A data decode error for one item is only logged, and reading goes on
                        // with the next manifest from the same reader.
                        try
                        {
                            multipleWrapper.DeserializeData(recipient.DataStream, manifest.IsCompressed);
                        }
                        catch (Exception e)
                        {
                            _client.Tracer.Send(TracePriority.Error, "BackingStoreAPI:GetMultipleItemsInternal: could not deserialize item from {0}. {1}", recipient.RemoteIPEP, e.ToString());
                        }
                    }
                }
                catch (Exception)
                {
                    // A failure reading the count or any manifest abandons the batch as
                    // InternalError, though the wrapper may already hold items applied earlier.
                    _client.Tracer.Send(TracePriority.Error, "BackingStoreAPI:GetMultipleItemsInternal: could not deserialize items from stream");
                    return GetResult.InternalError;
                }
                returnValue = GetResult.GotItem;
            }
            // Any send result other than EverybodyAnswered, including NobodyAnswered, leaves
            // InternalError as the result.
            _client.Tracer.Send(TracePriority.Verbose, "BackigStoreAPI:GetMultipleItemsInternal completed");
            return returnValue;
        }

        public void RemoveAllItems()
        {
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:RemoveAllItems started");
            Msg requestMsg = _client.CreateRequest(RequestType.RemoveAll);
            // Both removal requests reach their recipients through the SendFlag.SendToAll selection.
            // Their send results are not checked, so removal failures never surface to the caller.
            _client.AddRecp(requestMsg, SendFlag.SendToAll);
            _client.RetrySendMsg(requestMsg);
            _client.RecycleRequest(requestMsg);

            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:RemoveAllItems completed");
        }

        /// <summary>
        /// Sends a Remove request for ID to every SendToAll recipient and recycles the request
        /// right after the send.
        /// </summary>
        public void RemoveItem(string ID)
        {
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:RemoveItem with ID {0} started", ID);
            Msg requestMsg = _client.CreateRequest(RequestType.Remove);
            _client.AddRecp(requestMsg, SendFlag.SendToAll);

            requestMsg.DataWriter.Write(ID);
            // A zero is written after the id as part of the Remove request body.
            requestMsg.DataWriter.Write(0);

            _client.RetrySendMsg(requestMsg);

            _client.RecycleRequest(requestMsg);
            _client.Tracer.Send(TracePriority.Verbose, "BackingStoreAPI:RemoveItem with ID {0} completed", ID);
        }
    }
}
