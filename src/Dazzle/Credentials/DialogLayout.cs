using System.Drawing;
using System.Security;
using System.Windows.Forms;

namespace Dazzle.Credentials
{
    /// <summary>
    /// Lays out the rows of the credentials dialogs: a label and a box, or a check box, a row each,
    /// then OK and Cancel.
    /// </summary>
    internal static class DialogLayout
    {
        private const int RowHeight = 30;

        private static int Top(int row) => 12 + row * RowHeight;

        internal static Label AddLabel(Form form, string text, int row, int width = 360)
        {
            Label label = new Label { Text = text, Location = new Point(12, Top(row) + 3), Size = new Size(width, 20) };
            form.Controls.Add(label);
            return label;
        }

        internal static TextBox AddField(Form form, string label, int row, string text = "")
        {
            AddLabel(form, label, row, 110);
            TextBox box = new TextBox { Text = text ?? "", Location = new Point(130, Top(row)), Size = new Size(242, 22) };
            form.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// A masked box: every change goes through PasswordTextBoxHelper into password, and the box
        /// shows only the mask characters.
        /// </summary>
        internal static TextBox AddPasswordField(Form form, string label, int row, SecureString password)
        {
            TextBox box = AddField(form, label, row);
            box.PasswordChar = '*';
            box.TextChanged += (sender, e) => PasswordTextBoxHelper.PasswordTextChanged(box, password);
            return box;
        }

        internal static CheckBox AddCheckBox(Form form, string text, int row, bool isChecked, bool enabled = true)
        {
            CheckBox box = new CheckBox { Text = text, Checked = isChecked, Enabled = enabled, Location = new Point(130, Top(row)), Size = new Size(242, 22) };
            form.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Adds OK (the accept button, handled by onOk) and Cancel at row, and sizes the dialog to fit.
        /// </summary>
        internal static Button AddButtons(Form form, int row, System.EventHandler onOk)
        {
            Button ok = new Button { Text = "OK", Location = new Point(216, Top(row)), Size = new Size(75, 25) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(297, Top(row)), Size = new Size(75, 25) };
            ok.Click += onOk;
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            form.ClientSize = new Size(384, Top(row) + 37);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            return ok;
        }
    }
}
