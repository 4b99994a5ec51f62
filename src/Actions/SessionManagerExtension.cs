/*
 * Reads the silent-install flag from wherever it is available. During commit or rollback it comes
 * from the deserialized CustomActionData, otherwise from the live session. A patch always counts
 * as not silent.
 */
using Enterprise.Common.XmlSerialization;

namespace Enterprise.Installation.CustomActions.Actions
{
	public static class SessionManagerExtension
	{
		public static bool GetSilentInstallationSafely<TProperties>(this SessionManager sessionManager, IXmlSerializerProvider xmlSerializerProvider) where TProperties : CommonActionProperties
		{
			if (sessionManager.IsScheduledCommitOrRollback)
			{
				var actionProperties = xmlSerializerProvider.Deserialize<TProperties>(sessionManager.CustomActionData);
				return !actionProperties.IsPatch && actionProperties.IsSilentInstallation;
			}

			return !sessionManager.IsPatch && sessionManager.IsSilentInstallation;
		}
	}
}
