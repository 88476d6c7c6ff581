/*
 * Changes alice's password through each ChangePasswordMethod and then checks the accounts file and
 * a following sign-in. Proxy sends the change to the store server. DirectOnly must succeed with no
 * server at its URL, and DirectWithFallback goes to the server when the direct change cannot find
 * the accounts file. The server's error IDs come back as ChangePasswordResult values, and an old
 * password that differs from the one the manager keeps fails without touching the file.
 */
using System;
using System.IO;

using Dazzle.Credentials;
using Dazzle.Model;
using Xunit;

namespace Dazzle.Tests
{
    /// <summary>
    /// Password changes through the server and through the native helper.
    /// </summary>
    public class ChangePasswordTests
    {
        private static ChangePasswordResult Change(ICredManager manager, string oldPassword, string newPassword)
        {
            return ((IChangePassword)manager).ChangePassword(new PasswordContainer(oldPassword), new PasswordContainer(newPassword), false, false);
        }

        private static void AssertSignsInWith(ICredManager manager, string password)
        {
            // NewStore writes a single account line, so after trimming, the file must hold exactly
            // that line with the new password.
            Assert.Equal("alice\tEXAMPLE\t" + password, File.ReadAllText(TestStore.Accounts).Trim());
            Assert.Contains("<User>EXAMPLE\\alice</User>", TestStore.Post(manager));
        }

        [Fact]
        public void TheServerChangesThePasswordAndTheManagerKeepsIt()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore(), method: ChangePasswordMethod.Proxy);
            TestStore.SignIn(manager);
            Assert.Equal(ChangePasswordResult.Success, Change(manager, "secret1", "secret2"));
            AssertSignsInWith(manager, "secret2");
            // A non-ASCII password has to survive both the change request and the ctx1-encoded
            // password that Post then sends.
            Assert.Equal(ChangePasswordResult.Success, Change(manager, "secret2", "s\u00e9cret3"));
            AssertSignsInWith(manager, "s\u00e9cret3");
        }

        [Fact]
        public void TheServersErrorIdIsTheResult()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore(), method: ChangePasswordMethod.Proxy);
            TestStore.SignIn(manager, "stale");
            // The server compares stale with the stored secret1 and answers
            // ChangePasswordErrorOldPasswordInvalid, which the manager maps to this result.
            Assert.Equal(ChangePasswordResult.ErrorOldPasswordInvalid, Change(manager, "stale", "secret2"));
            TestStore.SignIn(manager);
            Assert.Equal(ChangePasswordResult.ErrorNewPasswordInvalid, Change(manager, "secret1", ""));
        }

        [Fact]
        public void TheNativeHelperChangesThePasswordDirectly()
        {
            // The store URL is on port 1, not the server's, so only the native helper, with
            // STORE_ACCOUNTS pointing at the accounts file, can make this change.
            ICredManager manager = TestStore.Manager(TestStore.NewStore(), new Uri("http://127.0.0.1:1/store/launch.xml"), ChangePasswordMethod.DirectOnly);
            TestStore.SignIn(manager);
            Assert.Equal(ChangePasswordResult.Success, Change(manager, "secret1", "secret3"));
            Assert.Equal("alice\tEXAMPLE\tsecret3", File.ReadAllText(TestStore.Accounts).Trim());
        }

        [Fact]
        public void DirectWithFallbackFallsBackToTheServer()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore(), method: ChangePasswordMethod.DirectWithFallback);
            TestStore.SignIn(manager);
            // Pointing STORE_ACCOUNTS at a missing file makes the direct change fail, so success
            // must come from the server; the finally restores the variable for later tests.
            Environment.SetEnvironmentVariable("STORE_ACCOUNTS", TestStore.Accounts + ".missing");
            try
            {
                Assert.Equal(ChangePasswordResult.Success, Change(manager, "secret1", "secret4"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("STORE_ACCOUNTS", TestStore.Accounts);
            }
            AssertSignsInWith(manager, "secret4");
        }

        [Fact]
        public void AnOldPasswordThatDiffersFromTheKeptOneSendsNothing()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore(), method: ChangePasswordMethod.DirectWithFallback);
            TestStore.SignIn(manager);
            // secret9 differs from the kept secret1, so the result is an error and the file
            // afterwards still holds secret1.
            Assert.Equal(ChangePasswordResult.ErrorOldPasswordInvalid, Change(manager, "secret9", "secret5"));
            AssertSignsInWith(manager, "secret1");
        }
    }
}
