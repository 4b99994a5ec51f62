/*
 * Whether SQL access uses the current account or a user account.
 */
namespace Enterprise.Installation.CustomActions.Actions
{
    public enum SqlAccountType
    {
        CurrentAccount,
        UserAccount
    }
}
