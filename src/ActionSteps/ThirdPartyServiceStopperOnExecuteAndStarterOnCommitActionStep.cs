/*
 * Stops a named Windows service during execute and starts it again on commit or rollback. The step
 * runs only when the caller's predicate on the properties holds and a service with exactly that
 * name is installed. The installed-service check queries the service list each time ShouldExecute
 * is read. Progress texts are localized templates filled with the service name, and rollback and
 * commit both use the start text.
 */
using System;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Enterprise.Resources.Strings;
using System.ServiceProcess;

namespace Enterprise.Installation.CustomActions.ActionSteps {

	/// <summary>
	/// Stops 3rd-party service on Execute and starts it again on Commit 
	/// </summary>
	public class ThirdPartyServiceStopperOnExecuteAndStarterOnCommitActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		private readonly ServiceManager _serviceManager;
		private readonly string _serviceName;
		private readonly Func<TProperties, bool> _shouldExecute;

		#region AggregatedActionSteps members

		public ThirdPartyServiceStopperOnExecuteAndStarterOnCommitActionStep(string serviceName, Func<TProperties, bool> shouldExecute) {

			_serviceManager = new ServiceManager(serviceName);
			_serviceName = serviceName;
			_shouldExecute = shouldExecute;
		}

		public override bool ShouldExecute {
			// The predicate is evaluated first, so the service list is queried only when the
			// predicate allows the step.
			get { return _shouldExecute(ActionStepEnvironment.Properties) && IsServiceInstalled(); }
		}

		public override string ExecuteProgressBarText {
			get { return ActionStepEnvironment.ResourceProvider.GetString_InstallationActionStep_StopThirdPartyServiceTemplate(_serviceName); }
		}

		public override string CommitProgressBarText {
			get { return ActionStepEnvironment.ResourceProvider.GetString_InstallationActionStep_StartThirdPartyServiceTemplate(_serviceName); }
		}

		public override string RollbackProgressBarText {
			get { return ActionStepEnvironment.ResourceProvider.GetString_InstallationActionStep_StartThirdPartyServiceTemplate(_serviceName); }
		}

		public override ActionResult ExecuteAction() {
			_serviceManager.StopService();
			return ActionResult.Success;
		}

		public override void RollbackAction() {
			_serviceManager.StartService();
		}

		public override void CommitAction() {
			// At commit the service is stopped and then started, in that order; rollback only
			// starts it.
			_serviceManager.StopService();
			_serviceManager.StartService();
		}

		private bool IsServiceInstalled() {
			// Service names are compared with ordinal, case-sensitive equality.
			return ServiceController.GetServices().Any(s => s.ServiceName == _serviceName);
		}

		#endregion
	}
}
