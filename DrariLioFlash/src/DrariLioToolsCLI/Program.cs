/*
 * Command-line tool that turns its options into one chosen action, then either inspects a firmware
 * file, writes it to a device, runs a network auto-flash pass, or sends one device command (DFU
 * reset, context read, readback, storage clear, forced reflash). The base class drives OnParseArg
 * with the option tables from OverrideArgsOptions and OverrideArgsString, and OnParseArg fills the
 * private fields. AfterParseArgs rejects a run where no action was chosen. main then reads those
 * fields, and each of its return statements goes through CleanupCommon with an ExitCode.
 * OnProgress and OnMessage share last_percent, so a message printed during a progress bar starts
 * on a fresh line and the next bar starts cleanly.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Security.Cryptography;
using System.Collections.Concurrent;

using System.Security.Principal;

using VeldaNix.LibCs;

using VeldaNix.DrariLio;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Network;

namespace DrariLioToolsCLI
{
    class Program
        : DrariLioToolCLI
    {
        /// <summary>
        /// Members after DumpFileDetails take implicit values continuing from 3, so inserting a
        /// member shifts their numbers; only equality checks use them here. Unknown is 0, the field
        /// default, which AfterParseArgs uses to detect that no action option was given.
        /// </summary>
        enum Action
        {
            Unknown = 0,
            DumpFileMeta = 1,
            GetFileDetails = 2,
            DumpFileDetails = 3,
            GetDeviceContext,
            FlashFromFile,
            FlashFromUrl,
            AutoFlashFile,
            ResetDeviceInDfu,
            ReadBackDevice,
            ClearStorage,
            ForceReflash
        };

        /// <summary>
        /// Each action option overwrites this, so when several are given, the last one on the
        /// command line wins.
        /// </summary>
        private Action action;

        private string inputFileName;
        private string outputFileName;
        /// <summary>
        /// Passed unchanged as the protocol limit to Write and WriteOnlyMcu; it stays 0xFF unless
        /// --old-protocol sets it to 0.
        /// </summary>
        private byte maxProtocolVersion = 0xFF;
        /// <summary>
        /// Already true by default, so -R/--force-reset changes nothing; only --no-force-reset
        /// clears it. It also decides whether an extra reset is sent when the device reports it was
        /// already up to date.
        /// </summary>
        private bool resetAfterWrite = true;
        private bool writeOnlyMcu;
        private bool noSignatureErrors;
        /// <summary>
        /// -1 means no progress bar is on screen; OnMessage resets it to -1 after printing.
        /// </summary>
        private int last_percent = -1;
        /// <summary>
        /// These three flags only shape the DumpFileMeta output.
        /// </summary>
        private bool filenameFlag;
        private bool escapeFlag;
        private bool singleFlag;
        /// <summary>
        /// Both addresses default to 0, so a readback with neither given fails the begin &lt; end
        /// check in main and exits with BadParameter.
        /// </summary>
        private long readbackBeginAddress;
        private long readbackEndAddress;

        public static int Main(string[] args)
        {
            // ImplementsAuthentication is set by the object initializer before main runs, so
            // startup sees it.
            return new Program {ImplementsAuthentication = true}.main(args);
        }

        int main(string[] args)
        {
            // StartupCommon may set this through ref; on failure it is passed straight to
            // CleanupCommon.
            ExitCode error = default(ExitCode);
            if (!StartupCommon(ref error, args, null))
                return CleanupCommon(error);

            if (action == Action.FlashFromUrl)
            {
                // The temp file name is kept whole and the URL's file name is appended, so the
                // download gets a new path beside the empty file GetTempFileName creates; that
                // empty file is deleted at once, as only its name is needed.
                var tempFileName = Path.GetTempFileName();
                File.Delete(tempFileName);
                // Query and fragment are dropped before the name is taken: a URL ending in
                // /fw/app.bin?v=2 gives "app.bin", so the download goes to the temp path plus
                // "-app.bin".
                var downloadFileName = tempFileName + "-" + Path.GetFileName(inputFileName.Split('?', '#')[0]);
                logger.trace("Downloading from URL {0}", inputFileName);
                logger.trace("Downloading to temp file {0}", downloadFileName);
                var client = new RestClient();
                // A failed download exits with FileNotFound, the same code as a missing local
                // file.
                if (!client.DownloadBinaryFile(inputFileName, downloadFileName))
                {
                    ErrorMessage = String.Format("Failed to download from {0}", inputFileName);
                    Console.WriteLine(ErrorMessage);
                    return CleanupCommon(ExitCode.FileNotFound);
                }
                // From here the download is handled like a local file by the shared branch below.
                inputFileName = downloadFileName;
            }

            // All six file actions share this path, so even meta and detail dumps need the file to
            // exist and to pass IsValidFirmware before their own case runs.
            if (action == Action.FlashFromFile || action == Action.FlashFromUrl || action == Action.AutoFlashFile ||
                action == Action.DumpFileMeta || action == Action.DumpFileDetails || action == Action.GetFileDetails)
            {
                if (!File.Exists(inputFileName))
                {
                    logger.fatal("Firmware file not found!");
                    Console.WriteLine("Firmware file not found!");
                    return CleanupCommon(ExitCode.FileNotFound);
                }

                byte[] firmware = File.ReadAllBytes(inputFileName);

                // The downloaded copy is no longer needed once its content is in memory.
                if (action == Action.FlashFromUrl)
                    File.Delete(inputFileName);

                string errmsg;

                // noSignatureErrors (--no-signature-error) is passed into validation; on failure
                // the reason in errmsg goes to both the log and the console.
                if (!DirectDevice.DFUI.IsValidFirmware(firmware, noSignatureErrors, out errmsg))
                {
                    logger.fatal("Firmware file is invalid!");
                    logger.fatal(errmsg);
                    Console.WriteLine("Firmware is invalid!");
                    Console.WriteLine(errmsg);
                    return CleanupCommon(ExitCode.InvalidDfuPackage);
                }

                // dummy receives FindPart's uint output, which no case uses.
                uint dummy;
                byte[] meta;
                switch (action)
                {
                    case Action.DumpFileMeta:
                        
                        // A package with no Meta part exits with InvalidDfuPackage.
                        if (!DirectDevice.DFUI.FindPart(firmware, DirectDevice.DFUI.DfuPart.Meta, out dummy, out meta))
                            return CleanupCommon(ExitCode.InvalidDfuPackage);

                        string r;

                        // Only the bare file name, without its directory, is passed to
                        // MetaDataToStr.
                        if (filenameFlag)
                        {
                            var filename = Path.GetFileName(inputFileName);

                            r = DirectDevice.DFUI.MetaDataToStr(meta, filename);
                        }
                        else
                        {
                            r = DirectDevice.DFUI.MetaDataToStr(meta);
                        }

                        if (escapeFlag)
                        {
                            // Each double quote becomes \" so the text can sit inside a quoted
                            // string; this runs before the single-line join.
                            r = r.Replace("\"", "\\\"");
                        }

                        if (singleFlag)
                        {
                            // Each line is trimmed and the lines are joined with single spaces,
                            // for example "name=x\r\n  ver=2" prints as "name=x ver=2".
                            string[] arr = r.Split(new char[] {'\n'});
                            
                            for (int i = 0; i < arr.Length; i++)
                            {
                                if (i > 0)
                                {
                                    Console.Write(" ");
                                }

                                Console.Write(arr[i].Trim());
                            }

                            Console.WriteLine();
                        }
                        else
                        {
                            Console.WriteLine(r);
                        }
                        
                        break;

                    // GetFileDetails and DumpFileDetails differ only in the true argument given to
                    // DumpDetails; both map a false return to InvalidDfuPackage.
                    case Action.GetFileDetails:
                        if (!DirectDevice.DFUI.DumpDetails(firmware))
                            return CleanupCommon(ExitCode.InvalidDfuPackage);
                        break;

                    case Action.DumpFileDetails:
                        if (!DirectDevice.DFUI.DumpDetails(firmware, true))
                            return CleanupCommon(ExitCode.InvalidDfuPackage);
                        break;

                    case Action.FlashFromFile:
                    case Action.FlashFromUrl:

                        // Outside the DFU access modes, CCID and RDR operation are stopped before
                        // writing; a failed stop is only logged as a warning and the write still
                        // goes ahead.
                        if (accessMode != AccessMode.Dfu && accessMode != AccessMode.DfuSerial)
                        {
                            logger.info("Stopping PC/SC operations");
                            if (!device.Exchange(DirectDevice.CLA.Any, (byte)DirectDevice.CardIns.StopCcid, new byte[] {
                                0xFF
                            }))
                            {
                                logger.warning("Failed to Stop CCID slots (this is not an error if CCID was not running)");
                            }

                            logger.info("Stopping RDR operations");
                            if (!device.Exchange(DirectDevice.CLA.Any, (byte)DirectDevice.CardIns.StopRdrMode, null))
                            {
                                logger.warning("Failed to Stop RDR (this is not an error if the RDR mode was not active)");
                            }
                        }

                        // The callbacks are attached before the write so its progress and messages
                        // reach the console.
                        device.OnProgress = OnProgress;
                        device.OnMessage = OnMessage;

                        bool already;

                        // WriteOnlyMcu and Write receive the same arguments; a failure in either
                        // exits with DfuProcessingError.
                        if (writeOnlyMcu)
                        {
                            if (!device.Dfu.WriteOnlyMcu(firmware, resetAfterWrite, out already, maxProtocolVersion))
                            {
                                Console.WriteLine("Failed to write the firmware!");
                                return CleanupCommon(ExitCode.DfuProcessingError);
                            }
                        }
                        else
                        {
                            if (!device.Dfu.Write(firmware, resetAfterWrite, out already, maxProtocolVersion))
                            {
                                Console.WriteLine("Failed to write the firmware!");
                                return CleanupCommon(ExitCode.DfuProcessingError);
                            }
                        }

                        // already is set by the write call when the device's firmware did not need
                        // replacing.
                        if (already)
                        {
                            Console.WriteLine("The device was already up-to-date");

                            /* If the firmware write operation is considered to be completed
                                * (some versions of the firmware write commands will return without
                                * rebooting the device even if requested), reset the device anyway.
                                */
                            if (resetAfterWrite)
                            {
                                // Console logging is muted around the reset and restored
                                // afterwards, so the failure expected below is not printed.
                                var stderrLevel = Logger.ConsoleLevel;
                                Logger.ConsoleLevel = Logger.Level.None;
                                try
                                {
                                    device.Dfu.Reset();
                                }
                                catch { } // This will always fail, because the firmware restarts and the command cannot conclude
                                Logger.ConsoleLevel = stderrLevel;
                            }
                        }
                        else
                        {
                            Console.WriteLine("The new firmware has been written into the device");
                        }

                        break;
                    case Action.AutoFlashFile:
                        // The callbacks are set on NetworkDirect itself; this action clears
                        // flagRequireDevice during parsing and does not use the device field.
                        NetworkDirect.OnDeviceFound = OnDeviceFound;
                        NetworkDirect.OnDeviceLost = OnDeviceLost;
                        NetworkDirect.OnDeviceProgress = OnProgress;
                        NetworkDirect.OnDeviceMessage = OnMessage;

                        NetworkDirect.EnableAutoFlash(firmware, false);

                        Console.WriteLine("Running Auto-flash...");
                        // One lookup pass runs, and its Found and Flashed counts are reported.
                        NetworkDirect.LookupResult res = NetworkDirect.OneLookup();

                        Console.WriteLine("Done, {0} device(s) seen, {1} device(s) flashed", res.Found, res.Flashed);
                        break;
                }

            }
            else if (action == Action.ResetDeviceInDfu)
            {
                // A failed reset into DFU exits with IoError.
                if (device.Dfu.ResetInDFU() == false)
                    return CleanupCommon(ExitCode.IoError);
            }
            else if (action == Action.GetDeviceContext)
            {
                byte[] context;
                // The context is read (IoError on failure), dumped in readable form
                // (DfuProcessingError on failure), then printed as hex.
                if (device.Dfu.ReadContext(out context) == false)
                    return CleanupCommon(ExitCode.IoError);

                if (!DirectDevice.DFUI.DumpContext(context))
                    return CleanupCommon(ExitCode.DfuProcessingError);

                Console.WriteLine(BinConvert.ToHex(context));
            }
            else if (action == Action.ReadBackDevice)
            {
                // begin must be strictly below end: begin 0x1000 with end 0x1000 is rejected.
                if (readbackBeginAddress >= readbackEndAddress)
                {
                    Console.WriteLine("Please check your [begin] and [end] parameters!");
                    return CleanupCommon(ExitCode.BadParameter);
                }

                // The range read back to the file is the one given by --begin and --end.
                if (!device.Dfu.ReadBackToFile(outputFileName, readbackBeginAddress, readbackEndAddress))
                    return CleanupCommon(ExitCode.DfuProcessingError);
            }
            else if (action == Action.ClearStorage)
            {
                // Allow cleanup of NvSettings
                if (!device.Dfu.ClearStorage())
                    return CleanupCommon(ExitCode.IoError);
            }
            else if (action == Action.ForceReflash)
            {
                // A failed forced reflash exits with IoError.
                if (!device.Dfu.ForceReflash())
                    return CleanupCommon(ExitCode.IoError);
            }
            else
            {
                // Any action not handled above, including Unknown, ends here with BadParameter.
                Console.WriteLine("Invalid action");
                return CleanupCommon(ExitCode.BadParameter);
            }

            return CleanupCommon(ExitCode.Success);
        }

        /// <summary>
        /// Prints the serial number, firmware name and revision from the found device's descriptor.
        /// </summary>
        private void OnDeviceFound(DirectDevice device)
        {
            Console.WriteLine("Device {0}: Firmware is {1} {2}", device.Descriptor.SerialNumber, device.Descriptor.FirmwareName, device.Descriptor.FirmwareRevision);
        }

        private void OnDeviceLost(DirectDevice device)
        {
            Console.WriteLine("Lost a device");
        }

        /// <summary>
        /// Draws a 51-character bar that the trailing \r lets the next call overwrite. For 40%, it
        /// has 20 '=' then '&gt;' then spaces up to 51; for 99%, 49 '=', '&gt;' and one space; for
        /// 100% or more, 51 '='. Negative values draw nothing but are still stored in last_percent.
        /// With quiet set, nothing is drawn or recorded. It always returns true.
        /// </summary>
        private bool OnProgress(DirectDevice device, int percent)
        {
            if (!quiet)
            {
                if (percent >= 0)
                {
                    string progressOutput = "";
                    if (percent < 100)
                    {
                        while (progressOutput.Length < percent / 2) progressOutput += "=";
                        progressOutput += ">";
                        while (progressOutput.Length <= 50) progressOutput += " ";
                    }
                    else
                    {
                        while (progressOutput.Length <= 50) progressOutput += "=";
                    }

                    // A drop, such as 100 followed by 0 when a new phase starts, moves to a new
                    // line so the finished bar stays visible.
                    if (last_percent > percent)
                        Console.WriteLine(""); // Add a newline

                    // Padding to width 3 keeps the bar aligned: 5 prints as "  5%" and 100 as
                    // "100%".
                    Console.Write("{0}% [{1}]\r", percent.ToString().PadLeft(3, ' '), progressOutput);
                }

                last_percent = percent;
            }

            return true;
        }

        /// <summary>
        /// Message types other than Error, Warning and Success keep the current color. The color is
        /// set only when UseColors is on, and it is reset to Normal before the line ends.
        /// </summary>
        bool OnMessage(DirectDevice device, string message, DirectDevice.MessageTypeE type)
        {
            if (last_percent >= 0)
                Console.WriteLine(""); // Add a newline

            if (UseColors)
            {
                switch (type)
                {
                    case DirectDevice.MessageTypeE.Error:
                        ConsoleColor(ConsoleColorScheme.Error);
                        break;
                    case DirectDevice.MessageTypeE.Warning:
                        ConsoleColor(ConsoleColorScheme.Warning);
                        break;
                    case DirectDevice.MessageTypeE.Success:
                        ConsoleColor(ConsoleColorScheme.Good);
                        break;
                }
            }
            Console.Write(message);

            if (UseColors)
                ConsoleColor(ConsoleColorScheme.Normal);
            Console.WriteLine();
            // With last_percent at -1, the next progress call does not add an extra newline, and a
            // later message does not add one either.
            last_percent = -1;
            return true;
        }

        /// <summary>
        /// c is either a short-option letter or the integer code from a long option (1–3, 9–11,
        /// 512–515). Unknown codes return false. Options that pick an action overwrite the previous
        /// choice; those that work on a file alone (Z, 1, 2, 3) also clear flagRequireDevice.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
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
                    action = Action.GetFileDetails;
                    flagRequireDevice = false;
                    inputFileName = arg;
                    break;
                case 3:
                    action = Action.DumpFileDetails;
                    flagRequireDevice = false;
                    inputFileName = arg;
                    break;
                case 9:
                    action = Action.ReadBackDevice;
                    outputFileName = arg;
                    break;
                case 10:
                    action = Action.ClearStorage;
                    break;
                case 11:
                    action = Action.ForceReflash;
                    break;
                case 515:
                    // --begin and --end are read as hexadecimal.
                    readbackBeginAddress = BinConvert.ParseHexInt32(arg);
                    break;
                case 'e':
                    readbackEndAddress = BinConvert.ParseHexInt32(arg);
                    break;
                case 'O':
                    // Protocol 1 (for compatibility purpose)
                    maxProtocolVersion = 0;
                    break;
                case 'R':
                    resetAfterWrite = true;
                    break;
                case 514:
                    resetAfterWrite = false;
                    break;
                case 'M':
                    writeOnlyMcu = true;
                    break;
                case 512:
                    noSignatureErrors = true;
                    break;
                case 'F':
                    filenameFlag = true;
                    break;
                case 513:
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

        /// <summary>
        /// With flagList set, the run goes ahead even when no action was chosen.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            if (flagList)
            {
                return true;
            }

            if (action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Aliases share a code, so --file and --firmware, --clear and --clear-storage, or
        /// --mcu-only and --only-mcu, behave the same way in OnParseArg. Codes above 255 mark
        /// options that have no short letter.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            // File informations
            options.Add(new LongOpt("file-meta", Argument.Required, null, 1));
            options.Add(new LongOpt("file-details", Argument.Required, null, 2));
            options.Add(new LongOpt("dump-details", Argument.Required, null, 3));

            // Local firmware file
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("firmware", Argument.Required, null, 'f'));
            // Remote firmware file
            options.Add(new LongOpt("url", Argument.Required, null, 'u'));
            // Clear storage (can be used to clear application data)
            options.Add(new LongOpt("clear", Argument.None, null, 10));
            options.Add(new LongOpt("clear-storage", Argument.None, null, 10));
            // Force reflash
            options.Add(new LongOpt("reflash", Argument.None, null, 11));
            // Auto-flash
            options.Add(new LongOpt("autoflash", Argument.Required, null, 'Z'));

            // Readback begin address
            options.Add(new LongOpt("begin", Argument.Required, null, 515));
            options.Add(new LongOpt("begin-addr", Argument.Required, null, 515));
            // Readback end address
            options.Add(new LongOpt("end", Argument.Required, null, 'e'));
            options.Add(new LongOpt("end-addr", Argument.Required, null, 'e'));

            // Context retrieval
            options.Add(new LongOpt("context", Argument.None, null, 'c'));

            options.Add(new LongOpt("single", Argument.None, null, 513));
            options.Add(new LongOpt("escape", Argument.None, null, 'E'));
            options.Add(new LongOpt("filename", Argument.None, null, 'F'));

            // Add specific parms
            options.Add(new LongOpt("old-protocol", Argument.None, null, 'O'));
            options.Add(new LongOpt("reset-dfu", Argument.None, null, 'r'));
            options.Add(new LongOpt("mcu-only", Argument.None, null, 'M'));
            options.Add(new LongOpt("only-mcu", Argument.None, null, 'M'));
            options.Add(new LongOpt("force-reset", Argument.None, null, 'R'));
            options.Add(new LongOpt("no-force-reset", Argument.None, null, 514));
            options.Add(new LongOpt("dont-force-reset", Argument.None, null, 514));
            options.Add(new LongOpt("no-signature-error", Argument.None, null, 512));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // Appended to the base class option string; a letter followed by ':' takes an
            // argument.
            optstring += "f:u:Z:crb:OSEFe:MRN";
        }

        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____ _         _   ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|   __| |___ ___| |_ ");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   __| | .'|_ -|   |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|  |_|__,|___|_|_|");
            Console.WriteLine("      |_|           |___|                                      ");
        }

        /// <summary>
        /// Every usage line is built from AppInfo.Name, so the shown command follows the
        /// application name.
        /// </summary>
        protected override void Usage()
        {
            Console.WriteLine();
            Console.WriteLine("  " + AppInfo.Name + " --file <FIRMWARE FILE> [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("  <FILE> must be a valid firmware file (.bin) provided by Contoso");
            Console.WriteLine();
            ConsoleTitle("Advanced uses:");
            Console.WriteLine();
            Console.WriteLine("Show the file's meta-data");
            Console.WriteLine("  " + AppInfo.Name + " --file-meta <FIRMWARE FILE>");
            Console.WriteLine();
            Console.WriteLine("Show the file's details");
            Console.WriteLine("  " + AppInfo.Name + " --file-details <FIRMWARE FILE>");
            Console.WriteLine("  " + AppInfo.Name + " --dump-details <FIRMWARE FILE>");
            Console.WriteLine();
        }
    }
}
