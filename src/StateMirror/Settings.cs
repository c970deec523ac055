/*
 * Gathers configuration names and defaults as compile-time constants in nested static classes for
 * the client, server, tracing, registry trigger, common, event log and explorer settings. Most
 * groups hold a registry key path (RootKey), the value names under it, and default numbers paired
 * by name, such as MaxLockAge with DefaultMaxLockAge. The event log group holds only event source
 * names, and the registry trigger group holds only a key path. Every field is const, so other
 * assemblies get the value built in at compile time and must be rebuilt when one changes.
 */
using System;

namespace StateMirror
{
    public static class Settings
    {
        /// <summary>
        /// Client settings.
        /// </summary>
        public static class Client
        {
            /// <summary>
            /// Registry subkey path with no hive named; the Server, Trace, Common and Explorer root
            /// keys are its siblings under the same parent key.
            /// </summary>
            public const string RootKey = @"SOFTWARE\Lansator\StateMirror\Client";
            public const string UpdateServerInfoPeriod = "UpdateServerInfoPeriod";
            public const string DefaultServers = "DefaultServers";
            public const string MaxTopConnections = "MaxTopConnections";
            public const string UpdateCacheOnGet = "UpdateCacheOnGet";
            public const string UseLocalCache = "UseLocalCache";
            public const string SkipSavingIdenticalItems = "SkipSavingIdenticalItems";
            public const string CacheCleanupPeriod = "CacheCleanupPeriod";
            public const string CacheCapacity = "CacheCapacity";
            public const string CacheMaxItemStay = "CacheMaxItemStay";
            public const string BackLogThreshold = "BackLogThreshold";
            public const string ClientHeartBeatInterval = "ClientHeartBeatInterval";
            public const string MaxLockAge = "MaxLockAge";
            /// <summary>
            /// The registry value name is ClientReconnectTimeout, not the constant's own name.
            /// </summary>
            public const string ReconnectTimeout = "ClientReconnectTimeout";
            public const string TriggerSessionEnd = "TriggerSessionEnd";
            /// <summary>
            /// The registry value name here is DefaultExpirationTimeout, the same text as the name
            /// of the int default DefaultExpirationTimeout below.
            /// </summary>
            public const string ExpirationTimeout = "DefaultExpirationTimeout";                            
            public const string UdpSpinWaitBackoffMiltiplier = "UdpSpinWaitBackoffMiltiplier";
            public const string UdpAckTimeoutMultiplier = "UdpAckTimeoutMultiplier";
            public const string CompressItems = "CompressItems";
            public const string GetMultipleRetryCount = "GetMultipleRetryCount";
            public const string GetMultipleThresholdPercent = "GetMultipleThresholdPercent";

            /// <summary>
            /// Client defaults; most pair with the value name of the same stem above, though the
            /// cache ones add Local, as in CacheCapacity with DefaultLocalCacheCapacity.
            /// </summary>
            public const int DefaultMaxLockAge = 5000;
            public const int DefaultMaxTopConnections = 2;
            public const int DefaultClientHeartBeatInterval = 3000;
            public const int DefaultUpdateServerInfoPeriod = 1000;
            public const int DefaultLocalCacheCleanupPeriod = 10000;
            public const int DefaultLocalCacheCapacity = 1024;
            public const int DefaultLocalCacheMaxItemStay = 60000;
            
            public const int DefaultBackLogThreshold = 1024;
            /// <summary>
            /// A lower bound of 10 beside the default of 1024; it has no registry value name of its
            /// own.
            /// </summary>
            public const int MinBackLogThreshold = 10;

            public const int DefaultReconnectTimeout = 10000;
                        
            public const int DefaultUdpSpinWaitBackoffMiltiplier = 16;
            public const int DefaultUdpAckTimeoutMultiplier = 8;
            
            /// <summary>
            /// Compression is held as an int rather than a bool, with 0 as the default.
            /// </summary>
            public const int DefaultCompressItems = 0;

            public const int DefaultGetMultipleRetryCount = 3;
            public const int DefaultGetMultipleThresholdPercent = 90;
            public const int DefaultExpirationTimeout = 20;
        }

        /// <summary>
        /// Server settings.
        /// </summary>
        public static class Server
        {
            public const string RootKey = @"SOFTWARE\Lansator\StateMirror\Server";
            public const string DeadClientTimeout = "DeadClientTimeout";
            public const string DeadServerTimeout = "DeadServerTimeout";
            public const string AckTimeout = "AckTimeout";
            public const string ServerHeartBeatInterval = "ServerHeartBeatInterval";

            /// <summary>
            /// Server defaults; DefaultMultipleSendTimeout has no matching value name in this
            /// class.
            /// </summary>
            public const int DefaultServerHeartBeatInterval = 1000;
            public const int DefaultDeadClientTimeout = 15000;
            public const int DefaultDeadServerTimeout = 3000;
            public const int DefaultAckTimeout = 1000;
            public const int DefaultMultipleSendTimeout = 3000;
        }

