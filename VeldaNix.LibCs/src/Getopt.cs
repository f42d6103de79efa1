using System;
using System.Collections.Generic;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>Whether a long option takes an argument.</summary>
    public enum Argument
    {
        No,
        Required,
        Optional,
        None = No,
        Maybe = Optional
    }

    /// <summary>A long option for Getopt: its name, whether it takes an argument, and the value that getopt() returns for it.</summary>
    public class LongOpt
    {
        internal readonly string name;
        internal readonly Argument hasArg;
        internal readonly StringBuilder flag;
        internal readonly int val;

        /// <summary>When flag is not null, getopt() stores val in it and returns 0.</summary>
        public LongOpt(string name, Argument hasArg, StringBuilder flag, int val)
        {
            this.name = name;
            this.hasArg = hasArg;
            this.flag = flag;
            this.val = val;
        }
    }

    /// <summary>
    /// Command-line parser with the GNU getopt_long rules: in optstring "x" is an option without argument, "x:" one
    /// with a required argument (-xVALUE or -x VALUE) and "x::" one with an optional argument (-xVALUE only).
    /// Long options are --name, --name=VALUE, and --name VALUE when the argument is required; a unique prefix of the
    /// name is accepted. getopt() returns the option char or the long option's val, '?' on an error (reported on
    /// stderr when Opterr is set) and -1 at the end. Non-options are moved (in argv itself) after the options, so that
    /// they stand at argv[Optind..]; "--" ends the options.
    /// </summary>
    public class Getopt
    {
        private readonly string progName;
        private readonly string[] argv;
        private readonly string optstring;
        private readonly LongOpt[] longopts;
        private string nextchar;
        private int firstNonopt;
        private int lastNonopt;

        public bool Opterr { get; set; } = true;
        public string Optarg { get; private set; }
        public int Optind { get; private set; }

        public Getopt(string progName, string[] argv, string optstring, LongOpt[] longopts)
        {
            this.progName = progName;
            this.argv = argv;
            this.optstring = optstring;
            this.longopts = longopts ?? new LongOpt[0];
        }

        public int getopt()
        {
            Optarg = null;
            if (string.IsNullOrEmpty(nextchar))
            {
                if (lastNonopt > Optind)
                    lastNonopt = Optind;
                if (firstNonopt > Optind)
                    firstNonopt = Optind;

                // Move the non-options skipped so far after the options that followed them.
                if (firstNonopt != lastNonopt && lastNonopt != Optind)
                    Exchange();
                else if (lastNonopt != Optind)
                    firstNonopt = Optind;

                while (Optind < argv.Length && IsNonOption(argv[Optind]))
                    Optind++;
                lastNonopt = Optind;

                if (Optind < argv.Length && argv[Optind] == "--")
                {
                    Optind++;
                    if (firstNonopt != lastNonopt && lastNonopt != Optind)
                        Exchange();
                    else if (firstNonopt == lastNonopt)
                        firstNonopt = Optind;
                    lastNonopt = argv.Length;
                    Optind = argv.Length;
                }

                if (Optind == argv.Length)
                {
                    if (firstNonopt != lastNonopt)
                        Optind = firstNonopt;
                    return -1;
                }

                if (argv[Optind].StartsWith("--"))
                    return LongOption(argv[Optind++].Substring(2));
                nextchar = argv[Optind].Substring(1);
            }

            char c = nextchar[0];
            nextchar = nextchar.Substring(1);
            int i = optstring.IndexOf(c);
            if (nextchar.Length == 0)
                Optind++;
            if (i < 0 || c == ':')
            {
                Error("invalid option -- '" + c + "'");
                return '?';
            }
            if (i + 1 < optstring.Length && optstring[i + 1] == ':')
            {
                bool optional = i + 2 < optstring.Length && optstring[i + 2] == ':';
                if (nextchar.Length > 0)
                {
                    Optarg = nextchar;
                    Optind++;
                }
                else if (!optional)
                {
                    if (Optind == argv.Length)
                    {
                        Error("option requires an argument -- '" + c + "'");
                        return '?';
                    }
                    Optarg = argv[Optind++];
                }
                nextchar = null;
            }
            return c;
        }

        private int LongOption(string text)
        {
            int eq = text.IndexOf('=');
            string name = eq < 0 ? text : text.Substring(0, eq);
            LongOpt found = null;
            bool ambiguous = false;
            foreach (LongOpt o in longopts)
            {
                if (o.name == name)
                {
                    found = o;
                    ambiguous = false;
                    break;
                }
                if (o.name.StartsWith(name))
                {
                    if (found == null)
                        found = o;
                    else if (found.hasArg != o.hasArg || found.val != o.val || found.flag != o.flag)
                        ambiguous = true;
                }
            }
            if (ambiguous)
            {
                Error("option '--" + name + "' is ambiguous");
                return '?';
            }
            if (found == null)
            {
                Error("unrecognized option '--" + name + "'");
                return '?';
            }
            if (eq >= 0)
            {
                if (found.hasArg == Argument.No)
                {
                    Error("option '--" + found.name + "' doesn't allow an argument");
                    return '?';
                }
                Optarg = text.Substring(eq + 1);
            }
            else if (found.hasArg == Argument.Required)
            {
                if (Optind == argv.Length)
                {
                    Error("option '--" + found.name + "' requires an argument");
                    return '?';
                }
                Optarg = argv[Optind++];
            }
            if (found.flag != null)
            {
                found.flag.Length = 0;
                found.flag.Append(found.val);
                return 0;
            }
            return found.val;
        }

        private static bool IsNonOption(string arg)
        {
            return arg.Length < 2 || arg[0] != '-';
        }

        /// <summary>Swaps the block of non-options [firstNonopt, lastNonopt) with the block of options [lastNonopt, Optind).</summary>
        private void Exchange()
        {
            List<string> moved = new List<string>();
            for (int i = lastNonopt; i < Optind; i++)
                moved.Add(argv[i]);
            for (int i = firstNonopt; i < lastNonopt; i++)
                moved.Add(argv[i]);
            moved.CopyTo(argv, firstNonopt);
            firstNonopt += Optind - lastNonopt;
            lastNonopt = Optind;
        }

        private void Error(string message)
        {
            if (Opterr)
                Console.Error.WriteLine(progName + ": " + message);
        }
    }
}
