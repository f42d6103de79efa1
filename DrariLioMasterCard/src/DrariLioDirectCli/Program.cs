/*
 * Command-line tool that, through a PC/SC smartcard reader, writes, erases or dumps master cards,
 * or generates a new keyset file. The parsing hooks (OverrideArgsString, OverrideArgsOptions,
 * OnParseArg, AfterParseArgs) fill the fields that pick one action and its keyset, password and
 * file options. main then gets the keys the action needs, either from a keyset file or from the
 * default transport keys, and calls one action method. Each action method returns an ExitCode and
 * sets ErrorMessage on failure, and every return in main goes through CleanupCommon. The write
 * actions build a ConfigData, pass it with writer keys to MasterCardV2.CreateWriter, and share
 * WriteMasterCardEx; the URL action downloads a file and reuses the file action.
 */
using System;
using System.Collections.Generic;
using System.IO;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC;
using VeldaNix.DrariLio;

using VeldaNix.DrariLio.Config;
using VeldaNix.DrariLio.MasterCardV2;

namespace DrariLioDirectCli
{
    class Program : DrariLioProgram
    {
        #region Command-line Parameters

        /// <summary>
        /// Stays Unknown unless an action option or a bare file argument sets it. Each action
        /// option overwrites it, so the last one given wins, and AfterParseArgs rejects Unknown
        /// unless flagList is set.
        /// </summary>
        private Action action = Action.Unknown;
        private bool textMode;
        /// <summary>
        /// Passed unchanged to ConfigData.LoadFromFile; it stays null unless -T is given or
        /// WriteMasterCardFromURL forces "JSON".
        /// </summary>
        private string fileType;
        private bool useFreeRead;
        /// <summary>
        /// Set by -k; when true, no write action adds command 0x83 to its step configuration.
        /// </summary>
        private bool noLoadDefaults;
        private bool noReset;
        /// <summary>
        /// Set by -Y; lets WriteMasterCardEx write a card that is not empty.
        /// </summary>
        private bool forceOverwrite;
        /// <summary>
        /// Picks the GUI passphrase prompt over the console prompt, but only when no keyset
        /// password was given on the command line.
        /// </summary>
        private bool useGUIForPasswords;
        /// <summary>
        /// Read by OpenKeyset for the write, erase and dump actions, and written by GenerateKeyset;
        /// main refuses to generate into a path that already exists.
        /// </summary>
        private string keysetFileName;
        /// <summary>
        /// Read only by GenerateKeyset, which then skips SetProtect and saves the keyset
        /// unprotected.
        /// </summary>
        private bool keysetWithoutPassword;
        /// <summary>
        /// Takes precedence over the GUI and console prompts in both OpenKeyset and GenerateKeyset.
        /// </summary>
        private string keysetPassword;
        /// <summary>
        /// Exactly 2 bytes when set by --brand; GenerateKeyset puts a zeroed 2-byte array here when
        /// it is null.
        /// </summary>
        private byte[] keysetBrandId;
        /// <summary>
        /// When no keyset file is given, makes the file, URL, erase and dump actions use
        /// transportKeyset instead; WriteFirst and WriteLast ignore it and still need a file.
        /// </summary>
        private bool keysetTransport;
        /// <summary>
        /// Filled only for Dump, either from the keyset file or from transportKeyset.
        /// </summary>
        private ConfigData.ReaderKeys readerKeyset;
        /// <summary>
        /// Filled for every write and erase action; for WriteFirst and WriteLast it always comes
        /// from a file.
        /// </summary>
        private ConfigData.WriterKeys writerKeyset;
        /// <summary>
        /// Holds the config file path for -f, the URL for --url, or a bare positional argument;
        /// WriteMasterCardFromURL replaces the URL with the path of the downloaded temp file.
        /// </summary>
        private string inputFileName;
        private string inputPassword;
        private string outputFileName;
        private string mainStrParam;

        #endregion

        /// <summary>
        /// Saves the current console level first so the caller's setting is put back once the reset
        /// call returns.
        /// </summary>
        public void Ask_for_reset()
        {
            Logger.Level old_level = Logger.ConsoleLevel;

            // We don't want to display an error message when we try to communicate to the MLE bootloader
            //
            Logger.ConsoleLevel = Logger.Level.None;
            device.Dfu.Reset();
            Logger.ConsoleLevel = old_level;
        }

