/*
 * Command-line tool that turns its options into one chosen action plus a few flags, then runs that
 * action on a local firmware file, a file downloaded from a URL, or a connected device.
 * OverrideArgsString and OverrideArgsOptions register the short and long options, OnParseArg
 * stores the action and its parameters in fields, and AfterParseArgs rejects a run that chose no
 * action. main depends on those fields: StartupCommon must succeed first, and every exit path goes
 * through CleanupCommon with an exit code. OnProgress and OnMessage share last_percent so that
 * messages and the redrawn progress line don't overwrite each other.
 */
using System;
using System.IO;

using System.Collections.Generic;
using System.Diagnostics;

using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using Network = VeldaNix.DrariLio.Direct.Network;

namespace DrariLioDirectCli
{
    class Program : DrariLioProgram
    {
        /// <summary>
        /// Each action option overwrites this field, so the last one given wins; it stays Unknown
        /// (0) if none is given.
        /// </summary>
        private Action action;
        string inputFileName;
        string outputFileName;
        /// <summary>
        /// Passed to Dfu.Write as the maximum protocol version; --old-protocol lowers it from 255
        /// to 0.
        /// </summary>
        byte maxProtocolVersion = 255;
        bool writeOnlyMcu = false;
        /// <summary>
        /// Defaults to true, so -R only restates the default and -N clears it; whichever of the two
        /// comes last wins.
        /// </summary>
        bool resetAfterWrite = true;
        /// <summary>
        /// filenameFlag, escapeFlag and singleFlag only change the output of the file-meta action.
        /// </summary>
        bool filenameFlag = false;
        bool escapeFlag = false;
        bool singleFlag = false;

        /// <summary>
        /// Both addresses are set from hex text by -b and -e and default to 0, so a read-back
        /// without them fails the begin &lt; end check in main.
        /// </summary>
        long readbackBeginAddress;
        long readbackEndAddress;

        static int Main(string[] args)
        {
            // ImplementsAuthentication is set in the initializer, before main and StartupCommon
            // run.
            return new Program
            {
                ImplementsAuthentication = true
            }.main(args);
        }


        int main(string[] args)
        {
            DrariLioProgram.ExitCode rc;

            // On failure StartupCommon supplies the exit code in rc, which is passed on through
            // CleanupCommon.
            if (!StartupCommon(out rc, args, null))
                return CleanupCommon(rc);

            if (action == Action.FlashFromUrl)
            {
                // The temp name is a random file name, a dash, and the last path segment of the
                // URL with any query or fragment cut off; for an input ending in
                // fw/app.bin?x=1#top, the split keeps the part before '?', GetFileName gives
                // app.bin, and the result is something like abc12.xyz-app.bin in the temp folder.
                string tempFilename = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + "-" + Path.GetFileName(inputFileName.Split('?', '#')[0]));
                logger.trace("Downloading from URL {0}", inputFileName);
                logger.trace("Downloading to temp file {0}", tempFilename);
                RestClient client = new RestClient();
                if (client.DownloadBinaryFile(inputFileName, tempFilename))
                {
                    // From here on the URL case uses the downloaded temp file, so it shares the
                    // file checks and the flashing branch below; that temp file is deleted after
                    // the write, whether it succeeds or fails.
                    inputFileName = tempFilename;
                }
                else
                {
                    ErrorMessage = String.Format("Failed to download from {0}", inputFileName);
                    return CleanupCommon(ExitCode.FileNotFound);
                }
            }

