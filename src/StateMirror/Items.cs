/*
 * Defines the binary records for stored session items, plus two small concurrency helpers.
 * ItemHeader is written in front of an item with its CRC first, so FixCrc can patch the CRC once
 * the payload is known. ItemManifest is the reply record, and FillFromHeader can fill it from a
 * header. RWLock admits many readers or one writer, with all waiters parked on a single auto-reset
 * event. ObjectPool keeps reusable objects in a list, hands out the oldest first, and trims itself
 * when it stops growing.
 */
#region Using directives

using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

#endregion

//
// StateMirror virtual application object storage platform.
// Primary goal: fast access to application session state objects.
//

namespace StateMirror
{
  public class ItemHeader
  {
    /// <summary>
    /// Offset of the CRC within a serialized header. Serialize writes _crc first, which is what
    /// keeps this zero correct.
    /// </summary>
    private const int CrcOffset = 0;

    ulong _crc;
    bool _locked;
    bool _isInitialized;
    int _lockCookie;
    int _lockTick;
    int _accessTick;
    uint _timeout;
    bool _isCompressed;

    public ItemHeader()
    {
    }

    public ItemHeader(int lockCookie, uint timeout, bool isInitialized, bool isCompressed)
    {
      LockCookie = lockCookie;
      Timeout = timeout;
      IsInitialized = isInitialized;
      IsCompressed = isCompressed;
    }

    /// <summary>
    /// Overwrites the eight-byte CRC of a header already written at hdrPos, then restores the
    /// stream position so later writes continue where they left off. The base stream must be
    /// seekable, and hdrPos must be the position at which Serialize began writing the header.
    /// </summary>
    public static void FixCrc(BinaryWriter w, int hdrPos, UInt64 crc)
    {
      long currPos = w.BaseStream.Position;
      w.BaseStream.Position = hdrPos + CrcOffset;
      w.Write(crc);
      w.BaseStream.Position = currPos;
    }

    public UInt64 Crc
    {
      get { return _crc; }
      set { _crc = value; }
    }

    public bool Locked
    {
      get { return _locked; }
      set { _locked = value; }
    }

    public int LockCookie
    {
      get { return _lockCookie; }
      set { _lockCookie = value; }
    }

    public bool IsInitialized
    {
      get { return _isInitialized; }
      set { _isInitialized = value; }
    }

    public int LockTick
    {
      get { return _lockTick; }
      set { _lockTick = value; }
    }

    public int AccessTick
    {
      get { return _accessTick; }
      set { _accessTick = value; }
    }

    public uint Timeout
    {
      get { return _timeout; }
      set { _timeout = value; }
    }

    public bool IsCompressed
    {
      get { return _isCompressed; }
      set { _isCompressed = value; }
    }


    /// <summary>
    /// Fixed 27-byte layout: CRC (8), locked and initialized flags (1 each), lock cookie, lock
    /// tick, access tick and timeout (4 each), compressed flag (1). Deserialize reads the same
    /// order, so changing either side alone breaks stored items.
    /// </summary>
    public static void Serialize(ItemHeader ih, BinaryWriter w)
    {
      w.Write(ih._crc);
      w.Write(ih._locked);
      w.Write(ih._isInitialized);
      w.Write(ih._lockCookie);
      w.Write(ih._lockTick);
      w.Write(ih._accessTick);
      w.Write(ih._timeout);
      w.Write(ih._isCompressed);
    }

    public static ItemHeader Deserialize(BinaryReader r)
    {
      ItemHeader ih = new ItemHeader();
      ih._crc = r.ReadUInt64();
      ih._locked = r.ReadBoolean();
      ih._isInitialized = r.ReadBoolean();
      ih._lockCookie = r.ReadInt32();
      ih._lockTick = r.ReadInt32();
      ih._accessTick = r.ReadInt32();
      ih._timeout = r.ReadUInt32();
      ih._isCompressed = r.ReadBoolean();
      return ih;
    }

  }

  /// <summary>Manifest for an item received from the server</summary>
  public sealed class ItemManifest
  {
    /// <summary>
    /// Byte count of the fields Serialize writes: 1+1+4+4+4+8+1+1+2+1 = 27. Keep it in step with
    /// any change to the field list.
    /// </summary>
    public const int ManifestLength = 27;

    public bool Present;
    public bool AlreadyLocked;
    public uint Age;
    public int ExistingLockCookie;
    public uint LockAge;
    public ulong Crc;
    /// <summary>
    /// Defaults to true, so a manifest that is filled from a header and not otherwise changed
    /// reports that items are accepted.
    /// </summary>
    public bool ServerAcceptsItems = true;
    public bool IsInitialized;
    public ushort LoadLevel;
    public bool IsCompressed;

    public static ItemManifest Deserialize(BinaryReader r)
    {
      ItemManifest mft = new ItemManifest();
      mft.Present = r.ReadBoolean();
      mft.AlreadyLocked = r.ReadBoolean();
      mft.Age = r.ReadUInt32();
      mft.ExistingLockCookie = r.ReadInt32();
      mft.LockAge = r.ReadUInt32();
      mft.Crc = r.ReadUInt64();
      mft.ServerAcceptsItems = r.ReadBoolean();
      mft.IsInitialized = r.ReadBoolean();
      mft.LoadLevel = r.ReadUInt16();
      mft.IsCompressed = r.ReadBoolean();
      return mft;
    }