        /// <summary>
        /// The two capability flags are set on the instance before main runs, so they are already
        /// in place when StartupCommon is called.
        /// </summary>
        public static int Main(string[] args)
        {
            Program program = new Program();
            program.ImplementsOnlyPcsc = true;
            program.ImplementsAuthentication = false;
            return program.main(args);
        }

        int main(string[] args)
        {
            ExitCode result;

            // A smartcard is required and a device is not; OnParseArg clears flagRequireSmartcard
            // for --generate, so keyset generation works without a card.
            flagRequireDevice = false;
            flagRequireSmartcard = true;
            deviceIndex = 0;
            // A failed startup still returns through CleanupCommon, with the code that
            // StartupCommon produced.
            if (!StartupCommon(out result, args))
                return CleanupCommon(result);

            // First pass only checks and loads the keys each action needs, so a missing or bad
            // keyset fails before any card operation starts.
            switch (action)
            {
                // Generation creates a new file, so the target path must be given and must not
                // already exist.
                case Action.GenerateKeyset:
                    if (String.IsNullOrEmpty(keysetFileName))
                    {
                        ErrorMessage = "No keyset output file specified";
                        return CleanupCommon(ExitCode.BadArguments);
                    }
                    if (File.Exists(keysetFileName))
                    {
                        ErrorMessage = "The keyset output file already exists (THINK TWICE BEFORE ERASING OR OVERWRITING A KEYSET)";
                        return CleanupCommon(ExitCode.FileAlreadyExists);
                    }
                    break;

                // The two-step actions need the new keyset's writer keys from a file; --transport
                // is not accepted here.
                case Action.WriteFirst:
                case Action.WriteLast:
                    if (!OpenKeyset(out result, true))
                        return CleanupCommon(result);
                    break;

                // A keyset file takes precedence over --transport; with neither one, the action is
                // rejected with BadArguments.
                case Action.WriteFile:
                case Action.WriteUrl:
                case Action.Erase:
                    if (!String.IsNullOrEmpty(keysetFileName))
                    {
                        if (!OpenKeyset(out result, true))
                            return CleanupCommon(result);
                    }
                    else if (keysetTransport)
                    {
                        writerKeyset = transportKeyset;
                    }
                    else
                    {
                        ErrorMessage = "No keyset input file specified";
                        return CleanupCommon(ExitCode.BadArguments);
                    }
                    break;

                // Same choice as for writing, but the file is loaded as reader keys because
                // dumping only reads the card.
                case Action.Dump:
                    if (!String.IsNullOrEmpty(keysetFileName))
                    {
                        if (!OpenKeyset(out result, false))
                            return CleanupCommon(result);
                    }
                    else if (keysetTransport)
                    {
                        readerKeyset = transportKeyset;
                    }
                    else
                    {
                        ErrorMessage = "No keyset input file specified";
                        return CleanupCommon(ExitCode.BadArguments);
                    }
                    break;
            }

            logger.debug("Action={0}", action.ToString());
            // Second pass runs the chosen action; an action that is still Unknown falls to the
            // default branch and yields BadArguments.
            switch (action)
            {
                case Action.GenerateKeyset:
                    result = GenerateKeyset();
                    break;

                case Action.WriteFirst:
                    result = WriteMasterCardFirst();
                    break;

                case Action.WriteLast:
                    result = WriteMasterCardLast();
                    break;

                case Action.WriteFile:
                    result = WriteMasterCardFromFile();
                    break;

                case Action.WriteUrl:
                    result = WriteMasterCardFromURL();
                    break;

                case Action.Erase:
                    result = EraseMasterCard();
                    break;

                case Action.Dump:
                    result = DumpMasterCard();
                    break;

                default:
                    Console.WriteLine("Invalid action");
                    result = ExitCode.BadArguments;
                    break;
            }

            // Every action's code, failures included, is returned through CleanupCommon.
            return CleanupCommon(result);
        }

