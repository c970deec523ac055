/*
 * Bundles an item's string id, header and data bytes; the id is fixed at construction while header
 * and data can be replaced.
 */
using System;

namespace StateMirror
{
	internal class StoreItem
	{
		public StoreItem(string id, ItemHeader itemHeader, byte[] data)
		{
			_itemId = id;
			_itemHeader = itemHeader;
			_itemData = data;
			// Records creation as the latest access, using Environment.TickCount milliseconds.
			_itemHeader.AccessTick = Environment.TickCount;
		}

		public string Id { get { return _itemId; } }
		public byte[] Data { get { return _itemData; } set { _itemData = value; } }
		public ItemHeader Header { get { return _itemHeader; } set { _itemHeader = value; } }

		private string _itemId;
		private ItemHeader _itemHeader;
		private byte[] _itemData;
	}
}
