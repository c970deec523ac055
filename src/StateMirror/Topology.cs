/*
 * Describes clients and servers and their connection endpoints for the network protocol. Each
 * record has static Serialize and Deserialize methods that write and read the same field order
 * through BinaryWriter and BinaryReader. ClientInfo and ServerInfo nest their connection records:
 * they write a count and then each entry, and on reading they rebuild a Hashtable keyed by
 * address-and-port text. ServerInfo extends the client-visible server record, and its serialized
 * form is the base record followed by its own fields. IPUtils builds those keys and a compact
 * address hash, and GenericCollection is a Hashtable-backed base that acts as its own enumerator.
 */
#region Using directives

using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

#endregion

//
// StateMirror virtual application object storage platform.
// Primary goal: fast access to application session state objects.
//

namespace StateMirror
{
  /// <summary>Contains connection information about a client</summary>
  public class ClientConnectionInfo
  {
    /// <summary>
    /// Raw address bytes. They are length-prefixed with one byte when serialized, so at most 255
    /// bytes fit.
    /// </summary>
    public byte[] _ipBytes;
    public ushort _port;
    /// <summary>
    /// Bit set of ClientConnectionFlags values. The constructor sets the Top and AcceptsItems bits,
    /// and the properties test them.
    /// </summary>
    byte _clientConnFlags;

    public ClientConnectionInfo()
    {
    }

    public ClientConnectionInfo(byte[] ipBytes, ushort port, bool acceptsItems, bool isTop)
    {
      _ipBytes = ipBytes;
      _port = port;
      if (isTop)
        _clientConnFlags |= (byte)ClientConnectionFlags.Top;
      if (acceptsItems)
        _clientConnFlags |= (byte)ClientConnectionFlags.AcceptsItems;
    }

    public bool Top
    {
      get { return (_clientConnFlags & (byte)ClientConnectionFlags.Top) != 0; }
    }

    /// <summary>Indicates if the connection takes items</summary>
    public bool AcceptsItems
    {
      get { return (_clientConnFlags & (byte)ClientConnectionFlags.AcceptsItems) != 0; }
    }

    /// <summary>
    /// Layout: address length byte, address bytes, port (2), flags byte. _ipBytes must be set, or
    /// reading its Length throws.
    /// </summary>
    public static void Serialize(ClientConnectionInfo o, BinaryWriter w)
    {
      w.Write((byte)o._ipBytes.Length);
      foreach (byte b in o._ipBytes)
        w.Write(b);
      w.Write(o._port);
      w.Write(o._clientConnFlags);
    }

    public static ClientConnectionInfo Deserialize(BinaryReader r)
    {
      ClientConnectionInfo ci = new ClientConnectionInfo();
      Deserialize(ci, r);
      return ci;
    }

    /// <summary>
    /// Reads the length byte first and allocates that many bytes; a length of zero yields an empty
    /// address.
    /// </summary>
    protected static void Deserialize(ClientConnectionInfo o, BinaryReader r)
    {
      o._ipBytes = new byte[r.ReadByte()];
      for (int i = 0; i < o._ipBytes.Length; i++)
      {
        o._ipBytes[i] = r.ReadByte();
      }
      o._port = r.ReadUInt16();
      o._clientConnFlags = r.ReadByte();
    }
  }

  /// <summary>Contains information about a client instance</summary>
  public class ClientInfo
  {
    protected String _clientId;
    protected long _creationTime;
    protected uint _itemsInCache;
    protected ushort _reqBackLog;

    /// <summary>Copy a source object over this one</summary>
    public void CopyFrom(ClientInfo sourceObj)
    {
      _clientId = sourceObj._clientId;
      _creationTime = sourceObj._creationTime;
      _itemsInCache = sourceObj._itemsInCache;
      _reqBackLog = sourceObj._reqBackLog;
      // Assigns the reference, so both objects then share one connection table, and a change
      // through either shows in both.
      _connInfos = sourceObj._connInfos;
    }

    protected Hashtable _connInfos = new Hashtable();

    public ClientInfo()
    {
    }

    public uint ItemsInCache
    {
      get { return _itemsInCache; }
    }

