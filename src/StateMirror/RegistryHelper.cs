/*
 * Reads and writes values under the LocalMachine registry hive, either locally or on another
 * machine. The remote variants first open a network connection to \\machine with the given login
 * and password through WNetAddConnection2, then open that machine's LocalMachine hive and the
 * subkey. Every caught failure is written to the Application event log. The local calls then carry
 * on (reads return the default, writes change nothing), while the remote reads and writes throw a
 * new exception with the same message. CheckRemoteRegistryAccess runs only the connect-and-open
 * steps, to report whether remote calls can work.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using System.Diagnostics;

namespace StateMirror
{
  /// <summary>Provides access to registry of different machines on the network.</summary>
  public sealed class RegistryHelper
  {
    const string _logName = "Application";
    const string _logSource = "StateMirror Core";

    const string _messageErrorReadKey = "Cannot read registry key {0}\\{1}. Reason: {2}";
    const string _messageErrorReadWriteKeyRemote = "Cannot {0} registry key {1}\\{2} on remote machine {3}. Reason: {4}";
    const string _messageErrorCheckRegistryRemote = "Cannot read registry on remote machine {0}. Reason: {1}";
    const string _messageErrorWriteKey = "Cannot write registry key {0}. Reason: {1}";

    /// <summary>
    /// Shared by all methods. WriteEventLogMessage sets its source before each entry.
    /// </summary>
    static EventLog _eventLogger = new EventLog(_logName);

    #region internal WinNet interface

    /// <summary>
    /// Managed mirror of the Win32 NETRESOURCE struct. The field order and sequential layout must
    /// match the native struct for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NETRESOURCE
    {
      public int dwScope;
      public int dwType;
      public int dwDisplayType;
      public int dwUsage;
      public string lpLocalName;
      public string lpRemoteName;
      public string lpComment;
      public string lpProvider;
    }

    /// <summary>
    /// Returns zero on success and a Win32 error code otherwise. Callers here treat any nonzero
    /// result as failure.
    /// </summary>
    [DllImport("mpr.dll")]
    private static extern int WNetAddConnection2([MarshalAs(UnmanagedType.Struct)] ref NETRESOURCE lpNetResource,
    string lpPassword,
    string lpUserName,
    int dwFlags);

    [DllImport("mpr.dll")]
    private static extern int WNetCancelConnection2(string lpName,
      int dwFlags,
      bool fForce);
    #endregion

    /// <summary>
    /// The class has only static members, and the private constructor prevents instances.
    /// </summary>
    private RegistryHelper()
    {
    }

    static private void WriteEventLogMessage(string message)
    {
      _eventLogger.Source = _logSource;
      _eventLogger.WriteEntry(message);
    }

    /// <summary>retrieve a value from the registry</summary>
    static public object GetValue(string rootKeyName, string name, object defaultValue)
    {
      // The default is returned if the key is missing, if the value is missing, or if opening
      // fails.
      object ret = defaultValue;
      RegistryKey subKey = null;

      try
      {
        subKey = Registry.LocalMachine.OpenSubKey(rootKeyName);
        if (subKey != null)
          ret = subKey.GetValue(name, defaultValue);
      }
      catch (Exception e)
      {
        // Errors are logged, not thrown, so callers cannot tell a failure from a missing value.
        WriteEventLogMessage(String.Format(_messageErrorReadKey, rootKeyName, name, e.Message));
      }
      finally
      {
        if (subKey != null)
        {
          subKey.Close();
        }
      }
      return ret;
    }

    /// <summary>retrieve a value from the registry from the remote machine</summary>
    static public object GetValue(string rootKeyName, string name, object defaultValue,
      string machineName, string remoteLogin, string remotePassword)
    {
      NETRESOURCE net;
      net = new NETRESOURCE();
      net.lpLocalName = null;
      net.lpProvider = null;
      net.dwType = 0;
      // UNC form of the machine name. Only the remote name is filled in, so no local device is
      // mapped.
      net.lpRemoteName = @"\\" + machineName;
      object ret = defaultValue;

      RegistryKey baseKey = null;
      RegistryKey subKey = null;
      int res = 0;
      try
      {
        res = WNetAddConnection2(ref net, remotePassword, remoteLogin, 0);
        // Thrown inside the try block so that the catch logs it and rewraps it with the machine
        // and key names.
        if (res != 0)
          throw new Exception("Cannot connect to remote machine.");

        baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machineName);
        subKey = baseKey.OpenSubKey(rootKeyName);

        if (subKey != null)
          ret = subKey.GetValue(name, defaultValue);
      }
      catch (Exception e)
      {
        string msg;
        msg = String.Format(_messageErrorReadWriteKeyRemote, "read", rootKeyName, name, machineName, e.Message);
        WriteEventLogMessage(msg);
        // The new exception carries only the message text; the caught exception is not attached as
        // its inner exception.
        throw new Exception(msg);
      }
      finally
      {
        if (subKey != null)
        {
          subKey.Close();
        }
        if (baseKey != null)
          baseKey.Close();
      }

      return ret;
    }

    /// <summary>Set a value in the LocalMachine registry</summary>
    static public void SetValue(string rootKeyName, string name, object val)
    {
      RegistryKey subKey = null;
      try
      {
        // If the key does not exist, the call does nothing and writes no log entry.
        subKey = Registry.LocalMachine.OpenSubKey(rootKeyName, true); // we're after permission to write
        if (subKey != null)
          subKey.SetValue(name, val);
      }
      catch (Exception e)
      {
        // Write errors are logged only, so callers get no signal that the value was not stored.
        WriteEventLogMessage(String.Format(_messageErrorWriteKey, rootKeyName, e.Message));
      }
      finally
      {
        if (subKey != null)
        {
          subKey.Close();
        }
      }
    }

    /// <summary>Set a value in the remote machine over the network.</summary>
    static public void SetValue(string rootKeyName, string name, object val,
      string machineName, string remoteLogin, string remotePassword)
    {
      RegistryKey baseKey = null;
      RegistryKey subKey = null;
      NETRESOURCE net;
      net = new NETRESOURCE();
      net.lpLocalName = null;
      net.lpProvider = null;
      net.dwType = 0;
      net.lpRemoteName = @"\\" + machineName;
      int res = 0;
      try
      {
        res = WNetAddConnection2(ref net, remotePassword, remoteLogin, 0);
        if (res != 0)
          throw new Exception("Cannot connect to remote machine.");

        baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machineName);
        // A missing subkey is not created; the write is skipped without any error.
        subKey = baseKey.OpenSubKey(rootKeyName, true); // we're after permission to write

        if (subKey != null)
          subKey.SetValue(name, val);
      }
      catch (Exception e)
      {
        string msg;
        msg = String.Format(_messageErrorReadWriteKeyRemote, "write", rootKeyName, name, machineName, e.Message);
        WriteEventLogMessage(msg);
        throw new Exception(msg);
      }
      finally
      {
        if (subKey != null)
        {
          subKey.Close();
        }
        if (baseKey != null)
          baseKey.Close();
      }

    }

    /// <summary>Check the remote machine if it is accessible.</summary>
    static public bool CheckRemoteRegistryAccess(string machineName, string remoteLogin, string remotePassword)
    {
      NETRESOURCE net;
      net = new NETRESOURCE();
      net.lpLocalName = null;
      net.lpProvider = null;
      net.dwType = 0;
      net.lpRemoteName = @"\\" + machineName;
      bool ret = false;
      RegistryKey subKey = null;
      int res = -1;
      try
      {
        res = WNetAddConnection2(ref net, remotePassword, remoteLogin, 0);
        // A failed connection returns false without a log entry; the finally block still runs.
        if (res != 0)
          return ret;
        // Only the base key is opened and no subkey is read, so true does not prove that any
        // particular key is readable.
        subKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machineName);
        ret = true;
      }
      catch (Exception e)
      {
        WriteEventLogMessage(String.Format(_messageErrorCheckRegistryRemote, machineName, e.Message));
      }
      finally
      {
        if (subKey != null)
        {
          subKey.Close();
        }
      }
      return ret;
    }
  }
}
