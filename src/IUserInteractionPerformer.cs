// ReSharper disable once CheckNamespace
namespace Enterprise.Installation.CustomActions
{
    public interface IUserInteractionPerformer
    {
        /// <summary>
        /// Write-only; callers switch silent mode on or off but cannot read it back.
        /// </summary>
        bool IsSilent { set; }
        bool InstallationInterrupted { get; }

        void InformUser(string message, InstallerMessageBoxIcon messageBoxIcon);

        /// <summary>
        /// The silent result defaults to Ignore when the caller omits it.
        /// </summary>
        InstallerMessageBoxResult AskUserAbortRetryIgnoreQuestion(string message,
            InstallerMessageBoxIcon messageBoxIcon, bool hideIgnoreButton, InstallerMessageBoxResult silentInstallerMessageBoxResult = InstallerMessageBoxResult.Ignore);

        /// <summary>
        /// Hands back the answer through the two continuations instead of a return value.
        /// </summary>
        void ConfirmWithUser(string message, System.Action confirmationGrantedContinuation, 
            System.Action confirmationRefusedContinuation, InstallerMessageBoxButtons messageBoxButtons, 
            InstallerMessageBoxIcon messageBoxIcon, SilentUserConfirmationMode silentUserConfirmationMode);
    }

    /// <summary>
    /// The values match the Win32 MessageBox icon flags, spaced 0x10 apart.
    /// </summary>
    public enum InstallerMessageBoxIcon : uint
    {
        Critical = 0x00000010,
        Question = 0x00000020,
        Exclamation = 0x00000030,
        Information = 0x00000040
    }

    /// <summary>
    /// Zero through five match the Win32 MessageBox button flags, from Ok to RetryCancel.
    /// </summary>
    public enum InstallerMessageBoxButtons : uint
    {
        Ok = 0x000000,
        OkCancel = 0x000001,
        AbortRetryIgnore = 0x000002,
        YesNoCancel = 0x000003,
        YesNo = 0x000004,
        RetryCancel = 0x000005,
    }

    /// <summary>
    /// Numbered from zero in declaration order, with Error and None after the answer values.
    /// </summary>
    public enum InstallerMessageBoxResult : uint
    {
        Ok = 0,
        Cancel = 1,
        Abort = 2,
        Retry = 3,
        Ignore = 4,
        Yes = 5,
        No = 6,
        Error = 7,
        None = 8,
    }

    public enum SilentUserConfirmationMode
    {
        Confirm,
        DoNotConfirm
    }
}