    public ushort ReqBackLog
    {
      get { return _reqBackLog; }
    }

    public long CreationTime
    {
      get { return _creationTime; }
    }

    public ClientInfo(String clientId, long creationTime, uint itemsInCache, ushort reqBackLog)
    {
      _clientId = clientId;
      _creationTime = creationTime;
      _itemsInCache = itemsInCache;
      _reqBackLog = reqBackLog;
    }

    /// <summary>Client instance ID</summary>
    public String ClientId
    {
      get { return _clientId; }
    }

    public Hashtable Connections
    {
      get { return _connInfos; }
    }

    public static void Serialize(ClientInfo o, BinaryWriter w)
    {
      w.Write(o._clientId);
      w.Write(o._creationTime);
      w.Write(o._itemsInCache);
      w.Write(o._reqBackLog);
      // The count goes first as a uint so Deserialize knows how many entries to read. The
      // Hashtable keys are not written; they are rebuilt on reading.
      w.Write((uint)o._connInfos.Count);
      foreach (ClientConnectionInfo conn in o._connInfos.Values)
      {
        ClientConnectionInfo.Serialize(conn, w);
      }
    }

    public static ClientInfo Deserialize(BinaryReader r)
    {
      ClientInfo csi = new ClientInfo();
      Deserialize(csi, r);
      return csi;
    }

    public static void Deserialize(ClientInfo o, BinaryReader r)
    {
      o._clientId = r.ReadString();
      o._creationTime = r.ReadInt64();
      o._itemsInCache = r.ReadUInt32();
      o._reqBackLog = r.ReadUInt16();

      // Existing entries are dropped first, so deserializing into a reused object does not mix in
      // old connections.
      o._connInfos.Clear();
      uint connCount = r.ReadUInt32();
      for (int i = 0; i < connCount; i++)
      {
        ClientConnectionInfo ci = ClientConnectionInfo.Deserialize(r);
        o._connInfos.Add(IPUtils.IPAddressWithValue(ci._ipBytes, ":", ci._port), ci);
      }
    }

  }

  /// <summary>Contains connection information about a server</summary>
  public class ServerConnectionInfo
  {
    public byte[] _ipBytes;
    public int _minConnected;
    public ushort _port;

    public ServerConnectionInfo()
    {
    }

    public ServerConnectionInfo(byte[] ipBytes, ushort port, int minConnected)
    {
      _ipBytes = ipBytes;
      _port = port;
      _minConnected = minConnected;
    }

    /// <summary>
    /// Uses only the first four address bytes and throws IndexOutOfRangeException if there are
    /// fewer, so it fits four-byte addresses only.
    /// </summary>
    public String IPAddressWithPort()
    {
      return String.Format("{0}.{1}.{2}.{3}:{4}",
        _ipBytes[0], _ipBytes[1], _ipBytes[2], _ipBytes[3], _port);
    }

    public static void Serialize(ServerConnectionInfo o, BinaryWriter w)
    {
      w.Write((byte)o._ipBytes.Length);
      foreach (byte b in o._ipBytes)
        w.Write(b);
      w.Write(o._port);
      // _minConnected is written as a full Int32, where the client record ends with a single flags
      // byte.
      w.Write(o._minConnected);
    }

    public static ServerConnectionInfo Deserialize(BinaryReader r)
    {
      ServerConnectionInfo ci = new ServerConnectionInfo();
      Deserialize(ci, r);
      return ci;
    }

    protected static void Deserialize(ServerConnectionInfo o, BinaryReader r)
    {
      o._ipBytes = new byte[r.ReadByte()];
      for (int i = 0; i < o._ipBytes.Length; i++)
      {
        o._ipBytes[i] = r.ReadByte();
      }
      o._port = r.ReadUInt16();
      o._minConnected = r.ReadInt32();
    }
  }

  /// <summary>Contains information about a server</summary>
  public class ServerInfoForClient
  {
    protected byte _versionHigh;
    protected byte _versionLow;
    protected ushort _loadLevel;
    protected String _ipAddress;
    protected bool _acceptsItems;

