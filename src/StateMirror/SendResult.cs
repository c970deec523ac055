/*
 * Four send outcomes grading how many recipients answered, plus an error code.
 */
namespace StateMirror
{
  public enum SendResult
    {
       EverybodyAnswered = 1,
       NotEverybodyAnswered = 2,
       NobodyAnswered = 3,
       Error = 4
    }
}
