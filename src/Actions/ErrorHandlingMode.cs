/*
 * Choices for reacting to errors: skip, throw, or show a message.
 */
namespace Enterprise.Installation.CustomActions.Actions
{
    public enum ErrorHandlingMode
    {
        SkipErrors,
        Throw,
        ShowErrorMessage
    }

}