    public ServerInfoForClient(ServerInfoForClient sourceSi)
    {
      _versionHigh = sourceSi._versionHigh;
      _versionLow = sourceSi._versionLow;
      _loadLevel = sourceSi._loadLevel;
      _ipAddress = sourceSi._ipAddress;
      _acceptsItems = sourceSi._acceptsItems;
    }

    public ServerInfoForClient(byte versionHigh, byte versionLow, String ipAddress, ushort loadLevel, bool acceptsItems)
    {
      _versionHigh = versionHigh;
      _versionLow = versionLow;
      _loadLevel = loadLevel;
      _ipAddress = ipAddress;
      _acceptsItems = acceptsItems;
    }

    /// <summary>
    /// Stamps the current protocol version. Deserialize then overwrites it with whatever the peer
    /// sent.
    /// </summary>
    public ServerInfoForClient()
    {
      _versionHigh = (byte)CurrentProtocolVersion.High;
      _versionLow = (byte)CurrentProtocolVersion.Low;
    }

    public bool IsCurrentVersion()
    {
      // Both bytes must match exactly, so a peer that differs only in the low byte also fails.
      return _versionHigh == (byte)CurrentProtocolVersion.High && _versionLow == (byte)CurrentProtocolVersion.Low;
    }

    /// <summary>Version low byte</summary>
    public byte VersionLow
    {
      get { return _versionLow; }
    }

    /// <summary>Version high byte</summary>
    public byte VersionHigh
    {
      get { return _versionHigh; }
    }

    /// <summary>Load level</summary>
    public ushort LoadLevel
    {
      get { return _loadLevel; }
      set { _loadLevel = value; }
    }

    /// <summary>IP address</summary>
    public String IPAddress
    {
      get { return _ipAddress; }
    }

    /// <summary>Indicates if the server takes items</summary>
    public bool AcceptsItems
    {
      get { return _acceptsItems; }
      set { _acceptsItems = value; }
    }

    /// <summary>
    /// After the two version bytes, the address goes out as a length-prefixed string, followed by
    /// the load level (2) and the accepts flag (1).
    /// </summary>
    public static void Serialize(ServerInfoForClient si, BinaryWriter w)
    {
      w.Write(si._versionHigh);
      w.Write(si._versionLow);
      w.Write(si._ipAddress);
      w.Write(si._loadLevel);
      w.Write(si._acceptsItems);
    }

    public static ServerInfoForClient Deserialize(BinaryReader r)
    {
      ServerInfoForClient msi = new ServerInfoForClient();
      Deserialize(msi, r);
      return msi;
    }

    public static void Deserialize(ServerInfoForClient si, BinaryReader r)
    {
      si._versionHigh = r.ReadByte();
      si._versionLow = r.ReadByte();
      si._ipAddress = r.ReadString();
      si._loadLevel = r.ReadUInt16();
      si._acceptsItems = r.ReadBoolean();
    }
  }

  /// <summary>Contains information about a server</summary>
  public class ServerInfo : ServerInfoForClient
  {
    uint _itemsInStore;
    uint _kbAllocated;

    protected Hashtable _connInfos = new Hashtable();

    public ServerInfo(byte versionHigh, byte versionLow, String ipAddress, ushort loadLevel, uint kbAllocated,
      bool acceptsItems, uint itemsInStore)
      :
      base(versionHigh, versionLow, ipAddress, loadLevel, acceptsItems)
    {
      _itemsInStore = itemsInStore;
      _kbAllocated = kbAllocated;
    }

    public ServerInfo()
    {
    }

    public Hashtable Connections
    {
      get { return _connInfos; }
    }

    public uint ItemsInStore
    {
      get { return _itemsInStore; }
    }

    public uint KbAllocated
    {
      get { return _kbAllocated; }
    }

    /// <summary>Copy a source object over this one</summary>
    public void CopyFrom(ServerInfo o)
    {
      // Version and address are left unchanged; only the figures that change are copied. The
      // connection table is shared by reference, as in ClientInfo.CopyFrom.
      _loadLevel = o.LoadLevel;
      _itemsInStore = o._itemsInStore;
      _kbAllocated = o._kbAllocated;
      _acceptsItems = o.AcceptsItems;
      _connInfos = o._connInfos;
    }

