/*
 * Per-recipient reply state, starting at zero while still awaiting a response.
 */
namespace StateMirror
{
  public enum MsgRecipientStatus
    {
       AwaitingResponse = 0,
       ResponseReceived = 1,
       Error = 2
    }
}
