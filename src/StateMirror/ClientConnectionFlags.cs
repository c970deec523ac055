/*
 * Connection flags whose values, 1 and 2, are distinct bits, so both can be set.
 */
using System.Net.Sockets;

namespace StateMirror
{
    internal enum ClientConnectionFlags
    {
        Top = 1, AcceptsItems = 2
    }
}
