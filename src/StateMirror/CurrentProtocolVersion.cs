/*
 * Two fixed protocol version numbers: High is 1 and Low is 5.
 */
namespace StateMirror
{
    public enum CurrentProtocolVersion
    {
        High = 1,
        Low = 5
    };
}
