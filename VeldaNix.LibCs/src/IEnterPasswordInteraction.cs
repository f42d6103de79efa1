/*
 * Describes configuring and running a prompt for an existing password; its members match
 * ICreatePasswordInteraction exactly.
 */
namespace VeldaNix.LibCs
{
    public interface IEnterPasswordInteraction
    {
        void SetTitle(string title);

        void SetRemark(string remark);

        void SetPrompt(string prompt);

        void SetRememberable(bool yesno);

        void SetShowable(bool yesno);

        bool ReadPassword(out string password);

        bool RememberPassword();
    }
}
