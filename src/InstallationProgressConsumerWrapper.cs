/*
 * Decorates a progress consumer so that a failure while passing a message on is written as a
 * warning to the component logger instead of reaching the installer code; the interruption query
 * passes through unchanged.
 */
namespace Enterprise.Installation.CustomActions
{
    using System;

    using Enterprise.Common;
    using Enterprise.Common.Logging;

    /// <summary>
    /// Allows to log exceptions raised during installation progress consumption.
    /// </summary>
    internal sealed class InstallationProgressConsumerWrapper : IInstallationProgressConsumer
    {
        private readonly IInstallationProgressConsumer _installationProgressConsumer;
        private readonly IComponentLogger _componentLogger;

        public InstallationProgressConsumerWrapper(
            IInstallationProgressConsumer installationProgressConsumer,
            IComponentLogger componentLogger)
        {
            _installationProgressConsumer = installationProgressConsumer;
            _componentLogger = componentLogger;
        }

        public void LogMessage(string message, EventSeverity severity)
        {
            try
            {
                _installationProgressConsumer.LogMessage(message, severity);
            }
            catch (Exception exception)
            {
                // Only the exception message is logged, and the original progress message is
                // dropped.
                _componentLogger.WriteWarning(string.Concat("An error has occurred while send message to progress consumer: ", exception.Message));
            }
        }

        public bool IsInstallationInterrupted()
        {
            // Not wrapped in a try block: an exception here reaches the caller.
            return _installationProgressConsumer.IsInstallationInterrupted();
        }
    }
}
