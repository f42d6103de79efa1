/*
 * Command-line tool that turns its options into one Action plus parameters, then runs it: printing
 * a firmware file's meta-data or details, writing firmware to a device from a local file or a
 * downloaded URL, auto-flashing devices reached through NetworkDirect, or reading context,
 * resetting, reading back memory or forcing a reflash on a connected device. The overrides at the
 * bottom feed the inherited argument parsing: OverrideArgsString and OverrideArgsOptions declare
 * the options, OnParseArg stores each one, and AfterParseArgs checks that an action was chosen.
 * main dispatches only after StartupCommon succeeds, and every exit goes through CleanupCommon
 * with an ExitCode. OnProgress and OnMessage share last_percent, so a progress bar drawn with
 * carriage returns is closed by a newline before other output.
 */
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using System;
using System.Collections.Generic;
using System.IO;

namespace DrariLioFlashCli
{
    class Program : DrariLioDirectCli.DrariLioProgram
    {
        static public int Main(string[] args)
        {
            // ImplementsAuthentication is set here, before main, so it is already in place when
            // main calls StartupCommon.
            Program program = new Program();

            program.ImplementsAuthentication = true ;

            return program.main(args);
        }

        /// <summary>
        /// Unknown is the starting value and is rejected by AfterParseArgs unless flagList is set.
        /// </summary>
        enum Action
        {
            Unknown,
            DumpFileMeta,
            DumpFileDetails,
            GetDeviceContext,
            FlashFromFile,
            FlashFromUrl,
            AutoFlashFile,
            ResetDeviceInDfu,
            ReadBackDevice,
            ForceReflash
        };

        /// <summary>
        /// Each action option overwrites this field, so when several action options are given the
        /// last one wins.
        /// </summary>
        private Action action = Action.Unknown;
        private String inputFileName;
        private String outputFileName;
        /// <summary>
        /// filenameFlag, escapeFlag and singleFlag only change how DumpFileMeta prints the
        /// meta-data.
        /// </summary>
        private bool filenameFlag;
        private bool escapeFlag;
        private bool singleFlag;
        /// <summary>
        /// Set from hexadecimal by -b/--begin and -e/--end; both start at 0, so ReadBackDevice is
        /// rejected unless the end is given above the begin.
        /// </summary>
        private long readbackBeginAddress;
        private long readbackEndAddress;
        /// <summary>
        /// Passed to Dfu.Write; -O/--old-protocol lowers it from 0xFF to 0x00.
        /// </summary>
        private byte maxProtocolVersion = 0xFF;
        /// <summary>
        /// -R keeps it true and -N clears it; when both appear, the later one wins.
        /// </summary>
        private bool resetAfterWrite = true;

