/*
 * Extends ServerInfo with a settable LastHeartBeat integer.
 */
namespace StateMirror
{
	public class ServerInfoForServer : ServerInfo
	{
		public int LastHeartBeat { get { return _lastHeartBeat; } set { _lastHeartBeat = value; } }

		private int _lastHeartBeat;
	}
}
