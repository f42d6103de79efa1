using System;
using System.Linq;
using System.Windows.Forms;
using VeldaNix.LibCs.Windows.Forms;
using Xunit;

namespace VeldaNix.Tests.LibCsWindows
{
    public class PassphraseFormTests
    {
        // Types into the prompt's text box once it is open, then presses OK (Enter) or Cancel (Escape).
        [Theory]
        [InlineData(true, "s3cret pass")]
        [InlineData(false, "")]
        public void PromptReturnsWhatWasTyped(bool accept, string expected)
        {
            EventHandler drive = null;
            drive = (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                Application.Idle -= drive;
                TextBox box = Find<TextBox>(form);
                box.Text = "s3cret pass";
                ((Button) (accept ? form.AcceptButton : form.CancelButton)).PerformClick();
            };
            Application.Idle += drive;

            CPassphraseInteraction prompt = new CPassphraseInteraction();
            prompt.SetPrompt("Passphrase");
            string password;
            Assert.Equal(accept, prompt.ReadPassword(out password));
            Assert.Equal(expected, password);
        }

        private static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = (c as T) ?? Find<T>(c);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
