/*
 * Holds fixed user-facing error texts for failed session and cache reads and writes, and each
 * public message closes with the same request that a default StateMirror server be reachable.
 */
namespace StateMirror
{
    internal static class Constants
    {
        public const string ErrorMessageSessionRetrive = "Could not retrieve session state. Please ensure that at least one of the default StateMirror servers is available.";
        public const string ErrorMessageSessionSet = "Could not save session state info to StateMirror servers. Please ensure that at least one of the default StateMirror servers is available.";
        /// <summary>
        /// Covers reaching cache state at all, while the two below cover setting or getting one
        /// item.
        /// </summary>
        public const string ErrorMessageCacheNoServers = "Could not retrieve cache state. Please ensure that at least one of the default StateMirror servers is available.";
        public const string ErrorMessageCacheSet = "Could not save cache item to StateMirror servers. Please ensure that at least one of the default StateMirror servers is available.";
        public const string ErrorMessageCacheGet = "Could not get cache item from StateMirror servers. Please ensure that at least one of the default StateMirror servers is available.";

        /// <summary>
        /// Private, so visible only inside this class; it repeats the shared closing sentence.
        /// </summary>
        private const string NoServers = "Please ensure that at least one of the default StateMirror servers is available.";
    }
}
