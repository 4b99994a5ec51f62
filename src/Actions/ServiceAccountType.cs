/*
 * Whether a service runs under a user account or locally.
 */
namespace Enterprise.Installation.CustomActions.Actions
{
    public enum ServiceAccountType
    {
        UserAccount,
        Local
    }
}