        private int main(string[] args)
        {
            ExitCode exitCode;

            // If common startup fails, its exit code is passed straight to cleanup and no action
            // runs.
            if (!StartupCommon(out exitCode, args))
            {
                return CleanupCommon(exitCode);
            }

            if (action == Action.FlashFromUrl)
            {
                // GetTempFileName creates a file; it is deleted and only its name is reused as a
                // prefix.
                string tempFileName = Path.GetTempFileName();
                File.Delete(tempFileName);
                // The URL's query and fragment are cut off before taking its last path segment, so
                // a URL ending in /fw/app.bin?v=2 yields "<temp name>-app.bin".
                string filename = tempFileName + "-" + Path.GetFileName(inputFileName.Split('?', '#')[0]);

                logger.trace("Downloading from URL {0}", inputFileName);
                logger.trace("Downloading to temp file {0}", filename);

                RestClient rest_client = new RestClient();

                if (!rest_client.DownloadBinaryFile(inputFileName, filename))
                {
                    ErrorMessage = String.Format("Failed to download from {0}", inputFileName);
                    return CleanupCommon(ExitCode.FileNotFound);
                }

                // From here on the download is handled like a local file by the common file branch
                // below.
                inputFileName = filename;
            }

            // All five file-based actions share the existence check and read the whole file into
            // memory before the switch.
            if ((action == Action.FlashFromFile) || (action == Action.FlashFromUrl) || (action == Action.AutoFlashFile) || (action == Action.DumpFileMeta) || (action == Action.DumpFileDetails))
            {
                /**
                 * Check if we can work on input file
                 */
                if (!File.Exists(inputFileName))
                {
                    logger.fatal("Firmware file not found!");
                    return CleanupCommon(ExitCode.FileNotFound);
                }

                /**
                 * Read the entire input file into a byte[]
                 */
                byte[] inputFileBytes = File.ReadAllBytes(inputFileName);

                switch (action)
                {

                    case Action.DumpFileMeta:
                        uint offset;
                        byte[] metaData;
                        // Locates the FileMeta part in the image; FindPart returning false means
                        // the file is treated as invalid. The offset is not used here.
                        if (!DirectDevice.DFUI.FindPart(inputFileBytes, DirectDevice.DFUI.DfuPart.FileMeta, out offset, out metaData))
                        {
                            return CleanupCommon(ExitCode.FileInvalid);
                        }

                        string metaDataStr;
                        // With --filename the file's name (without directory) is passed to
                        // MetaDataToStr together with the meta-data.
                        if ((bool) filenameFlag)
                        {
                            string fileName = Path.GetFileName(inputFileName);
                            metaDataStr = DirectDevice.DFUI.MetaDataToStr(metaData, fileName);
                        }
                        else
                        {
                            metaDataStr = DirectDevice.DFUI.MetaDataToStr(metaData);
                        }

                        if ((bool) escapeFlag)
                        {
                            // --escape puts a backslash before each double quote, so a"b prints as
                            // a\"b.
                            metaDataStr = metaDataStr.Replace("\"", "\\\"");
                        }

                        if ((bool) singleFlag)
                        {
                            // --single splits on '\n', trims each line (which also drops a
                            // trailing '\r') and joins them with single spaces, so "A: 1\r\nB: 2"
                            // prints as "A: 1 B: 2".
                            string[] lines = metaDataStr.Split(new Char[] { '\n' });
                            for (int i = 0; i < lines.Length; i++)
                            {
                                if (i > 0)
                                    System.Console.Write(" ");

                                System.Console.Write(lines[i].Trim());
                            }
                            System.Console.WriteLine();
                        }
                        else
                        {
                            System.Console.WriteLine(metaDataStr);
                        }

                        break;

                    case Action.DumpFileDetails:
                        if (!DirectDevice.DFUI.DumpDetails(inputFileBytes))
                        {
                            return CleanupCommon(ExitCode.FileInvalid);
                        }
                        break;

                    case Action.FlashFromFile:
                    case Action.FlashFromUrl:
                        // Unless the device is reached through one of the two PC/SC access modes,
                        // two PCSC_CONTROL exchanges are sent before writing; a failure only logs
                        // a warning, because the messages allow that the services were not
                        // running.
                        if ((accessMode != AccessMode.PcscControl) && (accessMode != AccessMode.PcscTransmit))
                        {
                            logger.info("Stopping PC/SC operations");
                            if (!device.Exchange(DirectDevice.CLA.PCSC_CONTROL, 0x22, new byte[] { 0xFF }))
                            {
                                logger.warning("Failed to Stop CCID slots (this is not an error if CCID was not running)");
                            }
                            logger.info("Stopping RDR operations");
                            if (!device.Exchange(DirectDevice.CLA.PCSC_CONTROL, 0xA0, null))
                            {
                                logger.warning("Failed to Stop RDR (this is not an error if the RDR mode was not active)");
                            }
                        }

                        // The callbacks are attached before Write so its progress and messages
                        // reach the console.
                        device.OnProgress = OnProgress;
                        device.OnMessage = OnMessage;

                        bool upToDate;
                        // Write reports failure by returning false and sets upToDate when no write
                        // was needed; on failure a downloaded copy is deleted before exiting.
                        if (!device.Dfu.Write(inputFileBytes, resetAfterWrite, out upToDate, (byte)maxProtocolVersion))
                        {
                            System.Console.WriteLine("Failed to write the firmware!");
                            if (action == Action.FlashFromUrl)
                            {
                                File.Delete(inputFileName);
                            }
                            return CleanupCommon(ExitCode.UnknownError);
                        }

                        if (upToDate)
                        {
                            System.Console.WriteLine("The device was already up-to-date");

                            // When nothing was written but a reset was requested, the device is
                            // still reset. Console logging is switched off during the call, any
                            // exception is swallowed, and the previous level is restored
                            // afterwards.
                            if (resetAfterWrite)
                            {
                                Logger.Level bak = Logger.ConsoleLevel;
                                Logger.ConsoleLevel = Logger.Level.Off;
                                try
                                {
                                    device.Dfu.Reset();
                                }
                                catch
                                {
                                }
                                Logger.ConsoleLevel = bak;
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("The new firmware has been written into the device");
                        }

                        // After a successful flash from a URL, the downloaded temporary copy is
                        // removed.
                        if (action == Action.FlashFromUrl)
                        {
                            File.Delete(inputFileName);
                        }

                        break;

                    case Action.AutoFlashFile:
                        // The callbacks are attached before EnableAutoFlash and the lookup, so
                        // devices found during that single pass are reported.
                        NetworkDirect.OnDeviceFound = OnDeviceFound;
                        NetworkDirect.OnDeviceLost = OnDeviceLost;
                        NetworkDirect.OnDeviceProgress = OnProgress;
                        NetworkDirect.OnDeviceMessage = OnMessage;
                        NetworkDirect.EnableAutoFlash(inputFileBytes, false);
                        System.Console.WriteLine("Running Auto-flash...");
                        // OneLookup runs one pass and returns how many devices were seen and how
                        // many were flashed, which are printed as the summary.
                        NetworkDirect.LookupResult res = NetworkDirect.OneLookup();
                        System.Console.WriteLine("Done, {0} device(s) seen, {1} device(s) flashed", res.Found, res.Flashed);
                        break;
                }
            }
            else if (action == Action.ResetDeviceInDfu)
            {
                if (!device.Dfu.ResetInDFU())
                {
                    return CleanupCommon(ExitCode.DeviceExchangeFailed);
                }
            }
            else if (action == Action.GetDeviceContext)
            {
                byte[] ctxt;
                // ReadContext fills ctxt; DumpContext then prints it in readable form, and the raw
                // bytes follow as one hex line.
                if (!device.Dfu.ReadContext(out ctxt))
                {
                    return CleanupCommon(ExitCode.DeviceExchangeFailed);
                }

                if (!DirectDevice.DFUI.DumpContext(ctxt))
                {
                    return CleanupCommon(ExitCode.UnknownError);
                }

                Console.WriteLine(BinConvert.ToHex(ctxt));
            }
            else if (action == Action.ReadBackDevice)
            {
                // An empty or reversed range is refused; for example begin 0x1000 with end 0x1000
                // gives BadArguments.
                if (readbackBeginAddress >= readbackEndAddress)
                {
                    System.Console.WriteLine("Please check your [begin] and [end] parameters!");
                    return CleanupCommon(ExitCode.BadArguments);
                }

                // ReadBackToFile writes the range [begin, end] to the file named by --read-back.
                if (!device.Dfu.ReadBackToFile(outputFileName, readbackBeginAddress, readbackEndAddress))
                {
                    return CleanupCommon(ExitCode.UnknownError);
                }
            }
            else if (action == Action.ForceReflash)
            {
                if (!device.Dfu.ForceReflash())
                {
                    return CleanupCommon(ExitCode.DeviceExchangeFailed);
                }
            }
            else
            {
                Console.WriteLine("Invalid action");
                return CleanupCommon(ExitCode.BadArguments);
            }

            return CleanupCommon(ExitCode.Success);
        }

        private void OnDeviceFound(DirectDevice device)
        {
            Console.WriteLine("Device {0}: Firmware is {1} {2}", device.Descriptor.SerialNumber, device.Descriptor.FirmwareName, device.Descriptor.FirmwareRevision);
        }

        private void OnDeviceLost(DirectDevice device)
        {
            Console.WriteLine("Lost a device");
        }

        /// <summary>
        /// -1 means no progress bar is open on the current console line; OnProgress sets it and
        /// OnMessage resets it.
        /// </summary>
        int last_percent = -1;

        /// <summary>
        /// Draws a 51-character bar: percent/2 '=' signs, then '&gt;', then spaces. At 40% that is
        /// 20 '=', '&gt;' and 30 spaces; at 100% it is 51 '='. The line ends with '\r' so the next
        /// call redraws it in place. Negative values draw nothing but are still recorded. In quiet
        /// mode nothing is drawn and last_percent keeps its value. The method always returns true.
        /// </summary>
        private bool OnProgress(DirectDevice device, int percent)
        {
            if (!quiet)
            {
                if (percent >= 0)
                {
                    string bar = "";

                    if (percent < 100)
                    {
                        while (bar.Length < (percent / 2))
                            bar += '=';
                        bar += '>';
                        while (bar.Length <= 50)
                            bar += ' ';
                    }
                    else
                    {
                        while (bar.Length <= 50)
                            bar += '=';
                    }

                    // A drop in percent, such as a new phase restarting at 0, keeps the finished
                    // bar and starts the new one on a fresh line.
                    if (last_percent > percent)
                    {
                        System.Console.WriteLine();
                    }

                    // The percentage is left-padded to three characters, so 5 prints as "  5%".
                    System.Console.Write("{0}% [{1}]\r", percent.ToString().PadLeft(3, ' '), bar);
                }

                last_percent = percent;
            }

            return true;
        }

        private bool OnMessage(DirectDevice device, string message, DirectDevice.MessageTypeE type)
        {
            // A bar left open by OnProgress is closed with a newline first, so the message does
            // not overwrite it.
            if (last_percent >= 0)
                System.Console.WriteLine();

            if (UseColors)
            {
                // ERROR uses the Warning scheme, INFO resets the colour and WARNING uses the
                // Option scheme; after the message the Action scheme is set.
                switch (type)
                {
                    case DirectDevice.MessageTypeE.ERROR:
                        ConsoleColor(ConsoleColorScheme.Warning);
                        break;

                    case DirectDevice.MessageTypeE.INFO:
                        ConsoleColor(ConsoleColorScheme.Reset);
                        break;

                    case DirectDevice.MessageTypeE.WARNING:
                        ConsoleColor(ConsoleColorScheme.Option);
                        break;
                }
            }

            System.Console.Write(message);

            if (UseColors)
            {
                ConsoleColor(ConsoleColorScheme.Action);
            }

            System.Console.WriteLine();
            // After a message the line is closed, so the next progress call or message does not
            // add another newline.
            last_percent = -1;

            return true;
        }

        // Override
        protected override bool OnParseArg(int c, string arg)
        {
            // Letters come from the short option string, and the numbers 1, 2, 8 and 9 from
            // long-only options; any code not listed here returns false.
            switch (c)
            {
                case 'f':
                    action = Action.FlashFromFile;
                    inputFileName = arg;
                    break;

                case 'u':
                    action = Action.FlashFromUrl;
                    inputFileName = arg;
                    break;

                case 'Z':
                    action = Action.AutoFlashFile;
                    inputFileName = arg;
                    // Auto-flash and the two file-dump actions clear flagRequireDevice because
                    // they do not use the connected device.
                    flagRequireDevice = false;
                    break;

                case 'r':
                    action = Action.ResetDeviceInDfu;
                    break;

                case 'c':
                    action = Action.GetDeviceContext;
                    break;

                case 1:
                    action = Action.DumpFileMeta;
                    flagRequireDevice = false;
                    inputFileName = arg;
                    break;

                case 2:
                    action = Action.DumpFileDetails;
                    flagRequireDevice = false;
                    inputFileName = arg;
                    break;

                case 8:
                    action = Action.ReadBackDevice;
                    outputFileName = arg;
                    break;

                case 9:
                    action = Action.ForceReflash;
                    break;

                case 'b':
                    // Begin and end addresses are read as hexadecimal text.
                    readbackBeginAddress = BinConvert.ParseHexInt32(arg);
                    break;

                case 'e':
                    readbackEndAddress = BinConvert.ParseHexInt32(arg);
                    break;

                case 'O':
                    maxProtocolVersion = 0x00;
                    break;

                case 'R':
                    resetAfterWrite = true;
                    break;

                case 'N':
                    resetAfterWrite = false;
                    break;

                case 'F':
                    filenameFlag = true;
                    break;

                case 'S':
                    singleFlag = true;
                    break;

                case 'E':
                    escapeFlag = true;
                    break;

                default:
                    return false;
            }

            return true;
        }

        // Override
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            // When only a listing is requested, no action is required.
            if (flagList)
                return true;

            if (action == Action.Unknown)
            {
                System.Console.WriteLine("Unknown action");
                return false;
            }

            return true;
        }

