/*
 * Checks that the service's TCP port is usable by briefly hosting a do-nothing WCF service on the
 * endpoint the subclass describes. If building the host throws a CommunicationException, the port
 * is treated as occupied and the message is logged. ExecuteAction then throws an
 * ApplicationException whose localized text carries the port number. If the host is built without
 * such an exception, the step succeeds.
 */
using System;
using System.ServiceModel;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Enterprise.Common.ServiceInfrastructure;
using Enterprise.Common.Services.Wcf;
using Enterprise.Resources.Strings;
using Microsoft.Deployment.WindowsInstaller;
using System.Globalization;
using Enterprise.Common.Logging;
using Enterprise.Configuration.Client;

namespace Enterprise.Installation.CustomActions.ActionSteps {

	public abstract class CheckServicePortIsFreeActionStepBase<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		#region abstract

		protected abstract int ServicePort { get; }
		protected abstract WcfServiceTcpEndpointDescriber GetServiceEndpointDescriber();

		#endregion

		#region IAggregatedActionStep members

		public override string ExecuteProgressBarText {
			get { return ActionStepEnvironment.ResourceProvider.GetString_InstallerAction_CheckServicePortIsFree(); }
		}

		public override ActionResult ExecuteAction() {
			if (IsServicePortOccupied()) {
				throw new ApplicationException(
					ActionStepEnvironment.ResourceProvider.GetString_InstallerAction_ServicePortIsOccupied(ServicePort.ToString(CultureInfo.InvariantCulture)));
			}
			return ActionResult.Success;
		}

		#endregion

		/// <summary>
		/// Returns false once the ServiceHostManager constructor completes without a
		/// CommunicationException; leaving the using block disposes the host again. Exceptions of
		/// any other type are not caught and propagate out of the step.
		/// </summary>
		private bool IsServicePortOccupied() {
			var endpointDescriber = GetServiceEndpointDescriber();
			var portChecker = new ServicePortIsFreeCheckerDumpService();
			try {
				using (new ServiceHostManager(PublishedService.CreatePublishedService<IServicePortIsFreeCheckerDumpService>(portChecker, true, true),
					endpointDescriber, null, false, NullAdditionalServiceBehaviorConfigurator.Instance, ConnectionTimeout.DefaultTimeout,
					new EmptyComponentLogger(), EventSeverity.Information)) {
					return false;
				}
			}
			catch (CommunicationException exception) {
				Log(exception.Message, EventSeverity.Error);
				return true;
			}
		}

		/// <summary>
		/// Minimal contract that gives the test host something to publish; nothing in this class
		/// calls its single operation.
		/// </summary>
		[ServiceContract]
		public interface IServicePortIsFreeCheckerDumpService {
			[OperationContract]
			void TestMethod();
		}

		public class ServicePortIsFreeCheckerDumpService : IServicePortIsFreeCheckerDumpService {
			public void TestMethod() {
				/*This method is empty by design, as we need to quickly check if the port is free.
				Enough checker condition are verify in wcf layer*/
			}
		}
	}
}
