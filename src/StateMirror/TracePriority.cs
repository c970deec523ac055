/*
 * Severity levels, smallest most urgent, running from Critical 1 to Debug 15 with gaps.
 */
namespace StateMirror
{
    public enum TracePriority
    {
        Critical = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        AdvancedInfo = 5,
        Verbose = 10,
        Debug = 15
    };
}