            // All file-based actions read the whole file into memory before branching on the
            // action.
            if (action == Action.FlashFromFile || action == Action.FlashFromUrl
                || action == Action.AutoFlashFile || action == Action.DumpFileMeta
                || action == Action.DumpFileDetails || action == Action.GetFileDetails)
            {
                if (!File.Exists(inputFileName))
                {
                    logger.fatal("Firmware file not found!");
                    return CleanupCommon(ExitCode.FileNotFound);
                }

                byte[] fileContent = File.ReadAllBytes(inputFileName);
                if (action == Action.DumpFileMeta)
                {
                    UInt32 offset;
                    byte[] metaData;
                    // FindPart is asked for DfuPart.Unknown and must return the metadata block; if
                    // it can't, the run ends with FileInvalid.
                    if (!DirectDevice.DFUI.FindPart(fileContent, DirectDevice.DFUI.DfuPart.Unknown, out offset, out metaData))
                        return CleanupCommon(ExitCode.FileInvalid);
                    string s;
                    if (filenameFlag)
                    {
                        string filename = Path.GetFileName(inputFileName);
                        s = DirectDevice.DFUI.MetaDataToStr(metaData, filename);
                    }
                    else
                    {
                        s = DirectDevice.DFUI.MetaDataToStr(metaData);
                    }

                    // Backslash-escapes double quotes, so a"b becomes a\"b, for embedding the text
                    // in a quoted string.
                    if (escapeFlag)
                        s = s.Replace("\"", "\\\"");

                    // Joins the metadata onto one line: each line is trimmed, which also strips
                    // the \r of CRLF endings, and separated by one space, so "A\r\n B" prints as
                    // "A B".
                    if (singleFlag)
                    {
                        string[] lines = s.Split('\n');
                        for (int i = 0; i < lines.Length; i++)
                        {
                            if (i > 0)
                                Console.Write(" ");
                            Console.Write(lines[i].Trim());
                        }
                        Console.WriteLine();
                    }
                    else
                    {
                        Console.WriteLine(s);
                    }
                }
                else if (action == Action.GetFileDetails)
                {
                    // GetFileDetails and DumpFileDetails differ only in the boolean passed to
                    // DumpDetails; a false return ends the run with FileInvalid.
                    if (!DirectDevice.DFUI.DumpDetails(fileContent, false))
                        return CleanupCommon(ExitCode.FileInvalid);
                }
                else if (action == Action.DumpFileDetails)
                {
                    if (!DirectDevice.DFUI.DumpDetails(fileContent, true))
                        return CleanupCommon(ExitCode.FileInvalid);
                }
                else if (action == Action.FlashFromFile || action == Action.FlashFromUrl)
                {
                    // Except in the two PC/SC access modes, two vendor commands are sent before
                    // flashing to stop CCID slots and RDR mode. Their failures are only logged as
                    // warnings, because either service may already be stopped.
                    if (accessMode != AccessMode.PcscControl && accessMode != AccessMode.PcscTransmit)
                    {
                        logger.info("Stopping PC/SC operations");
                        if (!device.Exchange(DirectDevice.CLA.VENDOR_GIE, 0x22, new byte[] { 0xFF }))
                            logger.warning("Failed to Stop CCID slots (this is not an error if CCID was not running)");
                        logger.info("Stopping RDR operations");
                        if (!device.Exchange(DirectDevice.CLA.VENDOR_GIE, 0xA0, null))
                            logger.warning("Failed to Stop RDR (this is not an error if the RDR mode was not active)");
                    }

                    // The callbacks are attached before Write so that its progress and messages
                    // reach the console.
                    device.OnProgress = OnProgress;
                    device.OnMessage = OnMessage;

                    bool uptodate;

                    // Write it
                    if (!device.Dfu.Write(fileContent, writeOnlyMcu, resetAfterWrite, out uptodate, maxProtocolVersion))
                    {
                        Console.WriteLine("Failed to write the firmware!");
                        // Only the downloaded temp file is removed; a local --file input is never
                        // deleted.
                        if (action == Action.FlashFromUrl)
                            File.Delete(inputFileName);
                        return CleanupCommon(ExitCode.UnknownError);
                    }

                    // When Write reports the firmware already up to date, nothing was written, but
                    // a reset is still done if one was requested.
                    if (uptodate)
                    {
                        Console.WriteLine("The device was already up-to-date");
                        if (resetAfterWrite)
                        {
                            Logger.Level oldLevel = Logger.ConsoleLevel;
                            // The console level is set to -1 during the reset, any exception is
                            // swallowed, and the old level is then restored; because the catch is
                            // empty, the restore line is always reached.
                            Logger.ConsoleLevel = (Logger.Level)(-1);
                            try
                            {
                                device.Dfu.Reset();
                            }
                            catch { }
                            Logger.ConsoleLevel = oldLevel;
                        }
                    }
                    else
                    {
                        Console.WriteLine("The new firmware has been written into the device");
                    }


                    if (action == Action.FlashFromUrl)
                    {
                        File.Delete(inputFileName);
                    }
                }
                else if (action == Action.AutoFlashFile)
                {
                    // Auto-flash registers the callbacks on the static NetworkDirect, arms it with
                    // the file content, and runs a single lookup pass; the counts of devices seen
                    // and flashed come from that pass.
                    Network.NetworkDirect.OnDeviceFound = OnDeviceFound;
                    Network.NetworkDirect.OnDeviceLost = OnDeviceLost;
                    Network.NetworkDirect.OnDeviceProgress = OnProgress;
                    Network.NetworkDirect.OnDeviceMessage = OnMessage;
                    Network.NetworkDirect.EnableAutoFlash(fileContent, false);

                    Console.WriteLine("Running Auto-flash...");
                    Network.NetworkDirect.LookupResult lookupResult = Network.NetworkDirect.OneLookup();
                    Console.WriteLine("Done, {0} device(s) seen, {1} device(s) flashed", lookupResult.Found, lookupResult.Flashed);
                }
            }
            else if (action == Action.ResetDeviceInDfu)
            {
                // Device actions map a failed exchange to DeviceExchangeFailed.
                if (!device.Dfu.ResetInDFU())
                    return CleanupCommon(ExitCode.DeviceExchangeFailed);
            }
            else if (action == Action.GetDeviceContext)
            {
                byte[] context;
                if (!device.Dfu.ReadContext(out context))
                    return CleanupCommon(ExitCode.DeviceExchangeFailed);
                // The context is first decoded by DumpContext; if that fails the run ends with
                // UnknownError, and otherwise the raw bytes are also printed as hex.
                if (!DirectDevice.DFUI.DumpContext(context))
                    return CleanupCommon(ExitCode.UnknownError);
                Console.WriteLine(BinConvert.ToHex(context));
            }
            else if (action == Action.ReadBackDevice)
            {
                // begin must be strictly below end: equal, reversed or both-default (0, 0)
                // addresses end the run with BadArguments before the device is touched.
                if (readbackBeginAddress >= readbackEndAddress)
                {
                    Console.WriteLine("Please check your [begin] and [end] parameters!");
                    return CleanupCommon(ExitCode.BadArguments);
                }

                if (!device.Dfu.ReadBackToFile(outputFileName, readbackBeginAddress, readbackEndAddress))
                    return CleanupCommon(ExitCode.UnknownError);
            }
            else if (action == Action.ForceReflash)
            {
                if (!device.Dfu.ForceReflash())
                    return CleanupCommon(ExitCode.DeviceExchangeFailed);
            }
            else
            {
                // Any action not handled above, Unknown included, ends here with BadArguments.
                Console.WriteLine("Invalid action");
                return CleanupCommon(ExitCode.BadArguments);
            }

