/*
 * Seven outcome codes for storing an item, numbered one to seven, Done first.
 */
namespace StateMirror
{
  public enum SetResult
    {
       Done = 1,
       ItemAlreadyExists = 2,
       InternalError = 3,
       LockedByStranger = 4,
       NoServers = 5,
       SelectedServersDied = 6,
       ItemStolen = 7
    }
}
