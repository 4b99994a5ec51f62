// Stand-in for the Windows Installer engine (msi.dll behind DTF): the record, result and mode types that the
// custom actions exchange with the engine. See Session.cs and the README.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure,
        NotExecuted
    }

    public enum InstallRunMode
    {
        Rollback,
        Commit,
        Scheduled
    }

    /// <summary>
    /// Message kinds in the high byte; the low bits carry the message box button and icon flags.
    /// </summary>
    public enum InstallMessage
    {
        Error = 0x01000000,
        Warning = 0x02000000,
        User = 0x03000000,
        Info = 0x04000000,
        ActionStart = 0x08000000
    }

    /// <summary>
    /// The answer of a message box, numbered as the dialog results of Win32.
    /// </summary>
    public enum MessageResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7
    }

    public enum InstallState
    {
        Unknown = -1,
        Absent = 2,
        Local = 3
    }

    public class FeatureInfo
    {
        public FeatureInfo(string name, InstallState currentState, InstallState requestState)
        {
            Name = name;
            CurrentState = currentState;
            RequestState = requestState;
        }

        public string Name { get; }

        public InstallState CurrentState { get; }

        public InstallState RequestState { get; }
    }

    /// <summary>
    /// Fields 1..N hold the data; field 0 holds the template that formats them.
    /// </summary>
    public class Record : IDisposable
    {
        private readonly object[] _fields;

        public Record(int fieldCount)
        {
            _fields = new object[fieldCount + 1];
        }

        public int FieldCount
        {
            get { return _fields.Length - 1; }
        }

        public object this[int field]
        {
            get { return field < _fields.Length ? _fields[field] : null; }
            set { _fields[field] = value; }
        }

        /// <summary>
        /// The stand-in's record holds no engine handle to close.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Thrown when the user cancels a message box, as the engine's wrapper does.
    /// </summary>
    public class InstallCanceledException : Exception
    {
        public InstallCanceledException()
            : base("The installation was canceled by the user.")
        {
        }
    }
}
