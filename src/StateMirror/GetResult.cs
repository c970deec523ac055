/*
 * Eight outcome codes for reading an item, numbered one to eight, GotItem first.
 */
namespace StateMirror
{
  public enum GetResult
    {
       GotItem = 1,
       NoItem = 2,
       InternalError = 3,
       CookieSyncError = 4,
       ItemLocked = 5,
       SelectedServerDied = 6,
       ItemStolen = 7,
       NoServers = 8
    }
}
