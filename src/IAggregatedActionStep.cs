/*
 * Contract for one step of an aggregated installer action. A step receives its environment through
 * Initialize and reports through ShouldExecute whether it runs. It supplies progress text for the
 * execute, commit and rollback phases and carries out each phase. Generic constraints tie every
 * step to an installer environment type and a CommonActionProperties type.
 */
using Common.Configuration;
using Enterprise.Configuration.Cryptography;
using Enterprise.Installation.CustomActions.Actions;
using Enterprise.Resources.Localizing;

// ReSharper disable once CheckNamespace
namespace Enterprise.Installation.CustomActions
{
    using Common.ActiveDirectory;
    using Common.Localizing;
    using Common.Logging;
    using Common.XmlSerialization;
    using Microsoft.Deployment.WindowsInstaller;
    using IInstallationProgressConsumer=Enterprise.Common.IInstallationProgressConsumer;

    public interface IAggregatedActionStep<TInstallerEnvironment, TProperties> 
        where TInstallerEnvironment : IInstallerEnvironment
        where TProperties : CommonActionProperties
    {
        void Initialize(AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties> environment);

        bool ShouldExecute { get; }

        string ExecuteProgressBarText { get; }

        string CommitProgressBarText { get; }

        string RollbackProgressBarText { get; }
      
        /// <summary>
        /// The group registration override returns Success or throws.
        /// </summary>
        ActionResult ExecuteAction();

        void RollbackAction();

        void CommitAction();
    }

}
