/*
 * Command-line tool that turns one action word plus options into a single operation on an attached
 * device. The operations include reading and formatting registers and state, managing
 * authentication keys, the clock, fuses and factory defaults, and creating or checking an
 * authenticity seal through a key file, a remote signing service or a SAM smart card. Parsing runs
 * first through the base-class hooks: OnParseArg stores option values in fields, and
 * AfterParseArgs picks the action and consumes its positional arguments. main then prepares shared
 * inputs in a fixed order (SAM connection, passphrase hashing, key diversification) before a
 * switch runs the chosen action. Listing actions collect "name: value" lines through OutputAdd and
 * print them together with DumpOutput, in plain or JSON form.
 */
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;
using VeldaNix.DrariLio.Direct;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DrariLioToolsCLI
{
    /// <summary>
    /// Subclass of the shared CLI base that supplies the option table, banner, usage text and parse
    /// callbacks; everything it parses is kept in the instance fields below for main to read
    /// afterwards.
    /// </summary>
    internal class Program : DrariLioToolCLI
    {
        /// <summary>
        /// Every action main can run. Unknown is the zero value, so a fresh Program starts with it;
        /// each word accepted by AfterParseArgs sets one of the other members, and several words
        /// can map to the same member.
        /// </summary>
        protected enum Action
        {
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
            Shutdown,
            MicoreGetConfigId,
            MicoreSetConfigId,
        };

        /// <summary>
        /// Chosen in AfterParseArgs from the first positional argument and read by the switch in
        /// main.
        /// </summary>
        Action action;

        /// <summary>
        /// Set by -F or --factory; within this class only Usage reads it, to reveal the
        /// factory-only action list.
        /// </summary>
        bool weAreInFactory;
        /// <summary>
        /// Set by --no-div and its two long aliases; when true, main keeps the raw or
        /// passphrase-derived key instead of mixing in the device serial number and key slot.
        /// </summary>
        bool dontDiversicateSecrets;
        /// <summary>
        /// Set for the self-test, server-test and SAM test words; within main it is only read to
        /// pick the SAM test branch of SealCreateSam.
        /// </summary>
        bool dontRequireDevice;
        /// <summary>
        /// Set by -y or --force; without it AfterParseArgs rejects any output path that already
        /// exists.
        /// </summary>
        bool forceFileOverWrite;
        /// <summary>
        /// Set by -j or --json; switches OutputAdd to quoted names and quoted string values, and
        /// DumpOutput to a braced, comma-separated layout.
        /// </summary>
        bool jsonOutput;
        /// <summary>
        /// Set by -d or --dump; AfterParseArgs then collects no output file names, so outputFiles
        /// stays null and file-producing actions print to the console instead.
        /// </summary>
        bool dumpOutput;
        /// <summary>
        /// Lets the register loops keep going past a failed read instead of stopping at the first
        /// failure.
        /// </summary>
        bool ignoreErrors;

        /// <summary>
        /// Bit mask handed to LockFuses. Each lock word ORs its bits into it, and only one action
        /// word is parsed per run, so it holds that word's bits alone; lock-defaults, for example,
        /// gives 0x02.
        /// </summary>
        byte lockFusesParameter;

        /// <summary>
        /// The three seal-server fields start as empty strings, so the request JSON carries empty
        /// values rather than failing when the options are absent; productCode is also filled from
        /// the device hardware reference for the real server action.
        /// </summary>
        string productCode = "";
        string orderCode = "";
        string batchNumber = "";

        /// <summary>
        /// PEM key path from --key-file or -K; the seal actions fill it from the configuration file
        /// when empty, while auth-factory passes it on as given.
        /// </summary>
        string keyFileName;

        /// <summary>
        /// SAM reader name from --reader or -r; it may contain '*' wildcards, which main resolves
        /// to a real reader before connecting.
        /// </summary>
        string samReaderName;
        /// <summary>
        /// SAM key slot used for signing and verifying; it starts at 1 and OnParseArg accepts only
        /// 0 or 1.
        /// </summary>
        int samKeyIndex = 1;

        /// <summary>
        /// Numeric identifiers sent in the seal-server request; each stays 0 unless the matching
        /// option parses as an integer.
        /// </summary>
        int factoryId;
        int machineId;
        /// <summary>
        /// Integer taken from the positional argument after micore-set-config and cast to a byte
        /// when sent, so only its low 8 bits reach the device: 257 would be sent as 1.
        /// </summary>
        int optionId;

        /// <summary>
        /// Seal-server connection settings. An option value wins; otherwise the server cases read
        /// each one from the configuration file, falling back to an empty string.
        /// </summary>
        string serverUrl;
        string serverLogin;
        string serverPassword;

        /// <summary>
        /// User or master key picked by the "user" or "admin" word. It names the key slot for the
        /// AES and ECDH calls, and main also casts it to one byte of the diversification input.
        /// </summary>
        DirectDevice.KeySelect authKeySelect;
        /// <summary>
        /// 16-byte AES key, taken from hex, set to zeros by BLANK, or derived from a passphrase in
        /// main. Unless --no-div is given, main replaces it with its diversified form before any
        /// action uses it.
        /// </summary>
        byte[] secretKey;
        /// <summary>
        /// Passphrase given after the key selector; main hashes it into secretKey only when no hex
        /// key was supplied, then clears this field.
        /// </summary>
        string secretPassPhrase;
        /// <summary>
        /// 32-byte ECDH private key parsed from hex, or 32 random bytes from the device library
        /// when BLANK is given.
        /// </summary>
        byte[] privateKey;
        /// <summary>
        /// Arrays sized by the action's input and output counts in AfterParseArgs. outputFiles
        /// stays null when the action expects no output file or --dump is set, and that null is how
        /// actions decide to print instead.
        /// </summary>
        string[] inputFiles;
        string[] outputFiles;

        /// <summary>
        /// showNames turns on symbolic names for the constant, configuration and template dumps,
        /// and hideNames turns them off for statistics. The information listing uses neither,
        /// because its names come from the library formatter.
        /// </summary>
        bool showNames;
        bool hideNames;
        /// <summary>
        /// When false, times are shown and entered in local time and converted to UTC before being
        /// sent; when true, values pass through as UTC.
        /// </summary>
        bool useUtcNotLocal;

        /// <summary>
        /// Three-element arrays holding year, month, day and hour, minute, second from --date and
        /// --time. Either may be null, and DateTimeSet then fills the missing half from a clock.
        /// </summary>
        int[] inputDate;
        int[] inputTime;

        /// <summary>
        /// Entry point: creates one instance and returns the exit code produced by its main method,
        /// where all parsing and device work happens.
        /// </summary>
        public static int Main(string[] args)
        {
            Program program = new Program();
            return program.main(args);
        }

        /// <summary>
        /// Appends one "name: value" line to output. In JSON mode the name is quoted and strings
        /// and other objects get quoted values, while booleans and numbers stay bare, so the lines
        /// become valid members once DumpOutput wraps them in braces.
        /// </summary>
        public void OutputAdd(List<string> output, string name, object value)
        {
            string strName = name;
            // For example, Level becomes "Level" in JSON mode and stays Level otherwise.
            if (jsonOutput)
                strName = string.Format("\"{0}\"", strName);

            string strValue;
            // Type tests run in order and each primitive is formatted on its own, so booleans
            // print as lowercase true or false as JSON needs, and integers print without quotes.
            // Doubles use the en-US culture with the pattern ##0.00, which gives a dot separator
            // and two decimals whatever the machine culture: 3.14159 gives 3.14 and 1234.5 gives
            // 1234.50. A null value matches none of these tests.
            if (value is bool)
                strValue = ((bool)value) ? "true" : "false";
            else if (value is byte)
                strValue = ((byte)value).ToString();
            else if (value is int)
                strValue = ((int)value).ToString();
            else if (value is uint)
                strValue = ((uint)value).ToString();
            else if (value is long)
                strValue = ((long)value).ToString();
            else if (value is ulong)
                strValue = ((ulong)value).ToString();
            else if (value is double)
                strValue = string.Format(new CultureInfo("en-US"), "{0:##0.00}", (double)value);
            else if (value is string)
                strValue = jsonOutput ? string.Format("\"{0}\"", value) : (string)value;
            else
            {
                // Any other type falls back to its ToString text, quoted in JSON mode; value must
                // not be null here because ToString is called on it.
                strValue = value.ToString();
                if (jsonOutput)
                    strValue = string.Format("\"{0}\"", strValue);
            }

            // The separator is a colon and a space in both modes, which is also JSON member
            // syntax.
            output.Add(string.Format("{0}: {1}", strName, strValue));
        }

        /// <summary>
        /// Runs the whole command. StartupCommon handles shared startup, then main prepares the SAM
        /// and the secret key, runs one action from the switch, and maps the outcome to the process
        /// exit code. Every exit path, early or not, returns through CleanupCommon with an exit
        /// code.
        /// </summary>
        protected int main(string[] args)
        {
            // StartupCommon fills this through ref when startup fails, and it is returned through
            // CleanupCommon in that case.
            ExitCode exitCode = default(ExitCode);
            bool actionSucceeded = false;

            // Everything below reads option fields and action, and main parses nothing itself, so
            // they are expected to be set once this call returns.
            if (!StartupCommon(ref exitCode, args, null))
                return CleanupCommon(exitCode);

            // Stays null unless a SAM action is chosen; only the two SAM cases in the switch use
            // it.
            SamAV samAV = null;

            string deviceSerialNumber;
            // The SAM is opened before the action runs, so a missing or wrong card fails with a
            // card communication error before the action touches the device.
            if ((action == Action.SealCreateSam) || (action == Action.SealVerifySam))
            {
                // Without --reader, a wildcard pattern is used, so the reader is looked up by
                // pattern just as for a user-supplied wildcard.
                if (samReaderName == null)
                    samReaderName = "VeldaNix*Contact *";

                // Does reader name contains joker ?
                if (samReaderName.Contains("*"))
                {
                    // ReaderLike turns the pattern into one concrete reader name, or null when
                    // nothing matches, which ends the run with a command-line error.
                    string selectedReader = SCARD.ReaderLike(samReaderName);
                    if (selectedReader == null)
                    {
                        Console.WriteLine("No PC/SC reader matching \"{0}\"", samReaderName);
                        return CleanupCommon(ExitCode.CommandLineError);
                    }
                    // Later calls need the resolved reader name, not the pattern.
                    samReaderName = selectedReader;
                }
                else if (!SCARD.ReaderExists(samReaderName))
                {
                    Console.WriteLine("PC/SC reader \"{0}\" not found", samReaderName);
                    return CleanupCommon(ExitCode.CommandLineError);
                }

                logger.trace("Opening PC/SC reader \"{0}\" for SAM", samReaderName);
                // Creating the channel does not connect yet. Card presence is checked first, then
                // the exclusive connection keeps other PC/SC clients from sharing the card while
                // it signs or verifies.
                SCardChannel cardChannel = new SCardChannel(samReaderName);
                if (!cardChannel.CardPresent)
                {
                    Console.WriteLine("No SAM in reader \"{0}\"", samReaderName);
                    return CleanupCommon(ExitCode.CardCommunicationError);
                }
                if (!cardChannel.ConnectExclusive())
                {
                    Console.WriteLine("Failed to connect to the SAM");
                    return CleanupCommon(ExitCode.CardCommunicationError);
                }
                // ReadVersion is the first exchange with the card; if it fails, the card is
                // reported as not a compliant SAM rather than as a link problem, though both end
                // with the same exit code.
                samAV = new SamAV(cardChannel);
                logger.debug("Reading SAM version");
                if (!samAV.ReadVersion())
                {
                    Console.WriteLine("The card in the reader \"{0}\" does not appear to be a compliant SAM", samReaderName);
                    return CleanupCommon(ExitCode.CardCommunicationError);
                }
            }

            // Passphrase hashing must come before diversification so that a passphrase-derived key
            // is diversified just like a hex key. A hex key from the command line takes
            // precedence, and for the passphrase actions secretKey starts null.
            if ((secretKey == null) && (secretPassPhrase != null))
            {
                // The key is the first 16 bytes of the SHA-256 digest of the passphrase: the
                // 32-byte digest is cut to its first half to fit a 128-bit AES key.
                secretKey = BinUtils.Copy(SHA256.Hash(secretPassPhrase), 0, 16);
                // Cleared once the key has been derived; nothing later reads it.
                secretPassPhrase = null;
                logger.debug("PassPhrase->SecretKey computed");
            }

            // Read once and reused in the listing headings and as diversification input.
            deviceSerialNumber = device.Descriptor.SerialNumber;

            // Gives each device and each slot its own key: the base key is mixed with the serial
            // number and the key slot, so the same passphrase yields different keys on different
            // devices and for user and admin.
            if ((secretKey != null) && !dontDiversicateSecrets)
            {
                logger.trace("Diversicate secret");
                // The diversification input is a 0x01 byte, then the serial number decoded from
                // hex, then one byte for the key slot; an 8-hex-digit serial such as 0A1B2C3D
                // gives 1 + 4 + 1 = 6 bytes.
                byte[] material = new byte[] { };
                material = BinUtils.Concat(material, (byte)1);
                material = BinUtils.Concat(material, BinConvert.HexToBytes(deviceSerialNumber));
                material = BinUtils.Concat(material, (byte)authKeySelect); // user or admin key ?
                logger.debug("Diversification input={0}", BinConvert.ToHex(material));
                // HMAC-SHA256, keyed with the base key, over that input gives 32 bytes; the first
                // 16 become the key every AES action below uses.
                secretKey = BinUtils.Copy(SHA256.HMAC(secretKey, material), 0, 16);
                logger.debug("SecretKey diversified");
            }

            // Each case sets actionSucceeded only when every step worked; a failed step prints a
            // message and breaks, leaving it false.
            switch (action)
            {
                // Runs the library's built-in self test; no device command is sent in this case.
                case Action.SelfTest:
                    if (!Library.SelfTest())
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                // quiet picks between the bare serial number and the serno= form.
                case Action.SerialNumber:
                    string serialNumber = device.Descriptor.SerialNumber;
                    if (quiet)
                        Console.WriteLine("{0}", serialNumber);
                    else
                        Console.WriteLine("serno=" + serialNumber);
                    // Sets both flags in one assignment, as the listing cases below also do; quiet
                    // is the inherited flag read just above.
                    actionSucceeded = quiet = true;
                    break;

                // Walks the 256 GetData tags and lists every tag that returns data, formatted by
                // the library into a name and either text or a number.
                case Action.Informations:
                    Console.WriteLine("Informations of device {0}", deviceSerialNumber);
                    List<string> output = new List<string>();

                    // The counter is UInt16 so the loop can reach and pass 255; a byte counter
                    // would wrap from 255 to 0 and never end. It is cast to byte for each call.
                    for (UInt16 regAddr = 0; regAddr <= 255; regAddr++)
                    {
                        byte[] regData;
                        if (!device.Control.GetData((byte)regAddr, out regData))
                        {
                            // With --ignore-errors a failing tag is skipped silently. Otherwise
                            // the failure is printed, and then tag 0 is skipped while a failure on
                            // any later tag stops the walk, keeping what was collected so far.
                            if (ignoreErrors)
                                continue;
                            Console.WriteLine("Get data {0:X02} failed", regAddr);
                            if (regAddr <= 0)
                                continue;
                            break;
                        }

                        // Tags that answer with no bytes are left out of the listing.
                        if ((regData != null) && (regData.Length > 0))
                        {
                            string regName;
                            string regString;
                            UInt64 regNumber;
                            // FormatEntry returns a name plus either text or a number. An empty
                            // regString selects regNumber, which OutputAdd prints unquoted even in
                            // JSON.
                            DirectDevice.GetData.FormatEntry((byte)regAddr, regData, out regName, out regString, out regNumber);
                            if (string.IsNullOrEmpty(regString))
                                OutputAdd(output, regName, regNumber);
                            else
                                OutputAdd(output, regName, regString);
                        }
                    }

                    // Printed in one go after the loop, so a walk that stops early still shows
                    // every entry read before the failure.
                    DumpOutput(output);
                    actionSucceeded = quiet = true;
                    break;

                // Reads the 256 statistics registers 0x0400 to 0x04FF and prints each 4-byte one
                // as an unsigned number.
                case Action.Statistics:
                    Console.WriteLine("Statistics of device {0}", deviceSerialNumber);
                    output = new List<string>();

                    for (UInt16 regAddr = 0x0400; regAddr <= 0x04FF; regAddr++)
                    {
                        byte[] regData;
                        // Unlike the information walk, any failure here, including on the first
                        // register, stops the loop unless --ignore-errors is set.
                        if (!device.Control.ReadRegister(regAddr, out regData))
                        {
                            if (ignoreErrors)
                                continue;
                            Console.WriteLine("Read register {0:X04} failed", regAddr);
                            break;
                        }
                        // Only 4-byte answers are taken as counter values; answers of other
                        // lengths are left out.
                        if ((regData != null) && (regData.Length == 4))
                        {
                            // The default label is the low address byte in hex, so 0x0412 gives
                            // 12. It is replaced by the library's register name unless --no-names
                            // was given.
                            string regName = BinConvert.ToHex((byte)(regAddr & 0x00FF));
                            if (!hideNames)
                                regName = DirectDevice.Statistics.GetRegisterName(regAddr);
                            // Bytes are read most-significant first: 00 00 01 2C gives 300.
                            UInt64 regValue = BinUtils.ToDword(regData, BinUtils.Endianness.BigEndian);
                            OutputAdd(output, regName, regValue);
                        }
                    }

                    DumpOutput(output);
                    actionSucceeded = quiet = true;
                    break;

                // The power, battery and bootloader cases each read one structure; a null result
                // means the read failed, so nothing is printed and the action fails.
                case Action.PowerState:
                    Console.WriteLine("Power state of device {0}", deviceSerialNumber);
                    output = new List<string>();
                    DirectDevice.GetData.PowerState powerState = device.Control.GetPowerState();
                    if (powerState == null)
                    {
                        Console.WriteLine("Get power state failed");
                        break;
                    }
                    // Fields are listed in a fixed order, and OutputAdd prints the booleans as
                    // true or false.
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
                    actionSucceeded = quiet = true;
                    break;

                // Same pattern as the power state: each field goes through OutputAdd, which picks
                // its format by the field's runtime type.
                case Action.BatteryState:
                    Console.WriteLine("Battery state of device {0}", deviceSerialNumber);
                    output = new List<string>();
                    DirectDevice.GetData.BatteryState batteryState = device.Control.GetBatteryState();
                    if (batteryState == null)
                    {
                        Console.WriteLine("Get battery state failed");
                        break;
                    }
                    OutputAdd(output, "Level", batteryState.Level);
                    OutputAdd(output, "Accumulator", batteryState.Accumulator);
                    OutputAdd(output, "Current", batteryState.Current);
                    OutputAdd(output, "Voltage", batteryState.Voltage);
                    OutputAdd(output, "Temperature", batteryState.Temperature);
                    DumpOutput(output);
                    actionSucceeded = quiet = true;
                    break;

                case Action.BootloaderFlags:
                    Console.WriteLine("Bootloader flags of device {0}", deviceSerialNumber);
                    output = new List<string>();
                    DirectDevice.GetData.BootloaderFlags flags = device.Control.GetBootloaderFlags();
                    if (flags == null)
                    {
                        Console.WriteLine("Get bootloader flags failed");
                        break;
                    }
                    OutputAdd(output, "Version", flags.Version);
                    OutputAdd(output, "Timeout", flags.Timeout);
                    OutputAdd(output, "Present", flags.Present);
                    OutputAdd(output, "ColdReset", flags.ColdReset);
                    OutputAdd(output, "JustFlashed", flags.JustFlashed);
                    OutputAdd(output, "HasStorage", flags.HasStorage);
                    OutputAdd(output, "HasVegas", flags.HasVegas);
                    OutputAdd(output, "HasBattery", flags.HasBattery);
                    OutputAdd(output, "HasUsb", flags.HasUsb);
                    OutputAdd(output, "HasEthernet", flags.HasEthernet);
                    OutputAdd(output, "HasAesHW", flags.HasAesHW);
                    // Firmware bounds are formatted as 8 upper-case hex digits before OutputAdd,
                    // so they appear as text (quoted in JSON); 0x8000 becomes 00008000.
                    string hexString = string.Format("{0:X08}", flags.FirmwareBegin);
                    OutputAdd(output, "FirmwareBegin", hexString);
                    hexString = string.Format("{0:X08}", flags.FirmwareEnd);
                    OutputAdd(output, "FirmwareEnd", hexString);
                    OutputAdd(output, "RFU", flags.Rfu);
                    DumpOutput(output);
                    actionSucceeded = quiet = true;
                    break;

                // The constant, configuration and template dumps share one shape: 256 registers
                // from a base address, each printed as raw hex bytes.
                case Action.DumpConsts:
                    Console.WriteLine("Constant registers of device {0}", deviceSerialNumber);
                    output = new List<string>();

                    // Constants occupy 0x0100 to 0x01FF; the UInt16 counter lets the loop pass
                    // 0x01FF and end.
                    for (UInt16 regAddr = 0x0100; regAddr <= 0x01FF; regAddr++)
                    {
                        byte[] regData;
                        // A failed read stops the dump unless --ignore-errors is set; with it, the
                        // entry is kept only if the out buffer still holds bytes, per the check
                        // below.
                        if (!device.Control.ReadRegister(regAddr, out regData) && !ignoreErrors)
                        {
                            Console.WriteLine("Read register {0:X04} failed", regAddr);
                            break;
                        }

                        if ((regData != null) && (regData.Length > 0))
                        {
                            // The label defaults to the low address byte in hex and is replaced by
                            // the library name only with --names, the reverse of the statistics
                            // default.
                            string regName = BinConvert.ToHex((byte)(regAddr & 0x00FF));
                            if (showNames)
                                regName = DirectDevice.Constants.GetRegisterName(regAddr);
                            // The value is the raw register content in hex, of whatever length the
                            // device returned; two bytes give four hex digits.
                            string regValue = BinConvert.ToHex(regData);
                            OutputAdd(output, regName, regValue);
                        }
                    }

                    DumpOutput(output);
                    actionSucceeded = quiet = true;
                    break;

                // Configuration registers 0x0200 to 0x02FF are handled exactly like the constants,
                // with names from the configuration table.
                case Action.DumpConfig:
                    Console.WriteLine("Configuration registers of device {0}", deviceSerialNumber);
                    output = new List<string>();

                    for (UInt16 regAddr = 0x0200; regAddr <= 0x02FF; regAddr++)
                    {
                        byte[] regData;
                        if (!device.Control.ReadRegister(regAddr, out regData) && !ignoreErrors)
                        {
                            Console.WriteLine("Read register {0:X04} failed", regAddr);
                            break;
                        }

                        if ((regData != null) && (regData.Length > 0))
                        {
                            string regName = BinConvert.ToHex((byte)(regAddr & 0x00FF));
                            if (showNames)
                                regName = DirectDevice.Configuration.GetRegisterName(regAddr);
                            string regValue = BinConvert.ToHex(regData);
                            OutputAdd(output, regName, regValue);
                        }
                    }

                    DumpOutput(output);
                    actionSucceeded = quiet = true;
                    break;

                // Template registers 0x0300 to 0x03FF get the same handling, with the template
                // name table.
                case Action.DumpTemplates:
                    Console.WriteLine("Template registers of device {0}", deviceSerialNumber);
                    output = new List<string>();

                    for (UInt16 regAddr = 0x0300; regAddr <= 0x03FF; regAddr++)
                    {
                        byte[] regData;
                        if (!device.Control.ReadRegister(regAddr, out regData) && !ignoreErrors)
                        {
                            Console.WriteLine("Read register {0:X04} failed", regAddr);
                            break;
                        }

                        if ((regData != null) && (regData.Length > 0))
                        {
                            string regName = BinConvert.ToHex((byte)(regAddr & 0x00FF));
                            if (showNames)
                                regName = DirectDevice.Templates.GetRegisterName(regAddr);
                            string regValue = BinConvert.ToHex(regData);
                            OutputAdd(output, regName, regValue);
                        }
                    }

                    DumpOutput(output);
                    actionSucceeded = quiet = true;
                    break;

                // The four blank actions differ only in the mask passed to LoadFactoryConfigEx:
                // blank-stats uses 0x0001, blank-serno 0x0020 and blank-all 0xFFFF, while blank
                // uses 0xFFDF, which is 0xFFFF with only bit 0x0020 cleared.
                case Action.BlankStats:
                    if (!device.Control.LoadFactoryConfigEx((ushort)0x0001))
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.Blank:
                    if (!device.Control.LoadFactoryConfigEx((ushort)0xFFDF))
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.BlankSerno:
                    if (!device.Control.LoadFactoryConfigEx((ushort)0x0020))
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.BlankAll:
                    if (!device.Control.LoadFactoryConfigEx((ushort)0xFFFF))
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                // Signs the device's subject with a local private key file and checks the result
                // against the library's built-in public key. Only then is the seal written into
                // the device, so a signature from a key that does not pair with that public key is
                // never stored.
                case Action.SealCreate:
                    {
                        // An empty name falls back to the configuration entry, whose own default
                        // is a bare file name and so resolves against the working directory.
                        if (string.IsNullOrEmpty(keyFileName))
                            keyFileName = configFile.ReadString("seal-create-private-key", "DrariLioAuthenticitySeal.private.pem");

                        // Read subject from device
                        byte[] subject;
                        // The subject comes from the device, so the signature covers the bytes the
                        // device itself reports.
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                            break;
                        }

                        // Create seal using private key
                        byte[] signature = DirectDevice.CreateSeal_PrivateFile(keyFileName, subject);
                        // A null signature is the only failure signal from CreateSeal_PrivateFile.
                        if (signature == null)
                        {
                            Console.WriteLine("Failed to compute the signature of the Seal");
                            break;
                        }

                        // Verify seal using corresponding public key
                        if (!DirectDevice.IsSealValid(subject, signature))
                        {
                            // Reached when the key file's private key does not pair with the
                            // public key built into the library.
                            Console.WriteLine("The computed Seal is invalid");
                            break;
                        }

                        // Write seal into device
                        if (!device.Control.WriteSealSignature(signature))
                        {
                            Console.WriteLine("Failed to write the Seal into the device");
                            break;
                        }

                        actionSucceeded = true;
                    }
                    break;

                // Same write path as seal-create, but the signature comes from a remote REST
                // service that receives the device identity and production details as JSON.
                case Action.SealCreateServer:
                    {
                        // Each connection setting keeps the command-line value if one was given,
                        // otherwise the configuration entry, otherwise an empty string.
                        if (string.IsNullOrEmpty(serverUrl))
                            serverUrl = configFile.ReadString("seal-create-server-url", "");
                        if (string.IsNullOrEmpty(serverLogin))
                            serverLogin = configFile.ReadString("seal-create-server-login", "");
                        if (string.IsNullOrEmpty(serverPassword))
                            serverPassword = configFile.ReadString("seal-create-server-password", "");
                        // Without --product-code, the device's own hardware reference is sent.
                        if (string.IsNullOrEmpty(productCode))
                            productCode = device.Descriptor.HardwareReference;

                        // Read subject from device
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                            break;
                        }

                        // Create seal using remote server
                        string postData = "";
                        // The JSON body is assembled by string formatting with a fixed key order,
                        // and every value is written inside quotes, including the numeric factory
                        // and machine ids.
                        postData += "{";
                        postData += string.Format("\"serno\":\"{0}\",", device.Descriptor.SerialNumber);
                        postData += string.Format("\"subject\":\"{0}\",", StrUtils.ToStr(subject));
                        postData += string.Format("\"product_name\":\"{0}\",", device.Descriptor.ProductName);
                        postData += string.Format("\"product_code\":\"{0}\",", productCode);
                        postData += string.Format("\"product_version\":\"{0}\",", device.Descriptor.Version);
                        postData += string.Format("\"factory_code\":\"{0}\",", factoryId);
                        postData += string.Format("\"machine_code\":\"{0}\",", machineId);
                        // The factory, machine and user names come from the process environment:
                        // user domain name, computer name and user name.
                        postData += string.Format("\"factory_name\":\"{0}\",", Environment.UserDomainName);
                        postData += string.Format("\"machine_name\":\"{0}\",", Environment.MachineName);
                        postData += string.Format("\"user_name\":\"{0}\",", Environment.UserName);
                        postData += string.Format("\"batch_num\":\"{0}\",", batchNumber);
                        postData += string.Format("\"order_code\":\"{0}\",", orderCode);
                        // The last member has no trailing comma, which keeps the body valid JSON.
                        postData += string.Format("\"software\":\"{0}\"", AppInfo.Name);
                        postData += "}";

                        logger.trace("Invoking remote service at {0}", serverUrl);
                        logger.debug("login={0}", serverLogin);
                        // The log shows only whether a password is set, with its value masked.
                        logger.debug("password={0}", string.IsNullOrEmpty(serverPassword) ? "(none)" : "********");
                        logger.trace("request={0}", postData);

                        JSONObject result;
                        // Any exception from building the client or posting is logged and turned
                        // into a null result. If POST_Json returns null, the ToString call in the
                        // trace line throws inside this try, so that case also ends as a null
                        // result.
                        try
                        {
                            RestClient client = new RestClient(serverUrl, serverLogin, serverPassword);
                            result = client.POST_Json(null, postData, "application/json");
                            logger.trace("response={0}", result.ToString());
                        }
                        catch (Exception ex)
                        {
                            logger.error("Failed to contact remote server, URL={0}", serverUrl);
                            logger.error(ex.Message);
                            result = null;
                        }

                        if (result == null)
                        {
                            Console.WriteLine("Failed to invoke the remote Seal signature service");
                            break;
                        }

                        // The service must answer with a "signature" member in hex; if it is
                        // missing or empty, the signing is treated as failed.
                        string seal = result.GetString("signature");
                        if (string.IsNullOrEmpty(seal))
                        {
                            Console.WriteLine("The remote Seal signature service failed to compute the Seal");
                            break;
                        }

                        logger.trace("seal={0}", seal);
                        // The hex text is decoded back to raw bytes before being written to the
                        // device.
                        byte[] signature = BinConvert.HexToBytes(seal);

                        // Write seal into device
                        if (!device.Control.WriteSealSignature(signature))
                        {
                            Console.WriteLine("Failed to write the Seal into the device");
                            break;
                        }

                        actionSucceeded = true;
                    }
                    break;

                // Exercises the remote signing service without a device. The subject is a fresh
                // random GUID inside a fixed distinguished-name pattern, the product fields are
                // fixed literals, and the returned signature is only printed.
                case Action.SealCreateServerTest:
                    {
                        if (string.IsNullOrEmpty(serverUrl))
                            serverUrl = configFile.ReadString("seal-create-server-url", "");
                        if (string.IsNullOrEmpty(serverLogin))
                            serverLogin = configFile.ReadString("seal-create-server-login", "");
                        if (string.IsNullOrEmpty(serverPassword))
                            serverPassword = configFile.ReadString("seal-create-server-password", "");

                        // A new GUID on each run gives each test subject a different name; ToUpper
                        // puts the GUID in capitals.
                        byte[] subject = StrUtils.ToBytes(string.Format("C=FR,ST=Ile-de-France,O=VeldaNix,OU=DrariLio,CN={0}", Guid.NewGuid().ToString().ToUpper()), false);

                        // Create seal using remote server
                        string postData = "";
                        postData += "{";
                        // The serial number and product fields are constants here, while the
                        // factory, machine, batch and order values still come from the options.
                        postData += string.Format("\"serno\":\"{0}\",", "00000000");
                        postData += string.Format("\"subject\":\"{0}\",", StrUtils.ToStr(subject));
                        postData += string.Format("\"product_name\":\"{0}\",", "TEST");
                        postData += string.Format("\"product_code\":\"{0}\",", "TEST");
                        postData += string.Format("\"product_version\":\"{0}\",", "1.00");
                        postData += string.Format("\"factory_code\":\"{0}\",", factoryId);
                        postData += string.Format("\"machine_code\":\"{0}\",", machineId);
                        postData += string.Format("\"factory_name\":\"{0}\",", Environment.UserDomainName);
                        postData += string.Format("\"machine_name\":\"{0}\",", Environment.MachineName);
                        postData += string.Format("\"user_name\":\"{0}\",", Environment.UserName);
                        postData += string.Format("\"batch_num\":\"{0}\",", batchNumber);
                        postData += string.Format("\"order_code\":\"{0}\",", orderCode);
                        postData += string.Format("\"software\":\"{0}\"", AppInfo.Name);
                        postData += "}";

                        logger.trace("Invoking remote service at {0}", serverUrl);
                        logger.debug("login={0}", serverLogin);
                        logger.debug("password={0}", string.IsNullOrEmpty(serverPassword) ? "(none)" : "********");
                        logger.trace("request={0}", postData);

                        JSONObject result;
                        try
                        {
                            RestClient client = new RestClient(serverUrl, serverLogin, serverPassword);
                            result = client.POST_Json(null, postData, "application/json");
                            logger.trace("response={0}", result.ToString());
                        }
                        catch (Exception ex)
                        {
                            logger.error("Failed to contact remote server, URL={0}", serverUrl);
                            logger.error(ex.Message);
                            result = null;
                        }

                        if (result == null)
                        {
                            Console.WriteLine("Failed to invoke the remote Seal signature service");
                            break;
                        }

                        string seal = result.GetString("signature");
                        if (string.IsNullOrEmpty(seal))
                        {
                            Console.WriteLine("The remote Seal signature service failed to compute the Seal");
                            break;
                        }

                        // The hex signature is printed as received and is not written anywhere.
                        Console.WriteLine(seal);

                        // Success here only means the service returned a non-empty signature for
                        // the test subject.
                        actionSucceeded = true;
                    }
                    break;

                // Reads both the subject and the stored seal from the device and checks them with
                // a public key: the PEM file when a name is available, otherwise the key built
                // into the library.
                case Action.SealVerify:
                    {
                        // Without --key-file the configured public key path is used, defaulting to
                        // a bare PEM file name.
                        if (string.IsNullOrEmpty(keyFileName))
                            keyFileName = configFile.ReadString("seal-verify-public-key", "DrariLioAuthenticitySeal.pem");

                        // Read subject from device
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                            break;
                        }

                        // Read seal from device
                        byte[] signature;
                        // A failed read and a read that succeeds with no seal are reported
                        // separately: the first is a communication failure, and the second means
                        // the device holds no seal.
                        if (!device.Control.ReadSealSignature(out signature))
                        {
                            Console.WriteLine("Failed to get the Seal");
                            break;
                        }
                        if (signature == null)
                        {
                            Console.WriteLine("Seal missing -- the device is not genuine");
                            break;
                        }

                        // Verify seal using corresponding public key
                        bool valid = false;
                        if (keyFileName != null)
                            valid = DirectDevice.IsSealValid_PublicFile(keyFileName, subject, signature);
                        else
                            valid = DirectDevice.IsSealValid(subject, signature);

                        if (!valid)
                        {
                            Console.WriteLine("Seal is invalid -- the device is not genuine");
                            break;
                        }

                        // SuccessMessage is the inherited field that this method sets for the
                        // verify and authenticate actions and clears for datetime-get.
                        SuccessMessage = "Seal OK -- The device is genuine";
                        actionSucceeded = true;
                    }
                    break;

                // Prints the subject as UTF-8 text, or writes the raw bytes to the output file
                // when one was collected.
                case Action.SealSubject:
                    byte[] deviceSubject;
                    if (!device.Control.GetSealSubject(out deviceSubject))
                    {
                        Console.WriteLine("Failed to get subject");
                    }
                    else
                    {
                        // outputFiles is null when --dump was given, so in that case the subject
                        // goes to the console.
                        if (outputFiles == null)
                            Console.WriteLine("{0}={1}", "subject", StrUtils.ToStr_UTF8(deviceSubject));
                        else
                            WriteRawFile(outputFiles[0], deviceSubject);
                        actionSucceeded = true;
                    }
                    break;

                case Action.SealGet:
                    byte[] deviceSignature;
                    if (!device.Control.ReadSealSignature(out deviceSignature))
                    {
                        Console.WriteLine("Failed to get the Seal from the device");
                    }
                    else
                    {
                        // Console output shows the seal as hex, while a file receives the raw
                        // bytes.
                        if (outputFiles == null)
                            Console.WriteLine("{0}={1}", "seal", BinConvert.ToHex(deviceSignature));
                        else
                            WriteRawFile(outputFiles[0], deviceSignature);
                        actionSucceeded = true;
                    }
                    break;

                // Reads the raw signature from the single input file given after the action word;
                // AfterParseArgs has already checked that the file exists.
                case Action.SealSet:
                    byte[] signatureToWrite = ReadRawFile(inputFiles[0]);
                    if (signatureToWrite == null)
                    {
                        Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                        break;
                    }

                    // The file's bytes go to the device as read.
                    if (!device.Control.WriteSealSignature(signatureToWrite))
                    {
                        Console.WriteLine("Failed to write the Seal");
                        break;
                    }

                    actionSucceeded = true;
                    break;

                case Action.SealErase:
                    // Passing null to WriteSealSignature is how the seal is erased.
                    if (!device.Control.WriteSealSignature(null))
                    {
                        Console.WriteLine("Failed to erase the Seal");
                        break;
                    }

                    actionSucceeded = true;
                    break;

                // Two modes share this action: the test words set dontRequireDevice and only
                // exercise the SAM, while the normal words sign the device subject and write the
                // result.
                case Action.SealCreateSam:
                    if (dontRequireDevice)
                    {
                        // The test hashes 48 zero bytes with SHA-384 in the SAM and signs that
                        // hash with the selected key; the signature is dropped, so success only
                        // shows that the SAM can hash and sign.
                        byte[] fakeSubject = new byte[48];
                        byte[] fakeHash;
                        if (!samAV.PKIGenerateHash(SamAV.EPKIHash.SHA_384, fakeSubject, out fakeHash))
                        {
                            Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                            break;
                        }
                        byte[] fakeSignature;
                        if (!samAV.PKIGenerateSignature((byte)samKeyIndex, SamAV.EPKIHash.SHA_384, fakeHash, out fakeSignature))
                        {
                            Console.WriteLine("Failed to compute the Seal using the SAM");
                            break;
                        }
                        actionSucceeded = true;
                    }
                    else
                    {
                        // Read subject from device
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                            break;
                        }

                        // Compute hash of the subject
                        byte[] hash;
                        // The SAM computes the SHA-384 hash of the subject itself, and the signing
                        // call takes that hash together with the same hash type.
                        if (!samAV.PKIGenerateHash(SamAV.EPKIHash.SHA_384, subject, out hash))
                        {
                            Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                            break;
                        }

                        // Compute the seal using the SAM embedded private key
                        byte[] signature;
                        // samKeyIndex, already limited to 0 or 1 by OnParseArg, picks the SAM key
                        // slot.
                        if (!samAV.PKIGenerateSignature((byte)samKeyIndex, SamAV.EPKIHash.SHA_384, hash, out signature))
                        {
                            Console.WriteLine("Failed to compute the Seal using the SAM");
                            break;
                        }

                        // Write seal into device
                        if (!device.Control.WriteSealSignature(signature))
                        {
                            Console.WriteLine("Failed to write the Seal into the device");
                            break;
                        }

                        // Success means the subject was read, hashed, signed and written, in that
                        // order.
                        actionSucceeded = true;
                    }
                    break;

                // Mirrors seal-create-sam: the SAM hashes the device subject, the stored seal is
                // read, and then the SAM verifies it with the key in the same slot.
                case Action.SealVerifySam:
                    {
                        // Read subject from device
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                            break;
                        }

                        // Compute hash of the subject
                        byte[] hash;
                        if (!samAV.PKIGenerateHash(SamAV.EPKIHash.SHA_384, subject, out hash))
                        {
                            Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                            break;
                        }

                        // Read seal from device
                        byte[] signature;
                        if (!device.Control.ReadSealSignature(out signature))
                        {
                            Console.WriteLine("Failed to get the Seal from the device");
                            break;
                        }

                        // Verify the seal using the SAM embedded public key
                        bool valid;
                        // The return value reports whether the SAM command ran, and valid carries
                        // the verdict, so a failed command and a bad seal produce different
                        // messages.
                        if (!samAV.PKIVerifySignature((byte)samKeyIndex, SamAV.EPKIHash.SHA_384, hash, signature, out valid))
                        {
                            Console.WriteLine("Failed to verify the Seal using the SAM");
                            break;
                        }
                        if (!valid)
                        {
                            Console.WriteLine("The Seal is invalid");
                            break;
                        }

                        SuccessMessage = "Seal OK -- The device is genuine";
                        actionSucceeded = true;
                    }
                    break;

                // Offline signing: the subject comes from the first input file instead of a
                // device, and the result is printed as hex or written as raw bytes to the output
                // file.
                case Action.SealCreateFile:
                    {
                        // Same key-file fallback as seal-create.
                        if (string.IsNullOrEmpty(keyFileName))
                            keyFileName = configFile.ReadString("seal-create-private-key", "DrariLioAuthenticitySeal.private.pem");

                        // Read subject from input file
                        byte[] subject = ReadRawFile(inputFiles[0]);
                        if (subject == null)
                        {
                            Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                            break;
                        }

                        // Create seal using private key
                        byte[] signature = DirectDevice.CreateSeal_PrivateFile(keyFileName, subject);
                        if (signature == null)
                        {
                            Console.WriteLine("Failed to compute the signature of the Seal");
                            break;
                        }

                        // Write seal into output file
                        if (outputFiles == null)
                            Console.WriteLine("{0}={1}", "seal", BinConvert.ToHex(signature));
                        else
                            WriteRawFile(outputFiles[0], signature);

                        actionSucceeded = true;
                    }
                    break;

                // Offline check of a subject file against a signature file, using the public key
                // file; no device command is sent.
                case Action.SealVerifyFile:
                    {
                        if (string.IsNullOrEmpty(keyFileName))
                            keyFileName = configFile.ReadString("seal-verify-public-key", "DrariLioAuthenticitySeal.pem");

                        // Read subject and seal from input files
                        byte[] subject = ReadRawFile(inputFiles[0]);
                        // Both files are read before either result is checked, and the error
                        // message names the first file that could not be read.
                        byte[] signature = ReadRawFile(inputFiles[1]);
                        if (subject == null)
                        {
                            Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                            break;
                        }
                        if (signature == null)
                        {
                            Console.WriteLine("Failed to read file {0}", inputFiles[1]);
                            break;
                        }

                        // Verify seal using corresponding public key
                        if (!DirectDevice.IsSealValid_PublicFile(keyFileName, subject, signature))
                        {
                            Console.WriteLine("Seal is invalid");
                            break;
                        }

                        SuccessMessage = "Seal OK";
                        actionSucceeded = true;
                    }
                    break;

                // AuthenticateFactory receives keyFileName as given, possibly null, because this
                // action has no configuration fallback.
                case Action.AuthenticateFactory:
                    if (!device.AuthenticateFactory(keyFileName))
                        Console.WriteLine("Authentication failed");
                    else
                    {
                        SuccessMessage = "Authenticated OK";
                        actionSucceeded = true;
                    }
                    break;

                // The secretKey that reaches this call has already been through passphrase hashing
                // and, unless --no-div was given, diversification in main.
                case Action.AuthenticateAes:
                    if (!device.AuthenticateAES(authKeySelect, secretKey))
                        Console.WriteLine("Authentication failed");
                    else
                    {
                        SuccessMessage = "Authenticated OK";
                        actionSucceeded = true;
                    }
                    break;

                // Writes secretKey into the selected slot. change-pass derives it the same way
                // auth-pass does, so a later auth-pass with the same passphrase, slot and device
                // reproduces the key.
                case Action.ChangeKeyAes:
                    if (!device.ChangeKeyAES(authKeySelect, secretKey))
                        Console.WriteLine("Change key failed");
                    else
                    {
                        SuccessMessage = "Change key OK";
                        actionSucceeded = true;
                    }
                    break;

                case Action.PassToKeyAes:
                    // The key printed is already diversified unless --no-div was given.
                    Console.WriteLine(BinConvert.ToHex(secretKey));
                    actionSucceeded = true;
                    break;

                // The private key here is either parsed hex or 32 random bytes chosen during
                // argument parsing.
                case Action.AuthenticateEcdh:
                    if (!device.AuthenticateECDH(authKeySelect, privateKey, null))
                        Console.WriteLine("Authentication failed");
                    else
                    {
                        SuccessMessage = "Authenticated OK";
                        actionSucceeded = true;
                    }
                    break;

                // Clears the device's current authentication state; no key is needed.
                case Action.ResetAuthentication:
                    if (!device.ResetAuthentication())
                        Console.WriteLine("Reset authentication failed");
                    else
                        actionSucceeded = true;
                    break;

                // Converts the device time to local time unless --utc is given, then prints it as
                // year-month-day hour:minute:second with zero padding.
                case Action.DateTimeGet:
                    DateTime dateTime;
                    if (!device.Control.GetDateTime(out dateTime))
                        Console.WriteLine("Get datetime failed");
                    else
                    {
                        // ToLocalTime treats a value whose Kind is Unspecified as UTC, so a device
                        // time without a Kind is taken as UTC.
                        if (!useUtcNotLocal)
                            dateTime = dateTime.ToLocalTime();
                        Console.WriteLine("{0}={1:D4}-{2:D2}-{3:D2} {4:D2}:{5:D2}:{6:D2}",
                            "datetime",
                            dateTime.Year, dateTime.Month, dateTime.Day,
                            dateTime.Hour, dateTime.Minute, dateTime.Second);
                        // SuccessMessage is cleared in this case only.
                        SuccessMessage = null;
                        actionSucceeded = true;
                    }
                    break;

                // Builds the new device time from --date and --time. Any part not given comes from
                // the device clock, or from the PC's UTC clock when the device cannot be read, and
                // the result is sent in UTC.
                case Action.DateTimeSet:
                    {
                        DateTime newDateTime;

                        if ((inputDate != null) && (inputTime != null))
                        {
                            // Both given: the values are used as entered, with Kind Unspecified,
                            // so the final ToUniversalTime treats them as local time unless --utc
                            // is set.
                            newDateTime = new DateTime(inputDate[0], inputDate[1], inputDate[2], inputTime[0], inputTime[1], inputTime[2], DateTimeKind.Unspecified);
                        }
                        else if (inputDate != null)
                        {
                            // Date only: the current time of day is kept. The base time is
                            // converted to local first so that the kept hour, minute and second
                            // are the ones the user sees; a device at 10:00 UTC in a UTC+2 zone
                            // keeps 12:00 local, which becomes 10:00 UTC again after the final
                            // conversion.
                            if (!device.Control.GetDateTime(out newDateTime))
                                newDateTime = DateTime.UtcNow;
                            if (!useUtcNotLocal)
                                newDateTime = newDateTime.ToLocalTime();
                            newDateTime = new DateTime(inputDate[0], inputDate[1], inputDate[2], newDateTime.Hour, newDateTime.Minute, newDateTime.Second, DateTimeKind.Unspecified);
                        }
                        else if (inputTime != null)
                        {
                            // Time only: the current date is kept and the time replaced;
                            // --time=08:30 in a UTC+2 zone is sent as 06:30 UTC, and with --utc it
                            // is sent as 08:30.
                            if (!device.Control.GetDateTime(out newDateTime))
                                newDateTime = DateTime.UtcNow;
                            if (!useUtcNotLocal)
                                newDateTime = newDateTime.ToLocalTime();
                            newDateTime = new DateTime(newDateTime.Year, newDateTime.Month, newDateTime.Day, inputTime[0], inputTime[1], inputTime[2], DateTimeKind.Unspecified);
                        }
                        else
                            newDateTime = DateTime.UtcNow;

                        // ToUniversalTime leaves a Utc-kind value such as DateTime.UtcNow
                        // unchanged and converts Unspecified values from local time, so only the
                        // values built above are shifted.
                        if (!useUtcNotLocal)
                            newDateTime = newDateTime.ToUniversalTime();

                        // The device's answer to SetDateTime becomes the action result.
                        actionSucceeded = device.Control.SetDateTime(newDateTime);
                        if (!actionSucceeded)
                            Console.WriteLine("Set datetime failed");
                    }
                    break;

                case Action.LockFuses:
                    // Sends the mask built from the lock word, while unlock always sends 0xFF,
                    // every bit set.
                    if (!device.Control.LockFuses(lockFusesParameter))
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.UnlockFuses:
                    if (!device.Control.UnlockFuses(0xFF))
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                // Save, load, apply, reset, shutdown and wink are single device commands, and each
                // command's boolean answer becomes the action result.
                case Action.SaveDefaults:
                    if (!device.Control.SaveFactoryConfig())
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.LoadDefaults:
                    if (!device.Control.LoadFactoryConfig())
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.Apply:
                    if (!device.Control.ReloadConfig())
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.Reset:
                    if (!device.Control.Reset())
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.Shutdown:
                    if (!device.Control.Shutdown())
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                case Action.Wink:
                    if (!device.Control.Wink())
                        Console.WriteLine("Failed!");
                    else
                        actionSucceeded = true;
                    break;

                // Reads the configuration number currently in use and prints it in decimal.
                case Action.MicoreGetConfigId:
                    byte cfgId;
                    if(!device.Control.MicoreGetConfigId(out cfgId))
                        Console.WriteLine("Micore Get Config Id failed");
                    else {
                        Console.WriteLine("Micore use configuration number {0}", cfgId);
                        actionSucceeded = true;
                    }
                    break;
                case Action.MicoreSetConfigId:
                    // optionId, parsed from the positional argument, is narrowed to one byte for
                    // the device call.
                    if (!device.Control.MicoreSetConfigId((byte)optionId))
                        Console.WriteLine("Micore Set Config Id failed");
                    else
                        actionSucceeded = true;
                    break;
                // Any action without its own case lands here and ends unsuccessful.
                default:
                    Console.WriteLine("No action specified");
                    break;
            }

            // Every failed action maps to the same AppCommunicationError code, whatever step
            // failed; only startup and SAM problems use other codes.
            if (actionSucceeded)
                return CleanupCommon(ExitCode.OK);
            else
                return CleanupCommon(ExitCode.AppCommunicationError);
        }

        /// <summary>
        /// Prints the collected lines. In JSON mode they are wrapped in braces and tab-indented,
        /// with a comma after every line but the last: the lines "A": 1 and "B": 2 print as an
        /// opening brace, a tab and "A": 1 with a comma, a tab and "B": 2, then a closing brace. An
        /// empty list prints just the two braces.
        /// </summary>
        protected void DumpOutput(List<string> lines)
        {
            if (jsonOutput)
                ConsoleWriteLine("{");

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                if (jsonOutput)
                {
                    // Comparing with the last index keeps the final member free of a trailing
                    // comma, which JSON does not allow.
                    if (i == (lines.Count-1))
                        Console.WriteLine("\t{0}", line);
                    else
                        Console.WriteLine("\t{0},", line);
                }
                else
                    Console.WriteLine(line);
            }

            if (jsonOutput)
                ConsoleWriteLine("}");
        }

        /// <summary>
        /// Prints a fixed multi-line text logo through the base-class banner hook.
        /// </summary>
        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____         _ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|_   _|___ ___| |");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_| | | | . | . | |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___| |_| |___|___|_|");
            Console.WriteLine("      |_|           |___|                              ");
        }

        /// <summary>
        /// Help text. Every action word listed here is accepted by AfterParseArgs, which also
        /// accepts aliases such as serno, pwr or dump-cfg that are not shown.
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
            Console.WriteLine("  micore-get-config       Get current micore configuration id");
            Console.WriteLine("  micore-set-config <id>  Set new micore configuration id to use");
            Console.WriteLine();
            // The factory section appears only when weAreInFactory was set by -F or --factory.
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
        /// Adds long options to the shared table. Each one maps either to a short letter, so it
        /// shares that letter's case in OnParseArg, or to an integer code from 512 up, which no
        /// single character in the option string can produce.
        /// </summary>
        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("reader", Argument.Required, null, 'r'));
            options.Add(new LongOpt("key-index", Argument.Required, null, 'k'));
            options.Add(new LongOpt("key-file", Argument.Required, null, 'K'));
            // --names uses code 524, which OnParseArg turns into showNames.
            options.Add(new LongOpt("names", Argument.No, null, 524));
            // --date and --time take text that OnParseArg checks and splits into integers.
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
            options.Add(new LongOpt("no-div", Argument.No, null, 523));
            // Three spellings share code 523 and so the same handler.
            options.Add(new LongOpt("no-diversify", Argument.No, null, 523));
            options.Add(new LongOpt("no-diversification", Argument.No, null, 523));
            options.Add(new LongOpt("utc", Argument.No, null, 'u'));
            options.Add(new LongOpt("json", Argument.No, null, 'j'));
            options.Add(new LongOpt("force", Argument.No, null, 'y'));
            options.Add(new LongOpt("dump", Argument.No, null, 'd'));
            // 767 is one more integer code, handled in OnParseArg like the others.
            options.Add(new LongOpt("ignore-errors", Argument.No, null, 767));
            options.Add(new LongOpt("factory", Argument.No, null, 'F'));
        }

        /// <summary>
        /// The letters are appended to whatever short options the base class already defines.
        /// </summary>
        protected override void OverrideArgsString(ref string optstring)
        {
            // Short options: -r, -k and -K take one; -N has no handler and is rejected by OnParseArg.
            optstring += "r:k:K:nNujydF";
        }

        /// <summary>
        /// Called for each parsed option with its code and argument text; returning false rejects
        /// the command line, and codes with no case here are rejected through the default branch.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'r':
                    samReaderName = arg;
                    break;

                case 'k':
                    // TryParse stores 0 in samKeyIndex when it fails, but the run is rejected in
                    // that case anyway.
                    if (!int.TryParse(arg, out samKeyIndex))
                    {
                        Console.WriteLine("Key index is invalid");
                        return false;
                    }
                    // Only slots 0 and 1 are accepted; the SAM calls later receive the value cast
                    // to a byte.
                    if ((samKeyIndex < 0) || (samKeyIndex > 1))
                    {
                        Console.WriteLine("Key index shall be either 0 or 1");
                        return false;
                    }
                    break;

                case 'K':
                    keyFileName = arg;
                    break;

                case 515: // url
                    serverUrl = arg;
                    break;

                case 516: // login
                    serverLogin = arg;
                    break;

                case 517: // password
                    serverPassword = arg;
                    break;

                // int.TryParse with default styles allows a leading sign and surrounding
                // whitespace, so " -5 " is accepted as -5.
                case 518: // factory-id
                    if (!int.TryParse(arg, out factoryId))
                    {
                        Console.WriteLine("Factory ID shall be a number");
                        return false;
                    }
                    break;

                case 519: // machine-id
                    if (!int.TryParse(arg, out machineId))
                    {
                        Console.WriteLine("Machine ID shall be a number");
                        return false;
                    }
                    break;

                case 520: // order-code
                    orderCode = arg;
                    break;

                case 521: // batch-num
                    batchNumber = arg;
                    break;

                case 522: // product-code
                    productCode = arg;
                    break;

                // Only the yyyy-MM-dd pattern is accepted, using the invariant culture; the result
                // is split into three integers for DateTimeSet.
                case 512: // date
                    DateTime theDate;
                    // Exact parsing rejects impossible dates such as month 13, so DateTimeSet can
                    // build its DateTime from these parts without another range check.
                    if (!DateTime.TryParseExact(arg, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out theDate))
                    {
                        Console.WriteLine("The specified date is invalid. Format shall be YYYY-MM-DD");
                        return false;
                    }
                    inputDate = new int[3];
                    inputDate[0] = theDate.Year;
                    inputDate[1] = theDate.Month;
                    inputDate[2] = theDate.Day;
                    break;

                // Tries H:m:s first, then H:m; the short form leaves seconds at 0, so 8:30 gives
                // 8, 30, 0. Single-letter patterns accept one or two digits per part.
                case 513: // time
                    DateTime theTime;
                    if (!DateTime.TryParseExact(arg, "H:m:s", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out theTime))
                        if (!DateTime.TryParseExact(arg, "H:m", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out theTime))
                        {
                            Console.WriteLine("The specified time is invalid. Format shall be HH:MM:SS (or HH:MM)");
                            return false;
                        }
                    // Only the hour, minute and second are kept; the date part of the parse result
                    // is ignored.
                    inputTime = new int[3];
                    inputTime[0] = theTime.Hour;
                    inputTime[1] = theTime.Minute;
                    inputTime[2] = theTime.Second;
                    break;

                case 'u':
                    useUtcNotLocal = true;
                    break;

                case 524:
                    showNames = true;
                    break;

                // --no-names only affects the statistics listing.
                case 514:
                    hideNames = true;
                    break;

                case 523:
                    dontDiversicateSecrets = true;
                    break;

                case 'j':
                    jsonOutput = true;
                    break;

                case 'y':
                    forceFileOverWrite = true;
                    break;

                case 'd':
                    dumpOutput = true;
                    break;

                case 767:
                    ignoreErrors = true;
                    break;

                case 'F':
                    weAreInFactory = true;
                    break;

                // Any code without a case returns false and stops parsing.
                default:
                    return false;

            }
            return true;
        }

        /// <summary>
        /// Runs after the options, with optind at the first positional argument. Positionals are
        /// consumed in a fixed order: the action word, then, as the action needs, the user/admin
        /// selector, a hex AES key, a micore id, a hex ECDH key, a passphrase, input files and
        /// output files. It ends with checks on file existence, and any failure prints a message
        /// and returns false.
        /// </summary>
        protected override bool AfterParseArgs(string[] args, int optind)
        {
            bool hasAuthKeySelect = false;
            bool hasAuthKey = false;
            bool hasAuthPass = false;
            bool hasAuthPrivateKey = false;
            bool hasOption = false;

            int filesAtInputCount = 0;
            int filesAtOutputCount = 0;

            // When flagList is set, no action word is parsed at all.
            if (flagList)
                return true;

            // The action word is compared exactly, so action words are case-sensitive, unlike the
            // user/admin selector.
            string actionString = args[optind];
            switch (actionString)
            {
                // ---------------------------------------
                // Operations that does not need a device

                case "self-test":
                    action = Action.SelfTest;
                    // Actions that run without a device also set dontRequireDevice.
                    dontRequireDevice = true;
                    break;

                // ---------------------------------------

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
                    dontRequireDevice = true;
                    break;

                case "seal-verify":
                    action = Action.SealVerify;
                    break;

                case "seal-subject":
                    action = Action.SealSubject;
                    // The input and output counts tell the file loops below how many names to
                    // take; seal-subject and seal-get take one output file.
                    filesAtOutputCount = 1;
                    break;

                case "seal-set":
                    action = Action.SealSet;
                    filesAtInputCount = 1;
                    break;

                case "seal-get":
                    action = Action.SealGet;
                    filesAtOutputCount = 1;
                    break;

                case "seal-erase":
                    action = Action.SealErase;
                    break;

                case "seal-create-sam-test":
                case "seal-create-with-sam-test":
                    action = Action.SealCreateSam;
                    // The test words share SealCreateSam with the normal ones and differ only in
                    // setting dontRequireDevice.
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

                case "seal-create-file":
                    action = Action.SealCreateFile;
                    filesAtInputCount = 1;
                    filesAtOutputCount = 1;
                    break;

                case "seal-verify-file":
                    action = Action.SealVerifyFile;
                    // Two inputs, subject file first and then signature file, matching the order
                    // in which SealVerifyFile reads them.
                    filesAtInputCount = 2;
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
                    // The has* flags only record which positional arguments follow; they are
                    // consumed after the switch in a fixed order.
                    hasAuthKeySelect = true;
                    hasAuthKey = true;
                    break;

                case "auth-pass":
                    action = Action.AuthenticateAes;
                    hasAuthKeySelect = true;
                    hasAuthPass = true;
                    break;

                case "pass-to-key":
                    action = Action.PassToKeyAes;
                    hasAuthKeySelect = true;
                    hasAuthPass = true;
                    break;

                case "auth-reset":
                    action = Action.ResetAuthentication;
                    break;

                case "change-key":
                    action = Action.ChangeKeyAes;
                    hasAuthKeySelect = true;
                    hasAuthKey = true;
                    break;

                case "change-pass":
                    action = Action.ChangeKeyAes;
                    hasAuthKeySelect = true;
                    hasAuthPass = true;
                    break;

                case "auth-ecdh":
                    action = Action.AuthenticateEcdh;
                    hasAuthKeySelect = true;
                    hasAuthPrivateKey = true;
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
                    // lock-all ORs in 0xFF, setting every bit of the mask.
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

                case "micore-get-config":
                    action = Action.MicoreGetConfigId;
                    break;

                case "micore-set-config":
                    action = Action.MicoreSetConfigId;
                    // hasOption makes the code below parse the next positional argument as the
                    // integer micore id.
                    hasOption = true;
                    break;
                // Unknown words stop parsing with a message naming the word.
                default:
                    Console.WriteLine("Unknown action {0}", args[optind]);
                    return false;
            }

            // Moves past the action word so optind points at the first parameter.
            optind++;

            if (action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            if (hasAuthKeySelect)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please select the type of the key or passphrase (user or admin)");
                    return false;
                }

                // The selector is lower-cased first, so USER and Admin are accepted; admin selects
                // the master key slot.
                actionString = args[optind].ToLower();
                switch (actionString)
                {
                    case "user":
                        authKeySelect = DirectDevice.KeySelect.UserKey;
                        break;

                    case "admin":
                        authKeySelect = DirectDevice.KeySelect.MasterKey;
                        break;

                    default:
                        Console.WriteLine("Please specify either user or admin {0}", args[optind]);
                        return false;
                }

                optind++;
            }

            if (hasAuthKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the authentication key (16 bytes)");
                    return false;
                }

                // BLANK is matched case-insensitively and skips hex parsing.
                if (args[optind].ToUpper() == "BLANK")
                {
                    secretKey = new byte[16]; // All-zero
                }
                else
                {
                    secretKey = BinConvert.HexToBytes(args[optind]);
                    // A null result or any length other than 16 bytes is rejected; 32 hex digits
                    // give 16 bytes.
                    if ((secretKey == null) || (secretKey.Length != 16))
                    {
                        Console.WriteLine("The key shall be a 16-byte value (32 hex chars)");
                        return false;
                    }
                }

                optind++;
            }

            if (hasOption)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify a valid id");
                    return false;
                }

                // No other positional argument follows for micore-set-config, so optind is not
                // advanced here.
                if (!int.TryParse(args[optind], out optionId))
                {
                    Console.WriteLine("ID is invalid");
                    return false;
                }
            }

            if (hasAuthPrivateKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the private key (32 bytes)");
                    return false;
                }

                // BLANK asks the library for 32 random bytes instead of parsing hex.
                if (args[optind].ToUpper() == "BLANK")
                {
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

            if (hasAuthPass)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the passphrase");
                    return false;
                }

                // Taken verbatim as one argument, so a passphrase with spaces must be quoted on
                // the command line; main hashes it later.
                secretPassPhrase = args[optind];
                optind++;
            }

            // Fills inputFiles from the following arguments. An argument starting with '-' is
            // stepped over without being counted, and running out of arguments before the count is
            // met fails.
            if (filesAtInputCount > 0)
            {
                inputFiles = new string[filesAtInputCount];
                int i = 0;
                while (i < filesAtInputCount)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing input file name");
                        return false;
                    }
                    if (!args[optind].StartsWith("-"))
                    {
                        if (filesAtInputCount > 1)
                            logger.trace("input file {0}/{1}={2}", i, filesAtInputCount, args[optind]);
                        else
                            logger.trace("input file={0}", args[optind]);

                        // i advances only when a name is stored, while optind advances for every
                        // argument examined.
                        inputFiles[i++] = args[optind];
                    }
                    optind++;
                }
            }

            // Output names are collected only without --dump; with --dump outputFiles stays null
            // and the actions print to the console.
            if ((filesAtOutputCount > 0) && !dumpOutput)
            {
                outputFiles = new string[filesAtOutputCount];
                int i = 0;
                while (i < filesAtOutputCount)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing output file name");
                        return false;
                    }
                    if (!args[optind].StartsWith("-"))
                    {
                        if (filesAtOutputCount > 1)
                            logger.trace("output file {0}/{1}={2}", i, filesAtOutputCount, args[optind]);
                        else
                            logger.trace("output file={0}", args[optind]);

                        outputFiles[i++] = args[optind];
                    }
                    optind++;
                }
            }

            // Every input file must already exist; File.Exists also returns false when the path
            // cannot be accessed.
            if (inputFiles != null)
            {
                foreach (string f in inputFiles)
                {
                    if (!File.Exists(f))
                    {
                        Console.WriteLine("File {0} does not exists (or is not readable)", f);
                        return false;
                    }
                }
            }

            // An output file that already exists is refused unless --force was given.
            if (outputFiles != null)
            {
                foreach (string f in outputFiles)
                {
                    if (File.Exists(f) && !forceFileOverWrite)
                    {
                        Console.WriteLine("File {0} already exists", f);
                        Console.WriteLine("Use flag --force if you want to overwrite it.");
                        return false;
                    }
                }
            }

            // Reaching here means the action and all its positional arguments are in place for
            // main.
            return true;
        }
    }
}
