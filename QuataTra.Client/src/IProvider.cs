/*
 * Declares the provider contract: authorization, authentication, key authorization and fetching
 * the password list, with error text passed back through ref strings; it also defines AD sync and
 * user import mode enums.
 */
using System;
using QuataTra.Client.v2;
using QuataTra.Common;
using Constants = QuataTra.Common.Constants;

namespace QuataTra.Client
{
    public enum ADSyncFlag {
        None = 0,
        ReportMismatch = 1,
        UpdateAD = 2,
        MirrorAD = 3,
        AzureAD = 4
    }

    public interface IProvider
    {
        string AppKey { get; }
        APIV2Authentication Authorize(ref string errorMsg);
        Version AppVersion { get; set; }
        bool Authenticate(ref string errorMsg);
        APIKeys AuthorizeKeys(string key, string secret, string passphrase, long clientId, ref string errorMsg);
        APICredentialList GetListOfPasswords(string stateID, bool windowsOnly, APICredentialList previousPasswordList, Constants.PasswordIntegration? integrationType, APIKeys apiKeys = null);
    }

    public enum ImportUserMode
    {
        None = 0,
        Regular = 1,
        Lite = 2,
    }
}