            return CleanupCommon(ExitCode.Success);
        }

        /// <summary>
        /// Called for each device found during auto-flash; prints its serial number and its current
        /// firmware name and revision.
        /// </summary>
        void OnDeviceFound(DirectDevice device)
        {
            Console.WriteLine("Device {0}: Firmware is {1} {2}",
                device.Descriptor.SerialNumber,
                device.Descriptor.FirmwareName, device.Descriptor.FirmwareRevision);
        }

        void OnDeviceLost(DirectDevice device)
        {
            Console.WriteLine("Lost a device");
        }

        int last_percent = -1;

        /// <summary>
        /// Draws a progress bar that is rewritten in place with \r. For 37%, 37/2 = 18 '='
        /// characters are followed by '&gt;' (19 chars), then padded with spaces to 51 characters;
        /// at 100% or more the bar is all '=' to the same width. A negative percent draws nothing
        /// but is still stored. If percent drops below the last value, a newline is written first
        /// so the new bar starts on a fresh line. With quiet set, nothing is drawn and last_percent
        /// is not updated. The method always returns true.
        /// </summary>
        bool OnProgress(DirectDevice device, int percent)
        {
            if (!quiet)
            {
                if (percent >= 0)
                {
                    string progress_bar = "";

                    if (percent >= 100)
                    {
                        while (progress_bar.Length <= 50)
                            progress_bar += "=";
                    }
                    else
                    {
                        for (; progress_bar.Length < percent / 2; progress_bar += "=")
                        {
                        }

                        progress_bar += ">";

                        while (progress_bar.Length <= 50)
                            progress_bar += " ";
                    }

                    if (last_percent > percent)
                        Console.WriteLine("");

                    // The number is right-aligned in three characters, so 7% shows as "  7% [".
                    Console.Write("{0}% [{1}]\r", percent.ToString().PadLeft(3, ' '), progress_bar);
                }
                last_percent = percent;
            }

            return true;
        }

