/*
 * Declares a P/Invoke binding that passes a user name, domain, old and new password as UTF-16
 * strings to a native export and returns its unsigned result.
 */
using System.Runtime.InteropServices;

namespace Dazzle.Credentials
{
    internal static class AppReceiverDLL
    {
        /// <summary>
        /// Cdecl must match how the native export was built, or the stack is left unbalanced after
        /// each call.
        /// </summary>
        [DllImport("ReceiverShim.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint DomainChangePassword(
            [MarshalAs(UnmanagedType.LPWStr)]
             string userName,
            [MarshalAs(UnmanagedType.LPWStr)]
             string domainName,
            [MarshalAs(UnmanagedType.LPWStr)]
             string oldPassword,
            [MarshalAs(UnmanagedType.LPWStr)]
             string newPassword);
    }
}
