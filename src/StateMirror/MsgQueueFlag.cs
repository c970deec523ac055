/*
 * Two choices, numbered one and two, for whether a message is queued.
 */
namespace StateMirror
{
  public enum MsgQueueFlag
    {
       DoNotQueue = 1,
       Queue = 2
    }
}
