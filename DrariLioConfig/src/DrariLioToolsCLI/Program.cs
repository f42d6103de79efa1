/*
 * Implements a command-line tool that turns options into one chosen action plus flags, runs that
 * action on local config files or on a connected device, and can reset the device afterwards.
 * OnParseArg fills the private fields for each option. AfterParseArgs settles the action. main
 * then dispatches on action, and each device-writing action reports through an out flag whether a
 * reset is needed. Config files are loaded as ConfigData, and their keys, certificates and
 * registers are pushed through device members. XML NVM images are assembled byte by byte and sent
 * in chunks with device.Exchange.
 */
#region

using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Network;
using VeldaNix.DrariLio.Config;
using VeldaNix.LibCs.Windows;
using System.Net.Sockets;
using System.Xml;
using System.Linq;

#endregion

namespace DrariLioToolsCLI
{
    /// <summary>
    /// Each parsed option lands in one of the fields below, which main and the action methods then
    /// read.
    /// </summary>
    internal class Program : DrariLioToolCLI
    {
        /// <summary>
        /// One action runs per invocation. Unknown means no action option was given, which is
        /// accepted only together with --reset.
        /// </summary>
        private enum Action
        {
            Unknown,
            ConvertFile,
            ProtectFile,
            UnprotectFile,
            LoadDefaults,
            WriteFile,
            WriteUrl,
            AutoConfFile,
            GetRegister,
            SetRegister,
            ReadPnConfigNvm,
            WritePnConfigNvm,
            ErasePnConfigNvm,
            Dump,
        };

        /// <summary>
        /// Each action-setting case in OnParseArg overwrites this, so the last action option on the
        /// command line wins.
        /// </summary>
        private Action action;
        /// <summary>
        /// Set by -t/--text. SetRegister then converts the value string to bytes, and GetRegister
        /// prints the read bytes as a string instead of hex.
        /// </summary>
        private bool textMode;
        /// <summary>
        /// From --file-type and passed to ConfigData.LoadFromFile. WriteConfigFromURL replaces it
        /// with JSON when the downloaded name has no usable extension.
        /// </summary>
        private string fileType;
        /// <summary>
        /// Makes GetRegister and Dump call ReadFreeRegister instead of ReadRegister.
        /// </summary>
        private bool useFreeRead;
        /// <summary>
        /// Set by -k and its long aliases. When true, WriteConfigFromFile skips the 0x83 exchange
        /// that otherwise runs before writing.
        /// </summary>
        private bool keepCurrentConfig;
        /// <summary>
        /// Set by -N or -a. It cancels the reset an action requests, but not one asked for with
        /// --reset.
        /// </summary>
        private bool dontResetDevice;
        /// <summary>
        /// Set by --reset. main then resets whatever the action result, and the tool may run with
        /// no action at all.
        /// </summary>
        private bool forceResetDevice;
        /// <summary>
        /// Chooses between the continuous lookup loop and a single lookup in AutoConfigFromFile.
        /// </summary>
        private bool loopUntilUserExit;
        /// <summary>
        /// Path from --file, --autoconf, --protect, --unprotect, --cfg-to-json or
        /// --write-pn-config-nvm, or a URL for --url. WriteConfigFromURL later overwrites it with
        /// the local temp path.
        /// </summary>
        private string inputFileName;
        /// <summary>
        /// Destination path used by ConvertFile, ProtectFile and UnprotectFile.
        /// </summary>
        private string outputFileName;
        /// <summary>
        /// Raw argument of --read, --write or --dump, parsed later by the matching method.
        /// </summary>
        private string mainStrParam;

        /// <summary>
        /// Chip-set codes written as the second header byte of the image built by WritePnConfigNvm.
        /// UNKNOW marks an XML root that matches neither layout.
        /// </summary>
        public const byte MICORE_UPDATE_PACKAGE_UNKNOW = 0;
        public const byte MICORE_UPDATE_PACKAGE_PN5180 = 0x51;
        public const byte MICORE_UPDATE_PACKAGE_PN5190 = 0x52;

        #region Main

        /// <summary>
        /// Enables ImplementsAuthentication before any parsing, then hands control to the instance
        /// main, whose return value becomes the process exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            Program program = new Program();
            program.ImplementsAuthentication = true;
            return program.main(args);
        }

        /// <summary>
        /// If StartupCommon reports failure, rc as it left it goes straight to CleanupCommon and no
        /// action runs. Otherwise exactly one action runs, an optional reset follows, and
        /// CleanupCommon turns rc into the exit code.
        /// </summary>
        private int main(string[] args)
        {
            ExitCode rc = ExitCode.SUCCESS;

            if (!StartupCommon(ref rc, args, null))
                return CleanupCommon(rc);

            // Only actions that change device state fill this out flag. For the others it stays
            // false, so only --reset can trigger a reset.
            bool mustReset = false;

            switch (action)
            {
                case Action.ConvertFile:
                    rc = ConvertFile();
                    break;

                case Action.ProtectFile:
                    rc = ProtectFile();
                    break;

                case Action.UnprotectFile:
                    rc = UnprotectFile();
                    break;

                case Action.LoadDefaults:
                    rc = RestoreDefaultConfig(out mustReset);
                    break;

                case Action.WriteFile:
                    rc = WriteConfigFromFile(keepCurrentConfig, out mustReset);
                    break;

                case Action.WriteUrl:
                    rc = WriteConfigFromURL(keepCurrentConfig, out mustReset);
                    break;

                case Action.AutoConfFile:
                    rc = AutoConfigFromFile(keepCurrentConfig, loopUntilUserExit);
                    break;

                case Action.GetRegister:
                    rc = GetRegister();
                    break;

                case Action.SetRegister:
                    rc = SetRegister();
                    break;

                case Action.ReadPnConfigNvm:
                    rc = ReadPnConfigNvm();
                    break;

                case Action.WritePnConfigNvm:
                    rc = WritePnConfigNvm(out mustReset);
                    break;

                case Action.ErasePnConfigNvm:
                    rc = ErasePnConfigNvm(out mustReset);
                    break;

                case Action.Dump:
                    rc = Dump();
                    break;

                default:
                    // Reached only for Unknown, since every other enum value has its own case. A
                    // bare --reset is a valid invocation that ends up doing just the reset below.
                    if (action == Action.Unknown && forceResetDevice)
                        rc = ExitCode.SUCCESS;
                    else
                    {
                        Console.WriteLine("Invalid action");
                        rc = ExitCode.ARGS;
                    }
                    break;
            }

            // The reset does not depend on rc: a write that stopped half-way may already have set
            // mustReset. --reset wins over --no-reset, while --no-reset cancels only the reset an
            // action requested.
            if (forceResetDevice || (mustReset && !dontResetDevice))
            {
                // Console logging is muted around Reset and any exception is swallowed, so a
                // failing reset neither prints nor changes rc. Because the catch is empty,
                // execution always reaches the line that restores the old level.
                VeldaNix.LibCs.Logger.Level oldLevel = Logger.ConsoleLevel;
                Logger.ConsoleLevel = VeldaNix.LibCs.Logger.Level.None;
                try
                {
                    device.Control.Reset();
                }
                catch
                {
                }
                Logger.ConsoleLevel = oldLevel;
            }

            return CleanupCommon(rc);
        }


