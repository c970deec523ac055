/*
 * Tracks one stored item's fixed id, its changeable size and the server names it exists on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace StateMirror
{
    [DebuggerDisplay("ServerStoreItemInfo = ID: {_itemId} Size: {_itemSize}")]
    public class ServerStoreItemInfo
    {
        private string _itemId;
        private int _itemSize;
        private List<string> _itemExistsOnServers;

        /// <summary>
        /// With only an id given, the size starts at 0.
        /// </summary>
        public ServerStoreItemInfo(string id) :
            this(id, 0)
        { }

        public ServerStoreItemInfo(string id, int size)
        {
            _itemId = id;
            _itemSize = size;
            _itemExistsOnServers = new List<string>();
        }

        /// <summary>
        /// Adds the server as given, without the empty or duplicate checks that AddServer applies.
        /// </summary>
        public ServerStoreItemInfo(string id, int size, string server) :
            this(id, size)
        {
            _itemExistsOnServers.Add(server);
        }

        public string Id
        {
            get { return _itemId; }
        }

        public int Size
        {
            get { return _itemSize; }
            set { _itemSize = value; }
        }

        /// <summary>
        /// Each call wraps the live list, so callers see later adds and removes but cannot edit it.
        /// </summary>
        public ReadOnlyCollection<string> ExistsOnServers
        {
            get { return new ReadOnlyCollection<string>(_itemExistsOnServers); }
        }

        public void AddServer(string server)
        {
            // Null, empty and already listed names are ignored, so each server appears once.
            if (!string.IsNullOrEmpty(server))
            {
                if (!_itemExistsOnServers.Contains(server))
                    _itemExistsOnServers.Add(server);
            }
        }

        public void RemoveServer(string server)
        {
            // Null or empty names, and names not in the list, leave it unchanged.
            if (!string.IsNullOrEmpty(server))
            {
                if (_itemExistsOnServers.Contains(server))
                    _itemExistsOnServers.Remove(server);
            }
        }
    }
}