        /// <summary>
        /// Tracing settings.
        /// </summary>
        public static class Trace
        {
            public const string RootKey = @"SOFTWARE\Lansator\StateMirror\Trace";
            public const string TraceReconnectTimeout = "TraceReconnectTimeout";
            public const string TracePort = "TracePort";
            public const string TraceLoggerIP = "TraceLoggerIP";
            public const string TraceLevel = "TraceLevel";
            public const string TraceEventLogMachine = "TraceEventLogMachine";

            /// <summary>
            /// Continues the run of default ports after Common's 7125 to 7127, so a changed port
            /// must avoid all four.
            /// </summary>
            public const int DefaultTracePort = 7128;
            public const int DefaultTraceReconnectTimeout = 3000;

            public const int DefaultTraceLevel = 3;
            public const string DefaultTraceEventLogMachine = "";
        }

        /// <summary>
        /// Registry trigger settings.
        /// </summary>
        public static class RegistryTrigger
        {
            /// <summary>
            /// A subkey one level below the Common RootKey path.
            /// </summary>
            public const string RootKey = @"SOFTWARE\Lansator\StateMirror\Common\RegistryTrigger";
        }

        /// <summary>
        /// Common settings.
        /// </summary>
        public static class Common
        {
            /// <summary>
            /// 32767 equals short.MaxValue.
            /// </summary>
            public const int MaxRecipients = 32767;
            public const string RootKey = @"SOFTWARE\Lansator\StateMirror\Common";
            public const string Cli2SrvPort = "Client2ServerPort";
            public const string Srv2CliPort = "Server2ClientPort";
            public const string LocalIP = "LocalIP";
            public const string ControlPort = "ControlPort";
            public const string BroadcastIPAddress = "BroadcastIPAddress";
            public const string UdpDatagramLen = "UdpDatagramLength";
            public const string LoadMultipleBatchLength = "LoadMultipleBatchLength";

            public const int MaxUdpSequenceAttempts = 10;
            /// <summary>
            /// 255 is byte.MaxValue, the largest count an unsigned byte holds.
            /// </summary>
            public const int MaxChunks = 255;

            /// <summary>
            /// The initial sequence timeout of 10 starts well below the cap MaxUdpSequenceTimeout
            /// of 1000.
            /// </summary>
            public const int InitialUdpSequenceTimeout = 10;
            public const int MaxUdpSequenceTimeout = 1000;
            public const int MaxUdpChunkInterval = 100;            

            public const ushort ItemDataSizeLength = 4;

            /// <summary>
            /// Three consecutive default ports: 7125 client to server, 7126 server to client and
            /// 7127 control.
            /// </summary>
            public const int DefaultCli2SrvPort = 7125;
            public const int DefaultSrv2CliPort = 7126;
            public const int DefaultCtrlPort = 7127;
            public const string DefaultBroadcastAddress = "255.255.255.255";
            /// <summary>
            /// 8388608 is 8 × 1024 × 1024, 128 times the 65536-byte default on the next line.
            /// </summary>
            public const int MaxRecvBufLen = 8388608; // 8 MB
            public const int DefaultRecvBufLen = 65536; // 64 KB
            public const int MaxUdpDatagramLen = 32768;
            /// <summary>
            /// 28 bytes is a 20-byte IPv4 header without options plus the 8-byte UDP header.
            /// </summary>
            public const int IpUdpHeaderLen = 28;
            public const int DefaultUdpDatagramLen = 1500;
            public const int DefaultLoadMultipleBatchLength = 32768;

            /// <summary>
            /// As a UInt16 this can hold at most 65535 milliseconds.
            /// </summary>
            public const UInt16 LimitedFunctionalityDelay = 200; // 200 ms
            public const string LicenseFileName = "StateMirror.lic";
            public const double LicenseCheckInterval = 8;

        }

        /// <summary>
        /// Event log settings.
        /// </summary>
        public static class EventLog
        {
            /// <summary>
            /// Four distinct source names, one each for the client, server, logger and explorer.
            /// </summary>
            public const string EventSourceClient = "StateMirrorClient";
            public const string EventSourceServer = "StateMirrorService";
            public const string EventSourceLogger = "StateMirrorLoggerService";
            public const string EventSourceExplorer = "StateMirrorExplorer";
        }

        /// <summary>
        /// Explorer settings.
        /// </summary>
        public static class Explorer
        {
            public const string RootKey = @"SOFTWARE\Lansator\StateMirror\Explorer";
            /// <summary>
            /// Both known-server keys are subkeys of the Explorer RootKey path above.
            /// </summary>
            public const string KnownWebServersKey = @"SOFTWARE\Lansator\StateMirror\Explorer\KnownWebServers";
            public const string KnownStateServersKey = @"SOFTWARE\Lansator\StateMirror\Explorer\KnownStateServers";
            /// <summary>
            /// Same value names as in Server but under the Explorer RootKey; the client default is
            /// 10000 here and 15000 in Server, while the server default is 3000 in both.
            /// </summary>
            public const string DeadClientTimeout = "DeadClientTimeout";
            public const string DeadServerTimeout = "DeadServerTimeout";            
            public const string RefreshInterval = "RefreshInterval";
            public const string WindowPosition = "WindowPosition";

            public const int DefaultDeadClientTimeout = 10000;
            public const int DefaultDeadServerTimeout = 3000;
            public const int DefaultRefreshInterval = 1000;            
        }


    }
}
