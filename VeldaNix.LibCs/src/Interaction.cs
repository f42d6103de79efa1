using System;

namespace VeldaNix.LibCs
{
    public enum ENotificationType
    {
        Error,
        Warning
    }

    /// <summary>Tells the user about an error or a warning.</summary>
    public interface INotificationInteraction
    {
        void Show(ENotificationType type, string format, params object[] args);
    }

    /// <summary>Gets a password from the user (or from wherever the implementation takes it).</summary>
    public interface IPasswordInteraction
    {
        void SetTitle(string title);

        void SetPrompt(string prompt);

        bool ReadPassword(out string password);
    }

    /// <summary>Notifications on stderr, passwords typed at the console.</summary>
    public class ConsoleInteraction : ConsoleEnterPasswordInteraction, INotificationInteraction, IPasswordInteraction
    {
        public void Show(ENotificationType type, string format, params object[] args)
        {
            string message = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            Console.Error.WriteLine("{0}: {1}", type, message);
        }
    }

    /// <summary>Gives the password it was created with (e.g. from the command line), without asking.</summary>
    public class QuietPasswordInteraction : IPasswordInteraction
    {
        private readonly string password;

        public QuietPasswordInteraction(string password)
        {
            this.password = password;
        }

        public void SetTitle(string title)
        {
        }

        public void SetPrompt(string prompt)
        {
        }

        public bool ReadPassword(out string password)
        {
            password = this.password;
            return true;
        }
    }

    /// <summary>The outcome of an operation, with its message, for the caller to show.</summary>
    public class Interaction
    {
        public Interaction(InteractionType type, string format, params object[] args)
        {
            Type = type;
            Message = (args != null && args.Length > 0) ? string.Format(format, args) : format;
        }

        public InteractionType Type { get; private set; }

        public string Message { get; private set; }
    }
}
