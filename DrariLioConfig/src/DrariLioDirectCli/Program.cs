/*
 * Parses command-line options into one chosen action plus flags, then runs that action, either
 * against a connected device or, for conversion and protection, on files alone. OnParseArg,
 * AfterParseArgs, OverrideArgsOptions and OverrideArgsString feed the base class's argument
 * handling, and main dispatches on the resulting action field once StartupCommon succeeds. Device
 * actions write keys, certificates and registers from a CFG or JSON file or a downloaded URL, read
 * or dump registers, or send raw commands that read, write or erase an XML-described configuration
 * in NVM. Actions that change the device report through an out flag whether a reset is needed, and
 * main acts on that after the action returns. Parsed options live in instance fields that the
 * action methods read.
 */
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.DrariLio.Config;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Network;
using System;
using System.Security;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace DrariLioDirectCli
{
    using PackageT = Byte;

    /// <summary>
    /// Relies on inherited members such as device, quiet, logger, flagRequireDevice and flagList;
    /// the file-only actions never touch device.
    /// </summary>
    class Program : DrariLioProgram
    {
        /// <summary>
        /// Unknown is the zero value, so the action field starts as Unknown until an option or a
        /// positional file name picks one; each other member is dispatched to exactly one method in
        /// main.
        /// </summary>
        enum Action
        {
            Unknown,

            /// <summary>
            /// ConvertFile, ProtectFile and UnprotectFile work on files only and need no device.
            /// </summary>
            ConvertFile,
            ProtectFile,
            UnprotectFile,
            LoadDefaults,
            WriteFile,
            WriteUrl,
            AutoConfFile,

            /// <summary>
            /// Single-register access; the address and, for SetRegister, the value come from
            /// mainStrParam.
            /// </summary>
            GetRegister,
            SetRegister,
        
            /// <summary>
            /// Raw-command NVM operations; only WritePnConfigNvm takes a file, which must be an XML
            /// document.
            /// </summary>
            ReadPnConfigNvm,
            WritePnConfigNvm,
            ErasePnConfigNvm,

            Dump
        };

        /// <summary>
        /// Set by the last action option parsed, so a later action option replaces an earlier one.
        /// </summary>
        Action action;
        /// <summary>
        /// When true, SetRegister encodes the value as a string and GetRegister prints the reply as
        /// text instead of hex.
        /// </summary>
        bool textMode;
        /// <summary>
        /// Passed to ConfigData.LoadFromFile; WriteConfigFromURL overwrites it with JSON when the
        /// downloaded file has no usable extension.
        /// </summary>
        string fileType;
        /// <summary>
        /// Chooses ReadFreeRegister over ReadRegister in both GetRegister and Dump.
        /// </summary>
        bool useFreeRead;


        /// <summary>
        /// Set by -k, --keep and the --no-load-default(s) aliases; passed on as noLoadDefaults so
        /// the device is not reverted to defaults before writing.
        /// </summary>
        bool keepCurrentConfig;
        /// <summary>
        /// Suppresses the reset that an action requests through its out flag; it has no effect when
        /// forceResetDevice is set.
        /// </summary>
        bool dontResetDevice;
        /// <summary>
        /// Set by --reset; makes main reset even when the action asked for none.
        /// </summary>
        bool forceResetDevice;

        /// <summary>
        /// Path of the input file, or for WriteUrl the URL, until WriteConfigFromURL replaces it
        /// with the temp file path.
        /// </summary>
        string inputFileName;
        /// <summary>
        /// Destination written by ConvertFile, ProtectFile and UnprotectFile.
        /// </summary>
        string outputFileName;
        /// <summary>
        /// Argument of -r, -w and -d: a hex address, an ADDRESS=VALUE pair, or a dump page number
        /// or name.
        /// </summary>
        string mainStrParam;

        /// <summary>
        /// Package type tags written as the second byte of the NVM write command; UNKNOW means the
        /// XML root matched neither supported layout.
        /// </summary>
        public const byte MICORE_UPDATE_PACKAGE_UNKNOW = 0x00;
        public const byte MICORE_UPDATE_PACKAGE_PN5180 = 0x51;
        public const byte MICORE_UPDATE_PACKAGE_PN5190 = 0x52;

        /// <summary>
        /// Sets ImplementsAuthentication on the instance before main, so it is already in place
        /// when StartupCommon runs.
        /// </summary>
        public static int Main(string[] args)
        {
            var inst = new Program();

            inst.ImplementsAuthentication = true;

            return inst.main(args);
        }

        /// <summary>
        /// Runs the common startup, dispatches the chosen action, optionally resets the device, and
        /// always returns through CleanupCommon. If startup fails, no action and no reset happen.
        /// </summary>
        int main(string[] args)
        {
            if (!StartupCommon(out var res, args, null))
            {
                return CleanupCommon(res);
            }

            // Only LoadDefaults, WriteFile, WriteUrl, WritePnConfigNvm and ErasePnConfigNvm can
            // set this; every other action leaves it false.
            bool reset = false;

            // Each action method returns an ExitCode; the ones that change device state also
            // report through their out parameter whether a reset is wanted.
            switch (action)
            {
                case Action.ConvertFile:
                    res = ConvertFile();
                    break;

                case Action.ProtectFile:
                    res = ProtectFile();
                    break;

                case Action.UnprotectFile:
                    res = UnprotectFile();
                    break;

                case Action.LoadDefaults:
                    res = RestoreDefaultConfig(out reset);
                    break;

                case Action.WriteFile:
                    res = WriteConfigFromFile(keepCurrentConfig, out reset);
                    break;

                case Action.WriteUrl:
                    res = WriteConfigFromURL(keepCurrentConfig, out reset);
                    break;

                case Action.AutoConfFile:
                    res = AutoConfigFromFile(keepCurrentConfig);
                    break;

                case Action.GetRegister:
                    res = GetRegister();
                    break;

                case Action.SetRegister:
                    res = SetRegister();
                    break;

                case Action.ReadPnConfigNvm:
                    res = ReadPnConfigNvm();
                    break;

                case Action.WritePnConfigNvm:
                    res = WritePnConfigNvm(out reset);
                    break;

                case Action.ErasePnConfigNvm:
                    res = ErasePnConfigNvm(out reset);
                    break;

                case Action.Dump:
                    res = Dump();
                    break;

                default:
                    // Only Unknown reaches this branch, since every other member has its own case;
                    // with --reset it counts as success so the reset below still runs.
                    if (action == Action.Unknown && forceResetDevice)
                    {
                        res = ExitCode.Success;
                    }
                    else 
                    {
                        System.Console.WriteLine("Invalid action");
                        res = ExitCode.BadArguments;
                    }
                    break;
            }

            // The reset uses the out flag even when the action failed, so a write that stopped
            // partway, after defaults were loaded, is still followed by a reset unless -a or -N
            // was given.
            if (forceResetDevice || (reset && !dontResetDevice))
            {
                // Console logging is switched off around the reset and any exception from Reset is
                // discarded, so neither log output nor a failed reset changes the exit code; the
                // saved level is restored afterwards.
                Logger.Level saveLevel = Logger.ConsoleLevel;

                Logger.ConsoleLevel = Logger.Level.None;
                try
                {
                    device.Control.Reset();
                }
                catch
                {
                }
                Logger.ConsoleLevel = saveLevel;
            }

            return CleanupCommon(res);
        }

        /// <summary>
        /// Drops the first two characters, a prefix such as 0x, and parses the rest as one byte:
        /// "0x1A" gives 0x1A. Input shorter than two characters makes Substring throw, which the
        /// catch in WritePnConfigNvm turns into BadArguments.
        /// </summary>
        private byte getByteFromFormattedHex(String hex)
        {
            hex = hex.Substring(2, hex.Length - 2);

            return BinConvert.HexToByte(hex);
        }

        /// <summary>
        /// Same prefix removal, then pads an odd digit count with a leading zero so the digits pair
        /// into bytes: "0x123" becomes "0123", giving 0x01 0x23 in text order.
        /// </summary>
        private byte[] getBytesFromFormattedHex(String hex)
        {
            hex = hex.Substring(2, hex.Length - 2);
            
            if (hex.Length % 2 != 0)
            {
                hex = "0" + hex;
            }

            return BinConvert.HexToBytes(hex);
        }

        /// <summary>
        /// Receives each option's code and argument; single-letter options arrive as their
        /// character code and long-only options as 512 to 519. Returning false marks the code as
        /// not handled here.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'f':
                    action = Action.WriteFile;
                    inputFileName = arg;
                    break;
                case 'u':
                    action = Action.WriteUrl;
                    inputFileName = arg;
                    break;
                case 'Z':
                    action = Action.AutoConfFile;
                    inputFileName = arg;
                    // Actions that never use device clear flagRequireDevice; AutoConfFile reaches
                    // devices through NetworkDirect instead.
                    flagRequireDevice = false;
                    break;

                case 512 /* --cfg-to-json */:
                    action = Action.ConvertFile;
                    inputFileName = arg;
                    flagRequireDevice = false;
                    break;

                case 513 /* --protect */:
                    action = Action.ProtectFile;
                    inputFileName = arg;
                    flagRequireDevice = false;
                    break;

                case 514 /* --unprotect */:
                    action = Action.UnprotectFile;
                    inputFileName = arg;
                    flagRequireDevice = false;
                    break;

                case 515 /* --pass */:
                    // Fixes the password from the command line; --pass-gui below installs a prompt
                    // instead, and whichever of the two is parsed last is kept.
                    Interactions.ConfigPasswordInteraction = new QuietPasswordInteraction(arg);
                    break;

                case 516 /* --pass-gui */:
                    Interactions.ConfigPasswordInteraction = new CPassphraseInteraction();
                    break;

                case 517 /* --load-defaults */:
                    action = Action.LoadDefaults;
                    break;

                case 518 /* --reset */:
                    forceResetDevice = true;
                    break;

                case 519 /* --file-type */:
                    fileType = arg;
                    break;

                case 'o':
                    outputFileName = arg;
                    break;

                case 'r':
                    action = Action.GetRegister;
                    mainStrParam = arg;
                    break;

                case 'w':
                    action = Action.SetRegister;
                    mainStrParam = arg;
                    break;

                case 't':
                    textMode = true;
                    break;

                case 'k':
                    keepCurrentConfig = true;
                    break;

                // -N and -a (--no-reset and --no-force-reset) set the same flag.
                case 'N':
                case 'a':
                    dontResetDevice = true;
                    break;

                case 'F':
                    useFreeRead = true;
                    break;

                case 'R':
                    action = Action.ReadPnConfigNvm;
                    break;

                case 'W':
                    action = Action.WritePnConfigNvm;
                    inputFileName = arg;
                    break;

                case 'E':
                    action = Action.ErasePnConfigNvm;
                    break;

                // The long form takes an optional argument, so mainStrParam may be null or empty
                // here; Dump then falls back to config.
                case 'd':
                    action = Action.Dump;
                    mainStrParam = arg;
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// When no action and no file were chosen, a leftover positional argument at optind becomes
        /// the input file for WriteFile, so passing only a path writes that file. With flagList
        /// set, the missing-action check is skipped.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            if (action == Action.Unknown && inputFileName == null)
            {
                if (optind < args.Length)
                {
                    action = Action.WriteFile;
                    inputFileName = args[optind];
                }
            }

            if (flagList)
            {
                return true;
            }

            // Every run other than a listing must have chosen an action by this point.
            if (action == Action.Unknown)
            {
                System.Console.WriteLine("Unknown action");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers long option names. Several aliases map to one code: --config and --file both
        /// give 'f', --pass and --password give 515, --autoconf and --zeroconf give 'Z', and --keep
        /// and --no-load-defaults give 'k'.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("url", Argument.Required, null, 'u'));
            options.Add(new LongOpt("pass", Argument.Required, null, 515));
            options.Add(new LongOpt("password", Argument.Required, null, 515));
            options.Add(new LongOpt("pass-gui", Argument.No, null, 516));
            options.Add(new LongOpt("password-gui", Argument.No, null, 516));

            options.Add(new LongOpt("output", Argument.Required, null, 'o'));

            options.Add(new LongOpt("config", Argument.Required, null, 'f'));
            options.Add(new LongOpt("read", Argument.Required, null, 'r'));
            options.Add(new LongOpt("write", Argument.Required, null, 'w'));

            options.Add(new LongOpt("autoconf", Argument.Required, null, 'Z'));
            options.Add(new LongOpt("zeroconf", Argument.Required, null, 'Z'));

            options.Add(new LongOpt("cfg-to-json", Argument.Required, null, 512));
            options.Add(new LongOpt("protect", Argument.Required, null, 513));
            options.Add(new LongOpt("unprotect", Argument.Required, null, 514));

            options.Add(new LongOpt("load-defaults", Argument.No, null, 517));
            options.Add(new LongOpt("reset", Argument.No, null, 518));
            options.Add(new LongOpt("file-type", Argument.Required, null, 519));

            options.Add(new LongOpt("text", Argument.No, null, 't'));
            options.Add(new LongOpt("keep", Argument.No, null, 'k'));
            options.Add(new LongOpt("free", Argument.No, null, 'F'));

            options.Add(new LongOpt("no-load-default", Argument.No, null, 'k'));
            options.Add(new LongOpt("no-load-defaults", Argument.No, null, 'k'));
            options.Add(new LongOpt("no-reset", Argument.No, null, 'a'));
            options.Add(new LongOpt("no-force-reset", Argument.No, null, 'a'));


            options.Add(new LongOpt("read-pn-config-nvm", Argument.No, null, 'R'));
            options.Add(new LongOpt("write-pn-config-nvm", Argument.Required, null, 'W'));
            options.Add(new LongOpt("erase-pn-config-nvm", Argument.No, null, 'E'));
            options.Add(new LongOpt("dump", Argument.Optional, null, 'd'));
        }

        /// <summary>
        /// Appends short options in getopt syntax, where a letter followed by a colon takes an
        /// argument: f, u, o, r, w, Z, d and W need one, while t, F, k, a, N, R and E are bare
        /// flags.
        /// </summary>
        protected override void OverrideArgsString(ref String optstring)
        {
            optstring = optstring + "f:u:o:r:w:Z:d:tFkaNRW:E";
        }

        protected override void Banner()
        {
            System.Console.WriteLine(" _____         _         _____             _____         ___ _     ");
            System.Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___|  _|_|___ ");
            System.Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _| | . |");
            System.Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|___|_|_|_| |_|_  |");
            System.Console.WriteLine("      |_|           |___|                                     |___|");
        }

        /// <summary>
        /// Builds the help text, using AppInfo.Name as the program name in each example line and
        /// ConsoleTitle for section headings.
        /// </summary>
        protected override void Usage()
        {
            System.Console.WriteLine("  " + AppInfo.Name + " [PARAMETERS] [[OPTIONS]]");
            System.Console.WriteLine();

            ConsoleTitle("Writing a configuration into the device:");
            System.Console.WriteLine();

            System.Console.WriteLine("Use a local configuration file:");
            System.Console.WriteLine("  " + AppInfo.Name + " --file <FILE> [OPTIONS]");
            System.Console.WriteLine("    <FILE> must be a valid CFG or JSON file");
            System.Console.WriteLine();

            System.Console.WriteLine("Use a remote configuration file:");
            System.Console.WriteLine("  " + AppInfo.Name + " --url <URL> [OPTIONS]");
            System.Console.WriteLine("    <URL> must target a valid CFG or JSON file");
            System.Console.WriteLine("    Supported schemes are http:// and https://");
            System.Console.WriteLine();

            ConsoleTitle("OPTIONS after --file or --url:");
            System.Console.WriteLine();

            System.Console.WriteLine("  --file-type=<CFG|JSON>  Specify the type of config file if its extension is not explicit");
            System.Console.WriteLine("  --pass=<PASSWORD>       Password to open the file, if it is protected");
            System.Console.WriteLine("  --pass-gui              Open a GUI Window to ask for password, if necessary");
            System.Console.WriteLine("  --no-load-defaults      Don't revert the device to its default config before writing the new config");
            System.Console.WriteLine("  --no-reset              Don't reset the device after writing the new config");
            System.Console.WriteLine();

            ConsoleTitle("Convert a configuration file from one type to the other:");
            System.Console.WriteLine();
            System.Console.WriteLine("  " + AppInfo.Name + " --cfg-to-json <INPUT FILE> --output <OUTPUT FILE>");
            System.Console.WriteLine();
            System.Console.WriteLine("  " + AppInfo.Name + " --protect <INPUT FILE> --output <OUTPUT FILE> [--pass=<PASSWORD>] [--pass-gui]");
            System.Console.WriteLine();
            System.Console.WriteLine("  " + AppInfo.Name + " --unprotect <INPUT FILE>  --output <OUTPUT FILE> [--pass=<PASSWORD>] [--pass-gui]");
            System.Console.WriteLine();

            ConsoleTitle("Other actions:");
            System.Console.WriteLine();

            System.Console.WriteLine("Change one configuration register:");
            System.Console.WriteLine("  " + AppInfo.Name + " --write <ADDRESS>=<VALUE> [OPTIONS]");
            System.Console.WriteLine();

            System.Console.WriteLine("Read-back one configuration register:");
            System.Console.WriteLine("  " + AppInfo.Name + " --read <ADDRESS> [OPTIONS]");
            System.Console.WriteLine();

            ConsoleTitle("OPTIONS after --read:");
            System.Console.WriteLine();
            System.Console.WriteLine("  --text                  Interpret the value as a string (not an hex buffer)");
            System.Console.WriteLine("  --use-free-read         Use the READ FREE REGISTER instruction (instead of READ REGISTER)");
            System.Console.WriteLine();

            ConsoleTitle("Advanced features:");
            System.Console.WriteLine();

            System.Console.WriteLine("Read the PN5180 configuration stored in the NVM");
            System.Console.WriteLine("  " + AppInfo.Name + " --read-pn-config-nvm");
            System.Console.WriteLine();

            System.Console.WriteLine("Write in the NVM the PN5180 configuration");
            System.Console.WriteLine("  " + AppInfo.Name + " --write-pn-config-nvm <XML FILE>");
            System.Console.WriteLine();

            System.Console.WriteLine("Erase the PN5180 configuration stored in the NVM");
            System.Console.WriteLine("  " + AppInfo.Name + " --erase-pn-config-nvm");
            System.Console.WriteLine();
        }

        /// <summary>
        /// Reads one page of 256 register addresses, or four pages for all, and prints each
        /// readable one as ADDR=HEX. Addresses whose read fails or returns nothing are skipped
        /// silently, so the output may have gaps.
        /// </summary>
        ExitCode Dump()
        {
            if (string.IsNullOrEmpty(mainStrParam))
            {
                mainStrParam = "config";
            }

            UInt16 addr_begin;
            UInt16 addr_end;

            // A positive number selects a whole page: 3 gives 0x0300 to 0x03FF. Zero, negatives
            // and non-numbers fall to the name table below, where an unknown name fails with
            // BadArguments.
            if (int.TryParse(mainStrParam, out var tmp_i) && (tmp_i > 0))
            {
                addr_begin = (UInt16)(tmp_i << 8);
                addr_end = (UInt16)(addr_begin | 0xFF);
            }
            else
            {
                // Matched after ToLower, so CONFIG and Cfg both select 0x200 to 0x2FF; all covers
                // the four named pages, 0x100 to 0x4FF, in one pass.
                switch (mainStrParam.ToLower())
                {
                    case "const":
                    case "consts":
                    case "constant":
                    case "constants":
                        addr_begin = 0x100;
                        addr_end = 0x1FF;
                        break;
                    case "config":
                    case "cfg":
                    case "conf":
                        addr_begin = 0x200;
                        addr_end = 0x2FF;
                        break;
                    case "template":
                    case "templates":
                    case "tpl":
                        addr_begin = 0x300;
                        addr_end = 0x3FF;
                        break;
                    case "stats":
                    case "statistic":
                    case "stat":
                    case "statistics":
                        addr_begin = 0x400;
                        addr_end = 0x4FF;
                        break;
                    case "all":
                        addr_begin = 0x100;
                        addr_end = 0x4FF;
                        break;
                    default:
                        ConsoleError("Invalid argument");
                        return ExitCode.BadArguments;
                }
            }

            // addr is an int, so a page ending at 0xFFFF, such as page 255, still terminates; a
            // UInt16 counter would wrap to 0 and never exceed the end.
            for (int addr = addr_begin; addr <= addr_end; addr++)
            {
                if (useFreeRead)
                {
                    // Both branches print the same ADDR=HEX line; only the read instruction
                    // differs.
                    if (device.Control.ReadFreeRegister((UInt16)addr, out var res)
                        && (res != null) && (res.Length > 0))
                    {
                        System.Console.WriteLine("{0:X04}={1}", addr, BinConvert.ToHex(res));
                    }
                }
                else
                {
                    if (device.Control.ReadRegister((UInt16)addr, out var res)
                        && (res != null) && (res.Length > 0))
                    {
                        System.Console.WriteLine("{0:X04}={1}", addr, BinConvert.ToHex(res));
                    }
                }
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Reads the input strictly as CFG through LoadFromFileCFG, whatever fileType says, wraps
        /// it in JSONConfig and saves to outputFileName. A save failure is reported as
        /// FileNotFound.
        /// </summary>
        ExitCode ConvertFile()
        {
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = string.Format("File {0} not found", inputFileName);
                return ExitCode.FileNotFound;
            }

            // A null result covers unreadable or invalid content and maps to FileInvalid.
            ConfigData data = ConfigData.LoadFromFileCFG(inputFileName);
            if (data == null)
            {
                ErrorMessage = string.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.FileInvalid;
            }

            var json = JSONConfig.Create(data);

            if (!json.SaveToFile(outputFileName))
            {
                System.Console.WriteLine("Failed to write the output file");
                return ExitCode.FileNotFound;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Loads a JSON config, turns protection on and saves the result to outputFileName.
        /// </summary>
        ExitCode ProtectFile()
        {
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = string.Format("File {0} not found", inputFileName);
                return ExitCode.FileNotFound;
            }

            JSONConfig data = JSONConfig.CreateFromFile(inputFileName);
            if (data == null)
            {
                ErrorMessage = string.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.FileInvalid;
            }

            // An input that is already protected returns NotAllowedToRun without writing any
            // output.
            if (data.IsProtected)
            {
                System.Console.WriteLine("The input file is already protected");
                return ExitCode.NotAllowedToRun;
            }

            if (!data.SetProtect(true))
            {
                System.Console.WriteLine("Failed to enable the protection");
                return ExitCode.UnknownError;
            }

            if (!data.SaveToFile(outputFileName))
            {
                System.Console.WriteLine("Failed to write the output file");
                return ExitCode.FileNotFound;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Mirror of ProtectFile: the input must be protected, and protection is turned off before
        /// saving; an unprotected input returns NotAllowedToRun.
        /// </summary>
        ExitCode UnprotectFile()
        {
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = string.Format("File {0} not found", inputFileName);
                return ExitCode.FileNotFound;
            }

            JSONConfig data = JSONConfig.CreateFromFile(inputFileName);
            if (data == null)
            {
                ErrorMessage = string.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.FileInvalid;
            }

            if (!data.IsProtected)
            {
                System.Console.WriteLine("The input file is not protected");
                return ExitCode.NotAllowedToRun;
            }

            if (!data.SetProtect(false))
            {
                System.Console.WriteLine("Failed to disable the protection");
                return ExitCode.UnknownError;
            }

            if (!data.SaveToFile(outputFileName))
            {
                System.Console.WriteLine("Failed to write the output file");
                return ExitCode.FileNotFound;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Parses ADDRESS=VALUE, both in hex unless textMode: "0201=0A0B" writes bytes 0A 0B to
        /// 0x0201. A value that itself contains '=' splits into three parts and is rejected. Parse
        /// exceptions from either side become BadArguments before the device is touched.
        /// </summary>
        ExitCode SetRegister()
        {
            string[] sub = mainStrParam.Split(new char[] { '=' });
            if (sub.Length != 2)
            {
                ConsoleError("Invalid argument");
                return ExitCode.BadArguments;
            }

            ushort address;
            byte[] value;

            try
            {
                address = BinConvert.HexToWord(sub[0]);

                if (textMode)
                {
                    // In textMode the whole right-hand side, spaces included, becomes the value
                    // bytes through StrUtils.ToBytes.
                    value = StrUtils.ToBytes(sub[1]);
                }
                else
                {
                    value = BinConvert.HexToBytes(sub[1]);
                }
            }
            catch
            {
                ConsoleError("Invalid argument");
                return ExitCode.BadArguments;
            }

            logger.info("Writing {0:X04}={1}", address, BinConvert.ToHex(value));

            if (!device.Control.WriteRegister(address, value))
            {
                base.ConsoleError("Failed");
                return ExitCode.DeviceExchangeFailed;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Parses the hex address, reads it with the instruction chosen by useFreeRead, and prints
        /// ADDR=VALUE with a four-digit address and the value as text in textMode, hex otherwise.
        /// </summary>
        ExitCode GetRegister()
        {
            ushort address;

            try
            {
                address = BinConvert.HexToWord(mainStrParam);
            }
            catch
            {
                ConsoleError("Invalid argument");
                return ExitCode.BadArguments;
            }

            logger.info("Reading {0:X04}", address);
            byte[] value = null;

            if (useFreeRead)
            {
                if (!device.Control.ReadFreeRegister(address, out value))
                {
                    ConsoleError("Failed");
                    return ExitCode.DeviceExchangeFailed;
                }
            }
            else
            {
                if (!device.Control.ReadRegister(address, out value))
                {
                    ConsoleError("Failed");
                    return ExitCode.DeviceExchangeFailed;
                }
            }

            if (textMode)
            {
                System.Console.WriteLine("{0:X04}={1}", address, StrUtils.ToStr(value));
            }
            else
            {
                System.Console.WriteLine("{0:X04}={1}", address, BinConvert.ToHex(value));
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Sends the same three-byte command repeatedly and prints each reply in hex. A reply
        /// longer than one byte starting with 0xFF means more follows; one starting with 0x00 is
        /// printed and ends the loop. Any other reply, including a single-byte one, stops with
        /// DeviceExchangeFailed.
        /// </summary>
        ExitCode ReadPnConfigNvm()
        {
            bool done = false;

            if (!quiet)
            {
                System.Console.WriteLine("Reading PN config from the NVM");
            }

            DirectDevice.CLA cla = DirectDevice.CLA.BROADCAST;
            byte[] command = new byte[] { 0x89, 0x01, 0x00 };

            while (!done)
            {
                byte[] res;

                // A failed exchange returns at once; replies already printed stay on the console.
                if (!device.Exchange(cla, command, out res))
                {
                    return ExitCode.DeviceExchangeFailed;
                }

                if (res.Length > 1 && (res[0] == 0xFF || res[0] == 0x00))
                {
                    ConsoleColor(System.ConsoleColor.Yellow);
                    string str = BinConvert.ToHex(res);
                    if (!quiet)
                    {
                        System.Console.WriteLine("       {0}", str);
                    }
                    ConsoleColor();
                }
                else
                {
                    logger.error("Error while communicating with device");
                    return ExitCode.DeviceExchangeFailed;
                }
                // res has at least two bytes here, since shorter replies returned above.
                if (res[0] == 0x00)
                {
                    done = true;
                }
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Turns an XML description into one command buffer, then sends it in slices. The root
        /// element picks the layout, E2PROMmapping or EEPROM; any other root is FileContentError.
        /// Load and parse errors return BadArguments, and resetRequired becomes true only after
        /// every slice is acknowledged.
        /// </summary>
        ExitCode WritePnConfigNvm(out bool resetRequired)
        {
            PackageT package_type = MICORE_UPDATE_PACKAGE_UNKNOW;
            resetRequired = false;

            logger.debug("Reading PN config file " + inputFileName);
            XmlDocument doc = new XmlDocument();
            XmlNode root;
            List<byte> data;
            List<byte> protocols;
            List<byte> command;

            try
            {
                doc.Load(inputFileName);
            }
            catch (Exception ex)
            {
                logger.error("Could not read file " + inputFileName + ", error: " + ex.Message);
                return ExitCode.BadArguments;
            }

            // SelectSingleNode on the document matches only a root element with exactly this name.
            root = doc.SelectSingleNode("E2PROMmapping");
            if (root != null)
            {
                Logger.Info("This is a PN5180 configuration file");
                package_type = MICORE_UPDATE_PACKAGE_PN5180;
            }
            else
            {
                root = doc.SelectSingleNode("EEPROM");
                if (root != null)
                {
                    Logger.Info("This is a PN5190 configuration file");
                    package_type = MICORE_UPDATE_PACKAGE_PN5190;
                }
            }
            
            if (package_type == MICORE_UPDATE_PACKAGE_UNKNOW)
            {
                logger.error("This is not a compliant XML file!");
                return ExitCode.FileContentError;
            }

            data = new List<byte>();
            protocols = new List<byte>();
            command = new List<byte>();

            if (root.HasChildNodes)
            {
                try
                {
                    // A region, protocol or register node lacking an expected attribute makes
                    // GetNamedItem return null, and the .Value access throws into the catch below,
                    // ending with BadArguments; nodes without attributes, such as comments, fail
                    // the same way.
                    for (XmlNode childNode = root.FirstChild; childNode != null; childNode = childNode.NextSibling)
                    {
                        // In the E2PROMmapping layout the attribute names start in lower case; the
                        // EEPROM branch below has the same structure with capitalised names.
                        if(package_type == MICORE_UPDATE_PACKAGE_PN5180)
                        {
                            String childType = childNode.Attributes.GetNamedItem("regionType").Value;
                            String childAccess = childNode.Attributes.GetNamedItem("regionAccess").Value;

                            // Only DATA regions marked RW contribute to data; each child adds one
                            // byte from its dataValue, in document order. Regions of any other
                            // type than PROTOCOL are ignored.
                            if (childType == "DATA" && childAccess == "RW")
                            {
                                if (childNode.HasChildNodes)
                                {
                                    foreach (XmlNode dataNode in childNode.ChildNodes)
                                    {
                                        data.Add(getByteFromFormattedHex(dataNode.Attributes.GetNamedItem("dataValue").Value));
                                    }
                                }
                            }
                            else
                            {
                                // Each protocol adds its index byte, a byte holding its register
                                // count, then per register one address byte followed by the value
                                // bytes as written: protocol 0x01 with one register 0x10 = 0x0A0B
                                // adds 01 01 10 0A 0B.
                                if (childType == "PROTOCOL" && childNode.HasChildNodes)
                                {
                                    foreach (XmlNode protocolNode in childNode.ChildNodes)
                                    {
                                        byte protocolIndex = getByteFromFormattedHex(protocolNode.Attributes.GetNamedItem("protocolIndex").Value);
                                        byte numbercount = (byte)protocolNode.ChildNodes.Count;
                                        logger.debug(string.Format("{0} ({1} children) :", protocolNode.Attributes.GetNamedItem("protocolIndex").Value, numbercount));
                                        protocols.Add(protocolIndex);
                                        protocols.Add(numbercount);

                                        if (childNode.HasChildNodes)
                                        {
                                            foreach (XmlNode registerNode in protocolNode.ChildNodes)
                                            {
                                                byte registerIndex = getByteFromFormattedHex(registerNode.Attributes.GetNamedItem("registerLogicalAddress").Value);
                                                byte[] regValue = getBytesFromFormattedHex(registerNode.Attributes.GetNamedItem("registerValue").Value);

                                                logger.debug(registerNode.Attributes.GetNamedItem("registerLogicalAddress").Value + "=" + registerNode.Attributes.GetNamedItem("registerValue").Value);
                                                protocols.Add(registerIndex);
                                                protocols.AddRange(regValue);
                                            }
                                        }
                                        else
                                        {
                                            logger.debug("No children");
                                        }
                                    }
                                }
                            }
                        }
                        else if (package_type == MICORE_UPDATE_PACKAGE_PN5190)
                        {
                            String childType = childNode.Attributes.GetNamedItem("RegionType").Value;
                            String childAccess = childNode.Attributes.GetNamedItem("RegionAccess").Value;

                            // Each entry adds a two-byte offset, a two-byte big-endian length and
                            // the value bytes reversed: Offset 0x10 with Value 0x1234 adds 00 10
                            // 00 02 34 12. A one-byte offset is widened with a leading 0x00.
                            if (childType == "DATA" && childAccess == "RW")
                            {
                                if (childNode.HasChildNodes)
                                {
                                    foreach (XmlNode dataNode in childNode.ChildNodes)
                                    {
                                        byte[] beginOffset = getBytesFromFormattedHex(dataNode.Attributes.GetNamedItem("Offset").Value);
                                        byte[] value = getBytesFromFormattedHex(dataNode.Attributes.GetNamedItem("Value").Value);

                                        if (beginOffset.Length == 2)
                                        {
                                            data.Add(beginOffset[0]);
                                            data.Add(beginOffset[1]);
                                        }
                                        else
                                        {
                                            data.Add(0x00);
                                            data.Add(beginOffset[0]);
                                        }

                                        data.Add((byte)((value.Length >> 8) & 0xFF));
                                        data.Add((byte)((value.Length >> 0) & 0xFF));

                                        foreach (byte bValue in value.Reverse()) {
                                            data.Add(bValue);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (childType == "PROTOCOL" && childNode.HasChildNodes)
                                {
                                    foreach (XmlNode protocolNode in childNode.ChildNodes)
                                    {
                                        byte protocolIndex = getByteFromFormattedHex(protocolNode.Attributes.GetNamedItem("ProtocolIndex").Value);
                                        byte numbercount = (byte)protocolNode.ChildNodes.Count;
                                        logger.debug(string.Format("{0} ({1} children) :", protocolNode.Attributes.GetNamedItem("ProtocolIndex").Value, numbercount));
                                        protocols.Add(protocolIndex);
                                        protocols.Add(numbercount);

                                        if (childNode.HasChildNodes)
                                        {
                                            foreach (XmlNode registerNode in protocolNode.ChildNodes)
                                            {
                                                byte registerIndex = getByteFromFormattedHex(registerNode.Attributes.GetNamedItem("RegisterLogicalAddress").Value);
                                                byte[] regValue = getBytesFromFormattedHex(registerNode.Attributes.GetNamedItem("RegisterValue").Value);

                                                logger.debug(registerNode.Attributes.GetNamedItem("RegisterLogicalAddress").Value + "=" + registerNode.Attributes.GetNamedItem("RegisterValue").Value);
                                                protocols.Add(registerIndex);
                                                // Register values here are stored with their bytes
                                                // reversed, unlike the E2PROMmapping branch, which
                                                // keeps text order.
                                                foreach (byte bValue in regValue.Reverse())
                                                {
                                                    protocols.Add(bValue);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            logger.debug("No children");
                                        }
                                    }
                                }
                            }
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    logger.error("Error while parsing file: " + ex.Message);
                    return ExitCode.BadArguments;
                }

                // The E2PROMmapping data block is padded with zeros to exactly 0xE1 bytes; a block
                // already that long or longer is left as it is. EEPROM data instead ends with the
                // FF FF marker.
                if (package_type == MICORE_UPDATE_PACKAGE_PN5180)
                {
                    if (data.Count() < 0xE1)
                    {
                        while (data.Count() != 0xE1)
                        {
                            data.Add(0x00);
                        }
                    }
                }
                else
                {
                    // Only signal the end of the segment
                    data.Add(0xFF); 
                    data.Add(0xFF);
                }

                // Both layouts close the protocol block with FF FF, so it is never empty.
                protocols.Add(0xFF);
                protocols.Add(0xFF);

                // Header: 0xC0, the package type, then the current month, day, hour and minute as
                // one byte each.
                command.Add(0xC0);
                command.Add(package_type);
                command.Add((byte)DateTime.Now.Month);
                command.Add((byte)DateTime.Now.Day);
                command.Add((byte)DateTime.Now.Hour);
                command.Add((byte)DateTime.Now.Minute);

                // The extra 4 counts the two 16-bit length fields in front of data and protocols.
                // Example: 0xE1 data bytes and only the FF FF protocol marker give 225 + 2 + 4 =
                // 231.
                uint dataLength = (uint)(data.Count() + protocols.Count() + 4);

                // Resulting layout: 6 header bytes, a 4-byte total length, then each block
                // preceded by its 16-bit count; byte order is whatever BinUtils produces.
                command.AddRange(BinUtils.FromDword(dataLength));
                command.AddRange(BinUtils.FromWord((ushort)data.Count()));
                command.AddRange(data);
                command.AddRange(BinUtils.FromWord((ushort)protocols.Count()));
                command.AddRange(protocols);
            }

            // With any child under the root the buffer is far longer than 10 bytes, so this branch
            // fails only for a root element with no children, which leaves command empty.
            if (command.Count() > 10)
            {
                if(!quiet)
                {
                    System.Console.WriteLine("Writing PN config to NVM");
                }

                DirectDevice.CLA cla = DirectDevice.CLA.BROADCAST;

                // The buffer is consumed in slices of at most 4096 bytes, each sent after the
                // three-byte prefix 89 01 01: 10000 bytes go out as 4096, 4096 and 1808. A final
                // slice of exactly 4096 empties the list through the first branch.
                while (command.Count() > 0)
                {
                    List<byte> header;
                    byte[] command2;
                    byte[] command3;

                    int maxLen = 4096;
                    if (command.Count() >= maxLen)
                    {
                        command2 = new byte[maxLen];
                        command.CopyTo(0, command2, 0, maxLen);

                        command3 = new byte[command.Count() - maxLen];
                        command.CopyTo(maxLen, command3, 0, command.Count() - maxLen);
                        command = new List<byte>();
                        command.AddRange(command3);
                    }
                    else
                    {
                        command2 = new byte[command.Count()];
                        command.CopyTo(0, command2, 0, command.Count());
                        command = new List<byte>();
                    }

                    header = new List<byte>();
                    header.AddRange(new byte[] { 0x89, 0x01, 0x01 });
                    header.AddRange(command2);

                    byte[] res;

                    // An exchange failure leaves the remaining slices unsent.
                    if (!device.Exchange(cla, header.ToArray(), out res))
                    {
                        return ExitCode.DeviceExchangeFailed;
                    }

                    // Each slice must be answered by exactly one byte, 0xFF or 0x00; anything else
                    // aborts with earlier slices already sent and resetRequired still false.
                    if (res.Length == 1 && (res[0] == 0xFF || res[0] == 0x00))
                    {
                        ConsoleColor(System.ConsoleColor.Yellow);
                        string str = StrUtils.ToStr_UTF8(res, 1);
                        if (!quiet)
                        {
                            System.Console.WriteLine("       {0}", str);
                        }
                        ConsoleColor();
                    }
                    else
                    {
                        logger.error("Error while communicating with device");
                        return ExitCode.DeviceExchangeFailed;
                    }
                }
                resetRequired = true;
            }
            else
            {
                logger.error("Result array is too short");
                return ExitCode.BadArguments;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Sends one three-byte command and accepts only a single-byte 0x00 reply; success requests
        /// a reset.
        /// </summary>
        ExitCode ErasePnConfigNvm(out bool resetRequired)
        {
            resetRequired = false;

            if (!quiet)
            {
                System.Console.WriteLine("Erasing PN config from NVM");
            }

            DirectDevice.CLA cla = DirectDevice.CLA.BROADCAST;
            byte[] command = new byte[] { 0x89, 0x01, 0x02 };

            if (!device.Exchange(cla, command, out byte[] res))
            {
                return ExitCode.DeviceExchangeFailed;
            }
            if (res.Length == 1 && res[0] == 0x00)
            {
                ConsoleColor(System.ConsoleColor.Yellow);
                string str = StrUtils.ToStr_UTF8(res, 1);
                if (!quiet)
                {
                    System.Console.WriteLine("       {0}", str);
                }
                ConsoleColor();
            }
            else
            {
                logger.error("Error while communicating with device");
                return ExitCode.DeviceExchangeFailed;
            }

            resetRequired = true;

            return ExitCode.Success;

        }

        /// <summary>
        /// Sends the one-byte 0x83 command. The reply must start with 0x00; an empty reply or any
        /// other first byte fails. Bytes after the status, if any, are printed as UTF-8 text.
        /// </summary>
        ExitCode RestoreDefaultConfig(out bool resetRequired)
        {
            resetRequired = false;

            if (!quiet)
            {
                System.Console.WriteLine("Loading default config");
            }

            DirectDevice.CLA cla = DirectDevice.CLA.BROADCAST;
            byte[] command = new byte[] { 0x83 };

            if (!device.Exchange(cla, command, out byte[] res))
            {
                return ExitCode.DeviceExchangeFailed;
            }

            if (res.Length < 1 || res[0] != 0x00)
            {
                logger.error("Error while communicating with device");
                return ExitCode.DeviceExchangeFailed;
            }

            if (res.Length > 1 && res[0] == 0x00)
            {
                ConsoleColor(System.ConsoleColor.Yellow);
                string str = StrUtils.ToStr_UTF8(res, 1);
                if (!quiet)
                {
                    System.Console.WriteLine("       {0}", str);
                }
                ConsoleColor();
            }

            resetRequired = true;

            return ExitCode.Success;
        }

        /// <summary>
        /// Applies a CFG or JSON config in a fixed order: optional defaults, symmetric keys, RSA
        /// keys, ECC keys, PKI certificates, then registers. The first failure returns at once with
        /// earlier writes left on the device, and resetRequired reflects what was written before
        /// that point.
        /// </summary>
        ExitCode WriteConfigFromFile(bool noLoadDefaults, out bool resetRequired)
        {
            resetRequired = false;

            logger.debug("Reading config file {0}", inputFileName);

            if (!File.Exists(inputFileName))
            {
                ErrorMessage = string.Format("File {0} not found", inputFileName);
                return ExitCode.FileNotFound;
            }
            
            ConfigData data = ConfigData.LoadFromFile(inputFileName, fileType);
            if (data == null)
            {
                ErrorMessage = string.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.FileInvalid;
            }

            // Defaults are loaded unless the caller or the file itself opts out; either flag skips
            // them. The reply's status byte does not stop the write here, and only the text after
            // a 0x00 status is printed.
            if (!noLoadDefaults && !data.NoLoadDefaults)
            {
                if (!quiet)
                {
                    System.Console.WriteLine("Loading default config");
                }

                DirectDevice.CLA cla = DirectDevice.CLA.BROADCAST;
                byte[] command = new byte[] { 0x83 };

                if (!device.Exchange(cla, command, out byte[] res))
                {
                    return ExitCode.DeviceExchangeFailed;
                }

                if (res.Length > 1 && res[0] == 0x00)
                {
                    ConsoleColor(System.ConsoleColor.Yellow);
                    string str = StrUtils.ToStr_UTF8(res, 1);
                    if (!quiet)
                    {
                        System.Console.WriteLine("       {0}", str);
                    }
                    ConsoleColor();
                }

                resetRequired = true;
            }

            // An empty dictionary skips its whole stage, progress message included.
            Dictionary<byte, byte[]> samAvEntries = data.GetSamAvEntries();
            if (samAvEntries.Count > 0)
            {
                if (!quiet)
                {
                    System.Console.WriteLine("Writing symmetric keys in the SAM AV...");
                }
                foreach (var kvp in samAvEntries)
                {
                    // Key numbers from 0x80 up are refused; keys earlier in the dictionary have
                    // already been stored by then.
                    if (kvp.Key >= 0x80)
                    {
                        System.Console.WriteLine("Forbidden SAM AV key number {0:X02}", kvp.Key);
                        return ExitCode.DeviceExchangeFailed;
                    }
                    if (!device.SamAv.SetKeyEntry(kvp.Key, kvp.Value, true))
                    {
                        System.Console.WriteLine("Failed to write SAM AV key {0:X02}", kvp.Key);
                        return ExitCode.DeviceExchangeFailed;
                    }
                    resetRequired = true;
                }
            }

            Dictionary<byte, byte[]> samAvRsaEntries = data.GetSamAvRsaEntries();
            if (samAvRsaEntries.Count > 0)
            {
                if (!quiet)
                {
                    System.Console.WriteLine("Writing RSA keys in the SAM AV...");
                }

                foreach (var kvp in samAvRsaEntries)
                {
                    // Only RSA slots 0 to 3 are accepted.
                    if (kvp.Key >= 4)
                    {
                        System.Console.WriteLine("Forbidden SAM AV RSA key number {0:X02}", kvp.Key);
                        return ExitCode.DeviceExchangeFailed;
                    }

                    if (!device.SamAv.PkiSetPrivateKey(kvp.Key, kvp.Value))
                    {
                        System.Console.WriteLine("Failed to write SAM AV RSA key {0:X02}", kvp.Key);
                        return ExitCode.DeviceExchangeFailed;
                    }
                    resetRequired = true;
                }
            }

            Dictionary<byte, byte[]> atEccEntries = data.GetAtEccEntries();
            if (atEccEntries.Count > 0)
            {
                if (!quiet)
                {
                    System.Console.WriteLine("Writing ECC keys in the ATECC...");
                }

                foreach (var kvp in atEccEntries)
                {
                    // Only ECC slots 0 to 13 are accepted; an out-of-range slot is reported as
                    // FileDataError, unlike the DeviceExchangeFailed used by the key checks above.
                    if (kvp.Key >= 14)
                    {
                        System.Console.WriteLine("Forbidden ATECC key number {0:X02}", kvp.Key);
                        return ExitCode.FileDataError;
                    }

                    if (!device.AtCrypto.SetEccPrivateKey(kvp.Key, kvp.Value, true))
                    {
                        System.Console.WriteLine("Failed to write ATECC key {0:X02}", kvp.Key);
                        return ExitCode.DeviceExchangeFailed;
                    }
                    resetRequired = true;
                }
            }

            Dictionary<byte, byte[]> pkiCertificatesEntries = data.GetPkiCertificatesEntries();
            if (pkiCertificatesEntries.Count > 0)
            {
                if (!quiet)
                {
                    System.Console.WriteLine("Writing PKI certificates...");
                }

                foreach (var kvp in pkiCertificatesEntries)
                {
                    if (!device.Control.WritePkiCertificate(kvp.Key, kvp.Value))
                    {
                        System.Console.WriteLine("Failed to write PKI certificate {0:X02}", kvp.Key);
                        return ExitCode.DeviceExchangeFailed;
                    }
                    resetRequired = true;
                }
            }

            // Registers are written last, keyed by 16-bit address, through the same WriteRegister
            // call that SetRegister uses.
            Dictionary<ushort, byte[]> registers2 = data.GetRegisters2();
            if (registers2.Count > 0)
            {
                if (!quiet)
                {
                    System.Console.WriteLine("Writing configuration...");
                }

                foreach (var kvp in registers2)
                {
                    if (!device.Control.WriteRegister(kvp.Key, kvp.Value))
                    {
                        System.Console.WriteLine("Failed to write register {0:X04}", kvp.Key);
                        return ExitCode.DeviceExchangeFailed;
                    }
                    resetRequired = true;
                }
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Downloads to a temp file, points inputFileName at it, runs WriteConfigFromFile and
        /// deletes both temp paths; keepCurrentConfig is passed on as noLoadDefaults.
        /// </summary>
        ExitCode WriteConfigFromURL(bool keepCurrentConfig, out bool resetRequired)
        {
            resetRequired = false;

            if (!quiet)
            {
                System.Console.WriteLine("Downloading remote config");
            }

            // GetTempFileName creates an empty file; the download goes to a second path built from
            // it plus the URL's last segment with query and fragment removed, so a URL ending in
            // reader.json?v=2 yields a .json extension.
            string tempBaseName = Path.GetTempFileName();
            string tempFileName = tempBaseName + "-" + Path.GetFileName(inputFileName.Split('?', '#')[0]);
            logger.trace("Downloading from URL {0}", inputFileName);
            logger.trace("Downloading to temp file {0}", tempFileName);

            var client = new RestClient();
            if (!client.DownloadTextFile(inputFileName, tempFileName))
            {
                // On download failure only the base file from GetTempFileName is deleted.
                File.Delete(tempBaseName);
                ErrorMessage = string.Format("Failed to download from {0}", inputFileName);
                return ExitCode.FileNotFound;
            }

            // Replacing the field makes WriteConfigFromFile read the downloaded copy instead of
            // the URL.
            inputFileName = tempFileName;

            string ext = Path.GetExtension(inputFileName);
            // When the URL has no file name the temp path ends in something like tmp3A.tmp-, whose
            // extension .tmp- starts with .tmp, so the file is read as JSON and any --file-type
            // given is overridden.
            if (string.IsNullOrEmpty(ext) || ext.ToLower().StartsWith(".tmp") || ext.ToLower().StartsWith("tmp"))
            {
                fileType = "JSON";
            }

            var res = WriteConfigFromFile(keepCurrentConfig, out resetRequired);

            // Cleanup runs whatever WriteConfigFromFile returned.
            File.Delete(tempFileName);
            File.Delete(tempBaseName);

            return res;
        }

        /// <summary>
        /// Callback for NetworkDirect during auto-configuration; prints the serial number and
        /// ConfigId of each device found.
        /// </summary>
        void OnDeviceFound(DirectDevice device)
        {
            System.Console.WriteLine("Device {0}: ConfigId is {1}", device.Descriptor.SerialNumber, device.Descriptor.ConfigId);
        }

        /// <summary>
        /// Callback for a device that NetworkDirect no longer sees.
        /// </summary>
        void OnDeviceLost(DirectDevice device)
        {
            System.Console.WriteLine("Lost a device");
        }

        /// <summary>
        /// Loads the config, installs the found and lost callbacks, enables auto-configuration with
        /// the data and runs one lookup, then prints how many devices were seen and configured. It
        /// returns Success once the file loads, whatever those counts are.
        /// </summary>
        ExitCode AutoConfigFromFile(bool noLoadDefaults)
        {
            logger.debug("Reading config file {0}", inputFileName);

            if (!File.Exists(inputFileName))
            {
                ErrorMessage = string.Format("File {0} not found", inputFileName);
                return ExitCode.FileNotFound;
            }
            
            ConfigData data = ConfigData.LoadFromFile(inputFileName, fileType);
            if (data == null)
            {
                ErrorMessage = string.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.FileInvalid;
            }

            // Callbacks and config are installed before OneLookup runs the lookup.
            NetworkDirect.OnDeviceFound = new DirectDevice.DeviceFoundCallback(OnDeviceFound);
            NetworkDirect.OnDeviceLost = new DirectDevice.DeviceLostCallback(OnDeviceLost);
            NetworkDirect.EnableAutoConfig(data);
            System.Console.WriteLine("Running Auto-conf...");

            // res carries the Found and Configured counts for this single lookup.
            var res = NetworkDirect.OneLookup();
            System.Console.WriteLine("Done, {0} device(s) seen, {1} device(s) configured", res.Found, res.Configured);

            return ExitCode.Success;
        }
    }
}
