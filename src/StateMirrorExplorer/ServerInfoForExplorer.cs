/*
 * Adds a last-updated time and a dirty flag, which starts true, to ServerInfo; CopyFrom delegates
 * to the base copy and leaves both of these unchanged.
 */
namespace StateMirror
{
	using System;

	public class ServerInfoForExplorer : ServerInfo
	{
		public new void CopyFrom(ServerInfoForExplorer o)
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
