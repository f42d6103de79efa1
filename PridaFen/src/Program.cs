/*
 * Parses the command-line options into the static flags and logger level, then reads the companion
 * service status once. It either opens a status window, fed that status and a fresh config, or
 * writes the status to the console. Options must be parsed first, because Main acts on the flags
 * ParseArgs sets.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CompanionService.Config;
using CompanionService.Status;
using VeldaNix.LibCs;

namespace PridaFen
{
    internal class Program
    {
        /// <summary>
        /// Set by --pause or -w; checked after everything else, even when parsing fails.
        /// </summary>
        private static bool pause = false;
        /// <summary>
        /// Set only by --window, because the short option string has no W.
        /// </summary>
        private static bool window = false;

        [STAThread]
        private static void Main(string[] args)
        {
            if (!ParseArgs(args))
            {
                Logger.Fatal("Invalid parameters, exiting");
            }
            else
            {
                CompanionServiceStatus status = CompanionServiceStatus.Read();
                // The window takes precedence over console output, so no status text is printed in
                // window mode.
                if (window)
                {
                    Application.Run(new StatusForm(status, new CompanionServiceConfig()));
                }
                else if (status == null)
                {
                    // When no status could be read, the literal {} is printed instead.
                    Console.WriteLine("{}");
                }
                else
                {
                    Console.WriteLine(status.ToString());
                }
            }

            // This runs on every path, including help and syntax errors.
            if (pause)
            {
                Console.WriteLine("Hit any key to exit.");
                Console.ReadKey();
            }
        }

        private static void ShowHelp()
        {
            Console.WriteLine("Usage: {0} [options]", "PridaFen.exe");
            Console.WriteLine("\toptions:");
            Console.WriteLine("\t\t--verbose [level]");
            Console.WriteLine("\t\t--window");
        }

        private static bool ParseArgs(string[] args)
        {
            int c;

            var longOptions = new List<LongOpt>();
            longOptions.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            longOptions.Add(new LongOpt("pause", Argument.No, null, 'w'));
            longOptions.Add(new LongOpt("help", Argument.No, null, 'h'));
            longOptions.Add(new LongOpt("window", Argument.No, null, 'W'));

            // In "v::wh", the double colon makes -v take an optional argument, while w and h take
            // none.
            Getopt g = new Getopt("PridaFen.exe", args, "v::wh", longOptions.ToArray());
            g.Opterr = true;

            while ((c = g.getopt()) != -1)
            {
                var a = g.Optarg;

                // A leading '=' is dropped, so an argument of "=debug" becomes the level name
                // "debug".
                if (a != null && a.StartsWith("="))
                    a = a.Substring(1);

                switch (c)
                {

                    case 'v':
                        if (a != null)
                        {
                            Logger.ConsoleLevel = Logger.StringToLevel(a);
                            Logger.Trace("Verbose mode (level {0})", Logger.ConsoleLevel);
                        }
                        else
                        {
                            // With no level given, verbose mode uses the most detailed level,
                            // trace.
                            Logger.ConsoleLevel = Logger.Level.trace;
                            Logger.Trace("Verbose mode");
                        }

                        break;

                    case 'w':
                        pause = true;
                        break;

                    case 'W':
                        window = true;
                        break;

                    case 'h':
                        ShowHelp();
                        return false;

                    // Any unknown option code ends parsing, and Main then logs a fatal error.
                    default:
                        Console.WriteLine("Syntax error. Try {0} --help for help.", "PridaFen.exe");
                        return false;
                }
            }

            return true;
        }
    }
}
