/*
 * Adds a last-updated time and a dirty flag, which starts true, to ClientInfo. CopyFrom copies
 * only what the base copies and leaves these two unchanged.
 */
namespace StateMirror
{
	using System;

	public class ClientInfoForExplorer : ClientInfo
	{
		public void CopyFrom(ClientInfoForExplorer o)
		{
			base.CopyFrom(o);
		}

		public DateTime LastUpdated
		{
			get {return _lastUpdated;}
			set {_lastUpdated = value;}
		}

		public bool IsDirty
		{
			get {return _isDirty;}
			set {_isDirty = value;}
		}

		private DateTime _lastUpdated;
		private bool _isDirty = true;
	}
}