        /// <summary>
        /// If a bar was drawn (last_percent &gt;= 0), a newline first moves past it so the message
        /// doesn't overwrite it. With colors on, Debug, Warning and Error messages get their own
        /// colors and other types are printed in the current color; the color is reset before the
        /// line ends. last_percent is then set to -1, so the next message adds no extra blank line
        /// and the next bar adds no newline.
        /// </summary>
        bool OnMessage(DirectDevice device, string message, DirectDevice.MessageTypeE type)
        {
            if (last_percent >= 0)
                Console.WriteLine("");

            if (UseColors)
            {
                switch (type)
                {
                    case DirectDevice.MessageTypeE.Debug:
                        ConsoleColor(ConsoleColorScheme.Cyan);
                        break;

                    case DirectDevice.MessageTypeE.Warning:
                        ConsoleColor(ConsoleColorScheme.Yellow);
                        break;

                    case DirectDevice.MessageTypeE.Error:
                        ConsoleColor(ConsoleColorScheme.Red);
                        break;
                }
            }

            Console.Write(message);

            if (UseColors)
                ConsoleColor(ConsoleColorScheme.Normal);
            Console.WriteLine();

            last_percent = -1;

            return true;
        }

        /// <summary>
        /// Values 1, 2, 3, 9 and 10 match the numeric codes that OnParseArg receives for the
        /// long-only options; the other actions are chosen by letter codes.
        /// </summary>
        enum Action : int
        {
            Unknown = 0,
            DumpFileMeta = 1,
            GetFileDetails = 2,
            DumpFileDetails = 3,
            GetDeviceContext = 4,
            FlashFromFile = 5,
            FlashFromUrl = 6,
            AutoFlashFile = 7,
            ResetDeviceInDfu = 8,
            ReadBackDevice = 9,
            ForceReflash = 10,
        }

        /// <summary>
        /// c is either a character code (short option, or a long option mapped to a letter) or one
        /// of the numbers 1, 2, 3, 9 and 10 used by the long-only options. Any other code returns
        /// false.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case (int)'f':
                    action = Action.FlashFromFile;
                    inputFileName = arg;
                    break;
 
                case (int)'u':
                    action = Action.FlashFromUrl;
                    inputFileName = arg;
                    break;
 
                case (int)'Z':
                    action = Action.AutoFlashFile;
                    inputFileName = arg;
                    // Auto-flash finds devices itself through NetworkDirect, so no device is
                    // required at startup; the three file-inspection actions likewise clear
                    // flagRequireDevice.
                    flagRequireDevice = false;
                    break;

                case (int)'r':
                    action = Action.ResetDeviceInDfu;
                    break;

                case (int)'c':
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
                    action = Action.ForceReflash;
                    break;

                case (int)'O':
                    maxProtocolVersion = 0;
                    break;

                case (int)'R':
                    resetAfterWrite = true;
                    break;

                case (int)'N':
                    resetAfterWrite = false;
                    break;

