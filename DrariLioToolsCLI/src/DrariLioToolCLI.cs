/*
 * Provides the shared command-line front end for device tools. A subclass sets its capability
 * flags, calls StartupCommon with the raw arguments, works with the opened device or smartcard,
 * and ends through CleanupCommon, which closes everything, prints the outcome and ends the
 * process. StartupCommon parses options into protected fields, checks assemblies, then gets a
 * PC/SC card if one is required and opens a device over USB, network, serial or virtual transport.
 * Before any device is opened, DetectCompanionService reads the shared status of another running
 * instance and may change accessMode and trim listMode. Static helpers for text, PEM and raw files
 * and for wildcard matching complete the toolkit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

using VeldaNix.LibCs;

using VeldaNix.PCSC;

using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Network;
using VeldaNix.DrariLio.Direct.Serial;

namespace DrariLioToolsCLI
{
    /// <summary>
    /// Subclasses supply Banner and Usage and may extend option parsing through the virtual hooks.
    /// The protected fields below hold the result of parsing and are read by every later step, so
    /// ParseArgs must finish before any Require method runs.
    /// </summary>
    public abstract class DrariLioToolCLI : CLIProgram
    {
        // Misc. options
        protected bool doBenchmark;
        /// <summary>
        /// Start and end stamps for --bench. benchT1 is taken in CleanupCommon, and the difference
        /// is printed there as seconds and milliseconds.
        /// </summary>
        private DateTime benchT0, benchT1;
        /// <summary>
        /// Set by -q. CleanupCommon then prints neither SuccessMessage nor ErrorMessage, but the
        /// benchmark block is outside that check and still prints when --bench is given.
        /// </summary>
        protected bool quiet;
        protected bool isMacOs;

        // Options
        protected DirectDevice.ListMode listMode = DirectDevice.ListMode.LIST_DEFAULT;
        /// <summary>
        /// Subclasses set these flags before StartupCommon. They choose the help text, the option
        /// table and whether a device or card is required.
        /// </summary>
        protected bool ImplementsOnlyPcsc;
        /// <summary>
        /// Controls only the long forms --auth-user and --auth-admin and their help lines. The
        /// short letters U and A stay in opt_string and in the switch, so -U and -A are parsed
        /// whatever this flag holds.
        /// </summary>
        protected bool ImplementsAuthentication;
        /// <summary>
        /// When true, an empty command line fails with BadArguments and a hint to run --help. When
        /// false, an empty command line goes on with deviceIndex 0.
        /// </summary>
        protected bool ImplementsArgumentRequired = true;
        /// <summary>
        /// Set by -l or -L. Each Require path then prints its list and returns false with result
        /// Success, so startup stops before the tool does any work.
        /// </summary>
        protected bool flagList;
        /// <summary>
        /// When true, StartupCommon connects exclusively to a PC/SC card before any device is
        /// opened, and a card failure stops startup.
        /// </summary>
        protected bool flagRequireSmartcard;
        /// <summary>
        /// True by default. Clear it in a tool that runs without hardware; StartupCommon then
        /// installs a dummy device in place of a real one.
        /// </summary>
        protected bool flagRequireDevice = true;
        /// <summary>
        /// Index 0 unless -i, -p, -P or -D sets it. "-i any" and "-i *" store -2, which
        /// CreateAndOpenDevice reads as "try each device in turn". The list checks also test for
        /// -1, but no option handled here stores -1.
        /// </summary>
        protected int deviceIndex;
        /// <summary>
        /// PC/SC reader name from -n. RequireSmartcard matches it without regard to case, then
        /// overwrites it with the reader's exact name. Selection by index overwrites it too.
        /// </summary>
        protected string deviceName;
        /// <summary>
        /// Target given to -N or -S. A bare -N leaves it null, and RequireNetworkDevice then fills
        /// it with the IP address of the discovered device.
        /// </summary>
        protected string devicePath;
        /// <summary>
        /// Opened read-only into configFile at the end of ParseArgs, after every option has been
        /// handled.
        /// </summary>
        protected string configFileName = "drarilio.cfg";
        protected CfgFile configFile;
        /// <summary>
        /// Set only by -L and its long aliases. ShowDevice then prints serial number, version,
        /// firmware and any hardware, ConfigId and network details under each name.
        /// </summary>
        protected bool flagShowDescriptor;
        /// <summary>
        /// Set by --ignore-companion or --no-service-detect. RequireDevice then skips
        /// DetectCompanionService, so accessMode stays as parsed and DirectOrCompanion is not
        /// turned into Direct, which also leaves SharedStatus unprepared.
        /// </summary>
        protected bool dontDetectCompanion;
        /// <summary>
        /// authUser and authAdmin may not both be set. ParseArgs rejects that pair only after the
        /// whole option loop.
        /// </summary>
        protected bool authUser;
        protected bool authAdmin;
        protected bool parse_only;
        /// <summary>
        /// Holds the last key given by -U or -A, always 16 bytes after a successful parse.
        /// RequireDevice passes it with the user or administrator KeySelect, depending on authUser.
        /// </summary>
        protected byte[] authKey;

        // Tool working variables
        protected DirectDevice device;

        /// <summary>
        /// Exclusive channel opened by RequireSmartcard. It stays assigned even when a later check
        /// fails, and CleanupCommon disconnects it only if it is still connected.
        /// </summary>
        protected SCardChannel smartcard;
        /// <summary>
        /// Set from a non-option argument that contains '*' or '?'. CheckDeviceIndexOrShowList uses
        /// it to pick a device by product name, in place of the index.
        /// </summary>
        protected string wildcard;

        /// <summary>
        /// Sets how the device is reached. DirectOrCompanion is the default, and
        /// DetectCompanionService resolves it to Direct or Companion. PcscTransmit only comes from
        /// -T after -p or -P, and it makes CreateAndOpenDevice force PC/SC transmit.
        /// </summary>
        protected enum AccessMode
        {
            Direct,
            Companion,
            DirectOrCompanion,
            PcscControl,
            PcscTransmit,
            Dfu,
            DfuSerial
        }

        /// <summary>
        /// Transport chosen by -N, -S or --virtual, with USB when none is given. RequireDevice
        /// dispatches on this value whatever accessMode holds.
        /// </summary>
        protected enum DirectMode
        {
            Usb,
            Network,
            Serial,
            Virtual
        }

        protected AccessMode accessMode = AccessMode.DirectOrCompanion;
        protected DirectMode directMode = DirectMode.Usb;

        protected string SuccessMessage = "Success";
        protected string ErrorMessage = "Failed";

        /// <summary>
        /// Values are negative and grouped in tens by area: device, file, SAM, card, generic.
        /// </summary>
        public enum ExitCode
        {
            Success = 0,
            /// <summary>
            /// Each code becomes the process status through Exit. On Linux and macOS the parent
            /// sees only the low 8 bits, so -1 arrives as 255 and -3 as 253.
            /// </summary>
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
            GenericError = -59,
            // The names the Flash, SE and Tool programs use for the same codes
            OK = Success,
            BadParameter = BadArguments,
            IoError = DeviceExchangeFailed,
            CommunicationError = DeviceSEError,
            AuthenticationError = DeviceSEAuthFailed,
            InvalidDfuPackage = FileInvalid,
            CommandLineError = SamReaderNotFound,
            CardCommunicationError = SamNotFound,
            DfuProcessingError = UnknownError,
            AppCommunicationError = GenericError,
        }

        // Misc.
        protected Logger logger;

        /// <summary>
        /// The logger is named after the concrete subclass through GetType, so log lines show the
        /// tool's own type and not this base class.
        /// </summary>
        protected DrariLioToolCLI()
        {
            logger = new Logger(GetType().FullName);
        }

        // *******************************

        // Tool main functions
        abstract protected void Banner();
        abstract protected void Usage();

        /// <summary>
        /// The subclass's Banner output is printed in cyan, followed by a blank line. --banner
        /// shows it alone, and --help shows it first.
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
            Console.WriteLine(string.Format("Build: {0}, using DrariLioDirect.dll {1}", AppInfo.FullVersion, VeldaNix.DrariLio.Direct.Library.ModuleInfo.FullVersion));
            Console.WriteLine(AppInfo.Copyright);
            Console.WriteLine(string.Format("Running on {0} {1} ({2})", VeldaNix.DrariLio.Direct.Library.SystemName, VeldaNix.DrariLio.Direct.Library.SystemArchitecture, VeldaNix.DrariLio.Direct.Library.SystemDescription));
            Console.WriteLine(string.Format("Framework is {0} {1}", VeldaNix.DrariLio.Direct.Library.RuntimeFramework, VeldaNix.DrariLio.Direct.Library.ProcessArchitecture));
            Console.WriteLine();
        }

        /// <summary>
        /// Reached through --versions. After the normal version block it adds one "name: version"
        /// line for each assembly reported by AppInfo, sorted by name.
        /// </summary>
        protected void DisplayVersions()
        {
            DisplayVersion();
            foreach (AppInfo.AssemblyInfo info in VeldaNix.LibCs.AppInfo.GetAssembliesInfo(VeldaNix.LibCs.AppInfo.AssemblyInfoSelect.SORT_BY_NAME))
            {
                Console.WriteLine(info.Name + ": " + info.Version);
            }
        }

        /// <summary>
        /// Prints in this order: banner, version, the subclass's Usage, then the common options.
        /// ParseArgs returns false right after, so the tool stops.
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
        /// The branches here follow the same ImplementsOnlyPcsc and ImplementsAuthentication tests
        /// as the option table in ParseArgs. A new common option needs a help line here and a table
        /// entry there.
        /// </summary>
        private void UsageCommon()
        {
            ConsoleTitle("COMMON OPTIONS:");
            if (ImplementsOnlyPcsc)
            {
                Console.WriteLine("  -l --list               List PC/SC reader(s), then exit");
                Console.WriteLine("  -L --list-descr         List PC/SC reader(s), showing their descriptors, then exit");
                Console.WriteLine("  -i --index=<INDEX>      Select PC/SC reader by its index (default is 0)");
                Console.WriteLine("  -n --name=<NAME>        Select PC/SC reader by its name");
            }
            else
            {
                Console.WriteLine("  -l --list               List all compliant device(s), then exit");
                Console.WriteLine("  -L --list-descr         List all compliant device(s), showing their descriptors, then exit");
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
        /// Returns true with Success only when parsing, the assembly check and any card or device
        /// acquisition all succeed. A false return with result Success means the tool has already
        /// printed a list or a single device, and it should exit cleanly. The optional eventQueue
        /// is passed down to device creation.
        /// </summary>
        protected bool StartupCommon(ref ExitCode result, string[] args, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            // benchT0 is reset again just before the USB, serial or network open, so the reported
            // time excludes enumeration in those modes.
            benchT0 = benchT1 = DateTime.Now;
            // Console colors and logger defaults are set before parsing, so --no-console-colors,
            // -v and the --verbose-* options can override them. Logging to the console stays off
            // unless -v is given.
            UseColors = true;

            Logger.ConsoleLevel = Logger.Level.NONE;
            Logger.ConsoleUseColors = true;
            Logger.ConsoleShowContext = false;
            Logger.ConsoleShowTime = false;

            // With no arguments and none required, index 0 is used.
            if (args.Length != 0)
            {
                if (!ParseArgs(args))
                {
                    result = ExitCode.BadArguments;
                    return false;
                }
            }
            else
            {
                if (ImplementsArgumentRequired)
                {
                    Console.WriteLine("No argument specified");
                    Console.WriteLine("Try " + VeldaNix.LibCs.AppInfo.Name + " --help");
                    result = ExitCode.BadArguments;
                    return false;
                }
                else
                {
                    deviceIndex = 0;
                }
            }

            // These version lines go only to the trace log. They appear on the console only when
            // -v has raised the level to TRACE.
            logger.trace(AppInfo.Name + " version " + AppInfo.Version);
            logger.trace("Build: " + AppInfo.FullVersion + ", using DrariLioDirect.dll " + Library.ModuleInfo.FullVersion);
            logger.trace(AppInfo.Copyright);
            logger.trace("Running on {0}", SystemInfo.GetRuntimeSystem());
            // A missing dependency stops startup with InternalError before any card or device is
            // touched.
            if (!AppCheck.VerifyAssemblies())
            {
                Console.WriteLine("Some required dependencies are missing.");
                result = ExitCode.InternalError;
                return false;
            }

            // Computed after parsing and before any device is opened, for subclasses to read.
            isMacOs = (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.RS_MacOs);

            // The smartcard is acquired before the device. A failure here stops startup before any
            // device is touched.
            if (flagRequireSmartcard && !RequireSmartcard(out result))
                return false;

            // RequireDevice returns false both on failure and after a list has been shown. In the
            // list case result holds Success.
            if (flagRequireDevice)
            {
                if (!RequireDevice(out result, eventQueue))
                    return false;
            }
            else
            {
                // Tools that do not need hardware still get a non-null device. CleanupCommon then
                // closes and queries it like a real one.
                device = DirectDevice.CreateDummyDevice();
            }

            result = ExitCode.Success;
            return true;
        }

        /// <summary>
        /// Called for any option code that the switch in ParseArgs does not handle, including codes
        /// added by the two Override hooks. Return true to accept the option. The default rejects
        /// it, so ParseArgs prints "Invalid argument" and fails.
        /// </summary>
        protected virtual bool OnParseArg(int c, string arg) { return false; }
        /// <summary>
        /// Receives the full argument array with optind at the first remaining positional argument.
        /// Returning false makes ParseArgs print "Invalid data on command line" and fail.
        /// </summary>
        protected virtual bool AfterParseArgs(string[] args, int optind) { return true; }
        /// <summary>
        /// Lets a subclass add, drop or replace long options before getopt sees them. An added
        /// option's code goes to OnParseArg unless the switch below already handles that code.
        /// </summary>
        protected virtual void OverrideArgsOptions(ref List<LongOpt> options) { }
        /// <summary>
        /// Short options added to opt_string here also go to OnParseArg, unless their letter is
        /// already a case in the switch.
        /// </summary>
        protected virtual void OverrideArgsString(ref string optstring) { }

        /// <summary>
        /// Returns false to stop startup, either after an error message or after help, version or
        /// banner output. Returning true means the fields are filled, configFile is open and any
        /// positional arguments were accepted.
        /// </summary>
        protected bool ParseArgs(string[] args)
        {
            // Arguments that start with '-' are never taken as a wildcard here.
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-"))
                {
                    if (args[i].Contains("*") || args[i].Contains("?"))
                    {
                        wildcard = args[i];
                        // The wildcard is lifted out before getopt runs, so it is never treated as
                        // a positional argument or handed to AfterParseArgs. Every argument equal
                        // to it is dropped. Only the local array is replaced; the caller's array
                        // is left as it was.
                        args = args.Where(o => o != wildcard).ToArray();
                    }
                }
            }

            // Several long names map to one code. For example, list-det, list-details, list-des
            // and list-ext all act as -L, and reader-index and device-index act as -i. After that,
            // only the code reaches the switch.
            List<LongOpt> long_options = new List<LongOpt>();

            if (ImplementsOnlyPcsc)
            {
                long_options.Add(new LongOpt("list", Argument.No, null, 'l'));
                long_options.Add(new LongOpt("index", Argument.Required, null, 'i'));
                long_options.Add(new LongOpt("name", Argument.Required, null, 'n'));
            }
            else
            {
                long_options.Add(new LongOpt("list", Argument.No, null, 'l'));
                long_options.Add(new LongOpt("list-det", Argument.No, null, 'L'));
                long_options.Add(new LongOpt("list-details", Argument.No, null, 'L'));
                long_options.Add(new LongOpt("list-des", Argument.No, null, 'L'));
                long_options.Add(new LongOpt("list-descr", Argument.No, null, 'L'));
                long_options.Add(new LongOpt("list-descriptor", Argument.No, null, 'L'));
                long_options.Add(new LongOpt("list-ext", Argument.No, null, 'L'));
                long_options.Add(new LongOpt("list-extended", Argument.No, null, 'L'));
                long_options.Add(new LongOpt("index", Argument.Required, null, 'i'));
                long_options.Add(new LongOpt("name", Argument.Required, null, 'n'));
                long_options.Add(new LongOpt("reader-index", Argument.Required, null, 'i'));
                long_options.Add(new LongOpt("device-index", Argument.Required, null, 'i'));
                // -p and -P take an optional value, which is read as a device index in the switch
                // below.
                long_options.Add(new LongOpt("pcsc", Argument.Optional, null, 'p'));
                long_options.Add(new LongOpt("pcsc-all", Argument.Optional, null, 'P'));
                long_options.Add(new LongOpt("serial", Argument.Required, null, 'S'));
                long_options.Add(new LongOpt("com-port", Argument.Required, null, 'S'));
                long_options.Add(new LongOpt("comm-port", Argument.Required, null, 'S'));
                // --virtual exists only when ImplementsOnlyPcsc is false. Code 266 has no short
                // letter.
                long_options.Add(new LongOpt("virtual", Argument.No, null, 266));
            }

            if (ImplementsAuthentication)
            {
                long_options.Add(new LongOpt("auth-user", Argument.Required, null, 'U'));
                long_options.Add(new LongOpt("auth-admin", Argument.Required, null, 'A'));
            }

            // These options are added whatever the flags hold, so even a PC/SC-only tool accepts
            // --companion, --network, --direct and --transmit.
            long_options.Add(new LongOpt("bench", Argument.No, null, 'b'));
            long_options.Add(new LongOpt("quiet", Argument.No, null, 'q'));
            long_options.Add(new LongOpt("companion", Argument.Optional, null, 'C'));
            long_options.Add(new LongOpt("direct", Argument.Optional, null, 'D'));
            long_options.Add(new LongOpt("transmit", Argument.No, null, 'T'));
            long_options.Add(new LongOpt("network", Argument.Optional, null, 'N'));
            // Codes of 256 and above are long-only options with no short letter.
            long_options.Add(new LongOpt("ignore-companion", Argument.No, null, 256));
            long_options.Add(new LongOpt("no-service-detect", Argument.No, null, 256));
            long_options.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            long_options.Add(new LongOpt("verbose-time", Argument.No, null, 259));
            long_options.Add(new LongOpt("verbose-context", Argument.No, null, 260));
            long_options.Add(new LongOpt("no-verbose-color", Argument.No, null, 261));
            long_options.Add(new LongOpt("no-verbose-colors", Argument.No, null, 261));
            long_options.Add(new LongOpt("no-console-colors", Argument.No, null, 262));
            long_options.Add(new LongOpt("no-colors", Argument.No, null, 262));
            long_options.Add(new LongOpt("colors", Argument.No, null, 263));
            long_options.Add(new LongOpt("help", Argument.No, null, 'h'));
            long_options.Add(new LongOpt("version", Argument.No, null, 'V'));
            long_options.Add(new LongOpt("versions", Argument.No, null, 258));
            long_options.Add(new LongOpt("banner", Argument.No, null, 'B'));

            OverrideArgsOptions(ref long_options);

            // A single colon means the option needs an argument. A double colon means the argument
            // is optional. Subclasses may change this string through OverrideArgsString.
            string opt_string = "lLi:n:p::P::U:A:bqC::D::TN::S:v::hVBC::";
            // Each letter must also have a case in the switch, or be accepted by OnParseArg.
            // Otherwise it is reported as an invalid argument.
            OverrideArgsString(ref opt_string);

            VeldaNix.LibCs.Getopt opts = new VeldaNix.LibCs.Getopt(AppInfo.Name, args, opt_string, long_options.ToArray());
            opts.Opterr = true;
            int c;
            while ((c = opts.getopt()) != -1)
            {
                string optArg = opts.Optarg;

                // A value written as "=3" becomes "3", so the forms with and without '=' give the
                // same optArg.
                if (optArg != null && optArg.StartsWith("="))
                    optArg = optArg.Substring(1);

                switch (c)
                {
                    case 'l':
                        flagList = true;
                        break;
                    case 'L':
                        flagList = true;
                        flagShowDescriptor = true;
                        break;
                    case 'i':
                        // "*" or "any" stores -2, which means "first device that opens". A
                        // negative number or non-numeric text fails with a message, so a user
                        // cannot reach -1 or other negatives this way.
                        if (optArg == "*" || optArg == "any")
                            deviceIndex = -2;
                        else if (!int.TryParse(optArg, out deviceIndex) || deviceIndex < 0)
                        {
                            Console.WriteLine("Invalid value '{0}' for --index parameter.", optArg);
                            return false;
                        }
                        break;
                    case 'n':
                        this.deviceName = optArg;
                        break;
                    case 'N':
                        // A bare -N leaves devicePath null, and RequireNetworkDevice then searches
                        // the network. With a value, that host is opened directly.
                        directMode = DirectMode.Network;
                        devicePath = optArg;
                        break;
                    // The port name is checked later against the system's port list by
                    // RequireSerialDevice, not here.
                    case 'S':
                        devicePath = optArg;
                        directMode = DirectMode.Serial;
                        break;
                    case 'p':
                        // -p replaces listMode outright, which drops any bits set earlier by -C or
                        // -D. An attached number also sets deviceIndex, with the same checks as
                        // -i.
                        accessMode = AccessMode.PcscControl;
                        listMode = DirectDevice.ListMode.LIST_PCSC_NONVELDANIX;
                        if (optArg != null)
                        {
                            if (!int.TryParse(optArg, out deviceIndex) || deviceIndex < 0)
                            {
                                Console.WriteLine("Invalid value '{0}' for index parameter after --pcsc.", optArg);
                                return false;
                            }
                        }
                        break;
                    // -P sets both PC/SC list bits, so readers of both kinds are listed. Otherwise
                    // it behaves like -p.
                    case 'P':
                        accessMode = AccessMode.PcscControl;
                        listMode = DirectDevice.ListMode.LIST_PCSC_NONVELDANIX | DirectDevice.ListMode.LIST_PCSC;
                        if (optArg != null)
                        {
                            if (!int.TryParse(optArg, out deviceIndex) || deviceIndex < 0)
                            {
                                Console.WriteLine("Invalid value '{0}' for index parameter after --pcsc-all.", optArg);
                                return false;
                            }
                        }
                        break;
                    case 'T':
                        // Order on the command line matters here. --transmit is accepted only once
                        // -p or -P has already set PcscControl.
                        if (accessMode == AccessMode.PcscControl)
                            accessMode = AccessMode.PcscTransmit;
                        else
                        {
                            Console.WriteLine("--transmit shall be set only after --pcsc or --pcsc-all.");
                            return false;
                        }
                        break;
                    case 'C':
                        // -C replaces listMode with the Companion list only. A value given with -C
                        // becomes the user-supplied Companion API URL.
                        accessMode = AccessMode.Companion;
                        if (optArg != null)
                            CompanionDirectDevice.UserApiUrl = optArg;
                        listMode = DirectDevice.ListMode.LIST_COMPANION;
                        break;
                    case 'D':
                        // -D only undoes a preceding -C. If -C comes after -D, Companion mode
                        // wins. The PC/SC list bit is OR-ed in, so any earlier list mode is kept.
                        if (accessMode == AccessMode.Companion)
                            accessMode = AccessMode.DirectOrCompanion;
                        // As with -p, an attached number is taken as the device index.
                        if (optArg != null)
                        {
                            if (!int.TryParse(optArg, out deviceIndex) || deviceIndex < 0)
                            {
                                Console.WriteLine("Invalid value '{0}' for index parameter after --direct.", optArg);
                                return false;
                            }
                        }
                        listMode |= DirectDevice.ListMode.LIST_PCSC_VELDANIX;
                        break;
                    case 'U':
                        authUser = true;
                        // The key must decode to exactly 16 bytes, so 32 hex digits. -U and -A
                        // both write the same authKey. Giving both is rejected only after the
                        // whole loop has run.
                        if (!BinConvert.TryHexToBytes(optArg, out authKey, 16, 16))
                        {
                            Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
                            return false;
                        }
                        break;
                    case 'A':
                        // Same 16-byte hex check as -U, but it sets authAdmin, so RequireDevice
                        // authenticates with the Administrator key.
                        authAdmin = true;
                        if (!BinConvert.TryHexToBytes(optArg, out authKey, 16, 16))
                        {
                            Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
                            return false;
                        }
                        break;
                    case 'b':
                        // Turns on the elapsed time and session statistics that CleanupCommon
                        // prints.
                        doBenchmark = true;
                        break;
                    case 'q':
                        quiet = true;
                        break;
                    // --ignore-companion and --no-service-detect share this code and have the same
                    // effect.
                    case 256:
                        dontDetectCompanion = true;
                        break;
                    case 259:
                        VeldaNix.LibCs.Logger.ConsoleShowTime = true;
                        break;
                    case 260:
                        VeldaNix.LibCs.Logger.ConsoleShowContext = true;
                        break;
                    case 261:
                        VeldaNix.LibCs.Logger.ConsoleUseColors = false;
                        break;
                    case 262:
                        // --no-colors and --colors write the same flag, so the one given last
                        // wins.
                        UseColors = false;
                        break;
                    case 263:
                        UseColors = true;
                        break;
                    case 266:
                        // --virtual is the only option that sets AccessMode.Direct itself.
                        // DetectCompanionService therefore never switches it to Companion, and
                        // RequireDevice prepares SharedStatus for it.
                        accessMode = AccessMode.Direct;
                        directMode = DirectMode.Virtual;
                        listMode = DirectDevice.ListMode.LIST_VIRTUAL;
                        break;
                    case 'v':
                        // Turns on logging inside DirectDevice as well as in the tool.
                        DirectDevice.UseLogger = true;
                        // A bare -v means TRACE. A value that is not an integer also leaves the
                        // level at TRACE instead of failing.
                        Logger.ConsoleLevel = Logger.Level.TRACE;
                        int logLevel;
                        if (optArg != null)
                        {
                            if (int.TryParse(optArg, out logLevel))
                            {
                                Logger.ConsoleLevel = Logger.IntToLevel(logLevel);
                            }
                        }
                        break;
                    case 'h':
                        // Help, version and banner return false, so StartupCommon stops and
                        // reports BadArguments even though nothing went wrong.
                        DisplayHelp();
                        return false;
                    case 258:
                        // Like --version, it prints and returns false, so the run ends with
                        // BadArguments.
                        DisplayVersions();
                        return false;
                    case 'V':
                        DisplayVersion();
                        return false;
                    case 'B':
                        DisplayBanner();
                        return false;
                    default:
                        if (!OnParseArg(c, optArg))
                        {
                            Console.WriteLine("Invalid argument on command line");
                            Console.WriteLine("Try " + AppInfo.Name + " --help");
                            return false;
                        }
                        break;
                }
            }
            // The config file is opened only after parsing, so an OnParseArg override can still
            // change configFileName.
            configFile = CfgFile.OpenReadOnly(configFileName);
            if (authAdmin && authUser)
            {
                Console.WriteLine("Select auth-user or auth-admin, not both");
                return false;
            }
            // AfterParseArgs is called only when positional arguments remain. With none left, it
            // is skipped and treated as success.
            if (opts.Optind < args.Length && !AfterParseArgs(args, opts.Optind))
            {
                Console.WriteLine("Invalid data on command line");
                Console.WriteLine("Try " + AppInfo.Name + " --help");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ends every run. It closes the device, resets the card, prints the outcome and benchmark,
        /// then ends the process with exitCode as its status. The int return type lets an int
        /// method return its result, but in practice the value is never returned.
        /// </summary>
        protected int CleanupCommon(ExitCode exitCode)
        {
            if (device != null)
            {
                logger.debug("Closing device");
                // After startup fails, device can be null, hence the check. After a successful
                // startup it holds either a real device or the dummy, and both are closed here.
                device.Close();
            }

            if (smartcard != null)
            {
                logger.debug("Disconnecting from smartcard");
                // A reset disconnect is attempted only when the channel is still connected.
                if (smartcard.Connected)
                    smartcard.DisconnectReset();
            }

            // Stamped after the device and card are shut down, so the elapsed time includes
            // closing them.
            benchT1 = DateTime.Now;

            if (!quiet)
            {
                if (exitCode == ExitCode.Success)
                {
                    // Setting either message to null silences that outcome. quiet silences both.
                    if (SuccessMessage != null)
                    {
                        ConsoleColor(ConsoleColorScheme.Success);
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
                // For example, 2.05 s prints as "2.050s".
                Console.WriteLine("Time elapsed       : {0}.{1:D3}s", (int)span.TotalSeconds, span.Milliseconds);
                // Statistics are printed for the dummy device as well, since it is non-null.
                if (device != null)
                {
                    uint total_commands, total_tx_bytes, total_rx_bytes, avg_response_time, max_response_time;
                    // The statistics are read after Close has been called above.
                    device.GetSessionStatistics(out total_commands, out total_tx_bytes, out total_rx_bytes, out avg_response_time, out max_response_time);
                    Console.WriteLine("Commands/Responses : {0}", total_commands);
                    Console.WriteLine("Bytes sent         : {0}", total_tx_bytes);
                    Console.WriteLine("Bytes received     : {0}", total_rx_bytes);
                    Console.WriteLine("Mean response time : {0}ms", avg_response_time);
                    Console.WriteLine("Max response time  : {0}ms", max_response_time);
                }
            }

            logger.debug("Actually exiting");
            // Exit terminates the process, so nothing after this call runs.
            return Exit(exitCode);
        }

        /// <summary>
        /// Static, so code without an instance can end the process. For example, DeviceNotFound
        /// exits with status -3.
        /// </summary>
        protected static int Exit(ExitCode exitCode)
        {
            System.Environment.Exit((int)exitCode);
            // Environment.Exit does not return, so this line is reached only to satisfy the
            // compiler.
            return (int)exitCode;
        }

        // --------------------------------------
        // Smartcard/PCSC handling
        // --------------------------------------

        private bool RequireSmartcard(out ExitCode result)
        {
            // The reader list is read once. Both --list and the name or index selection below use
            // this same list.
            string[] readerList = SCARD.Readers;
            bool deviceFound = false;

            /* Requirements */
            if (readerList == null || readerList.Length == 0)
            {
                Console.WriteLine("No PC/SC reader");
                result = ExitCode.CardReaderNotFound;
                return false;
            }

            /* --list */
            if (flagList)
            {
                // Listing prints the index and name of each reader, then returns false with
                // Success, so startup stops before any connection is made.
                Console.WriteLine("Available PC/SC readers:");
                for (int i = 0; i < readerList.Length; i++)
                {
                    Console.WriteLine(string.Format("{0}\t{1}", i, readerList[i]));
                }
                result = ExitCode.Success;
                return false;
            }

            /* --name or --index */
            if (!string.IsNullOrEmpty(deviceName))
            {
                // An exact match that ignores case, so "my reader" matches "My Reader". When -n is
                // given the index is ignored.
                for (int i = 0; i < readerList.Length; i++)
                {
                    if (readerList[i].ToLower() == deviceName.ToLower())
                    {
                        deviceName = readerList[i];
                        deviceFound = true;
                        break;
                    }
                }
            }
            else if ((deviceIndex >= 0) && (deviceIndex < readerList.Length))
            {
                // Index selection needs 0 <= deviceIndex < count. The -2 from "-i any" fails this
                // and leads to "PC/SC reader not found".
                deviceName = readerList[deviceIndex];
                deviceFound = true;
            }

            if (!deviceFound)
            {
                Console.WriteLine("PC/SC reader not found");
                Console.WriteLine(string.Format("Enter {0} --list to see the available readers", AppInfo.Name));
                result = ExitCode.CardReaderNotFound;
                return false;
            }

            /* Connect to the card */
            smartcard = new SCardChannel(deviceName);
            // The checks run in order: card present, then not held by another application, then
            // exclusive connect. Each failure has its own message and exit code.
            if (!smartcard.CardPresent)
            {
                Console.WriteLine("There's no card in the PC/SC reader");
                Console.WriteLine("Please place the master card on the reader's antenna before retrying");
                result = ExitCode.CardNotFound;
                return false;
            }
            // CardAvailable is false when another application holds the card. That case gets
            // CardNotAvailable, as does a failed exclusive connect.
            if (!smartcard.CardAvailable)
            {
                Console.WriteLine("There's a card in the PC/SC reader, but it's already in use by another application");
                Console.WriteLine("Please terminate the application that is using this card before retrying");
                result = ExitCode.CardNotAvailable;
                return false;
            }
            // An exclusive connection keeps other PC/SC clients off the card until CleanupCommon
            // calls DisconnectReset.
            if (!smartcard.ConnectExclusive())
            {
                Console.WriteLine(string.Format("{0} failed to connect to the card in the PC/SC reader", AppInfo.Name));
                Console.WriteLine("Please place the card still on the reader's antenna, terminate any other application");
                Console.WriteLine("that could access the card, and try again");
                result = ExitCode.CardNotAvailable;
                return false;
            }

            // On success the caller overwrites this code with Success.
            result = ExitCode.InternalError;
            return true;
        }

        // --------------------------------------
        // Direct's specific code for device discovery/selection, also used in many tools
        // --------------------------------------

        private void ShowDevice(int Index, DirectDevice.DirectDeviceDescriptor Descriptor, string Path)
        {
            // A negative Index prints the name with no number in front, as the serial listing does
            // with -1.
            if (Index < 0)
                Console.WriteLine(string.Format("{0}", Descriptor.FriendlyName));
            else
                Console.WriteLine(string.Format("{0}: {1}", Index, Descriptor.FriendlyName));

            // Descriptor details are shown only with -L. HardwareReference and ConfigId lines are
            // skipped when empty.
            if (flagShowDescriptor)
            {
                Console.WriteLine(string.Format("\tSerial Number: {0}", Descriptor.SerialNumber));
                Console.WriteLine(string.Format("\tVersion:       {0}", Descriptor.Version));
                Console.WriteLine(string.Format("\tFirmware:      {0}", Descriptor.FirmwareName));
                Console.WriteLine(string.Format("\tRevision:      {0}", Descriptor.FirmwareRevision));
                if (!string.IsNullOrEmpty(Descriptor.HardwareReference))
                    Console.WriteLine(string.Format("\tHardware:      {0}", Descriptor.HardwareReference));
                if (!string.IsNullOrEmpty(Descriptor.ConfigId))
                    Console.WriteLine(string.Format("\tConfigId:      {0}", Descriptor.ConfigId));
                // Only network descriptors carry an IP and Ethernet address, so these lines appear
                // only in network listings.
                if (Descriptor is NetworkDirectDevice.NetworkDirectDeviceDescriptor)
                {
                    Console.WriteLine(string.Format("\tIP Address:    {0}", (Descriptor as NetworkDirectDevice.NetworkDirectDeviceDescriptor).IpAddress));
                    Console.WriteLine(string.Format("\tEthernet Add.: {0}", (Descriptor as NetworkDirectDevice.NetworkDirectDeviceDescriptor).EthernetAddress));
                }
            }
            // A null or empty Path prints no Path line.
            if (!string.IsNullOrEmpty(Path))
                Console.WriteLine(string.Format("\tPath:   {0}", Path));
        }

        /// <summary>
        /// Enumerates with listMode, lets CheckDeviceIndexOrShowList handle listing, wildcard and
        /// index checks, then opens the chosen index. Every false from that check is returned with
        /// result Success, including "no device found" and "wrong index".
        /// </summary>
        private bool RequireUsbDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            List<string> devices = DirectDevice.GetList(listMode);
            // The list passed here is the one whose order deviceIndex refers to, and it is the
            // list used for the open.
            if (!CheckDeviceIndexOrShowList(devices))
            {
                logger.trace("Exiting after having shown the list\n");
                result = ExitCode.Success;
                return false;
            }

            logger.trace("Device found, let's open it again (index is {0})\n", deviceIndex);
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
            String portName = devicePath;
            // The path may carry extra text after '@', for example "COM3@x". Only "COM3" is
            // checked against the existing ports, but the full path is passed to
            // SerialDirectDevice.Create.
            if (devicePath.Contains('@'))
            {
                portName = devicePath.Split('@')[0];
            }
            Console.WriteLine("RequireSerialDevice on " + portName);
            // List.Contains compares names exactly, so the case must match the system's name. For
            // example, "com3" does not match "COM3".
            if (!SerialPort.GetPortNames().ToList().Contains(portName))
            {
                Console.WriteLine("This serial port does not exist!");
                result = ExitCode.DeviceOpenFailed;
                return false;
            }

            logger.trace("Serial port found, let's open it\n");
            benchT0 = DateTime.Now;
            // The full devicePath, including any text after '@', is passed on here, not only the
            // port name.
            device = CreateAndOpenSerialDevice(devicePath, eventQueue);
            if (device == null)
            {
                Console.WriteLine("No DrariLio device found on serial port {0}", portName);
                result = ExitCode.DeviceOpenFailed;
                return false;
            }

            // Listing on a serial port needs the device opened first, since the descriptor is read
            // over the link.
            if (flagList)
            {
                logger.debug("Showing the list");
                ShowDevice(-1, device.Descriptor, portName);
                logger.trace("Closing the device\n");
                device.Close();
                result = ExitCode.Success;
                return false;
            }

            result = ExitCode.Success;
            return true;
        }

        /// <summary>
        /// Opens one network device and authentication follows in RequireDevice. The benchmark
        /// clock is restarted just before the open, so it excludes discovery time.
        /// </summary>
        private bool RequireNetworkDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            // Discovery runs for --list or when -N was given without a path. The chosen
            // descriptor's IP address then becomes the path.
            if (flagList || devicePath == null)
            {
                List<NetworkDirectDevice.NetworkDirectDeviceDescriptor> devices = null;
                if (!GetNetworkDeviceListAndCheckIndex(ref devices, ref deviceIndex, flagList, flagShowDescriptor))
                {
                    logger.trace("Exiting after having shown the list\n");
                    result = ExitCode.Success;
                    return false;
                }
                // After a true check, deviceIndex is within range: a single device forces 0, a
                // negative index becomes 0, and too high an index returns false. The lookup
                // therefore stays inside the list.
                devicePath = devices[deviceIndex].IpAddress;
            }
            // devicePath can still be null here when the chosen descriptor has no IpAddress.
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
        /// Same flow as the USB path, except that benchT0 is not reset, so the benchmark time
        /// includes enumeration.
        /// </summary>
        private bool RequireVirtualDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            List<string> devices = DirectDevice.GetList(listMode);
            if (!CheckDeviceIndexOrShowList(devices))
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
        /// Returns true with a device opened and, when -U or -A was given, authenticated with
        /// authKey. The order is fixed: Companion detection, shared status for Direct, opening on
        /// the chosen transport, then authentication.
        /// </summary>
        private bool RequireDevice(out ExitCode result, BlockingCollection<DirectDevice.IncomingEvent> eventQueue)
        {
            logger.debug("RequireDevice, access mode={0}, direct mode={1}...", accessMode, directMode);

            /* First, access the device */
            if (!dontDetectCompanion)
            {
                // A false here means another instance is running while Direct or PC/SC access was
                // requested. The run then ends with NotAllowedToRun.
                if (!DetectCompanionService())
                {
                    result = ExitCode.NotAllowedToRun;
                    return false;
                }
            }

            // This must come after DetectCompanionService, because that method may have switched
            // DirectOrCompanion to Direct. Only a Direct session publishes the shared status that
            // other tools check.
            if (accessMode == AccessMode.Direct)
            {
                SharedStatus.Prepare();
                SharedStatus.CreateWriter();
            }

            // The transport alone picks the opening path. For example, -N together with -C still
            // goes through RequireNetworkDevice, and Companion changes only listMode and
            // accessMode.
            switch (directMode)
            {
                case DirectMode.Usb:
                    logger.debug("Looking for USB device(s)...");
                    if (!RequireUsbDevice(out result, eventQueue))
                        return false;
                    break;
                case DirectMode.Network:
                    logger.debug("Looking for network device(s)...");
                    if (!RequireNetworkDevice(out result, eventQueue))
                        return false;
                    break;
                case DirectMode.Serial:
                    logger.debug("Looking for serial device(s)...");
                    if (!RequireSerialDevice(out result, eventQueue))
                        return false;
                    break;
                case DirectMode.Virtual:
                    logger.debug("Looking for virtual device(s)...");
                    if (!RequireVirtualDevice(out result, eventQueue))
                        return false;
                    break;
                default:
                    Console.WriteLine("Unsupported channel for Direct operation");
                    result = ExitCode.InternalError;
                    return false;
            }

            /* Authenticate if required */

            if (authUser || authAdmin)
            {
                // Authentication runs only after a device has been opened on one of the paths
                // above. Its failure is reported as DeviceAuthenticationFailed.
                bool result_;
                if (authUser)
                    result_ = device.AuthenticateAES(DirectDevice.KeySelect.User, authKey);
                else
                    result_ = device.AuthenticateAES(DirectDevice.KeySelect.Administrator, authKey);
                if (!result_)
                {
                    Console.WriteLine("Authentication failed");
                    result = ExitCode.DeviceAuthenticationFailed;
                    return false;
                }
            }

            // The caller replaces this value with Success when true is returned.
            result = ExitCode.InternalError;
            return true;
        }

        public bool DetectCompanionService()
        {
            // Returns false only when another instance holds the shared status and this tool was
            // forced to Direct or PC/SC. When Companion was required but is not reachable, a
            // banner is shown and true is still returned.
            if (SharedStatus.AlreadyRunning())
            {
                // CreateReader returning null means the status exists but could not be read. That
                // case goes to the else branch below.
                SharedStatus status = SharedStatus.CreateReader();
                if (status != null)
                {
                    // Both Companion and DirectOrCompanion switch to Companion and take the REST
                    // URL published by the running instance.
                    if (accessMode == AccessMode.Companion || accessMode == AccessMode.DirectOrCompanion)
                    {
                        CompanionDirectDevice.DetectedApiUrl = status.RestUri;
                        logger.info("Using Companion with URL={0}", CompanionDirectDevice.ApiUrl());
                        accessMode = AccessMode.Companion;
                        // When running through Companion, PC/SC devices of the DrariLio kind are
                        // dropped from the listing.
                        listMode &= ~DirectDevice.ListMode.LIST_PCSC_DRARILIO;
                        return true;
                    }
                    else
                    {
                        // Direct, PcscControl or PcscTransmit while another instance is running is
                        // refused. The details printed come from the shared status.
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
                        Console.WriteLine(string.Format("\tProcess:   {0}", status.ProcessBinary));
                        Console.WriteLine(string.Format("\tOwner:     {0}", status.ProcessUser));
                        string uri = status.RestUri;
                        if (!string.IsNullOrEmpty(uri))
                            Console.WriteLine(string.Format("\tREST API:  {0}", uri));
                        uri = status.WebSocketUri;
                        if (!string.IsNullOrEmpty(uri))
                            Console.WriteLine(string.Format("\tWebSocket: {0}", uri));
                        ConsoleColor();
                        return false;
                    }
                }
                else
                {
                    logger.info("Service seems to be running, but shared data not found");
                    // Note that we tried to open the status as a reader, not as a writer
                    // Thus, we don't know who's the writer
                    if (accessMode == AccessMode.Companion)
                    {
                        // Companion was requested but its parameters could not be read. After this
                        // banner, execution falls through to return true, and accessMode stays
                        // Companion.
                        ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleWriteLine("* VeldaNix Companion Service may be running, but this application has not  *");
                        ConsoleWriteLine("* been enable to retrieve its communication parameters.                      *");
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleColor();
                    }
                    else if (accessMode == AccessMode.DirectOrCompanion || accessMode == AccessMode.Direct)
                    {
                        ConsoleColor(System.ConsoleColor.DarkYellow, System.ConsoleColor.White);
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleWriteLine("* VeldaNix Companion Service may be running, but this application has not  *");
                        ConsoleWriteLine("* been enable to retrieve its communication parameters. Proceeding anyway.   *");
                        ConsoleWriteLine("******************************************************************************");
                        ConsoleColor();
                        logger.info("Using Direct access");
                        accessMode = AccessMode.Direct;
                        // Falling back to Direct removes the Companion bit so that enumeration
                        // does not look for Companion devices.
                        listMode &= ~DirectDevice.ListMode.LIST_COMPANION;
                        return true;
                    }
                }
            }
            else
            {
                // Nothing is running. An explicit Companion request gets this banner only, and
                // still returns true with accessMode unchanged.
                if (accessMode == AccessMode.Companion)
                {
                    ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                    ConsoleWriteLine("******************************************************************************");
                    ConsoleWriteLine("* VeldaNix Companion Service is NOT running.                               *");
                    ConsoleWriteLine("******************************************************************************");
                    ConsoleColor();
                }
                else if (accessMode == AccessMode.DirectOrCompanion || accessMode == AccessMode.Direct)
                {
                    logger.info("Using Direct access");
                    accessMode = AccessMode.Direct;
                    listMode &= ~DirectDevice.ListMode.LIST_COMPANION;
                    return true;
                }
            }

            // Reached by the PC/SC modes whenever no readable status exists, and by Companion
            // whenever the service parameters are unavailable. In every such case accessMode is
            // left as it was.
            return true;
        }

        /// <summary>
        /// Every returned device is open, with its descriptor read, and the caller closes it. The
        /// deviceIndex parameter hides the field of the same name, so changes made here never
        /// update the field.
        /// </summary>
        public DirectDevice CreateAndOpenDevice(List<string> devices, int deviceIndex = 0, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            // A null list is enumerated here with the current listMode.
            if (devices == null)
                devices = DirectDevice.GetList(listMode);

            DirectDevice.DeviceCreateOptionsE options = DirectDevice.DeviceCreateOptionsE.DEVICE_CREATE_DEFAULT_OPTIONS;
            // Only PcscTransmit changes the creation options. Every other mode uses the defaults.
            if (accessMode == AccessMode.PcscTransmit)
                options |= DirectDevice.DeviceCreateOptionsE.DEVICE_CREATE_FORCE_PCSC_TRANSMIT;

            // An index past the end fails at once. For example, index 3 with three devices listed
            // prints "No DrariLio device at index 3".
            if (deviceIndex >= devices.Count)
            {
                Console.WriteLine("No DrariLio device at index {0}", deviceIndex);
                return null;
            }
            else if (deviceIndex < 0)
            {
                // A negative index scans from 0. With three devices and -2, indexes 0, 1 and 2 are
                // tried in turn, and the first one that opens is returned.
                deviceIndex = 0;
                // Devices that fail to create or open are skipped. Null is returned only when none
                // of them opens.
                while (deviceIndex < devices.Count)
                {
                    DirectDevice d = DirectDevice.Create(devices, deviceIndex, options, eventQueue);
                    if (d != null && d.Open())
                    {
                        Console.WriteLine("Selected DrariLio device at index {0}", deviceIndex);
                        // The descriptor is read right after opening, so callers can use
                        // Descriptor at once.
                        d.ReadDescriptor();
                        return d;
                    }
                    deviceIndex++;
                }
                return null;
            }
            else
            {
                // An explicit index gets exactly one attempt, with separate messages for a failed
                // Create and a failed Open.
                DirectDevice d = DirectDevice.Create(devices, deviceIndex, options, eventQueue);
                if (d == null)
                {
                    Console.WriteLine(string.Format("Failed to instanciate DrariLio Device at index {0}", deviceIndex));
                    return null;
                }
                if (!d.Open())
                {
                    Console.WriteLine("Failed to open DrariLio device at index {0}", deviceIndex);
                    return null;
                }
                d.ReadDescriptor();
                return d;
            }
        }

        /// <summary>
        /// Same create, open and read-descriptor sequence as an explicit index, but the path is a
        /// host or address for NetworkDirectDevice. It returns null after printing a message on
        /// either failure.
        /// </summary>
        public DirectDevice CreateAndOpenNetworkDevice(string deviceNetworkPath, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            DirectDevice d = NetworkDirectDevice.Create(deviceNetworkPath, eventQueue);
            if (d == null)
            {
                Console.WriteLine(string.Format("Failed to instanciate DrariLio Device with network path {0}", deviceNetworkPath));
                return null;
            }
            if (!d.Open())
            {
                Console.WriteLine("Failed to open DrariLio device with network path {0}", deviceNetworkPath);
                return null;
            }
            d.ReadDescriptor();
            return d;
        }

        /// <summary>
        /// Same sequence over a serial path. The path, including any text after '@', goes straight
        /// to SerialDirectDevice.Create.
        /// </summary>
        public DirectDevice CreateAndOpenSerialDevice(string deviceSerialPath, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            DirectDevice d = SerialDirectDevice.Create(deviceSerialPath, eventQueue);
            if (d == null)
            {
                Console.WriteLine(string.Format("Failed to instanciate DrariLio Device with serial path {0}", deviceSerialPath));
                return null;
            }
            if (!d.Open())
            {
                Console.WriteLine("Failed to open DrariLio device with serial path {0}", deviceSerialPath);
                return null;
            }
            d.ReadDescriptor();
            return d;
        }

        /// <summary>
        /// Text with "\r\n" endings keeps each '\r' at the end of its part, so those lines end in
        /// '\r' followed by the platform line ending.
        /// </summary>
        public static void WriteTextFile(string FileName, string Content)
        {
            // Splitting on '\n' and writing with WriteAllLines adds the platform line ending after
            // every part, including the last one.
            File.WriteAllLines(FileName, Content.Split('\n'));
        }

        /// <summary>
        /// Returns the decoded body of the first block with this header, or null when either marker
        /// is missing. File errors from File.ReadAllText propagate to the caller.
        /// </summary>
        public static byte[] ReadPem(string FileName, string pemHeader)
        {
            string fileContent = File.ReadAllText(FileName);
            // All line breaks and tabs are removed first, so the markers and body are matched as
            // one line. For header "CERTIFICATE", the text between "-----BEGIN CERTIFICATE-----"
            // and "-----END CERTIFICATE-----" is base64-decoded.
            fileContent = fileContent.Replace("\r", "");
            fileContent = fileContent.Replace("\n", "");
            fileContent = fileContent.Replace("\t", "");

            string beginString = "-----BEGIN " + pemHeader + "-----";
            int begin = fileContent.IndexOf(beginString);
            // A missing BEGIN or END marker yields null rather than an exception.
            if (begin < 0)
                return null;

            // Everything before the BEGIN marker is dropped, so the END search starts after BEGIN
            // and an earlier END is ignored.
            fileContent = fileContent.Substring(begin + beginString.Length);
            string endString = "-----END " + pemHeader + "-----";
            int end = fileContent.IndexOf(endString);
            if (end < 0)
                return null;

            // Spaces inside the body are kept and passed to Base64Decode as they are.
            fileContent = fileContent.Substring(0, end);

            return StrUtils.Base64Decode(fileContent);
        }

        /// <summary>
        /// Exceptions from File.ReadAllBytes, such as a missing file, reach the caller unchanged.
        /// </summary>
        public static byte[] ReadRawFile(string FileName)
        {
            return File.ReadAllBytes(FileName);
        }

        /// <summary>
        /// File.WriteAllBytes replaces any existing file of that name.
        /// </summary>
        public static void WriteRawFile(string FileName, byte[] buffer)
        {
            File.WriteAllBytes(FileName, buffer);
        }

        private static string WildCardToRegular(string value)
        {
            // For example, "Sp?ing*" becomes "^Sp.ing.*$". Every other character is escaped so it
            // matches literally.
            return "^" + Regex.Escape(value).Replace(@"\?", ".").Replace(@"\*", ".*") + "$";
        }

        /// <summary>
        /// The pattern is anchored at both ends, so the whole name must match. For example, "sp*"
        /// matches "Spring" but not "MySpring".
        /// </summary>
        private static bool WildCardMatch(string Wildcard, string lookin)
        {
            // Both sides are lowercased, so matching ignores case.
            return Regex.IsMatch(lookin.ToLower(), WildCardToRegular(Wildcard.ToLower()));
        }


        /// <summary>
        /// Returns true when the caller may open deviceIndex, which a wildcard match may have just
        /// set. Returns false to stop, either after listing or after an error message.
        /// </summary>
        public bool CheckDeviceIndexOrShowList(List<string> deviceList)
        {
            // idx follows the position in the list, so it matches the index CreateAndOpenDevice
            // uses.
            int idx = 0;
            // The list passed in is ignored and enumerated again here. Reassigning the parameter
            // does not change the caller's list, so the caller opens by deviceIndex from its own
            // enumeration. This assumes both enumerations return devices in the same order.
            deviceList = DirectDevice.GetList(listMode);
            if (deviceList.Count == 0)
            {
                Console.WriteLine("No DrariLio device found!");
                return false;
            }

            // A wildcard takes precedence over --list. Listing happens only in the else branch, so
            // --list is ignored when a wildcard is present.
            if (wildcard != null)
            {
                logger.debug("Processing wildcard={0}", wildcard);

                // Each call passes a non-negative idx, so exactly one device is tried. A device
                // that fails to open prints a message and is skipped.
                foreach (string dev_path in deviceList)
                {
                    // Each device is opened just long enough to read its ProductName, then closed.
                    // The first match sets deviceIndex. If nothing matches, execution falls
                    // through to the index checks below.
                    DirectDevice doorCheck = CreateAndOpenDevice(deviceList, idx, null);
                    // When nothing matches, the current deviceIndex is checked below. For example,
                    // with no -i given, device 0 is then opened.
                    if (doorCheck != null)
                    {
                        string unserialnumber = doorCheck.Descriptor.ProductName;
                        doorCheck.Close();
                        if (WildCardMatch(wildcard, unserialnumber))
                        {
                            Console.WriteLine(string.Format("Matching device {0}: {1}", idx, unserialnumber));
                            deviceIndex = idx;
                            return true;
                        }
                    }
                    idx++;
                }
            }
            else if (flagList)
            {
                // Listing always returns false, so the caller reports Success and opens nothing.
                logger.debug("Showing the list");

                if (deviceList.Count == 0)
                    Console.WriteLine("No DrariLio device found!");
                else
                {
                    Console.WriteLine("Found {0} possibly DrariLio compliant device(s):", deviceList.Count);
                    foreach (string dev_path in deviceList)
                    {
                        // Descriptors are read only on Windows. On other systems the loop only
                        // advances the index and prints nothing per device.
                        if (Library.IsWindows)
                        {
                            logger.trace("Opening Direct device {0}", dev_path);
                            DirectDevice doorCheck = CreateAndOpenDevice(deviceList, idx, null);
                            if (doorCheck != null)
                            {
                                ShowDevice(idx, doorCheck.Descriptor, dev_path);
                                logger.trace("Closing the device\n");
                                doorCheck.Close();
                            }
                        }

                        idx++;
                    }
                    logger.trace("(End of list)\n");
                }
                return false;
            }

            // Only -1 triggers this check. The default index is 0 and "any" is -2, so neither
            // reaches this message.
            if (deviceList.Count > 1 && deviceIndex == -1)
            {
                Console.WriteLine("Too many devices, please select one device using the --index option!");
                return false;
            }

            // Negative indexes other than -1 pass this check, for example -2 from "-i any".
            // CreateAndOpenDevice then tries each device in turn.
            if (deviceIndex > (deviceList.Count - 1))
            {
                Console.WriteLine("Wrong device index, have you tried the --list option?");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the USB check, the list is used as given when non-null, and only a null list
        /// triggers discovery through NetworkDirect.GetList. The index is passed by ref and
        /// corrected in place.
        /// </summary>
        public bool GetNetworkDeviceListAndCheckIndex(ref List<NetworkDirectDevice.NetworkDirectDeviceDescriptor> deviceList, ref int deviceIndex, bool showDeviceList, bool showDeviceDetails)
        {
            int idx = 0;
            // RequireNetworkDevice always passes null, so every call from this class runs
            // discovery.
            if (deviceList == null)
                deviceList = NetworkDirect.GetList();

            if (deviceList.Count == 0)
            {
                Console.WriteLine("No DrariLio device found on the network!");
                return false;
            }

            if (showDeviceList)
            {
                if (deviceList.Count == 0)
                    Console.WriteLine("No DrariLio device found on the network!");
                else
                {
                    Console.WriteLine("Found {0} possibly DrariLio compliant device(s) on the network:", deviceList.Count);
                    foreach (NetworkDirectDevice.NetworkDirectDeviceDescriptor desc in deviceList)
                    {
                        // devicePath is printed as the Path for every entry. During discovery with
                        // a bare -N it is null, so no Path line appears.
                        ShowDevice(idx, desc, devicePath);
                        idx++;
                    }
                    logger.trace("(End of list)\n");
                }
                return false;
            }

            // A single discovered device is always chosen, whatever index was requested.
            if (deviceList.Count == 1)
            {
                deviceIndex = 0;
            }
            else if (deviceList.Count > 1 && deviceIndex == -1)
            {
                Console.WriteLine("Too many devices, please select one device using the --index option!");
                return false;
            }
            else if (deviceIndex < 0)
            {
                // A negative index, for example -2 from "-i any", falls back to the first
                // discovered device.
                deviceIndex = 0;
            }
            else if (deviceIndex > (deviceList.Count - 1))
            {
                Console.WriteLine("Wrong device index, have you tried the --list option?");
                return false;
            }

            return true;
        }
    }
}
