/*
 * Kinds of trace source: Server 0, Client 1 and Logger 2.
 */
namespace StateMirror
{
    public enum TracerType
    {
        Server = 0, Client = 1, Logger = 2
    }
}
