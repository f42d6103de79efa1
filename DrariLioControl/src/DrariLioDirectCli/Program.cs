/*
 * Sends one raw payload to a device under a chosen command class and prints the request and the
 * answer in hex. The option hooks at the bottom fill the class, payload, text and probe fields.
 * `main` reads those fields only after `StartupCommon` succeeds. Probe mode first writes two
 * registers, then replaces the class and payload with a fixed control command. The first answer
 * byte is shown apart as a status, and with `-t` the rest is also printed as UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VeldaNix.LibCs;

using VeldaNix.DrariLio;
using VeldaNix.DrariLio.Direct;

namespace DrariLioDirectCli
{
    class Program : DrariLioProgram
    {
        /// <summary>
        /// Starts as CONTROL, and `-c` or probe mode replaces it.
        /// </summary>
        DirectDevice.CLA directClass = DirectDevice.CLA.CONTROL;
        /// <summary>
        /// Set from the positional hex argument in `AfterParseArgs`, or overwritten in probe mode.
        /// </summary>
        byte[] directCommand;
        bool textOutput;
        bool probeHardware;

        public static void Main(string[] args)
        {
            // `ImplementsAuthentication` is set before `main` runs, so startup already sees it.
            Program program = new Program
            {
                ImplementsAuthentication = true
            };
            program.main(args);
        }

        protected int main(string[] args)
        {
            byte[] rxBuffer;

            ExitCode r;
            // On failure `r` carries the startup exit code, which is passed through
            // `CleanupCommon` unchanged.
            if (!StartupCommon(out r, args, null))
                return CleanupCommon(r);

            // Both register writes must succeed in order, and either failure ends the run with
            // `DeviceExchangeFailed` before anything is sent. Any `-c` class or payload given on
            // the command line is then discarded.
            if (probeHardware)
            {
                if (!device.Control.WriteRegister(0x01EF, null))
                {
                    ConsoleError("Failed to ask for hardware autodetection");
                    return CleanupCommon(ExitCode.DeviceExchangeFailed);
                }
                if (!device.Control.WriteRegister(0x010E, null))
                {
                    ConsoleError("Failed to ask for hardware autodetection");
                    return CleanupCommon(ExitCode.DeviceExchangeFailed);
                }

                directClass = DirectDevice.CLA.CONTROL;
                directCommand = new byte[1] { 0x8E };
            }

            // Echoes the outgoing frame as "<<<", then the class as two hex digits, then the
            // payload bytes in hex.
            System.Console.WriteLine(String.Format("<<< {0:X02} {1}", (byte)directClass, BinConvert.ToHex(directCommand)));

            if (!device.Exchange(directClass, directCommand, out rxBuffer))
                return CleanupCommon(ExitCode.DeviceExchangeFailed);

            // The first answer byte is printed apart from the rest. For example, an answer of 00
            // 41 42 shows 00 and then 4142. An answer of one byte or none is printed whole.
            if (rxBuffer.Length > 1)
            {
                byte[] rxData = rxBuffer.Skip(1).ToArray();
                System.Console.WriteLine(String.Format(">>>    {0:X02} {1}", BinConvert.ToHex(rxBuffer[0]), BinConvert.ToHex(rxData)));
            }
            else
            {
                System.Console.WriteLine(String.Format(">>>    {0}", BinConvert.ToHex(rxBuffer)));
            }

            // Text decoding needs a zero status byte, at least one data byte and `-t`. For
            // example, 00 48 69 prints "Hi".
            if ((rxBuffer.Length > 1) && (rxBuffer[0] == 0x00) && textOutput)
            {
                ConsoleColor(System.ConsoleColor.Yellow);
                string txt = rxBuffer.ToStr_UTF8(1);
                System.Console.WriteLine("       {0}", txt);
                ConsoleColor();
            }

            return CleanupCommon(ExitCode.Success);
        }

        /// <summary>
        /// A listing run needs no payload, so it succeeds without reading a positional argument.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            if (flagList)
                return true;

            /* We got a command to execute! */
            logger.debug("Command={0}", args[optind]);

            // The payload must pass `IsHex`, otherwise parsing fails fatally and returns false.
            if (args[optind].IsHex())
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

        /// <summary>
        /// The `-c` value is read as one hex byte and cast to the class, so "58" gives 0x58. Option
        /// characters other than c, t and a return false.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch ((char)c)
            {
                case 'c':
                    directClass = (DirectDevice.CLA)BinConvert.HexToByte(arg);
                    break;
                case 't':
                    textOutput = true;
                    break;
                case 'a':
                    probeHardware = true;
                    break;
                default:
                    return false;
            }

            return true;
        }

        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("class", Argument.Required, null, 'c'));
            options.Add(new LongOpt("text", Argument.No, null, 't'));
            options.Add(new LongOpt("probe-hardware", Argument.No, null, 'a'));
        }

        /// <summary>
        /// "c:" marks `-c` as taking a value, matching `Argument.Required` above, while t and a are
        /// bare flags. Both lists must stay in step.
        /// </summary>
        protected override void OverrideArgsString(ref string optstring)
        {
            optstring += "c:ta";
        }

        protected override void Banner()
        {
            Console.WriteLine(@" _____         _         _____             _____         _           _ ");
            Console.WriteLine(@"|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___| |_ ___ ___| |");
            Console.WriteLine(@"|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _|  _| . | |");
            Console.WriteLine(@"|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|___|_|_|_| |_| |___|_|");
            Console.WriteLine(@"          |_|       |___|                                              ");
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
