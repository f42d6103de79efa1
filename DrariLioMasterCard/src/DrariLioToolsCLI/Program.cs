/*
 * Writes, erases or dumps a configuration card on a PC/SC smartcard, or generates a new signing
 * keyset file. The argument hooks record one Action plus option flags in instance fields. main
 * then loads the keyset that action needs: writer keys for writing or erasing, reader keys for
 * dumping, or the built-in transport keys when -t is given. It then dispatches to the matching
 * handler. Write handlers build a ConfigData and hand a card object to WriteMasterCardEx, which
 * checks, formats and writes. Every failing branch sets ErrorMessage and returns an ExitCode that
 * main passes to CleanupCommon.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC;
using VeldaNix.DrariLio.Config;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.MasterCardV2;
namespace DrariLioToolsCLI
{
    /// <summary>
    /// Command-line front end built on the DrariLioToolCLI base class. Its overrides add this
    /// tool's options, and its fields carry parsed option values into the action handlers.
    /// </summary>
    class Program : DrariLioToolCLI
    {
        /// <summary>
        /// Resets the device through its Dfu object with console logging silenced. If Reset throws,
        /// the restore line is skipped and the console level stays OFF.
        /// </summary>
        public void Ask_for_reset()
        {

            Logger.Level lev = Logger.ConsoleLevel;            // Store current logger level.
            Logger.ConsoleLevel = Logger.Level.OFF;           // Disable all logging message.

            this.device.Dfu.Reset();

            Logger.ConsoleLevel = lev;                       // Restore logging message level.


        }

        /// <summary>
        /// The one operation to run. Each action option overwrites this field, so when several are
        /// given the last one parsed wins.
        /// </summary>
        enum Action
        {
            Unknown,
            GenerateKeyset,
            WriteFirst,
            WriteLast,
            WriteFile,
            WriteUrl,
            Erase,
            Dump
        };

        /// <summary>
        /// Codes for options that exist only in long form. They start at 0x0200 (512), above the
        /// character codes of short options such as 'f' (102), so both kinds can share the switch
        /// in OnParseArg without colliding.
        /// </summary>
        public enum ArgumentE
        {
            Generate = 0x0200,          // --generate
            FilePass = 0x0201,          // --file-pass
            First = 0x0202,             // --first
            Last = 0x0203,              // --last
            NoKeysetPass = 0x0204,      // --no-keyset-pass | --no-keys-pass | --no-key-pass
            KeysetPass = 0x0205,        // --keyset-pass | --keys-pass | --key-pass
            BrandId = 0x0206,           // --brand | --brandid | --brand-id
            MasterKey = 0x0207,         // --masterkey | --master-key

        }
        /// <summary>
        /// Stays Unknown until an action option or a bare file argument sets it; AfterParseArgs
        /// rejects Unknown unless listing was requested.
        /// </summary>
        private Action action = Action.Unknown;

        // Optional arguments
        private bool textMode = false;
        /// <summary>
        /// Set by -T and passed to ConfigData.LoadFromFile. WriteMasterCardFromURL forces it to
        /// "JSON" when the downloaded name has no usable extension, replacing any -T value.
        /// </summary>
        private string fileType = null;
        private bool useFreeRead = false;
        /// <summary>
        /// Set by -k; when true, no write path adds command 0x83 to the config it builds.
        /// </summary>
        private bool noLoadDefaults = false;
        private bool noReset = false;
        /// <summary>
        /// Set by --overwrite; lets WriteMasterCardEx proceed on a card that is not empty.
        /// </summary>
        private bool forceOverwrite = false;
        /// <summary>
        /// Chooses the passphrase dialog over a console prompt, but only when no keyset password
        /// was given on the command line.
        /// </summary>
        private bool useGUIForPasswords = false;

        // Keyset-related arguments
        private string keysetFileName = null;
        /// <summary>
        /// Read only by GenerateKeyset, which then saves the new keyset without password
        /// protection.
        /// </summary>
        private bool keysetWithoutPassword = false;
        /// <summary>
        /// Password for the keyset file; when present it takes priority over both -W and the
        /// console prompt.
        /// </summary>
        private string keysetPassword = null;
        /// <summary>
        /// Exactly two bytes once parsing accepts it. When it is null, GenerateKeyset uses a fresh
        /// 2-byte array and leaves the brand out of the description.
        /// </summary>
        private byte[] keysetBrandId = null;
        /// <summary>
        /// Set by -t. Write, erase and dump use the transport keys only when no keyset file is
        /// named. WriteMasterCardFromFile also stops filling registers 755–757 whenever this is
        /// set.
        /// </summary>
        private bool keysetTransport = false;

        /// <summary>
        /// Filled by OpenKeyset(openWriter: false) or from the transport keys; only DumpMasterCard
        /// reads it.
        /// </summary>
        private ConfigData.ReaderKeys readerKeyset = null;
        /// <summary>
        /// Filled by OpenKeyset(openWriter: true) or from the transport keys; used by erase and by
        /// every write path.
        /// </summary>
        private ConfigData.WriterKeys writerKeyset = null;
        /// <summary>
        /// Built once when Program is constructed. It serves as the writer or reader keyset under
        /// -t and supplies most fields of the keyset used by --first.
        /// </summary>
        private ConfigData.WriterKeys transportKeyset = ConfigData.WriterKeys.Create(ConfigData.DefaultKeysE.TRANSPORT_ECC1);

        // Input/Output
        private string inputFileName = null;
        private string inputPassword = null;
        private string outputFileName = null;
        private string mainStrParam = null;

        /// <summary>
        /// Sets base-class capability flags before running the instance main; its return value
        /// becomes the process exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            Program program   = new Program();

            program.ImplementsOnlyPcsc        = true;  // Tells that PCSC mode is the only supported Smartcard mode.
            program.ImplementsAuthentication  = false; // Tells we don't support authentication through Windows dialog boxes
        
            return program.main(args);
        }

        /// <summary>
        /// Runs in two stages: first it checks and loads the keyset the chosen action needs, then
        /// it calls that action's handler. Both stages exit through CleanupCommon.
        /// </summary>
        private int main(string[] args)
        {
            // These defaults are set before StartupCommon. --generate lowers flagRequireSmartcard
            // in OnParseArg, so setting them after argument handling would bring back the
            // smartcard requirement for keyset generation.
            flagRequireDevice = false;
            flagRequireSmartcard = true;

            // StartupCommon receives this by ref and supplies the exit code when it reports
            // failure.
            ExitCode status = default(ExitCode);
            if (!StartupCommon(ref status, args))
            {
                return CleanupCommon(status);
            }

            logger.info("Running action {0}", action);

            // Keyset stage. No smartcard is touched here; it only validates input and fills
            // readerKeyset or writerKeyset.
            switch (action)
            {
                // Generation refuses an existing target file, so a keyset already on disk is never
                // replaced.
                case Action.GenerateKeyset: 
                    if (string.IsNullOrEmpty(keysetFileName))
                    {
                        ErrorMessage = "No keyset output file specified";
                        return CleanupCommon(ExitCode.MISSING_KEYSET);
                    }
                    if (File.Exists(keysetFileName))
                    {
                        ErrorMessage = "The keyset output file already exists (THINK TWICE BEFORE ERASING OR OVERWRITING A KEYSET)";
                        return CleanupCommon(ExitCode.FILE_EXISTS);
                    }
                    break;

                // --first and --last always need a real keyset file; -t alone is not accepted for
                // them.
                case Action.WriteFirst:
                case Action.WriteLast:
                    if (!OpenKeyset(out status, true))
                        return CleanupCommon(status);
                    break;

                case Action.WriteFile:
                case Action.WriteUrl:
                case Action.Erase:
                    // A named keyset file takes precedence over -t when both are given.
                    if (!string.IsNullOrEmpty(keysetFileName))
                    {
                        if (!OpenKeyset(out status, true))
                            return CleanupCommon(status);
                    }
                    else if (keysetTransport)
                    {
                        writerKeyset = transportKeyset;
                    }
                    else
                    {
                        ErrorMessage = "No keyset input file specified; add -t parameter to use default (transport) keys";
                        return CleanupCommon(ExitCode.MISSING_KEYSET);
                    }
                    break;

                // Dumping loads reader keys (openWriter false) and leaves writerKeyset untouched.
                case Action.Dump:
                    if (!string.IsNullOrEmpty(keysetFileName))
                    {
                        if (!OpenKeyset(out status, false))
                            return CleanupCommon(status);
                    }
                    else if (keysetTransport)
                    {
                        readerKeyset = transportKeyset;
                    }
                    else
                    {
                        ErrorMessage = "No keyset input file specified";
                        return CleanupCommon(ExitCode.MISSING_KEYSET);
                    }
                    break;
            }

            logger.debug("Action={0}", action.ToString());
            // Handler stage. An Unknown action reaches the default branch and ends with
            // INTERNAL_ERROR.
            switch (action)
            {
                case Action.GenerateKeyset:
                    status = GenerateKeyset();
                    break;
                case Action.WriteFirst:
                    status = WriteMasterCardFirst();
                break;
                case Action.WriteLast:
                    status = WriteMasterCardLast();
                    break;
                case Action.WriteFile:
                    status = WriteMasterCardFromFile();
                    break;
                case Action.WriteUrl:
                    status = WriteMasterCardFromURL();
                    break;
                case Action.Erase:
                    status = EraseMasterCard();
                    break;
                case Action.Dump:
                    status = DumpMasterCard();
                    break;
                default:
                    Console.WriteLine("Invalid action");
                    status = ExitCode.INTERNAL_ERROR;
                    break;
            }

            return CleanupCommon(status);
        }
        /// <summary>
        /// Strips the first two characters, such as a "0x" prefix, before converting: "0x1F"
        /// becomes "1F". Input shorter than two characters makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private byte    getByteFromFormattedHex(string hex)
        {
            hex = hex.Substring(2, hex.Length-2);
            return BinConvert.HexToByte(hex);
        }
        /// <summary>
        /// Same prefix stripping as the single-byte version, for a multi-byte hex string: "0x0A0B"
        /// becomes "0A0B".
        /// </summary>
        private byte[]  getBytesFromFormattedHex(string hex)
        {
            hex = hex.Substring(2, hex.Length - 2);
            return BinConvert.HexToBytes(hex);
        }

        /// <summary>
        /// Receives one option code, either a short-option character or an ArgumentE value, with
        /// its argument if it has one. Returning false reports the option as rejected.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case (int)ArgumentE.Generate:
                    action = Action.GenerateKeyset;
                    flagRequireSmartcard = false;
                    break;
                case (int)ArgumentE.First:
                    action = Action.WriteFirst;
                    break;
                case (int)ArgumentE.Last:
                    action = Action.WriteLast;
                    break;
                // Both --file and --config map to 'f', so each selects WriteFile with the given
                // path.
                case 'f': // --file
                    action = Action.WriteFile;
                    inputFileName = arg;
                    break;
                // The URL is kept in inputFileName until WriteMasterCardFromURL replaces it with
                // the path of the downloaded copy.
                case 'u': // --url
                    action = Action.WriteUrl;
                    inputFileName = arg;
                    break;
                case 'e': // --erase
                    action = Action.Erase;
                    break;
                case 'd': // --dump
                    action = Action.Dump;
                    break;

                case 'K': // --keys
                    keysetFileName = arg;
                    break;
                case 'T': // --file-type
                    fileType = arg;
                    break;

                case 't': // --transport
                    keysetTransport = true;
                    break;

                case 'k': // --no-load-default(s)
                    noLoadDefaults = true;
                    break;
                case 'Y': // --overwrite
                    forceOverwrite = true;
                    break;
                case 'W': // --window
                    useGUIForPasswords = true;
                    break;

                case (int)ArgumentE.BrandId:
                    // For example "A1B2" gives {0xA1, 0xB2} and is accepted, while "A1" gives one
                    // byte and is rejected. A null result is rejected as well.
                    keysetBrandId = BinConvert.HexToBytes(arg);
                    if ((keysetBrandId == null) || (keysetBrandId.Length != 2))
                    {
                        Console.WriteLine("Brand ID: specify a 2-byte value in hex");
                        return false;
                    }
                    break;
                case (int)ArgumentE.NoKeysetPass:
                    keysetWithoutPassword = true;
                    break;
                case (int)ArgumentE.KeysetPass:
                    keysetPassword = arg;
                    break;
                case (int)ArgumentE.FilePass:
                    // Unlike the keyset password, which is stored and installed later, the
                    // config-file password is installed on the shared Interactions object at once.
                    Interactions.ConfigPasswordInteraction = new QuietPasswordInteraction(arg);
                    break;
                case (int)ArgumentE.MasterKey:
                    mainStrParam = arg;
                    break;
                default:
                    return false;
            }
                
            return true;
        }

        /// <summary>
        /// Runs once all options are consumed; optind indexes the first non-option argument.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            // A bare argument with no action option is treated like --file, so the tool can be
            // called with just a configuration file path.
            if ((action == Action.Unknown) && (inputFileName == null) && (optind < args.Length))
            {
                action = Action.WriteFile;
                inputFileName = args[optind];
                if (inputFileName == null)
                {
                    Console.WriteLine("Input file shall be specified");
                    return false;
                }
            }

            // Generation has nowhere to save without a keyset path, so this is rejected before any
            // device work.
            if ((action == Action.GenerateKeyset) && string.IsNullOrEmpty(keysetFileName))
            {
                Console.WriteLine("Keyset file shall be specified");
                return false;
            }

            // With listing requested, a missing action is not an error.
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
        /// Several long names map to the same code, so every alias runs the same case in
        /// OnParseArg.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
                options.Add(new LongOpt("config", Argument.Required, null, 'f'));
            options.Add(new LongOpt("file-type", Argument.Required, null, 'T'));

            options.Add(new LongOpt("url", Argument.Required, null, 'u'));

            options.Add(new LongOpt("erase", Argument.No, null, 'e'));

            options.Add(new LongOpt("first", Argument.No, null, (int)ArgumentE.First));
            options.Add(new LongOpt("last", Argument.No, null, (int)ArgumentE.Last));

            options.Add(new LongOpt("generate", Argument.No, null, (int)ArgumentE.Generate));

            options.Add(new LongOpt("keys", Argument.Required, null, 'K'));
                options.Add(new LongOpt("keyset", Argument.Required, null, 'K'));
                options.Add(new LongOpt("keyset-file", Argument.Required, null, 'K'));

            options.Add(new LongOpt("transport", Argument.No, null, 't'));


            options.Add(new LongOpt("no-key-pass", Argument.No, null, (int)ArgumentE.NoKeysetPass));
                options.Add(new LongOpt("no-keys-pass", Argument.No, null, (int)ArgumentE.NoKeysetPass));
                options.Add(new LongOpt("no-keyset-pass", Argument.No, null, (int)ArgumentE.NoKeysetPass));
                options.Add(new LongOpt("no-keyset-password", Argument.No, null, (int)ArgumentE.NoKeysetPass));
            options.Add(new LongOpt("key-pass", Argument.Required, null, (int)ArgumentE.KeysetPass));
                options.Add(new LongOpt("keys-pass", Argument.Required, null, (int)ArgumentE.KeysetPass));
                options.Add(new LongOpt("keyset-pass", Argument.Required, null, (int)ArgumentE.KeysetPass));
                options.Add(new LongOpt("keyset-password", Argument.Required, null, (int)ArgumentE.KeysetPass));
            options.Add(new LongOpt("pass", Argument.Required, null, (int)ArgumentE.FilePass));
                options.Add(new LongOpt("password", Argument.Required, null, (int)ArgumentE.FilePass));
                options.Add(new LongOpt("file-pass", Argument.Required, null, (int)ArgumentE.FilePass));
                options.Add(new LongOpt("file-password", Argument.Required, null, (int)ArgumentE.FilePass));

            options.Add(new LongOpt("brand", Argument.Required, null, (int)ArgumentE.BrandId));
                options.Add(new LongOpt("brandid", Argument.Required, null, (int)ArgumentE.BrandId));
                options.Add(new LongOpt("brand-id", Argument.Required, null, (int)ArgumentE.BrandId));

            options.Add(new LongOpt("masterkey", Argument.Required, null, (int)ArgumentE.MasterKey));
                options.Add(new LongOpt("master-key", Argument.Required, null, (int)ArgumentE.MasterKey));

            options.Add(new LongOpt("overwrite", Argument.No, null, 'Y'));
            options.Add(new LongOpt("window", Argument.No, null, 'W'));

            options.Add(new LongOpt("dump", Argument.No, null, 'd'));

            // "keep" is a further alias for -k.
            options.Add(new LongOpt("keep", Argument.No, null, 'k'));
                options.Add(new LongOpt("no-load-default", Argument.No, null, 'k'));
                options.Add(new LongOpt("no-load-defaults", Argument.No, null, 'k'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // In this getopt-style string, a letter followed by ':' takes an argument: f, T and K
            // do; e, t, Y, W, d and k don't. 'u' is absent, so a URL can only be given as --url.
            optstring = optstring + "f:T:eK:tYWdk";
        }

        override protected void Banner()
        {
            Console.WriteLine(@" _____         _         _____             _____         _           _____           _ ");
            Console.WriteLine(@"|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___| |_ ___ ___|     |___ ___ _| |");
            Console.WriteLine(@"|__   | . |  _| |   | . |   --| . |  _| -_| | | | .'|_ -|  _| -_|  _|   --| .'|  _| . |");
            Console.WriteLine(@"|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_|_|_|__,|___|_| |___|_| |_____|__,|_| |___|");
            Console.WriteLine(@"      |_|           |___|                                                              ");
        }

        /// <summary>
        /// Help text covers only the file and URL write modes and their options.
        /// </summary>
        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " [PARAMETERS] [[OPTIONS]]");
            Console.WriteLine();
            ConsoleTitle("Writing a configuration onto a master card:");
            Console.WriteLine();
            Console.WriteLine("Use a local configuration file:");
            Console.WriteLine("  " + AppInfo.Name + " --file <FILE> [--keyset <KEYSET>] [OPTIONS]");
            Console.WriteLine("    <FILE> must be a valid CFG or JSON file");
            Console.WriteLine();
            Console.WriteLine("Use a remote configuration file:");
            Console.WriteLine("  " + AppInfo.Name + " --url <URL>  [--keyset <KEYSET>]  [OPTIONS]");
            Console.WriteLine("    <URL> must target a valid CFG or JSON file");
            Console.WriteLine("    Supported schemes are http:// and https://");
            Console.WriteLine();
            Console.WriteLine("If KEYSET is not specified, the tool uses default keys");
            Console.WriteLine();
            ConsoleTitle("OPTIONS after --file or --url:");
            Console.WriteLine();
            Console.WriteLine("  -T <CFG|JSON> --file-type=<CFG|JSON>");
            Console.WriteLine("                          Specify the type of config file if its extension is not explicit");
            Console.WriteLine("  --file-pass=<PASSWORD>  Password to open the configuration file, if it is protected");
            Console.WriteLine("  --keyset-pass=<PASSWORD>");
            Console.WriteLine("                          Password to open the key set file, if it is protected");
            Console.WriteLine("  -W --window             Open a GUI Window to ask for password(s) when necessary");
            Console.WriteLine("  -k --no-load-defaults   Don't revert the device to its default config before writing the new config");
            Console.WriteLine();
        }

        /// <summary>
        /// Order matters: the card object is built with the reader keys, the format and keyset
        /// check runs before reading, and the signature is verified only after a successful read.
        /// The signature result is only printed; both outcomes return 0.
        /// </summary>
        private ExitCode DumpMasterCard()
        {
            // A null result means the inserted card type is not handled.
            MasterCardV2 card = MasterCardV2.CreateReader(smartcard, readerKeyset);
            if (card == null)
            {
                ErrorMessage = "The card is not supported";
                return ExitCode.CARD_INVALID;
            }

            if (!quiet)
            {
                Console.WriteLine("Card Type: " + card.GetDescription());
                Console.WriteLine("Card UID: " + BinConvert.ToHex(card.UID));
            }

            // A failure here covers both an unformatted card and one formatted under a different
            // keyset.
            if (!card.IsFormatted(true))
            {
                ErrorMessage = "The card is not formatted or does not belong to this keyset!";
                return ExitCode.CARD_INVALID;
            }

            if (!card.Read())
            {
                ErrorMessage = "Failed to read the card";
                return ExitCode.CARD_FAIL;
            }

            card.Dump("");

            if (card.VerifySignature())
            {
                Console.WriteLine("Signature verified OK");
            }
            else
            {
                Console.WriteLine("Signature is invalid");
            }

            return 0;
        }

        /// <summary>
        /// Erases a card using the writer keys. The erasable check runs before any erase is
        /// attempted.
        /// </summary>
        private ExitCode EraseMasterCard()
        {
            MasterCardV2 card = MasterCardV2.CreateEraser(smartcard, writerKeyset);
            if (card == null)
            {
                ErrorMessage = "The card is not supported";
                return ExitCode.CARD_INVALID;
            }

            if (!quiet)
            {
                Console.WriteLine("Card Type: " + card.GetDescription());
                Console.WriteLine("Card UID: " + BinConvert.ToHex(card.UID));
            }

            if (!card.IsErasable())
            {
                ErrorMessage = "The card can't be erased!";
                return ExitCode.CARD_INVALID;
            }

            if (!card.Erase())
            {
                ErrorMessage = "Failed to erase the card";
                return ExitCode.CARD_FAIL;
            }

            return 0;
        }

        /// <summary>
        /// Loads the keyset file into writerKeyset or readerKeyset, chosen by openWriter; the other
        /// field is left as it was. On failure it sets ErrorMessage and the out code and returns
        /// false; on success result is SUCCESS.
        /// </summary>
        private bool OpenKeyset(out ExitCode result, bool openWriter)
        {
            if (string.IsNullOrEmpty(keysetFileName))
            {
                ErrorMessage = "No keyset file specified";
                result = ExitCode.MISSING_KEYSET;
                return false;
            }

            if (!File.Exists(keysetFileName))
            {
                ErrorMessage = "The keyset file does not exist";
                result = ExitCode.FILE_NOT_FOUND;
                return false;
            }

            logger.trace("Reading keyset file {0}", keysetFileName);

            // The password source is installed before the load and picked in priority order:
            // command-line password, then GUI dialog, then console prompt.
            if (!string.IsNullOrEmpty(keysetPassword))
            {
                logger.debug("Password supplied on the command line");
                Interactions.KeySetPasswordInteraction = new QuietPasswordInteraction(keysetPassword);
            }
            else if (useGUIForPasswords)
            {
                logger.debug("Using GUI to read the password");
                Interactions.KeySetPasswordInteraction = new CPassphraseInteraction();
            }
            else
            {
                logger.debug("Using CLI to read the password");
                Interactions.KeySetPasswordInteraction = new ConsoleInteraction();
            }

            if (openWriter)
            {
                writerKeyset = ConfigData.WriterKeys.LoadFromFile(keysetFileName);
                if (writerKeyset == null)
                {
                    ErrorMessage = "The keyset file is invalid or not readable";
                    result = ExitCode.INVALID_FILE;
                    return false;
                }
            }
            else
            {
                readerKeyset = ConfigData.ReaderKeys.LoadFromFile(keysetFileName);
                if (readerKeyset == null)
                {
                    ErrorMessage = "The keyset file is invalid or not readable";
                    result = ExitCode.INVALID_FILE;
                    return false;
                }
            }

            result = ExitCode.SUCCESS;
            return true;
        }
        
        
        /// <summary>
        /// Creates a new keyset on the SECP384R1 curve, exports it as JSON, wraps it in a
        /// JSONConfig, password-protects it unless --no-keyset-pass was given, and saves it. main
        /// has already checked that the target path is set and does not exist.
        /// </summary>
        private ExitCode GenerateKeyset()
        {
            string desc;
            if (keysetBrandId == null)
            {
                // Without --brand, a fresh 2-byte array is used and the description carries no
                // brand.
                keysetBrandId = new byte[2];
                desc = "Key-set for DrariLio devices";
            }
            else
            {
                // With --brand A1B2 the description gains ", Brand=A1B2"; the key ID is appended
                // later in the same way.
                desc = "Key-set for DrariLio devices, Brand=" + BinConvert.ToHex(keysetBrandId);
            }

            ConfigData.WriterKeys keyset = MasterCardV2.GenerateNewKeys(keysetBrandId, MasterCardV2.EccCurveE.SECP384R1);
            if (keyset == null)
            {
                ErrorMessage = "Failed to generate new keys";
                return ExitCode.MC2_GEN_KEYS_FAIL;
            }

            if (!quiet)
            {
                Console.WriteLine("Key ID: {0}", BinConvert.ToHex(keyset.KeyId));
            }

            JSONObject keys_json = keyset.ExportJSON(desc + ", ID=" + BinConvert.ToHex(keyset.KeyId));
            if (keys_json == null)
            {
                ErrorMessage = "Failed to save the keyset as JSON object";
                return ExitCode.MC2_GEN_KEYS_FAIL;
            }


            JSONConfig keyset_file = JSONConfig.Create(keys_json, null);
            if (keyset_file == null)
            {
                ErrorMessage = "Failed to save the keyset as JSON file";
                return ExitCode.MC2_GEN_KEYS_FAIL;
            }

            if (keysetWithoutPassword)
            {
                if (!quiet)
                {
                    Console.WriteLine("WARNING: saving the keyset in a plain file");
                }
            }
            else
            {
                // Same password-source priority as OpenKeyset. It is installed before SetProtect
                // so the source is in place when protection is applied.
                if (!string.IsNullOrEmpty(keysetPassword))
                {
                    logger.debug("Password supplied on the command line");
                    Interactions.KeySetPasswordInteraction = new QuietPasswordInteraction(keysetPassword);
                }
                else if (useGUIForPasswords)
                {
                    logger.debug("Using GUI to read the password");
                    Interactions.KeySetPasswordInteraction = new CPassphraseInteraction();
                }
                else
                {
                    logger.debug("Using CLI to read the password");
                    Interactions.KeySetPasswordInteraction = new ConsoleInteraction();
                }

                if (!keyset_file.SetProtect(true))
                {
                    ErrorMessage = "Failed to protect the keyset";
                    return ExitCode.MC2_GEN_KEYS_FAIL;
                }
            }

            // A failed save is reported as an error, since the new keyset would otherwise be lost.
            if (!keyset_file.SaveToFile(keysetFileName))
            {
                ErrorMessage = "Failed to save the keyset file";
                return ExitCode.MC2_GEN_KEYS_FAIL;
            }

            return 0;
        }

        /// <summary>
        /// Write steps shared by every write action. It prints the card identity, refuses a
        /// non-empty card unless --overwrite is set, formats an unformatted card if it can be
        /// formatted, checks that the card is writable, then writes. Callers may pass null, which
        /// is reported as an unsupported card.
        /// </summary>
        private ExitCode WriteMasterCardEx(MasterCardV2 card)
        {
            if (card == null)
            {
                ErrorMessage = "The card is not supported";
                return ExitCode.CARD_INVALID;
            }

            if (!quiet)
            {
                Console.WriteLine("Card Type: " + card.GetDescription());
                Console.WriteLine("Card UID: " + BinConvert.ToHex(card.UID));
            }

            // IsEmpty is called in every case, with false when --overwrite is set. Its result
            // blocks the write only when --overwrite is absent.
            if (!card.IsEmpty(!forceOverwrite) && !forceOverwrite)
            {
                ErrorMessage = "The card is not empty. Use the --overwrite flag to discard existing content.";
                return ExitCode.CARD_ALREADY_WRITTEN;
            }

            uint max_size;
            // max_size is filled by whichever check succeeds and is shown only in the formatting
            // message.
            if (!card.IsFormatted(false, out max_size))
            {
                if (!card.IsFormattable(out max_size))
                {
                    ErrorMessage = "The card is not formatted, and not formattable";
                    return ExitCode.CARD_INVALID;
                }

                if (!quiet)
                {
                    Console.WriteLine(string.Format("Formatting the card (total capacity={0}B)", max_size));
                }

                if (!card.Format())
                {
                    ErrorMessage = "Failed to format the card";
                    return ExitCode.CARD_FAIL;
                }
            }

            // Checked after any formatting, so a freshly formatted card is tested as well.
            if (!card.IsWritable())
            {
                ErrorMessage = "The card can't be written";
                return ExitCode.CARD_NOT_WRITABLE;
            }

            if (!quiet)
            {
                Console.WriteLine("Card UID: " + BinConvert.ToHex(card.UID));
            }

            if (!quiet)
            {
                Console.WriteLine("Writing the card...");
            }
            if (!card.Write())
            {
                ErrorMessage = "Failed to write the card";
                return ExitCode.CARD_FAIL;
            }

            return 0;
        }

        /// <summary>
        /// The card is opened with a combined keyset: the transport keyset's brand, key ID, key
        /// pair and read authentication key, plus the write authentication key of the loaded
        /// keyset. The config carries the loaded keyset's KeyId, AuthKeyRead and PublicKey in
        /// registers 755–757. writerKeyset is non-null here because main requires a keyset file for
        /// --first.
        /// </summary>
        private ExitCode WriteMasterCardFirst()
        {
            ConfigData.WriterKeys firstKeyset = ConfigData.WriterKeys.Create(transportKeyset.BrandId, transportKeyset.KeyId, transportKeyset.PublicKey, transportKeyset.PrivateKey, transportKeyset.AuthKeyRead, writerKeyset.AuthKeyWrite);
            ConfigData config = new ConfigData();

            if (!noLoadDefaults)
            {
                config.SetCommand(0x83);
            }

            config.SetConfigurationRegister(755, writerKeyset.KeyId);
            config.SetConfigurationRegister(756, writerKeyset.AuthKeyRead);
            config.SetConfigurationRegister(757, writerKeyset.PublicKey);

            MasterCardV2 card = MasterCardV2.CreateWriter(smartcard, firstKeyset, config);

            return WriteMasterCardEx(card);
        }
                
        /// <summary>
        /// Sets registers 754 through 757 to null and writes with the loaded keyset alone; the
        /// transport keys play no part.
        /// </summary>
        private ExitCode WriteMasterCardLast()
        {
            ConfigData config = new ConfigData();

            if (!noLoadDefaults)
            {
                config.SetCommand(0x83);
            }

            config.SetConfigurationRegister(754, null);
            config.SetConfigurationRegister(755, null);
            config.SetConfigurationRegister(756, null);
            config.SetConfigurationRegister(757, null);

            MasterCardV2 card = MasterCardV2.CreateWriter(smartcard, writerKeyset, config);

            return WriteMasterCardEx(card);
        }
        
        /// <summary>
        /// Loads the config from inputFileName, forcing the type with fileType when it is set.
        /// Command 0x83 is added only if neither -k nor the file's own NoLoadDefaults flag is set.
        /// </summary>
        private ExitCode WriteMasterCardFromFile()
        {
            logger.debug("Reading config file {0}", inputFileName);
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = string.Format("File {0} not found", inputFileName);
                return ExitCode.FILE_NOT_FOUND;
            }
            ConfigData config = ConfigData.LoadFromFile(inputFileName, fileType);
            if (config == null)
            {
                ErrorMessage = string.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.INVALID_FILE;
            }

            if (!noLoadDefaults && !config.NoLoadDefaults)
            {
                config.SetCommand(0x83);
            }

            // Registers 755–757 are filled from writerKeyset only where the file leaves them
            // undefined, so values in the file win. The step is skipped whenever -t is given, even
            // if a keyset file was loaded.
            if (!keysetTransport)
            {
                byte[] _tmp;
                if (!config.GetConfigurationRegister(755, out _tmp))
                {
                    config.SetConfigurationRegister(755, writerKeyset.KeyId);
                }
                if (!config.GetConfigurationRegister(756, out _tmp))
                {
                    config.SetConfigurationRegister(756, writerKeyset.AuthKeyRead);
                }
                if (!config.GetConfigurationRegister(757, out _tmp))
                {
                    config.SetConfigurationRegister(757, writerKeyset.PublicKey);
                }
            }

            MasterCardV2 card = MasterCardV2.CreateWriter(smartcard, writerKeyset, config);

            return WriteMasterCardEx(card);
        }

        /// <summary>
        /// Downloads the URL to a local file and reuses the file path. GetTempFileName creates an
        /// empty file, and a second name is built from it, so both are deleted afterwards.
        /// </summary>
        private ExitCode WriteMasterCardFromURL()
        {
            string tempFile = Path.GetTempFileName();
            // Query and fragment are cut off before taking the file name. A URL whose path ends in
            // setup.json?v=2 yields "<temp name>-setup.json", which keeps the real extension for
            // type detection.
            string localFile = tempFile + "-" + Path.GetFileName(inputFileName.Split('?', '#')[0]);

            logger.trace("Downloading from URL {0}", inputFileName);
            logger.trace("Downloading to temp file {0}", localFile);

            RestClient rest_client = new RestClient();
            if (!rest_client.DownloadTextFile(inputFileName, localFile))
            {
                ErrorMessage = string.Format("Failed to download from {0}", inputFileName);
                File.Delete(localFile);
                File.Delete(tempFile);
                return ExitCode.FILE_NOT_FOUND;
            }

            // WriteMasterCardFromFile reads inputFileName, so it must point at the downloaded copy
            // before that call.
            inputFileName = localFile;

            string extension = Path.GetExtension(inputFileName);
            // If the URL path ends in '/', the local name ends in ".tmp-". Its extension ".tmp-"
            // starts with ".tmp", so the file is loaded as JSON.
            if (string.IsNullOrEmpty(extension)||(extension.ToLower().StartsWith(".tmp"))||(extension.ToLower().StartsWith("tmp")))
            {
                fileType = "JSON";
            }

            ExitCode result;
            try
            {
                result = WriteMasterCardFromFile();
            }
            finally
            {
                // Runs once a download succeeded, whether or not writing completes; a failed
                // download deletes its files before returning early.
                File.Delete(localFile);
                File.Delete(tempFile);
            }

            return result;
        }
    }
}
