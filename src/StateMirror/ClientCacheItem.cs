/*
 * Pairs an untyped cached object with a string id and a header that is created with the item and
 * cannot be replaced.
 */
using System;

namespace StateMirror
{
	public class ClientCacheItem
	{
		/// <summary>
		/// Starts empty rather than null, so Id reads as an empty string until it is set.
		/// </summary>
		private string _id = String.Empty;

		private ItemHeader _header;

		private object _object;

		public string Id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}
		public ClientCacheItem()
		{
			_header = new ItemHeader();
		}

		public ItemHeader Header {
			get {
				return _header;
			}
		}

		public object Object {
			get
			{
				return _object;
			}
			set
			{
				_object = value;
			}
		}
	}
}
