/*
 * Three outcome codes for completing recipients, numbered from one, Success last.
 */
namespace StateMirror
{
  public enum CompleteRecpResult
    {
       NoValidRecipients = 1,
       TooManyRecipients = 2,
       Success = 3
    }
}
