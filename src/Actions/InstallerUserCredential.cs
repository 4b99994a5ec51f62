using System.Net;

namespace Enterprise.Installation.CustomActions.Actions
{
	/// <summary>
	/// The account a service runs as, kept in the serialized action properties.
	/// </summary>
	public class InstallerUserCredential
	{
		private const string HiddenPassword = "********";

		public ServiceAccountType AccountType { get; set; }

		public string Domain { get; set; } = string.Empty;

		public string UserName { get; set; } = string.Empty;

		public string Password { get; set; } = string.Empty;

		/// <summary>
		/// Splits an account name given as "DOMAIN\name" or "name@domain"; a plain name has no domain.
		/// </summary>
		public static InstallerUserCredential Create(ServiceAccountType accountType, string accountName, string password)
		{
			var credential = new InstallerUserCredential { AccountType = accountType, UserName = accountName ?? string.Empty, Password = password ?? string.Empty };

			var separatorIndex = credential.UserName.IndexOf('\\');
			if (separatorIndex >= 0)
			{
				credential.Domain = credential.UserName.Substring(0, separatorIndex);
				credential.UserName = credential.UserName.Substring(separatorIndex + 1);
			}
			else if ((separatorIndex = credential.UserName.LastIndexOf('@')) >= 0)
			{
				credential.Domain = credential.UserName.Substring(separatorIndex + 1);
				credential.UserName = credential.UserName.Substring(0, separatorIndex);
			}

			return credential;
		}

		public NetworkCredential GetNetworkCredential()
		{
			return new NetworkCredential(UserName, Password, Domain);
		}

		/// <summary>
		/// "DOMAIN\name", or the plain name where there is no domain.
		/// </summary>
		public string GetSamCompatibleName()
		{
			return string.IsNullOrEmpty(Domain) ? UserName : Domain + "\\" + UserName;
		}

		/// <summary>
		/// Masks the password, so that the credential can be logged.
		/// </summary>
		public void HidePassword()
		{
			Password = HiddenPassword;
		}
	}
}
