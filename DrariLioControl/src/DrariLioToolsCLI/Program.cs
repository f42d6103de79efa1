/*
 * Command-line tool that sends one hex payload to a device under a chosen command class, then
 * prints the request and the answer in hex. The option hooks register -c, -t and -a; OnParseArg
 * and AfterParseArgs store the class, flags and payload in fields that main reads once
 * StartupCommon succeeds. main can first write two registers and swap in a fixed payload, then
 * calls Exchange once and prints the reply, optionally also as text.
 */
using VeldaNix.LibCs;
using VeldaNix.DrariLio;
using VeldaNix.DrariLio.CliTools;
using VeldaNix.DrariLio.Direct;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DrariLioToolsCLI
{
    class Program : DrariLioToolCLI
    {
        /// <summary>
        /// Defaults to Control; -c replaces it, but -a sets it back to Control afterwards.
        /// </summary>
        private DirectDevice.CLA directClass = DirectDevice.CLA.Control;
        /// <summary>
        /// Filled from the positional argument, or replaced with the single byte 0x8E under -a;
        /// stays null when AfterParseArgs returns early for flagList.
        /// </summary>
        private byte[] directCommand;
        private bool textOutput = false;
        private bool probeHardware = false;

        public static void Main(string[] args)
        {
            Program prog = new Program() { ImplementsAuthentication = true };
            prog.main(args);
        }

        protected int main(string[] args)
        {
            ExitCode exitCode = ExitCode.SUCCESS;

            // On failure, the exit code that StartupCommon may have set through ref is passed to
            // CleanupCommon.
            if (!StartupCommon(ref exitCode, args, null))
                return CleanupCommon(exitCode);

            // Two register writes with null data; if the first fails the second is not tried, and
            // either failure exits with ENODEVICE. The payload and class given on the command line
            // are then overridden.
            if (probeHardware)
            {
                /* On some HF reader, we just want to force the autodetect to
                 * adapt to the inserted/removed radio modules */
                if (!device.Control.WriteRegister(495, null))
                {
                    ConsoleError("Failed to ask for hardware autodetection");
                    return CleanupCommon(ExitCode.ENODEVICE);
                }
                if (!device.Control.WriteRegister(270, null))
                {
                    ConsoleError("Failed to ask for hardware autodetection");
                    return CleanupCommon(ExitCode.ENODEVICE);
                }
                directClass = DirectDevice.CLA.Control;
                directCommand = new byte[] { 0x8E };
            }

            // The class is printed as two uppercase hex digits, so a class value of 0x0A shows as
            // 0A.
            Console.WriteLine(String.Format("<<< {0:X02} {1}", (byte)(int)directClass, BinConvert.ToHex(directCommand)));

            byte[] answer;
            if (!device.Exchange(directClass, directCommand, out answer))
                return CleanupCommon(ExitCode.ENODEVICE);

            // With more than one byte, the first byte is printed apart from the rest: for answer
            // {0x00, 0x41, 0x42}, 00 is printed first, then 41 and 42 together.
            if (answer.Length > 1)
            {
                byte[] buf = answer.Skip(1).ToArray();
                Console.WriteLine(String.Format(">>>    {0:X02} {1}", BinConvert.ToHex(answer[0]), BinConvert.ToHex(buf)));
            }
            else
            {
                Console.WriteLine(String.Format(">>>    {0}", BinConvert.ToHex(answer)));
            }

            // Text is shown only with -t, a leading byte of zero and at least one byte after it;
            // decoding starts at index 1, so the leading byte is not part of the string.
            if (answer.Length > 1 && answer[0] == 0 && textOutput)
            {
                ConsoleColor(System.ConsoleColor.Yellow);
                string str = answer.ToStr_UTF8(1);
                Console.WriteLine("       {0}", str);
                ConsoleColor();
            }

            return CleanupCommon(ExitCode.SUCCESS);
        }

        protected override bool AfterParseArgs(string[] args, int optind)
        {
            // With flagList set, no payload is read.
            if (flagList)
                return true;

            /* Get command */
            logger.debug("Command={0}", args[optind]);
            // A payload that is not hex stops parsing with a fatal log entry.
            if (BinConvert.IsHex(args[optind]))
            {
                directCommand = BinConvert.HexToBytes(args[optind]);
            }
            else
            {
                logger.fatal("Wrong format!");
                return false;
            }

            return true;
        }

        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'c':
                    // The argument is read as one hex byte and cast to the enum without checking
                    // that it names a defined class.
                    directClass = (DirectDevice.CLA)arg.HexToByte();
                    break;
                case 't':
                    textOutput = true;
                    break;
                case 'a':
                    probeHardware = true;
                    break;
                default:
                    // Returning false leaves unknown option characters unhandled here.
                    return false;
            }
            return true;
        }

        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            // The long names map to the same characters as the short options, so OnParseArg
            // handles both forms.
            options.Add(new LongOpt("class", Argument.Required, null, 'c'));
            options.Add(new LongOpt("text", Argument.No, null, 't'));
            options.Add(new LongOpt("probe-hardware", Argument.No, null, 'a'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // The colon after c means -c takes a value; t and a are plain flags. Appending keeps
            // the options already in the string.
            optstring += "c:ta";
        }

        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____         _           _ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___| |_ ___ ___| |");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _|  _| . | |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|___|_|_|_| |_| |___|_|");
            Console.WriteLine("          |_|       |___|                                              ");
        }

        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " <PAYLOAD> [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("Sends <PAYLOAD> to a DrariLio Device within a Control command");
            Console.WriteLine("<PAYLOAD> must be a hex-formatted string");
            Console.WriteLine();
            ConsoleTitle("OPTIONS:");
            Console.WriteLine("  -c --class <CLASS>      Use the specified command class (in hex; default is 58 for Control)");
            Console.WriteLine("  -t --text               Format the answer as a text string (default is hex)");
            Console.WriteLine("  -a --probe-hardware     Force a product hardware autodetection");
            Console.WriteLine();
        }

    }
}
