using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;

namespace BelleNex
{
    /// <summary>
    /// The program's log. Each entry becomes a LogRecord; the last Limit records are kept for the
    /// log window and each is appended to the log file when one is set. Entries from other threads
    /// are handed on to the thread that created the log.
    /// </summary>
    internal sealed class CustomEventLog : ILogger
    {
        private static readonly CustomEventLog _instance = new CustomEventLog();

        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private readonly ObservableCollection<LogRecord> _records = new ObservableCollection<LogRecord>();
        private uint _index;

        public static CustomEventLog Instance
        {
            get { return _instance; }
        }

        public ObservableCollection<LogRecord> Records
        {
            get { return _records; }
        }

        public void WriteEntry(LogEventType eventType, string message)
        {
            WriteEntry(eventType, message, null);
        }

        public void WriteEntry(LogEventType eventType, string message, Exception exception)
        {
            LogRecord record;
            lock (_records)
            {
                record = new LogRecord(++_index, eventType, message ?? exception.Message, exception);
            }
            _dispatcher.BeginInvoke(new Action(delegate { append(record); }));
        }

        private void append(LogRecord record)
        {
            LogSettings settings = AppOptions.Instance.LogSettings;
            _records.Add(record);
            trim();
            if (!string.IsNullOrEmpty(settings.FilePath))
            {
                using (StreamWriter writer = File.AppendText(settings.FilePath))
                {
                    record.Write(writer, settings.ExtendedErrors);
                }
            }
        }

        private void trim()
        {
            while (_records.Count > AppOptions.Instance.LogSettings.Limit)
            {
                _records.RemoveAt(0);
            }
        }

        /// <summary>
        /// A copy of the log settings, for the dialog to edit.
        /// </summary>
        public IEventLogSettings GetSettings()
        {
            return copy(AppOptions.Instance.LogSettings, new LogSettings());
        }

        public void ApplySettings(IEventLogSettings source)
        {
            copy(source, AppOptions.Instance.LogSettings);
            trim();
            AppOptions.Save();
        }

        private static IEventLogSettings copy(IEventLogSettings source, IEventLogSettings target)
        {
            target.FilePath = source.FilePath;
            target.Limit = source.Limit;
            target.ExtendedErrors = source.ExtendedErrors;
            return target;
        }
    }
}
