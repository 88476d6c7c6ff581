using System;

using Dazzle.Model;

namespace Dazzle.Credentials
{
    /// <summary>
    /// Where a manager takes the credentials of its requests from.
    /// </summary>
    public enum SSOMode
    {
        CredsFromSSP,
        CredsFromAuthMan,
        FallbackAfterAuthManFailure
    }

    /// <summary>
    /// The credentials of one store and call type, as CredManager.GetForStore hands them out.
    /// </summary>
    public interface ICredManager : IDisposable
    {
        bool IsValidFor(Uri serviceURI);
        CredentialType CredentialType { get; }
        bool CredsAreVolatile { get; }
        SSOMode SSOMode { get; set; }
        void ScrubCredentials(bool ondisk, bool keepusername);
        CredChangeStatus PromptUser();
        CredChangeStatus PromptForNewPassword();
        Reply ProxyRequest(CallType type, Request request);
    }

    /// <summary>
    /// What the sign-in dialog shows and sets.
    /// </summary>
    internal interface ISetPassword
    {
        string ServiceName { get; }
        string Scheme { get; }
        CredentialType AllowedCredentialTypes { get; }
        bool MaySavePassword { get; }
        bool SavePasswordInitiallyChecked { get; }
        string Username { get; }
        string Domain { get; }
        string Host { get; }
        bool UseIntegrated { get; }
        void SetUseIntegrated(bool save);
        bool SetUserDomPass(string user, string dom, PasswordContainer password, bool saveUser, bool savePass);
    }

    /// <summary>
    /// What the change-password dialog shows and calls.
    /// </summary>
    internal interface IChangePassword
    {
        string Scheme { get; }
        string ServiceName { get; }
        bool MaySavePassword { get; }
        string Username { get; }
        ChangePasswordResult ChangePassword(PasswordContainer oldpassword, PasswordContainer newpassword, bool saveUser, bool savePass);
    }
}
