/*
 * Builds the installer's loggers and progress consumers, and owns the two long-lived resources
 * they share: a local service provider and a fail-safe event-log logger. Both are created in the
 * constructor and disposed together. CreateInstallationProgressConsumer reads the
 * silent-installation flag through the session manager. When the flag is set, progress goes to the
 * consumer obtained from the service provider, wrapped with a session logger and then filtered by
 * severity; otherwise it goes to a consumer that drops every message.
 */
using System;
using Enterprise.Common;
using Enterprise.Common.Logging;
using Enterprise.Common.Services;
using Enterprise.Common.Services.Wcf;
using Enterprise.Common.XmlSerialization;
using Enterprise.Installation.CustomActions.Actions;

namespace Enterprise.Installation.CustomActions
{
    public sealed class InstallerServicesFactory : IDisposable
    {
        private readonly LocalServiceProvider _serviceProvider;
        private readonly FailSafeEventLogger _eventLogLogger;

        public InstallerServicesFactory()
        {
            _serviceProvider = new LocalServiceProvider(new WcfServicePipeEndpointDescriber("bootstrapper", WcfServicePipeSecurityType.WindowsOnlyWithIntegratedAuthentication));
            _eventLogLogger = new FailSafeEventLogger("Application", "Daldario Product Installer");
        }

        /// <summary>
        /// Each call returns a new session logger, but all of them write through the one event-log
        /// logger owned by this factory.
        /// </summary>
        public IInstallerSessionLogger CreateLogger(Microsoft.Deployment.WindowsInstaller.Session session)
        {
            return new InstallerSessionLogger(session, _eventLogLogger);
        }

        public IInstallationProgressConsumer CreateEmptyInstallationProgressConsumer()
        {
            return new EmptyInstallationProgressConsumer();
        }

        public IInstallationProgressConsumer CreateInstallationProgressConsumer<TProperties>(Microsoft.Deployment.WindowsInstaller.Session session, SessionManager sessionManager)
            where TProperties : CommonActionProperties
        {
            // The serializer provider is built fresh on each call and is used only to read the
            // silent-installation flag for TProperties.
            var provider = new NullableTypesSupportingXmlSerializersProvider(new StoredXmlSerializersProvider("StoredSerializers"));
            var isSilentInstallation = sessionManager.GetSilentInstallationSafely<TProperties>(provider);

            if (isSilentInstallation)
            {
                var logger = CreateLogger(session);
                IInstallationProgressConsumer wrapper = new InstallationProgressConsumerWrapper(_serviceProvider.GetService<IInstallationProgressConsumer>(), logger);
                // The outer decorator forwards a message only when its severity is at or below
                // High; interruption queries pass straight through to the wrapped consumer.
                return new SendInstallationProgressToConsumerDecorator(wrapper, EventSeverity.High);
            }
            else
            {
                return CreateEmptyInstallationProgressConsumer();
            }
        }

        public void Dispose()
        {
            _serviceProvider.Dispose();
            _eventLogLogger.Dispose();
        }

        /// <summary>
        /// Null object: ignores every message and never reports an interruption, so callers need no
        /// null checks when progress is not sent.
        /// </summary>
        private sealed class EmptyInstallationProgressConsumer : IInstallationProgressConsumer
        {
            public void LogMessage(string message, EventSeverity severity)
            { }

            public bool IsInstallationInterrupted()
            {
                return false;
            }
        }
    }
}
