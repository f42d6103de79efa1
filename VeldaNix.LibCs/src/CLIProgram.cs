using System;

namespace VeldaNix.LibCs
{
    /// <summary>Colours of the console output, by meaning.</summary>
    public enum ConsoleColorScheme
    {
        Success,
        Error,
        Warning,
        Normal,
        Reset,
        Option,
        Action,
        Good,
        Okay,
        Cyan,
        Yellow,
        Red
    }

    /// <summary>
    /// Base of the command-line programs: coloured console output. The colour calls do nothing when UseColors is
    /// false or when stdout is redirected.
    /// </summary>
    public abstract class CLIProgram
    {
        public bool UseColors { get; set; }

        private bool Colors
        {
            get { return UseColors && !Console.IsOutputRedirected; }
        }

        /// <summary>Back to the default colours.</summary>
        protected void ConsoleColor()
        {
            if (Colors)
                Console.ResetColor();
        }

        protected void ConsoleColor(System.ConsoleColor foreground)
        {
            if (Colors)
                Console.ForegroundColor = foreground;
        }

        protected void ConsoleColor(System.ConsoleColor foreground, System.ConsoleColor background)
        {
            if (Colors)
            {
                Console.ForegroundColor = foreground;
                Console.BackgroundColor = background;
            }
        }

        protected void ConsoleColor(ConsoleColorScheme scheme)
        {
            switch (scheme)
            {
                case ConsoleColorScheme.Success:
                case ConsoleColorScheme.Good:
                case ConsoleColorScheme.Okay:
                    ConsoleColor(System.ConsoleColor.Green);
                    break;
                case ConsoleColorScheme.Error:
                case ConsoleColorScheme.Red:
                    ConsoleColor(System.ConsoleColor.Red);
                    break;
                case ConsoleColorScheme.Warning:
                case ConsoleColorScheme.Yellow:
                    ConsoleColor(System.ConsoleColor.Yellow);
                    break;
                case ConsoleColorScheme.Option:
                case ConsoleColorScheme.Cyan:
                    ConsoleColor(System.ConsoleColor.Cyan);
                    break;
                case ConsoleColorScheme.Action:
                    ConsoleColor(System.ConsoleColor.White);
                    break;
                default:
                    ConsoleColor();
                    break;
            }
        }

        /// <summary>A heading line, highlighted.</summary>
        protected void ConsoleTitle(string title)
        {
            ConsoleColor(System.ConsoleColor.White);
            Console.Write(title);
            ConsoleColor();
            Console.WriteLine();
        }

        /// <summary>A line in the current colours; the end of line is written in the default colours.</summary>
        protected void ConsoleWriteLine(string text)
        {
            Console.Write(text);
            if (Colors)
            {
                System.ConsoleColor fg = Console.ForegroundColor, bg = Console.BackgroundColor;
                Console.ResetColor();
                Console.WriteLine();
                ConsoleColor(fg, bg);
            }
            else
            {
                Console.WriteLine();
            }
        }

        /// <summary>An error message line, in the error colour.</summary>
        protected void ConsoleError(string message)
        {
            ConsoleColor(ConsoleColorScheme.Error);
            Console.Write(message);
            ConsoleColor();
            Console.WriteLine();
        }
    }
}
