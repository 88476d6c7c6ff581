using System;
using System.IO;

using Dazzle.Model;

namespace Dazzle
{
    /// <summary>
    /// Settings of the credentials library; the host program sets them at start-up.
    /// </summary>
    public static class Config
    {
        public static string CredSaveDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dazzle", "Credentials");

        public static AllowSavePassword AllowSavePassword = AllowSavePassword.FromDeliveryServices;

        public static bool FastConnectAPISupportEnabled = false;
    }
}
