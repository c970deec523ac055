/*
 * Contract for sending a trace message made of a TracePriority, text and any number of extra
 * arguments.
 */
namespace StateMirror 
{    
    public interface ITraceSender
    {
        void Send(TracePriority priority, string text, params object[] args);
    }
}
