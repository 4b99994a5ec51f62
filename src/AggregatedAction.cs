/*
 * Runs an ordered set of steps as one Windows Installer custom action, and the session's run mode
 * decides whether they are executed, rolled back or committed. On each run the shared properties
 * are deserialized from the custom action data, and one step environment is built from them. That
 * environment is handed to every step before the steps pass through ProcessSteps, which logs,
 * skips, repeats and interrupts them the same way in every state. During execution the steps that
 * succeeded are remembered, so a user exit rolls them back newest first.
 */
namespace Enterprise.Installation.CustomActions
{
    using System.Collections.Generic;
    using System.Linq;
    using Enterprise.Common;
    using Enterprise.Common.Logging;
    using Enterprise.Common.XmlSerialization;
    using Enterprise.Installation.CustomActions.Actions;
    using Microsoft.Deployment.WindowsInstaller;

    /// <summary>
    /// A composite action that allows running repeatedly with different installation states. An action is the finest piece
    /// of work that can be scheduled inside the Windows Installer engine.
    /// </summary>
    public abstract class AggregatedAction<TInstallerEnvironment, TProperties> : EnterpriseActionBase
        where TInstallerEnvironment : IInstallerEnvironment
        where TProperties : CommonActionProperties
    {
        /// <summary>
        /// The underlying steps that are to be invoked by this instance.
        /// </summary>
        private readonly IEnumerable<IAggregatedActionStep<TInstallerEnvironment, TProperties>> _actionSteps;

        /// <summary>
        /// A cache to avoid passing a lot of parameter all across the step methods.
        /// </summary>
        private AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties> _aggregatedActionStepEnvironment;

        /// <summary>
        /// Initializes a new instance of the <see cref="AggregatedAction&lt;TInstallerEnvironment, TProperties>"/> class.
        /// </summary>
        protected AggregatedAction(TInstallerEnvironment installerEnvironment, IEnumerable<IAggregatedActionStep<TInstallerEnvironment, TProperties>> actionSteps)
            : base(installerEnvironment, ErrorHandlingMode.Throw)
        {
            // The sequence is enumerated again by InitializeActionSteps and by every ProcessSteps
            // call, so it has to yield the same step instances each time; otherwise steps would
            // run without the environment given to them in Initialize.
            _actionSteps = actionSteps;
        }

        /// <summary>
        /// Gets the serialized form of the <see cref="P:ActionStepProperties"/>.
        /// </summary>
        protected virtual string SerializedActionStepPropeties
        {
            // Virtual so a derived action can read its properties from somewhere other than the
            // custom action data.
            get { return SessionManager.CustomActionData; }
        }

        /// <summary>
        /// Gets the properties for this aggregated action step. Is available only after the <see cref="M:InitializeActionStepProperties"/>
        /// routine is invoked.
        /// </summary>
        protected TProperties ActionStepProperties { get; private set; }

        /// <summary>
        /// Runs the steps according to the current installation state.
        /// </summary>
        protected override ActionResult RunActionWithPossibleRepetition()
        {
            // Order matters: the step environment captures ActionStepProperties and its culture,
            // and the steps receive that environment, so each call needs the one before it.
            InitializeActionStepProperties();
            InitializeActionStepEnvironment();
            InitializeActionSteps();

            // The state comes from the installer run mode, not from the deserialized data, because
            // InitializeActionStepProperties overwrites it.
            switch (ActionStepProperties.InstallationState)
            {
                case InstallationState.Execute:
                    return ExecuteSteps();
                case InstallationState.Rollback:
                    // In this case the whole list is rolled back in its declared order, unlike the
                    // reversed list used when execution breaks.
                    Rollback(_actionSteps);
                    return ActionResult.Success;
                case InstallationState.Commit:
                    Commit(_actionSteps);
                    return ActionResult.Success;
                default:
                    // GetInstallationState yields only the three handled values, so this is
                    // reached only if an override of InitializeActionStepProperties sets another
                    // state.
                    throw new InvalidEnumValueException(ActionStepProperties.InstallationState);
            }
        }

        /// <summary>
        /// Initializes the action properties field used for further execution.
        /// </summary>
        protected virtual void InitializeActionStepProperties()
        {
            // The silent flag is pushed to the interaction performer before any step runs, so the
            // steps see the right interaction mode.
            ActionStepProperties = InstallerEnvironment.XmlSerializerProvider.Deserialize<TProperties>(SerializedActionStepPropeties);
            ActionStepProperties.InstallationState = GetInstallationState();
            InstallerEnvironment.UserInteractionPerformer.IsSilent = ActionStepProperties.IsSilentInstallation;
        }

        /// <summary>
        /// Creates an instance of the <see cref="AggregatedActionStepEnvironment"/> to be passed to children.
        /// </summary>
        protected virtual AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties> CreateAggregatedActionStepEnvironment()
        {
            // Built after the properties are loaded, because the environment picks its resource
            // provider from their culture and keeps a reference to them.
            return new AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties>((TInstallerEnvironment)InstallerEnvironment, ActionStepProperties);
        }

        /// <summary>
        /// Disable a call to this method from outside.
        /// </summary>
        protected sealed override ActionResult ExecuteAction()
        {
            // All work goes through RunActionWithPossibleRepetition, so the single-step entry
            // point of the base class is closed off.
            throw new System.NotSupportedException("RunActionWithPossibleRepetition() should not call this method");
        }

        /// <summary>
        /// Hook around every attempt of every step in all three states. It runs inside the
        /// exception handling and the repeat loop of ProcessSteps, so an override that throws is
        /// treated like a failing step; the default simply calls invokeStepCore.
        /// </summary>
        protected virtual ActionResult InvokeStep(IAggregatedActionStep<TInstallerEnvironment, TProperties> step, System.Func<IAggregatedActionStep<TInstallerEnvironment, TProperties>, ActionResult> invokeStepCore)
        {
            return invokeStepCore.Invoke(step);
        }

        /// <summary>
        /// Initializes the <see cref="_aggregatedActionStepEnvironment"/> field used further for the execution.
        /// </summary>
        private void InitializeActionStepEnvironment()
        {
            _aggregatedActionStepEnvironment = CreateAggregatedActionStepEnvironment();
        }

        /// <summary>
        /// Rollback is tested before Commit; a session in neither mode counts as plain execution.
        /// </summary>
        private InstallationState GetInstallationState()
        {
            if (InstallerEnvironment.Session.GetMode(InstallRunMode.Rollback))
            {
                return InstallationState.Rollback;
            }

            if (InstallerEnvironment.Session.GetMode(InstallRunMode.Commit))
            {
                return InstallationState.Commit;
            }

            return InstallationState.Execute;
        }

        /// <summary>
        /// Every step is initialized, including those that ProcessSteps later skips because of
        /// ShouldExecute.
        /// </summary>
        private void InitializeActionSteps()
        {
            foreach (var step in _actionSteps)
            {
                step.Initialize(_aggregatedActionStepEnvironment);
            }
        }

        private ActionResult ExecuteSteps()
        {
            // Only steps whose call returned Success are recorded; skipped steps and the step that
            // produced the user exit are not, so they are not rolled back.
            var executedSteps = new List<IAggregatedActionStep<TInstallerEnvironment, TProperties>>();

            return ProcessSteps(
                _actionSteps,
                "execute",
                step =>
                {
                    var result = step.ExecuteAction();
                    if (result == ActionResult.Success)
                    {
                        executedSteps.Add(step);
                    }

                    return result;
                },
                step => step.ExecuteProgressBarText,
                () => Rollback(Enumerable.Reverse(executedSteps)));
        }

        private void Rollback(IEnumerable<IAggregatedActionStep<TInstallerEnvironment, TProperties>> stepsToRollback)
        {
            // The result of this pass is not checked, and a break runs nothing further.
            ProcessSteps(
                stepsToRollback,
                "rollback",
                step =>
                {
                    step.RollbackAction();
                    return ActionResult.Success;
                },
                step => step.RollbackProgressBarText,
                //// ReSharper disable ConvertClosureToMethodGroup
                () => Enterprise.Common.Actions.DoNothing());
                //// ReSharper restore ConvertClosureToMethodGroup
        }

        private void Commit(IEnumerable<IAggregatedActionStep<TInstallerEnvironment, TProperties>> stepsToCommit)
        {
            // Commit works like rollback: the caller ignores the result and a break does nothing
            // further.
            ProcessSteps(
                    stepsToCommit,
                    "commit",
                    step =>
                    {
                        step.CommitAction();
                        return ActionResult.Success;
                    },
                    step => step.CommitProgressBarText,
                    //// ReSharper disable ConvertClosureToMethodGroup
                    () => Enterprise.Common.Actions.DoNothing());
                    //// ReSharper restore ConvertClosureToMethodGroup
        }

        /// <summary>
        /// Drives one pass over the steps for any state. A step whose ShouldExecute is false is
        /// logged as SKIP and passed over. Otherwise it is logged as START, given its progress text
        /// and invoked, with exceptions routed through ProcessActionStepException, and the call
        /// repeats while ShouldRepeatActionExecution asks for it. Only UserExit stops the pass,
        /// after breakAction runs; any other final result, failure included, is logged as FINISH
        /// and the next step follows.
        /// </summary>
        private ActionResult ProcessSteps(
            IEnumerable<IAggregatedActionStep<TInstallerEnvironment,TProperties>> stepsToProcess,
            string stepProcessingMessage,
            System.Func<IAggregatedActionStep<TInstallerEnvironment, TProperties>, ActionResult> executeStep,
            System.Func<IAggregatedActionStep<TInstallerEnvironment, TProperties>, string> descriptionGetter,
            System.Action breakAction)
        {
            foreach (var step in stepsToProcess)
            {
                var currentActionStepName = step.ToString();
                if (!step.ShouldExecute)
                {
                    Log(string.Format("(SKIP) {0} {1}", stepProcessingMessage, currentActionStepName));
                    continue;
                }

                Log(string.Format("(START) {0} {1}", stepProcessingMessage, currentActionStepName));

                // Reset for each step. They are filled only by the exception handler, so a step
                // that never throws passes an empty text and false to the repeat decision.
                var stepAdditionalInfo = string.Empty;
                bool isAdditionalInfoHumanReadable = false;

                ActionResult actionResult;

                // do execute
                do
                {
                    actionResult = ExceptionHandling.CriticalExceptionSafeHandle(
                        () =>
                        {
                            InstallerEnvironment.Session.SetProgressMessage(descriptionGetter.Invoke(step));
                            return InvokeStep(step, executeStep);
                        },
                        exception => ProcessActionStepException(
                            stepProcessingMessage,
                            currentActionStepName,
                            exception,
                            out stepAdditionalInfo,
                            out isAdditionalInfoHumanReadable));
                }
                // The result is passed by ref, so the repeat decision can replace it; the last
                // argument is true for every installation mode except Delete.
                while (ShouldRepeatActionExecution(
                    step.GetType().Name,
                    _aggregatedActionStepEnvironment.ResourceProvider,
                    ref actionResult,
                    stepAdditionalInfo,
                    isAdditionalInfoHumanReadable,
                    ActionStepProperties.InstallationMode != InstallationMode.Delete));
                    
                if (actionResult == ActionResult.UserExit)
                {
                    Log(string.Format("(BREAK) {0} {1}", stepProcessingMessage, currentActionStepName));
                    breakAction();
                    return actionResult;
                }

                Log(string.Format("(FINISH) {0} {1}", stepProcessingMessage, currentActionStepName));
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Logs the step at Error severity, then lets the base class map the exception to a result
        /// and to the extra information used by the repeat decision.
        /// </summary>
        private ActionResult ProcessActionStepException(
            string stepProcessingMessage,
            string currentActionStepName,
            System.Exception exception,
            out string stepAdditionalInfo,
            out bool isAdditionalInfoHumanReadable)
        {
            Log(string.Format("(EXCEPTION) {0} {1}", stepProcessingMessage, currentActionStepName), EventSeverity.Error);
            return ProcessActionException(exception, out stepAdditionalInfo, out isAdditionalInfoHumanReadable);
        }
    }
}
