/*
 * Extends a list of ServerStoreItemInfo entries with lookup by item Id and bulk removal. Each
 * search wraps the Id in a small predicate object whose Match method is passed to List's Find or
 * FindAll, comparing Ids by ordinal string equality.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace StateMirror
{
    public class ServerStoreItemInfoCollection:List<ServerStoreItemInfo>
    {
        private sealed class SearchByIdPredicate
        {
            private string _itemId;
            public SearchByIdPredicate(string id)
            {
                _itemId = id;
            }

            public bool Match(ServerStoreItemInfo info)
            {
                return _itemId == info.Id;
            }
        }

        public ServerStoreItemInfo FindByItemID(string id)
        {
            SearchByIdPredicate predicate = new SearchByIdPredicate(id);
            // Find returns the first match in list order, or null when none matches.
            return base.Find(predicate.Match);
        }


        public ReadOnlyCollection<ServerStoreItemInfo> FindAllByItemID(string id)
        {
            SearchByIdPredicate predicate = new SearchByIdPredicate(id);
            // The wrapper shows the new list FindAll built, so later changes here never appear in
            // it; empty when nothing matches.
            return new ReadOnlyCollection<ServerStoreItemInfo>(base.FindAll(predicate.Match));
        }

        public void RemoveList(List<ServerStoreItemInfo> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Remove drops only the first equal entry per item and skips items absent.
                this.Remove(items[i]);
            }
        }
    }
}
