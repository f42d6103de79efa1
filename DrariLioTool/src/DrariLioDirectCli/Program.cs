/*
 * Runs one action per invocation against a DrariLio device, such as reading registers and state,
 * managing the authenticity Seal, authenticating, setting the clock or blanking and locking
 * memory. Argument handling is split across overrides of DrariLioProgram: OverrideArgsOptions and
 * OverrideArgsString declare the options, OnParseArg stores each option into fields, and
 * AfterParseArgs turns the first positional word into an Action and collects the key, passphrase
 * and file arguments that follow it. main then opens a SAM if the action needs one, derives and
 * diversifies the AES secret, and switches on the action, using device, configFile and logger from
 * DrariLioProgram. Each case sets res only on full success, and res picks the exit code handed to
 * CleanupCommon. Listing actions format lines with OutputAdd and print them with DumpOutput, as
 * plain text or JSON.
 */
using System;
using System.Globalization;

using System.Collections.Generic;
using System.Text;
using System.IO;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;

using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Windows;

using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;

namespace DrariLioDirectCli
{
    /// <summary>
    /// The fields below are filled by OnParseArg and AfterParseArgs and are then read by main, so
    /// their values at the start of main reflect the whole command line.
    /// </summary>
    class Program : DrariLioProgram
    {
        /// <summary>
        /// AfterParseArgs sets one value from the action word, and several aliases can map to the
        /// same value. main switches on it. Unknown is the initial value and reaches main's default
        /// branch, which prints "No action specified" and ends with GenericError.
        /// </summary>
        protected enum Action {
            Unknown,
            SelfTest,
            
            SealCreateServerTest,

            SerialNumber,
            Informations,
            Statistics,
            PowerState,
            BatteryState,
            BootloaderFlags,
            DumpConsts,
            DumpConfig,
            DumpTemplates,

            SealCreate,
            SealCreateServer,
            SealCreateSam,
            SealVerify,
            SealVerifySam,
            SealCreateFile,
            SealVerifyFile,

            SealSubject,
            SealSet,
            SealGet,
            SealErase,

            DateTimeGet,
            DateTimeSet,

            AuthenticateFactory,
            AuthenticateAes,
            AuthenticateEcdh,
            ChangeKeyAes,
            GenerateKeyEcdh,
            PassToKeyAes,
            ResetAuthentication,

            LoadDefaults,
            SaveDefaults,
            LockFuses,
            UnlockFuses,

            BlankStats,
            Blank,
            BlankSerno,
            BlankAll,
            
            Wink,
            Apply,
            Reset,
            Shutdown
        };

        Action action = Action.Unknown;
        /// <summary>
        /// Set by -F/--factory. In this class it is only read by Usage, to decide whether to list
        /// the factory commands; it does not gate which actions can run.
        /// </summary>
        bool weAreInFactory = false;
        /// <summary>
        /// Set by any of --no-div, --no-diversify or --no-diversification, which all share option
        /// code 523. When true, main uses the 16-byte key exactly as given in hex or as derived
        /// from the passphrase.
        /// </summary>
        bool dontDiversicateSecrets = false;
        /// <summary>
        /// Set by AfterParseArgs for self-test, seal-create-server-test and the
        /// seal-create-sam-test aliases. Inside main it only switches SealCreateSam to the
        /// dummy-hash path, which never calls the device.
        /// </summary>
        bool dontRequireDevice = false;
        /// <summary>
        /// With -y/--force, AfterParseArgs accepts output file names that already exist; without
        /// it, an existing output file aborts the run before main.
        /// </summary>
        bool forceFileOverWrite = false;
        /// <summary>
        /// With -j, OutputAdd quotes names and text values, and DumpOutput wraps the lines in
        /// braces with commas between them.
        /// </summary>
        bool jsonOutput = false;
        /// <summary>
        /// With -d, AfterParseArgs does not collect output file names. outputFiles then stays null,
        /// so seal-subject, seal-get and seal-create-file print to the console instead of writing a
        /// file.
        /// </summary>
        bool dumpOutput = false;
        /// <summary>
        /// In the register-reading loops, a failed read is skipped rather than ending the loop and
        /// printing an error.
        /// </summary>
        bool ignoreErrors = false;

        /// <summary>
        /// Each lock-* word ORs in its own mask: 0x01 for consts, 0x02 for defaults, 0x08 for seal
        /// and 0xFF for all. Only one action word is parsed per run, so LockFuses receives exactly
        /// that command's mask.
        /// </summary>
        byte lockFusesParameter = 0;
        /// <summary>
        /// Comes from -K/--key-file. The seal actions fall back to a configFile entry with a
        /// default file name when this is empty. auth-factory passes it unchanged, so it may be
        /// null there.
        /// </summary>
        string keyFileName = null;
        /// <summary>
        /// Comes from -r/--reader. When it is null, main substitutes a wildcard pattern. Any value
        /// containing '*' is resolved through SCARD.ReaderLike before the reader is opened.
        /// </summary>
        string samReaderName = null;
        /// <summary>
        /// OnParseArg accepts only 0 or 1 and defaults to 1. The value is cast to byte for every
        /// SAM PKI call.
        /// </summary>
        int samKeyIndex = 1;

        /// <summary>
        /// These three are sent verbatim in the seal server request and stay empty when their
        /// options are absent. In SealCreateServer only, an empty productCode is replaced by the
        /// device's hardware reference.
        /// </summary>
        string productCode = "";
        string orderCode = "";
        string batchNumber = "";

        /// <summary>
        /// Defaults used when --factory-id or --machine-id is not given. OnParseArg rejects
        /// non-numeric values. Both are written into the server request as quoted strings.
        /// </summary>
        int factoryId = 50000;
        int machineId = 51000;

        /// <summary>
        /// These stay null unless their options are given. The SealCreateServer cases fill each
        /// empty one from configFile, with an empty-string default.
        /// </summary>
        string serverUrl = null;
        string serverLogin = null;
        string serverPassword = null;

        /// <summary>
        /// Set from the user|admin word that follows the auth-key, auth-pass, change-key,
        /// change-pass, pass-to-key and auth-ecdh actions. It selects the key for authentication or
        /// key change. It is also the last byte of the diversification input, so the same secret
        /// gives different keys for the two roles.
        /// </summary>
        DirectDevice.KeySelect authKeySelect = DirectDevice.KeySelect.User;
        /// <summary>
        /// Holds 16 bytes from hex (zero-filled for the word BLANK), or is derived from the
        /// passphrase in main. When diversification is on, main replaces it with the diversified
        /// key before the action runs.
        /// </summary>
        byte[] secretKey = null;
        /// <summary>
        /// main turns this into secretKey and then sets it to null, so after that point only the
        /// derived key remains.
        /// </summary>
        string secretPassPhrase = null;
        /// <summary>
        /// A 32-byte key for auth-ecdh, either parsed from 64 hex characters or filled from
        /// DirectDevice.GetRandom when the word BLANK is given.
        /// </summary>
        byte[] privateKey = null;

        /// <summary>
        /// Sized by AfterParseArgs from the action's inOpts and outOpts counts. Before main runs,
        /// input files must already exist and output files must not exist unless --force is set.
        /// </summary>
        String[] inputFiles = null;
        String[] outputFiles = null;
        /// <summary>
        /// showNames turns on register names for the dump-* actions, which are off by default.
        /// hideNames turns them off for stats, where they are on by default. infos always shows the
        /// names produced by FormatEntry.
        /// </summary>
        bool showNames = false;
        bool hideNames = false;
        /// <summary>
        /// inputDate holds {year, month, day} and inputTime holds {hour, minute, second}, both
        /// parsed by OnParseArg. useUtcNotLocal (-u/--utc) keeps device times in UTC instead of
        /// converting them to and from local time.
        /// </summary>
        bool useUtcNotLocal = false;
        int[] inputDate = null;
        int[] inputTime = null;

        /// <summary>
        /// Delegates to the instance method main. Its return value, produced by CleanupCommon,
        /// becomes the process exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            Program app = new Program();
            return app.main(args);
        }
	
        /// <summary>
        /// Formats one "name: value" line and appends it to output for DumpOutput. In JSON mode the
        /// name is quoted, strings and other objects are quoted, and numbers and booleans stay
        /// bare, so each line is a valid JSON member once DumpOutput adds braces and commas. For
        /// example, ("Level", 87.456) in JSON mode gives "Level": 87.46, and in plain mode Level:
        /// 87.46.
        /// </summary>
        public void OutputAdd(List<string> output, string name, object value)
        {
            String name2;
			String value2;

            name2 = name;
			if (jsonOutput)
			{
				name2 = string.Format("\"{0}\"", name2);
			}
			
			// Booleans are written as lowercase literals because bool.ToString yields "True" or
			// "False", which are not JSON literals.
			if (value is bool)
			{
				value2 = ((bool) value) ? "true" : "false";
			}
			else if (value is byte)
			{
				value2 = ((byte) value).ToString();
			}
			else if (value is int)
			{
				value2 = ((int) value).ToString();
			}
			else if (value is uint)
			{
				value2 = ((uint) value).ToString();
			}
			else if (value is long)
			{
				value2 = ((long) value).ToString();
			}
			else if (value is ulong)
			{
				value2 = ((ulong) value).ToString();
			}
			else if (value is double)
			{
                // The fixed en-US culture keeps '.' as the decimal separator whatever the
                // machine's culture is, which keeps JSON output parseable. "##0.00" always shows
                // two decimals, so 3.14159 becomes 3.14 and 0.5 becomes 0.50.
                value2 = string.Format(new CultureInfo("en-US"), "{0:##0.00}", (double)value);
            }
			else if (value is string)
			{
				value2 = (string) value;
				
				if (jsonOutput)
				{
					value2 = string.Format("\"{0}\"", value2);
				}
			}
			else
			{
				// Any other type falls back to ToString. In JSON mode the result is quoted,
				// because the text is not known to be a valid JSON literal.
				value2 = value.ToString();
				
				if (jsonOutput)
				{
					value2 = string.Format("\"{0}\"", value2);
				}
			}
			
			output.Add(string.Format("{0}: {1}", name2, value2));
        }
        
