/*
 * A modal dialog that collects the old password, the new one and its confirmation, and asks an
 * IChangePassword target to make the change. Each password box feeds its own SecureString through
 * DialogLayout, and OK wraps the three in PasswordContainer objects. A mismatch or a failed change
 * writes a message to the error label and leaves the dialog open. Only success sets DialogResult
 * and closes it. ChangePassword is the entry point, and disposing the form disposes the three
 * SecureStrings.
 */
using System;
using System.Security;
using System.Windows.Forms;

using Dazzle.Model;

namespace Dazzle.Credentials
{
    /// <summary>
    /// The change-password dialog: old password, new password and its confirmation; errors are
    /// shown in the dialog, which stays open until the change succeeds or is cancelled.
    /// </summary>
    internal sealed class ChangePasswordForm : Form
    {
        private readonly IChangePassword target;
        private readonly SecureString oldPassword = new SecureString();
        private readonly SecureString newPassword = new SecureString();
        private readonly SecureString confirmPassword = new SecureString();
        internal readonly TextBox oldBox;
        internal readonly TextBox newBox;
        internal readonly TextBox confirmBox;
        internal readonly CheckBox savePasswordBox;
        internal readonly Label errorLabel;
        internal readonly Button okButton;

        private ChangePasswordForm(IChangePassword target)
        {
            this.target = target;
            Text = target.ServiceName;
            DialogLayout.AddLabel(this, "Change the password of " + target.Username + " at " + target.ServiceName, 0);
            oldBox = DialogLayout.AddPasswordField(this, "Old password:", 1, oldPassword);
            newBox = DialogLayout.AddPasswordField(this, "New password:", 2, newPassword);
            confirmBox = DialogLayout.AddPasswordField(this, "Confirm:", 3, confirmPassword);
            // Save password starts unchecked and is greyed out when the target does not allow
            // saving.
            savePasswordBox = DialogLayout.AddCheckBox(this, "Save password", 4, false, target.MaySavePassword);
            errorLabel = DialogLayout.AddLabel(this, "", 5);
            errorLabel.ForeColor = System.Drawing.Color.DarkRed;
            // OK has no DialogResult of its own, so the dialog closes only when OnOk sets one.
            // Cancel closes it through the cancel button that DialogLayout adds.
            okButton = DialogLayout.AddButtons(this, 6, OnOk);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            BrandingHelperUI.BrandingHelperUI.ApplyBranding(this);
        }

        /// <summary>
        /// Runs when ChangePassword's using block disposes the dialog, and wipes the typed
        /// passwords.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                oldPassword.Dispose();
                newPassword.Dispose();
                confirmPassword.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnOk(object sender, EventArgs e)
        {
            // Unlike the other two containers, this one is outside a using block. It is disposed
            // by hand below only when the change does not succeed.
            PasswordContainer newContainer = new PasswordContainer(newPassword);
            using (PasswordContainer confirm = new PasswordContainer(confirmPassword))
            using (PasswordContainer old = new PasswordContainer(oldPassword))
            {
                // On a mismatch the target is never called.
                if (!newContainer.Equals(confirm))
                {
                    errorLabel.Text = "The new password and its confirmation differ.";
                }
                else
                {
                    // The user name stays saved; a saved password is replaced, or dropped unless asked for.
                    ChangePasswordResult result = target.ChangePassword(old, newContainer, true, savePasswordBox.Checked);
                    if (result == ChangePasswordResult.Success)
                    {
                        // The manager keeps the new password's container.
                        DialogResult = DialogResult.OK;
                        return;
                    }
                    // A failure falls through to the disposal below, and the dialog stays open so
                    // the user can try again.
                    errorLabel.Text = Message(result);
                }
            }
            newContainer.Dispose();
        }

        private static string Message(ChangePasswordResult result)
        {
            switch (result)
            {
                case ChangePasswordResult.ErrorOldPasswordInvalid:
                    return "The old password is not correct.";
                case ChangePasswordResult.ErrorNewPasswordInvalid:
                    return "The new password does not meet the password rules.";
                default:
                    // ErrorOperationFailed and any other value get this generic message.
                    return "The password could not be changed.";
            }
        }

        /// <summary>
        /// Shows the dialog for target: Changed once the password is changed, else Cancelled.
        /// </summary>
        internal static CredChangeStatus ChangePassword(IChangePassword target)
        {
            using (ChangePasswordForm dialog = new ChangePasswordForm(target))
            {
                // Cancel or closing the window gives Cancelled, because only a successful change
                // sets OK.
                return dialog.ShowDialog() == DialogResult.OK ? CredChangeStatus.Changed : CredChangeStatus.Cancelled;
            }
        }
    }
}