        /// <summary>
        /// Drops the first two characters before parsing, so "0x1F" becomes "1F"; a string shorter
        /// than 2 characters makes Substring throw.
        /// </summary>
        private byte getByteFromFormattedHex(string hex)
        {
            hex = hex.Substring(2, hex.Length - 2);
            return BinConvert.HexToByte(hex);
        }

        /// <summary>
        /// Same prefix stripping for a byte string, so "0x01A2" is parsed as "01A2".
        /// </summary>
        private byte[] getBytesFromFormattedHex(string hex)
        {
            hex = hex.Substring(2, hex.Length - 2);
            return BinConvert.HexToBytes(hex);
        }

        private enum Action
        {
            Unknown,
            GenerateKeyset,
            WriteFirst,
            WriteLast,
            WriteFile,
            WriteUrl,
            Erase,
            Dump
        }

        /// <summary>
        /// Codes for long-only options start at 512, so they never clash with single-character
        /// codes such as 'f' (102) or 'K' (75) in the same switch. By implicit numbering First is
        /// 514 and MasterKey is 519.
        /// </summary>
        public enum ArgumentE
        {
            Generate = 512,
            FilePass = 513,
            First,
            Last,
            NoKeysetPass,
            KeysetPass,
            BrandId,
            MasterKey
        }

        /// <summary>
        /// Each case sets the fields for one option code, and arg is read only by options that take
        /// a value. Returns false for any code not listed here and for an invalid brand id.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch ((ArgumentE)c)
            {
                case ArgumentE.Generate:
                    action = Action.GenerateKeyset;
                    // Generating a keyset never touches a card, so the smartcard requirement is
                    // dropped.
                    flagRequireSmartcard = false;
                    return true;

                case ArgumentE.First:
                    action = Action.WriteFirst;
                    return true;

                case ArgumentE.Last:
                    action = Action.WriteLast;
                    return true;

                // Single-character option codes are cast to ArgumentE so they fit in the same
                // switch as the long-only codes.
                case (ArgumentE)'f':
                    action = Action.WriteFile;
                    inputFileName = arg;
                    return true;

                // 'u' is not in the short option string, so this case is reached only through
                // --url.
                case (ArgumentE)'u':
                    action = Action.WriteUrl;
                    inputFileName = arg;
                    return true;

                case (ArgumentE)'e':
                    action = Action.Erase;
                    return true;

                case (ArgumentE)'d':
                    action = Action.Dump;
                    return true;

                case (ArgumentE)'K':
                    keysetFileName = arg;
                    return true;

                case (ArgumentE)'T':
                    fileType = arg;
                    return true;

                case (ArgumentE)'t':
                    keysetTransport = true;
                    return true;

                case (ArgumentE)'k':
                    noLoadDefaults = true;
                    return true;

                case (ArgumentE)'Y':
                    forceOverwrite = true;
                    return true;

                case (ArgumentE)'W':
                    useGUIForPasswords = true;
                    return true;

                // The hex must decode to exactly 2 bytes: "01A2" is accepted, while "01" (1 byte)
                // or text that fails to decode (null) prints the hint and fails.
                case ArgumentE.BrandId:
                    keysetBrandId = BinConvert.HexToBytes(arg);
                    if ((keysetBrandId == null) || (keysetBrandId.Length != 2))
                    {
                        Console.WriteLine("Brand ID: specify a 2-byte value in hex");
                        return false;
                    }
                    return true;

                case ArgumentE.NoKeysetPass:
                    keysetWithoutPassword = true;
                    return true;

                case ArgumentE.KeysetPass:
                    keysetPassword = arg;
                    return true;

                // The config file password is installed at once as a quiet interaction. The keyset
                // password, by contrast, is applied only later, in OpenKeyset or GenerateKeyset.
                case ArgumentE.FilePass:
                    Interactions.ConfigPasswordInteraction = new QuietPasswordInteraction(arg);
                    return true;

                case ArgumentE.MasterKey:
                    mainStrParam = arg;
                    return true;
            }

            return false;
        }

        /// <summary>
        /// optind is the index of the first argument left over after the options.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            // A bare argument with no action option means writing from a file, so "tool site.cfg"
            // behaves like "tool --file site.cfg".
            if (action == Action.Unknown && inputFileName == null && optind < args.Length)
            {
                action = Action.WriteFile;
                inputFileName = args[optind];
                if (inputFileName == null)
                {
                    Console.WriteLine("Input file shall be specified");
                    return false;
                }
            }

