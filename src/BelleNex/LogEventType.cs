namespace BelleNex
{
    /// <summary>
    /// Kind of a log entry; None is a plain entry with no kind.
    /// </summary>
    public enum LogEventType
    {
        None,
        Information,
        Warning,
        Error
    }
}