    public static void Serialize(ItemManifest mft, BinaryWriter w)
    {
      w.Write(mft.Present);
      w.Write(mft.AlreadyLocked);
      w.Write(mft.Age);
      w.Write(mft.ExistingLockCookie);
      w.Write(mft.LockAge);
      w.Write(mft.Crc);
      w.Write(mft.ServerAcceptsItems);
      w.Write(mft.IsInitialized);
      w.Write(mft.LoadLevel);
      w.Write(mft.IsCompressed);
    }

    /// <summary>Fill the manifest from an item header</summary>
    public void FillFromHeader(ItemHeader itemHeader)
    {
      Present = true;
      // Age is counted from the item's last access tick, using the elapsed value
      // TickSpan.ElapsedFrom returns.
      Age = TickSpan.ElapsedFrom(itemHeader.AccessTick);
      AlreadyLocked = itemHeader.Locked;
      Crc = itemHeader.Crc;
      ExistingLockCookie = itemHeader.LockCookie;
      IsInitialized = itemHeader.IsInitialized;
      IsCompressed = itemHeader.IsCompressed;
      // LockAge is set only for a locked item; otherwise it keeps its prior value, which is zero
      // on a new manifest. ServerAcceptsItems and LoadLevel are not touched here.
      if (AlreadyLocked)
        LockAge = TickSpan.ElapsedFrom(itemHeader.LockTick);
    }
  }

  /// <summary>Simple reader/writer lock</summary>
  public class RWLock
  {
    /// <summary>
    /// Zero when free. While readers hold the lock it counts them; while a writer holds it, it is
    /// 345.
    /// </summary>
    int _status;
    /// <summary>
    /// Starts signaled so the first waiter does not block. Each unlock signals it once, waking one
    /// waiter, which then rechecks its loop condition.
    /// </summary>
    AutoResetEvent _evt = new AutoResetEvent(true);

    public RWLock()
    {
    }

    /// <summary>Try to reader-lock and wait if necessary</summary>
    public void RLock()
    {
      // The monitor lets only one thread at a time wait for the state to change, so waiting
      // readers and writers queue behind whichever thread is inside.
      lock (this)
      {
        while (_status == 345)
        {
          _evt.WaitOne();
        }
        Interlocked.Increment(ref _status);
      }
    }

    /// <summary>Unlock after successful reader-lock</summary>
    public void RUnlock()
    {
      // Leaving a read needs no monitor: the count drops atomically, then one waiting thread is
      // woken to recheck.
      Interlocked.Decrement(ref _status);
      _evt.Set();
    }

    /// <summary>Try to writer-lock and wait if necessary</summary>
    public void WLock()
    {
      lock (this)
      {
        // A writer waits until no reader and no writer holds the lock.
        while (_status != 0)
        {
          _evt.WaitOne();
        }
        _status = 345;
      }
    }

    /// <summary>Unlock after successful writer-lock</summary>
    public void WUnlock()
    {
      _status = 0;
      _evt.Set();
    }
  }

  /// <summary>Pool of objects </summary>
  public abstract class ObjectPool : IDisposable
  {
    protected ArrayList _objects;
    protected int _checkVolumeCounter;
    protected int _lastVolume;

    public ObjectPool()
    {
      _objects = new ArrayList();
    }

    /// <summary>
    /// Disposes each pooled object that implements IDisposable, then empties the list. StoreObject
    /// still works afterwards.
    /// </summary>
    public void Dispose()
    {
      lock (this)
      {
        foreach (object o in _objects)
        {
          IDisposable iD = o as IDisposable;
          if (iD != null)
            iD.Dispose();
        }
        _objects.Clear();
      }
    }

    /// <summary>Store an object in the pool</summary>
    public void StoreObject(Object o)
    {
      lock (this)
      {
        // Every 100th store is a trim check, and stores of null count towards it too. If the pool
        // did not grow since the last check, the oldest quarter is disposed and removed: with 40
        // objects and 45 at the previous check, the 10 oldest go.
        ++_checkVolumeCounter;
        if (_checkVolumeCounter % 100 == 0)
        {
          if (_objects.Count <= _lastVolume)
          {
            int itemsToRemove = _objects.Count / 4;
            if (itemsToRemove < _objects.Count && itemsToRemove > 0)
            {
              for (int i = 0; i < itemsToRemove; i++)
              {
                IDisposable iD = (IDisposable)_objects[i];
                iD.Dispose();
              }
              _objects.RemoveRange(0, itemsToRemove);
            }
          }
          // Recorded after any trim, so the next check compares against the trimmed size.
          _lastVolume = _objects.Count;
        }

        if (o != null)
          _objects.Add(o);
      }
    }

    /// <summary>Retrieve an object from the pool</summary>
    protected Object GetObject()
    {
      Object o = null;
      lock (this)
      {
        // Takes from the front, the longest-stored object. Returns null when the pool is empty, so
        // callers must then create an object themselves.
        if (_objects.Count != 0)
        {
          o = _objects[0];
          _objects.RemoveAt(0);
        }
      }
      return o;
    }

  }
}