            // Also checked in main, but catching it here reports a missing keyset path during
            // parsing.
            if (action == Action.GenerateKeyset && String.IsNullOrEmpty(keysetFileName))
            {
                Console.WriteLine("Keyset file shall be specified");
                return false;
            }

            // Listing needs no action, so it succeeds before the Unknown check runs.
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
        /// Several long names map to the same code: --file and --config both give 'f', and the four
        /// no-key-pass spellings all give NoKeysetPass. Codes of 512 and above have no short form.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            // file

            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("config", Argument.Required, null, 'f'));
            options.Add(new LongOpt("file-type", Argument.Required, null, 'T'));
            options.Add(new LongOpt("url", Argument.Required, null, 'u'));

            // actions

            options.Add(new LongOpt("erase", Argument.No, null, 'e'));
            options.Add(new LongOpt("first", Argument.No, null, (int)ArgumentE.First));
            options.Add(new LongOpt("last", Argument.No, null, (int)ArgumentE.Last));

            options.Add(new LongOpt("generate", Argument.No, null, (int)ArgumentE.Generate));

            // keysets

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

            // options

            options.Add(new LongOpt("overwrite", Argument.No, null, 'Y'));
            options.Add(new LongOpt("window", Argument.No, null, 'W'));

            options.Add(new LongOpt("dump", Argument.No, null, 'd'));

            options.Add(new LongOpt("keep", Argument.No, null, 'k'));
            options.Add(new LongOpt("no-load-default", Argument.No, null, 'k'));
            options.Add(new LongOpt("no-load-defaults", Argument.No, null, 'k'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // A colon marks an option that takes a value, so f, T and K each need one, while e, t,
            // Y, W, d and k are plain flags.
            optstring += "f:T:eK:tYWdk";
        }

        /// <summary>
        /// Prints the ASCII-art banner.
        /// </summary>
        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____         _           _____           _ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___| |_ ___ ___|     |___ ___ _| |");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_| | | | .'|_ -|  _| -_|  _|   --| .'|  _| . |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_|_|_|__,|___|_| |___|_| |_____|__,|_| |___|");
            Console.WriteLine("      |_|           |___|                                                              ");
        }

        /// <summary>
        /// The help text covers only the file and URL write forms and their options.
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
        /// Opens the card with the reader keys, prints its contents, then checks its signature.
        /// </summary>
        private ExitCode DumpMasterCard()
        {
            // CreateReader returns null for a card it cannot handle, which maps to
            // CardNotSupported.
            MasterCardV2 device = MasterCardV2.CreateReader(smartcard, readerKeyset);

            if (device == null)
            {
                ErrorMessage = "The card is not supported";
                return ExitCode.CardNotSupported;
            }

            if (!quiet)
            {
                Console.WriteLine("Card Type: " + device.GetDescription());
                Console.WriteLine("Card UID: " + BinConvert.ToHex(device.UID));
            }

            // This check runs before Read, and per its message it fails both for unformatted cards
            // and for cards of another keyset.
            if (!device.IsFormatted(true))
            {
                ErrorMessage = "The card is not formatted or does not belong to this keyset!";
                return ExitCode.CardNotSupported;
            }

            if (!device.Read())
            {
                ErrorMessage = "Failed to read the card";
                return ExitCode.CardOperationFailed;
            }

            device.Dump("");
            // The exit code is Success whether or not the signature verifies; the result is only
            // printed.
            if (device.VerifySignature())
                Console.WriteLine("Signature verified OK");
            else
                Console.WriteLine("Signature is invalid");

            return ExitCode.Success;
        }

        /// <summary>
        /// Erases the card with the writer keys, but only after IsErasable confirms it can be
        /// erased.
        /// </summary>
        private ExitCode EraseMasterCard()
        {
            MasterCardV2 device = MasterCardV2.CreateEraser(smartcard, writerKeyset);

            if (device == null)
            {
                ErrorMessage = "The card is not supported";
                return ExitCode.CardNotSupported;
            }

            if (!quiet)
            {
                Console.WriteLine("Card Type: " + device.GetDescription());
                Console.WriteLine("Card UID: " + BinConvert.ToHex(device.UID));
            }

            if (!device.IsErasable())
            {
                ErrorMessage = "The card can't be erased!";
                return ExitCode.CardNotSupported;
            }

            if (!device.Erase())
            {
                ErrorMessage = "Failed to erase the card";
                return ExitCode.CardOperationFailed;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Writer keys built from the default key set. They serve as the --transport fallback and
        /// as the base of the first-step keys in WriteMasterCardFirst.
        /// </summary>
        private ConfigData.WriterKeys transportKeyset = ConfigData.WriterKeys.Create(ConfigData.DefaultKeysE.Default);

        /// <summary>
        /// Loads keysetFileName as writer keys when openWriter is true, otherwise as reader keys,
        /// and stores them in the matching field. On failure it sets ErrorMessage and result and
        /// returns false, and main passes result to CleanupCommon.
        /// </summary>
        private bool OpenKeyset(out ExitCode result, bool openWriter)
        {
            if (String.IsNullOrEmpty(keysetFileName))
            {
                ErrorMessage = "No keyset file specified";
                result = ExitCode.BadArguments;
                return false;
            }

            if (!File.Exists(keysetFileName))
            {
                ErrorMessage = "The keyset file does not exist";
                result = ExitCode.FileNotFound;
                return false;
            }

            logger.trace("Reading keyset file {0}", keysetFileName);

            // The password interaction is installed before loading so it is in place if the file
            // is protected. A command-line password comes first, then the GUI prompt, then the
            // console prompt.
            if (!String.IsNullOrEmpty(keysetPassword))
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
                    result = ExitCode.FileInvalid;
                    return false;
                }
            }
            else
            {
                readerKeyset = ConfigData.ReaderKeys.LoadFromFile(keysetFileName);
                if (readerKeyset == null)
                {
                    ErrorMessage = "The keyset file is invalid or not readable";
                    result = ExitCode.FileInvalid;
                    return false;
                }
            }

            result = ExitCode.Success;
            return true;
        }

        /// <summary>
        /// Generates keys, exports them as JSON, protects them with a password unless told not to,
        /// and saves them to keysetFileName.
        /// </summary>
        private ExitCode GenerateKeyset()
        {
            string name;
            // Without --brand, a zeroed 2-byte brand id is used and the name leaves out the brand;
            // with --brand, the name ends with ", Brand=" followed by the id in hex.
            if (keysetBrandId == null)
            {
                keysetBrandId = new byte[2];
                name = "Key-set for DrariLio devices";
            }
            else
            {
                name = "Key-set for DrariLio devices, Brand=" + BinConvert.ToHex(keysetBrandId);
            }

            // A null result means key generation failed, and nothing is written.
            ConfigData.WriterKeys writerKeys = MasterCardV2.GenerateNewKeys(keysetBrandId, MasterCardV2.EccCurveE.Default);
            if (writerKeys == null)
            {
                ErrorMessage = "Failed to generate new keys";
                return ExitCode.InternalError;
            }

            if (!quiet)
                Console.WriteLine("Key ID: {0}", BinConvert.ToHex(writerKeys.KeyId));

            // Export the keys as JSON

            JSONObject json = writerKeys.ExportJSON(name + ", ID=" + BinConvert.ToHex(writerKeys.KeyId));
            if (json == null)
            {
                ErrorMessage = "Failed to save the keyset as JSON object";
                return ExitCode.InternalError;
            }

            // Wrapping the JSON in a JSONConfig is what gives access to SetProtect and SaveToFile.
            JSONConfig keysetConfig = JSONConfig.Create(json);
            if (keysetConfig == null)
            {
                ErrorMessage = "Failed to save the keyset as JSON file";
                return ExitCode.InternalError;
            }

            // Protect the keyset

            if (keysetWithoutPassword)
            {
                if (!quiet)
                    Console.WriteLine("WARNING: saving the keyset in a plain file");
            }
            else
            {
                // Same password order as in OpenKeyset; the interaction is set before
                // SetProtect(true) so it is in place when protection is applied.
                if (!String.IsNullOrEmpty(keysetPassword))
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

                if (!keysetConfig.SetProtect(true))
                {
                    ErrorMessage = "Failed to protect the keyset";
                    return ExitCode.InternalError;
                }
            }

            // Saving is the last step, so any earlier failure leaves no keyset file behind.
            if (!keysetConfig.SaveToFile(keysetFileName))
            {
                ErrorMessage = "Failed to save the keyset file";
                return ExitCode.InternalError;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Shared write sequence: reject a null card, check that it is empty, format it if needed,
        /// check that it can be written, then write. Each failure stops the sequence with its own
        /// exit code.
        /// </summary>
        private ExitCode WriteMasterCardEx(MasterCardV2 card)
        {
            if (card == null)
            {
                ErrorMessage = "The card is not supported";
                return ExitCode.CardNotSupported;
            }

            if (!quiet)
            {
                Console.WriteLine("Card Type: " + card.GetDescription());
                Console.WriteLine("Card UID: " + BinConvert.ToHex(card.UID));
            }

            // With --overwrite, IsEmpty(false) is still called but the "or" makes its result
            // irrelevant; without it, IsEmpty(true) must return true.
            if (!(card.IsEmpty(!forceOverwrite) || forceOverwrite))
            {
                ErrorMessage = "The card is not empty. Use the --overwrite flag to discard existing content.";
                return ExitCode.CardNotWritable;
            }

            uint card_capacity;
            // Only an unformatted card goes through IsFormattable and Format, and the capacity
            // printed then comes from IsFormattable.
            if (!card.IsFormatted(false, out card_capacity))
            {
                if (!card.IsFormattable(out card_capacity))
                {
                    ErrorMessage = "The card is not formatted, and not formattable";
                    return ExitCode.CardNotSupported;
                }

                if (!quiet)
                    Console.WriteLine(String.Format("Formatting the card (total capacity={0}B)", card_capacity));
                if (!card.Format())
                {
                    ErrorMessage = "Failed to format the card";
                    return ExitCode.CardOperationFailed;
                }
            }

            // Writability is checked after any formatting, so a freshly formatted card is tested
            // in its new state.
            if (!card.IsWritable())
            {
                ErrorMessage = "The card can't be written";
                return ExitCode.CardNotWritable;
            }

            if (!quiet)
                Console.WriteLine("Card UID: " + BinConvert.ToHex(card.UID));

            if (!quiet)
                Console.WriteLine("Writing the card...");

            if (!card.Write())
            {
                ErrorMessage = "Failed to write the card";
                return ExitCode.CardOperationFailed;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// First of two steps. The card is written with the default transport keys, except that
        /// AuthKeyWrite comes from the new keyset. Registers 0x2F3, 0x2F4 and 0x2F5 receive the new
        /// keyset's KeyId, AuthKeyRead and PublicKey.
        /// </summary>
        private ExitCode WriteMasterCardFirst()
        {
            ConfigData.WriterKeys stepKey = ConfigData.WriterKeys.Create(
                transportKeyset.BrandId,
                transportKeyset.KeyId,
                transportKeyset.PublicKey,
                transportKeyset.PrivateKey,
                transportKeyset.AuthKeyRead,
                writerKeyset.AuthKeyWrite);

            ConfigData stepConfig = new ConfigData();
            // Command 0x83 is added unless -k was given.
            if (!noLoadDefaults)
                stepConfig.SetCommand(0x83, false);
            stepConfig.SetConfigurationRegister(0x2F3, writerKeyset.KeyId);
            stepConfig.SetConfigurationRegister(0x2F4, writerKeyset.AuthKeyRead);
            stepConfig.SetConfigurationRegister(0x2F5, writerKeyset.PublicKey);

            // CreateWriter may return null for an unsupported card, and WriteMasterCardEx turns
            // that into CardNotSupported.
            MasterCardV2 device = MasterCardV2.CreateWriter(smartcard, stepKey, stepConfig);
            return WriteMasterCardEx(device);
        }

        /// <summary>
        /// Second step. The card is written with the new keyset's own keys, and registers 0x2F2 to
        /// 0x2F5 are each set to null in the step configuration.
        /// </summary>
        private ExitCode WriteMasterCardLast()
        {
            ConfigData stepConfig = new ConfigData();
            if (!noLoadDefaults)
                stepConfig.SetCommand(0x83, false);
            stepConfig.SetConfigurationRegister(0x2F2, null);
            stepConfig.SetConfigurationRegister(0x2F3, null);
            stepConfig.SetConfigurationRegister(0x2F4, null);
            stepConfig.SetConfigurationRegister(0x2F5, null);

            MasterCardV2 device = MasterCardV2.CreateWriter(smartcard, writerKeyset, stepConfig);
            return WriteMasterCardEx(device);
        }

        /// <summary>
        /// Loads the step configuration from inputFileName using fileType, then writes it with
        /// writerKeyset.
        /// </summary>
        private ExitCode WriteMasterCardFromFile()
        {
            logger.debug("Reading config file {0}", inputFileName);
            if (!File.Exists(inputFileName))
            {
                ErrorMessage = String.Format("File {0} not found", inputFileName);
                return ExitCode.FileNotFound;
            }

            ConfigData stepConfig = ConfigData.LoadFromFile(inputFileName, fileType);
            if (stepConfig == null)
            {
                ErrorMessage = String.Format("Content of file {0} is invalid", inputFileName);
                return ExitCode.FileInvalid;
            }

            // Command 0x83 is skipped when -k was given or when the loaded file sets
            // NoLoadDefaults.
            if (!(noLoadDefaults || stepConfig.NoLoadDefaults))
                stepConfig.SetCommand(0x83, false);

            // Get the keys to use (of the step configuration, or other defaults) and add them

            byte[] value;
            // Values already in the file win; only the registers from 0x2F3 to 0x2F5 that the file
            // lacks are filled from writerKeyset.
            if (!stepConfig.GetConfigurationRegister(0x2F3, out value))
                stepConfig.SetConfigurationRegister(0x2F3, writerKeyset.KeyId);
            if (!stepConfig.GetConfigurationRegister(0x2F4, out value))
                stepConfig.SetConfigurationRegister(0x2F4, writerKeyset.AuthKeyRead);
            if (!stepConfig.GetConfigurationRegister(0x2F5, out value))
                stepConfig.SetConfigurationRegister(0x2F5, writerKeyset.PublicKey);

            MasterCardV2 device = MasterCardV2.CreateWriter(smartcard, writerKeyset, stepConfig);
            return WriteMasterCardEx(device);
        }

        /// <summary>
        /// Downloads the URL to a temp file, hands that file to the file action, then removes the
        /// temp files.
        /// </summary>
        private ExitCode WriteMasterCardFromURL()
        {
            // GetTempFileName creates an empty file at tmpBase, and the download goes to a second
            // name built from it. For a URL ending in "site.json?v=2", the text after '?' or '#'
            // is cut off and the name becomes tmpBase + "-site.json".
            string tmpBase = Path.GetTempFileName();
            string tmpFile = tmpBase + "-" + Path.GetFileName(inputFileName.Split('?', '#')[0]);

            logger.trace("Downloading from URL {0}", inputFileName);
            logger.trace("Downloading to temp file {0}", tmpFile);

            RestClient rest = new RestClient();
            if (!rest.DownloadTextFile(inputFileName, tmpFile))
            {
                ErrorMessage = String.Format("Failed to download from {0}", inputFileName);
                // On a failed download only tmpBase is removed.
                File.Delete(tmpBase);
                return ExitCode.FileNotFound;
            }

            // WriteMasterCardFromFile reads this field, so it must point at the temp file before
            // the call; any error message then names the temp file.
            inputFileName = tmpFile;

            // Temp names from GetTempFileName end in .tmp. A URL ending in '/' therefore gives a
            // tmpFile ending in ".tmp-", and a URL name with no extension such as "config" gives
            // ".tmp-config"; both force JSON. A name such as "site.json" gives ".json" and leaves
            // fileType as it was.
            string ext = Path.GetExtension(inputFileName);
            if (String.IsNullOrEmpty(ext) || ext.ToLower().StartsWith(".tmp") || ext.ToLower().StartsWith("tmp"))
                fileType = "JSON";

            // Both temp files are deleted after the attempt, whatever its result.
            ExitCode result = WriteMasterCardFromFile();
            File.Delete(tmpFile);
            File.Delete(tmpBase);

            return result;
        }
    }
}
