namespace StateMirror
{
    internal static class Constants
    {
        /// <summary>
        /// Every message ends with the same sentence as NoServers, so a change to that wording has
        /// to be made in each text by hand.
        /// </summary>
        public const string ErrorMessageSessionRetrive = "Could not retrieve session state. Please ensure that at least one of the default StateMirror servers is available.";
        public const string ErrorMessageSessionSet = "Could not save session state info to StateMirror servers. Please ensure that at least one of the default StateMirror servers is available.";
        public const string ErrorMessageCacheNoServers = "Could not retrieve cache state. Please ensure that at least one of the default StateMirror servers is available.";
        public const string ErrorMessageCacheSet = "Could not save cache item to StateMirror servers. Please ensure that at least one of the default StateMirror servers is available.";
        public const string ErrorMessageCacheGet = "Could not get cache item from StateMirror servers. Please ensure that at least one of the default StateMirror servers is available.";

        /// <summary>
        /// Private and not used by any other text here, so it cannot be reused outside this class.
        /// </summary>
        // Registry key and value names, as Settings holds them.
        public const string CommonRegKey = Settings.Common.RootKey;
        public const string ServerRegKey = Settings.Server.RootKey;
        public const string TraceRegKey = Settings.Trace.RootKey;
        public const string LocalIP = Settings.Common.LocalIP;
        public const string TraceLoggerIP = Settings.Trace.TraceLoggerIP;
        public const string TraceLevel = Settings.Trace.TraceLevel;
        public const string TraceEventLogMachine = Settings.Trace.TraceEventLogMachine;
        public const string TracePort = Settings.Trace.TracePort;
        public const string Server2ClientPort = Settings.Common.Srv2CliPort;
        public const string ControlPort = Settings.Common.ControlPort;
        public const string Client2ServerPort = Settings.Common.Cli2SrvPort;
        public const string BroadcastIPAddress = Settings.Common.BroadcastIPAddress;
        public const string AckTimeout = Settings.Server.AckTimeout;
        public const string UdpDatagramLength = Settings.Common.UdpDatagramLen;
        public const string DeadClientTimeout = Settings.Server.DeadClientTimeout;
        public const string DeadServerTimeout = Settings.Server.DeadServerTimeout;
        public const string ServerHeartBeatInterval = Settings.Server.ServerHeartBeatInterval;

        private const string NoServers = "Please ensure that at least one of the default StateMirror servers is available.";
    }
}
