/*
 * Supplies the default behaviour for aggregated steps. The environment handed over in Initialize
 * is stored and exposed through typed shortcuts for the installer environment, resources,
 * properties and installation mode. By default a step always runs and shows no progress text. Its
 * ExecuteAction returns UserExit when the user has interrupted the installation and otherwise only
 * checks that Initialize supplied an environment. Overrides that call these base members keep both
 * the interruption check and the environment check.
 */
namespace Enterprise.Installation.CustomActions
{
    using Enterprise.Common;
    using Enterprise.Common.Logging;
    using Microsoft.Deployment.WindowsInstaller;

    public abstract class AggregatedActionStepBase<TInstallerEnvironment, TProperties> : IAggregatedActionStep<TInstallerEnvironment, TProperties>
        where TInstallerEnvironment : IInstallerEnvironment
        where TProperties : CommonActionProperties 
    {
        public virtual bool ShouldExecute
        {
            get
            {
                CheckActionStepEnvironment();
                return true;
            }
        }

        public virtual string ExecuteProgressBarText
        {
            get { return string.Empty; }
        }

        public virtual string CommitProgressBarText
        {
            get { return string.Empty; }
        }

        public virtual string RollbackProgressBarText
        {
            get { return string.Empty; }
        }

        public virtual void Initialize(AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties> environment)
        {
            ActionStepEnvironment = environment;
        }

        public virtual ActionResult ExecuteAction()
        {
            // The interruption check comes first, so an interrupted installation stops every step
            // that calls this base method before it does any work; AggregatedAction then rolls
            // back the steps that completed.
            if (InstallerEnvironment.UserInteractionPerformer.InstallationInterrupted)
            {
                Log("Installation interrupted by user");
                return ActionResult.UserExit;
            }

            CheckActionStepEnvironment();

            return ActionResult.Success;
        }

        public virtual void RollbackAction()
        {
            CheckActionStepEnvironment();
        }

        public virtual void CommitAction()
        {
            CheckActionStepEnvironment();
        }

        /// <summary>
        /// Null until Initialize is called; every shortcut below reads through it.
        /// </summary>
        protected AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties> ActionStepEnvironment { get; private set; }

        protected TInstallerEnvironment InstallerEnvironment
        {
            get { return ActionStepEnvironment.InstallerEnvironment; }
        }

        protected Enterprise.Common.Localizing.IResourceProvider ResourceProvider
        {
            get { return ActionStepEnvironment.ResourceProvider; }
        }

        protected TProperties Properties
        {
            get { return ActionStepEnvironment.Properties; }
        }

        protected bool IsServiceInstalling
        {
            get { return Properties.IsServiceInstalled; }
        }

        protected bool IsInstall
        {
            get { return Properties.InstallationMode == InstallationMode.Install; }
        }

        protected bool IsUpgrade
        {
            get { return Properties.InstallationMode == InstallationMode.Upgrade; }
        }

        protected bool IsPatchInstall
        {
            get { return Properties.InstallationMode == InstallationMode.InstallPatch; }
        }

        protected bool IsDelete
        {
            get { return Properties.InstallationMode == InstallationMode.Delete; }
        }

        protected bool IsRepair
        {
            get { return Properties.InstallationMode == InstallationMode.Repair; }
        }

        protected bool IsInstallOrUpgrade
        {
            // Patch installation and repair are not included.
            get { return IsInstall || IsUpgrade; }
        }

        protected bool IsInstallOrUpgradeOrRepair
        {
            get { return IsInstallOrUpgrade || IsRepair; }
        }

        /// <summary>
        /// The text is written as it is; no formatting is applied, despite the parameter name.
        /// </summary>
        protected void Log(string messageFormatString, EventSeverity severity = EventSeverity.Info)
        {
            InstallerEnvironment.Logger.Write(severity, messageFormatString);
        }

        /// <summary>
        /// Runs the action and, if it throws, logs the full exception text as an error and carries
        /// on; the zero values only satisfy the helper's need for a result.
        /// </summary>
        protected void ExecuteIgnoringErrors(System.Action execute)
        {
            ExceptionHandling.CriticalExceptionSafeHandle(
                () =>
                {
                    execute();
                    return 0;
                },
                exception =>
                {
                    Log(exception.ToString(), EventSeverity.Error);
                    return 0;
                });
        }

        private void CheckActionStepEnvironment()
        {
            // Wrapping the property in an anonymous object lets the guard see its name together
            // with its value.
            AdvancedGuard.CheckValuesNotNull(new { ActionStepEnvironment });
        }
    }
}
