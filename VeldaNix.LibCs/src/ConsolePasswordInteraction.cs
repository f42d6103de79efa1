/*
 * Holds the title, remark and prompt text shared by both console interactions, and supplies the
 * masked key reader they call after printing that text. The rememberable and showable settings are
 * accepted and ignored, and RememberPassword reports false.
 */
using System;

namespace VeldaNix.LibCs
{
    public abstract class ConsolePasswordInteraction
    {
        protected string title;
        protected string remark;
        protected string prompt;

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
        }

        public void SetShowable(bool yesno)
        {
        }

        public bool RememberPassword()
        {
            return false;
        }

        protected bool doReadPassword(out string password)
        {
            password = "";

            while (true)
            {
                // Passing true keeps the typed key from echoing, so only asterisks appear.
                ConsoleKeyInfo key = Console.ReadKey(true);

                if (key.Key == ConsoleKey.Escape)
                {
                    Console.WriteLine(" (Escape)");
                    return false;
                }

                // Any key other than Backspace or Enter is taken as password text and masked with
                // one asterisk.
                if ((key.Key != ConsoleKey.Backspace) && (key.Key != ConsoleKey.Enter))
                {
                    password += key.KeyChar.ToString();
                    Console.Write("*");
                    continue;
                }

                if ((key.Key == ConsoleKey.Backspace) && (password.Length > 0))
                {
                    password = password.Substring(0, password.Length - 1);
                    // Moves the cursor back, blanks the asterisk and moves back again. Backspace
                    // on an empty password matches no branch and is ignored.
                    Console.Write("\b \b");
                    continue;
                }

                if (key.Key == ConsoleKey.Enter)
                {
                    break;
                }
            }

            Console.WriteLine();

            return true;
        }
    }
}
