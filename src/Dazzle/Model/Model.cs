using System;

namespace Dazzle.Model
{
    [Flags]
    public enum CredentialType
    {
        None = 0,
        UserDomPassword = 1,
        Integrated = 2
    }

    public enum CallType
    {
        Menu,
        Launch,
        Post
    }

    public enum ChangePasswordMethod
    {
        DirectOnly,
        Proxy,
        DirectWithFallback
    }

    /// <summary>
    /// The native helper returns these numbers.
    /// </summary>
    public enum ChangePasswordResult
    {
        Success = 0,
        ErrorOldPasswordInvalid = 1,
        ErrorNewPasswordInvalid = 2,
        ErrorOperationFailed = 3
    }

    /// <summary>
    /// What a credentials dialog returns; UserChanged when a new user or domain was entered.
    /// </summary>
    public enum CredChangeStatus
    {
        Cancelled,
        Changed,
        UserChanged
    }

    public enum AllowSavePassword
    {
        Never,
        HttpsOnly,
        Always,
        FromDeliveryServices
    }
}
