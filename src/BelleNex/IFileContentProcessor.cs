using System.IO;

namespace BelleNex
{
    /// <summary>
    /// Processes the content of one file at a time for ProcessingFolder. The writer collects the
    /// text of that file's log entry.
    /// </summary>
    public interface IFileContentProcessor
    {
        bool IsFileSuitable(TextWriter writer, string fullName, string extension, ILogger logger);
        bool CheckFileForProcessing(TextWriter writer, string fullName, string extension, ILogger logger);
        object Start(TextWriter writer, string fullName);
        bool GetProgress(TextWriter writer, object context, out byte progress, out string message);
        void Stop(TextWriter writer, object context);
        void Close(TextWriter writer, object context, WriteLogMode mode);
    }
}
