namespace QuataTra.Common.Constants
{
    /// <summary>
    /// The credential's directory mode, numbered as the vault's codes.
    /// </summary>
    public enum PasswordIntegration
    {
        REPORT_MISMATCHES = 1,
        MIRROR_PELREVIO = 2,
        MIRROR_AD = 3
    }
}
