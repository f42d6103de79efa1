using System;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows.Forms
{
    /// <summary>Asks for a passphrase in a dialog box.</summary>
    public class CPassphraseInteraction : IPasswordInteraction
    {
        private string title;
        private string remark;
        private string prompt;
        private bool rememberable;
        private bool showable;
        private bool remember;

        public void SetTitle(string title)
        {
            this.title = title;
        }

        public void SetRemark(string remark)
        {
            this.remark = remark;
        }

        public void SetPrompt(string prompt)
        {
            this.prompt = prompt;
        }

        public void SetRememberable(bool yesno)
        {
            rememberable = yesno;
        }

        public void SetShowable(bool yesno)
        {
            showable = yesno;
        }

        public bool RememberPassword()
        {
            return remember;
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
                if (!string.IsNullOrEmpty(remark))
                    panel.Controls.Add(new Label { AutoSize = true, Text = remark });
                panel.Controls.Add(new Label { AutoSize = true, Text = string.IsNullOrEmpty(prompt) ? T._("Enter password") : prompt });
                TextBox box = new TextBox { Width = 280, UseSystemPasswordChar = true };
                panel.Controls.Add(box);
                CheckBox show = new CheckBox { AutoSize = true, Text = T._("Show"), Visible = showable };
                show.CheckedChanged += (s, e) => box.UseSystemPasswordChar = !show.Checked;
                panel.Controls.Add(show);
                CheckBox rememberBox = new CheckBox { AutoSize = true, Text = T._("Remember"), Visible = rememberable };
                panel.Controls.Add(rememberBox);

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
                remember = result && rememberBox.Checked;
                return result;
            }
        }
    }
}
