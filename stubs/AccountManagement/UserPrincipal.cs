// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not ship: UserPrincipal.Current is
// the current user's entry in the Active Directory stand-in of Enterprise.Common (the domain named by the
// setting DIRECTORY_STANDIN_DOMAIN). Copied beside the programs, where Mono loads it. See the README.
using System;

namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal
    {
        protected Principal(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; }
    }

    public class UserPrincipal : Principal
    {
        private UserPrincipal(string distinguishedName)
            : base(distinguishedName)
        {
        }

        /// <summary>
        /// The user this process runs as, in the domain's Users container.
        /// </summary>
        public static UserPrincipal Current
        {
            get
            {
                var domain = Environment.GetEnvironmentVariable("DIRECTORY_STANDIN_DOMAIN");
                if (string.IsNullOrEmpty(domain))
                {
                    throw new InvalidOperationException("This machine is in no domain.");
                }

                return new UserPrincipal("CN=" + Environment.UserName + ",CN=Users," + domain);
            }
        }
    }
}