        /// <summary>
        /// Steps run in a fixed order: StartupCommon with the raw args, then the SAM opening, then
        /// key derivation, then the action switch. Each return goes through CleanupCommon. If
        /// StartupCommon fails, the exit code it reports is passed straight through and nothing
        /// else runs.
        /// </summary>
        protected int main(string[] args)
        {
            DrariLioProgram.ExitCode exitCode;
            bool res = false;
            SamAV sam = null;

            /* Initialize VeldaNix DrariLio DIRECT */
            if (!StartupCommon(out exitCode, args))
            {
                return CleanupCommon(exitCode);
            }

            // Only the two SAM actions open a reader. For every other action sam stays null, so no
            // other case may use it. The channel is connected exclusively and stays in use for the
            // rest of the run.
            if (action == Action.SealCreateSam || action == Action.SealVerifySam)
            {
                /* Find and open the SAM */
                if (samReaderName == null)
                {
                    // This default is a wildcard pattern. Because it contains '*', it goes through
                    // the ReaderLike lookup below rather than an exact-name check.
                    samReaderName = "VeldaNix*Contact *";
                }

                // A name with '*' is a pattern, and SCARD.ReaderLike maps it to a concrete reader
                // name, returning null when nothing matches. A name without '*' is used only if
                // SCARD.ReaderExists finds it. Both failures exit with SamReaderNotFound.
                if (samReaderName.Contains("*"))
				{
					string tmp = SCARD.ReaderLike(samReaderName);
					if (tmp == null)
					{
						Console.WriteLine("No PC/SC reader matching \"{0}\"", samReaderName);
                        return CleanupCommon(DrariLioProgram.ExitCode.SamReaderNotFound);
					}
					
					samReaderName = tmp;
				}
				else if (!SCARD.ReaderExists(samReaderName))
				{
					Console.WriteLine("PC/SC reader \"{0}\" not found", samReaderName);
                    return CleanupCommon(DrariLioProgram.ExitCode.SamReaderNotFound);
				}

                logger.trace("Opening PC/SC reader \"{0}\" for SAM", samReaderName);

                SCardChannel channel = new SCardChannel(samReaderName);
                // A missing card is reported as SamNotFound, separately from a missing reader, so
                // the exit code tells the operator whether the reader or the card is absent.
                if (!channel.CardPresent)
                {
					Console.WriteLine("No SAM in reader \"{0}\"", samReaderName);
                    return CleanupCommon(DrariLioProgram.ExitCode.SamNotFound);
                }

                if (!channel.ConnectExclusive())
                {
					Console.WriteLine("Failed to connect to the SAM");
                    return CleanupCommon(DrariLioProgram.ExitCode.SamNotFound);
                }
                
                sam = new SamAV(channel);

                logger.debug("Reading SAM version");

                // ReadVersion acts as the check that the card answers as a SamAV. A card that
                // fails it exits with SamNotFound before any PKI command is sent.
                if (!sam.ReadVersion())
                {
					Console.WriteLine("The card in the reader \"{0}\" does not appear to be a compliant SAM", samReaderName);
                    return CleanupCommon(DrariLioProgram.ExitCode.SamNotFound);
                }
            }

            // A passphrase becomes a key by taking the first 16 bytes of its SHA-256 digest. This
            // runs before diversification, so a passphrase-derived key is diversified in the same
            // way as a hex key. Clearing the passphrase keeps only the derived key around.
            if ((secretKey == null) && (secretPassPhrase != null))
            {
                secretKey = BinUtils.Copy(SHA256.Hash(secretPassPhrase, null), 0, 16);
                secretPassPhrase = null;
                logger.debug("PassPhrase->SecretKey computed");
            }

            // The serial number is read once here. It feeds the diversification input and the
            // header line printed by the listing actions.
            string serialNumber = device.Descriptor.SerialNumber;
            // Diversification runs for every action whenever a secret key is set, including
            // pass-to-key, which therefore prints the diversified key unless --no-div is given.
            // The key becomes the first 16 bytes of HMAC-SHA256 keyed with the secret. Each serial
            // number and key select gives a different HMAC input, so one secret yields a
            // per-device, per-role key.
            if ((secretKey != null) && (!dontDiversicateSecrets))
            {
                logger.trace("Diversicate secret");

                // For example, serial "1A2B3C4D" gives the 6-byte input 01 1A 2B 3C 4D followed by
                // the key-select byte: the marker, then the serial converted from hex, then the
                // role.
                byte[] data = new byte[0];

                /* Marker */
                data = BinUtils.Concat(data, 0x01);

                /* DeviceSerno (32-bit) */
                data = BinUtils.Concat(data, BinConvert.HexToBytes(serialNumber));

                /* Key select */
                data = BinUtils.Concat(data, (byte)authKeySelect);

                logger.debug("Diversification input={0}", BinConvert.ToHex(data));

                secretKey = BinUtils.Copy(SHA256.HMAC(secretKey, data), 0, 16);
                logger.debug("Diversified SecretKey computed");
            }

            // Each case sets res to true only after every step succeeds. Any failure prints a
            // message and breaks with res still false, which turns into GenericError at the end.
            switch (action)
            {
                case Action.SelfTest:
                    if(!Library.SelfTest())
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }
                    break;

                case Action.SerialNumber:
                    {
                        // quiet is read here before this case sets it, so whether the output is
                        // the bare serial or "serno=..." depends on the value quiet had after
                        // parsing.
                        string str = device.Descriptor.SerialNumber;
                        if (quiet)
                        {
                            Console.WriteLine(str);
                        }
                        else
                        {
                            Console.WriteLine("serno=" + str);
                        }
                    }
                    res = quiet = true;
                    break;

                // The loop uses a ushort counter so it can reach 0xFF and then stop; a byte
                // counter would wrap from 0xFF to 0 and never end the loop. Each address is
                // narrowed back to byte for GetData.
                case Action.Informations:
                    {
					    Console.WriteLine("Informations of device {0}", serialNumber);
					
                        List<string> output = new List<string>();
                        for (ushort addr = 0x0000; addr <= 0x00FF; addr++)
                        {
                            byte[] data = null;
                            if (!device.Control.GetData((byte)addr, ref data))
                            {
                                // With --ignore-errors, failures are skipped silently. Otherwise a
                                // failure at address 0 is reported and the loop moves on, while a
                                // failure at any later address is reported and ends the listing.
                                // The lines collected so far are still printed.
                                if (ignoreErrors)
                                    continue;

                                Console.WriteLine("Get data {0:X02} failed", addr);

                                if (addr > 0)
                                    break;
                                else
                                    continue;
                            }

                            // An address that returns no data has no entry and produces no line.
                            if ((data == null) || (data.Length == 0))
                                continue;

                            string name = null;
                            string value_str = null;
                            ulong value_num = 0;
                            // FormatEntry fills in the name and either a text value or a number.
                            // An empty text value means the entry is numeric, so value_num is
                            // printed instead.
                            DirectDevice.GetData.FormatEntry((byte)addr, data, ref name, ref value_str, ref value_num);

                            if (String.IsNullOrEmpty(value_str))
                            {
                                OutputAdd(output, name, value_num);
                            }
                            else
                            {
                                OutputAdd(output, name, value_str);
                            }
                        }

                        DumpOutput(output);
                    }

                    res = quiet = true;
                    break;

                case Action.Statistics:
                    {
					    Console.WriteLine("Statistics of device {0}", serialNumber);
					
                        List<string> output = new List<string>();
                        // Statistics sit at 0x0400–0x04FF. Only 4-byte replies are shown, read as
                        // one unsigned value through BinUtils.ToDword. Replies of any other length
                        // are skipped without a message.
                        for (ushort addr = 0x0400; addr <= 0x04FF; addr++)
                        {
                            byte[] data;
                            if (!device.Control.ReadRegister(addr, out data))
                            {
                                if (ignoreErrors)
                                    continue;

                                // Without --ignore-errors, the first failed read ends the loop,
                                // but the lines already collected are still printed.
                                Console.WriteLine("Read register {0:X04} failed", addr);
                                break;
                            }

                            if ((data == null) || (data.Length != 4))
                                continue;

                            // The address fallback uses only the low byte, so register 0x0412
                            // shows as "12". Register names are the default here, and --no-names
                            // switches to this form.
                            string name = BinConvert.ToHex((byte)(addr & 0xFF));
                            if (!hideNames)
                            {
                                name = DirectDevice.Statistics.GetRegisterName(addr);
                            }

                            ulong value = BinUtils.ToDword(data);
                            OutputAdd(output, name, value);
                        }

                        DumpOutput(output);
                    }

                    res = quiet = true;
                    break;

                case Action.PowerState:
                    {
                        Console.WriteLine("Power state of device {0}", serialNumber);

                        List<string> output = new List<string>();

                        // A null result means the read failed. The header line has already been
                        // printed, and res stays false because it is only set inside the success
                        // branch. The battery and bootloader cases follow the same pattern.
                        DirectDevice.GetData.PowerState powerState = device.Control.GetPowerState();
                        if (powerState == null)
                        {
                            Console.WriteLine("Get power state failed");
                        }
                        else
                        {
                            OutputAdd(output, "HasBattery", powerState.HasBattery);
                            OutputAdd(output, "HasPowerByNetwork", powerState.HasPowerByNetwork);
                            OutputAdd(output, "HasPowerByUSB", powerState.HasPowerByUSB);
                            OutputAdd(output, "HasExternalSupply", powerState.HasExternalSupply);
                            OutputAdd(output, "IsOnBattery", powerState.IsOnBattery);
                            OutputAdd(output, "IsOnNetwork", powerState.IsOnNetwork);
                            OutputAdd(output, "IsOnUSB", powerState.IsOnUSB);
                            OutputAdd(output, "IsOnExternalSupply", powerState.IsOnExternalSupply);
                            OutputAdd(output, "BatteryStatus", powerState.BatteryStatus);
                            OutputAdd(output, "UsbConnectedTo", powerState.UsbConnectedTo);

                            DumpOutput(output);

                            res = quiet = true;
                        }
                    }

                    break;

                case Action.BatteryState:
                    {
					    Console.WriteLine("Battery state of device {0}", serialNumber);
					
                        List<string> output = new List<string>();
                        DirectDevice.GetData.BatteryState batteryState = device.Control.GetBatteryState();
                        if (batteryState == null)
                        {
                            Console.WriteLine("Get battery state failed");
                        }
                        else
                        {
                            OutputAdd(output, "Level", batteryState.Level);
                            OutputAdd(output, "Accumulator", batteryState.Accumulator);
                            OutputAdd(output, "Current", batteryState.Current);
                            OutputAdd(output, "Voltage", batteryState.Voltage);
                            OutputAdd(output, "Temperature", batteryState.Temperature);

                            DumpOutput(output);

                            res = quiet = true;
                        }
                    }

                    break;


                case Action.BootloaderFlags:
                    {
					    Console.WriteLine("Bootloader flags of device {0}", serialNumber);
					
                        List<string> output = new List<string>();
                        DirectDevice.GetData.BootloaderFlags bootloaderFlags = device.Control.GetBootloaderFlags();
                        if (bootloaderFlags == null)
                        {
                            Console.WriteLine("Get bootloader flags failed");
                        }
                        else
                        {
                            OutputAdd(output, "Version", bootloaderFlags.Version);
                            OutputAdd(output, "Timeout", bootloaderFlags.Timeout);
                            OutputAdd(output, "Present", bootloaderFlags.Present);
                            OutputAdd(output, "ColdReset", bootloaderFlags.ColdReset);
                            OutputAdd(output, "JustFlashed", bootloaderFlags.JustFlashed);
                            OutputAdd(output, "HasStorage", bootloaderFlags.HasStorage);
                            OutputAdd(output, "HasVegas", bootloaderFlags.HasVegas);
                            OutputAdd(output, "HasBattery", bootloaderFlags.HasBattery);
                            OutputAdd(output, "HasUsb", bootloaderFlags.HasUsb);
                            OutputAdd(output, "HasEthernet", bootloaderFlags.HasEthernet);
                            OutputAdd(output, "HasAesHW", bootloaderFlags.HasAesHW);
                            // The firmware bounds are formatted as 8 uppercase hex digits, so
                            // 0x8000 becomes "00008000". Because they are strings, they appear
                            // quoted in JSON output.
                            string value = string.Format("{0:X08}", bootloaderFlags.FirmwareBegin);
                            OutputAdd(output, "FirmwareBegin", value);
                            value = string.Format("{0:X08}", bootloaderFlags.FirmwareEnd);
                            OutputAdd(output, "FirmwareEnd", value);
                            OutputAdd(output, "RFU", bootloaderFlags.Rfu);

                            DumpOutput(output);

                            res = quiet = true;
                        }
                    }

                    break;

                case Action.DumpConsts:
                    {
					    Console.WriteLine("Constant registers of device {0}", serialNumber);
					
                        List<string> output = new List<string>();
                        // The constants live at 0x0100–0x01FF. Unlike stats, any non-empty reply
                        // is printed, as hex, and names are shown only with -n, using the low byte
                        // of the address otherwise.
                        for (ushort addr = 0x0100; addr <= 0x01FF; addr++)
                        {
                            byte[] data;
                            // Without --ignore-errors, a failed read ends the loop. With it, the
                            // failed read falls through to the null/empty check below and is
                            // skipped there.
                            if ((!device.Control.ReadRegister(addr, out data)) && (!ignoreErrors))
                            {
                                Console.WriteLine("Read register {0:X04} failed", addr);
                                break;
                            }

                            if ((data == null) || (data.Length == 0))
                                continue;

                            string name = BinConvert.ToHex((byte)(addr & 0xFF));
                            if (showNames)
                            {
                                name = DirectDevice.Constants.GetRegisterName(addr);
                            }

                            string value = BinConvert.ToHex(data);
                            OutputAdd(output, name, value);
                        }

                        DumpOutput(output);
                    }

                    res = quiet = true;
                    break;

                case Action.DumpConfig:
                    {
					    Console.WriteLine("Configuration registers of device {0}", serialNumber);
					
                        List<string> output = new List<string>();
                        // Same scheme as dump-consts for the configuration range 0x0200–0x02FF,
                        // with names taken from DirectDevice.Configuration.
                        for (ushort addr = 0x0200; addr <= 0x02FF; addr++)
                        {
                            byte[] data;
                            if ((!device.Control.ReadRegister(addr, out data)) && (!ignoreErrors))
                            {
                                Console.WriteLine("Read register {0:X04} failed", addr);
                                break;
                            }

                            if ((data == null) || (data.Length == 0))
                                continue;

                            string name = BinConvert.ToHex((byte)(addr & 0xFF));
                            if (showNames)
                            {
                                name = DirectDevice.Configuration.GetRegisterName(addr);
                            }

                            string value = BinConvert.ToHex(data);
                            OutputAdd(output, name, value);
                        }

                        DumpOutput(output);
                    }

                    res = quiet = true;
                    break;

                case Action.DumpTemplates:
                    {
					    Console.WriteLine("Template registers of device {0}", serialNumber);
					
                        List<string> output = new List<string>();
                        // Same scheme again for the template range 0x0300–0x03FF, with names taken
                        // from DirectDevice.Templates.
                        for (ushort addr = 0x0300; addr <= 0x03FF; addr++)
                        {
                            byte[] data;
                            if ((!device.Control.ReadRegister(addr, out data)) && (!ignoreErrors))
                            {
                                Console.WriteLine("Read register {0:X04} failed", addr);
                                break;
                            }

                            if ((data == null) || (data.Length == 0))
                                continue;

                            string name = BinConvert.ToHex((byte)(addr & 0xFF));
                            if (showNames)
                            {
                                name = DirectDevice.Templates.GetRegisterName(addr);
                            }

                            string value = BinConvert.ToHex(data);
                            OutputAdd(output, name, value);
                        }

                        DumpOutput(output);
                    }

                    res = quiet = true;
                    break;

                case Action.BlankStats:
                    // The blank-* actions differ only in the mask they pass to
                    // LoadFactoryConfigEx.
                    if (!device.Control.LoadFactoryConfigEx((ushort)0x0001))
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.Blank:
                    // 0xFFDF is the blank-all mask 0xFFFF with one bit, 0x0020, cleared. That bit
                    // is the mask blank-serno sends on its own, so blank leaves out exactly what
                    // blank-serno blanks.
                    if (!device.Control.LoadFactoryConfigEx((ushort)0xFFDF))
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.BlankSerno:
                    if (!device.Control.LoadFactoryConfigEx((ushort)0x0020))
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.BlankAll:
                    if (!device.Control.LoadFactoryConfigEx((ushort)0xFFFF))
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                // Reads the subject from the device, signs it with the PEM private key file,
                // checks the result with DirectDevice.IsSealValid, and only then writes it. A
                // signature that fails the check is never written. subject and signature are
                // declared here but are in scope for the whole switch block, and SealCreateServer
                // reuses both, so that case depends on these declarations.
                case Action.SealCreate:
                    if (String.IsNullOrEmpty(keyFileName))
                        keyFileName = configFile.ReadString("seal-create-private-key", "DrariLioAuthenticitySeal.private.pem");

                    byte[] subject;
                    if (!device.Control.GetSealSubject(out subject))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    byte[] signature = DirectDevice.CreateSeal_PrivateFile(keyFileName, subject);
                    if (signature == null)
                    {
                        Console.WriteLine("Failed to compute the signature of the Seal");
                        break;
                    }

                    if (!DirectDevice.IsSealValid(subject, signature))
                    {
                        Console.WriteLine("The computed Seal is invalid");
                        break;
                    }

                    if (!device.Control.WriteSealSignature(signature))
                    {
                        Console.WriteLine("Failed to write the Seal into the device");
                        break;
                    }

                    res = true;
                    break;

                case Action.SealCreateServer:
                    // An explicit option wins. Only empty values are taken from configFile, and
                    // the config fallback is an empty string.
                    if (String.IsNullOrEmpty(serverUrl))
                        serverUrl = configFile.ReadString("seal-create-server-url", "");
                    if (String.IsNullOrEmpty(serverLogin))
                        serverLogin = configFile.ReadString("seal-create-server-login", "");
                    if (String.IsNullOrEmpty(serverPassword))
                        serverPassword = configFile.ReadString("seal-create-server-password", "");

                    if (String.IsNullOrEmpty(productCode))
                        productCode = device.Descriptor.HardwareReference;
                    
                    if (!device.Control.GetSealSubject(out subject))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    // The request JSON is built by concatenation, with a fixed set of fields.
                    // Every value is quoted, including the numeric factory and machine codes, so
                    // 50000 is sent as "50000". The last field has no trailing comma.
                    string requestBody = "";
                    requestBody += "{";
                    requestBody += string.Format("\"serno\":\"{0}\",", device.Descriptor.SerialNumber);
                    requestBody += string.Format("\"subject\":\"{0}\",", StrUtils.ToStr(subject));
                    requestBody += string.Format("\"product_name\":\"{0}\",", device.Descriptor.ProductName);
                    requestBody += string.Format("\"product_code\":\"{0}\",", productCode);
                    requestBody += string.Format("\"product_version\":\"{0}\",", device.Descriptor.Version);
                    requestBody += string.Format("\"factory_code\":\"{0}\",", factoryId);
                    requestBody += string.Format("\"machine_code\":\"{0}\",", machineId);
                    // These three fields come from the Windows user domain, the machine name and
                    // the user running the tool.
                    requestBody += string.Format("\"factory_name\":\"{0}\",", Environment.UserDomainName);
                    requestBody += string.Format("\"machine_name\":\"{0}\",", Environment.MachineName);
                    requestBody += string.Format("\"user_name\":\"{0}\",", Environment.UserName);
                    requestBody += string.Format("\"batch_num\":\"{0}\",", batchNumber);
                    requestBody += string.Format("\"order_code\":\"{0}\",", orderCode);
                    requestBody += string.Format("\"software\":\"{0}\"", AppInfo.Name);
                    requestBody += "}";

                    logger.trace("Invoking remote service at {0}", serverUrl);
                    logger.debug("login={0}", serverLogin);
                    // The password is logged as asterisks, or as an empty string when there is
                    // none.
                    logger.debug("password={0}", String.IsNullOrEmpty(serverPassword) ? "" : "********");
                    logger.trace("request={0}", requestBody);
                
                    JSONObject response;
                    // Any exception while creating the client or posting becomes a null response.
                    // A null reply also ends up here, because the trace line then calls ToString
                    // on null inside the try block.
                    try
                    {
                        RestClient client = new RestClient(serverUrl, serverLogin, serverPassword);

                        response = client.POST_Json(null, requestBody, "application/json");

                        logger.trace("response={0}", response.ToString());
                    }
                    catch (Exception ex)
                    {
                        logger.error("Failed to contact remote server, URL={0}", serverUrl);
                        logger.error(ex.Message);
                        response = null;
                    }

                    if (response == null)
                    {
                        Console.WriteLine("Failed to invoke the remote Seal signature service");
                        break;
                    }

                    // The "signature" field must be present and non-empty. Its text is converted
                    // with BinConvert.HexToBytes before being written to the device.
                    string signature_b64 = response.GetString("signature");
                    if (String.IsNullOrEmpty(signature_b64))
                    {
                        Console.WriteLine("The remote Seal signature service failed to compute the Seal");
                        break;
                    }

                    logger.trace("seal={0}", signature_b64);
                    signature = BinConvert.HexToBytes(signature_b64);

                    if (!device.Control.WriteSealSignature(signature))
                    {
                        Console.WriteLine("Failed to write the Seal into the device");
                        break;
                    }

                    res = true;
                    break;

                // Checks the signature server without a device: the request has a fixed serial and
                // product fields, and its subject contains a fresh uppercase GUID, so each run
                // asks for a different signature. The signature text is printed rather than
                // written anywhere.
                case Action.SealCreateServerTest:
                    if (String.IsNullOrEmpty(serverUrl))
                        serverUrl = configFile.ReadString("seal-create-server-url", "");
                    if (String.IsNullOrEmpty(serverLogin))
                        serverLogin = configFile.ReadString("seal-create-server-login", "");
                    if (String.IsNullOrEmpty(serverPassword))
                        serverPassword = configFile.ReadString("seal-create-server-password", "");

                    byte[] subject_test = StrUtils.ToBytes(string.Format("C=FR,ST=Ile-de-France,O=VeldaNix,OU=DrariLio,CN={0}", Guid.NewGuid().ToString().ToUpper()), false);

                    string requestBody_test = "";
                    requestBody_test += "{";
                    requestBody_test += string.Format("\"serno\":\"{0}\",", "00000000");
                    requestBody_test += string.Format("\"subject\":\"{0}\",", StrUtils.ToStr(subject_test));
                    requestBody_test += string.Format("\"product_name\":\"{0}\",", "TEST");
                    requestBody_test += string.Format("\"product_code\":\"{0}\",", "TEST");
                    requestBody_test += string.Format("\"product_version\":\"{0}\",", "1.00");
                    requestBody_test += string.Format("\"factory_code\":\"{0}\",", factoryId);
                    requestBody_test += string.Format("\"machine_code\":\"{0}\",", machineId);
                    requestBody_test += string.Format("\"factory_name\":\"{0}\",", Environment.UserDomainName);
                    requestBody_test += string.Format("\"machine_name\":\"{0}\",", Environment.MachineName);
                    requestBody_test += string.Format("\"user_name\":\"{0}\",", Environment.UserName);
                    requestBody_test += string.Format("\"batch_num\":\"{0}\",", batchNumber);
                    requestBody_test += string.Format("\"order_code\":\"{0}\",", orderCode);
                    requestBody_test += string.Format("\"software\":\"{0}\"", AppInfo.Name);
                    requestBody_test += "}";

                    logger.trace("Invoking remote service at {0}", serverUrl);
                    logger.debug("login={0}", serverLogin);
                    logger.debug("password={0}", String.IsNullOrEmpty(serverPassword) ? "" : "********");
                    logger.trace("request={0}", requestBody_test);
                
                    JSONObject response_test;
                    try
                    {
                        RestClient client = new RestClient(serverUrl, serverLogin, serverPassword);

                        response_test = client.POST_Json(null, requestBody_test, "application/json");

                        logger.trace("response={0}", response_test.ToString());
                    }
                    catch (Exception ex)
                    {
                        logger.error("Failed to contact remote server, URL={0}", serverUrl);
                        logger.error(ex.Message);
                        response_test = null;
                    }

                    if (response_test == null)
                    {
                        Console.WriteLine("Failed to invoke the remote Seal signature service");
                        break;
                    }

                    string signature_b64_test = response_test.GetString("signature");
                    if (String.IsNullOrEmpty(signature_b64_test))
                    {
                        Console.WriteLine("The remote Seal signature service failed to compute the Seal");
                        break;
                    }

                    Console.WriteLine(signature_b64_test);

                    res = true;
                    break;

                case Action.SealVerify:
                    // Without --key-file, the public key file name comes from configFile with a
                    // default name.
                    if (String.IsNullOrEmpty(keyFileName))
                        keyFileName = configFile.ReadString("seal-verify-public-key", "DrariLioAuthenticitySeal.pem");

                    byte[] subject4verify;
                    if (!device.Control.GetSealSubject(out subject4verify))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    byte[] signature4verify;
                    // A failed read and a successful read of nothing are separate outcomes. A null
                    // signature after success means the device holds no Seal.
                    if (!device.Control.ReadSealSignature(out signature4verify))
                    {
                        Console.WriteLine("Failed to get the Seal");
                        break;
                    }

                    if (signature4verify == null)
                    {
                        Console.WriteLine("Seal missing -- the device is not genuine");
                        break;
                    }

                    bool verify = false;
                    // The built-in IsSealValid check, which takes no key file, is used only when
                    // keyFileName is still null after the configuration fallback.
                    if (keyFileName != null)
                    {
                        verify = DirectDevice.IsSealValid_PublicFile(keyFileName, subject4verify, signature4verify);
                    }
                    else
                    {
                        verify = DirectDevice.IsSealValid(subject4verify, signature4verify);
                    }

                    if (!verify)
                    {
                        Console.WriteLine("Seal is invalid -- the device is not genuine");
                        break;
                    }

                    SuccessMessage = "Seal OK -- The device is genuine";
                    res = true;
                    break;

                case Action.SealSubject:
                    byte[] seal_subject;
                    if (!device.Control.GetSealSubject(out seal_subject))
                    {
                        Console.WriteLine("Failed to get subject");
                        break;
                    }

                    // outputFiles is null with -d, so the subject is then printed as UTF-8 text.
                    // Otherwise the raw bytes go to the file that AfterParseArgs checked.
                    if (outputFiles == null)
                        Console.WriteLine("{0}={1}", "subject", StrUtils.ToStr_UTF8(seal_subject));
                    else
                        DrariLioProgram.WriteRawFile(outputFiles[0], seal_subject);

                    res = true;
                    break;

                case Action.SealGet:
                    byte[] seal;
                    if (!device.Control.ReadSealSignature(out seal))
                    {
                        Console.WriteLine("Failed to get the Seal from the device");
                        break;
                    }

                    // As with seal-subject, -d prints the Seal as hex. Otherwise the raw bytes are
                    // written to the output file.
                    if (outputFiles == null)
                        Console.WriteLine("{0}={1}", "seal", BinConvert.ToHex(seal));
                    else
                        DrariLioProgram.WriteRawFile(outputFiles[0], seal);

                    res = true;
                    break;

                case Action.SealSet:
                    // inputFiles[0] was collected by AfterParseArgs and checked to exist there.
                    // The file's raw bytes are written as the signature with no local check.
                    byte[] tmp = DrariLioProgram.ReadRawFile(inputFiles[0]);
                    if (tmp == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                        break;
                    }

                    if (!device.Control.WriteSealSignature(tmp))
                    {
                        Console.WriteLine("Failed to write the Seal");
                        break;
                    }

                    res = true;
                    break;

                case Action.SealErase:
                    // Writing a null signature is how the Seal is erased.
                    if (!device.Control.WriteSealSignature(null))
                    {
                        Console.WriteLine("Failed to erase the Seal");
                        break;
                    }

                    res = true;
                    break;

                case Action.SealCreateSam:
                    // The test aliases reach here without a device. The SAM hashes 48 zero bytes
                    // with SHA-384 and signs the digest with the selected key, which exercises
                    // both PKI commands without touching the device.
                    if (dontRequireDevice)
                    {
                        byte[] dummyHash = new byte[48];
                        byte[] dummyHash2 = null;

                        if (!sam.PKIGenerateHash(SamAV.EPKIHash.SHA384, dummyHash, ref dummyHash2))
                        {
                            Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                            break;
                        }

                        byte[] dummySignature = null;

                        if (!sam.PKIGenerateSignature((byte)samKeyIndex, SamAV.EPKIHash.SHA384, dummyHash2, ref dummySignature))
                        {
                            Console.WriteLine("Failed to compute the Seal using the SAM");
                            break;
                        }

                        res = true;
                        break;
                    }

                    byte[] subject2create;
                    // Real path: the device subject is hashed with SHA-384 on the SAM, the digest
                    // is signed with key samKeyIndex, and the signature is written into the
                    // device.
                    if (!device.Control.GetSealSubject(out subject2create))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    byte[] hash2create = null;
                    if (!sam.PKIGenerateHash(SamAV.EPKIHash.SHA384, subject2create, ref hash2create))
                    {
                        Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                        break;
                    }

                    byte[] signature2create = null;
                    if (!sam.PKIGenerateSignature((byte)samKeyIndex, SamAV.EPKIHash.SHA384, hash2create, ref signature2create))
                    {
                        Console.WriteLine("Failed to compute the Seal using the SAM");
                        break;
                    }

                    if (!device.Control.WriteSealSignature(signature2create))
                    {
                        Console.WriteLine("Failed to write the Seal into the device");
                        break;
                    }

                    res = true;
                    break;

                case Action.SealVerifySam:
                    // The subject is hashed on the SAM first, then the device Seal is read. A
                    // false return from PKIVerifySignature means the command itself failed, while
                    // verify2 carries the verdict, so the two outcomes print different messages.
                    byte[] subject4test;
                    if (!device.Control.GetSealSubject(out subject4test))
                    {
                        Console.WriteLine("Failed to get the subject of the Seal from the device");
                        break;
                    }

                    byte[] hash2verify = null;
                    if (!sam.PKIGenerateHash(SamAV.EPKIHash.SHA384, subject4test, ref hash2verify))
                    {
                        Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                        break;
                    }

                    byte[] signature4test;
                    if (!device.Control.ReadSealSignature(out signature4test))
                    {
                        Console.WriteLine("Failed to get the Seal from the device");
                        break;
                    }

                    bool verify2 = false;
                    if (!sam.PKIVerifySignature((byte)samKeyIndex, SamAV.EPKIHash.SHA384, hash2verify, signature4test, ref verify2))
                    {
                        Console.WriteLine("Failed to verify the Seal using the SAM");
                        break;
                    }

                    if (!verify2)
                    {
                        Console.WriteLine("The Seal is invalid");
                        break;
                    }

                    SuccessMessage = "Seal OK -- The device is genuine";
                    res = true;
                    break;

                case Action.SealCreateFile:
                    // Works on files only. The subject is read from the first input file and
                    // signed with the PEM private key, and the signature is printed as hex with -d
                    // or written raw to the output file.
                    if (String.IsNullOrEmpty(keyFileName))
                        keyFileName = configFile.ReadString("seal-create-private-key", "DrariLioAuthenticitySeal.private.pem");

                    byte[] my_subject2create = DrariLioProgram.ReadRawFile(inputFiles[0]);
                    if (my_subject2create == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                        break;
                    }

                    byte[] my_signature = DirectDevice.CreateSeal_PrivateFile(keyFileName, my_subject2create);
                    if (my_signature == null)
                    {
                        Console.WriteLine("Failed to compute the signature of the Seal");
                        break;
                    }

                    if (outputFiles == null)
                        Console.WriteLine("{0}={1}", "seal", BinConvert.ToHex(my_signature));
                    else
                        DrariLioProgram.WriteRawFile(outputFiles[0], my_signature);

                    res = true;
                    break;

                case Action.SealVerifyFile:
                    if (String.IsNullOrEmpty(keyFileName))
                        keyFileName = configFile.ReadString("seal-verify-public-key", "DrariLioAuthenticitySeal.pem");

                    // Both files are read before either result is checked. A null for either one
                    // is reported by its own name.
                    byte[] my_subject4verify = DrariLioProgram.ReadRawFile(inputFiles[0]);
                    byte[] my_signature4verify = DrariLioProgram.ReadRawFile(inputFiles[1]);
                    if (my_subject4verify == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                        break;
                    }
                    if (my_signature4verify == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[1]);
                        break;
                    }

