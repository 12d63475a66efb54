/*
 * Logon check outcomes; LogOnHelper.LogOn sets only the first four.
 */
namespace QuataTra.Common
{
    public enum LogonAttemptStatus
    {
        Success,
        UserNotExist,
        PasswordMismatch,
        GeneralFailure,
        AccountLocked,
        AccountDisabled
    }
}
