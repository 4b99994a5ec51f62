namespace Enterprise.Installation.CustomActions
{
    using System;

    using Enterprise.Common;
    using Enterprise.Common.Logging;

    using Microsoft.Deployment.WindowsInstaller;

    /// <summary>
    /// Asks the user through the installer's message boxes; in silent mode nothing is shown and the given
    /// silent answers apply.
    /// </summary>
    public sealed class UserInteractionPerformer : IUserInteractionPerformer
    {
        private readonly IInstallerSession _session;
        private readonly IInstallerSessionLogger _logger;
        private readonly IInstallationProgressConsumer _installationProgressConsumer;

        public UserInteractionPerformer(IInstallerSession session, IInstallerSessionLogger logger, IInstallationProgressConsumer installationProgressConsumer)
        {
            _session = session;
            _logger = logger;
            _installationProgressConsumer = installationProgressConsumer;
        }

        public bool IsSilent { private get; set; }

        public bool InstallationInterrupted
        {
            get { return _installationProgressConsumer.IsInstallationInterrupted(); }
        }

        public void InformUser(string message, InstallerMessageBoxIcon messageBoxIcon)
        {
            ShowMessage(message, InstallerMessageBoxButtons.Ok, messageBoxIcon, InstallerMessageBoxResult.Ok);
        }

        /// <summary>
        /// With the Ignore button hidden the user is offered Retry and Cancel, and Cancel means Abort.
        /// </summary>
        public InstallerMessageBoxResult AskUserAbortRetryIgnoreQuestion(string message, InstallerMessageBoxIcon messageBoxIcon, bool hideIgnoreButton,
            InstallerMessageBoxResult silentInstallerMessageBoxResult = InstallerMessageBoxResult.Ignore)
        {
            try
            {
                return ShowMessage(
                    message,
                    hideIgnoreButton ? InstallerMessageBoxButtons.RetryCancel : InstallerMessageBoxButtons.AbortRetryIgnore,
                    messageBoxIcon,
                    silentInstallerMessageBoxResult);
            }
            catch (InstallCanceledException)
            {
                return InstallerMessageBoxResult.Abort;
            }
        }

        /// <summary>
        /// OK and Yes grant the confirmation, any other answer refuses it; Cancel reaches the caller as the
        /// installer's InstallCanceledException.
        /// </summary>
        public void ConfirmWithUser(string message, Action confirmationGrantedContinuation, Action confirmationRefusedContinuation,
            InstallerMessageBoxButtons messageBoxButtons, InstallerMessageBoxIcon messageBoxIcon, SilentUserConfirmationMode silentUserConfirmationMode)
        {
            var silentResult = silentUserConfirmationMode == SilentUserConfirmationMode.Confirm ? InstallerMessageBoxResult.Ok : InstallerMessageBoxResult.Cancel;
            var result = ShowMessage(message, messageBoxButtons, messageBoxIcon, silentResult);
            if (result == InstallerMessageBoxResult.Ok || result == InstallerMessageBoxResult.Yes)
            {
                confirmationGrantedContinuation();
            }
            else
            {
                confirmationRefusedContinuation();
            }
        }

        private InstallerMessageBoxResult ShowMessage(string message, InstallerMessageBoxButtons messageBoxButtons, InstallerMessageBoxIcon messageBoxIcon,
            InstallerMessageBoxResult silentResult)
        {
            if (IsSilent)
            {
                _logger.Write(EventSeverity.Information, $"Silent answer {silentResult} to: {message}");
                return silentResult;
            }

            using (var record = new Record(1))
            {
                // The text goes into a field, so that brackets in it are not read as property references.
                record[0] = "[1]";
                record[1] = message;
                var messageType = (InstallMessage)((uint)InstallMessage.User | (uint)messageBoxButtons | (uint)messageBoxIcon);
                var result = ToInstallerMessageBoxResult(_session.Message(messageType, record));
                _logger.Write(EventSeverity.Information, $"User answered {result} to: {message}");
                return result;
            }
        }

        /// <summary>
        /// The answers have the same names in both enumerations; an answer without a counterpart is None.
        /// </summary>
        private static InstallerMessageBoxResult ToInstallerMessageBoxResult(MessageResult messageResult)
        {
            InstallerMessageBoxResult result;
            return Enum.TryParse(messageResult.ToString(), true, out result) ? result : InstallerMessageBoxResult.None;
        }
    }
}