                    if (!DirectDevice.IsSealValid_PublicFile(keyFileName, my_subject4verify, my_signature4verify))
                    {
                        Console.WriteLine("Seal is invalid");
                        break;
                    }

                    SuccessMessage = "Seal OK";
                    res = true;
                    break;

                case Action.AuthenticateFactory:
                    // keyFileName is passed as given and may be null when --key-file is absent.
                    // This case does not consult configFile.
                    if (!device.AuthenticateFactory(keyFileName))
                    {
                        Console.WriteLine("Authentication failed");
                    }
                    else
                    {
                        SuccessMessage = "Authenticated OK";
                        res = true;
                    }

                    break;

                case Action.AuthenticateAes:
                    // Uses the role selected in AfterParseArgs and the key after the passphrase
                    // and diversification steps in main.
                    if (!device.AuthenticateAES(authKeySelect, secretKey))
                    {
                        Console.WriteLine("Authentication failed");
                    }
                    else
                    {
                        SuccessMessage = "Authenticated OK";
                        res = true;
                    }

                    break;

                case Action.ChangeKeyAes:
                    // Writes the key as prepared by main. A later auth-key or auth-pass with the
                    // same secret, role and --no-div choice on the same device derives the same
                    // value.
                    if (!device.ChangeKeyAES(authKeySelect, secretKey))
                    {
                        Console.WriteLine("Change key failed");
                    }
                    else
                    {
                        SuccessMessage = "Change key OK";

                        res = true;
                    }

