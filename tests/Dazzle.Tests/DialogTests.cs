/*
 * Opens the sign-in and change-password dialogs on their own UI thread through
 * TestStore.WithDialog and fills them in. Typed credentials become the manager's and are saved
 * when both boxes are ticked. The integrated choice disables the password box, and Cancel leaves
 * earlier credentials untouched. A mismatched confirmation keeps the change dialog open with an
 * error. A bare TextBox wired to PasswordTextChanged shows that the box holds only mask characters
 * while the SecureString follows every insert, delete and replace.
 */
using System.IO;
using System.Security;
using System.Windows.Forms;

using Dazzle.Credentials;
using Dazzle.Model;
using Xunit;

namespace Dazzle.Tests
{
    /// <summary>
    /// The sign-in and change-password dialogs, driven as a person would under Xvfb.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void PromptUserSetsAndSavesTheTypedCredentials()
        {
            string store = TestStore.NewStore();
            ICredManager manager = TestStore.Manager(store);
            CredChangeStatus status = TestStore.WithDialog<GetPassword, CredChangeStatus>(manager.PromptUser, dialog =>
            {
                // The integrated option shows because TestStore.Manager allows both
                // UserDomPassword and Integrated credentials.
                Assert.True(dialog.integratedBox.Visible);
                dialog.userBox.Text = "alice";
                dialog.domainBox.Text = "EXAMPLE";
                // Type raises TextChanged once per character, as a keyboard would, instead of
                // setting the whole text at once.
                TestStore.Type(dialog.passwordBox, "secret1");
                dialog.saveUserBox.Checked = true;
                dialog.savePasswordBox.Checked = true;
                dialog.okButton.PerformClick();
            });

            Assert.Equal(CredChangeStatus.UserChanged, status);
            Assert.Contains("<User>EXAMPLE\\alice</User>", TestStore.Post(manager));
            // Both save boxes were ticked, so the credentials reach disk and are no longer
            // volatile.
            Assert.True(File.Exists(Path.Combine(Config.CredSaveDir, store + ".dat")));
            Assert.False(manager.CredsAreVolatile);
        }

        [Fact]
        public void PromptUserCanChooseIntegratedSignIn()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore());
            CredChangeStatus status = TestStore.WithDialog<GetPassword, CredChangeStatus>(manager.PromptUser, dialog =>
            {
                dialog.integratedBox.Checked = true;
                Assert.False(dialog.passwordBox.Enabled);
                dialog.okButton.PerformClick();
            });

            Assert.Equal(CredChangeStatus.Changed, status);
            Assert.Equal(CredentialType.Integrated, manager.CredentialType);
        }

        [Fact]
        public void CancelLeavesTheCredentialsAsTheyWere()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore());
            TestStore.SignIn(manager);
            CredChangeStatus status = TestStore.WithDialog<GetPassword, CredChangeStatus>(manager.PromptUser, dialog =>
            {
                Assert.Equal("alice", dialog.userBox.Text);
                dialog.userBox.Text = "bob";
                // bob was only typed into the box; cancelling must not apply it.
                GetPassword.Cancel();
            });

            Assert.Equal(CredChangeStatus.Cancelled, status);
            Assert.Equal("alice", ((ISetPassword)manager).Username);
            Assert.Contains("<User>EXAMPLE\\alice</User>", TestStore.Post(manager));
        }

        [Fact]
        public void PromptForNewPasswordChangesItThroughTheServer()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore());
            TestStore.SignIn(manager);
            CredChangeStatus status = TestStore.WithDialog<ChangePasswordForm, CredChangeStatus>(manager.PromptForNewPassword, dialog =>
            {
                TestStore.Type(dialog.oldBox, "secret1");
                TestStore.Type(dialog.newBox, "secret2");
                // The confirmation secret differs from secret2, so OK shows the error and the
                // dialog stays open; typing 2 at its end then makes them match.
                TestStore.Type(dialog.confirmBox, "secret");
                dialog.okButton.PerformClick();
                Assert.Contains("differ", dialog.errorLabel.Text);

                TestStore.Type(dialog.confirmBox, "2");
                dialog.okButton.PerformClick();
            });

            Assert.Equal(CredChangeStatus.Changed, status);
            Assert.Equal("alice\tEXAMPLE\tsecret2", File.ReadAllText(TestStore.Accounts).Trim());
            Assert.Contains("<User>EXAMPLE\\alice</User>", TestStore.Post(manager));
        }

        [Fact]
        public void ThePasswordBoxShowsOnlyTheMaskWhileThePasswordTakesTheTypedCharacters()
        {
            using (TextBox box = new TextBox())
            using (SecureString password = new SecureString())
            {
                box.TextChanged += (sender, e) => PasswordTextBoxHelper.PasswordTextChanged(box, password);
                TestStore.Type(box, "pass");
                // Worked trace on the password: pass, then X inserted at 2 gives paXss, deleting
                // index 3 gives paXs, and replacing index 1 with Y gives pYXs.
                TestStore.Type(box, "X", 2);
                box.Text = box.Text.Remove(3, 1);
                box.Text = box.Text.Remove(1, 1).Insert(1, "Y");

                // The box keeps four mask characters, one per password character, none of them the
                // typed letters.
                Assert.Equal("\a\n\v\r", box.Text);
                using (PasswordContainer typed = new PasswordContainer(password))
                {
                    Assert.Equal("pYXs", typed.ToPlainString());
                }
            }
        }
    }
}
