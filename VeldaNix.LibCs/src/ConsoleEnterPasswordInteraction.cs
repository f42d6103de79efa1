/*
 * Prints any title, remark and prompt, then reads one masked password; the result is false when
 * the user presses Escape.
 */
using System;

namespace VeldaNix.LibCs
{
    public class ConsoleEnterPasswordInteraction : ConsolePasswordInteraction, IEnterPasswordInteraction
    {
        public bool ReadPassword(out string password)
        {
            if (!string.IsNullOrEmpty(title))
                Console.WriteLine(title);

            if (!string.IsNullOrEmpty(remark))
                Console.WriteLine("\t{0}", remark);

            if (!string.IsNullOrEmpty(prompt))
                Console.Write("{0}: ", prompt);
            else
                Console.Write("Enter password: ");

            // Returns the base reader's result directly, with no confirmation pass.
            return doReadPassword(out password);
        }
    }
}