    public static void Serialize(ServerInfo o, BinaryWriter w)
    {
      // Base fields come first, matching Deserialize, which calls the base reader before reading
      // this class's own fields.
      ServerInfoForClient.Serialize(o, w);
      w.Write(o._itemsInStore);
      w.Write(o._kbAllocated);
      w.Write((uint)o._connInfos.Count);
      foreach (ServerConnectionInfo conn in o._connInfos.Values)
      {
        ServerConnectionInfo.Serialize(conn, w);
      }
    }

    public static ServerInfo Deserialize(BinaryReader r)
    {
      ServerInfo msi = new ServerInfo();
      Deserialize(msi, r);
      return msi;
    }

    public static void Deserialize(ServerInfo o, BinaryReader r)
    {
      ServerInfoForClient.Deserialize(o, r);
      o._itemsInStore = r.ReadUInt32();
      o._kbAllocated = r.ReadUInt32();
      o._connInfos.Clear();
      uint connCount = r.ReadUInt32();
      for (int i = 0; i < connCount; i++)
      {
        ServerConnectionInfo ci = ServerConnectionInfo.Deserialize(r);
        // Keyed by IPAddressWithPort, so a duplicate address and port makes Add throw
        // ArgumentException.
        o._connInfos.Add(ci.IPAddressWithPort(), ci);
      }
    }

  }

  public static class IPUtils
  {
    public static String IPAddressWithValue(byte[] ipBytes, String delimiter, int val)
    {
      StringBuilder sb = new StringBuilder(64);
      foreach (byte b in ipBytes)
      {
        sb.Append(b.ToString());
        sb.Append('.');
      }
      sb.Remove(sb.Length - 1, 1);
      sb.Append(delimiter);
      sb.Append(val.ToString());
      return sb.ToString();
    }

    /// <summary>
    /// Puts the last two address bytes in the top 16 bits and adds the port: {192,168,1,20} with
    /// port 80 gives (1&lt;&lt;24)+(20&lt;&lt;16)+80 = 18088016. A second-to-last byte of 128 or
    /// more gives a negative result, because the sum is unchecked. A null array or one with fewer
    /// than two bytes gives 0.
    /// </summary>
    public static int GetAddressHash(byte[] addressBytes, ushort port)
    {
      if (addressBytes == null || addressBytes.Length < 2)
        return 0;
      return (addressBytes[addressBytes.Length - 2] << 24) + (addressBytes[addressBytes.Length - 1] << 16) + port;
    }

  }

  public abstract class GenericCollection : IEnumerator, IEnumerable
  {
    /// <summary>
    /// Holds the values under whatever keys a subclass's Add chooses; Count and Clear act on this
    /// table directly.
    /// </summary>
    protected Hashtable _objects;
    protected IEnumerator _iEnum;

    public abstract int Add(Object o);

    public GenericCollection()
    {
      _objects = new Hashtable();
      // A single enumerator is shared. Reset and every GetEnumerator call take it anew, so it sees
      // the items added since.
      _iEnum = _objects.Values.GetEnumerator();
    }

    /// <summary>
    /// Forwards to the shared enumerator. After adding items, call Reset or GetEnumerator first,
    /// since an enumerator taken before a change to the Hashtable throws InvalidOperationException.
    /// </summary>
    public bool MoveNext()
    {
      return _iEnum.MoveNext();
    }

    public void Reset()
    {
      _iEnum = _objects.Values.GetEnumerator();
    }

    public Object Current
    {
      get { return _iEnum.Current; }
    }

    /// <summary>
    /// Returns the shared enumerator after a reset, so two loops over the same collection at the
    /// same time, such as nested foreach loops, disturb each other.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
      Reset();
      return _iEnum;
    }

    public int Count
    {
      get { return _objects.Count; }
    }

    /// <summary>
    /// Clears the table but not the enumerator. An enumerator taken before this call throws
    /// InvalidOperationException on its next MoveNext.
    /// </summary>
    public void Clear()
    {
      _objects.Clear();
    }

  }

}