        #endregion Main

        /// <summary>
        /// Drops the first two characters, the 0x prefix of the XML attributes, before hex parsing.
        /// For example "0x1A" becomes "1A" and gives 0x1A.
        /// </summary>
        private byte getByteFromFormattedHex(string hex)
        {
            hex = hex.Substring(2, hex.Length - 2);
            return BinConvert.HexToByte(hex);
        }
        /// <summary>
        /// Strips the same prefix, then puts a leading 0 in front of an odd number of digits so
        /// they pair into bytes. For example "0x123" becomes "0123" and gives the two bytes 0x01
        /// and 0x23.
        /// </summary>
        private byte[] getBytesFromFormattedHex(string hex)
        {
            hex = hex.Substring(2, hex.Length - 2);
            if (hex.Length % 2 != 0)
                hex = '0' + hex;
            return BinConvert.HexToBytes(hex);
        }

        /// <summary>
        /// Called per option, with c as the short letter or the 0x200+ code of a long-only option;
        /// returning false rejects it. Action cases overwrite action and sometimes inputFileName,
        /// while flag cases only set their own field.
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

                // Auto-configuration, like the file-only actions below, clears flagRequireDevice;
                // the methods that run these actions never use device.
                case 'Z':
                    action = Action.AutoConfFile;
                    inputFileName = arg;
                    flagRequireDevice = false;
                    break;

                case 0x200:
                    action = Action.ConvertFile;
                    inputFileName = arg;
                    flagRequireDevice = false;
                    break;

                case 0x201:
                    action = Action.ProtectFile;
                    inputFileName = arg;
                    flagRequireDevice = false;
                    break;

                case 0x202:
                    action = Action.UnprotectFile;
                    inputFileName = arg;
                    flagRequireDevice = false;
                    break;

                // --pass supplies the password as text and --pass-gui asks through a window.
                // Whichever comes later replaces the other's interaction.
                case 0x203:
                    Interactions.ConfigPasswordInteraction = new QuietPasswordInteraction(arg);
                    break;

                case 0x204:
                    Interactions.ConfigPasswordInteraction = new CPassphraseInteraction();
                    break;

                case 0x205:
                    action = Action.LoadDefaults;
                    break;

                case 0x206:
                    forceResetDevice = true;
                    break;

                case 0x207:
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

                // Both letters set the same flag; only -N has long aliases.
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

                // arg may be null when --dump is given bare. Dump then defaults to the config
                // range.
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
        /// With no action chosen, a leftover positional argument is treated as --file, so a bare
        /// file name writes that config. When flagList is set parsing succeeds regardless.
        /// Otherwise an action is required unless --reset was given.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            if ((action == Action.Unknown) && (inputFileName == null) && (optind < args.Length))
            {
                action = Action.WriteFile;
                inputFileName = args[optind];
            }

            if (flagList)
                return true;

            if (action == Action.Unknown && !forceResetDevice)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps long names to the codes OnParseArg handles. Several aliases share a code: --config
        /// acts as --file, --zeroconf as --autoconf, and --no-load-default(s) as --keep.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("url", Argument.Required, null, 'u'));
            options.Add(new LongOpt("pass", Argument.Required, null, 0x203));
            options.Add(new LongOpt("password", Argument.Required, null, 0x203));
            options.Add(new LongOpt("pass-gui", Argument.No, null, 0x204));
            options.Add(new LongOpt("password-gui", Argument.No, null, 0x204));
            options.Add(new LongOpt("output", Argument.Required, null, 'o'));
            options.Add(new LongOpt("config", Argument.Required, null, 'f'));
            options.Add(new LongOpt("read", Argument.Required, null, 'r'));
            options.Add(new LongOpt("write", Argument.Required, null, 'w'));
            options.Add(new LongOpt("autoconf", Argument.Required, null, 'Z'));
            options.Add(new LongOpt("zeroconf", Argument.Required, null, 'Z'));

            options.Add(new LongOpt("cfg-to-json", Argument.Required, null, 0x200));
            options.Add(new LongOpt("protect", Argument.Required, null, 0x201));
            options.Add(new LongOpt("unprotect", Argument.Required, null, 0x202));
            options.Add(new LongOpt("load-defaults", Argument.No, null, 0x205));

            options.Add(new LongOpt("reset", Argument.No, null, 0x206));
            options.Add(new LongOpt("file-type", Argument.Required, null, 0x207));

            options.Add(new LongOpt("text", Argument.No, null, 't'));
            options.Add(new LongOpt("keep", Argument.No, null, 'k'));
            options.Add(new LongOpt("free", Argument.No, null, 'F'));

            options.Add(new LongOpt("no-load-default", Argument.No, null, 'k'));
            options.Add(new LongOpt("no-load-defaults", Argument.No, null, 'k'));
            options.Add(new LongOpt("no-reset", Argument.No, null, 'N'));
            options.Add(new LongOpt("no-force-reset", Argument.No, null, 'N'));

            options.Add(new LongOpt("read-pn-config-nvm", Argument.No, null, 'R'));
            options.Add(new LongOpt("write-pn-config-nvm", Argument.Required, null, 'W'));
            options.Add(new LongOpt("erase-pn-config-nvm", Argument.No, null, 'E'));

