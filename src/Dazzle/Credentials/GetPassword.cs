/*
 * A modal sign-in dialog for an ISetPassword target, pre-filled with its user name and domain. The
 * password box writes into a private SecureString. Checking integrated sign-in greys out the user,
 * domain, password and save-password controls. After OK, GetCredentials hands the target either
 * the integrated choice or the user, domain and password, and reports whether the user changed.
 * The static openPrompt holds the dialog while it is shown, so Cancel can close it from another
 * thread.
 */
using System;
using System.Security;
using System.Windows.Forms;

using Dazzle.Model;

namespace Dazzle.Credentials
{
    /// <summary>
    /// The sign-in prompt: user name, domain and password of a store, or integrated sign-in where
    /// the store allows it.
    /// </summary>
    public sealed class GetPassword : Form
    {
        /// <summary>
        /// Set only while ShowDialog runs. It is a single static slot, so it holds the prompt most
        /// recently opened.
        /// </summary>
        private static GetPassword openPrompt;

        private readonly ISetPassword target;
        private readonly SecureString password = new SecureString();
        internal readonly TextBox userBox;
        internal readonly TextBox domainBox;
        internal readonly TextBox passwordBox;
        internal readonly CheckBox saveUserBox;
        internal readonly CheckBox savePasswordBox;
        internal readonly CheckBox integratedBox;
        internal readonly Button okButton;

        private GetPassword(ISetPassword target)
        {
            this.target = target;
            Text = target.ServiceName;
            DialogLayout.AddLabel(this, "Sign in to " + target.ServiceName + " (" + target.Scheme + "://" + target.Host + ")", 0);
            userBox = DialogLayout.AddField(this, "User name:", 1, target.Username);
            domainBox = DialogLayout.AddField(this, "Domain:", 2, target.Domain);
            passwordBox = DialogLayout.AddPasswordField(this, "Password:", 3, password);
            // Save user name starts checked when the target already has a user name.
            saveUserBox = DialogLayout.AddCheckBox(this, "Save user name", 4, !string.IsNullOrEmpty(target.Username));
            savePasswordBox = DialogLayout.AddCheckBox(this, "Save password", 5,
                target.MaySavePassword && target.SavePasswordInitiallyChecked, target.MaySavePassword);
            integratedBox = DialogLayout.AddCheckBox(this, "Use integrated sign-in", 6, target.UseIntegrated);
            // The box is hidden, not removed, when integrated sign-in is not allowed.
            // GetCredentials checks the allowed types again, so a hidden box that is checked is
            // ignored.
            integratedBox.Visible = (target.AllowedCredentialTypes & CredentialType.Integrated) != 0;
            integratedBox.CheckedChanged += (sender, e) => ShowIntegrated();
            okButton = DialogLayout.AddButtons(this, 7, (sender, e) => DialogResult = DialogResult.OK);
            // Applies the initial integrated state before the form is shown.
            ShowIntegrated();
        }

        private void ShowIntegrated()
        {
            userBox.Enabled = domainBox.Enabled = passwordBox.Enabled = savePasswordBox.Enabled = !integratedBox.Checked;
            // Re-applies the target's rule, so unchecking integrated cannot enable Save password
            // when saving is not allowed.
            savePasswordBox.Enabled &= target.MaySavePassword;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            BrandingHelperUI.BrandingHelperUI.ApplyBranding(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                password.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows the prompt for target; OK hands the entries to it, Cancel leaves all as it was.
        /// </summary>
        internal static CredChangeStatus GetCredentials(ISetPassword target)
        {
            using (GetPassword dialog = new GetPassword(target))
            {
                openPrompt = dialog;
                try
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return CredChangeStatus.Cancelled;
                    }
                }
                finally
                {
                    // Cleared on every path out of ShowDialog, so Cancel cannot reach a dialog
                    // that has already closed.
                    openPrompt = null;
                }

                if ((target.AllowedCredentialTypes & CredentialType.Integrated) != 0 && dialog.integratedBox.Checked)
                {
                    target.SetUseIntegrated(dialog.saveUserBox.Checked);
                    return CredChangeStatus.Changed;
                }
                bool userChanged = target.SetUserDomPass(dialog.userBox.Text, dialog.domainBox.Text,
                    new PasswordContainer(dialog.password), dialog.saveUserBox.Checked, dialog.savePasswordBox.Checked);
                // UserChanged follows SetUserDomPass's return value, while integrated sign-in
                // reports Changed whatever the user did.
                return userChanged ? CredChangeStatus.UserChanged : CredChangeStatus.Changed;
            }
        }

        /// <summary>
        /// Closes a prompt that is open, as Cancel would; callable from any thread.
        /// </summary>
        public static void Cancel()
        {
            // A local copy, so the check and the call use the same dialog even if openPrompt is
            // cleared meanwhile.
            GetPassword dialog = openPrompt;
            // BeginInvoke needs a window handle. It runs the close on the dialog's own UI thread.
            if (dialog != null && dialog.IsHandleCreated)
            {
                dialog.BeginInvoke((MethodInvoker)(() => dialog.DialogResult = DialogResult.Cancel));
            }
        }
    }
}
