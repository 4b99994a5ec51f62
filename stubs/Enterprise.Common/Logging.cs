// Replacement of the maker's framework (Enterprise.Common.Logging): severities, component loggers and the
// event-log logger over System.Diagnostics.EventLog. See the README.
using System;
using System.Diagnostics;

namespace Enterprise.Common.Logging
{
    /// <summary>
    /// Ordered from the most to the least severe, so that "severity &lt;= High" selects errors and worse.
    /// </summary>
    public enum EventSeverity
    {
        Critical,
        Error,
        High,
        Warning,
        Information,
        Info = Information,
        Trace
    }

    public interface IComponentLogger
    {
        string ComponentId { get; }

        void Write(EventSeverity severity, string eventMessage);
    }

    public static class ComponentLoggerExtensions
    {
        public static void WriteInformation(this IComponentLogger logger, string message)
        {
            logger.Write(EventSeverity.Information, message);
        }

        public static void WriteWarning(this IComponentLogger logger, string message)
        {
            logger.Write(EventSeverity.Warning, message);
        }

        public static void WriteError(this IComponentLogger logger, string message)
        {
            logger.Write(EventSeverity.Error, message);
        }

        public static void WriteError(this IComponentLogger logger, Exception exception)
        {
            logger.Write(EventSeverity.Error, exception.ToString());
        }

        public static void WriteException(this IComponentLogger logger, Exception exception)
        {
            logger.WriteError(exception);
        }

        /// <summary>
        /// Writes the message with the exception, as an error or, when <paramref name="isError"/> is false, as a
        /// warning.
        /// </summary>
        public static void WriteException(this IComponentLogger logger, string message, Exception exception, bool isError)
        {
            logger.WriteException(isError ? EventSeverity.Error : EventSeverity.Warning, message, exception);
        }

        public static void WriteException(this IComponentLogger logger, EventSeverity severity, string message, Exception exception)
        {
            logger.Write(severity, message + Environment.NewLine + exception);
        }
    }

    /// <summary>
    /// Detailed logging for components that ask for it.
    /// </summary>
    public interface IVerboseLogger
    {
    }

    /// <summary>
    /// Verbose logging that goes to an ordinary component logger.
    /// </summary>
    public class TrivialVerboseLogger : IVerboseLogger
    {
        private readonly IComponentLogger _logger;

        public TrivialVerboseLogger(IComponentLogger logger)
        {
            _logger = logger;
        }
    }

    /// <summary>
    /// Writes to the Windows event log; a failure to write is swallowed, since logging must not break the
    /// caller.
    /// </summary>
    public sealed class FailSafeEventLogger : IDisposable
    {
        private readonly EventLog _eventLog;

        public FailSafeEventLogger(string logName, string source)
        {
            _eventLog = new EventLog(logName) { Source = source };
        }

        public void WriteMessage(string message, EventSeverity severity)
        {
            try
            {
                if (!EventLog.SourceExists(_eventLog.Source))
                {
                    EventLog.CreateEventSource(_eventLog.Source, _eventLog.Log);
                }

                _eventLog.WriteEntry(message, ToEntryType(severity));
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Could not write to the event log: " + exception.Message);
            }
        }

        public void Dispose()
        {
            _eventLog.Dispose();
        }

        private static EventLogEntryType ToEntryType(EventSeverity severity)
        {
            return severity <= EventSeverity.Error
                ? EventLogEntryType.Error
                : severity <= EventSeverity.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
        }
    }

    /// <summary>
    /// A logger that drops every message.
    /// </summary>
    public class EmptyComponentLogger : IComponentLogger
    {
        public string ComponentId
        {
            get { return string.Empty; }
        }

        public void Write(EventSeverity severity, string eventMessage)
        {
        }
    }

    public interface ILogger
    {
    }
}