            // Argument.Maybe lets --dump appear without a value, leaving arg null.
            options.Add(new LongOpt("dump", Argument.Maybe, null, 'd'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // Short options follow getopt style, where a letter followed by ':' takes a value. So
            // -f, -u, -o, -r, -w, -Z, -d and -W need one, while -t, -F, -k, -a, -N, -R and -E are
            // plain switches.
            optstring = optstring + "f:u:o:r:w:Z:d:tFkaNRW:E";
        }

        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____         ___ _     ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___|  _|_|___ ");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _| | . |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|___|_|_|_| |_|_  |");
            Console.WriteLine("      |_|           |___|                                     |___|");
        }

        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " [PARAMETERS] [[OPTIONS]]");
            Console.WriteLine();

            ConsoleTitle("Writing a configuration into the device:");
            Console.WriteLine();
            Console.WriteLine("Use a local configuration file:");
            Console.WriteLine("  " + AppInfo.Name + " --file <FILE> [OPTIONS]");
            Console.WriteLine("    <FILE> must be a valid CFG or JSON file");
            Console.WriteLine();
            Console.WriteLine("Use a remote configuration file:");
            Console.WriteLine("  " + AppInfo.Name + " --url <URL> [OPTIONS]");
            Console.WriteLine("    <URL> must target a valid CFG or JSON file");
            Console.WriteLine("    Supported schemes are http:// and https://");
            Console.WriteLine();

            ConsoleTitle("OPTIONS after --file or --url:");
            Console.WriteLine();
            Console.WriteLine("  --file-type=<CFG|JSON>  Specify the type of config file if its extension is not explicit");
            Console.WriteLine("  --pass=<PASSWORD>       Password to open the file, if it is protected");
            Console.WriteLine("  --pass-gui              Open a GUI Window to ask for password, if necessary");
            Console.WriteLine("  --no-load-defaults      Don't revert the device to its default config before writing the new config");
            Console.WriteLine("  --no-reset              Don't reset the device after writing the new config");
            Console.WriteLine();

            ConsoleTitle("Convert a configuration file from one type to the other:");
            Console.WriteLine();
            Console.WriteLine("  " + AppInfo.Name + " --cfg-to-json <INPUT FILE> --output <OUTPUT FILE>");
            Console.WriteLine();
            Console.WriteLine("  " + AppInfo.Name + " --protect <INPUT FILE> --output <OUTPUT FILE> [--pass=<PASSWORD>] [--pass-gui]");
            Console.WriteLine();
            Console.WriteLine("  " + AppInfo.Name + " --unprotect <INPUT FILE>  --output <OUTPUT FILE> [--pass=<PASSWORD>] [--pass-gui]");
            Console.WriteLine();

            ConsoleTitle("Other actions:");
            Console.WriteLine();
            Console.WriteLine("Change one configuration register:");
            Console.WriteLine("  " + AppInfo.Name + " --write <ADDRESS>=<VALUE> [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("Read-back one configuration register:");
            Console.WriteLine("  " + AppInfo.Name + " --read <ADDRESS> [OPTIONS]");
            Console.WriteLine();

            ConsoleTitle("OPTIONS after --read:");
            Console.WriteLine();
            Console.WriteLine("  --text                  Interpret the value as a string (not an hex buffer)");
            Console.WriteLine("  --use-free-read         Use the READ FREE REGISTER instruction (instead of READ REGISTER)");
            Console.WriteLine();

            ConsoleTitle("Advanced features:");
            Console.WriteLine();
            Console.WriteLine("Read the PN5180 configuration stored in the NVM");
            Console.WriteLine("  " + AppInfo.Name + " --read-pn-config-nvm");
            Console.WriteLine();
            Console.WriteLine("Write in the NVM the PN5180 configuration");
            Console.WriteLine("  " + AppInfo.Name + " --write-pn-config-nvm <XML FILE>");
            Console.WriteLine();
            Console.WriteLine("Erase the PN5180 configuration stored in the NVM");
            Console.WriteLine("  " + AppInfo.Name + " --erase-pn-config-nvm");
            Console.WriteLine();
        }

        /// <summary>
        /// Reads a block of register addresses and prints each readable one as AAAA=hex. Failed or
        /// empty reads are skipped silently, so the result is SUCCESS even when nothing is printed.
        /// </summary>
        private ExitCode Dump()
        {
            if (String.IsNullOrEmpty(mainStrParam))
                mainStrParam = "config";

            ushort start, end;
            int ivalue;

            // A positive number selects the 256-address block whose high byte it is. For example
            // "3" gives start 0x0300 and end 0x0300|0xFF = 0x03FF. Zero, negative numbers and
            // words fall through to the names below.
            if (Int32.TryParse(mainStrParam, out ivalue) && ivalue > 0)
            {
                start = (ushort)(ivalue << 8);
                end = (ushort)(start | 0xFF);
            }
            else
            {
                switch (mainStrParam.ToLower())
                {
                    case "const":
                    case "consts":
                    case "constant":
                    case "constants":
                        start = 0x100;
                        end = 0x1FF;
                        break;

                    case "config":
                    case "cfg":
                    case "conf":
                        start = 0x200;
                        end = 0x2FF;
                        break;

                    case "template":
                    case "templates":
                    case "tpl":
                        start = 0x300;
                        end = 0x3FF;
                        break;

                    case "stats":
                    case "statistic":
                    case "stat":
                    case "statistics":
                        start = 0x400;
                        end = 0x4FF;
                        break;

                    // all spans the four named blocks, 0x100 to 0x4FF, which is 1024 addresses
                    // read one at a time.
                    case "all":
                        start = 0x100;
                        end = 0x4FF;
                        break;

                    default:
                        ConsoleError("Invalid argument");
                        return ExitCode.ARGS;
                }
            }

            // address is an int so the loop can end when end is 0xFFFF (from "255"). A ushort
            // counter would wrap to 0 there and keep satisfying address <= end.
            for (int address = start; address <= end; address++)
            {
                if (useFreeRead)
                {
                    byte[] value;

                    if (!device.Control.ReadFreeRegister((ushort)address, out value))
                        continue;

                    if ((value == null) || (value.Length < 1))
                        continue;

                    Console.WriteLine("{0:X04}={1}", address, BinConvert.ToHex(value));
                }
                else
                {
                    byte[] value;

                    if (!device.Control.ReadRegister((ushort)address, out value))
                        continue;

                    if ((value == null) || (value.Length < 1))
                        continue;

                    Console.WriteLine("{0:X04}={1}", address, BinConvert.ToHex(value));
                }
            }

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Reads the input strictly as CFG through LoadFromFileCFG, so --file-type has no effect
        /// here. It then builds a JSONConfig from that data and writes it to outputFileName.
        /// </summary>
        private ExitCode ConvertFile()
        {
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = String.Format("File {0} not found", inputFileName);
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            ConfigData configData = ConfigData.LoadFromFileCFG(inputFileName);
            if (configData == null)
            {
                ErrorMessage = String.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.CONFIG_FILE_INVALID;
            }

            JSONConfig jsonConfig = JSONConfig.Create(configData);
            if (!((ConfigFile)jsonConfig).SaveToFile(outputFileName))
            {
                Console.WriteLine("Failed to write the output file");
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Loads a JSON config, refuses one that is already protected, turns protection on and
        /// writes the result only to outputFileName.
        /// </summary>
        private ExitCode ProtectFile()
        {
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = String.Format("File {0} not found", inputFileName);
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            JSONConfig jsonConfig = JSONConfig.CreateFromFile(inputFileName);
            if (jsonConfig == null)
            {
                ErrorMessage = String.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.CONFIG_FILE_INVALID;
            }

            if (jsonConfig.IsProtected)
            {
                Console.WriteLine("The input file is already protected");
                return ExitCode.ARGS_CONFLICT;
            }

            if (!jsonConfig.SetProtect(true))
            {
                Console.WriteLine("Failed to enable the protection");
                return ExitCode.CONFIG_PROTECTION;
            }

            if (!((ConfigFile)jsonConfig).SaveToFile(outputFileName))
            {
                Console.WriteLine("Failed to write the output file");
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Mirror of ProtectFile: the input must be protected, protection is switched off, and the
        /// result is written to outputFileName.
        /// </summary>
        private ExitCode UnprotectFile()
        {
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = String.Format("File {0} not found", inputFileName);
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            JSONConfig jsonConfig = JSONConfig.CreateFromFile(inputFileName);
            if (jsonConfig == null)
            {
                ErrorMessage = String.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.CONFIG_FILE_INVALID;
            }

            if (!jsonConfig.IsProtected)
            {
                Console.WriteLine("The input file is not protected");
                return ExitCode.ARGS_CONFLICT;
            }

            if (!jsonConfig.SetProtect(false))
            {
                Console.WriteLine("Failed to disable the protection");
                return ExitCode.CONFIG_PROTECTION;
            }

            if (!((ConfigFile)jsonConfig).SaveToFile(outputFileName))
            {
                Console.WriteLine("Failed to write the output file");
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Parses mainStrParam as ADDRESS=VALUE in hex. For example "0201=0A0B" writes the bytes
        /// 0x0A and 0x0B to register 0x0201; with --text the part after '=' is converted as a
        /// string. A value containing another '=' gives three parts and is rejected.
        /// </summary>
        private ExitCode SetRegister()
        {
            string[] valueArray = mainStrParam.Split(new[] {'='});
            if (valueArray.Length != 2)
            {
                ConsoleError("Invalid argument");
                return ExitCode.ARGS;
            }

            ushort address;
            byte[] data;

            // Any parse exception, from the address or the value, becomes the same ARGS error.
            try
            {
                address = BinConvert.HexToWord(valueArray[0]);

                if (textMode)
                {
                    data = StrUtils.ToBytes(valueArray[1], false);
                }
                else
                {
                    data = BinConvert.HexToBytes(valueArray[1]);
                }
            }
            catch
            {
                ConsoleError("Invalid argument");
                return ExitCode.ARGS;
            }

            logger.info("Writing {0:X04}={1}", address, BinConvert.ToHex(data));

            // There is no out flag here, so main resets after a single register write only when
            // --reset was given.
            if(!device.Control.WriteRegister(address, data))
            {
                ConsoleError("Failed");
                return ExitCode.CTL_ERROR;
            }
            
            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Parses the address as hex, so "0201" means register 0x0201. A failed read returns
        /// CTL_ERROR; a successful one prints AAAA=value, in hex or, with --text, as a string.
        /// </summary>
        private ExitCode GetRegister()
        {
            ushort address;

            try
            {
                address = BinConvert.HexToWord(mainStrParam);
            }
            catch
            {
                ConsoleError("Invalid argument");
                return ExitCode.ARGS;
            }

            logger.info("Reading {0:X04}", address);

            byte[] data = null;

            if (useFreeRead)
            {
                if (!device.Control.ReadFreeRegister(address, out data))
                {
                    ConsoleError("Failed");
                    return ExitCode.CTL_ERROR;
                }
            }
            else
            {
                if (!device.Control.ReadRegister(address, out data))
                {
                    ConsoleError("Failed");
                    return ExitCode.CTL_ERROR;
                }
            }

            if (textMode)
            {
                Console.WriteLine("{0:X04}={1}", address, StrUtils.ToStr(data));
            }
            else
            {
                Console.WriteLine("{0:X04}={1}", address, BinConvert.ToHex(data));
            }

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Repeats the same 3-byte command until the device answers with status 0x00. Every
        /// accepted reply is printed whole in hex, the final 0x00 reply included. A reply of one
        /// byte or less, or any other status, stops with CTL_ERROR.
        /// </summary>
        private ExitCode ReadPnConfigNvm()
        {
            bool end = false;

            if (!quiet)
                Console.WriteLine("Reading PN config from the NVM");

            DirectDevice.CLA cla = DirectDevice.CLA.MiFare;
            byte[] command = { 0x89, 0x01, 0x00 };

            while (!end)
            {
                byte[] response;
                if (!device.Exchange(cla, command, out response))
                    return ExitCode.CTL_ERROR;
                // (Re)writing configuration: NO_CHANGE = 0xFF, SUCCESS = 0x00
                if ((response.Length > 1) && ((response[0] == 0xFF) || (response[0] == 0x00)))
                {
                    // The colour is set and restored even in quiet mode; only the WriteLine is
                    // suppressed.
                    ConsoleColor(ConsoleColor.Yellow);
                    String s = BinConvert.ToHex(response);
                    if (!quiet)
                        Console.WriteLine("       {0}", s);
                    ConsoleColor();
                }
                else
                {
                    logger.error("Error while communicating with device");
                    return ExitCode.CTL_ERROR;
                }

                // A 0xFF status keeps the loop asking for the next reply. The loop ends only on
                // 0x00 or an error.
                if (response[0] == 0x00)
                {
                    end = true;
                }
            }

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Builds an NVM image from an XML file and streams it to the device. Root E2PROMmapping
        /// selects code MICORE_UPDATE_PACKAGE_PN5180 with lower-case attribute names. Root EEPROM
        /// selects MICORE_UPDATE_PACKAGE_PN5190 with capitalised names and byte-reversed values.
        /// Only read-write DATA regions and PROTOCOL regions contribute; other regions are skipped.
        /// </summary>
        private ExitCode WritePnConfigNvm(out bool resetRequired)
        {
            byte pnChipSet = MICORE_UPDATE_PACKAGE_UNKNOW;
            resetRequired = false;
            logger.debug("Reading PN config file " + inputFileName);
            XmlDocument doc = new XmlDocument();

            try
            {
                // A missing or malformed XML file is reported as ARGS rather than as a file error
                // code.
                doc.Load(inputFileName);
            }
            catch (Exception ex)
            {
                logger.error("Could not read file " + inputFileName + ", error: " + ex.Message);
                return ExitCode.ARGS;
            }

            // SelectSingleNode with a bare name, called on the document, matches only the document
            // element, so the mapping must be the root.
            XmlNode E2PROMmapping = doc.SelectSingleNode("E2PROMmapping");
            // ! PN5180
            if (E2PROMmapping != null)
            {
                Logger.Info("This is a PN5180 configuration file");
                pnChipSet = MICORE_UPDATE_PACKAGE_PN5180;
            }
            else
            {
                E2PROMmapping = doc.SelectSingleNode("EEPROM");
                // ! PN5190
                if (E2PROMmapping != null)
                {
                    Logger.Info("This is a PN5190 configuration file");
                    pnChipSet = MICORE_UPDATE_PACKAGE_PN5190;
                }
            }

            if (pnChipSet == MICORE_UPDATE_PACKAGE_UNKNOW)
            {
                logger.error("This is not a compliant XML file!");
                return ExitCode.KEY_FILE_NOT_FOUND;
            }

            // dataArray and protocolArray are built first because the header placed in eepromData
            // needs their sizes.
            List<byte> eepromData = new List<byte>();
            List<byte> dataArray = new List<byte>();
            List<byte> protocolArray = new List<byte>();

            if (E2PROMmapping.HasChildNodes)
            {
                uint stackFwSize;
                // GetNamedItem returns null for a missing attribute, so reading Value on it
                // throws. The catch below turns that into ARGS before anything is sent to the
                // device.
                try
                {
                    XmlNode currentNode = E2PROMmapping.FirstChild;
                    while (currentNode != null)
                    {
                        // ! PN5180
                        if (pnChipSet == MICORE_UPDATE_PACKAGE_PN5180)
                        {
                            String regionType = currentNode.Attributes.GetNamedItem("regionType").Value;
                            String regionAccess = currentNode.Attributes.GetNamedItem("regionAccess").Value;
                            // Each child of a read-write DATA region adds exactly one byte, taken
                            // from its dataValue, in document order.
                            if (regionType == "DATA" && regionAccess == "RW")
                            {
                                if (currentNode.HasChildNodes)
                                {
                                    foreach (XmlNode currentChild in currentNode.ChildNodes)
                                    {
                                        dataArray.Add(getByteFromFormattedHex(currentChild.Attributes.GetNamedItem("dataValue").Value));
                                    }
                                }
                            }
                            else if (regionType == "PROTOCOL")
                            {
                                if (currentNode.HasChildNodes)
                                {
                                    foreach (XmlNode currentChild in currentNode.ChildNodes)
                                    {
                                        // A protocol entry is its index byte, its register count,
                                        // then each register's logical address byte followed by
                                        // its value bytes as written. For example, index 0x01 with
                                        // one register 0x10 = 0x8000 gives 01 01 10 80 00.
                                        byte protocolAddr = getByteFromFormattedHex(currentChild.Attributes.GetNamedItem("protocolIndex").Value);
                                        // The child count is cast to byte, so it is exact only
                                        // below 256.
                                        byte protocolLen = (byte)currentChild.ChildNodes.Count;
                                        logger.debug(String.Format("{0} ({1} children) :", currentChild.Attributes.GetNamedItem("protocolIndex").Value, protocolLen));

                                        protocolArray.Add(protocolAddr);
                                        protocolArray.Add(protocolLen);
                                        if (currentNode.HasChildNodes)
                                        {
                                            foreach (XmlNode currentChild2 in currentChild.ChildNodes)
                                            {
                                                byte protocolRegAddr = getByteFromFormattedHex(currentChild2.Attributes.GetNamedItem("registerLogicalAddress").Value);
                                                byte[] protocolRegValue = getBytesFromFormattedHex(currentChild2.Attributes.GetNamedItem("registerValue").Value);
                                                logger.debug(currentChild2.Attributes.GetNamedItem("registerLogicalAddress").Value + "=" + currentChild2.Attributes.GetNamedItem("registerValue").Value);

                                                protocolArray.Add(protocolRegAddr);
                                                protocolArray.AddRange(protocolRegValue);
                                            }
                                        }
                                        else
                                            logger.debug("No children");
                                    }
                                }
                            }
                        }
                        // ! PN5190
                        else if (pnChipSet == MICORE_UPDATE_PACKAGE_PN5190)
                        {
                            String regionType = currentNode.Attributes.GetNamedItem("RegionType").Value;
                            String regionAccess = currentNode.Attributes.GetNamedItem("RegionAccess").Value;
                            if (regionType == "DATA" && regionAccess == "RW")
                            {
                                if (currentNode.HasChildNodes)
                                {
                                    foreach (XmlNode currentChild in currentNode.ChildNodes)
                                    {
                                        byte[] offset = getBytesFromFormattedHex(currentChild.Attributes.GetNamedItem("Offset").Value);
                                        byte[] value = getBytesFromFormattedHex(currentChild.Attributes.GetNamedItem("Value").Value);
                                        // The offset is stored high byte first: "0x0102" gives 01
                                        // 02, and a single byte such as "0x10" gives 00 10. The
                                        // value length follows in two bytes, high byte first, then
                                        // the value bytes reversed. So Offset 0x10 with Value
                                        // 0x0102 adds 00 10 00 02 02 01.
                                        if (offset.Length == 2)
                                        {
                                            dataArray.Add(offset[0]);
                                            dataArray.Add(offset[1]);
                                        }
                                        else
                                        {
                                            dataArray.Add(0x00);
                                            dataArray.Add(offset[0]);
                                        }
                                        dataArray.Add((byte)((value.Length >> 8) & 0xFF));
                                        dataArray.Add((byte)(value.Length & 0xFF));

                                        // Reversing puts the value's last byte first in this
                                        // layout, unlike the length field just before it.
                                        foreach (byte b in value.Reverse())
                                        {
                                            dataArray.Add(b);
                                        }
                                    }
                                }
                            }
                            else if (regionType == "PROTOCOL")
                            {
                                if (currentNode.HasChildNodes)
                                {
                                    foreach (XmlNode currentChild in currentNode.ChildNodes)
                                    {
                                        byte protocolAddr = getByteFromFormattedHex(currentChild.Attributes.GetNamedItem("ProtocolIndex").Value);
                                        byte protocolLen = (byte)currentChild.ChildNodes.Count;
                                        logger.debug(String.Format("{0} ({1} children) :", currentChild.Attributes.GetNamedItem("ProtocolIndex").Value, protocolLen));

                                        protocolArray.Add(protocolAddr);
                                        protocolArray.Add(protocolLen);
                                        if (currentNode.HasChildNodes)
                                        {
                                            foreach (XmlNode currentChild2 in currentChild.ChildNodes)
                                            {
                                                byte protocolRegAddr = getByteFromFormattedHex(currentChild2.Attributes.GetNamedItem("RegisterLogicalAddress").Value);
                                                byte[] protocolRegValue = getBytesFromFormattedHex(currentChild2.Attributes.GetNamedItem("RegisterValue").Value);
                                                logger.debug(currentChild2.Attributes.GetNamedItem("RegisterLogicalAddress").Value + "=" + currentChild2.Attributes.GetNamedItem("RegisterValue").Value);

                                                protocolArray.Add(protocolRegAddr);
                                                // Register values are reversed here too, whereas the
                                                // first layout copies them in order.
                                                foreach (byte b in protocolRegValue.Reverse())
                                                {
                                                    protocolArray.Add(b);
                                                }
                                            }
                                        }
                                        else
                                            logger.debug("No children");
                                    }
                                }
                            }
                        }
                        // Stepping from sibling to sibling visits every direct child of the root
                        // in document order.
                        currentNode = currentNode.NextSibling;
                    }
                }
                catch (Exception ex)
                {
                    logger.error("Error while parsing file: " + ex.Message);
                    return ExitCode.ARGS;
                }
                if (pnChipSet == MICORE_UPDATE_PACKAGE_PN5180)
                {
                    // ! PN5180 data region is padded to 225 bytes
                    if (dataArray.Count() < 225)
                    {
                        // Longer data regions are kept as they are, so 225 is a minimum length,
                        // not a fixed size.
                        while (dataArray.Count() != 225)
                        {
                            dataArray.Add(0x00);
                        }
                    }
                }
                else
                {
                    // ! PN5190 requires protocol region
                    dataArray.Add(0xff);
                    // In this layout the two 0xFF bytes end the data region and are counted in its
                    // length.
                    dataArray.Add(0xff);
                }

                //stack protocol
                protocolArray.Add(0xff);
                // Both layouts end the protocol region with 0xFF 0xFF, and these bytes are
                // included in protocolArray's count.
                protocolArray.Add(0xff);

                // All config is done
                eepromData.Add(0xc0);
                // The 6-byte header is 0xC0, the chip-set code, then the month, day, hour and
                // minute of the local clock, one byte each.
                eepromData.Add(pnChipSet);
                eepromData.Add((byte)DateTime.Now.Month);
                eepromData.Add((byte)DateTime.Now.Day);
                eepromData.Add((byte)DateTime.Now.Hour);
                eepromData.Add((byte)DateTime.Now.Minute);

                // The extra 4 covers the two 2-byte length fields that follow. A 225-byte data
                // region and a 6-byte protocol region give 235, and the whole image is 6 + 4 + 235
                // = 245 bytes.
                stackFwSize = (uint)(dataArray.Count() + protocolArray.Count() + 4);

                // All sizes in the header are little-endian, unlike the high-byte-first offset and
                // length pairs inside the second layout's data region.
                eepromData.AddRange(BinUtils.FromDword(stackFwSize, BinUtils.Endianness.LittleEndian));
                eepromData.AddRange(BinUtils.FromWord((ushort)dataArray.Count(), BinUtils.Endianness.LittleEndian));
                eepromData.AddRange(dataArray);
                eepromData.AddRange(BinUtils.FromWord((ushort)protocolArray.Count(), BinUtils.Endianness.LittleEndian));
                eepromData.AddRange(protocolArray);
            }

            // write
            if (eepromData.Count() > 10)
            {
                if (!quiet)
                    Console.WriteLine("Writing PN config to NVM");

                DirectDevice.CLA cla = DirectDevice.CLA.MiFare;

                // The image is sent in slices of at most 0x1000 bytes, each prefixed with 89 01
                // 01; 5000 bytes go as 4096 then 904. Each slice needs a one-byte reply of 0x00 or
                // 0xFF before the next is sent; any other reply ends with CTL_ERROR.
                while (eepromData.Count() > 0)
                {
                    List<byte> command;
                    byte[] chunk, restData;

                    // The remaining bytes are copied into a fresh list, so the loop ends once the
                    // last slice leaves eepromData empty.
                    if (eepromData.Count() >= 0x1000)
                    {
                        chunk = new byte[0x1000];
                        eepromData.CopyTo(0, chunk, 0, 0x1000);
                        restData = new byte[eepromData.Count() - 0x1000];
                        eepromData.CopyTo(0x1000, restData, 0, eepromData.Count() - 0x1000);
                        eepromData = new List<byte>();
                        eepromData.AddRange(restData);
                    }
                    else
                    {
                        chunk = new byte[(eepromData.Count())];
                        eepromData.CopyTo(0, chunk, 0, eepromData.Count());
                        eepromData = new List<byte>();
                    }

                    command = new List<byte>();
                    command.AddRange(new byte[] { 0x89, 0x01, 0x01 });
                    command.AddRange(chunk);
                    byte[] response;
                    if (!device.Exchange(cla, command.ToArray(), out response))
                        return ExitCode.CTL_ERROR;
                    if (response.Length == 1)
                    {
                        // (Re)writing configuration: NO_CHANGE = 0xFF, SUCCESS = 0x00
                        if ((response[0] == 0xFF) || (response[0] == 0x00))
                        {
                            ConsoleColor(ConsoleColor.Yellow);
                            String s = StrUtils.ToStr_UTF8(response, 1);
                            if (!quiet)
                                Console.WriteLine("       {0}", s);
                            ConsoleColor();
                            continue;
                        }
                    }

                    logger.error("Error while communicating with device");
                    return ExitCode.CTL_ERROR;
                }

                // resetRequired is set before MicoreSetConfigId, so main still resets the device
                // if that call fails.
                resetRequired = true;
                if(!device.Control.MicoreSetConfigId(0))
                {
                    Console.WriteLine("Micore Set Config Id failed");
                    return ExitCode.WRITE_CONFIG_FILE;
                }                    
            }
            else
            {
                logger.error("Result array is too short");
                return ExitCode.ARGS;
            }

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Sends the erase command and accepts only a one-byte 0x00 reply; unlike the write path,
        /// 0xFF counts as failure. A reset is requested only on success.
        /// </summary>
        private ExitCode ErasePnConfigNvm(out bool resetRequired)
        {
            resetRequired = false;

            if (!quiet)
                Console.WriteLine("Erasing PN config from NVM");

            DirectDevice.CLA cla = DirectDevice.CLA.MiFare;
            byte[] command = { 0x89, 0x01, 0x02 };

            byte[] response;
            if (!device.Exchange(cla, command, out response))
                return ExitCode.CTL_ERROR;
            if (response.Length == 1 && response[0] == 0x00)
            {
                ConsoleColor(ConsoleColor.Yellow);
                String s = StrUtils.ToStr_UTF8(response, 1);
                if (!quiet)
                    Console.WriteLine("       {0}", s);
                ConsoleColor();
            }
            else
            {
                logger.error("Error while communicating with device");
                return ExitCode.CTL_ERROR;
            }

            resetRequired = true;

            return ExitCode.SUCCESS;
        }

        private ExitCode RestoreDefaultConfig(out bool resetRequired)
        {
            resetRequired = false;

            if (!quiet)
                Console.WriteLine("Loading default config");

            DirectDevice.CLA cla = DirectDevice.CLA.MiFare;
            // The same one-byte 0x83 exchange runs inside WriteConfigFromFile before writing,
            // unless the current config is kept.
            byte[] command = { 0x83 };

            byte[] response;
            if (!device.Exchange(cla, command, out response))
                return ExitCode.CTL_ERROR;

            // The length is checked first, so an empty reply fails without reading response[0].
            if (response.Length < 1 || response[0] != 0x00)
            {
                logger.error("Error while communicating with device");
                return ExitCode.CTL_ERROR;
            }

            // The reply to 0x83 is only printed when it has text after the status byte. A reset is
            // requested only when the device reports success.
            if (response.Length > 1 && response[0] == 0x00)
            {
                ConsoleColor(ConsoleColor.Yellow);
                String s = StrUtils.ToStr_UTF8(response, 1);
                if (!quiet)
                    Console.WriteLine("       {0}", s);
                ConsoleColor();
            }

            resetRequired = true;

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Loads the config, optionally sends 0x83, then writes device.SamAv symmetric keys, RSA
        /// keys, device.AtCrypto ECC keys, PKI certificates and registers. The first failure
        /// returns at once and anything written before stays written. resetRequired is already true
        /// by then, so main still resets.
        /// </summary>
        private ExitCode WriteConfigFromFile(bool noLoadDefaults, out bool resetRequired)
        {
            resetRequired = false;

            logger.debug("Reading config file {0}", inputFileName);
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = String.Format("File {0} not found", inputFileName);
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            ConfigData configData = ConfigData.LoadFromFile(inputFileName, fileType);
            if (configData == null)
            {
                ErrorMessage = String.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.CONFIG_FILE_INVALID;
            }

            // Either the keep flag passed in or the file's own NoLoadDefaults setting skips this
            // step.
            if (!noLoadDefaults && !configData.NoLoadDefaults)
            {
                if (!quiet)
                    Console.WriteLine("Loading default config");

                DirectDevice.CLA cla = DirectDevice.CLA.MiFare;
                byte[] command = { 0x83 };

                byte[] response;
                if (!device.Exchange(cla, command, out response))
                    return ExitCode.CTL_ERROR;

                // Only the printed reply text depends on status 0x00. resetRequired below is set
                // as soon as the exchange itself returns true.
                if (response.Length > 1 && response[0] == 0x00)
                {
                    ConsoleColor(ConsoleColor.Yellow);
                    String s = StrUtils.ToStr_UTF8(response, 1);
                    if (!quiet)
                        Console.WriteLine("       {0}", s);
                    ConsoleColor();
                }

                resetRequired = true;
            }

            var samAvEntries = configData.GetSamAvEntries();
            if (samAvEntries.Count > 0)
            {
                if (!quiet)
                    Console.WriteLine("Writing symmetric keys in the SAM AV...");

                foreach (KeyValuePair<byte, byte[]> kvp in samAvEntries)
                {
                    // Key numbers above 0x7F stop the loop before that entry is sent; entries
                    // already written in this loop stay written.
                    if (kvp.Key > 0x7F)
                    {
                        Console.WriteLine("Forbidden SAM AV key number {0:X02}", kvp.Key);
                        return ExitCode.CTL_ERROR;
                    }

                    if (!device.SamAv.SetKeyEntry(kvp.Key, kvp.Value, true))
                    {
                        Console.WriteLine("Failed to write SAM AV key {0:X02}", kvp.Key);
                        return ExitCode.CTL_ERROR;
                    }

                    resetRequired = true;
                }
            }

            samAvEntries = configData.GetSamAvRsaEntries();
            if (samAvEntries.Count > 0)
            {
                if (!quiet)
                    Console.WriteLine("Writing RSA keys in the SAM AV...");

                foreach (KeyValuePair<byte, byte[]> kvp in samAvEntries)
                {
                    // Only RSA key numbers 0 to 3 are accepted.
                    if (kvp.Key > 3)
                    {
                        Console.WriteLine("Forbidden SAM AV RSA key number {0:X02}", kvp.Key);
                        return ExitCode.CTL_ERROR;
                    }

                    if (!device.SamAv.PkiSetPrivateKey(kvp.Key, kvp.Value))
                    {
                        Console.WriteLine("Failed to write SAM AV RSA key {0:X02}", kvp.Key);
                        return ExitCode.CTL_ERROR;
                    }

                    resetRequired = true;
                }
            }

            var atEccEntries = configData.GetAtEccEntries();
            if (atEccEntries.Count > 0)
            {
                if (!quiet)
                    Console.WriteLine("Writing ECC keys in the ATECC...");

                foreach (KeyValuePair<byte, byte[]> kvp in atEccEntries)
                {
                    // ECC key numbers 0 to 13 are accepted. An out-of-range number returns
                    // KEY_FILE_INVALID rather than CTL_ERROR.
                    if (kvp.Key > 13)
                    {
                        Console.WriteLine("Forbidden ATECC key number {0:X02}", kvp.Key);
                        return ExitCode.KEY_FILE_INVALID;
                    }

                    if (!device.AtCrypto.SetEccPrivateKey(kvp.Key, kvp.Value, true))
                    {
                        Console.WriteLine("Failed to write ATECC key {0:X02}", kvp.Key);
                        return ExitCode.CTL_ERROR;
                    }

                    resetRequired = true;
                }
            }

            var pkiCertificatesEntries = configData.GetPkiCertificatesEntries();
            if (pkiCertificatesEntries.Count > 0)
            {
                if (!quiet)
                    Console.WriteLine("Writing PKI certificates...");

                foreach (KeyValuePair<byte, byte[]> kvp in pkiCertificatesEntries)
                {
                    if (!device.Control.WritePkiCertificate(kvp.Key, kvp.Value))
                    {
                        Console.WriteLine("Failed to write PKI certificate {0:X02}", kvp.Key);
                        return ExitCode.CTL_ERROR;
                    }

                    resetRequired = true;
                }
            }

            // Registers are written last, after every key and certificate. Each entry is a 16-bit
            // address with its byte value.
            var registers = configData.GetRegisters2(); 
            if (registers.Count > 0)
            {
                if (!quiet)
                    Console.WriteLine("Writing configuration...");

                foreach (KeyValuePair<ushort, byte[]> kvp in registers)
                {
                    if (!device.Control.WriteRegister(kvp.Key, kvp.Value))
                    {
                        Console.WriteLine("Failed to write register {0:X04}", kvp.Key);
                        return ExitCode.CTL_ERROR;
                    }

                    resetRequired = true;
                }
            }

            return ExitCode.SUCCESS;
        }

        /// <summary>
        /// Downloads the remote file to a temporary path, reuses WriteConfigFromFile on it, and
        /// deletes the temporary names afterwards whatever the result.
        /// </summary>
        private ExitCode WriteConfigFromURL(bool keepCurrentConfig, out bool resetRequired)
        {
            resetRequired = false;

            if (!quiet)
                Console.WriteLine("Downloading remote config");

            // GetTempFileName creates an empty file. The download goes to a sibling name that
            // appends '-' and the URL's file name without query or fragment; a URL ending in
            // /reader.json?v=2 gives <tmp>.tmp-reader.json.
            var tmpBaseFileName = Path.GetTempFileName();
            var tmpFileName = tmpBaseFileName + '-' + Path.GetFileName(inputFileName.Split('?', '#')[0]);
            
            logger.trace("Downloading from URL {0}", inputFileName);
            logger.trace("Downloading to temp file {0}", tmpFileName);

            RestClient restClient = new RestClient();
            if (!restClient.DownloadTextFile(inputFileName, tmpFileName))
            {
                File.Delete(tmpBaseFileName);
                ErrorMessage = String.Format("Failed to download from {0}", inputFileName);
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            // From here on inputFileName names the local copy, which WriteConfigFromFile reads.
            inputFileName = tmpFileName;

            String ext = Path.GetExtension(inputFileName);
            // With no file name in the URL the path ends in ".tmp-", and with a name lacking a dot
            // GetExtension returns ".tmp-name". Both start with ".tmp", so JSON is forced,
            // overriding any --file-type. A name such as reader.json leaves fileType as parsed.
            if (String.IsNullOrEmpty(ext) || (ext.ToLower().StartsWith(".tmp")) || (ext.ToLower().StartsWith("tmp")))
                fileType = "JSON";

            ExitCode rc = WriteConfigFromFile(keepCurrentConfig, out resetRequired);

            File.Delete(tmpFileName);
            File.Delete(tmpBaseFileName);

            return rc;
        }

        /// <summary>
        /// Callback handed to NetworkDirect. It prints the serial number and ConfigId of each
        /// device reported as found.
        /// </summary>
        private void OnDeviceFound(DirectDevice device)
        {
            Console.WriteLine("Device {0}: ConfigId is {1}", device.Descriptor.SerialNumber, device.Descriptor.ConfigId);
        }

        private void OnDeviceLost(DirectDevice device)
        {
            Console.WriteLine("Lost a device");
        }

        /// <summary>
        /// Loads a config and hands it to NetworkDirect, which does the discovery and
        /// configuration. No local device is used here, matching the cleared flagRequireDevice.
        /// </summary>
        private ExitCode AutoConfigFromFile(bool noLoadDefaults, bool loopUntilUserExit)
        {
            logger.debug("Reading config file {0}", inputFileName);
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = String.Format("File {0} not found", inputFileName);
                return ExitCode.CONFIG_FILE_NOT_FOUND;
            }

            ConfigData config = ConfigData.LoadFromFile(inputFileName, fileType);
            if (config == null)
            {
                ErrorMessage = String.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.CONFIG_FILE_INVALID;
            }

            // The callbacks and the config are set before any lookup starts.
            NetworkDirect.OnDeviceFound = OnDeviceFound;
            NetworkDirect.OnDeviceLost = OnDeviceLost;

            NetworkDirect.EnableAutoConfig(config);

            // Continuous mode keeps lookups running until the user presses Enter. Otherwise a
            // single lookup runs and its Found and Configured counts are printed.
            if (loopUntilUserExit == true)
            {
                Console.WriteLine("Starting Auto-conf...");
                NetworkDirect.StartLookup();

                Console.WriteLine("Zeroconf running, <ENTER> to exit");
                Console.ReadLine();

                Console.WriteLine("Stopping Auto-conf...");
                NetworkDirect.StopLookup();
            }
            else
            {
                Console.WriteLine("Running Auto-conf...");
                var result = NetworkDirect.OneLookup();
                Console.WriteLine("Done, {0} device(s) seen, {1} device(s) configured", result.Found, result.Configured);
            }

            return ExitCode.SUCCESS;
        }
    }
}
