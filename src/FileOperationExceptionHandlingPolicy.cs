// ReSharper disable once CheckNamespace
namespace Enterprise.Installation.CustomActions
{
    /// <summary>
    /// Whether a failed file operation raises an exception or is ignored.
    /// </summary>
    public enum FileOperationExceptionHandlingPolicy
    {
        Throw,
        Ignore
    }
}
