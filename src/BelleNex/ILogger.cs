using System;

namespace BelleNex
{
    /// <summary>
    /// Receives the log entries of the folder watcher. The message may be null when an exception
    /// is given.
    /// </summary>
    public interface ILogger
    {
        void WriteEntry(LogEventType eventType, string message);
        void WriteEntry(LogEventType eventType, string message, Exception exception);
    }
}
