using Dazzle;
using Dazzle.Logger;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Dazzle.Credentials
{
    /// <summary>
    /// Manages saved credentials.  This includes encryption.
    /// </summary>
    public static class CredentialStorage
    {
        /// <summary>
        /// All saved credentials will be erased if possible if this is called.  This is to handle sign out.
        /// 
        /// During Staging mode the user has an opportunity to sign in using Self service password management.  Once we go interactive we don't want that abused
        /// to compromise the encrypted storage.
        /// </summary>
        public static bool ScrubAllStoredCredentials()
        {
            return ScrubAllStoredCredentials(Config.CredSaveDir);
        }

        public static bool ScrubAllStoredCredentials(string dir)
        {
            try
            {
                bool result = true;
                // The extension check is repeated because the pattern match can also return longer
                // extensions, such as ".data", under short-name matching.
                foreach (string file in Directory.GetFiles(dir, "*.dat"))
                {
                    if (file.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!CredentialEncryptor.ScrubFile(file))
                        {
                            // One failed file does not stop the scrub; the rest are still
                            // attempted, and the result reports false.
                            result = false;
                        }
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // A missing or unreadable directory reports false even though nothing was left to
                // scrub.
                return false;
            }
        }

        public static bool HasStoredCredentials()
        {
            // Credential saving may not be enabled, but if one exists in the folder,
            // we still should factor that in for dumping credentials during the
            // browser's networking process
            try
            {
                // Any .dat file counts, whether or not it would decrypt. A missing directory gives
                // false.
                foreach (string file in Directory.GetFiles(Config.CredSaveDir, "*.dat"))
                {
                    if (file.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;

        }
    }

    internal static class CredentialEncryptor
    {
        private static byte[] fixedEntropy;

        private static byte[] Xor(byte[] a, byte[] b)
        {
            // The shorter array is repeated cyclically. For example, a 3-byte a and a 16-byte b
            // give 16 bytes, where result[5] = a[2] ^ b[5]. An empty array makes the modulo divide
            // by zero.
            int len = Math.Max(a.Length, b.Length);
            byte[] result = new byte[len];

            for (int i = 0; i < len; ++i)
            {
                byte bA = a[i % a.Length];
                byte bB = b[i % b.Length];
                result[i] = (byte)(bA ^ bB);  // XOR each byte
            }

            return result;
        }

        /// <summary>
        /// The entropy is fixed once per process. Changing the registry Guid afterwards has no
        /// effect until restart, but it makes files saved under the old value undecryptable.
        /// </summary>
        static CredentialEncryptor()
        {
            // Rotated adaptively into the UUID as a XOR
            byte[] adaptive = null;
            try
            {
                string guid = null;
                // The machine-wide value is tried first, and the per-user value only when it is
                // absent.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\Dazzle", false))
                {
                    if (rk != null) guid = (string)rk.GetValue("Guid", null);
                }
                if (guid == null)
                {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Obrotro\\Dazzle", false))
                    {
                        if (rk != null) guid = (string)rk.GetValue("Guid", null);
                    }
                }
                if (!string.IsNullOrEmpty(guid))
                {
                    ASCIIEncoding ascii = new ASCIIEncoding();
                    // ASCII turns any non-ASCII character into '?', so such Guid strings lose
                    // information.
                    adaptive = ascii.GetBytes(guid);
                }
            }
            catch (Exception e)
            {
                Tracer.Misc.Error("Error: {0}", e.Message);
            }
            // Can't use adaptive without rotating it
            System.Guid entropy = new System.Guid("9ca771f2-fba2-4504-aa77-791a37cc5a5a");
            // With no Guid readable, the entropy is just the 16 bytes of the built-in GUID, which
            // is the same on every machine.
            if (adaptive == null)
            {
                fixedEntropy = entropy.ToByteArray();
            }
            else
            {
                // XOR two representations
                fixedEntropy = Xor(adaptive, entropy.ToByteArray());
            }

            // If trace mode is on, print the key.
            // Handy way to enable the cred encryption trace mode on the desktop itself for development
            // I don't use the macro here as dumping the entropy needs to be explicitly enabled, for obscurity
            if (Tracer.Misc.IsEnabled(TraceKind.DumpKeys))
            {
                // Each byte is written as a decimal number, separated by spaces.
                string s = "Cred entropy:";
#pragma warning disable CA1305 // Specify IFormatProvider
                foreach (byte b in fixedEntropy)
                {
                    s += " " + b.ToString();
                }
#pragma warning restore CA1305 // Specify IFormatProvider
                Tracer.Misc.Trace(TraceKind.DumpKeys, s);
            }
        }

        /// <summary>
        /// Encrypt credentials.
        /// </summary>
        private static byte[] Encrypt(string user, string domain, PasswordContainer password, string host, string scheme)
        {
            UnicodeEncoding encoding = new UnicodeEncoding();

            byte[] hostencoded = null;
            byte[] cleartext = null;

            try
            {
                // Make a combination of the destination host and scheme (http, https, ...)
                hostencoded = Xor(encoding.GetBytes(scheme + "\n" + host), fixedEntropy);

                // Next make the cleartext, which consists of username \n domain \n password
                // Normally Server and domain are separate; but username@serverdomain is also OK
                string temp = user + "\n" + domain + "\n";
                int len = encoding.GetByteCount(temp);


                // With no password, the user name and domain are saved alone.
                if (password != null)
                {
                    byte[] passwordBytes = password.ToUnicodeByteArray();
                    try
                    {
                        int passwordBytesLength = passwordBytes.Length;
                        cleartext = new byte[len + passwordBytesLength];
                        for (int i = 0; i < passwordBytesLength; i++)
                        {
                            // The password bytes sit at offset len, after the user and domain
                            // text; the text is written into the front of the buffer further down,
                            // once the buffer exists.
                            cleartext[len + i] = passwordBytes[i];
                        }
                    }
                    finally
                    {
                        // Clear out the password that was copied out of the password container.
                        Scrub(passwordBytes);
                    }
                }
                else
                {
                    cleartext = new byte[len];
                }
                encoding.GetBytes(temp, 0, temp.Length, cleartext, 0);

                // Protect user name , domain and password
                return ProtectedData.Protect(cleartext, hostencoded, DataProtectionScope.CurrentUser);
            }
            finally
            {
                Scrub(cleartext);
                Scrub(hostencoded);

                cleartext = null;
                hostencoded = null;
            }
        }

        /// <summary>
        /// Scrub the file contents with zeros, and then attempt to delete the file.
        /// </summary>
        /// <returns>True if the file was deleted / doesn't exist.</returns>
        internal static bool ScrubFile(string filename)
        {
            if (File.Exists(filename))
            {
                try
                {
                    // Overwrite the file first, then try to delete it, in case deleting fails.
                    FileInfo file_info = new FileInfo(filename);
                    // The overwrite is sized to the current length, so every byte is replaced with
                    // zero before deletion.
                    byte[] zeroes = new byte[file_info.Length];
                    FileStream file_stream = File.Open(filename, FileMode.Open, FileAccess.ReadWrite);
                    file_stream.Write(zeroes, 0, zeroes.Length);
                    file_stream.Close();
                }
                catch (Exception)
                {
                    try
                    {
                        // If the full overwrite fails, this at least truncates the file to one
                        // zero byte.
                        File.WriteAllBytes(filename, [0]);
                    }
                    catch (Exception e)
                    {
                        Tracer.Misc.Error("Error: {0}", e.Message);
                    }
                }

                try
                {
                    File.Delete(filename);
                }
                catch (Exception)
                {
                    // False means the file remains on disk, possibly already zeroed.
                    return false;
                }
            }
            // A file that does not exist counts as success.
            return true;
        }
        /// <summary>
        /// Overwrite array with zeros.  Only call this on temporaries.  Keep alive: Can't have optimizer delete this.
        /// </summary>
        /// <param name="data">Data to overwrite with zeros</param>
        public static void Scrub(byte[] data)
        {
            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = 0;
                }
                // This keeps the array reachable through the loop so the zeroing stores are not
                // dropped as dead writes.
                GC.KeepAlive(data);
            }
        }
        /// <summary>
        /// Overwrite array with spaces.  Only call this on temporaries.  Keep alive: Can't have optimizer delete this.
        /// </summary>
        /// <param name="data">Data to overwrite with spaces</param>
        public static void Scrub(char[] data)
        {
            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Char arrays are blanked with spaces, as in Decrypt, rather than zeros.
                    data[i] = ' ';
                }
                GC.KeepAlive(data);
            }
        }

        /// <summary>
        /// Decrypt credentials 
        /// </summary>
        private static bool Decrypt(byte[] encrypted, string host, string scheme,
                            out string out_user, out string out_domain,
                            out PasswordContainer out_password)
        {
            UnicodeEncoding encoding = new UnicodeEncoding();

            // The optional entropy must be built exactly as in Encrypt: the same scheme, host,
            // encoding and fixedEntropy. Any difference, including a changed registry Guid, makes
            // Unprotect fail.
            byte[] hostencoded = Xor(encoding.GetBytes(scheme + "\n" + host), fixedEntropy);

            byte[] decrypted;
            try
            {
                decrypted = ProtectedData.Unprotect(encrypted, hostencoded, DataProtectionScope.CurrentUser);
            }
            catch (Exception e)
            {
                // somethings wrong (decrypt failure)
                Tracer.Misc.Trace("Decrypt failed exception={0} scheme={1} host={2}", e.Message, scheme, host);
                out_domain = null;
                out_password = null;
                out_user = null;

                return false;
            }

            string temp_user = "";
            string temp_domain = "";
            out_password = null;
            int newlineCount = 0;

            // Next, make the cleartext, which consists of username \n domain \n password
            // But the source might be from initrootpw, which is only user.  \n domain \n password,
            //  so if we don't see posiitve indication of 2 \n's don't return success!
            try
            {
                if (decrypted != null)
                {
                    int decrypted_offset = 0;

                    // Get username:
                    char[] data = encoding.GetChars(decrypted);
                    try
                    {
                        for (; decrypted_offset < data.Length; decrypted_offset++)
                        {
                            char ch = data[decrypted_offset];
                            // Each character is blanked as soon as it is read, so the cleartext
                            // does not survive in data beyond this loop.
                            data[decrypted_offset] = ' ';

                            if (ch == '\n')
                            {
                                ++newlineCount;
                                break;
                            }

                            temp_user += ch;
                        }

                        // Get domain:
                        ++decrypted_offset;
                        for (; decrypted_offset < data.Length; decrypted_offset++)
                        {
                            char ch = data[decrypted_offset];
                            data[decrypted_offset] = ' ';

                            if (ch == '\n')
                            {
                                ++newlineCount;
                                break;
                            }

                            temp_domain += ch;
                        }

                        // Get password:
                        ++decrypted_offset;
                        // An empty password after the second newline leaves out_password null, yet
                        // the load still succeeds when two newlines were found.
                        if (decrypted_offset < data.Length)
                        {
                            out_password = new PasswordContainer(data, decrypted_offset, data.Length - decrypted_offset);
                        }
                        else
                        {
                            out_password = null;
                        }
                    }
                    finally
                    {
                        // Don't leave the cleartext password in our memory - the password has been moved to the X509 protected password container.
                        Scrub(data);
                    }
                }
            }
            catch (Exception)
            {
                // CA2202 - dispose already "Initialized" password container. 
                // Per: https://learn.microsoft.com/en-us/dotnet/fundamentals/code-analysis/quality-rules/ca2202, this was done awkwardly
                // to avoid throwing from a finally.
                if (out_password is not null)
                    out_password.Dispose();

                out_user = null;
                out_domain = null;
                out_password = null;
                return false;
            }
            finally
            {
                Scrub(decrypted);
                decrypted = null;
            }

            // Success requires both separators. Data holding fewer than two newlines is rejected
            // even though it decrypted.
            if (newlineCount == 2)
            {
                // success
                out_user = temp_user;
                out_domain = temp_domain;
                return true;
            }
            else
            {
                // failure
                out_user = null;
                out_domain = null;
                out_password = null;
                return false;
            }
        }
        /// <summary>
        /// Load credentials from saved state for a given storefront. 
        /// </summary>
        /// <param name="host">Gateway/destination host</param>
        /// <param name="scheme">Scheme, e.g. http</param>
        /// <param name="out_user">Username</param>
        /// <param name="out_domain">Domain name</param>
        /// <param name="out_password">Decrypted Password</param>
        internal static bool LoadForStore(string store, string host, string scheme, out string out_user, out string out_domain, out PasswordContainer out_password)
        {
            // Read the credential file as a byte 
            string credFileName = Path.Combine(Config.CredSaveDir, store + ".dat");
            using (Tracer.Misc.Block("Load Credentials for Store {0} from {1}", store, credFileName))
            {
                if (File.Exists(credFileName))
                {
                    byte[] encryptedCredential = null;
                    try
                    {
                        encryptedCredential = File.ReadAllBytes(credFileName);
                        bool success = Decrypt(encryptedCredential, host, scheme,
                                    out out_user, out out_domain, out out_password);

                        // A blob that cannot be decrypted or parsed is deleted, so the next load
                        // reports that no credential is stored.
                        if (!success)
                        {
                            Tracer.Misc.Trace("Failed to Decrypt - scrub file");
                            ScrubFile(credFileName);
                        }
                        return success;
                    }
                    catch (Exception e)
                    {
                        Tracer.Misc.Trace("Got exception {0}. Scrub file", e.Message);
                        ScrubFile(credFileName);

                        out_password = null;
                        out_domain = null;
                        out_user = null;
                        return false;
                    }
                    finally
                    {
                        Scrub(encryptedCredential);
                    }
                }
                else
                {
                    Tracer.Misc.Trace("No stored credentials (file does not exist)");
                    out_password = null;
                    out_domain = null;
                    out_user = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Save credentials to disk if appropriate, with encryption.  
        /// </summary>
        /// <param name="host">Gateway/destination host</param>
        /// <param name="scheme">Scheme, e.g. http</param>
        /// <param name="user">Username</param>
        /// <param name="domain">Domain name</param>
        /// <param name="password">Password, in native code buffer, don't check it in here</param>
        internal static bool SaveForStore(string store, string host, string scheme, string user, string domain, PasswordContainer password)
        {
            string filename = Path.Combine(Config.CredSaveDir, store + ".dat");

            Tracer.Misc.Trace("Store cred for store {0} in {1}", store, filename);

            // Play it safe even though overwriting is the same thing as removing
            ScrubFile(filename);

            byte[] encrypted = null;
            try
            {
                encrypted = Encrypt(user, domain, password, host, scheme);
                if (encrypted != null)
                {
                    // The directory may not exist yet on the first save.
                    Directory.CreateDirectory(Config.CredSaveDir);
                    File.WriteAllBytes(filename, encrypted);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // No credential should be written to disc unless its encrypted!  Make sure that's the case.
                ScrubFile(filename);
                return false;
            }
            finally
            {
                Scrub(encrypted);
            }
        }

        /// <summary>
        /// Remove Credentials. 
        /// </summary>
        internal static void RemoveForStore(string store)
        {
            ScrubFile(Path.Combine(Config.CredSaveDir, store + ".dat"));
        }
    }
}
