/*
 * Asks for a new password twice on the console through the shared masked reader, and returns it
 * only when both entries match.
 */
using System;

namespace VeldaNix.LibCs
{
    public class ConsoleCreatePasswordInteraction : ConsolePasswordInteraction, ICreatePasswordInteraction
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
                Console.Write("Enter new password: ");

            // Set first so that every early return leaves it empty. Pressing Escape on either
            // read, or typing entries such as abc then abd, makes the method return false.
            password = "";
            string first;
            if (!doReadPassword(out first))
                return false;

            Console.Write("Confirm new password: ");
            string second;
            if (!doReadPassword(out second))
                return false;

            if (first != second)
            {
                Console.WriteLine("Those passwords didn't match");
                return false;
            }

            password = first;

            return true;
        }
    }
}
