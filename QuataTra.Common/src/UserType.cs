namespace QuataTra.Common
{
    /// <summary>
    /// What a logon check found: NotExist when the account or its password is wrong, NotAdmin for
    /// any account that logged on, with DomainAdmin and RemoteAndLocalAdmin added for its rights.
    /// </summary>
    public enum UserType
    {
        NotExist,
        NotAdmin,
        DomainAdmin,
        RemoteAndLocalAdmin
    }
}
