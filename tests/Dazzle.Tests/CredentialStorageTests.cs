/*
 * Saves alice's credentials encrypted per store, then reloads them into a fresh manager after the
 * old one is dropped from the registry. A reload brings back saved, non-volatile credentials,
 * while scrubbing with the user name kept leaves only user and domain. A file saved for another
 * host is deleted on load. An empty registry Guid still allows saving, and
 * ScrubAllStoredCredentials empties the save directory.
 */
using System;
using System.IO;

using Dazzle.Credentials;
using Dazzle.Model;
using Microsoft.Win32;
using Xunit;

namespace Dazzle.Tests
{
    /// <summary>
    /// Credentials saved encrypted per store under Config.CredSaveDir.
    /// </summary>
    public class CredentialStorageTests
    {
        // Drops the manager from the map without scrubbing, as a restart of the program would.
        private static ICredManager Reopen(string store, ICredManager manager, Uri url = null)
        {
            // The registry key is the store ID plus -Launch, matching the CallType.Launch that
            // TestStore.Manager always asks for.
            CredManager.DropCredManager(store + "-Launch", manager);
            return TestStore.Manager(store, url);
        }

        [Fact]
        public void SavedCredentialsLoadIntoANewManagerForTheStore()
        {
            string store = TestStore.NewStore();
            ICredManager first = TestStore.Manager(store);
            TestStore.SignIn(first, saveUser: true, savePassword: true);
            Assert.True(CredentialStorage.HasStoredCredentials());

            ICredManager second = Reopen(store, first);
            Assert.NotSame(first, second);
            Assert.Equal(CredentialType.UserDomPassword, second.CredentialType);
            // Credentials loaded from disk count as saved, not volatile.
            Assert.False(second.CredsAreVolatile);
            Assert.Contains("EXAMPLE\\alice", TestStore.Post(second));
        }

        [Fact]
        public void ScrubbingTheCredentialsButTheUserNameKeepsItOnDisk()
        {
            string store = TestStore.NewStore();
            ICredManager first = TestStore.Manager(store);
            TestStore.SignIn(first, saveUser: true, savePassword: true);
            // With both flags true the user name and domain stay on disk, but the reloaded manager
            // has no usable credential type.
            first.ScrubCredentials(true, true);

            ISetPassword second = (ISetPassword)Reopen(store, first);
            Assert.Equal("alice", second.Username);
            Assert.Equal("EXAMPLE", second.Domain);
            Assert.Equal(CredentialType.None, ((ICredManager)second).CredentialType);
        }

        [Fact]
        public void AnEmptyGuidInTheRegistryStillLetsCredentialsBeSaved()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Obrotro\\Dazzle"))
            {
                key.SetValue("Guid", "");
                try
                {
                    // Re-running CredentialEncryptor's static initializer makes it start over
                    // after the empty value is written; the finally deletes the value and re-runs
                    // it so later tests see the usual state.
                    typeof(CredentialEncryptor).TypeInitializer.Invoke(null, null);
                    string store = TestStore.NewStore();
                    ICredManager first = TestStore.Manager(store);
                    TestStore.SignIn(first, saveUser: true, savePassword: true);
                    Assert.Equal(CredentialType.UserDomPassword, Reopen(store, first).CredentialType);
                }
                finally
                {
                    key.DeleteValue("Guid");
                    typeof(CredentialEncryptor).TypeInitializer.Invoke(null, null);
                }
            }
        }

        [Fact]
        public void AFileSavedForAnotherHostIsScrubbedOnLoad()
        {
            string store = TestStore.NewStore();
            ICredManager first = TestStore.Manager(store);
            TestStore.SignIn(first, saveUser: true, savePassword: true);
            // Each store's saved credentials sit in CredSaveDir as the store ID plus .dat.
            string file = Path.Combine(Config.CredSaveDir, store + ".dat");
            Assert.True(File.Exists(file));

            ISetPassword other = (ISetPassword)Reopen(store, first, new Uri("http://localhost:1/store/launch.xml"));
            Assert.Null(other.Username);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ScrubAllStoredCredentialsRemovesEverySavedFile()
        {
            TestStore.SignIn(TestStore.Manager(TestStore.NewStore()), saveUser: true, savePassword: true);
            // The second store saves only the user name, yet it still counts as stored and must be
            // removed too.
            TestStore.SignIn(TestStore.Manager(TestStore.NewStore()), saveUser: true);
            Assert.True(CredentialStorage.HasStoredCredentials());

            Assert.True(CredentialStorage.ScrubAllStoredCredentials());
            Assert.False(CredentialStorage.HasStoredCredentials());
            Assert.Empty(Directory.GetFiles(Config.CredSaveDir));
        }
    }
}
