/*
 * Values are powers of two, so they can be combined bitwise.
 */
namespace StateMirror
{
  public enum SendFlag
    {
       SendToAll = 1,
       SendToTop = 2,
       IncludeRejectingItems = 4
    }
}