                case (int)'M':
                    writeOnlyMcu = true;
                    break;

                // The char literals 'F', 'S' and 'E' convert implicitly to int, so these cases
                // compare the same way as the cast cases.
                case 'F':
                    filenameFlag = true;
                    break;

                case 'S':
                    singleFlag = true;
                    break;

                case 'E':
                    escapeFlag = true;
                    break;

                case (int)'b':
                    // Parsed as hex by ParseHexInt32 and widened into the long fields.
                    readbackBeginAddress = BinConvert.ParseHexInt32(arg);
                    break;

                case (int)'e':
                    readbackEndAddress = BinConvert.ParseHexInt32(arg);
                    break;

                default:
                    return false;
            }

            return true;
        }


        /// <summary>
        /// When flagList is set the action check is skipped, so listing works without choosing an
        /// action.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            if (flagList)
                return true;

            if (action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Several long names share one code, such as file and firmware, begin and begin-addr, or
        /// no-force-reset and dont-force-reset, and behave identically. The codes 1, 2, 3 and 10
        /// have no short form.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("file-meta", Argument.Required, null, 1));
            options.Add(new LongOpt("file-details", Argument.Required, null, 2));
            options.Add(new LongOpt("dump-details", Argument.Required, null, 3));

            options.Add(new LongOpt("file", Argument.Required, null, (int)'f'));
            options.Add(new LongOpt("firmware", Argument.Required, null, (int)'f'));
            options.Add(new LongOpt("url", Argument.Required, null, (int)'u'));
            options.Add(new LongOpt("reflash", Argument.No, null, 10));
            options.Add(new LongOpt("autoflash", Argument.Required, null, (int)'Z'));

            options.Add(new LongOpt("begin", Argument.Required, null, (int)'b'));
            options.Add(new LongOpt("begin-addr", Argument.Required, null, (int)'b'));
            options.Add(new LongOpt("end", Argument.Required, null, (int)'e'));
            options.Add(new LongOpt("end-addr", Argument.Required, null, (int)'e'));
            options.Add(new LongOpt("context", Argument.No, null, (int)'c'));

            options.Add(new LongOpt("single", Argument.No, null, 'S'));
            options.Add(new LongOpt("escape", Argument.No, null, 'E'));
            options.Add(new LongOpt("filename", Argument.No, null, 'F'));

            options.Add(new LongOpt("old-protocol", Argument.No, null, (int)'O'));
            options.Add(new LongOpt("reset-dfu", Argument.No, null, (int)'r'));
            options.Add(new LongOpt("mcu-only", Argument.No, null, (int)'M'));
            options.Add(new LongOpt("only-mcu", Argument.No, null, (int)'M'));
            options.Add(new LongOpt("force-reset", Argument.No, null, (int)'R'));
            options.Add(new LongOpt("no-force-reset", Argument.No, null, (int)'N'));
            options.Add(new LongOpt("dont-force-reset", Argument.No, null, (int)'N'));
        }


        protected override void OverrideArgsString(ref string optstring)
        {
            // Letters followed by ':' (f, u, Z, b, e) take an argument; the rest are plain
            // switches.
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
        /// Prints only the basic flashing form and the file-inspection forms; the other options are
        /// not listed here.
        /// </summary>
        protected override void Usage()
        {
            Console.WriteLine();
            Console.WriteLine("  " + AppInfo.Name + " --file <FIRMWARE FILE> [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("  <FILE> must be a valid firmware file (.bin) provided by Fabrikam");
            Console.WriteLine();
            ConsoleTitle("Advanced uses:");
            Console.WriteLine();
            Console.WriteLine("Show the file's meta-data");
            Console.WriteLine("  {0} --file-meta <FIRMWARE FILE>", AppInfo.Name);
            Console.WriteLine();
            Console.WriteLine("Show the file's details");
            Console.WriteLine("  {0} --file-details <FIRMWARE FILE>", AppInfo.Name);
            Console.WriteLine("  {0} --dump-details <FIRMWARE FILE>", AppInfo.Name);
            Console.WriteLine();
        }
    }
}
