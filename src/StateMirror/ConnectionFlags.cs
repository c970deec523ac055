using System;

namespace StateMirror
{
    /// <summary>
    /// Options of a TcpConnection or UdpConnection; each value is a separate bit.
    /// </summary>
    [Flags]
    public enum ConnectionFlags
    {
        None = 0,
        Recv = 0x1,
        Send = 0x2,
        Multicast = 0x4,
        Bind = 0x8,
        NoBlocking = 0x10,
        Reader = 0x20,
        Client = 0x40,
        RetryReceive = 0x80,
        Server = 0x100,
        SendTimeout3000 = 0x200,
        ReceiveTimeout10000 = 0x400,
        LingerMsTimeout2000 = 0x800,
        ReceiveKeepAlive = 0x1000,
        RelaxedOpenMode = 0x2000,
        RelaxedSendMode = 0x4000,
        NoRecv = 0x8000,
        NoDispose = 0x10000
    }
}