                    break;

                case Action.PassToKeyAes:
                    Console.WriteLine(BinConvert.ToHex(secretKey));
                    res = true;
                    break;

                case Action.AuthenticateEcdh:
                    // ECDH authentication passes null as the third argument, so only the role and
                    // the private key vary.
                    if (!device.AuthenticateECDH(authKeySelect, privateKey, null))
                    {
                        Console.WriteLine("Authentication failed");
                    }
                    else
                    {
                        SuccessMessage = "Authenticated OK";
                        res = true;
                    }

                    break;

                case Action.ResetAuthentication:
                    if (!device.ResetAuthentication())
                    {
                        Console.WriteLine("Reset authentication failed");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.DateTimeGet:
                    DateTime dtGetRes = default(DateTime);
                    // The device time is converted with ToLocalTime unless --utc is set.
                    // ToLocalTime treats Utc and Unspecified values as UTC. The output is
                    // zero-padded to a fixed-width year-month-day hour:minute:second form.
                    if (!device.Control.GetDateTime(ref dtGetRes))
                    {
                        Console.WriteLine("Get datetime failed");
                    }
                    else
                    {
                        if (!useUtcNotLocal)
                        {
                            dtGetRes = dtGetRes.ToLocalTime();
                        }
                        Console.WriteLine("{0}={1:D4}-{2:D2}-{3:D2} {4:D2}:{5:D2}:{6:D2}", "datetime", dtGetRes.Year, dtGetRes.Month, dtGetRes.Day, dtGetRes.Hour, dtGetRes.Minute, dtGetRes.Second);

                        SuccessMessage = null;
                        res = true;
                    }
                    break;

                case Action.DateTimeSet:
                    DateTime dtSetDest = default(DateTime);
                    // A complete date and time is used as given, as an Unspecified value. With
                    // only one of the two, the missing part comes from the device clock, or from
                    // UtcNow if the device read fails, shifted to local time unless --utc is set
                    // so that the kept part matches the user's wall clock.
                    if ((inputDate != null) && (inputTime != null))
                    {
                        dtSetDest = new DateTime(inputDate[0], inputDate[1], inputDate[2], inputTime[0], inputTime[1], inputTime[2], DateTimeKind.Unspecified);
                    }
                    else if (inputDate != null)
                    {
                        if (!device.Control.GetDateTime(ref dtSetDest))
                            dtSetDest = DateTime.UtcNow;
                        if (!useUtcNotLocal)
                            dtSetDest = dtSetDest.ToLocalTime();
                        dtSetDest = new DateTime(inputDate[0], inputDate[1], inputDate[2], dtSetDest.Hour, dtSetDest.Minute, dtSetDest.Second, DateTimeKind.Unspecified);
                    }
                    else if (inputTime != null)
                    {
                        // For example, --time 7:5 keeps the current date and sets 07:05:00.
                        if (!device.Control.GetDateTime(ref dtSetDest))
                            dtSetDest = DateTime.UtcNow;
                        if (!useUtcNotLocal)
                            dtSetDest = dtSetDest.ToLocalTime();
                        dtSetDest = new DateTime(dtSetDest.Year, dtSetDest.Month, dtSetDest.Day, inputTime[0], inputTime[1], inputTime[2], DateTimeKind.Unspecified);
                    }
                    else
                    {
                        // With neither option, the device is set to the current UTC time.
                        dtSetDest = DateTime.UtcNow;
                    }
                    // The final conversion treats Unspecified values as local and leaves Utc
                    // values unchanged, so UtcNow passes through as is.
                    if (!useUtcNotLocal)
                        dtSetDest = dtSetDest.ToUniversalTime();

                    res = device.Control.SetDateTime(dtSetDest);
                    if (!res)
                    {
                        Console.WriteLine("Set datetime failed");
                    }
                    break;

                case Action.LockFuses:
                    if (!device.Control.LockFuses(lockFusesParameter))
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.UnlockFuses:
                    // Unlocking always sends the full 0xFF mask, whatever lock command was used
                    // before.
                    if (!device.Control.UnlockFuses(0xFF))
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.SaveDefaults:
                    if (!device.Control.SaveFactoryConfig())
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.LoadDefaults:
                    if (!device.Control.LoadFactoryConfig())
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.Apply:
                    if (!device.Control.ReloadConfig())
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.Reset:
                    if (!device.Control.Reset())
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.Shutdown:
                    if (!device.Control.Shutdown())
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;

                case Action.Wink:
                    if (!device.Control.Wink())
                    {
                        Console.WriteLine("Failed!");
                    }
                    else
                    {
                        res = true;
                    }

                    break;
                
                default:
                    Console.WriteLine("No action specified");
                    break;
            }

