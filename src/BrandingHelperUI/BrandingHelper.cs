using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrandingHelper
{
    /// <summary>
    /// Loads the native branding library and resolves its exports: kernel32 on Windows, libdl
    /// elsewhere (Mono maps kernel32 to a few built-ins only, without LoadLibraryW).
    /// </summary>
    public static class BrandingHelper
    {
        private const int RTLD_NOW = 2;

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr Win32GetProcAddress(IntPtr module, string procName);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static string BrandName => "Dazzle";

        /// <summary>
        /// Loads the branding library at path, or the default one beside this assembly when path is
        /// empty; the independent browser uses the same library. Gives IntPtr.Zero when it cannot
        /// be loaded.
        /// </summary>
        public static IntPtr GetBrandingDLLHandle(string path, bool isIndependentBrowser)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(BrandingHelper).Assembly.Location),
                    IsWindows ? "BrandingHelper.dll" : "libBrandingHelper.so");
            }
            return IsWindows ? LoadLibrary(path) : dlopen(path, RTLD_NOW);
        }

        public static IntPtr GetProcAddress(IntPtr handle, string name)
        {
            return IsWindows ? Win32GetProcAddress(handle, name) : dlsym(handle, name);
        }
    }
}
