/*
 * Forwards property access, features, language, run-mode queries and messages to a Windows
 * Installer session behind IInstallerSession. It adds one helper that sets the progress text shown
 * for the current action.
 */
namespace Enterprise.Installation.CustomActions
{
    using System.Collections.Generic;

    using Enterprise.Common;

    using Microsoft.Deployment.WindowsInstaller;

    /// <summary>
    /// OOP proxy of the <see cref="Session"/>.
    /// </summary>
    public sealed class InstallerSession : IInstallerSession
    {
        private readonly Session _session;

        public InstallerSession(Session session)
        {
            _session = session;
        }

        public string this[string property]
        {
            get { return _session[property]; }
            [NullIsOk]
            set { _session[property] = value; }
        }

        public ICollection<FeatureInfo> Features
        {
            get { return _session.Features; }
        }

        public int LanguageCode
        {
            // InstallerEnvironment treats 0 here as no usable language.
            get { return _session.Language; }
        }

        public void SetProgressMessage(string progressMessageText)
        {
            // A two-field record carrying the text in both fields is sent as an ActionStart
            // message and disposed once the call returns.
            using (var record = new Record(2))
            {
                record[1] = progressMessageText;
                record[2] = progressMessageText;

                _session.Message(Microsoft.Deployment.WindowsInstaller.InstallMessage.ActionStart, record);
            }
        }

        public bool GetMode(InstallRunMode mode)
        {
            return _session.GetMode(mode);
        }

        public MessageResult Message(InstallMessage messageType, Record record)
        {
            return _session.Message(messageType, record);
        }
    }
}
