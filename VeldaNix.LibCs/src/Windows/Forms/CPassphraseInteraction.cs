using System;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows.Forms
{
    /// <summary>Asks for a passphrase in a dialog box.</summary>
    public class CPassphraseInteraction : IPasswordInteraction
    {
        private string title;
        private string prompt;

        public void SetTitle(string title)
        {
            this.title = title;
        }

        public void SetPrompt(string prompt)
        {
            this.prompt = prompt;
        }

        /// <summary>Shows the dialog; false when it is cancelled.</summary>
        public bool ReadPassword(out string password)
        {
            using (Form form = new Form())
            {
                form.Text = string.IsNullOrEmpty(title) ? AppInfo.Name : title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
                panel.Controls.Add(new Label { AutoSize = true, Text = string.IsNullOrEmpty(prompt) ? T._("Enter password") : prompt });
                TextBox box = new TextBox { Width = 280, UseSystemPasswordChar = true };
                panel.Controls.Add(box);

                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
                Button ok = new Button { Text = T._("OK"), DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = T._("Cancel"), DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                panel.Controls.Add(buttons);
                form.Controls.Add(panel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                bool result = form.ShowDialog() == DialogResult.OK;
                password = result ? box.Text : "";
                return result;
            }
        }
    }
}
