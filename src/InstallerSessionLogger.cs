/*
 * Writes every message to the Windows Installer log with a local time stamp and escaped brackets.
 * Error and critical messages are also copied, without the stamp, to the event log at Error
 * severity.
 */
namespace Enterprise.Installation.CustomActions
{
    using System;
    using System.Globalization;
    using System.Linq;

    using Enterprise.Common.Logging;

    using Microsoft.Deployment.WindowsInstaller;

    /// <summary>
    /// Represents Windows Installer log.
    /// </summary>
    public sealed class InstallerSessionLogger : IInstallerSessionLogger
    {
        private readonly Session _session;
        private readonly FailSafeEventLogger _eventLogLogger;

        public InstallerSessionLogger(Session session, FailSafeEventLogger eventLogLogger)
        {
            _session = session;
            _eventLogLogger = eventLogLogger;
        }

        public string ComponentId
        {
            get { return Constants.InstallerComponentId; }
        }

        public void Write(EventSeverity severity, string eventMessage)
        {
            // The stamp is added before escaping, so its brackets are escaped too.
            _session.Log(EscapeSpecialSymbols("[" + TimeStamp + "] " + eventMessage));

            if (severity == EventSeverity.Error || severity == EventSeverity.Critical)
            {
                _eventLogLogger.WriteMessage(eventMessage, EventSeverity.Error);
            }
        }

        public void LogSubsetIsCorrupted(string serializedSubsetContent)
        {
            // Written without a time stamp or escaping.
            _session.Log("Configuration is corrupted. Configuration: " + serializedSubsetContent);
        }

        private static string EscapeSpecialSymbols(string message)
        {
            // Windows Installer treats square brackets in log text as formatting, so each one
            // becomes [\[] or [\]]; for example, "a[b]" is logged as "a[\[]b[\]]".
            return string.Concat(message.Select(symbol => symbol == '[' || symbol == ']' ? "[\\" + symbol + "]" : symbol.ToString()));
        }

        /// <summary>
        /// At 120 ms the stamp ends in ".12".
        /// </summary>
        private static string TimeStamp
        {
            // FFF omits trailing zeros.
            get { return DateTime.Now.ToString("HH:mm:ss.FFF", CultureInfo.InvariantCulture); }
        }
    }
}
