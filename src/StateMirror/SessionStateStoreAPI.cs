namespace StateMirror
{
    #region Using directives

    using System;
    using System.Threading;

    #endregion

    /// <summary>
    /// Client-side entry points for fetching, saving, releasing and removing session items on the
    /// state servers.
    /// </summary>
    public class SessionStateStoreAPI : CommonStoreAPI
    {
        #region Constructors

        public SessionStateStoreAPI(ClusterClient client)
            : base(client)
        {
            // Any nonzero registry value enables the local cache; it is on when the value is
            // missing.
            _useLocalCache = (int)RegistryHelper.GetValue(
              Settings.Client.RootKey,
              Settings.Client.UseLocalCache, 1) != 0;

            // Defaults to 5000 when the registry value is missing.
            _maxLockAge = (int)RegistryHelper.GetValue(
              Settings.Client.RootKey,
              Settings.Client.MaxLockAge, Settings.Client.DefaultMaxLockAge);
        }

        #endregion

        #region Methods

        #region Local methods

        public void GetItem(CommonItemWrapperBase itemWrapper, string id, bool exclusive)
        {
            _client.Tracer.Send(TracePriority.Verbose, "GetItem: {0} begin", id);

            GetResult res = GetResult.InternalError;

            // At most two attempts; only a dead selected server or a stolen item leads to the
            // second one.
            for (int i = 0; i < 2; i++) // retry the whole operation upon failure
            {
                // Check if server config changed and reconnect to new servers if necessary
                _client.RefreshState();

                Msg getReq = null;
                Msg checkReq = null;
                res = GetItemInternal(itemWrapper, id, exclusive, ref checkReq, ref getReq);

                // Both messages are recycled on every attempt, before the result is checked, so
                // none is held across a retry.
                _client.RecycleRequest(checkReq);
                _client.RecycleRequest(getReq);

                if (res != GetResult.SelectedServerDied &&
                    res != GetResult.ItemStolen)
                    break; // no retry needed

                // Runs only when another attempt follows the failure, including after the last
                // one.
                Thread.Sleep(100); // allow sockets to initialize
            }

            _client.Tracer.Send(TracePriority.Verbose, "GetItem: {0} end", id);

            // Only NoServers raises an error; other failures, including a second dead server or
            // stolen item, return silently.
            if (res == GetResult.NoServers)
                throw new Exception(Constants.ErrorMessageSessionRetrive);
        }

        public void ReleaseItem(string id, int lockCookie)
        {
            _client.Tracer.Send(TracePriority.Verbose, "ReleaseItem: {0}", id);

            // Check if server config changed and reconnect to new servers if necessary
            _client.RefreshState();

            // Try to release the item
            Msg request = _client.CreateRequest(RequestType.Release);
            // The release goes to every server that may hold the item, so no copy keeps a stale
            // lock.
            _client.AddRecp(request, SendFlag.SendToAll);
            request.DataWriter.Write(id);
            request.DataWriter.Write(lockCookie);

            // Release is a single call with no outer retry loop, unlike GetItem and SetItem.
            _client.RetrySendMsg(request);

            _client.RecycleRequest(request);
        }

        public void RemoveItem(string id, int lockCookie)
        {
            _client.Tracer.Send(TracePriority.Verbose, "RemoveItem: {0}", id);

            // Check if server config changed and reconnect to new servers if necessary
            _client.RefreshState();

            // Try to remove the item
            Msg request = _client.CreateRequest(RequestType.Remove);
            // Removal goes to every server that may hold the item, so no copy is left behind.
            _client.AddRecp(request, SendFlag.SendToAll);
            request.DataWriter.Write(id);
            request.DataWriter.Write(lockCookie);

            _client.RetrySendMsg(request);

            _client.RecycleRequest(request);
        }

        public void SetItem(string id, CommonItemWrapperBase itemWrapper, bool inStorage)
        {
            _client.Tracer.Send(TracePriority.Verbose, "SetItem: {0} begin", id);

            SetResult res = SetResult.InternalError;

            for (int i = 0; i < 2; i++) // retry the whole operation upon failure
            {
                // Check if server config changed and reconnect to new servers if necessary
                _client.RefreshState();

                Msg setReq = null;
                Msg checkReq = null;
                // The fourth argument is always true here.
                res = SetItemInternal(id, itemWrapper, inStorage, true, ref checkReq, ref setReq);
                _client.RecycleRequest(checkReq);
                _client.RecycleRequest(setReq);

                // Both the dead-servers and stolen-item results lead to one more attempt; every
                // other result ends the loop.
                if (res != SetResult.SelectedServersDied &&
                    res != SetResult.ItemStolen)
                    break; // no retry needed

                Thread.Sleep(100); // allow sockets to initialize
            }

            _client.Tracer.Send(TracePriority.Verbose, "SetItem: {0} end", id);

            // As in GetItem, only an unreachable server set is reported to the caller.
            if (res == SetResult.NoServers)
                throw new Exception(Constants.ErrorMessageSessionSet);
        }

        #endregion Local methods

        #endregion Methods
    }
}
