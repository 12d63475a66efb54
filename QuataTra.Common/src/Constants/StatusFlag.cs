namespace QuataTra.Common.Constants
{
    /// <summary>
    /// The result of a credential check or update, sent back to the vault with each credential.
    /// </summary>
    public enum StatusFlag
    {
        NONE = 0,
        PASSWORD_MATCH = 1,
        PASSWORD_MISMATCH = 2,
        DIRECTORY_ENTRY_MISSING = 3,
        USER_ACCOUNT_LOCKED = 4,
        USER_ACCOUNT_DISABLED = 5,
        ACCOUNT_EXPIRED = 6,
        USER_SHOULD_RESET_PASSWORD_NEXT_LOGIN = 7,
        DOMAIN_CONTROLLER_UNREACHABLE = 8,
        CHANGE_FAILED = 9,
        MISSING_USER_AUTO_CREATE_ABORTED = 10,
        CREATE_USER_WITH_CURRENT_PASSWORD = 11,
        OTHER_ERROR = 12
    }
}
