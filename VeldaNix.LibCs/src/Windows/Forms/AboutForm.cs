using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows.Forms
{
    /// <summary>The About box: name, version and copyright of the running program (AppInfo).</summary>
    public class AboutForm : Form
    {
        /// <summary>The single open About box, or null.</summary>
        private static AboutForm instance;

        private AboutForm()
        {
            Text = T._("About {0}", AppInfo.Name);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            Label name = new Label { AutoSize = true, Text = AppInfo.Name };
            name.Font = new Font(name.Font, FontStyle.Bold);
            panel.Controls.Add(name);
            panel.Controls.Add(new Label { AutoSize = true, Text = T._("Version {0}", AppInfo.FullVersion) });
            panel.Controls.Add(new Label { AutoSize = true, Text = AppInfo.Copyright });
            Button ok = new Button { Text = T._("OK"), DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
            ok.Click += (s, e) => Close();
            panel.Controls.Add(ok);
            Controls.Add(panel);
            AcceptButton = ok;
            CancelButton = ok;

            FormClosed += (s, e) => instance = null;
        }

        /// <summary>Shows the About box without waiting; a second call brings the open one forward.</summary>
        public static void DoShowDetached()
        {
            if (instance == null)
            {
                instance = new AboutForm();
                instance.Show();
            }
            else
            {
                instance.BringToFront();
            }
        }
    }
}
