/*
 * Account states; Active is zero, so a default value means active.
 */
namespace Shared.Storage.Users
{
    public enum ServerUserStatus
    {
        Active = 0,
        PendingActivation = 1,
        PendingPasswordReset = 2,
    }
}
