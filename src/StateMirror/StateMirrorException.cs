using System;

namespace StateMirror {

    /// <summary>
    /// Exception raised by the state mirror
    /// </summary>
    [Serializable()]
    public class StateMirrorException : Exception {

        #region constructors

        /// <summary>
        /// Default empty constructor
        /// </summary>
        public StateMirrorException() : base() { }

        /// <summary>
        /// Exception with message
        /// </summary>
        /// <param name="message"></param>
        public StateMirrorException(String message) : base(message) { }

        /// <summary>
        /// Exception which includes the exception details
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="exception">inner exception</param>
        public StateMirrorException(String message, Exception exception) : base(message, exception) { }

        /// <summary>
        /// Serailized method
        /// </summary>
        /// <param name="info">info</param>
        /// <param name="contex">the context</param>
        protected StateMirrorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext contex) : base(info, contex) { }

        #endregion // constructors
    }
}
