/*
 * A send-only TCP connection for trace traffic. It keeps the target address so that a send on a
 * closed or dropped socket first tries to reconnect, with attempts spaced at least the reopen
 * timeout apart.
 */
using System;

namespace StateMirror
{
    public class TraceSenderConnection : TcpConnection
    {        
        TickSpan _reopenTick;        
        int _reopenTimeout = Settings.Trace.DefaultTraceReconnectTimeout; // In ms.
        protected string _remoteIP = string.Empty;
        protected int _port = 0;


        public TraceSenderConnection()
            : base(null, ConnectionFlags.RelaxedOpenMode | ConnectionFlags.RelaxedSendMode
             | ConnectionFlags.NoRecv | ConnectionFlags.NoDispose)
        {
            _reopenTick = new TickSpan();
        }

        public override bool Open(string nodeIP, int nodePort)
        {
            _remoteIP = nodeIP;
            _port = nodePort;
            try
            {
                // Any registry read error is ignored, and the timeout keeps its default.
                _reopenTimeout = (int)RegistryHelper.GetValue(Settings.Trace.RootKey,
                    Settings.Trace.TraceReconnectTimeout, Settings.Trace.DefaultTraceReconnectTimeout); // default is 3 sec.
            }
            catch (Exception)
            {
            }

            return base.Open(nodeIP, nodePort);
        }

        private bool ReOpen()
        {
            // With a 3000 ms timeout, a send 1000 ms after the last attempt returns false without
            // trying to connect.
            if (_reopenTick.Elapsed < _reopenTimeout)
                return false;

            // The tick is reset before connecting, so a failed attempt also starts a new wait.
            _reopenTick.ResetToNow();

            if (!base.Open(_remoteIP, _port))
                return false;

            return true;
        }

        public override bool BeginSend(System.IO.MemoryStream stream, int length, int timeout)
        {
            if (((_status == ConnectionStatus.Closed) || (_socket == null) || (!_socket.Connected)))
            {                
                // A reconnect is tried only after Open has recorded an address; if ReOpen fails,
                // this message is dropped and false is returned.
                if ((_remoteIP != string.Empty) && (_port != 0))
                {
                    if (!ReOpen())
                    {
                        return false;
                    }
                }
            }

            return base.BeginSend(stream, length, timeout);
        }
    }
}
