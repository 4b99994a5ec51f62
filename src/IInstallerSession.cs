/*
 * Wraps a Windows Installer session: named string properties, features, language code, progress
 * text, run-mode checks and raw installer messages.
 */
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

// ReSharper disable once CheckNamespace
namespace Enterprise.Installation.CustomActions
{
    public interface IInstallerSession
    {
        string this[string property] { get; set; }
        
        ICollection<FeatureInfo> Features { get; }

        int LanguageCode { get; }

        void SetProgressMessage(string progressMessageText);

        bool GetMode(InstallRunMode mode);

        MessageResult Message(InstallMessage messageType, Record record);
    }
}
