/*
 * Filters progress messages by severity before passing them to an inner consumer, while
 * interruption queries go straight through unchanged.
 */
using Enterprise.Common;
using Enterprise.Common.Logging;

namespace Enterprise.Installation.CustomActions
{
    internal sealed class SendInstallationProgressToConsumerDecorator : IInstallationProgressConsumer
    {
        private readonly EventSeverity _maxLevelEntitySeverityToSend;
        private readonly IInstallationProgressConsumer _installationProgressConsumer;

        public SendInstallationProgressToConsumerDecorator(IInstallationProgressConsumer installationProgressConsumer, EventSeverity maxLevelEntitySeverityToSend)
        {
            _installationProgressConsumer = installationProgressConsumer;
            _maxLevelEntitySeverityToSend = maxLevelEntitySeverityToSend;
        }

        public void LogMessage(string message, EventSeverity severity)
        {
            // Compares the enum values: a message is forwarded when its severity is at or below
            // the threshold and is dropped silently otherwise.
            if (severity <= _maxLevelEntitySeverityToSend)
            {
                _installationProgressConsumer.LogMessage(message, severity);
            }
        }

        public bool IsInstallationInterrupted()
        {
            return _installationProgressConsumer.IsInstallationInterrupted();
        }
    }
}