        // Override
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            // Some codes have several long names, such as file/firmware, begin/begin-addr,
            // end/end-addr and no-force-reset/dont-force-reset.
            options.Add(new LongOpt("file-meta", Argument.Required, null, 1));
            options.Add(new LongOpt("file-details", Argument.Required, null, 2));
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("firmware", Argument.Required, null, 'f'));
            options.Add(new LongOpt("url", Argument.Required, null, 'u'));
            options.Add(new LongOpt("reflash", Argument.None, null, 9));
            options.Add(new LongOpt("read-back", Argument.Required, null, 8));
            options.Add(new LongOpt("autoflash", Argument.Required, null, 'Z'));
            options.Add(new LongOpt("begin", Argument.Required, null, 'b'));
            options.Add(new LongOpt("begin-addr", Argument.Required, null, 'b'));
            options.Add(new LongOpt("end", Argument.Required, null, 'e'));
            options.Add(new LongOpt("end-addr", Argument.Required, null, 'e'));
            options.Add(new LongOpt("context", Argument.None, null, 'c'));
            options.Add(new LongOpt("single", Argument.None, null, 'S'));
            options.Add(new LongOpt("escape", Argument.None, null, 'E'));
            options.Add(new LongOpt("filename", Argument.None, null, 'F'));
            options.Add(new LongOpt("old-protocol", Argument.None, null, 'O'));
            options.Add(new LongOpt("reset-dfu", Argument.None, null, 'r'));
            options.Add(new LongOpt("force-reset", Argument.None, null, 'R'));
            options.Add(new LongOpt("no-force-reset", Argument.None, null, 'N'));
            options.Add(new LongOpt("dont-force-reset", Argument.None, null, 'N'));
        }

        // Override
        protected override void OverrideArgsString(ref string optstring)
        {
            // A colon marks a short option that takes an argument, so f, u, Z, b and e expect a
            // value and the others are flags.
            optstring += "f:u:Z:crb:OSEFe:RN";
        }

        // Override
        protected override void Banner()
        {
            System.Console.WriteLine(" _____         _         _____             _____ _         _   ");
            System.Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|   __| |___ ___| |_ ");
            System.Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   __| | .'|_ -|   |");
            System.Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|  |_|__,|___|_|_|");
            System.Console.WriteLine("      |_|           |___|                                      ");
        }


        // Override
        protected override void Usage()
        {
            // The usage text covers plain flashing from a file and the two file-inspection forms;
            // the other options are not listed.
            System.Console.WriteLine();
            System.Console.WriteLine("  " + AppInfo.Name + " --file <FIRMWARE FILE> [OPTIONS]");
            System.Console.WriteLine();
            System.Console.WriteLine("  <FILE> must be a valid firmware file (.bin) provided by Northwind Devices");
            System.Console.WriteLine();
            ConsoleTitle("Advanced uses:");
            System.Console.WriteLine();
            System.Console.WriteLine("Show the file's meta-data");
            System.Console.WriteLine("  " + AppInfo.Name + " --file-meta <FIRMWARE FILE>");
            System.Console.WriteLine();
            System.Console.WriteLine("Show the file's details");
            System.Console.WriteLine("  " + AppInfo.Name + " --file-details <FIRMWARE FILE>");
            System.Console.WriteLine();
        }
    }
}
