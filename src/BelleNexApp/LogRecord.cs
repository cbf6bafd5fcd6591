/*
 * Holds one immutable log entry: a sequence index, event type, local creation time, message and
 * optional exception, with records ordered by creation time. Write emits three "## " header lines
 * (index, type name, timestamp), then the message and, if present, the exception details. Type
 * names come from application resources and are cached in static fields after the first lookup.
 */
using System;
using System.IO;
using System.Windows;
using System.Diagnostics;

namespace BelleNex
{
    internal sealed class LogRecord : IComparable<LogRecord>
    {
        #region Fields

        public uint Index { get; }
        private readonly LogEventType _eventType;
        private readonly DateTime _created;
        private readonly string _message;
        private readonly Exception _exception;

        #endregion

        #region Public

        public LogRecord(uint index,
                         LogEventType eventType,
                         string message,
                         Exception exception)
        {
            // Rejects null or empty text. A message consisting only of a newline passes this check
            // and is stored empty.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentException("Строка не может быть пустой или null.", "message");
            }

            // Only one trailing Environment.NewLine is removed, so a message ending in two keeps
            // one.
            if (message.EndsWith(Environment.NewLine))
            {
                message = message.Remove(message.Length - Environment.NewLine.Length);
            }

            this.Index = index;
            _eventType = eventType;
            // Local time. Write prints it to four decimal places of a second.
            _created = DateTime.Now;
            _message = message;
            _exception = exception;
        }

        public LogEventType EventType
        {
            [DebuggerStepThrough]
            get { return _eventType; }
        }

        public DateTime CreationTime
        {
            [DebuggerStepThrough]
            get { return _created; }
        }

        public string Message
        {
            [DebuggerStepThrough]
            get { return _message; }
        }

        public Exception Exception
        {
            [DebuggerStepThrough]
            get { return _exception; }
        }

        #region IComparable<LogRecord> Members

        /// <summary>
        /// Explicit, so it is reached only through IComparable&lt;LogRecord&gt;, for example by a
        /// sort. Index plays no part, and records created in the same tick compare equal.
        /// </summary>
        int IComparable<LogRecord>.CompareTo(LogRecord other)
        {
            return _created.CompareTo(other._created);
        }

        #endregion

        public void Write(TextWriter writer, bool writeExtendedErrorInfo)
        {
            // For example, index 7 gives the line "## 7".
            writer.Write("## ");
            writer.WriteLine(Index);

            writer.Write("## ");
            writer.WriteLine(this.EventTypeString);

            writer.Write("## ");
            writer.WriteLine(_created.ToString("yyyy-MM-dd HH:mm:ss.ffff"));

            writer.WriteLine(_message);

            if (_exception != null)
            {
                writer.WriteLine();
                writer.Write("Exception: ");
                writer.WriteLine(_exception.Message);

                // Stack traces and the inner exception chain are written only when the flag is
                // set; otherwise only the outer exception message appears.
                if (writeExtendedErrorInfo)
                {
                    writer.WriteLine("Stack trace: ");
                    writer.WriteLine(_exception.StackTrace);

                    for (Exception ex = _exception.InnerException;
                         ex != null;
                         ex = ex.InnerException)
                    {
                        writer.Write("Inner exception: ");
                        writer.WriteLine(ex.Message);
                        writer.WriteLine("Stack trace: ");
                        writer.WriteLine(ex.StackTrace);
                    }
                }
            }
        }

        #endregion

        #region Private

        private string EventTypeString
        {
            get
            {
                switch (_eventType)
                {
                    case LogEventType.Information:
                        return Information;
                    case LogEventType.Warning:
                        return Warning;
                    case LogEventType.Error:
                        return Error;
                    // Other event types print their enum name, untranslated.
                    default:
                        return _eventType.ToString();
                }
            }
        }

        #endregion

        #region Static

        /// <summary>
        /// Filled on the first read and never refreshed, so a later change to the resources is not
        /// picked up.
        /// </summary>
        private static string displayNameInformation;
        internal static string Information
        {
            get { return displayNameInformation ?? (displayNameInformation = LogRecord.displayName(LogEventType.Information)); }
        }

        private static string displayNameWarning;
        internal static string Warning
        {
            get { return displayNameWarning ?? (displayNameWarning = LogRecord.displayName(LogEventType.Warning)); }
        }

        private static string displayNameError;
        internal static string Error
        {
            get { return displayNameError ?? (displayNameError = LogRecord.displayName(LogEventType.Error)); }
        }

        /// <summary>
        /// For example, Warning looks up "displayName_EventLogEntry_Warning" and falls back to
        /// "Warning" when the resource is absent. App.Current must be set for the lookup.
        /// </summary>
        private static string displayName(LogEventType evt)
        {
            string name = evt.ToString();
            string key = "displayName_EventLogEntry_" + name;
            string res = (string) App.Current.Resources[key];
            return res ?? name;
        }

        #endregion
    }
}
