using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>A console window for a GUI program (Windows). Elsewhere the program keeps the terminal it has.</summary>
    public static class SystemConsole
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        /// <summary>Opens the console when the command line asks for the logger's console output (-v, --verbose[=level]).</summary>
        public static void ReadArgs(string[] args)
        {
            foreach (string arg in args)
                if (arg == "-v" || arg == "--verbose" || arg.StartsWith("--verbose="))
                    Show();
        }

        public static void Show()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            if (GetConsoleWindow() != IntPtr.Zero || !AllocConsole())
                return;
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            Console.SetIn(new StreamReader(Console.OpenStandardInput()));
        }
    }
}