            // Every action collapses to two exit codes, Success or GenericError. Failure details
            // are only in the console messages.
            if (res)
                return CleanupCommon(DrariLioProgram.ExitCode.Success);
            else
                return CleanupCommon(DrariLioProgram.ExitCode.GenericError);
        }

        /// <summary>
        /// Prints the lines built by OutputAdd. In JSON mode each line is tab-indented and every
        /// line except the last gets a trailing comma, so ["A: 1", "B: 2"] prints {, then A: 1 with
        /// a comma, then B: 2, then }. An empty list prints only the braces in JSON mode and
        /// nothing in plain mode.
        /// </summary>
        protected void DumpOutput(List<string> lines)
        {
            if (jsonOutput)
            {
                ConsoleWriteLine("{");
            }

            for (int i = 0; i < lines.Count; i++)
            {
                string tmp = lines[i];
                
                if (jsonOutput)
                {
                    if (i == lines.Count-1)
                    {
                        Console.WriteLine("\t{0}", tmp);
                    }
                    else
                    {
                        Console.WriteLine("\t{0},", tmp);
                    }
                }
                else
                {
                    Console.WriteLine(tmp);
                }
            }

            if (jsonOutput)
            {
                ConsoleWriteLine("}");
            }
        }

        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____         _ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|_   _|___ ___| |");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_| | | | . | . | |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___| |_| |___|___|_|");
            Console.WriteLine("      |_|           |___|                              ");
        }

        /// <summary>
        /// The factory section is listed only when weAreInFactory is true, which needs --factory to
        /// have been parsed before the usage text is printed.
        /// </summary>
        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " ACTION [PARAMETERS] [[OPTIONS]]");
            Console.WriteLine();
            Console.WriteLine("Main functions of the DrariLio device");
            Console.WriteLine();

            ConsoleTitle("ACTIONs and PARAMETERS:");
            Console.WriteLine();

            Console.WriteLine("  infos                   Display the information data");
            Console.WriteLine("");
            Console.WriteLine("  stats                   Display the usage statistics");
            Console.WriteLine("");
            Console.WriteLine("  dump-consts [--names|n]");
            Console.WriteLine("                          Dump the constants registers");
            Console.WriteLine("");
            Console.WriteLine("  dump-config [--names|n]");
            Console.WriteLine("                          Dump the configuration registers");
            Console.WriteLine("");
            Console.WriteLine("  dump-templates [--names|-n]");
            Console.WriteLine("                          Dump the templates registers");
            Console.WriteLine("");
            Console.WriteLine("  battery                 Show battery-related data");
            Console.WriteLine("");
            Console.WriteLine("  bootloader              Show the bootloader data");
            Console.WriteLine();

            Console.WriteLine("  auth-key <admin|user> <SECRET KEY> [--no-div]");
            Console.WriteLine("                          Get authenticated using a secret key (provided in hex)");
            Console.WriteLine("  auth-pass <admin|user> \"<SECRET PASSPHRASE>\" [--no-div]");
            Console.WriteLine("                          Get authenticated using a secret passphrase");
            Console.WriteLine("  auth-reset              Clear current authentication state");
            Console.WriteLine("  change-key <admin|user> <NEW SECRET KEY> [--no-div]");
            Console.WriteLine("                          Write a new secret key (provided in hex)");
            Console.WriteLine("  change-pass <admin|user> \"<NEW SECRET PASSPHRASE>\" [--no-div]");
            Console.WriteLine("                          Write a new secret key derived from the passphrase");
            Console.WriteLine("  pass-to-key <admin|user> \"<SECRET PASSPHRASE>\" [--no-div]");
            Console.WriteLine("                          Compute a key from a passphrase");
            Console.WriteLine();

            Console.WriteLine("  datetime-get            Display the device's date & time");
            Console.WriteLine("  datetime-set            Set the device's date & time");
            Console.WriteLine();

            Console.WriteLine("  load-defaults           Load out-of-factory configuration");
            Console.WriteLine();

            Console.WriteLine("  reset                   Reset the device");
            Console.WriteLine("  shutdown                Shutdown the device");
            Console.WriteLine("  wink                    Wink the device");
            Console.WriteLine();

            Console.WriteLine("  seal-verify [--key-file=<PUBLIC KEY (PEM)>]");
            Console.WriteLine("                          Verify the device's authenticity Seal");
            Console.WriteLine("  seal-subject <OUTPUT>   Retrieve the device's Seal subject string");
            Console.WriteLine("  seal-get <OUTPUT>       Read the device's authenticity Seal");
            Console.WriteLine();

            if (weAreInFactory)
            {
                ConsoleTitle("MORE ACTIONs and PARAMETERS for VeldaNix Factory only:");
                Console.WriteLine("  auth-factory [--key-file=<PRIVATE KEY (PEM)>]");
                Console.WriteLine("                          Get authenticated for factory tests and actions");
                Console.WriteLine();

                Console.WriteLine("  seal-set <INPUT>        Write the new device's authenticity Seal");
                Console.WriteLine("  seal-erase              Remove the authenticity Seal from the device");
                Console.WriteLine("  seal-lock               Same as lock-seal");
                Console.WriteLine("  seal-create [--key-file=<PRIVATE KEY (PEM)>]");
                Console.WriteLine("                          Create a new authenticity Seal knowing the private key");
                Console.WriteLine("  seal-create-server [--url=<SIGNATURE REST API>] [--login=<LOGIN>] [--password=<PASSWORD>]");
                Console.WriteLine("                     [-product-code=<CODE>] [--factory-id=<ID>] [--machine-id=<ID>]");
                Console.WriteLine("                     [--order-code=<CODE>] [--batch-num=<NUM>]");
                Console.WriteLine("                          Create a new authenticity Seal using a remote signature server");
                Console.WriteLine("  seal-create-sam [--reader=<SAM READER>] [--key-index=<0|1>]");
                Console.WriteLine("                          Create a new authenticity Seal using a SAM");
                Console.WriteLine("  seal-verify-sam [--reader=<SAM READER>] [--key-index=<0|1>]");
                Console.WriteLine("                          Verify the authenticity Seal using a SAM");
                Console.WriteLine("  seal-create-file <INPUT SUBJECT> <OUTPUT SIGNATURE> [--key-file=<PRIVATE KEY (PEM)>]");
                Console.WriteLine("  seal-verify-file <INPUT SUBJECT> <INPUT SIGNATURE> [--key-file=<PUBLIC KEY (PEM)>]");
                Console.WriteLine();

                Console.WriteLine("  blank-stats             Blank the statistics");
                Console.WriteLine("  blank-all               Blank the whole non-volatile memory");
                Console.WriteLine("  blank                   Blank the whole non-volatile memory but preserve the serial number");
                Console.WriteLine();

                Console.WriteLine("  save-defaults           Save out-of-factory configuration");
                Console.WriteLine();

                Console.WriteLine("  lock-defaults           Lock the out-of-factory configuration");
                Console.WriteLine("  lock-consts             Lock the constants");
                Console.WriteLine("  lock-seal               Lock the authenticity Seal");
                Console.WriteLine("  lock-all                Lock everything");
                Console.WriteLine("  unlock                  Unlock everything");
                Console.WriteLine("  apply                   Apply the new configuration without resetting the device");
                Console.WriteLine();
            }

            ConsoleTitle("OPTIONS:");
            Console.WriteLine("  -d --dump               Dump output to console (instead of writing to output file)");
            Console.WriteLine("  -j --json               Produce a JSON-compliant output");
            Console.WriteLine("  -n --names              Sho the register names in output (default for information and statistics)");
            Console.WriteLine("  -y --force              Allow to overwrite an existing output file (default is no)");
            Console.WriteLine("     --no-div             Don't diversify the secret key (default is to diversify)");
            Console.WriteLine("     --no-names           Don't show the register names in output (use the address instead)");
            Console.WriteLine("     --ignore-errors      Continue even if the device returns an error");
            Console.WriteLine();
        }

        /// <summary>
        /// Each long option maps to a code that OnParseArg switches on. Character codes pair with
        /// the short letters added in OverrideArgsString. Codes from 512 up have no letter, so they
        /// can only be given by their long names.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("reader", Argument.Required, null, (int)'r'));
            options.Add(new LongOpt("key-index", Argument.Required, null, (int)'k'));
            options.Add(new LongOpt("key-file", Argument.Required, null, (int)'K'));

            options.Add(new LongOpt("names", Argument.No, null, (int)'n'));
            options.Add(new LongOpt("date", Argument.Required, null, 512));
            options.Add(new LongOpt("time", Argument.Required, null, 513));
            options.Add(new LongOpt("no-names", Argument.No, null, 514));
            
            options.Add(new LongOpt("url", Argument.Required, null, 515));
            options.Add(new LongOpt("login", Argument.Required, null, 516));
            options.Add(new LongOpt("password", Argument.Required, null, 517));
            options.Add(new LongOpt("factory-id", Argument.Required, null, 518));
            options.Add(new LongOpt("machine-id", Argument.Required, null, 519));
            options.Add(new LongOpt("order-code", Argument.Required, null, 520));
            options.Add(new LongOpt("batch-num", Argument.Required, null, 521));
            options.Add(new LongOpt("product-code", Argument.Required, null, 522));

            // The three spellings share code 523, so any of them sets dontDiversicateSecrets.
            options.Add(new LongOpt("no-div", Argument.No, null, 523));
            options.Add(new LongOpt("no-diversify", Argument.No, null, 523));
            options.Add(new LongOpt("no-diversification", Argument.No, null, 523));

            options.Add(new LongOpt("utc", Argument.No, null, (int)'u'));
            options.Add(new LongOpt("json", Argument.No, null, (int)'j'));
            options.Add(new LongOpt("force", Argument.No, null, (int)'y'));
            options.Add(new LongOpt("dump", Argument.No, null, (int)'d'));
            options.Add(new LongOpt("ignore-errors", Argument.No, null, 767));
            options.Add(new LongOpt("factory", Argument.No, null, (int)'F'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // These letters are appended to the optstring. A trailing colon marks an option that
            // needs an argument, as with r, k and K.
            optstring += "r:k:K:nNujydF";
        }

        /// <summary>
        /// Stores one parsed option. Returning false reports a bad value or an unhandled option
        /// code to the caller.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case (int)'r':
                    samReaderName = arg;
                    break;
                
                // TryParse writes into samKeyIndex directly, so a rejected value may already have
                // replaced the default. The run stops anyway because false is returned.
                case (int)'k':
                    if(!int.TryParse(arg, out samKeyIndex))
                    {
                        Console.WriteLine("Key index is invalid");
                        return false;
                    }
                    if(samKeyIndex < 0 || samKeyIndex > 1)
                    {
                        Console.WriteLine("Key index shall be either 0 or 1");
                        return false;
                    }
                    break;

                case (int)'K':
                    keyFileName = arg;
                    break;

                case 515:
                    serverUrl = arg;
                    break;

                case 516:
                    serverLogin = arg;
                    break;

                case 517:
                    serverPassword = arg;
                    break;

                case 518:
                    if (!int.TryParse(arg, out factoryId))
                    {
                        Console.WriteLine("Factory ID shall be a number");
                        return false;
                    }
                    break;

                case 519:
                    if (!int.TryParse(arg, out machineId))
                    {
                        Console.WriteLine("Machine ID shall be a number");
                        return false;
                    }
                    break;

                case 520:
                    orderCode = arg;
                    break;

                case 521:
                    batchNumber = arg;
                    break;

                case 522:
                    productCode = arg;
                    break;

                case 512:
                    DateTime dd;
                    // The date must match yyyy-MM-dd exactly. Only the year, month and day are
                    // kept, and main combines them with a time.
                    if (!DateTime.TryParseExact(arg, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out dd))
                    {
                        Console.WriteLine("The specified date is invalid. Format shall be YYYY-MM-DD");
                        return false;
                    }
                    inputDate = new int[3];
                    inputDate[0] = dd.Year;
                    inputDate[1] = dd.Month;
                    inputDate[2] = dd.Day;
                    break;

                case 513:
                    DateTime dt;
                    // "H:m:s" is tried first, then "H:m", with one- or two-digit fields. "14:30"
                    // therefore gives 14:30:00 and "7:5:9" gives 07:05:09.
                    if (!DateTime.TryParseExact(arg, "H:m:s", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out dt)
                    && !DateTime.TryParseExact(arg, "H:m", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out dt))
                    {
                        Console.WriteLine("The specified time is invalid. Format shall be HH:MM:SS (or HH:MM)");
                        return false;
                    }
                    inputTime = new int[3];
                    inputTime[0] = dt.Hour;
                    inputTime[1] = dt.Minute;
                    inputTime[2] = dt.Second;
                    break;

                case (int)'u':
                    useUtcNotLocal = true;
                    break;

                case (int)'n':
                    showNames = true;
                    break;

                case 514:
                    hideNames = true;
                    break;

                case 523:
                    dontDiversicateSecrets = true;
                    break;

                case (int)'j':
                    jsonOutput = true;
                    break;

                case (int)'y':
                    forceFileOverWrite = true;
                    break;

                case (int)'d':
                    dumpOutput = true;
                    break;

                case 767:
                    ignoreErrors = true;
                    break;

                case (int)'F':
                    weAreInFactory = true;
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the action word at optind, then takes the positional arguments in a fixed order:
        /// role, hex key, private key, passphrase, input files, output files. Only those the action
        /// flagged are taken. Finally it checks that input files exist and output files do not. For
        /// example, "auth-pass admin "my phrase"" sets AuthenticateAes, then Admin, then
        /// secretPassPhrase. Returning false stops the run before main.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            bool authNeedsKeyType = false;
            bool authNeedsKey = false;
            bool authNeedsPrivateKey = false;
            bool authNeedsPassPhrase = false;
            int inOpts = 0;
            int outOpts = 0;

            // When flagList is set, no action word is parsed and this returns success at once.
            if (flagList)
            {
                return true;
            }

            string tmp = args[optind];
            switch (tmp)
            {
                case "self-test":
                    action = Action.SelfTest;
                    dontRequireDevice = true;
                    break;

                case "serno":
                case "serial-number":
                    action = Action.SerialNumber;
                    break;

                case "infos":
                case "data":
                case "info":
                case "information":
                case "informations":
                    action = Action.Informations;
                    break;

                case "statistic":
                case "stats":
                case "stat":
                case "statistics":
                    action = Action.Statistics;
                    break;
                

                case "power":
                case "pwr":
                    action = Action.PowerState;
                    break;

                case "batt":
                case "battery":
                    action = Action.BatteryState;
                    break;

                case "flags":
                case "boot-flags":
                case "bootloader":
                case "bootloader-flags":
                    action = Action.BootloaderFlags;
                    break;

                case "dump-consts":
                case "dump-constants":
                    action = Action.DumpConsts;
                    break;

                case "dump-config":
                case "dump-cfg":
                case "dump-configuration":
                    action = Action.DumpConfig;
                    break;

                case "dump-templ":
                case "dump-templates":
                case "dump-tpl":
                    action = Action.DumpTemplates;
                    break;

                case "blank":
                    action = Action.Blank;
                    break;

                case "blank-stats":
                case "blank-stat":
                    action = Action.BlankStats;
                    break;

                case "blank-serno":
                    action = Action.BlankSerno;
                    break;

                case "blank-all":
                    action = Action.BlankAll;
                    break;

                case "seal-create":
                    action = Action.SealCreate;
                    break;

                case "seal-create-server":
                    action = Action.SealCreateServer;
                    break;

                case "seal-create-server-test":
                    action = Action.SealCreateServerTest;
                    // The server test needs no device, which is marked here alongside the action.
                    dontRequireDevice = true;
                    break;

                case "seal-verify":
                    action = Action.SealVerify;
                    break;

                case "seal-subject":
                    action = Action.SealSubject;
                    outOpts = 1;
                    break;

                case "seal-set":
                    action = Action.SealSet;
                    inOpts = 1;
                    break;

                case "seal-get":
                    action = Action.SealGet;
                    outOpts = 1;
                    break;

                case "seal-erase":
                    action = Action.SealErase;
                    break;

                // The test aliases select the same action as seal-create-sam and differ only by
                // dontRequireDevice, which main reads to take the dummy-hash path.
                case "seal-create-sam-test":
                case "seal-create-with-sam-test":
                    action = Action.SealCreateSam;
                    dontRequireDevice = true;
                    break;

                case "seal-create-with-sam":
                case "seal-create-sam":
                    action = Action.SealCreateSam;
                    break;

                case "seal-verify-with-sam":
                case "seal-verify-sam":
                    action = Action.SealVerifySam;
                    break;

                // The subject file comes first, then the signature output, matching the order of
                // the inOpts and outOpts loops below.
                case "seal-create-file":
                    action = Action.SealCreateFile;
                    inOpts = 1;
                    outOpts = 1;
                    break;

                case "seal-verify-file":
                    action = Action.SealVerifyFile;
                    inOpts = 2;
                    break;

                case "datetime-get":
                case "datetime":
                    action = Action.DateTimeGet;
                    break;

                case "datetime-set":
                    action = Action.DateTimeSet;
                    break;

                case "auth-factory":
                    action = Action.AuthenticateFactory;
                    break;

                case "auth-key":
                    action = Action.AuthenticateAes;
                    authNeedsKeyType = true;
                    authNeedsKey = true;
                    break;

                case "auth-pass":
                    action = Action.AuthenticateAes;
                    authNeedsKeyType = true;
                    authNeedsPassPhrase = true;
                    break;

                case "pass-to-key":
                    action = Action.PassToKeyAes;
                    authNeedsKeyType = true;
                    authNeedsPassPhrase = true;
                    break;

                case "auth-reset":
                    action = Action.ResetAuthentication;
                    break;

                case "change-key":
                    action = Action.ChangeKeyAes;
                    authNeedsKeyType = true;
                    authNeedsKey = true;
                    break;

                case "change-pass":
                    action = Action.ChangeKeyAes;
                    authNeedsKeyType = true;
                    authNeedsPassPhrase = true;
                    break;

                case "auth-ecdh":
                    action = Action.AuthenticateEcdh;
                    authNeedsKeyType = true;
                    authNeedsPrivateKey = true;
                    break;

                case "load-defaults":
                case "load-default":
                    action = Action.LoadDefaults;
                    break;

                case "save-defaults":
                case "save-default":
                    action = Action.SaveDefaults;
                    break;

                case "lock-all":
                    action = Action.LockFuses;
                    // The lock masks are ORed into lockFusesParameter, which starts at 0.
                    lockFusesParameter |= 0xFF;
                    break;

                case "lock-consts":
                case "lock-constants":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x01;
                    break;

                case "lock-defaults":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x02;
                    break;

                case "seal-lock":
                case "lock-seal":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x08;
                    break;

                case "unlock":
                    action = Action.UnlockFuses;
                    break;

                case "apply":
                    action = Action.Apply;
                    break;

                case "reset":
                    action = Action.Reset;
                    break;

                case "shutdown":
                    action = Action.Shutdown;
                    break;

                case "wink":
                    action = Action.Wink;
                    break;
                default:
                    Console.WriteLine("Unknown action {0}", args[optind]);
                    return false;
            }

            optind++;
            if(action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            if (authNeedsKeyType)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please select the type of the key or passphrase (user or admin)");
                    return false;
                }

                // The role word is case-insensitive. It is read before the key or passphrase, so
                // "auth-key KEY admin" fails.
                tmp = args[optind].ToLower();
                switch (tmp)
                {
                    case "user":
                        authKeySelect = DirectDevice.KeySelect.User;
                        break;

                    case "admin":
                        authKeySelect = DirectDevice.KeySelect.Admin;
                        break;

                    default:
                        Console.WriteLine("Please specify either user or admin {0}", args[optind]);
                        return false;
                }
                optind++;
            }

            if (authNeedsKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the authentication key (16 bytes)");
                    return false;
                }

                // The word BLANK, in any case, gives a zero-filled 16-byte key instead of parsing
                // hex. Any other value must decode to exactly 16 bytes, that is 32 hex characters.
                if (args[optind].ToUpper() == "BLANK")
                {
                    secretKey = new byte[16];
                }
                else
                {
                    secretKey = BinConvert.HexToBytes(args[optind]);
                    if ((secretKey == null) || (secretKey.Length != 16))
                    {
                        Console.WriteLine("The key shall be a 16-byte value (32 hex chars)");
                        return false;
                    }
                }

                optind++;
            }

            if (authNeedsPrivateKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the private key (32 bytes)");
                    return false;
                }

                if (args[optind].ToUpper() == "BLANK")
                {
                    // For auth-ecdh, BLANK draws 32 random bytes instead of parsing hex. Any other
                    // value must decode to exactly 32 bytes.
                    privateKey = DirectDevice.GetRandom(32);
                }
                else
                {
                    privateKey = BinConvert.HexToBytes(args[optind]);
                    if ((privateKey == null) || (privateKey.Length != 32))
                    {
                        Console.WriteLine("The key shall be a 32-byte value (64 hex chars)");
                        return false;
                    }
                }

                optind++;
            }

            if (authNeedsPassPhrase)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the passphrase");
                    return false;
                }

                secretPassPhrase = args[optind];

                optind++;
            }

            /* Check for input & output files */
            if (inOpts > 0)
            {
                // Arguments starting with '-' are passed over without filling a slot: optind moves
                // forward but i does not. This lets options sit between file names, and the loop
                // keeps going until inOpts names are collected or the arguments run out.
                inputFiles = new string[inOpts];
                int i = 0;
                while (i < inOpts)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing input file name");
                        return false;
                    }

                    if (!args[optind].StartsWith("-"))
                    {
                        if (inOpts > 1)
                        {
                            logger.trace("input file {0}/{1}={2}", i, inOpts, args[optind]);
                        }
                        else
                        {
                            logger.trace("input file={0}", args[optind]);
                        }
                        inputFiles[i++] = args[optind];
                    }

                    optind++;
                }
            }

            // With -d, no output names are taken, so outputFiles stays null and main prints to the
            // console. A name left on the command line is then not consumed.
            if ((outOpts > 0) && (!dumpOutput))
            {
                outputFiles = new string[outOpts];
                int i = 0;
                while (i < outOpts)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing output file name");
                        return false;
                    }

                    if (!args[optind].StartsWith("-"))
                    {
                        if (outOpts > 1)
                        {
                            logger.trace("output file {0}/{1}={2}", i, outOpts, args[optind]);
                        }
                        else
                        {
                            logger.trace("output file={0}", args[optind]);
                        }
                        outputFiles[i++] = args[optind];
                    }

                    optind++;
                }
            }

            if (inputFiles != null)
            {
                // File.Exists also returns false for a path that cannot be accessed, so both cases
                // get the same message.
                foreach (string f in inputFiles)
                {
                    if (!File.Exists(f))
                    {
                        Console.WriteLine("File {0} does not exists (or is not readable)", f);
                        return false;
                    }
                }
            }

            if (outputFiles != null)
            {
                foreach (string f in outputFiles)
                {
                    // An existing output file is accepted only with --force. The check runs before
                    // main, so no device action happens when it fails.
                    if (File.Exists(f) && !forceFileOverWrite)
                    {
                        Console.WriteLine("File {0} already exists", f);
                        Console.WriteLine("Use flag --force if you want to overwrite it.");
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
