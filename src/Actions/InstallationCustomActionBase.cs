/*
 * Runs one installer custom action inside a shared logging, error-mapping and retry loop. Run
 * returns UserExit without executing if the user has already interrupted. Otherwise it calls the
 * subclass's ExecuteAction and maps any exception to a result through the error-handling mode. A
 * Failure result raises an Abort/Retry/Ignore prompt, and the answer either repeats the action or
 * sets the final result. GetInstallationMode turns session properties into install, upgrade,
 * repair, removal or patch mode for subclasses to branch on.
 */
using System;
using System.Reflection;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	public abstract class InstallationCustomActionBase<TSessionManager, TInstallerEnvironment>
		where TSessionManager : SessionManager, new()
		where TInstallerEnvironment : IInstallerEnvironment
	{
		protected TSessionManager SessionManager { get; }
		protected TInstallerEnvironment InstallerEnvironment { get; }
		private readonly ErrorHandlingMode _errorHandlingMode;

		protected abstract ActionResult ExecuteAction();

		protected InstallationCustomActionBase(TInstallerEnvironment installerEnvironment, ErrorHandlingMode errorHandlingMode = ErrorHandlingMode.Throw)
		{
			InstallerEnvironment = installerEnvironment;
			_errorHandlingMode = errorHandlingMode;
			// The session manager is created here, so every later property read goes through the
			// same session as the installer environment.
			SessionManager = new TSessionManager { Session = installerEnvironment.Session };
			// The silent flag is copied from the session only when the action is not a scheduled
			// commit or rollback.
			if (!SessionManager.IsScheduledCommitOrRollback)
			{
				InstallerEnvironment.UserInteractionPerformer.IsSilent = SessionManager.IsSilentInstallation;
			}
		}

		public ActionResult Run()
		{
			DebugHelper.AttachDebuggerIfRequired();
			Log($"Start custom action execution: {GetType()}");

			if (InstallerEnvironment.UserInteractionPerformer.InstallationInterrupted)
			{
				Log("Installation interrupted by user");
				return ActionResult.UserExit;
			}

			var result = RunActionWithPossibleRepetition();

			Log($"Stop custom action execution. Action={GetType()}; Result={result}");
			return result;
		}

		protected InstallationMode GetInstallationMode()
		{
			// new Version throws on a ProductVersion that is not a dotted number string.
			var productVersion = new Version(SessionManager.ProductVersion);
			var previousInstalledVersion = SessionManager.PreviousInstalledVersion;

			bool isPatch = !string.IsNullOrEmpty(InstallerEnvironment.Session["PATCH"]);

			// The checks run in a fixed order: removal first, then reinstall, then a version
			// downgrade, then a plain install. For example, ReinstallMode set with 2.0.0 against
			// an installed 2.0.0 gives Repair, with 2.1.0 it gives Upgrade, and no ReinstallMode
			// with 1.0 against 2.0 gives DeletePatch.
			if (SessionManager.Remove == "ALL")
			{
				return isPatch ? InstallationMode.DeletePatch : InstallationMode.Delete;
			}

			if (!string.IsNullOrEmpty(SessionManager.ReinstallMode))
			{
				return productVersion == previousInstalledVersion ? InstallationMode.Repair : InstallationMode.Upgrade;
			}

			if (productVersion < previousInstalledVersion)
			{
				return InstallationMode.DeletePatch;
			}

			return isPatch ? InstallationMode.InstallPatch : InstallationMode.Install;
		}

		protected virtual ActionResult RunActionWithPossibleRepetition()
		{
			// Both out values survive between loop passes. A Failure returned without an exception
			// reuses the last exception's text, or the empty string on the first pass, which leads
			// to the generic localized message.
			string actionAdditionalInfo = string.Empty;
			bool isAdditionalInfoHumanReadable = false;

			ActionResult result;

			do
			{
				result = ExceptionHandling.CriticalExceptionSafeHandle(ExecuteAction, exception => ProcessActionException(exception, out actionAdditionalInfo, out isAdditionalInfoHumanReadable));
			} while (ShouldRepeatActionExecution(GetType().Name, InstallerEnvironment.ResourceProvider, ref result, actionAdditionalInfo, isAdditionalInfoHumanReadable));

			return result;
		}

		/// <summary>
		/// In SkipErrors mode the result is Success and no prompt follows. An
		/// InstallCanceledException always becomes UserExit, whatever the mode.
		/// </summary>
		protected ActionResult ProcessActionException(Exception exception, out string additionalInfo, out bool isAdditionalInfoHumanReadable)
		{
			ActionResult actionResult = ProcessException(exception);

			InstallerEnvironment.Logger.WriteError(exception);

			additionalInfo = exception.Message;

			isAdditionalInfoHumanReadable = exception is HumanReadableException;

			if (exception is InstallCanceledException)
			{
				return ActionResult.UserExit;
			}

			return actionResult;
		}

		protected bool ShouldRepeatActionExecution(string stepName, IResourceProvider resourceProvider, ref ActionResult result, string additionalInfo, bool isAdditionalInfoHumanReadable, bool hideIgnoreButton = true)
		{
			// Success, UserExit and NotExecuted end the loop at once, so only a Failure asks the
			// user.
			if (result != ActionResult.Failure)
			{
				return false;
			}

			string errorMessage = GetErrorMessage(additionalInfo, isAdditionalInfoHumanReadable, stepName, resourceProvider);

			switch (InstallerEnvironment.UserInteractionPerformer.AskUserAbortRetryIgnoreQuestion(errorMessage, InstallerMessageBoxIcon.Exclamation, hideIgnoreButton, InstallerMessageBoxResult.Abort))
			{
				case InstallerMessageBoxResult.Retry:
					// Retry resets the result to NotExecuted and returns true, so the loop calls
					// ExecuteAction again.
					result = ActionResult.NotExecuted;
					Log($"{GetType()} User has selected to repeat the action");
					return true;
				case InstallerMessageBoxResult.Ignore:
					result = ActionResult.NotExecuted;
					Log($"{GetType()} User has selected to ignore the action");
					return false;
				case InstallerMessageBoxResult.Abort:
					result = ActionResult.UserExit;
					Log($"{GetType()} User has selected to abort the action");
					return false;
				default:
					throw new NotSupportedException();
			}
		}

		protected void Log(string messageFormatString, EventSeverity severity = EventSeverity.Trace)
		{
			InstallerEnvironment.Logger.Write(severity, messageFormatString);
		}

		private ActionResult ProcessException(Exception exception)
		{
			ActionResult actionResult = GetActionResult();
			InternalWrite(exception);
			// A type-load failure hides its real causes in LoaderExceptions, so each one is
			// written separately.
			ReflectionTypeLoadException reflectionTypeLoadException = exception as ReflectionTypeLoadException;
			if (reflectionTypeLoadException != null)
			{
				foreach (Exception innerException in reflectionTypeLoadException.LoaderExceptions)
				{
					InternalWrite(innerException);
				}
			}

			return actionResult;
		}

		private void InternalWrite(Exception exception)
		{
			string errorMessage = $"Exception: {exception}";
			InstallerEnvironment.Logger.WriteError(errorMessage);

			if (_errorHandlingMode == ErrorHandlingMode.ShowErrorMessage)
			{
				InstallerEnvironment.UserInteractionPerformer.InformUser(errorMessage, InstallerMessageBoxIcon.Critical);
			}
		}

		private ActionResult GetActionResult()
		{
			return _errorHandlingMode == ErrorHandlingMode.SkipErrors ? ActionResult.Success : ActionResult.Failure;
		}

		private static string GetErrorMessage(string additionalInfo, bool isAdditionalInfoHumanReadable, string stepName, IResourceProvider resourceProvider)
		{
			// stepName is the action's class name, so a non-readable error is wrapped in a
			// localized message that names the failing step, with or without the exception text.
			if (!isAdditionalInfoHumanReadable)
			{
				return
					additionalInfo.IsNullOrWhiteSpace()
					? EnterpriseResourcesStringsResourceProviderHelper.GetString_ActionStep_CompletedWithError(resourceProvider, stepName)
					: EnterpriseResourcesStringsResourceProviderHelper.GetString_ActionStep_CompletedWithSpecifiedError(resourceProvider, additionalInfo, stepName);
			}

			// A human-readable message is shown as is, so it must not be empty.
			Guard.CheckNotEmpty(additionalInfo, nameof(additionalInfo));
			return additionalInfo;
		}
	}
}
