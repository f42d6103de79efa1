/*
 * Provides the shared startup, option parsing, device opening and shutdown logic for command-line
 * tools built as subclasses. A subclass calls StartupCommon, which parses arguments into fields
 * and checks dependencies. It then optionally connects a PC/SC card through RequireSmartcard, and
 * either opens a device through RequireDevice (USB, network, serial or virtual, after
 * companion-service detection and optional AES authentication) or installs a dummy device. The
 * opened device and card stay in protected fields for the subclass's work. CleanupCommon closes
 * them, prints the outcome and benchmark figures, and ends the process with the numeric ExitCode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

// Direct
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Serial;

// Network Direct
using VeldaNix.DrariLio.Direct.Network;

using VeldaNix.LibCs;

// Legacy device
using VeldaNix.PCSC;

namespace DrariLioDirectCli
{
    /// <summary>
    /// Subclasses supply Banner and Usage, set the Implements* and flag* fields before
    /// StartupCommon reads them, extend parsing through the OverrideArgs*, OnParseArg and
    /// AfterParseArgs hooks, and receive the opened device or card in the protected result fields.
    /// </summary>
    abstract class DrariLioProgram : CLIProgram
    {
        /// <summary>
        /// Process exit codes handed to Environment.Exit by Exit. Only Success is zero and every
        /// failure is negative, grouped in blocks by area: device from -3, files from -20, SAM from
        /// -30, card from -40 and generic errors from -50.
        /// </summary>
        public enum ExitCode : int
        {
            Success = 0,
            BadArguments = -1,
            NotAllowedToRun = -2,
            DeviceNotFound = -3,
            DeviceRemoved = -4,
            DeviceOpenFailed = -5,
            DeviceStartFailed = -6,
            DeviceStopFailed = -7,
            DeviceExchangeFailed = -8,
            DeviceAuthenticationFailed = -9,
            DeviceSEError = -10,
            DeviceSEAuthFailed = -11,
            DeviceSEOperationFailed = -12,
            FileNotFound = -20,
            FileInvalid = -21,
            FileContentError = -22,
            FileDataError = -23,
            FileAlreadyExists = -24,
            SamReaderNotFound = -30,
            SamNotFound = -31,
            SamOperationFailed = -35,
            CardReaderNotFound = -40,
            CardNotFound = -41,
            CardNotAvailable = -42,
            CardNotSupported = -43,
            CardNotWritable = -44,
            CardOperationFailed = -45,
            UnknownError = -50,
            InternalError = -51,
            GenericError = -59
        };

        protected Logger logger;
        protected bool doBenchmark;
        /// <summary>
        /// Benchmark start. It is set at startup and reset just before a USB, serial or network
        /// device is opened, so the measured time excludes argument parsing but includes the open.
        /// </summary>
        DateTime benchT0;
        /// <summary>
        /// Benchmark end, stamped in CleanupCommon; its difference with benchT0 is printed when
        /// --bench is set.
        /// </summary>
        DateTime benchT1;
        /// <summary>
        /// Set by --quiet; in this class it only suppresses the final success or error message
        /// printed by CleanupCommon.
        /// </summary>
        protected bool quiet;
        protected bool isMacOs;
        /// <summary>
        /// When set, the help text and the long-option table offer only the PC/SC reader options
        /// (list, index, name), and --transmit falls through to OnParseArg.
        /// </summary>
        protected bool ImplementsOnlyPcsc;
        /// <summary>
        /// When set, --auth-user and --auth-admin are offered and parsed, and RequireDevice
        /// authenticates with the given key after opening the device.
        /// </summary>
        protected bool ImplementsAuthentication;

        /// <summary>
        /// DirectOrCompanion arises only from -C followed by -D, and DetectCompanionService turns
        /// it into Companion or Direct; PcscTransmit arises only from -T after -p or -P.
        /// </summary>
        protected enum AccessMode { Direct, Companion, DirectOrCompanion, PcscControl, PcscTransmit }
        /// <summary>
        /// Transport chosen by -N, -S or --virtual; it selects which Require*Device method
        /// RequireDevice calls, independently of accessMode.
        /// </summary>
        protected enum DirectMode { Usb, Network, Serial, Virtual }

        /// <summary>
        /// Flag set passed to DirectDevice.GetList. -C replaces it, -D adds the USB bit, and
        /// DetectCompanionService removes the USB or companion bit once the access route is
        /// decided.
        /// </summary>
        protected DirectDevice.ListMode listMode = DirectDevice.ListMode.ModeUsb;

        // Mandatory argument on the command line ?
        protected bool ImplementsArgumentRequired = true;

        // Required flags
        protected bool flagList = false;
        /// <summary>
        /// Set by a subclass to make StartupCommon connect a PC/SC card exclusively before any
        /// device handling.
        /// </summary>
        protected bool flagRequireSmartcard = false;
        /// <summary>
        /// When cleared, StartupCommon skips device opening and stores a dummy device in the device
        /// field, so later code and CleanupCommon still have an object to call.
        /// </summary>
        protected bool flagRequireDevice = true;

        // Common options&flags
        protected int deviceIndex = -1;
        /// <summary>
        /// Reader name from -n. RequireSmartcard replaces it with the reader's exact spelling after
        /// a case-insensitive match, or with the reader at deviceIndex when no name was given.
        /// </summary>
        protected string deviceName = null;
        /// <summary>
        /// Path from -N or -S. For serial, the text before any '@' must be an existing port name
        /// while the whole string goes to SerialDirectDevice.Create. For network, a null value
        /// triggers discovery.
        /// </summary>
        protected string devicePath = null;
        /// <summary>
        /// Opened read-only at the end of ParseArgs, so a subclass that wants another file must
        /// change this name before parsing finishes.
        /// </summary>
        protected string configFileName = "drarilio.cfg";
        protected CfgFile configFile = null;
        protected bool showDeviceDetails = false;
        /// <summary>
        /// Set by --ignore-companion or --no-service-detect. It skips DetectCompanionService, so
        /// accessMode stays as parsed, including DirectOrCompanion.
        /// </summary>
        protected bool dontDetectCompanion = false;
        /// <summary>
        /// ParseArgs rejects setting both authUser and authAdmin. The two options share authKey,
        /// which holds the key of the last auth option parsed.
        /// </summary>
        protected bool authUser = false;
        protected bool authAdmin = false;
        protected bool parse_only = false;
        protected byte[] authKey = null;

        // Common results for further processing
        protected DirectDevice device = null;
        /// <summary>
        /// Card channel connected exclusively by RequireSmartcard; CleanupCommon disconnects it
        /// with reset if it is still connected.
        /// </summary>
        protected SCardChannel smartcard = null;
        /// <summary>
        /// Non-option argument containing * or ?, removed from args before Getopt runs. When set,
        /// GetDeviceListAndCheckIndex picks the device by matching product names instead of using
        /// --index.
        /// </summary>
        protected string wildcard = null;

        // Common state
        protected AccessMode accessMode = AccessMode.Direct;
        protected DirectMode directMode = DirectMode.Usb;

        // Feedback to operator
        protected string SuccessMessage = "Success";
        /// <summary>
        /// CleanupCommon prints SuccessMessage for ExitCode.Success and ErrorMessage for any other
        /// code; a subclass can set either to null to print nothing.
        /// </summary>
        protected string ErrorMessage = "Failed";

        /// <summary>
        /// Subclass text, printed by DisplayBanner and by DisplayHelp respectively.
        /// </summary>
        protected abstract void Banner();
        protected abstract void Usage();

        protected DrariLioProgram()
        {
            logger = new Logger(this.GetType().FullName);
        }

        /// <summary>
        /// Prints the subclass banner in cyan followed by a blank line; used by --banner and at the
        /// top of --help.
        /// </summary>
        protected void DisplayBanner()
        {
            ConsoleColor(System.ConsoleColor.Cyan);
            Banner();
            ConsoleColor();
            Console.WriteLine();
        }

        protected void DisplayVersion()
        {
            ConsoleColor(System.ConsoleColor.White);
            Console.WriteLine(AppInfo.Name + " version " + AppInfo.Version);
            ConsoleColor();
            Console.WriteLine("Build: " + AppInfo.FullVersion + ", using DrariLioDirect.dll " + Library.ModuleInfo.FullVersion);
            Console.WriteLine(AppInfo.Copyright);
            Console.WriteLine("Running on {0} {1} ({2})", Library.SystemName, Library.SystemArchitecture, Library.SystemDescription);
            Console.WriteLine("Framework is {0} {1}", Library.RuntimeFramework, Library.ProcessArchitecture);
            Console.WriteLine();
        }

        /// <summary>
        /// Reached through --versions: the standard version block followed by one 'name: version'
        /// line per assembly reported by AppInfo.GetAssembliesInfo.
        /// </summary>
        protected void DisplayVersions()
        {
            DisplayVersion();

            foreach (AppInfo.AssemblyInfo assembly in AppInfo.GetAssembliesInfo())
            {
                Console.WriteLine("{0}: {1}", assembly.Name, assembly.Version);
            }
        }

        /// <summary>
        /// Help screen made of banner, version, the subclass Usage section and then the common
        /// options. ParseArgs returns false after it, so StartupCommon reports BadArguments.
        /// </summary>
        protected void DisplayHelp()
        {
            DisplayBanner();
            DisplayVersion();

            ConsoleTitle("Usage:");
            Usage();

            UsageCommon();

            Console.WriteLine();
        }

        /// <summary>
        /// Chooses between the PC/SC-only and the full device option sets by ImplementsOnlyPcsc,
        /// and adds the authentication options only when ImplementsAuthentication is set.
        /// </summary>
        private void UsageCommon()
        {
            ConsoleTitle("COMMON OPTIONS:");

            if (ImplementsOnlyPcsc)
            {
                Console.WriteLine("  -l --list               List PC/SC reader(s), then exit");
                Console.WriteLine("  -L --list-details       List PC/SC reader(s) with details and full path, then exit");
                Console.WriteLine("  -i --index=<INDEX>      Select PC/SC reader by its index (default is 0)");
                Console.WriteLine("  -n --name=<NAME>        Select PC/SC reader by its name");
            }
            else
            {
                Console.WriteLine("  -l --list               List all compliant device(s), then exit");
                Console.WriteLine("  -L --list-details       List all compliant device(s) with details and full path, then exit");
                Console.WriteLine("  -i --index=<INDEX>      Select device by its index (default is 0)");
                Console.WriteLine("  -C --companion[=<URL>]  Connect the devices through VeldaNix Companion");
                Console.WriteLine("  -p --pcsc               Connect the devices through PC/SC only");
                Console.WriteLine("  -P --pcsc-all           Same as PC/SC, but don't limit to devices having name=VeldaNix");
                Console.WriteLine("  -D --direct             Connect the devices using USB Direct (default unless -C, -p or -P is set)");
                Console.WriteLine("  -N --network=<DEVICE PATH>");
                Console.WriteLine("                          Connect a single device through a network link");
                Console.WriteLine("                          Syntax of DEVICE PATH is:");
                Console.WriteLine("                          [udp|tcp://]<DEVICE ADDRESS OR DNS NAME>[:port]");
                Console.WriteLine("                          Default is udp over port 3978");
                Console.WriteLine("  -S --serial=<COMxx>     Use serial port (not all devices support this!)");
                Console.WriteLine();
            }

            if (ImplementsAuthentication)
            {
                Console.WriteLine("  -U --auth-user=<KEY>    Get authenticated using the supplied user key");
                Console.WriteLine("  -A --auth-admin=<KEY>   Get authenticated using the supplied admin key");
            }

            Console.WriteLine("  -V --version            Show program version, then exit");
            Console.WriteLine("  -B --banner             Show program banner, then exit");
            Console.WriteLine("  -h --help               Show this help screen");
            Console.WriteLine("  -v --verbose [<LEVEL>]  Control the verbosity of the program and libraries");
            Console.WriteLine("     --verbose-context    Show detailed context in verbose output");
            Console.WriteLine("     --verbose-time       Show execution time in verbose output");
            Console.WriteLine("     --no-verbose-colors  No colors in the verbose output");
            Console.WriteLine("     --no-console-colors  No color highlights in the console");
            Console.WriteLine("     --ignore-companion   Skip verification that DrariLio Companion is not running");
            Console.WriteLine("     --quiet              Suppress most feedback messages");
        }

        /// <summary>
        /// Selects a PC/SC reader by name or index and connects exclusively to its card. A false
        /// return ends startup with the code in result. With --list it prints the readers and
        /// returns false with Success, so the tool exits after listing. On the true path result is
        /// InternalError, which StartupCommon later replaces with Success.
        /// </summary>
        private bool RequireSmartcard(out ExitCode result)
        {
            string[] readers = SCARD.Readers;
            bool found = false;

            // A null or empty reader list stops here before the --list branch, so listing with no
            // readers returns CardReaderNotFound.
            if (readers == null || readers.Length == 0)
            {
                Console.WriteLine("No PC/SC reader");

                result = ExitCode.CardReaderNotFound;
                return false;
            }

            if (flagList)
            {
                // Show the list
                Console.WriteLine("Available PC/SC readers:");
                for (int i = 0; i < readers.Length; i++)
                {
                    Console.WriteLine(string.Format("{0}\t{1}", i, readers[i]));
                }

                result = ExitCode.Success;
                return false;
            }

            // A name takes precedence over the index. Example: readers 'Alpha 0' and 'Beta 0' with
            // -n 'beta 0' match the second entry, and deviceName becomes 'Beta 0' so SCardChannel
            // gets the exact reader name.
            if (!string.IsNullOrEmpty(deviceName))
            {
                // Deal with (case <> sensitivity)
                for (int i = 0; i < readers.Length; i++)
                {
                    if (readers[i].ToLower() == deviceName.ToLower())
                    {
                        deviceName = readers[i];
                        found = true;
                        break;
                    }
                }
            }
            else if (deviceIndex >= 0 && deviceIndex < readers.Length)
            {
                // With no name, the index must lie inside the reader list. The default -1 and the
                // 'any' value -2 both fall outside it and end as not found, unless StartupCommon
                // set index 0 for a run without arguments.
                deviceName = readers[deviceIndex];
                found = true;
            }

            if (!found)
            {
                Console.WriteLine("PC/SC reader not found");
                Console.WriteLine(string.Format("Enter {0} --list to see the available readers", AppInfo.Name));

                result = ExitCode.CardReaderNotFound;
                return false;
            }

            smartcard = new SCardChannel(deviceName);

            // The card must first be present, then not held by another application, and finally
            // connect exclusively; each failure has its own message and exit code.
            if (!smartcard.CardPresent)
            {
                Console.WriteLine("There's no card in the PC/SC reader");
                Console.WriteLine("Please place the master card on the reader's antenna before retrying");

                result = ExitCode.CardNotFound;
                return false;
            }

            if (!smartcard.CardAvailable)
            {
                Console.WriteLine("There's a card in the PC/SC reader, but it's already in use by another application");
                Console.WriteLine("Please terminate the application that is using this card before retrying");

                result = ExitCode.CardNotAvailable;
                return false;
            }

            if (!smartcard.ConnectExclusive())
            {
                Console.WriteLine(string.Format("{0} failed to connect to the card in the PC/SC reader", AppInfo.Name));
                Console.WriteLine("Please place the card still on the reader's antenna, terminate any other application");
                Console.WriteLine("that could access the card, and try again");

                result = ExitCode.CardNotAvailable;
                return false;
            }

            result = ExitCode.InternalError;

            return true;
        }

        /// <summary>
        /// GetDeviceListAndCheckIndex resolves the index or wildcard and prints the list when
        /// asked. Any false return from it is passed on here with Success, whether it came from
        /// listing or from no device, too many devices or a bad index. benchT0 is reset so the
        /// benchmark starts at the device open.
        /// </summary>
        private bool RequireUsbDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            List<string> devices = null;

            if (!GetDeviceListAndCheckIndex(ref devices, ref (deviceIndex), flagList, showDeviceDetails))
            {
                logger.trace("Exiting after having shown the list\n");
                result = ExitCode.Success;
                return false;
            }

            logger.trace("Device found, let's open it again\n");

            benchT0 = DateTime.Now;
            device = CreateAndOpenDevice(devices, deviceIndex, eventQueue);
            if (device == null)
            {
                Console.WriteLine("Try --list option to enumerate all compliant device(s).");

                result = ExitCode.DeviceOpenFailed;
                return false;
            }

            result = ExitCode.Success;

            return true;
        }

        private bool RequireSerialDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            // Example: devicePath 'COM3@x' checks 'COM3' against SerialPort.GetPortNames and then
            // passes the full 'COM3@x' to CreateAndOpenSerialDevice. The port comparison is an
            // exact, case-sensitive List.Contains.
            string comPath = devicePath;
            if (devicePath.Contains('@'))
            {
                comPath = devicePath.Split('@')[0];
            }
            Console.WriteLine("RequireSerialDevice on " + comPath);

            if (!SerialPort.GetPortNames().ToList<string>().Contains(comPath))
            {
                Console.WriteLine("This serial port does not exist!");

                result = ExitCode.DeviceOpenFailed;
                return false;
            }

            logger.trace("Serial port found, let's open it\n");

            benchT0 = DateTime.Now;
            device = CreateAndOpenSerialDevice(devicePath, eventQueue);
            if (device == null)
            {
                Console.WriteLine("Try --list option to enumerate all compliant device(s).");

                result = ExitCode.DeviceOpenFailed;
                return false;
            }

            result = ExitCode.Success;

            return true;
        }

        /// <summary>
        /// Concern only DrariLio device(s)
        /// </summary>
        /// <param name="result">Return the result</param>
        /// <param name="eventQueue">The event queue to get notified</param>
        /// <returns>true: operation went well, false: Failed</returns>
        private bool RequireNetworkDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            // Discovery runs when listing, or when -N was given without a value. Example: three
            // discovered devices with -i any keep index -2 through the check, and Math.Max then
            // picks the IpAddress of entry 0.
            if (flagList || devicePath == null)
            {
                List<NetworkDirectDevice.NetworkDirectDeviceDescriptor> devices = null;

                if (!GetNetworkDeviceListAndCheckIndex(ref devices, ref (deviceIndex), flagList, showDeviceDetails))
                {
                    logger.trace("Exiting after having shown the list\n");
                    result = ExitCode.Success;
                    return false;
                }

                devicePath = devices[Math.Max(deviceIndex, 0)].IpAddress;
            }

            // Reaching here with null requires discovery to have returned an entry whose IpAddress
            // is null.
            if (devicePath == null)
            {
                Console.WriteLine("Please specify the device's IP address or hostname.");

                result = ExitCode.DeviceOpenFailed;
                return false;
            }

            logger.trace("Opening network device '{0}'\n", devicePath);

            benchT0 = DateTime.Now;

            device = CreateAndOpenNetworkDevice(devicePath, eventQueue);
            if (device == null)
            {
                Console.WriteLine("Please verify the device's configuration and check that it answers to ping.");

                result = ExitCode.DeviceOpenFailed;
                return false;
            }

            result = ExitCode.Success;
            return true;
        }

        /// <summary>
        /// Same flow as RequireUsbDevice, with listMode set to ModeVirtual by --virtual. benchT0 is
        /// not reset here, so the benchmark time also covers parsing.
        /// </summary>
        private bool RequireVirtualDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            List<string> devices = null;

            if (!GetDeviceListAndCheckIndex(ref devices, ref (deviceIndex), flagList, showDeviceDetails))
            {
                logger.trace("Exiting after having shown the list\n");
                result = ExitCode.Success;
                return false;
            }

            logger.trace("Virtual device found, let's open it\n");

            device = CreateAndOpenDevice(devices, deviceIndex, eventQueue);
            if (device == null)
            {
                Console.WriteLine("Try --list option to enumerate all compliant device(s).");

                result = ExitCode.DeviceOpenFailed;
                return false;
            }

            result = ExitCode.Success;

            return true;
        }

        /// <summary>
        /// The steps run in a required order. Companion detection may rewrite accessMode and
        /// listMode, and the shared status writer is created only if the result is Direct. The
        /// transport is opened next, and authentication comes last because it needs the open
        /// device. On the true path result stays InternalError until StartupCommon sets Success.
        /// </summary>
        private bool RequireDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            logger.debug("RequireDevice, access mode={0}, direct mode={1}...", accessMode, directMode);

            // Detect if Companion Service is already running (we'll try to connect it if yes)
            if (!dontDetectCompanion && !DetectCompanionService())
            {
                result = ExitCode.NotAllowedToRun;
                return false;
            }

            // If we directly access the DIRECT device, let's start a message board as Server
            if (accessMode == AccessMode.Direct)
            {
                // Runs after DetectCompanionService, so a DirectOrCompanion request that fell back
                // to Direct also creates the writer. With --ignore-companion, DirectOrCompanion is
                // left unchanged and no writer is created.
                SharedStatus.Prepare();
                SharedStatus.CreateWriter();
            }

            // Open the DIRECT device (either USB or Network)
            switch (directMode)
            {
                case DirectMode.Usb:
                    logger.debug("Looking for USB device(s)...");
                    if (!RequireUsbDevice(out result, eventQueue))
                    {
                        return false;
                    }
                    break;

                case DirectMode.Network:
                    logger.debug("Looking for network device(s)...");
                    if (!RequireNetworkDevice(out result, eventQueue))
                    {
                        return false;
                    }
                    break;

                case DirectMode.Serial:
                    logger.debug("Looking for serial device(s)...");
                    if (!RequireSerialDevice(out result, eventQueue))
                    {
                        return false;
                    }
                    break;

                case DirectMode.Virtual:
                    logger.debug("Looking for virtual device(s)...");
                    if (!RequireVirtualDevice(out result, eventQueue))
                    {
                        return false;
                    }
                    break;

                default:
                    Console.WriteLine("Unsupported channel for Direct operation");
                    result = ExitCode.InternalError;
                    return false;
            }

            // If needed, authenticate
            if (authUser || authAdmin)
            {
                // If both flags were set, the admin attempt would decide the outcome, but
                // ParseArgs already rejects that combination. Both attempts use the same 16-byte
                // authKey.
                bool success = false;

                if (authUser)
                {
                    success = device.AuthenticateAES(DirectDevice.KeySelect.KEY_USER, authKey);
                }
                if (authAdmin)
                {
                    success = device.AuthenticateAES(DirectDevice.KeySelect.KEY_ADMIN, authKey);
                }

                if (!success)
                {
                    Console.WriteLine("Authentication failed");

                    result = ExitCode.DeviceAuthenticationFailed;
                    return false;
                }
            }

            result = ExitCode.InternalError;
            return true;
        }

        /// <summary>
        /// Returns true with Success when the tool may proceed, or false with the exit code for the
        /// caller. Help, version and banner options also return false, with BadArguments, because
        /// ParseArgs reports them as a stop.
        /// </summary>
        protected bool StartupCommon(out ExitCode result, string[] args, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            benchT0 = benchT1 = DateTime.Now;

            // Use colors by default
            UseColors = true;

            // Configure the logger
            Logger.ConsoleLevel = Logger.Level.NONE;
            // These logger defaults are set before parsing so that -v, --verbose-time,
            // --verbose-context and --no-verbose-colors can override them.
            Logger.ConsoleUseColors = true;
            Logger.ConsoleShowContext = false;
            Logger.ConsoleShowTime = false;

            // Command line
            if (args.Length > 0)
            {
                if (!ParseArgs(args))
                {
                    result = ExitCode.BadArguments;
                    return false;
                }
            }
            else
            {
                // A tool that needs no argument selects index 0 when started without any, so the
                // first reader or device is used without --index.
                if (ImplementsArgumentRequired)
                {
                    Console.WriteLine("No argument specified");
                    Console.WriteLine("Try " + AppInfo.Name + " --help");

                    result = ExitCode.BadArguments;
                    return false;
                }
                else
                {
                    deviceIndex = 0;
                }
            }

            logger.trace(AppInfo.Name + " version " + AppInfo.Version);
            logger.trace("Build: " + AppInfo.FullVersion + ", using DrariLioDirect.dll " + Library.ModuleInfo.FullVersion);
            logger.trace(AppInfo.Copyright);
            logger.trace("Running on {0}", SystemInfo.GetRuntimeSystem());

            // Dependencies
            if (!AppCheck.VerifyAssemblies())
            {
                Console.WriteLine("Some required dependencies are missing.");
                result = ExitCode.InternalError;
                return false;
            }

            isMacOs = SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.MACOS;

            // Smartcard if required (PC/SC legacy only)
            if (flagRequireSmartcard && !RequireSmartcard(out result))
            {
                // A successful reader listing also lands here, so the tool exits with Success
                // before any device listing happens.
                return false;
            }

            // Device if required (DrariLio/Direct)
            if (flagRequireDevice)
            {
                if (!RequireDevice(out result, eventQueue))
                {
                    return false;
                }
            }
            else
            {
                // Dummy device
                device = DirectDevice.CreateDummyDevice();
            }

            result = ExitCode.Success;
            return true;
        }

        /// <summary>
        /// Hook for option codes that the base switch does not handle. Returning false makes
        /// ParseArgs print an invalid-argument message and fail; the default accepts nothing.
        /// </summary>
        protected virtual bool OnParseArg(int c, string arg)
        {
            return false;
        }

        /// <summary>
        /// Receives the arguments left after the options, starting at optind, and is called only
        /// when at least one remains; returning false fails parsing.
        /// </summary>
        protected virtual bool AfterParseArgs(string[] args, int optind)
        {
            return true;
        }

        /// <summary>
        /// Lets a subclass add long options before Getopt is built; their codes must then be
        /// handled in OnParseArg.
        /// </summary>
        protected virtual void OverrideArgsOptions(ref List<LongOpt> options)
        {
            // Nothing to do
        }

        /// <summary>
        /// Lets a subclass extend the short-option string: in Getopt syntax one colon after a
        /// letter marks a required value and two colons mark an optional one.
        /// </summary>
        protected virtual void OverrideArgsString(ref string optstring)
        {
            // Nothing to do
        }

        /// <summary>
        /// Returns false on invalid input and also after help, version or banner output. Positional
        /// arguments left over go to AfterParseArgs, and configFile is opened only when the option
        /// loop completes.
        /// </summary>
        protected bool ParseArgs(string[] args)
        {
            int c;

            // Some shells on Windows systems have a bug that break arguments in two if one contains a *
            // We detect this case and try to re-compose the command line
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    // ignore options
                }
                else
                {
                    // Attempt to detect a wildcard
                    if (args[i].Contains("*") || args[i].Contains("?"))
                    {
                        // Store and remove the parameter
                        wildcard = args[i];
                        // Every argument equal to the wildcard is removed from the array that
                        // Getopt receives. A later wildcard-like argument replaces the stored one.
                        args = (from o in args
                                where o != wildcard
                                select o).ToArray();
                    }
                }
            }

            // command line options
            List<LongOpt> argOptions = new List<LongOpt>();
            // PC/SC-only tools register just list, index and name as long options. Full tools add
            // aliases for the same short codes; for example --list-det, --list-details, --list-ext
            // and --list-extended all map to 'L'.
            if (ImplementsOnlyPcsc)
            {
                argOptions.Add(new LongOpt("list", Argument.No, null, 'l'));
                argOptions.Add(new LongOpt("index", Argument.Required, null, 'i'));
                argOptions.Add(new LongOpt("name", Argument.Required, null, 'n'));
            }
            else
            {
                argOptions.Add(new LongOpt("list", Argument.No, null, 'l'));
                argOptions.Add(new LongOpt("list-det", Argument.No, null, 'L'));
                argOptions.Add(new LongOpt("list-details", Argument.No, null, 'L'));
                argOptions.Add(new LongOpt("list-ext", Argument.No, null, 'L'));
                argOptions.Add(new LongOpt("list-extended", Argument.No, null, 'L'));
                argOptions.Add(new LongOpt("index", Argument.Required, null, 'i'));
                argOptions.Add(new LongOpt("name", Argument.Required, null, 'n'));
                argOptions.Add(new LongOpt("reader-index", Argument.Required, null, 'i'));
                argOptions.Add(new LongOpt("device-index", Argument.Required, null, 'i'));
                argOptions.Add(new LongOpt("pcsc", Argument.No, null, 'p'));
                argOptions.Add(new LongOpt("pcsc-all", Argument.No, null, 'P'));
                argOptions.Add(new LongOpt("serial", Argument.Required, null, 'S'));
                argOptions.Add(new LongOpt("com-port", Argument.Required, null, 'S'));
                argOptions.Add(new LongOpt("comm-port", Argument.Required, null, 'S'));
                // Codes above 0xFF have no short-option letter and can be reached only through
                // their long names.
                argOptions.Add(new LongOpt("virtual", Argument.No, null, 0x10A));
            }
            if (ImplementsAuthentication)
            {
                argOptions.Add(new LongOpt("auth-user", Argument.Required, null, 'U'));
                argOptions.Add(new LongOpt("auth-admin", Argument.Required, null, 'A'));
            }

            argOptions.Add(new LongOpt("bench", Argument.No, null, 'b'));
            argOptions.Add(new LongOpt("quiet", Argument.No, null, 'q'));
            argOptions.Add(new LongOpt("companion", Argument.Optional, null, 'C'));
            argOptions.Add(new LongOpt("direct", Argument.No, null, 'D'));
            argOptions.Add(new LongOpt("transmit", Argument.No, null, 'T'));
            argOptions.Add(new LongOpt("network", Argument.Optional, null, 'N'));
            argOptions.Add(new LongOpt("ignore-companion", Argument.No, null, 0x100));
            argOptions.Add(new LongOpt("no-service-detect", Argument.No, null, 0x100));

            argOptions.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            argOptions.Add(new LongOpt("verbose-time", Argument.No, null, 0x103));
            argOptions.Add(new LongOpt("verbose-context", Argument.No, null, 0x104));
            argOptions.Add(new LongOpt("no-verbose-color", Argument.No, null, 0x105));
            argOptions.Add(new LongOpt("no-verbose-colors", Argument.No, null, 0x105));
            argOptions.Add(new LongOpt("no-console-colors", Argument.No, null, 0x106));
            argOptions.Add(new LongOpt("no-colors", Argument.No, null, 0x106));
            argOptions.Add(new LongOpt("colors", Argument.No, null, 0x107));
            argOptions.Add(new LongOpt("help", Argument.No, null, 'h'));
            argOptions.Add(new LongOpt("version", Argument.No, null, 'V'));
            argOptions.Add(new LongOpt("versions", Argument.No, null, 0x102));
            argOptions.Add(new LongOpt("banner", Argument.No, null, 'B'));

            OverrideArgsOptions(ref argOptions);

            // The same short-option string is used in every mode, so short forms stay accepted
            // even where their long names are not registered. i, n, U, A and S need a value, and
            // C, N and v take an optional one.
            string argString = "lLi:n:pPU:A:bqC::DTN::S:v::hVBC::";

            OverrideArgsString(ref argString);

            // parse the arg line
            Getopt g = new Getopt(AppInfo.Name, args, argString, argOptions.ToArray());
            // Opterr lets Getopt print its own messages for malformed options.
            g.Opterr = true;
            while ((c = g.getopt()) != -1)
            {
                string arg = g.Optarg;
                // Example: an Optarg of '=3' becomes '3'.
                if (arg != null && (arg.StartsWith("=")))
                {
                    // This arises on Windows and MacOS, where GetOpt is unable to handle --opt=value (only --opt value)
                    arg = arg.Substring(1);
                }

                switch (c)
                {
                    case 'l':
                        flagList = true;
                        break;

                    case 'L':
                        flagList = true;
                        showDeviceDetails = true;
                        break;

                    // deviceIndex keeps -1 to mean 'not chosen'. '*' or 'any' store -2, which
                    // CreateAndOpenDevice treats as 'take the first device that opens'. Negative
                    // numbers and non-numbers are rejected.
                    case 'i':
                        // Parse additional action flags
                        if (arg == "*" || arg == "any")
                        {
                            // Any device will do
                            deviceIndex = -2;
                        }
                        else if (!int.TryParse(arg, out deviceIndex) || deviceIndex < 0)
                        {
                            Console.WriteLine("Invalid value '{0}' for --index parameter.", arg);
                            return false;
                        }
                        break;

                    case 'n':
                        deviceName = arg;
                        break;

                    // -N sets only the transport and leaves accessMode unchanged. Without a value,
                    // devicePath stays null and RequireNetworkDevice discovers devices instead.
                    case 'N':
                        directMode = DirectMode.Network;
                        // Parse the server name and options - Expected format : [udp://]<address>[:port]
                        devicePath = arg;
                        break;

                    case 'S':
                        // Parse the server name and options - Expected format : [supported value]<address>
                        devicePath = arg;                        
                        directMode = DirectMode.Serial;
                        break;

                    // -p and -P keep DirectMode.Usb, so RequireUsbDevice opens the device from a
                    // PC/SC list. -P also adds PcscAllNames to lift the name limit described in
                    // the help text.
                    case 'p':
                        accessMode = AccessMode.PcscControl;
                        listMode = DirectDevice.ListMode.ModePcsc;
                        break;

                    case 'P':
                        accessMode = AccessMode.PcscControl;
                        listMode = DirectDevice.ListMode.ModePcsc | DirectDevice.ListMode.PcscAllNames;
                        break;

                    // The guard makes -T unknown for PC/SC-only tools, which sends it to
                    // OnParseArg. Otherwise -T must follow -p or -P, and it makes
                    // CreateAndOpenDevice request CCID_FOR_SMARTCARD.
                    case 'T' when !ImplementsOnlyPcsc:
                        if (accessMode == AccessMode.PcscControl)
                        {
                            accessMode = AccessMode.PcscTransmit;
                        }
                        else
                        {
                            Console.WriteLine("--transmit shall be set only after --pcsc or --pcsc-all.");
                            return false;
                        }
                        break;

                    // -C replaces listMode with the companion list, so a -D given earlier loses
                    // its USB bit. An optional value overrides the API URL.
                    case 'C':
                        accessMode = AccessMode.Companion;
                        if (arg != null)
                        {
                            // User has supplied an URL
                            CompanionDirectDevice.UserApiUrl = arg;
                        }
                        listMode = DirectDevice.ListMode.ModeCompanion;
                        break;

                    // -D after -C yields DirectOrCompanion and lists both companion and USB
                    // devices; -D alone only adds the USB bit.
                    case 'D':
                        if (accessMode == AccessMode.Companion)
                        {
                            // -C has already been set, force fallback
                            accessMode = AccessMode.DirectOrCompanion;
                        }
                        listMode |= DirectDevice.ListMode.ModeUsb;
                        break;

                    // Both auth options write the same authKey, so a later one overwrites the
                    // earlier key, and setting both is rejected after the loop. The hex conversion
                    // is called with 16 and 16, in line with the 16-byte message.
                    case 'U':
                        authUser = true;
                        if (!BinConvert.TryHexToBytes(arg, out authKey, 16, 16))
                        {
                            Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
                            return false;
                        }
                        break;

                    case 'A':
                        authAdmin = true;
                        if (!BinConvert.TryHexToBytes(arg, out authKey, 16, 16))
                        {
                            Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
                            return false;
                        }
                        break;

                    case 'b':
                        doBenchmark = true;
                        break;

                    case 'q':
                        quiet = true;
                        break;

                    case 0x100:
                        // ignore-companion
                        dontDetectCompanion = true;
                        break;

                    case 0x103:
                        // verbose-time
                        Logger.ConsoleShowTime = true;
                        break;

                    case 0x104:
                        // verbose-context
                        Logger.ConsoleShowContext = true;
                        break;

                    case 0x105:
                        // no-verbose-color
                        Logger.ConsoleUseColors = false;
                        break;

                    case 0x106:
                        // no-console-color
                        UseColors = false;
                        break;

                    case 0x107:
                        // colors
                        UseColors = true;
                        break;

                    case 0x10A:
                        // virtual 
                        accessMode = AccessMode.Direct;
                        directMode = DirectMode.Virtual;
                        listMode = DirectDevice.ListMode.ModeVirtual;
                        break;

                    // Any -v turns on library logging at DEBUG; a numeric value is mapped through
                    // Logger.IntToLevel and replaces that level.
                    case 'v':
                        DirectDevice.UseLogger = true;
                        Logger.ConsoleLevel = Logger.Level.DEBUG;
                        if ((arg != null) && int.TryParse(arg, out int level))
                        {
                            Logger.ConsoleLevel = Logger.IntToLevel(level);
                        }
                        break;

                    // These informational options end parsing with false, so StartupCommon returns
                    // BadArguments and the tool exits without touching any device.
                    case 'h':
                        DisplayHelp();
                        return false;

                    case 0x102:
                        DisplayVersions();
                        return false;

                    case 'V':
                        DisplayVersion();
                        return false;

                    case 'B':
                        DisplayBanner();
                        return false;

                    default:
                        if (!OnParseArg(c, arg))
                        {
                            Console.WriteLine("Invalid argument on command line");
                            Console.WriteLine("Try " + AppInfo.Name + " --help");
                            return false;
                        }
                        break;
                }
            }

            // Opened only after the whole option loop, so OnParseArg in a subclass can still
            // change configFileName first.
            configFile = CfgFile.OpenReadOnly(configFileName);

            if (authAdmin && authUser)
            {
                Console.WriteLine("Select auth-user or auth-admin, not both");
                return false;
            }

            // request parsing by specific application
            if (g.Optind < args.Length)
            {
                if (!AfterParseArgs(args, g.Optind))
                {
                    Console.WriteLine("Invalid data on command line");
                    Console.WriteLine("Try " + AppInfo.Name + " --help");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Releases the device and card, reports the outcome, prints benchmark data with --bench,
        /// and terminates the process, so it never actually returns. The device field also holds
        /// the dummy device when no real device was required, and that object is closed as well.
        /// </summary>
        protected int CleanupCommon(ExitCode exitCode)
        {
            if (device != null)
            {
                // Dispose of device
                logger.debug("Closing device");
                device.Close();
            }

            if (smartcard != null)
            {
                logger.debug("Disconnecting from smartcard");
                if (smartcard.Connected)
                {
                    smartcard.DisconnectReset();
                }
            }

            benchT1 = DateTime.Now;

            if (!quiet)
            {
                if (exitCode == ExitCode.Success)
                {
                    if (SuccessMessage != null)
                    {
                        ConsoleColor(ConsoleColorScheme.Okay);
                        Console.Write(SuccessMessage);
                        ConsoleColor();
                        Console.WriteLine();
                    }
                }
                else
                {
                    if (ErrorMessage != null)
                    {
                        ConsoleColor(ConsoleColorScheme.Error);
                        Console.Write(ErrorMessage);
                        ConsoleColor();
                        Console.WriteLine();
                    }
                }
            }

            if (doBenchmark)
            {
                TimeSpan span = benchT1 - benchT0;
                // Example: a span of 2.0457 s prints '2.045s', with whole seconds from
                // TotalSeconds and the millisecond part padded to three digits.
                Console.WriteLine("Time elapsed       : {0}.{1:D3}s", (int)span.TotalSeconds, span.Milliseconds);

                // Statistics come from the device's session counters and are printed whenever a
                // device object exists, including the dummy device.
                if (device != null)
                {
                    UInt32 nbCommandSent, nbBytesSent, nbBytesReceived, avgResponseTime, maxResponseTime;

                    device.GetSessionStatistics(out nbCommandSent, out nbBytesSent, out nbBytesReceived, out avgResponseTime, out maxResponseTime);

                    Console.WriteLine("Commands/Responses : {0}", nbCommandSent);
                    Console.WriteLine("Bytes sent         : {0}", nbBytesSent);
                    Console.WriteLine("Bytes received     : {0}", nbBytesReceived);
                    Console.WriteLine("Mean response time : {0}ms", avgResponseTime);
                    Console.WriteLine("Max response time  : {0}ms", maxResponseTime);
                }
            }

            logger.debug("Actually exiting");

            return Exit(exitCode);
        }

        /// <summary>
        /// Environment.Exit ends the process, so the return statement only satisfies the int
        /// signature that CleanupCommon passes on.
        /// </summary>
        protected static int Exit(ExitCode exitCode)
        {
            Environment.Exit((int)exitCode);

            // Prototype requirement only, this is unreachable
            return (int)exitCode;
        }

        /// <summary>
        /// Detect potential conflict with Companion Service.
        /// </summary>
        /// <returns>true: operation went well, false: Failed</returns>
        public bool DetectCompanionService()
        {
            // Detect if Companion Service is running ?
            if (SharedStatus.AlreadyRunning())
            {
                // Service seems to be running - Try to get REST & WebSockets server address
                SharedStatus status = SharedStatus.CreateReader();

                // The method returns false on one path only: the service is running, its status is
                // readable, and the requested mode is neither Companion nor DirectOrCompanion;
                // RequireDevice then exits with NotAllowedToRun. Every other path returns true,
                // including the Companion-mode banners for a service that cannot be reached. It
                // runs before RequireDevice creates this process's own status writer.
                if (status != null)
                {
                    // We have enough information to contact the service
                    if (accessMode == AccessMode.Companion || accessMode == AccessMode.DirectOrCompanion)
                    {
                        // Let's specify that communications through Companion will use the following URL
                        CompanionDirectDevice.DetectedApiUrl = status.RestUri;
                        // Companion wins over Direct here, and clearing ModeUsb keeps a -D given
                        // on the command line from also listing USB devices.
                        logger.info("Using Companion with URL={0}", CompanionDirectDevice.ApiUrl());

                        // Companion
                        accessMode = AccessMode.Companion;

                        // Do not enumerate Direct devices
                        listMode &= ~DirectDevice.ListMode.ModeUsb;

                        return true;
                    }
                    else
                    {
                        // Direct access : warn the user that it can cause conflicts
                        ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleWriteLine("* VeldaNix Companion Service (or an other VeldaNix Direct tool) is       *");
                        ConsoleWriteLine("* already running.                                                           *");
                        ConsoleWriteLine("*                                                                            *");
                        ConsoleWriteLine("* Please stop all instances of the Service before running this tool, and     *");
                        ConsoleWriteLine("* make sure that no other VeldaNix Direct tool is running.                 *");
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleColor();
                        Console.WriteLine();
                        ConsoleColor(System.ConsoleColor.Yellow);
                        Console.WriteLine("Details:");
                        Console.WriteLine("\tProcess:   {0}", status.ProcessBinary);
                        Console.WriteLine("\tOwner:     {0}", status.ProcessUser);

                        // The REST and WebSocket addresses are printed only when present.
                        string value = status.RestUri;
                        if (!string.IsNullOrEmpty(value))
                        {
                            Console.WriteLine("\tREST API:  {0}", value);
                        }
                        value = status.WebSocketUri;
                        if (!string.IsNullOrEmpty(value))
                        {
                            Console.WriteLine("\tWebSocket: {0}", value);
                        }
                        ConsoleColor();

                        // Stop here
                        return false;
                    }
                }
                else
                {
                    // Service seems to be running, but it didn't publish its connection parameters ? Try anyway
                    logger.info("Service seems to be running, but shared data not found");

                    // In Companion mode the banner is printed and control falls to the final
                    // return true, so startup continues without a detected API URL.
                    if (accessMode == AccessMode.Companion)
                    {
                        // This was not expected !
                        ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleWriteLine("* VeldaNix Companion Service may be running, but this application has not  *");
                        ConsoleWriteLine("* been enable to retrieve its communication parameters.                      *");
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleColor();
                    }
                    else if (accessMode == AccessMode.DirectOrCompanion || accessMode == AccessMode.Direct)
                    {
                        // Direct access : warn the user that it can cause conflicts
                        ConsoleColor(System.ConsoleColor.DarkYellow, System.ConsoleColor.White);
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleWriteLine("* VeldaNix Companion Service may be running, but this application has not  *");
                        ConsoleWriteLine("* been enable to retrieve its communication parameters. Proceeding anyway.   *");
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleColor();

                        logger.info("Using Direct access");

                        // Direct access
                        accessMode = AccessMode.Direct;

                        // Do not enumerate Companion devices
                        listMode &= ~DirectDevice.ListMode.ModeCompanion;
                        return true;
                    }
                    else
                    {
                        // Continue...
                        return true;
                    }
                }
            }
            else
            {
                // Service seems NOT to be running
                if (accessMode == AccessMode.Companion)
                {
                    // This was not expected !
                    ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                    // A Companion request with no service running likewise prints the banner but
                    // still returns true at the end of the method.
                    ConsoleWriteLine("******************************************************************************");
                    ConsoleWriteLine("* VeldaNix Companion Service is NOT running.                               *");
                    ConsoleWriteLine("******************************************************************************");
                    ConsoleColor();
                }
                else if (accessMode == AccessMode.DirectOrCompanion || accessMode == AccessMode.Direct)
                {
                    // Direct and DirectOrCompanion both become Direct and stop listing companion
                    // devices; the PC/SC modes are left unchanged.
                    logger.info("Using Direct access");

                    // Direct access
                    accessMode = AccessMode.Direct;

                    // Do not enumerate Companion devices
                    listMode &= ~DirectDevice.ListMode.ModeCompanion;
                    return true;
                }
                else
                {
                    // Continue...
                    return true;
                }
            }

            return true;
        }

        // ------------------------------------------------------------------------
        // COMMON ROUTINES 

        /// <summary>
        /// Open a device and select it.
        /// </summary>
        /// <param name="devices"></param>
        /// <param name="deviceIndex"></param>
        /// <param name="eventQueue"></param>
        /// <returns>Created and opened device, or null</returns>
        public DirectDevice CreateAndOpenDevice(List<string> devices, int deviceIndex = 0,
            BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            // Callers may pass null so that the list is enumerated here with the current listMode.
            if (devices == null)
            {
                devices = DirectDevice.GetList(listMode);
            }

            DirectDevice.DeviceCreateOptionsE options = DirectDevice.DeviceCreateOptionsE.NONE;

            if (accessMode == AccessMode.PcscTransmit)
            {
                options |= DirectDevice.DeviceCreateOptionsE.CCID_FOR_SMARTCARD;
            }

            // An index beyond the list fails at once; with an empty list even index 0 fails here.
            if (deviceIndex >= devices.Count)
            {
                Console.WriteLine("No DrariLio device at index {0}", deviceIndex);
                return null;
            }

            // Negative indexes (-1 unresolved, -2 'any') scan from 0 upward and keep the first
            // device that both instantiates and opens. Example: with three devices where device 0
            // fails to open and device 1 opens, 'Selected ... index 1' is printed. The loop
            // changes only the parameter, not the field.
            if (deviceIndex < 0)
            {
                // Search a device which can be opened
                for (deviceIndex = 0; deviceIndex < devices.Count; deviceIndex++)
                {
                    DirectDevice candidate = DirectDevice.Create(devices, deviceIndex, options, eventQueue);

                    if ((candidate != null) && (candidate.Open()))
                    {
                        // Succeeded
                        Console.WriteLine("Selected DrariLio device at index {0}", deviceIndex);
                        candidate.ReadDescriptor();
                        return candidate;
                    }
                }
                // No device found
                return null;
            }

            DirectDevice dd = DirectDevice.Create(devices, deviceIndex, options, eventQueue);
            if (dd == null)
            {
                Console.WriteLine(string.Format("Failed to instanciate DrariLio Device at index {0}", deviceIndex));
                return null;
            }

            if (!(dd.Open()))
            {
                Console.WriteLine("Failed to open DrariLio device at index {0}", deviceIndex);
                return null;
            }

            // The descriptor is read after opening so that callers can use Descriptor fields such
            // as ProductName and FriendlyName, as the list and wildcard code does.
            dd.ReadDescriptor();
            return dd;
        }

        /// <summary>
        /// Open a network device and select it.
        /// </summary>
        /// <param name="deviceNetworkPath">Network path of the DrariLio device</param>
        /// <param name="eventQueue">Queue for events</param>
        /// <returns>Created and opened device, or null</returns>
        public DirectDevice CreateAndOpenNetworkDevice(string deviceNetworkPath, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            // Same create, open and read-descriptor sequence as CreateAndOpenDevice, but the
            // device is built from a network path and there is no index handling.
            DirectDevice dd = NetworkDirectDevice.Create(deviceNetworkPath, eventQueue);
            if (dd == null)
            {
                Console.WriteLine(string.Format("Failed to instanciate DrariLio Device with network path {0}", deviceNetworkPath));
                return null;
            }

            if (!(dd.Open()))
            {
                Console.WriteLine("Failed to open DrariLio device with network path {0}", deviceNetworkPath);
                return null;
            }

            // Read descriptor
            dd.ReadDescriptor();
            return dd;
        }


        
        public DirectDevice CreateAndOpenSerialDevice(string deviceSerialPath, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            // Serial counterpart, where the full path, including any '@' suffix, is handed to
            // SerialDirectDevice.Create.
            DirectDevice dd = SerialDirectDevice.Create(deviceSerialPath, eventQueue);
            if (dd == null)
            {
                Console.WriteLine(string.Format("Failed to instanciate DrariLio Device with serial path {0}", deviceSerialPath));
                return null;
            }

            if (!(dd.Open()))
            {
                Console.WriteLine("Failed to open DrariLio device with serial path {0}", deviceSerialPath);
                return null;
            }

            dd.ReadDescriptor();
            return dd;
        }


        /// <summary>
        /// Splits on '\n' and writes each piece as a line ended by the platform newline. So 'a\nb'
        /// becomes two terminated lines, a trailing '\n' adds an empty final line, and any '\r'
        /// stays inside its piece.
        /// </summary>
        public static void WriteTextFile(string FileName, string Content)
        {
            File.WriteAllLines(FileName, Content.Split(new char[] { '\n' }));
        }

        /// <summary>
        /// Returns the Base64-decoded body of the first block labelled pemHeader, or null when its
        /// BEGIN or END marker is missing. Example: pemHeader 'CERTIFICATE' looks for '-----BEGIN
        /// CERTIFICATE-----'. Only CR, LF and tabs are removed first; spaces stay because the
        /// markers contain one.
        /// </summary>
        public static byte[] ReadPem(string FileName, string pemHeader)
        {
            string Content = File.ReadAllText(FileName);

            // remove whitespaces (CRLF included)
            Content = Content.Replace("\r", "");
            Content = Content.Replace("\n", "");
            Content = Content.Replace("\t", "");

            string header = "-----BEGIN " + pemHeader + "-----";
            int p_header = Content.IndexOf(header);
            if (p_header < 0)
            {
                return null;
            }

            // remove header
            Content = Content.Substring(p_header + header.Length);

            // remove footer
            string footer = "-----END " + pemHeader + "-----";
            // The footer is searched only in the text after the header, so an END marker placed
            // before BEGIN is not matched.
            int p_footer = Content.IndexOf(footer);
            if (p_footer < 0)
            {
                return null;
            }

            // remove footer
            Content = Content.Substring(0, p_footer);

            return StrUtils.Base64Decode(Content);
        }

        public static byte[] ReadRawFile(string FileName)
        {
            return File.ReadAllBytes(FileName);
        }

        public static void WriteRawFile(string FileName, byte[] buffer)
        {
            File.WriteAllBytes(FileName, buffer);
        }

        /// <summary>
        /// Example: 'ab*?' becomes '^ab.*.$'. Regex.Escape turns * and ? into \* and \?, these are
        /// then replaced, and the anchors force a whole-string match.
        /// </summary>
        private static string WildCardToRegular(string value)
        {
            return "^" + Regex.Escape(value).Replace(@"\?", ".").Replace(@"\*", ".*") + "$";
        }

        /// <summary>
        /// Both sides are lowercased, so the match ignores case.
        /// </summary>
        private static bool WildCardMatch(string Wildcard, string lookin)
        {
            return (Regex.IsMatch(lookin.ToLower(), WildCardToRegular(Wildcard.ToLower())));
        }

        /// <summary>
        /// Resolves which list entry to use and returns true when deviceIndex can be used; the
        /// caller's index is updated through ref. A wildcard takes priority over listing, and
        /// listing always returns false. Otherwise a single device forces index 0, and several
        /// devices need an explicit index or -2.
        /// </summary>
        public bool GetDeviceListAndCheckIndex(ref List<string> deviceList, ref int deviceIndex,
            bool showDeviceList, bool showDeviceDetails)
        {
            int IteracteIndex = 0;

            if (deviceList == null)
            {
                deviceList = DirectDevice.GetList(listMode);
            }

            if (deviceList.Count == 0)
            {
                Console.WriteLine("No DrariLio device found!");
                return false;
            }

            // Prepare to check descriptors
            if (wildcard != null)
            {
                logger.debug("Processing wildcard={0}", wildcard);
                // Wildcard used, search each device

                foreach (string device in deviceList)
                {
                    // Each candidate is opened by index only to read its product name and is then
                    // closed. The loop variable named device is the path string and hides the
                    // device field.
                    DirectDevice ddevice = CreateAndOpenDevice(deviceList, IteracteIndex);

                    if (ddevice != null)
                    {
                        // Device opened
                        string productName = ddevice.Descriptor.ProductName;
                        ddevice.Close();

                        // The first match wins. When nothing matches, control falls through to the
                        // count checks below, so a single device is still chosen as index 0.
                        if (WildCardMatch(wildcard, productName))
                        {
                            Console.WriteLine($"Matching device {IteracteIndex}: {productName}");
                            deviceIndex = IteracteIndex;
                            return true;
                        }
                    }
                    IteracteIndex++;
                }
            }
            else if (showDeviceList)
            {
                // Show devices (with details if showDeviceDetails)
                logger.debug("Showing the list");

                if (deviceList.Count == 0)
                {
                    Console.WriteLine("No DrariLio device found!");
                }
                else
                {
                    Console.WriteLine("Found {0} possibly DrariLio compliant device(s):", deviceList.Count);

                    foreach (string device in deviceList)
                    {
                        // Devices are opened to read their descriptors only on Windows; elsewhere
                        // each entry prints an unavailability message instead of its name.
                        if (Library.IsWindows)
                        {
                            logger.trace("Opening Direct device {0}", device);
                            DirectDevice ddevice = CreateAndOpenDevice(deviceList, IteracteIndex);

                            if (ddevice != null)
                            {
                                Console.WriteLine("\t{0}: {1}", IteracteIndex, ddevice.Descriptor.FriendlyName);
                                if (showDeviceDetails)
                                {
                                    Console.WriteLine("\t\tSerial Number: {0}", ddevice.Descriptor.SerialNumber);
                                    Console.WriteLine("\t\tVersion:       {0}", ddevice.Descriptor.Version);
                                    Console.WriteLine("\t\tHardware:      {0}", ddevice.Descriptor.HardwareReference);
                                    Console.WriteLine("\t\tFirmware:      {0}", ddevice.Descriptor.FirmwareName);
                                    Console.WriteLine("\t\tDevice Path:   {0}", device);
                                }

                                logger.trace("Closing the device\n");
                                ddevice.Close();
                            }
                        }
                        else
                        {
                            Logger.Fatal("Direct USB operation is not available on non-Windows systems");
                            Console.WriteLine("Direct USB operation is not available on non-Windows systems");
                        }

                        IteracteIndex++;
                    }
                    logger.trace("(End of list)\n");
                }

                return false;
            }

            // Example: with one device, -i 5 is replaced by 0. With three devices, -1 fails as
            // ambiguous, -2 passes on to CreateAndOpenDevice's scan, and 3 fails the bound check
            // below.
            if (deviceList.Count == 1)
            {
                // If only one, let's work with it
                deviceIndex = 0;
            }
            else if ((deviceList.Count > 1) && (deviceIndex == -1))
            {
                // Too many, can't decide
                Console.WriteLine("Too many devices, please select one device using the --index option!");
                return false;
            }

            if (deviceIndex > (deviceList.Count - 1))
            {
                Console.WriteLine("Wrong device index, have you tried the --list option?");
                return false;
            }

            return true;
        }

        
        // ============================================================
        // Network devices
        // ============================================================
        // Works only with DrariLio device(s)
        public bool GetNetworkDeviceListAndCheckIndex(ref List<NetworkDirectDevice.NetworkDirectDeviceDescriptor> deviceList, ref int deviceIndex,
            bool showDeviceList, bool showDeviceDetails)
        {
            // Network counterpart using NetworkDirect.GetList discovery. It has no wildcard
            // handling, and listing prints descriptor fields from discovery without opening any
            // device.
            int IteracteIndex = 0;

            if (deviceList == null)
            {
                deviceList = NetworkDirect.GetList();
            }

            if (deviceList.Count == 0)
            {
                Console.WriteLine("No DrariLio device found on the network!");
                return false;
            }

            if (showDeviceList)
            {
                // Show devices (with details if showDeviceDetails)
                if (deviceList.Count == 0)
                {
                    Console.WriteLine("No DrariLio device found on the network!");
                }
                else
                {
                    Console.WriteLine("Found {0} possibly DrariLio compliant device(s) on the network:", deviceList.Count);

                    foreach (NetworkDirectDevice.NetworkDirectDeviceDescriptor ndevice in deviceList)
                    {
                        if (string.IsNullOrEmpty(ndevice.ProductVariant))
                        {
                            Console.WriteLine($"\t{IteracteIndex}: {ndevice.VendorName} {ndevice.ProductName}");
                        }
                        else
                        {
                            Console.WriteLine($"\t{IteracteIndex}: {ndevice.VendorName} {ndevice.ProductName} {ndevice.ProductVariant}");
                        }

                        if (showDeviceDetails)
                        {
                            Console.WriteLine("\t\tSerial Number: {0}", ndevice.SerialNumber);
                            Console.WriteLine("\t\tVersion:       {0}", ndevice.Version);
                            Console.WriteLine("\t\tFirmware:      {0}", ndevice.FirmwareName);
                            Console.WriteLine("\t\tRevision:      {0}", ndevice.FirmwareRevision);

                            if (!string.IsNullOrEmpty(ndevice.HardwareReference))
                            {
                                Console.WriteLine("\t\tHardware:      {0}", ndevice.HardwareReference);
                            }

                            if (!string.IsNullOrEmpty(ndevice.ConfigId))
                            {
                                Console.WriteLine("\t\tConfigId:      {0}", ndevice.ConfigId);
                            }

                            Console.WriteLine($"\t\tIP Address:    {ndevice.IpAddress}");
                            Console.WriteLine($"\t\tEthernet Add.: {ndevice.EthernetAddress}");
                        }
                        IteracteIndex++;
                    }
                    logger.trace("(End of list)\n");
                }

                return false;
            }

            // Same index rules as the USB list; RequireNetworkDevice then clamps a remaining -2 to
            // 0.
            if (deviceList.Count == 1)
            {
                // If only one, let's work with it
                deviceIndex = 0;
            }
            else if ((deviceList.Count > 1) && (deviceIndex == -1))
            {
                // Too many, can't decide
                Console.WriteLine("Too many devices, please select one device using the --index option!");
                return false;
            }

            if (deviceIndex > (deviceList.Count - 1))
            {
                Console.WriteLine("Wrong device index, have you tried the --list option?");
                return false;
            }

            return true;
        }

    }
}
