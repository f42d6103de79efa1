/*
 * Holds a device configuration as a flat list of top-level TLV records and converts it between
 * JSON text, INI-style or plain CFG files, and the binary form produced by Serialize. The loaders
 * create a ConfigData and fill its Value list in one of two ways: they add one container TLV per
 * section, whose value is the serialized child TLVs keyed by a one-byte entry number, or they go
 * through SetValue, which appends children to the first container with a given tag. Register
 * addresses are 16-bit: the high byte picks the group tag 0x40 plus the group number and the low
 * byte picks the entry, and GetRegisters2 rebuilds these addresses from the containers. The nested
 * ReaderKeys and WriterKeys classes load, validate, build and export key sets from CFG or JSON
 * files. TLV provides the length encoding, decoding and the JSON or console rendering that the
 * rest of the code relies on.
 */
using VeldaNix.LibCs;
using System;
using System.Collections.Generic;
using System.IO;
using static VeldaNix.DrariLio.Config.Interactions;

namespace VeldaNix.DrariLio.Config
{
    ///<summary>
    /// Container for configuration data.
    ///</summary>
    public class ConfigData
    {
        /// <summary>
        /// Single-value tags from the low end of TAG (0x00 to 0x14). None of them is in
        /// ENUMERATED_TAGS, so Dump and ToJSON print each of them as one hex value and do not
        /// expand children.
        /// </summary>
        public static readonly List<TAG> PUBLIC_TAGS = new List<TAG>() {
            TAG.Empty,
            TAG.CardId,
            TAG.BrandId,
            TAG.KeyId,
            TAG.VendorIdProductId,
            TAG.OperatingMode,
            TAG.SerialNumber,
        };

        /// List of TAGs that will be expanded as sections
        public static readonly List<TAG> ENUMERATED_TAGS = new List<TAG>() {
            TAG.CommandList,
            TAG.LateCommandList,
            TAG.ConfigurationList,
            TAG.ConfigurationGroup1,
            TAG.ConfigurationGroup2,
            TAG.ConfigurationGroup3,
            TAG.ConfigurationGroup4,
            TAG.ConfigurationGroup5,
            TAG.ConfigurationGroup6,
            TAG.ConfigurationGroup7,
            TAG.ConfigurationGroup8,
            TAG.ConfigurationGroup9,
            TAG.ConfigurationGroup10,
            TAG.ConfigurationGroup11,
            TAG.ConfigurationGroup12,
            TAG.ConfigurationGroup13,
            TAG.ConfigurationGroup14,
            TAG.ConfigurationGroup15,
            TAG.GenericSEEntryList,
            TAG.SamAvEntryList,
            TAG.SamAvRsaEntryList,
            TAG.SamAvEccEntryList,
            TAG.AtAesEntryList,
            TAG.AtEccEntryList,
            TAG.PkiCertificatesEntryList,
        };

        /// <summary>
        /// Contains all 25 tags of ENUMERATED_TAGS, in the same order, preceded by
        /// VendorIdProductId, OperatingMode and SerialNumber, which makes 28 tags in all.
        /// </summary>
        public static readonly List<TAG> CLONABLE_TAGS = new List<TAG>() {
            TAG.VendorIdProductId,
            TAG.OperatingMode,
            TAG.SerialNumber,
            TAG.CommandList,
            TAG.LateCommandList,
            TAG.ConfigurationList,
            TAG.ConfigurationGroup1,
            TAG.ConfigurationGroup2,
            TAG.ConfigurationGroup3,
            TAG.ConfigurationGroup4,
            TAG.ConfigurationGroup5,
            TAG.ConfigurationGroup6,
            TAG.ConfigurationGroup7,
            TAG.ConfigurationGroup8,
            TAG.ConfigurationGroup9,
            TAG.ConfigurationGroup10,
            TAG.ConfigurationGroup11,
            TAG.ConfigurationGroup12,
            TAG.ConfigurationGroup13,
            TAG.ConfigurationGroup14,
            TAG.ConfigurationGroup15,
            TAG.GenericSEEntryList,
            TAG.SamAvEntryList,
            TAG.SamAvRsaEntryList,
            TAG.SamAvEccEntryList,
            TAG.AtAesEntryList,
            TAG.AtEccEntryList,
            TAG.PkiCertificatesEntryList,
        };

        /// <summary>
        /// Maps container tags to the section names used both as JSON keys and as INI section
        /// names, for loading and for saving. Only groups 1 to 3 have names here. Groups 4 to 15
        /// are read from "groupN" sections and written by TLV.ToJSON under their enum names, and
        /// groups 1 to 3 can be loaded from either "groupN" or their named section.
        /// </summary>
        public static readonly Dictionary<TAG, string> TAG_SECTION_NAMES = new Dictionary<TAG, string>() {
            { TAG.CommandList, "commands" },
            { TAG.LateCommandList, "late-commands" },
            { TAG.ConfigurationList, "registers" },
            { TAG.ConfigurationGroup1, "constants" },
            { TAG.ConfigurationGroup2, "config" },
            { TAG.ConfigurationGroup3, "templates" },
            { TAG.GenericSEEntryList, "security" },
            { TAG.SamAvEntryList, "samav" },
            { TAG.SamAvRsaEntryList, "samav-rsa" },
            { TAG.SamAvEccEntryList, "samav-ecc" },
            { TAG.AtAesEntryList, "ataes" },
            { TAG.AtEccEntryList, "atecc" },
            { TAG.PkiCertificatesEntryList, "certificates" }
        };

        // General Section


        /// <summary>
        /// Name of the type field
        /// </summary>
        public const string strType = "type";

        /// <summary>
        /// Name of the title field
        /// </summary>
        public const string strTitle = "title";

        /// <summary>
        /// Name of the product field
        /// </summary>
        public const string strProduct = "product";

        /// <summary>
        /// Name of the "operating mode" field
        /// </summary>
        public const string strMode = "mode";

        /// <summary>
        /// Name of the "no-load-defaults" field
        /// </summary>
        public const string strNoLoadDefaults = "no-load-defaults";

        /// <summary>
        /// List of the TLVs of the configuration
        /// </summary>
        public List<TLV> Value { get; protected set; }

        /// <summary>
        /// List of the TLVs of the configuration, sorted by tag
        /// </summary>
        public List<TLV> ValueSorted
        {
            get
            {
                // Builds a new tag-ordered list each time the property is read. The TLV objects in
                // it are the same instances held in Value; they are not cloned.
                SortedList<TAG, TLV> sorted = new SortedList<TAG, TLV>();
                foreach (TLV tlv in Value)
                {
                    // SortedList.Add throws ArgumentException when two top-level TLVs share a tag.
                    // This happens, for example, when a JSON file has both a group1 and a
                    // constants section, or when SetConfigurationRegisters is called twice for the
                    // same group.
                    sorted.Add(tlv.Tag, tlv);
                }
                return new List<TLV>(sorted.Values);
            }
        }

        /// <summary>
        /// Starts with an empty Value list so that SetValue and the whole-list setters can append
        /// at once. Type, Title and the other header fields stay null until Create or a loader sets
        /// them.
        /// </summary>
        public ConfigData()
        {
            Value = new List<TLV>();
        }

        

        ///<summary>
        /// Parse config data in MasterCardV1 format from commands
        ///</summary>
        public List<TLV> ToMasterCardV1()
        {
            if (Value == null)
            {
                // No config
                return null;
            }

            // Returns the decoded children of the first ConfigurationList (0x40) TLV in their
            // stored order, logging each top-level tag on the way, and returns null when no such
            // container exists. Decoding a container whose value is null or malformed throws from
            // TLV.DeserializeList.
            foreach (TLV tlv in Value)
            {
                Logger.Error(String.Format("Found tag {0:X}", tlv.Tag));
                if (tlv.Tag == TAG.ConfigurationList)
                {
                    Logger.Error("Found registers: " + BinConvert.ToHex(tlv.Value));
                    return TLV.DeserializeList(tlv.Value);
                }
            }

            return null;
        }

        /// <summary>
        /// Shorthand for a configuration of type "multiconf" with no mode and NoLoadDefaults set to
        /// false.
        /// </summary>
        public static ConfigData Create(string Title, string Product)
        {
            return Create("multiconf", Title, Product, null, false);
        }

        /// <summary>
        /// Fills only the header fields. Value starts empty and is filled afterwards through
        /// SetCommand, SetConfigurationRegister(s) and the entry-list setters.
        /// </summary>
        public static ConfigData Create(string Type, string Title, string Product, string Mode, bool NoLoadDefaults)
        {
            return new ConfigData()
            {
                Type = Type,
                Title = Title,
                Product = Product,
                Mode = Mode,
                NoLoadDefaults = NoLoadDefaults
            };
        }

        /// <summary>
        /// Type of the configuration file
        /// </summary>
        public string Type { get; private set; }

        /// <summary>
        /// Title of the configuration file
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Product code for the configuration file, may be empty
        /// </summary>
        public string Product { get; private set; }

        /// <summary>
        /// Operating mode for the configuration file, may be empty
        /// </summary>
        public string Mode { get; private set; }

        /// <summary>
        /// Flag to not load defaults before config
        /// </summary>
        public bool NoLoadDefaults { get; private set; }

        /// <summary>
        /// Generate a complete and valid Data+ Object represented as a raw binary byte array, ready to be sent to the device.
        /// </summary>
        /// <returns>The raw binary Data+ Object, ready to be sent to the device.</returns>
        public byte[] Serialize()
        {
            // Concatenates the serialized top-level TLVs in list order, unsorted and without an
            // outer wrapper. FromBuffer reverses this through TLV.DeserializeList.
            return TLV.SerializeList(Value);
        }

        /// <summary>
        /// Appends one child TLV, with tag = entry and value = value, to the first top-level TLV
        /// whose tag matches, or creates that container when none exists. Nothing is replaced:
        /// setting the same entry twice leaves two children, and GetChildrenRaw keeps the later
        /// one. A null value gives a zero-length child, which serializes as the entry byte followed
        /// by 00.
        /// </summary>
        private void SetValue(TAG tag, byte entry, byte[] value)
        {
            TLV childTlv = new TLV(entry, value);
            foreach (TLV tlv in Value)
            {
                if (tlv.Tag == tag)
                {
                    tlv.Append(childTlv);
                    return;
                }
            }

            // new TLV(tag, childTlv) stores the child's serialized bytes, tag and length included,
            // as the value of the new container.
            Value.Add(new TLV(tag, childTlv));
        }

        /// <summary>
        /// Finds the entry through GetRegisters2, which merges only the group containers 0x41 to
        /// 0x4F, so entries under any other tag are not found. Example: tag 0x43 with entry 0x05
        /// gives address 0x0305.
        /// </summary>
        private bool GetValue(TAG tag, byte entry, out byte[] value)
        {
            ushort address = RegisterAddress2(tag, entry);
            Dictionary<UInt16, byte[]> registers = GetRegisters2();
            if (registers.ContainsKey(address))
            {
                value = registers[address];
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Append a command to the list of commands sent to the device
        /// </summary>
        /// <param name="CLAss">The CLA of the command to send</param>
        /// <param name="INSstruction">The INS of the command to send</param>
        /// <param name="Data">The Data to add to the command</param>
        public void SetCommand(byte CLAss, byte INSstruction, byte[] Data, bool Late = false)
        {
            // The child TLV uses the CLA byte as its tag and INS followed by the data as its
            // value. With Late set, it goes into LateCommandList (0x21) instead of CommandList
            // (0x20). Example: CLA 0x58, INS 0x10 and data {01 02} append the child 58 03 10 01
            // 02.
            if (Late)
            {
                SetValue(TAG.LateCommandList, CLAss, BinUtils.Concat(INSstruction, Data));
            }
            else
            {
                SetValue(TAG.CommandList, CLAss, BinUtils.Concat(INSstruction, Data));
            }
        }

        /// <summary>
        /// Append an empty command to the list of commands sent to the device.
        /// </summary>
        /// <param name="CLAss"></param>
        /// <param name="INSstruction"></param>
        public void SetCommand(byte CLAss, byte INSstruction, bool Late = false)
        {
            SetCommand(CLAss, INSstruction, null, Late);
        }

        /// <summary>
        /// Append a command to the list of commands sent to the device
        /// </summary>
        /// <param name="INSstruction">The INS of the command to send</param>
        /// <param name="Data">The Data to add to the command</param>
        public void SetCommand(byte INSstruction, byte[] Data, bool Late = false)
        {
            // DrariLio commands are always on CLA 0x58 ('X')
            SetCommand((byte)0x58, INSstruction, Data, Late);
        }

        /// <summary>
        /// Append an empty command to the list of commands sent to the device.
        /// </summary>
        /// <param name="INSstruction"></param>
        public void SetCommand(byte INSstruction, bool Late = false)
        {
            // DrariLio commands are always on CLA 0x58 ('X')
            SetCommand((byte)0x58, INSstruction, null, Late);
        }

        /// <summary>
        /// Set the whole list of the configuration registers
        /// </summary>
        /// <param name="registers">The whole list of configuration registers</param>
        public void SetConfigurationRegisters(List<TLV> registers)
        {
            // Always adds a new ConfigurationList container, even when one already exists;
            // SetValue, by contrast, extends the first match. The children are serialized in the
            // order of the list.
            Value.Add(new TLV(TAG.ConfigurationList, registers.ToArray()));
        }

        /// <summary>
        /// Set the whole list of the configuration registers
        /// </summary>
        /// <param name="registers">The whole list of configuration registers</param>
        public void SetConfigurationRegisters(int group, List<TLV> registers)
        {
            // Groups map to tags 0x41 to 0x4F. Group 0 would give ConfigurationList (0x40) and
            // group 16 would give GenericSEEntryList (0x50).
            if ((group < 1) || (group > 15))
            {
                throw new ArgumentOutOfRangeException("group must be between 1 and 15");
            }

            // Example: group 3 gives tag 0x43, which is ConfigurationGroup3, the "templates"
            // section.
            Value.Add(new TLV((TAG)(0x40 + group), registers.ToArray()));
        }

        /// <summary>
        /// Get the value of a configuration registers
        /// </summary>
        /// <param name="address">Address of the configuration register</param>
        /// <param name="value">Value of the configuration register, or null</param>
        /// <returns>True if the config register belongs to the "ex-config" (which was specified with its 2-byte address), or if no special register was specified.</returns>
        public bool GetConfigurationRegister(UInt16 address, out byte[] value)
        {
            // The high byte is the group and the low byte the entry. Example: 0x0305 gives group 3
            // and entry 0x05, so tag 0x43; any address below 0x0100 has group 0 and throws.
            byte group = (byte)(address / 256);
            byte entry = (byte)(address % 256);
            if ((group < 1) || (group > 15))
            {
                throw new ArgumentOutOfRangeException("group must be between 1 and 15");
            }
            TAG tag = (TAG)(0x40 + group);
            // Returns true with the stored bytes when some group container holds that address, and
            // false with null otherwise.
            return GetValue(tag, entry, out value);
        }

        /// <summary>
        /// Set the value of a configuration registers
        /// </summary>
        /// <param name="address">Address of the configuration register</param>
        /// <param name="value">Value of the configuration register, or null</param>
        public void SetConfigurationRegister(UInt16 address, byte[] value)
        {
            // Uses the same split as GetConfigurationRegister. Example: 0x0F20 writes entry 0x20
            // into ConfigurationGroup15 (0x4F), while addresses from 0x1000 upward have a group
            // above 15 and throw.
            byte group = (byte)(address / 256);
            byte entry = (byte)(address % 256);
            if ((group < 1) || (group > 15))
            {
                throw new ArgumentOutOfRangeException("group must be between 1 and 15");
            }
            TAG tag = (TAG)(0x40 + group);
            // Appends and never replaces, so a second write to the same address adds another
            // child; readers keep the last one.
            SetValue(tag, entry, value);
        }

        /// <summary>
        /// Set the whole list of SAM AV2 AES entries
        /// </summary>
        /// <param name="registers">The whole list of SAM AV2 AES entries</param>
        public void SetSamAvEntries(List<TLV> entries)
        {
            // Like the other whole-list setters below, this adds a fresh container TLV without
            // looking for an existing one. The entries are serialized in list order.
            Value.Add(new TLV(TAG.SamAvEntryList, entries.ToArray()));
        }

        /// <summary>
        /// Retrieve the list of SAM AV2 AES entries, as a Dictionary with byte keys and byte[] values
        /// </summary>
        /// <returns><Dictionary<byte,byte[]>The list of SAM AV2 AES entries in this configuation</returns>
        public Dictionary<byte, byte[]> GetSamAvEntries()
        {
            // Maps each entry number to its raw value, or returns an empty dictionary when no
            // SamAvEntryList container is present.
            return GetEntries(TAG.SamAvEntryList);
        }

        /// <summary>
        /// Set the whole list of SAM AV2 RSA entries
        /// </summary>
        /// <param name="registers">The whole list of SAM AV2 RSA entries</param>
        internal void SetSamAvRsaEntries(List<TLV> entries)
        {
            // Declared internal, unlike SetSamAvEntries, so only this assembly can set RSA
            // entries. Like SetSamAvEntries, it adds a new container each time it is called.
            Value.Add(new TLV(TAG.SamAvRsaEntryList, entries.ToArray()));
        }

        /// <summary>
        /// Retrieve the list of SAM AV2 RSA entries, as a Dictionary with byte keys and byte[] values
        /// </summary>
        /// <returns><Dictionary<byte,byte[]>The list of SAM AV2 RSA entries in this configuation</returns>
        public Dictionary<byte, byte[]> GetSamAvRsaEntries()
        {
            return GetEntries(TAG.SamAvRsaEntryList);
        }

        /// <summary>
        /// Set the whole list of SAM AV2 ECC entries
        /// </summary>
        /// <param name="registers">The whole list of SAM AV2 ECC entries</param>
        internal void SetSamAvEccEntries(List<TLV> entries)
        {
            Value.Add(new TLV(TAG.SamAvEccEntryList, entries.ToArray()));
        }

        /// <summary>
        /// Retrieve the list of SAM AV2 ECC entries, as a Dictionary with byte keys and byte[] values
        /// </summary>
        /// <returns><Dictionary<byte,byte[]>The list of SAM AV2 ECC entries in this configuation</returns>
        public Dictionary<byte, byte[]> GetSamAvEccEntries()
        {
            return GetEntries(TAG.SamAvEccEntryList);
        }

        /// <summary>
        /// Set the whole list of AT AES entries
        /// </summary>
        /// <param name="entries">The whole list of AT AES entries</param>
        internal void SetAtAesEntries(List<TLV> entries)
        {
            Value.Add(new TLV(TAG.AtAesEntryList, entries.ToArray()));
        }

        /// <summary>
        /// Retrieve the list of AT AES entries, as a Dictionary with byte keys and byte[] values
        /// </summary>
        /// <returns><Dictionary<byte,byte[]>The list of AT AES entries in this configuation</returns>
        public Dictionary<byte, byte[]> GetAtAesEntries()
        {
            return GetEntries(TAG.AtAesEntryList);
        }

        /// <summary>
        /// Set the whole list of AT ECC entries
        /// </summary>
        /// <param name="registers">The whole list of AT ECC entries</param>
        internal void SetAtEccEntries(List<TLV> entries)
        {
            Value.Add(new TLV(TAG.AtEccEntryList, entries.ToArray()));
        }

        /// <summary>
        /// Retrieve the list of AT ECC entries, as a Dictionary with byte keys and byte[] values
        /// </summary>
        /// <returns><Dictionary<byte,byte[]>The list of AT ECC entries in this configuation</returns>
        public Dictionary<byte, byte[]> GetAtEccEntries()
        {
            return GetEntries(TAG.AtEccEntryList);
        }

        /// <summary>
        /// Set the whole list of TLS Credentials entries
        /// </summary>
        /// <param name="registers">The whole list of TLSCredentials entries</param>
        internal void SetPkiCertificatesEntries(List<TLV> entries)
        {
            Value.Add(new TLV(TAG.PkiCertificatesEntryList, entries.ToArray()));
        }

        /// <summary>
        /// Retrieve the list of TLS Credentials entries, as a Dictionary with byte keys and byte[] values
        /// </summary>
        /// <returns><Dictionary<byte,byte[]>The list of TLSCredentials entries in this configuation</returns>
        public Dictionary<byte, byte[]> GetPkiCertificatesEntries()
        {
            return GetEntries(TAG.PkiCertificatesEntryList);
        }

        /// <summary>
        /// Retrieve a list of entries for one of the server's list (Configuration list, Constants list, Config list, Templates list, SAM AV entries list, AT entries list, TLS entries list)
        /// </summary>
        /// <param name="Tag">The TAG of the requested list</param>
        /// <returns>The list of entries in the requested configuration</returns>
        private Dictionary<byte, byte[]> GetEntries(TAG Tag)
        {
            // Reads only the first top-level TLV with the tag. A second container with the same
            // tag, such as one made by a repeated whole-list setter or by a group loaded under two
            // section names, is ignored here.
            foreach (TLV tlv in Value)
            {
                if (tlv.Tag == Tag)
                {
                    // If the container holds the same entry number more than once, the entries
                    // collapse to the last value.
                    return tlv.GetChildrenRaw();
                }
            }

            // A missing list gives an empty dictionary rather than null, so callers can iterate
            // over the result without a null check.
            return new Dictionary<byte, byte[]>();
        }

        /// <summary>
        /// Retrieve the MasterCardV1 list of configuration registers
        /// </summary>
        /// <returns></returns>
        public Dictionary<byte, byte[]> GetRegisters1()
        {
            // Returns the one-byte entry numbers of the ConfigurationList (0x40) container, as
            // filled by SetConfigurationRegisters(list) and by CFG addresses 0x00 to 0xFF.
            return GetEntries(TAG.ConfigurationList);
        }

        /// <summary>
        /// Inverse of the split in GetConfigurationRegister. Example: tag 0x4F with entry 0x20
        /// gives (0x0F &lt;&lt; 8) | 0x20 = 0x0F20.
        /// </summary>
        private UInt16 RegisterAddress2(TAG group, byte entry)
        {
            int g = ((int)group - 0x40) << 8;
            return (UInt16)(g | entry);
        }

        /// <summary>
        /// Retrieve the MasterCardV2 list of configuration registers
        /// </summary>
        public Dictionary<UInt16, byte[]> GetRegisters2()
        {
            // Flattens every group container into one dictionary keyed by 16-bit address.
            Dictionary<UInt16, byte[]> result = new Dictionary<UInt16, byte[]>();
            foreach (TLV tlv in Value)
            {
                // Includes only ConfigurationGroup1 to 15. ConfigurationList (0x40) has no group
                // byte and is read by GetRegisters1 instead.
                if ((byte)tlv.Tag >= 0x41 && (byte)tlv.Tag <= 0x4f)
                {
                    UInt16 blockBase = (UInt16)(((byte)tlv.Tag - 0x40) << 8);
                    Dictionary<byte, byte[]> registers = tlv.GetChildrenRaw();
                    foreach (KeyValuePair<byte, byte[]> register in registers)
                    {
                        // Containers are visited in Value order, so when two containers hold the
                        // same address the later one wins. Example: entry 0x05 in tag 0x42 becomes
                        // address 0x0205.
                        UInt16 x = (UInt16)(blockBase | register.Key);
                        result[x] = register.Value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Prints each top-level TLV at the given indentation. Containers listed in ENUMERATED_TAGS
        /// also print their children one level deeper.
        /// </summary>
        public void Dump(int depth = 0)
        {
            foreach (TLV tlv in Value)
            {
                tlv.Dump(depth);
            }
        }

        /// <summary>
        /// Reads one JSON section into a new container TLV tagged fieldTag. An array holds hex
        /// strings whose first byte is the entry and whose remaining bytes are the value; an object
        /// maps address names to typed values through GetJSONValue. Entries that fail are skipped
        /// and logged. Returns true whenever the field exists, even if nothing was added, so that
        /// the caller counts the field as recognized.
        /// </summary>
        private bool AddJSONContent(JSONObject jsonObject, string fieldName, TAG fieldTag)
        {
            List<TLV> entries = new List<TLV>();

            JSONObject fieldContent = jsonObject.Get(fieldName);
            if (fieldContent != null)
            {
                Logger.Debug("Found {0}/{1}", fieldTag, fieldName);

                if (fieldContent.ArrayValue != null)
                {
                    // This field contains an array, format b0b1..bn with
                    // b0 as the address of the register
                    // b1..bn as the value of the register
                    Logger.Debug("{0}/{1} is an array", fieldTag, fieldName);
                    foreach (JSONObject element in fieldContent.ArrayValue)
                    {
                        try
                        {
                            // Example: "1A0102" gives entry 0x1A with value {01 02}. An element
                            // that fails to parse, or that decodes to no bytes so that raw[0]
                            // throws, is skipped by the catch.
                            byte[] raw = BinConvert.HexToBytes(element.StringValue);
                            byte addr = raw[0];
                            byte[] value = BinUtils.Copy(raw, 1, raw.Length - 1);
                            entries.Add(new TLV(addr, value));
                        }
                        catch (Exception e)
                        {
                            Logger.Trace("{0}={1} is invalid", element);
                            Logger.Trace(e.Message);
                        }
                    }
                }
                else if (fieldContent.ObjectValue != null)
                {
                    // This field contains an object, format "name":value
                    // Where
                    // name is the address of the register, in hex (2 or 4 digits),
                    // value can be an integer, a boolean, or a string with imposed format
                    Logger.Debug("{0}/{1} is an object", fieldTag, fieldName);

                    foreach (KeyValuePair<string, JSONObject> element in fieldContent.ObjectValue)
                    {
                        byte registerAddr;
                        byte[] registerValue;
                        // addressBase carries the group number in its high byte, so a four-digit
                        // name must belong to this section's group. Example: in group2 (tag 0x42)
                        // the base is 0x0200; "15" and "0215" both give entry 0x15, while "0315"
                        // is rejected.
                        if (GetJSONValue(element.Key, element.Value, (ushort)(((byte)fieldTag - 0x40) << 8), out registerAddr, out registerValue))
                        {
                            entries.Add(new TLV(registerAddr, registerValue));
                        }
                        else
                        {
                            Logger.Trace("{0}={1} is invalid", element.Key, element.Value);
                        }
                    }
                }
                else
                {
                    Logger.Trace("{0}/{1} is a scalar (unsupported)", fieldTag, fieldName);
                }

                // A section that is present but empty, or whose entries are all invalid, adds no
                // TLV, so it appears neither in Value nor in the Serialize output.
                if (entries.Count > 0)
                {
                    Logger.Debug("Found {0} entrie(s)", entries.Count);
                    Value.Add(new TLV(fieldTag, entries.ToArray()));
                }
                else
                {
                    Logger.Debug("No content added for {0}/{1}", fieldTag, fieldName);
                }

                return true;
            }
            else
            {
                Logger.Debug("Field {0} is absent", fieldName);
                return false;
            }
        }

        /// <summary>
        /// Formats a boolean in lowercase, giving "name":true; with Beautify it adds a tab indent
        /// and a space after the colon.
        /// </summary>
        private string addJSONField(string name, bool value, bool Beautify = false)
        {
            string str = "";

            if (Beautify)
            {
                str += string.Format("\t\"{0}\": {1}", name, value.ToString().ToLower());
            }
            else
            {
                str += string.Format("\"{0}\":{1}", name, value.ToString().ToLower());
            }

            return str;
        }

        /// <summary>
        /// Writes the value between quotes exactly as given; the tab and the space appear only with
        /// Beautify.
        /// </summary>
        private string addJSONField(string name, string value, bool Beautify = false)
        {
            string str = "";

            if (Beautify)
            {
                str += string.Format("\t\"{0}\": \"{1}\"", name, value);
            }
            else
            {
                str += string.Format("\"{0}\":\"{1}\"", name, value);
            }

            return str;
        }

        /// <summary>
        /// Builds a JSON object from the non-empty header fields, followed by one entry per
        /// top-level TLV in tag order taken from ValueSorted. Container tags become nested objects
        /// and other tags become "XX":"hex" pairs. It inherits ValueSorted's exception when two
        /// top-level TLVs share a tag.
        /// </summary>
        public string ToJSON(bool Beautify = false)
        {
            List<string> fields = new List<string>();

            // add "type", if any
            if (!string.IsNullOrEmpty(Type))
            {
                fields.Add(addJSONField(strType, Type, Beautify));
            }

            // add "title", if any
            if (!string.IsNullOrEmpty(Title))
            {
                fields.Add(addJSONField(strTitle, Title, Beautify));
            }

            // add "product", if any
            if (!string.IsNullOrEmpty(Product))
            {
                fields.Add(addJSONField(strProduct, Product, Beautify));
            }

            // add "mode", if any
            if (!string.IsNullOrEmpty(Mode))
            {
                fields.Add(addJSONField(strMode, Mode, Beautify));
            }

            // add "no-load-defaults"
            if (NoLoadDefaults)
            {
                // Only a true flag is written. LoadFromJSON leaves the flag false when the key is
                // absent, so leaving it out still reloads the same value.
                fields.Add(addJSONField(strNoLoadDefaults, NoLoadDefaults, Beautify));
            }

            foreach (TLV tlv in ValueSorted)
            {
                // Depth 1 indents the sections by one tab inside the outer braces when Beautify is
                // on.
                fields.Add(tlv.ToJSON(Beautify, 1, true));
            }

            // Beautify puts each field on its own line; the compact form has no whitespace between
            // fields.
            if (Beautify)
            {
                return "{\n" + string.Join(",\n", fields) + "\n}";
            }
            else
            {
                return "{" + string.Join(",", fields) + "}";
            }
        }

        /// <summary>
        /// Returns false instead of throwing when building the JSON or writing the file fails.
        /// File.WriteAllText overwrites an existing file.
        /// </summary>
        public bool SaveToFileJSON(string FileName, bool Beautify = false)
        {
            try
            {
                string json = ToJSON(Beautify);

                System.IO.File.WriteAllText(FileName, json);

                return true;
            }
            catch (Exception e)
            {
                Logger.Warning("Can't write {0}", FileName);
                Logger.Warning(e.Message);
                return false;
            }
        }

        public bool SaveToFileCFG(string FileName)
        {
            Logger.Fatal("Save to file (CFG) is not implemented");
            return false;
        }

        /// <summary>
        /// The format is then inferred from the file extension.
        /// </summary>
        public static ConfigData LoadFromFile(string FileName)
        {
            return LoadFromFile(FileName, null);
        }

        /// <summary>
        /// Parses the name and the value through the ushort overload, then reduces the address to
        /// one byte for a section whose group is addressBase &gt;&gt; 8. One-byte names pass
        /// unchanged; two-byte names are accepted only when their high byte equals that group.
        /// fieldAddr is 0xFF whenever false is returned.
        /// </summary>
        private static bool GetJSONValue(string fieldName, JSONObject jsonValue, ushort addressBase, out byte fieldAddr, out byte[] fieldValue)
        {
            fieldAddr = 0xff;

            ushort fieldAddrW;
            if (!GetJSONValue(fieldName, jsonValue, out fieldAddrW, out fieldValue))
            {
                return false;
            }

            if (fieldAddrW > 0xff)
            {
                if ((fieldAddrW & 0xff00) == addressBase)
                {
                    Logger.Debug("\tAddress {0} is OK in group {1}", fieldName, (addressBase >> 8));
                    // Example: address 0x0215 with base 0x0200 keeps entry 0x15.
                    fieldAddrW &= 0xff;
                }
                else
                {
                    Logger.Debug("\tAddress {0} is invalid", fieldName);
                    return false;
                }
            }

            fieldAddr = (byte)fieldAddrW;
            return true;
        }

        /// <summary>
        /// Variant with no group. A two-byte name is accepted only when its value is at most 0xFF,
        /// so "0010" gives 0x10 but "0110" fails.
        /// </summary>
        private static bool GetJSONValue(string fieldName, JSONObject jsonValue, out byte fieldAddr, out byte[] fieldValue)
        {
            fieldAddr = 0xff;

            ushort fieldAddrW;
            if (!GetJSONValue(fieldName, jsonValue, out fieldAddrW, out fieldValue))
            {
                return false;
            }

            if (fieldAddrW > 0xff)
            {
                Logger.Debug("\tAddress {0} is invalid", fieldName);
                return false;
            }

            fieldAddr = (byte)fieldAddrW;
            return true;
        }

        /// <summary>
        /// Decodes a name of the form "address.type" together with its JSON value. The address part
        /// is one or two bytes of hex, and the suffix selects how the value is decoded. On any
        /// exception the method returns false with fieldValue still null; fieldAddr keeps the
        /// parsed address if the failure came from the value.
        /// </summary>
        private static bool GetJSONValue(string fieldName, JSONObject jsonValue, out ushort fieldAddr, out byte[] fieldValue)
        {
            fieldAddr = 0xffff;
            fieldValue = null;

            try
            {
                // Fields names can be of the form AA.type or AABB.type
                // If .type is not specified, will assume hex
                string[] list = fieldName.Split(new[] { '.' });

                // The name is rejected when TryHexToBytes fails, or when the address part is any
                // length other than one or two bytes.
                byte[] raw;
                if (!BinConvert.TryHexToBytes(list[0], out raw))
                {
                    Logger.Debug("\tAddress {0} is invalid", fieldName);
                    return false;
                }

                switch (raw.Length)
                {
                    case 1:
                        fieldAddr = raw[0];
                        break;

                    case 2:
                        // Two bytes are read big-endian. Example: "0215.int" has the address part
                        // "0215", which gives 0x0215.
                        fieldAddr = BinUtils.ToWord(raw, BinUtils.Endianness.Big);
                        break;

                    default:
                        Logger.Debug("\tAddress {0} is invalid", fieldName);
                        return false;
                }

                // Only a name with exactly one dot uses its suffix. With no dot, or with two or
                // more dots, the value is read as hex.
                if (list.Length == 2)
                {
                    // Suffixes are matched case-insensitively. An unknown suffix falls through to
                    // default and is also read as hex.
                    switch (list[1].ToLower())
                    {
                        case "s":
                        case "str":
                        case "string":
                            fieldValue = StrUtils.ToBytes(jsonValue.StringValue);
                            break;
                        case "i":
                        case "int":
                        case "integer":
                            // Integers are stored as four big-endian bytes. Example: 258 gives {00
                            // 00 01 02}.
                            fieldValue = BinUtils.FromDword(jsonValue.UIntValue, BinUtils.Endianness.Big);
                            break;
                        case "b":
                        case "bool":
                        case "boolean":
                            fieldValue = new byte[] { (byte)(jsonValue.BooleanValue ? 1 : 0) };
                            break;
                        case "base64":
                        case "b64":
                        case "64":
                            fieldValue = StrUtils.Base64UrlDecode(jsonValue.StringValue);
                            break;
                        case "base32":
                        case "b32":
                        case "32":
                            fieldValue = StrUtils.Base32Decode(jsonValue.StringValue);
                            break;
                        case "h":
                        case "hex":
                        case "base16":
                        case "b16":
                        case "16":
                        default:
                            fieldValue = BinConvert.HexToBytes(jsonValue.StringValue);
                            break;

                    }
                }
                else
                {
                    fieldValue = BinConvert.HexToBytes(jsonValue.StringValue);
                }

                return true;
            }
            catch
            {
                // Any exception raised while decoding the name or the value is swallowed here and
                // reported as false.
                Logger.Debug("\tValue {0} is invalid", jsonValue.ToString());
                return false;
            }
        }

        /// <summary>
        /// Rebuilds a configuration from bytes produced by Serialize. Only Value is restored; the
        /// header fields stay null. Null, empty or malformed input throws from TLV.Deserialize
        /// rather than returning null.
        /// </summary>
        public static ConfigData FromBuffer(byte[] buffer)
        {
            ConfigData data = new ConfigData();

            data.Value = TLV.DeserializeList(buffer);
            if (data.Value == null)
            {
                return null;
            }

            return data;
        }

        /// <summary>
        /// Checks the file name, resolves the format and dispatches to LoadFromFileCFG or
        /// LoadFromFileJSON. Each failure on the way shows an error notification and returns null.
        /// </summary>
        public static ConfigData LoadFromFile(string FileName, string type)
        {
            if (string.IsNullOrEmpty(FileName))
            {
                NotificationInteraction.Show(
                    ENotificationType.Error,
                    T._("The name of the configuration file can't be empty")
                );
                return null;
            }

            if (string.IsNullOrEmpty(type))
            {
                // When no type is given, the extension decides, compared in lowercase: .cfg, .ini
                // and .multiconf map to "cfg", and .json maps to "json". Example: "Reader.JSON"
                // loads as JSON.
                type = Path.GetExtension(FileName).ToLower();
                switch (type)
                {
                    case ".cfg":
                    case ".ini":
                    case ".multiconf":
                        type = "cfg";
                        break;

                    case ".json":
                        type = "json";
                        break;

                    default:
                        NotificationInteraction.Show(
                            ENotificationType.Error,
                            T._("The extension '{0}' is not supported for a configuration file", type)
                        );
                        return null;
                }
            }

            // The existence check runs after the type is resolved, so a file with an unsupported
            // extension is reported as unsupported even when it is missing.
            if (!File.Exists(FileName))
            {
                NotificationInteraction.Show(
                    ENotificationType.Error,
                    T._("File {0} does not exist"),
                    FileName
                );
                return null;
            }

            // An explicit type is compared in lowercase, so "JSON" or "MultiConf" work. "ini" is
            // recognized only as an extension, not as an explicit type.
            switch (type.ToLower())
            {
                case "cfg":
                case "multiconf":
                    return LoadFromFileCFG(FileName);

                case "json":
                    return LoadFromFileJSON(FileName);

                default:
                    NotificationInteraction.Show(
                        ENotificationType.Error,
                        T._("The type '{0}' is not supported for a configuration file"),
                        type
                    );
                    return null;
            }
        }

        /// <summary>
        /// Returns null both when the decoder throws and when it yields nothing. Unlike the file
        /// loaders, it shows no notification.
        /// </summary>
        public static ConfigData LoadFromJSON(string jsonString, string defaultTitle = "")
        {
            JSONObject jsonObject = null;
            try
            {
                jsonObject = JSONDecoder.Decode(jsonString);
            }
            catch { }

            if (jsonObject == null)
            {
                return null;
            }

            return LoadFromJSON(jsonObject, defaultTitle);
        }

        /// <summary>
        /// Builds a configuration from a decoded JSON object in this order: header fields, then
        /// "group1" to "group15", then the named sections of TAG_SECTION_NAMES, then loose
        /// top-level keys that look like register addresses. defaultTitle is kept when the object
        /// has no non-empty title. Keys that match none of these are only logged.
        /// </summary>
        public static ConfigData LoadFromJSON(JSONObject jsonObject, string defaultTitle = "")
        {
            Logger.Debug("Loading JSON data");

            // Names accepted at the top level. The header names are listed up front whether or not
            // the object contains them; sections and loose keys are added as they are consumed.
            List<string> recognizedSections = new List<string>();
            recognizedSections.Add(ConfigData.strType);
            recognizedSections.Add(ConfigData.strTitle);
            recognizedSections.Add(ConfigData.strProduct);
            recognizedSections.Add(ConfigData.strMode);
            recognizedSections.Add(ConfigData.strNoLoadDefaults);

            ConfigData data = new ConfigData();

            // Default title based on file name
            data.Title = defaultTitle;

            // Handle the "general" section
            string fieldValue = jsonObject.GetString(ConfigData.strType);
            if (!string.IsNullOrEmpty(fieldValue))
            {
                data.Type = fieldValue;
                Logger.Trace("Type set to " + data.Type);
            }
            else
            {
                Logger.Debug("No type specified");
            }

            fieldValue = jsonObject.GetString(ConfigData.strTitle);
            if (!string.IsNullOrEmpty(fieldValue))
            {
                data.Title = fieldValue;
                Logger.Trace("Title set to " + data.Title);
            }
            else
            {
                Logger.Debug("No title specified");
            }

            fieldValue = jsonObject.GetString(ConfigData.strProduct);
            if (!string.IsNullOrEmpty(fieldValue))
            {
                data.Product = fieldValue;
                Logger.Trace("Product set to " + data.Product);
            }
            else
            {
                Logger.Debug("No product specified");
            }

            fieldValue = jsonObject.GetString(ConfigData.strMode);
            if (!string.IsNullOrEmpty(fieldValue))
            {
                data.Mode = fieldValue;
                Logger.Trace("Mode set to " + data.Mode);
            }
            else
            {
                Logger.Debug("No mode specified");
            }

            // A non-empty string value is read with StrUtils.ReadBoolean; otherwise the value is
            // read as a JSON boolean. The flag stays false when the key is absent.
            if (jsonObject.Get(ConfigData.strNoLoadDefaults) != null)
            {
                fieldValue = jsonObject.GetString(ConfigData.strNoLoadDefaults);
                if (!string.IsNullOrEmpty(fieldValue))
                {
                    data.NoLoadDefaults = StrUtils.ReadBoolean(fieldValue);
                }
                else
                {
                    data.NoLoadDefaults = jsonObject.GetBool(ConfigData.strNoLoadDefaults);
                }
                Logger.Trace("NoLoadDefaults set to " + data.NoLoadDefaults);
            }
            else
            {
                Logger.Debug("No flag specified");
            }

            // Parse all groups
            for (int group = 1; group <= 15; group++)
            {
                string sectionName = string.Format("group{0}", group);

                // Example: group 2 reads the "group2" section into tag 0x42. A group that also has
                // a name in TAG_SECTION_NAMES, such as "config", gets a second container in the
                // next loop if that section is present too.
                if (data.AddJSONContent(jsonObject, sectionName, (TAG)(0x40 + group)))
                {
                    recognizedSections.Add(sectionName);
                }
            }

            // Parse other kind of lists
            foreach (KeyValuePair<TAG, string> tagSection in TAG_SECTION_NAMES)
            {
                if (data.AddJSONContent(jsonObject, tagSection.Value, tagSection.Key))
                {
                    recognizedSections.Add(tagSection.Value);
                }
            }

            // Unprocessed items
            foreach (KeyValuePair<string, JSONObject> keyValue in jsonObject.ObjectValue)
            {
                // A loose key needs at least three characters and two leading hex digits, as in
                // "0215" or "15.int". Two-character keys such as "15" are not considered here.
                if (keyValue.Key.Length > 2)
                {
                    char c1 = keyValue.Key[0];
                    char c2 = keyValue.Key[1];
                    // Section names can pass this test; "certificates", for example, starts with
                    // "ce". GetJSONValue then fails on the non-hex address, and nothing is added.
                    if ((((c1 >= '0') && (c1 <= '9')) || ((c1 >= 'a') && (c1 <= 'f')) || ((c1 >= 'A') && (c1 <= 'F'))) &&
                        (((c2 >= '0') && (c2 <= '9')) || ((c2 >= 'a') && (c2 <= 'f')) || ((c2 >= 'A') && (c2 <= 'F'))))
                    {
                        ushort registerAddr;
                        byte[] registerValue;
                        if (GetJSONValue(keyValue.Key, keyValue.Value, out registerAddr, out registerValue))
                        {
                            // One-byte loose addresses go into group 2. Example: "15.int" with
                            // value 7 becomes address 0x0215 and is stored as {00 00 00 07} in
                            // ConfigurationGroup2. A four-digit key at 0x1000 or above makes
                            // SetConfigurationRegister throw, and that exception leaves this
                            // method.
                            if (registerAddr < 0x100)
                            {
                                registerAddr |= 0x200;
                            }

                            // SetConfigurationRegister extends the first container with the group
                            // tag, which may be the one just created from a groupN or named
                            // section.
                            data.SetConfigurationRegister(registerAddr, registerValue);
                            recognizedSections.Add(keyValue.Key);
                        }
                    }
                }
            }

            // The count comparison only decides whether anything is logged; every key not in
            // recognizedSections is then listed at debug level.
            if (jsonObject.ObjectValue.Count > recognizedSections.Count)
            {
                Logger.Debug("The JSON object contains extra entries:");
                foreach (KeyValuePair<string, JSONObject> keyValue in jsonObject.ObjectValue)
                {
                    if (!recognizedSections.Contains(keyValue.Key))
                    {
                        Logger.Debug("\t{0}", keyValue.Key);
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Reads the file and decodes the JSON. For a "type" starting with "mastercard" or
        /// "multiconf", JSONConfig.Create checks the file and supplies the content object; any
        /// other or missing type loads the whole object directly. The default title is the file
        /// name without its extension.
        /// </summary>
        public static ConfigData LoadFromFileJSON(string FileName)
        {
            Logger.Debug("Reading content from " + FileName);
            string content = null;
            try
            {
                // A read failure is only logged here; the null check below turns it into the
                // notification.
                content = System.IO.File.ReadAllText(FileName);
            }
            catch (Exception e)
            {
                Logger.Debug(e.Message);
            }
            if (content == null)
            {
                NotificationInteraction.Show(
                    ENotificationType.Error,
                    string.Format(T._("Failed to open and read file '{0}'"), FileName)
                );
                return null;
            }

            Logger.Debug("Loading JSON object");
            JSONObject jsonObject = null;
            try
            {
                jsonObject = JSONDecoder.Decode(content);
            }
            catch (Exception e)
            {
                Logger.Debug(e.Message);
            }
            if (jsonObject == null)
            {
                NotificationInteraction.Show(
                    ENotificationType.Error,
                    string.Format(T._("'{0}' is not a valid JSON file"), FileName)
                );
                return null;
            }

            string fileType;
            try
            {
                // If reading or lowercasing the type throws, fileType becomes null, which selects
                // the direct load at the end.
                fileType = jsonObject.GetString(ConfigData.strType).ToLower();
                Logger.Debug("JSON type=" + fileType);
            }
            catch
            {
                fileType = null;
            }
            if (!string.IsNullOrEmpty(fileType))
            {
                // This is a prefix test on the lowercased type, so "MasterCardV2" and
                // "multiconf-x" both qualify.
                if (fileType.StartsWith("mastercard") || fileType.StartsWith("multiconf"))
                {
                    JSONConfig jsonConfig = JSONConfig.Create(jsonObject, FileName);
                    if (jsonConfig == null)
                    {
                        return null;
                    }
                    // A type with a recognized prefix whose JSONConfig type is None is rejected,
                    // not loaded as a plain object.
                    if (jsonConfig.Type == JSONConfig.TypeE.None)
                    {
                        Logger.Error("{0} is not a valid MultiConfV2 definition file", FileName);
                        Logger.Error("(type={0})", jsonConfig.TypeStr);
                        NotificationInteraction.Show(
                            ENotificationType.Error,
                            string.Format(T._("'{0}' is not a valid MultiConfV2 definition file"), FileName)
                        );
                        return null;
                    } else
                    {
                        Logger.Debug("type={0} ({1})", jsonConfig.Type, jsonConfig.TypeStr);
                        // The Content object supplied by JSONConfig is loaded, not the whole file.
                        return LoadFromJSON(jsonConfig.Content, Path.GetFileNameWithoutExtension(FileName));
                    }
                }
            }

            return LoadFromJSON(jsonObject, Path.GetFileNameWithoutExtension(FileName));
        }

        /// <summary>
        /// Reads one INI section into a new container TLV. Each key is a hex entry number and each
        /// value a hex string. A null field list or an empty section adds nothing.
        /// </summary>
        private void AddMultiConfContent(IniFile iniFile, string sectionName, TAG sectionTag)
        {
            string[] fields = iniFile.ReadSection(sectionName, false);
            if (fields != null)
            {
                List<TLV> entries = new List<TLV>();

                foreach (string fieldName in fields)
                {
                    // Keys are read as single bytes. Two-byte addresses are handled only by the
                    // register-section loop in LoadFromFileCFG.
                    byte fieldAddr = BinConvert.HexToByte(fieldName);
                    byte[] fieldValue = BinConvert.HexToBytes(iniFile.ReadString(sectionName, fieldName, ""));
                    TLV entry = new TLV(fieldAddr, fieldValue);
                    entries.Add(entry);
                }

                if (entries.Count > 0)
                {
                    Value.Add(new TLV(sectionTag, entries.ToArray()));
                }
            }
        }

        /// <summary>
        /// Loads an INI-style file. A file without any [section] is read as a plain list of
        /// address=value lines. With sections, a "registers" section (or else "raw") is read the
        /// same way, followed by the "groupN" sections, the named sections of TAG_SECTION_NAMES and
        /// the header fields from [general]. A file that yields no TLV shows an error and returns
        /// null.
        /// </summary>
        public static ConfigData LoadFromFileCFG(string FileName)
        {
            // The file is opened as an IniFile first, to find out whether it has sections.
            IniFile iniFile = IniFile.OpenReadOnly(FileName);
            if (iniFile == null)
            {
                NotificationInteraction.Show(
                    ENotificationType.Error,
                    T._("Failed to open and read file '{0}'"),
                    FileName
                );
                return null;
            }

            ConfigData data = new ConfigData();
            data.Value = new List<TLV>();

            Logger.Debug("Reading content from " + FileName);

            List<string> sections = iniFile.GetSections();
            if (sections.Count == 0)
            {
                // Plain-list mode. The header fields such as Title stay null because there is no
                // [general] section to read.
                CfgFile plainFile = CfgFile.OpenReadOnly(FileName);

                Dictionary<int, byte[]> cfgRegs = new Dictionary<int, byte[]>();

                Logger.Debug("Reading MultiConf entries");

                List<string> lines = plainFile.Read(false);
                foreach (string line in lines)
                {
                    // The keyword "clear" is stored as entry 0xFF with no value, which ends up as
                    // the zero-length child FF 00 in ConfigurationList.
                    if (line.Equals("clear"))
                    {
                        cfgRegs[0xff] = null;
                        continue;
                    }

                    // Only names of two or four characters give an address; any other length
                    // leaves -1 and aborts the whole load. Example: "1A" gives 0x1A and "031A"
                    // gives 0x031A.
                    int cfgReg = -1;
                    if (line.Length == 2)
                    {
                        cfgReg = BinConvert.HexToByte(line);
                    }
                    else if (line.Length == 4)
                    {
                        cfgReg = BinConvert.HexToWord(line);
                    }
                    if (cfgReg < 0)
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Error,
                            T._("Invalid address '{0}'"),
                            line
                        );
                        return null;
                    }

                    string content = plainFile.ReadString(line, "");
                    byte[] value = null;
                    // An empty value, "!keep" or "!default", in any case, becomes null, which is
                    // written as a zero-length entry.
                    if (!string.IsNullOrEmpty(content) && !content.ToLower().Equals("!keep") && !content.ToLower().Equals("!default"))
                    {
                        value = BinConvert.HexToBytes(content);
                    }

                    // Because the addresses are dictionary keys, a repeated address keeps its last
                    // value.
                    cfgRegs[cfgReg] = value;
                }

                foreach (KeyValuePair<int, byte[]> cfgReg in cfgRegs)
                {
                    // Example: 0x1A goes to ConfigurationList entry 0x1A, and 0x031A goes to tag
                    // 0x43 entry 0x1A. Addresses above 0xFFF are dropped silently because neither
                    // branch matches them.
                    if ((cfgReg.Key >= 0x000) && (cfgReg.Key <= 0x0ff))
                    {
                        // 1-byte address, Configuration list (0x000..0x0FF)
                        data.SetValue(TAG.ConfigurationList, (byte)cfgReg.Key, cfgReg.Value);
                    }
                    else if ((cfgReg.Key >= 0x100) && (cfgReg.Key <= 0xfff))
                    {
                        // 2-byte address, split between group and entry
                        TAG tag = (TAG)(0x40 + (cfgReg.Key >> 8));
                        data.SetValue(tag, (byte)(cfgReg.Key & 0xff), cfgReg.Value);
                    }
                }
            }
            else
            {
                string registerSection = null;
                // [registers] takes precedence; [raw] is used only when [registers] is absent.
                if (sections.Contains("registers"))
                {
                    registerSection = "registers";
                }
                else if (sections.Contains("raw"))
                {
                    registerSection = "raw";
                }
                if (registerSection != null)
                {
                    Dictionary<int, byte[]> cfgRegs = new Dictionary<int, byte[]>();

                    Logger.Debug("Reading MultiConf section [{0}]", registerSection);

                    // Uses the same parsing and mapping as the plain-list branch, but the lines
                    // come from the chosen section.
                    string[] fieldsSpecialReg = iniFile.ReadSection(registerSection, false);
                    foreach (string line in fieldsSpecialReg)
                    {
                        if (line.Equals("clear"))
                        {
                            cfgRegs[0xff] = null;
                            continue;
                        }

                        int cfgReg = -1;
                        if (line.Length == 2)
                        {
                            cfgReg = BinConvert.HexToByte(line);
                        }
                        else if (line.Length == 4)
                        {
                            cfgReg = BinConvert.HexToWord(line);
                        }
                        if (cfgReg < 0)
                        {
                            NotificationInteraction.Show(
                                ENotificationType.Error,
                                T._("Invalid address '{0}'"),
                                line
                            );
                            return null;
                        }

                        string content = iniFile.ReadString(registerSection, line, "");
                        byte[] value = null;
                        if (!string.IsNullOrEmpty(content) && !content.ToLower().Equals("!keep") && !content.ToLower().Equals("!default"))
                        {
                            value = BinConvert.HexToBytes(content);
                        }

                        cfgRegs[cfgReg] = value;
                    }

                    foreach (KeyValuePair<int, byte[]> cfgReg in cfgRegs)
                    {
                        if ((cfgReg.Key >= 0x000) && (cfgReg.Key <= 0x0ff))
                        {
                            // 1-byte address, Configuration list (0x000..0x0FF)
                            data.SetValue(TAG.ConfigurationList, (byte)cfgReg.Key, cfgReg.Value);
                        }
                        else if ((cfgReg.Key >= 0x100) && (cfgReg.Key <= 0xfff))
                        {
                            // 2-byte address, split between group and entry
                            TAG tag = (TAG)(0x40 + (cfgReg.Key >> 8));
                            data.SetValue(tag, (byte)(cfgReg.Key & 0xff), cfgReg.Value);
                        }
                    }
                }

                // Parse all groups
                for (int group = 1; group <= 15; group++)
                {
                    // Groups 1 to 3 can be read twice, once as groupN and once under their named
                    // section, which gives two containers with the same tag.
                    string sectionName = string.Format("group{0}", group);

                    if (sections.Contains(sectionName))
                    {
                        data.AddMultiConfContent(iniFile, sectionName, (TAG)(0x40 + group));
                    }
                }

                foreach (KeyValuePair<TAG, string> tagSection in TAG_SECTION_NAMES)
                {
                    // the register section was read above, with its 2- and 4-digit addresses
                    if (tagSection.Value != registerSection)
                        data.AddMultiConfContent(iniFile, tagSection.Value, tagSection.Key);
                }

                // Header fields are read only in section mode, and this loader never sets Type.
                data.Title = iniFile.ReadString("general", ConfigData.strTitle, "");
                data.Product = iniFile.ReadString("general", ConfigData.strProduct, "");
                data.Mode = iniFile.ReadString("general", ConfigData.strMode, "");
                data.NoLoadDefaults = iniFile.ReadBoolean("general", ConfigData.strNoLoadDefaults, false);
            }

            // Counts top-level TLVs, so a file whose addresses all fall outside 0x000 to 0xFFF is
            // also reported as empty.
            if (data.Value.Count == 0)
            {
                Logger.Debug("No content in file");
                NotificationInteraction.Show(
                    ENotificationType.Error,
                    T._("File '{0}' contains no data"),
                    FileName
                );
                return null;
            }

            return data;
        }

        /// <summary>
        /// Fixed values used by ReaderKeys.Create and WriterKeys.Create for
        /// DefaultKeysE.DrariLioTransport. The arrays are handed out by reference, so a change to
        /// the contents of a created key set's array also changes them here.
        /// </summary>
        internal static class DrariLioTransportKeys
        {
            internal static readonly byte[] BrandId = new byte[] { (byte)0x00, (byte)0x00 };

            internal static readonly byte[] KeyId = new byte[] { (byte)0x5B, (byte)0xB6, (byte)0x61, (byte)0x31 };

            internal static readonly byte[] PublicKey = new byte[64];

            internal static readonly byte[] PrivateKey = new byte[32];

            internal static readonly byte[] AuthKeyRead = new byte[16];

            internal static readonly byte[] AuthKeyWrite = new byte[16];
        }

        /// <summary>
        /// Counterpart used for DefaultKeysE.DrariLioFactory, shared by reference in the same way.
        /// </summary>
        internal static class DrariLioFactoryKeys
        {
            internal static readonly byte[] BrandId = new byte[] { (byte)0xFF, (byte)0xFF };

            internal static readonly byte[] KeyId = new byte[] { (byte)0xCD, (byte)0x06, (byte)0x36, (byte)0x1D };

            internal static readonly byte[] PublicKey = new byte[64];

            internal static readonly byte[] PrivateKey = new byte[32];

            internal static readonly byte[] AuthKeyRead = new byte[16];

            internal static readonly byte[] AuthKeyWrite = new byte[16];
        }

        /// <summary>
        /// TRANSPORT_ECC1 and Default have the same value as DrariLioTransport, so selecting either
        /// one takes the transport branch in both Create methods.
        /// </summary>
        public enum DefaultKeysE : UInt16
        {
            DrariLioTransport = 0x0000,
            DrariLioFactory = 0xffff,
            TRANSPORT_ECC1 = DrariLioTransport,
            Default = DrariLioTransport,
        }

        ///<summary>
        /// Defines the set of cryptographic keys required to establish a D2 secured channel.
        ///</summary>
        public class ReaderKeys
        {
            /// <summary>
            /// BrandId of the key-set
            /// </summary>
            public byte[] BrandId { get; protected set; }

            /// <summary>
            /// KeyId of the key-set
            /// </summary>
            public byte[] KeyId { get; protected set; }

            /// <summary>
            /// Public key of the asymmetric pair of key, if any.
            /// </summary>
            public byte[] PublicKey { get; protected set; }

            /// <summary>
            /// Symmetric auth key of the shared secret, for encryption purpose.
            /// </summary>
            public byte[] AuthKeyRead { get; protected set; }

            /// <summary>
            /// Constructor of ReaderKeys, with no cryptographic values
            /// </summary>
            protected ReaderKeys()
            {
            }

            /// <summary>
            /// BrandId is not checked, so a key set without it is still valid; KeyId, PublicKey and
            /// AuthKeyRead must be non-null. WriterKeys extends this check.
            /// </summary>
            public virtual bool Valid
            {
                get
                {
                    if (KeyId == null)
                    {
                        Logger.Debug("The key-set has no KeyId");
                        return false;
                    }

                    if (PublicKey == null)
                    {
                        Logger.Debug("The key-set has no PublicKey");
                        return false;
                    }

                    if (AuthKeyRead == null)
                    {
                        Logger.Debug("The key-set has no AuthKeyRead");
                        return false;
                    }


                    return true;
                }
            }

            /// <summary>
            /// Fills the fields from the "keyset" object. BrandId is optional; KeyId, PublicKey and
            /// AuthKeyRead are mandatory. The first missing or malformed field shows a warning and
            /// returns false, and the fields after it are not read. Without a "keyset" object
            /// nothing is read, and the result is just Valid.
            /// </summary>
            protected virtual bool LoadFromJSON(JSONObject json)
            {
                if (json == null)
                {
                    throw new NullReferenceException("json object can't be null");
                }

                JSONObject jsonKeyset = json.Get("keyset");
                if (jsonKeyset != null)
                {
                    string value = jsonKeyset.GetString("BrandId");
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Decoded with both length arguments set to 2 (4 for KeyId, 16 for
                        // AuthKeyRead). A null result is reported as invalid and ends the load.
                        this.BrandId = BinConvert.TryHexToBytes(value, 2, 2);
                        if (this.BrandId == null)
                        {
                            NotificationInteraction.Show(
                                ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "BrandId")
                            );
                            return false;
                        }
                        Logger.Debug("BrandId=" + BinConvert.ToHex(this.BrandId));
                    }

                    value = jsonKeyset.GetString("KeyId");
                    if (!string.IsNullOrEmpty(value))
                    {
                        this.KeyId = BinConvert.TryHexToBytes(value, 4, 4);
                        if (this.KeyId == null)
                        {
                            NotificationInteraction.Show(
                                ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "KeyId")
                            );
                            return false;
                        }
                        Logger.Debug("KeyId=" + BinConvert.ToHex(this.KeyId));
                    }
                    else
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "KeyId")
                        );
                        return false;
                    }

                    value = jsonKeyset.GetString("PublicKey");
                    if (!string.IsNullOrEmpty(value))
                    {
                        // PublicKey is decoded without length arguments, unlike the other fields.
                        this.PublicKey = BinConvert.TryHexToBytes(value);
                        if (this.PublicKey == null)
                        {
                            NotificationInteraction.Show(
                                ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "PublicKey")
                            );
                            return false;
                        }
                        Logger.Debug("PublicKey=" + BinConvert.ToHex(this.PublicKey));
                    }
                    else
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "PublicKey")
                        );
                        return false;
                    }

                    value = jsonKeyset.GetString("AuthKeyRead");
                    if (!string.IsNullOrEmpty(value))
                    {
                        this.AuthKeyRead = BinConvert.TryHexToBytes(value, 16, 16);
                        if (this.AuthKeyRead == null)
                        {
                            NotificationInteraction.Show(
                                ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "AuthKeyRead")
                            );
                            return false;
                        }
                        Logger.Debug("AuthKeyRead is set");
                    }
                    else
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "AuthKeyRead")
                        );
                        return false;
                    }

                }

                // Valid is virtual, so for a WriterKeys this also requires PrivateKey and
                // AuthKeyWrite.
                return Valid;
            }

            /// <summary>
            /// CFG equivalent of LoadFromJSON, using the keys brand, key, public and read. It
            /// follows the same optional and mandatory rules and stops at the first failure in the
            /// same way.
            /// </summary>
            protected virtual bool LoadFromCfg(CfgFile cfgFile)
            {
                if (cfgFile == null)
                {
                    throw new NullReferenceException("cfgFile object can't be null");
                }

                string value = cfgFile.ReadString("brand", "");
                if (!string.IsNullOrEmpty(value))
                {
                    this.BrandId = BinConvert.TryHexToBytes(value, 2, 2);
                    if (this.BrandId == null)
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "BrandId")
                        );
                        return false;
                    }
                    Logger.Debug("BrandId=" + BinConvert.ToHex(this.BrandId));
                }

                value = cfgFile.ReadString("key", "");
                if (!string.IsNullOrEmpty(value))
                {
                    this.KeyId = BinConvert.TryHexToBytes(value, 4, 4);
                    if (this.KeyId == null)
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "KeyId")
                        );
                        return false;
                    }
                    Logger.Debug("KeyId=" + BinConvert.ToHex(this.KeyId));
                }
                else
                {
                    NotificationInteraction.Show(
                        ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "KeyId")
                    );
                    return false;
                }

                value = cfgFile.ReadString("public", "");
                if (!string.IsNullOrEmpty(value))
                {
                    this.PublicKey = BinConvert.TryHexToBytes(value);
                    if (this.PublicKey == null)
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "PublicKey")
                        );
                        return false;
                    }
                    Logger.Debug("PublicKey=" + BinConvert.ToHex(this.PublicKey));
                }
                else
                {
                    NotificationInteraction.Show(
                        ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "PublicKey")
                    );
                    return false;
                }

                value = cfgFile.ReadString("read", "");
                if (!string.IsNullOrEmpty(value))
                {
                    this.AuthKeyRead = BinConvert.TryHexToBytes(value, 16, 16);
                    if (this.AuthKeyRead == null)
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "AuthKeyRead")
                        );
                        return false;
                    }
                    Logger.Debug("AuthKeyRead is set");
                }
                else
                {
                    NotificationInteraction.Show(
                        ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "AuthKeyRead")
                    );
                    return false;
                }

                return Valid;
            }

            /// <summary>
            /// Load keys from file
            /// </summary>
            /// <param name="FileName">Name of the file in which the keys are stored</param>
            /// <returns>A ReaderKeys object from file</returns>
            ///
            public static ReaderKeys LoadFromFile(string FileName)
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    NotificationInteraction.Show(ENotificationType.Error, T._("The name of the key-set file can't be empty"));
                    return null;
                }

                {
                    // Only .cfg and .json are accepted, compared in lowercase; the content itself
                    // is checked by the format-specific loader.
                    string ext = Path.GetExtension(FileName).ToLower();

                    switch (ext)
                    {
                        case ".cfg":
                            return ReaderKeys.LoadFromFileCfg(FileName);

                        case ".json":
                            return ReaderKeys.LoadFromFileJSON(FileName);

                        default:
                            NotificationInteraction.Show(ENotificationType.Error, T._("The extension '{0}' is not supported for a key-set file"), ext);
                            return null;
                    }
                }
            }

            /// <summary>
            /// Accepts the file only when JSONConfig reports the V2KeysetPublic flag and
            /// LoadFromJSON succeeds. Every other outcome after a successful JSONConfig read ends
            /// with the same error notification.
            /// </summary>
            private static ReaderKeys LoadFromFileJSON(string FileName)
            {
                Logger.Debug("Reading public keyset from " + FileName);

                JSONConfig jsonFile = JSONConfig.CreateFromFile(FileName);
                if (jsonFile == null)
                {
                    return null;
                }

                // This is a bitwise test, so a type that has this flag set along with others also
                // passes.
                if ((jsonFile.Type & JSONConfig.TypeE.V2KeysetPublic) != 0)
                {
                    if (jsonFile.Content != null)
                    {
                        ReaderKeys keys = new ReaderKeys();
                        if (keys.LoadFromJSON(jsonFile.Content))
                        {
                            return keys;
                        }
                    }
                }

                NotificationInteraction.Show(ENotificationType.Error, string.Format(T._("'{0}' is not a valid MultiConfV2 or MasterCardV2 public key file"), FileName));
                return null;
            }

            /// <summary>
            /// A null result from CfgFile.OpenReadOnly is reported here. Field problems are
            /// reported by LoadFromCfg itself, so no second notification follows them.
            /// </summary>
            private static ReaderKeys LoadFromFileCfg(string FileName)
            {
                CfgFile plainFile = CfgFile.OpenReadOnly(FileName);
                if (plainFile == null)
                {
                    NotificationInteraction.Show(
                        ENotificationType.Error,
                        string.Format(T._("Failed to open and read file '{0}'"), FileName)
                    );
                    return null;
                }

                Logger.Debug("Reading public keyset from " + FileName);

                ReaderKeys keys = new ReaderKeys();
                if (!keys.LoadFromCfg(plainFile))
                {
                    return null;
                }

                return keys;
            }

            /// <summary>
            /// Stores references to the selected built-in arrays in a new key set. Any other
            /// DefaultKeysE value leaves all fields null, so Valid is false.
            /// </summary>
            public static ReaderKeys Create(DefaultKeysE select)
            {
                ReaderKeys keys = new ReaderKeys();
                switch (select)
                {
                    case DefaultKeysE.DrariLioTransport:
                        keys.BrandId = DrariLioTransportKeys.BrandId;
                        keys.KeyId = DrariLioTransportKeys.KeyId;
                        keys.PublicKey = DrariLioTransportKeys.PublicKey;
                        keys.AuthKeyRead = DrariLioTransportKeys.AuthKeyRead;
                        break;

                    case DefaultKeysE.DrariLioFactory:
                        keys.BrandId = DrariLioFactoryKeys.BrandId;
                        keys.KeyId = DrariLioFactoryKeys.KeyId;
                        keys.PublicKey = DrariLioFactoryKeys.PublicKey;
                        keys.AuthKeyRead = DrariLioFactoryKeys.AuthKeyRead;
                        break;

                    default:
                        break;
                }

                return keys;
            }
        }

        ///<summary>
        /// Defines the set of cryptographic keys required to establish a D2 secured channel.
        ///</summary>
        public class WriterKeys : ReaderKeys
        {
            /// <summary>
            /// Private key of the asymmetric pair of key, if any.
            /// </summary>
            public byte[] PrivateKey { get; protected set; }

            /// <summary>
            /// Symmetric auth key of the shared secret, for provisioning purpose.
            /// </summary>
            public byte[] AuthKeyWrite { get; protected set; }

            /// <summary>
            /// Constructor of WriterKeys, with no cryptographic values
            /// </summary>
            protected WriterKeys() : base()
            {
            }

            /// <summary>
            /// Adds PrivateKey and AuthKeyWrite to the base requirements. The base check runs first
            /// and stops at the first missing field.
            /// </summary>
            public override bool Valid
            {
                get
                {
                    if (!base.Valid)
                    {
                        return false;
                    }

                    if (PrivateKey == null)
                    {
                        Logger.Debug("The key-set has no PrivateKey");
                        return false;
                    }

                    if (AuthKeyWrite == null)
                    {
                        Logger.Debug("The key-set has no AuthKeyWrite");
                        return false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Produces {"type":"mastercardv2-keyset","keyset":{...}} with every field written as
            /// hex, private ones included. title is written as Title inside keyset. The other
            /// keyset names match those read by LoadFromJSON, which does not read Title.
            /// </summary>
            public JSONObject ExportJSON(string title)
            {
                Dictionary<string, JSONObject> jsonDictKeyset = new Dictionary<string, JSONObject>();
                jsonDictKeyset.Add("Title", JSONObject.CreateString(title));
                jsonDictKeyset.Add("BrandId", JSONObject.CreateString(BinConvert.ToHex(BrandId)));
                jsonDictKeyset.Add("KeyId", JSONObject.CreateString(BinConvert.ToHex(KeyId)));
                jsonDictKeyset.Add("PublicKey", JSONObject.CreateString(BinConvert.ToHex(PublicKey)));
                jsonDictKeyset.Add("PrivateKey", JSONObject.CreateString(BinConvert.ToHex(PrivateKey)));
                jsonDictKeyset.Add("AuthKeyRead", JSONObject.CreateString(BinConvert.ToHex(AuthKeyRead)));
                jsonDictKeyset.Add("AuthKeyWrite", JSONObject.CreateString(BinConvert.ToHex(AuthKeyWrite)));

                Dictionary<string, JSONObject> jsonDict = new Dictionary<string, JSONObject>();
                jsonDict.Add(ConfigData.strType, JSONObject.CreateString("mastercardv2-keyset"));
                jsonDict.Add("keyset", JSONObject.CreateObject(jsonDictKeyset));
                return JSONObject.CreateObject(jsonDict);
            }

            /// <summary>
            /// Reads PrivateKey and AuthKeyWrite first, then the shared fields through the base
            /// method. The base result is not checked directly: on a freshly built object, any base
            /// failure leaves KeyId, PublicKey or AuthKeyRead null, so the final Valid check
            /// returns false anyway.
            /// </summary>
            protected override bool LoadFromJSON(JSONObject json)
            {
                if (json == null)
                {
                    throw new NullReferenceException("json object can't be null");
                }

                JSONObject jsonKeyset = json.Get("keyset");
                if (jsonKeyset != null)
                {
                    string value = jsonKeyset.GetString("PrivateKey");
                    if (!string.IsNullOrEmpty(value))
                    {
                        // PrivateKey is decoded with the length arguments 32 and 33, the only
                        // field given two different values.
                        this.PrivateKey = BinConvert.TryHexToBytes(value, 32, 33);
                        if (this.PrivateKey == null)
                        {
                            NotificationInteraction.Show(
                                ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "PrivateKey")
                            );
                            return false;
                        }
                        Logger.Debug("PrivateKey is set");
                    }
                    else
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "PrivateKey")
                        );
                        return false;
                    }

                    value = jsonKeyset.GetString("AuthKeyWrite");
                    if (!string.IsNullOrEmpty(value))
                    {
                        this.AuthKeyWrite = BinConvert.TryHexToBytes(value, 16, 16);
                        if (this.AuthKeyWrite == null)
                        {
                            NotificationInteraction.Show(
                                ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "AuthKeyWrite")
                            );
                            return false;
                        }
                        Logger.Debug("AuthKeyWrite is set");
                    }
                    else
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "AuthKeyWrite")
                        );
                        return false;
                    }
                }

                base.LoadFromJSON(json);

                return Valid;
            }

            /// <summary>
            /// Reads private and write before the base fields. Here the base result is checked, and
            /// a failure returns false at once.
            /// </summary>
            protected override bool LoadFromCfg(CfgFile cfgFile)
            {
                string value = cfgFile.ReadString("private", "");
                if (!string.IsNullOrEmpty(value))
                {
                    this.PrivateKey = BinConvert.TryHexToBytes(value, 32, 33);
                    if (this.PrivateKey == null)
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "PrivateKey")
                        );
                        return false;
                    }
                    Logger.Debug("PrivateKey is set");
                }
                else
                {
                    NotificationInteraction.Show(
                        ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "PrivateKey")
                    );
                    return false;
                }

                value = cfgFile.ReadString("write", "");
                if (!string.IsNullOrEmpty(value))
                {
                    this.AuthKeyWrite = BinConvert.TryHexToBytes(value, 16, 16);
                    if (this.AuthKeyWrite == null)
                    {
                        NotificationInteraction.Show(
                            ENotificationType.Warning, string.Format(T._("Value of parameter '{0}' is not a valid"), "AuthKeyWrite")
                        );
                        return false;
                    }
                    Logger.Debug("AuthKeyWrite is set");
                }
                else
                {
                    NotificationInteraction.Show(
                        ENotificationType.Warning, string.Format(T._("Mandatory parameter '{0}' is missing"), "AuthKeyWrite")
                    );
                    return false;
                }

                if (!base.LoadFromCfg(cfgFile))
                {
                    return false;
                }

                return Valid;
            }

            /// <summary>
            /// Hides ReaderKeys.LoadFromFile so the result is typed WriterKeys; the extension
            /// dispatch is the same.
            /// </summary>
            public static new WriterKeys LoadFromFile(string FileName)
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    NotificationInteraction.Show(ENotificationType.Error, T._("The name of the key-set file can't be empty"));
                    return null;
                }

                {
                    string ext = Path.GetExtension(FileName).ToLower();

                    switch (ext)
                    {
                        case ".cfg":
                            return WriterKeys.LoadFromFileCfg(FileName);

                        case ".json":
                            return WriterKeys.LoadFromFileJSON(FileName);

                        default:
                            NotificationInteraction.Show(
                                ENotificationType.Error,
                                string.Format(T._("The extension '{0}' is not supported for a key-set file"), ext)
                            );
                            return null;
                    }
                }
            }

            private static WriterKeys LoadFromFileJSON(string FileName)
            {
                Logger.Debug("Reading private keyset from " + FileName);

                JSONConfig jsonFile = JSONConfig.CreateFromFile(FileName);
                if (jsonFile == null)
                {
                    return null;
                }

                // Requires the V2KeysetPrivate flag, so a file without it is rejected with the
                // notification below.
                if ((jsonFile.Type & JSONConfig.TypeE.V2KeysetPrivate) != 0)
                {
                    if (jsonFile.Content != null)
                    {
                        WriterKeys keys = new WriterKeys();
                        if (keys.LoadFromJSON(jsonFile.Content))
                        {
                            return keys;
                        }
                    }
                }

                NotificationInteraction.Show(ENotificationType.Error, string.Format(T._("'{0}' is not a valid MultiConfV2 or MasterCardV2 private key file"), FileName));
                return null;
            }

            private static WriterKeys LoadFromFileCfg(string FileName)
            {
                CfgFile plainFile = CfgFile.OpenReadOnly(FileName);
                if (plainFile == null)
                {
                    NotificationInteraction.Show(
                        ENotificationType.Error,
                        T._("Failed to open and read file '{0}'"),
                        FileName
                    );
                    return null;
                }

                Logger.Debug("Reading private keyset from " + FileName);

                WriterKeys keys = new WriterKeys();
                if (!keys.LoadFromCfg(plainFile))
                {
                    return null;
                }

                return keys;
            }
            /// <summary>
            /// Builds a key set from the caller's arrays with no validation or copying; Valid
            /// reports whether all required arrays were given.
            /// </summary>
            public static WriterKeys Create(
                byte[] BrandId,
                byte[] KeyId,
                byte[] PublicKey,
                byte[] PrivateKey,
                byte[] AuthKeyRead,
                byte[] AuthKeyWrite
            )
            {
                return new WriterKeys
                {
                    BrandId = BrandId,
                    KeyId = KeyId,
                    PublicKey = PublicKey,
                    PrivateKey = PrivateKey,
                    AuthKeyRead = AuthKeyRead,
                    AuthKeyWrite = AuthKeyWrite
                };
            }

            /// <summary>
            /// Makes the same selection as ReaderKeys.Create and also sets the private key and the
            /// write key. It hides the base method so the result is typed WriterKeys.
            /// </summary>
            public static new WriterKeys Create(DefaultKeysE select)
            {
                WriterKeys keys = new WriterKeys();
                switch (select)
                {
                    case DefaultKeysE.DrariLioTransport:
                        keys.BrandId = DrariLioTransportKeys.BrandId;
                        keys.KeyId = DrariLioTransportKeys.KeyId;
                        keys.PublicKey = DrariLioTransportKeys.PublicKey;
                        keys.PrivateKey = DrariLioTransportKeys.PrivateKey;
                        keys.AuthKeyRead = DrariLioTransportKeys.AuthKeyRead;
                        keys.AuthKeyWrite = DrariLioTransportKeys.AuthKeyWrite;
                        break;

                    case DefaultKeysE.DrariLioFactory:
                        keys.BrandId = DrariLioFactoryKeys.BrandId;
                        keys.KeyId = DrariLioFactoryKeys.KeyId;
                        keys.PublicKey = DrariLioFactoryKeys.PublicKey;
                        keys.PrivateKey = DrariLioFactoryKeys.PrivateKey;
                        keys.AuthKeyRead = DrariLioFactoryKeys.AuthKeyRead;
                        keys.AuthKeyWrite = DrariLioFactoryKeys.AuthKeyWrite;
                        break;

                    default:
                        break;
                }

                return keys;
            }
        }

        /// <summary>
        /// Configuration TAGs.
        /// </summary>
        /// Commands are always on CLA 'X'
        public enum TAG : byte
        {
            Empty = 0x00,
            CardId = 0x01,
            BrandId = 0x10,
            KeyId = 0x11,
            VendorIdProductId = 0x12,
            OperatingMode = 0x13,
            SerialNumber = 0x14,
            CommandList = 0x20,
            LateCommandList = 0x21,
            ConfigurationList = 0x40,
            /// <summary>
            /// Group tags are 0x40 plus the group number 1 to 15. SetConfigurationRegister(s),
            /// GetRegisters2 and the loaders compute these tags by that arithmetic, so the values
            /// must stay consecutive.
            /// </summary>
            ConfigurationGroup1 = 0x41,
            ConfigurationGroup2 = 0x42,
            ConfigurationGroup3 = 0x43,
            ConfigurationGroup4 = 0x44,
            ConfigurationGroup5 = 0x45,
            ConfigurationGroup6 = 0x46,
            ConfigurationGroup7 = 0x47,
            ConfigurationGroup8 = 0x48,
            ConfigurationGroup9 = 0x49,
            ConfigurationGroup10 = 0x4A,
            ConfigurationGroup11 = 0x4B,
            ConfigurationGroup12 = 0x4C,
            ConfigurationGroup13 = 0x4D,
            ConfigurationGroup14 = 0x4E,
            ConfigurationGroup15 = 0x4F,
            GenericSEEntryList = 0x50,
            SamAvEntryList = 0x51,
            SamAvRsaEntryList = 0x52,
            SamAvEccEntryList = 0x53,
            AtAesEntryList = 0x5A,
            AtEccEntryList = 0x5E,
            PkiCertificatesEntryList = 0x60,
            SignatureEcc128 = 0x71,
            SignatureEcc256 = 0x72,
        }


        ///<summary>
        /// Tag-Length-Value item.
        ///</summary>
        public class TLV
        {
            /// <summary>
            /// Tag of the TLV
            /// </summary>
            public TAG Tag;

            /// <summary>
            /// Value of the TLV
            /// </summary>
            public byte[] Value;

            /// <summary>
            /// Length of the TLV
            /// </summary>
            public int Length
            {
                get
                {
                    // A null Value counts as zero length; this is how empty containers and empty
                    // entries are represented.
                    if (Value == null)
                    {
                        return 0;
                    }

                    return (Value.Length);
                }
            }

            /// <summary>
            /// Generate a binary TLV ready to be appended to the Data+.
            /// </summary>
            /// <returns>The TLV</returns>
            public byte[] Serialize()
            {
                // The size is the tag byte plus one length byte plus the value, with extra length
                // bytes for long values: 1 above 0x7F, 2 above 0xFF, 3 above 0xFFFF and 4 above
                // 0xFFFFFF.
                int l = Length;

                int size = 2 + l;

                if (l > 0xffffff)
                {
                    size += 4;
                }
                else if (l > 0xffff)
                {
                    size += 3;
                }
                else if (l > 0xff)
                {
                    size += 2;
                }
                else if (l > 0x7f)
                {
                    size += 1;
                }

                byte[] tlv = new byte[size];

                tlv[0] = (byte)Tag;

                // The first length byte is either the length itself (0 to 0x7F) or 0x80 plus the
                // number of big-endian length bytes that follow. Example: 200 bytes give 81 C8,
                // 0x1234 bytes give 82 12 34, and 5 bytes give 05.
                if (l > 0xffffff)
                {
                    tlv[1] = 0x84;
                    tlv[2] = (byte)((l >> 24) & 0xff);
                    tlv[3] = (byte)((l >> 16) & 0xff);
                    tlv[4] = (byte)((l >> 8) & 0xff);
                    tlv[5] = (byte)(l & 0xff);
                    Array.Copy(Value, 0, tlv, 6, l);
                }
                else if (l > 0xffff)
                {
                    tlv[1] = 0x83;
                    tlv[2] = (byte)((l >> 16) & 0xff);
                    tlv[3] = (byte)((l >> 8) & 0xff);
                    tlv[4] = (byte)(l & 0xff);
                    Array.Copy(Value, 0, tlv, 5, l);
                }
                else if (l > 0xff)
                {
                    tlv[1] = 0x82;
                    tlv[2] = (byte)((l >> 8) & 0xff);
                    tlv[3] = (byte)(l & 0xff);
                    Array.Copy(Value, 0, tlv, 4, l);
                }
                else if (l > 0x7f)
                {
                    tlv[1] = 0x81;
                    tlv[2] = (byte)(l & 0xff);
                    Array.Copy(Value, 0, tlv, 3, l);
                }
                else if (l > 0)
                {
                    tlv[1] = (byte)l;
                    Array.Copy(Value, 0, tlv, 2, l);
                }
                else
                {
                    // A zero-length TLV is just the tag followed by 00, and Deserialize reads it
                    // back with a null Value.
                    tlv[1] = (byte)0;
                }

                return tlv;
            }

            /// <summary>
            /// Append an array of bytes to a TLV
            /// </summary>
            /// <param name="Bytes">Bytes to append to the TLV</param>
            public void Append(byte[] Bytes)
            {
                // Builds a new array holding the old value followed by Bytes, where a null on
                // either side adds nothing. Example: {01 02} plus {03} gives {01 02 03}.
                int l = Length;
                if (Bytes != null)
                {
                    l += Bytes.Length;
                }

                byte[] newValue = new byte[l];

                if (Value != null)
                {
                    Array.Copy(Value, 0, newValue, 0, Length);
                }

                if (Bytes != null)
                {
                    Array.Copy(Bytes, 0, newValue, Length, Bytes.Length);
                }

                Value = newValue;
            }

            /// <summary>
            /// Append a TLV to a TLV
            /// </summary>
            /// <param name="Bytes">The TLV to append</param>
            public void Append(TLV tlv)
            {
                // The child is embedded in serialized form, tag and length included;
                // GetChildrenRaw and DeserializeList undo this.
                Append(tlv.Serialize());
            }

            /// <summary>
            /// Used by Deserialize, which sets Tag and Value itself.
            /// </summary>
            private TLV()
            {
            }

            /// <summary>
            /// TLV constructor with empty value and specified tag
            /// </summary>
            /// <param name="Tag"></param>
            public TLV(byte Tag)
            {
                this.Tag = (TAG)Tag;
            }

            /// <summary>
            /// TLV constructor with empty value and specified tag
            /// </summary>
            /// <param name="Tag"></param>
            public TLV(TAG Tag)
            {
                this.Tag = Tag;
            }


            /// <summary>
            /// TLV constructor with specified tag and value
            /// </summary>
            /// <param name="Tag"></param>
            /// <param name="Value"></param>
            public TLV(byte Tag, byte[] Value)
            {
                this.Tag = (TAG)Tag;
                this.Value = Value;
            }

            /// <summary>
            /// TLV constructor with specified tag and value
            /// </summary>
            /// <param name="Tag"></param>
            /// <param name="Value"></param>
            public TLV(TAG Tag, byte[] Value)
            {
                this.Tag = Tag;
                this.Value = Value;
            }

            /// <summary>
            /// TLV constructor with specified tag and value
            /// </summary>
            /// <param name="Tag"></param>
            /// <param name="Value"></param>
            public TLV(byte Tag, TLV Value)
            {
                this.Tag = (TAG)Tag;
                // The child TLV is stored serialized, so later changes to that object are not seen
                // by this one.
                this.Value = Value.Serialize();
            }

            /// <summary>
            /// TLV constructor with specified tag and value
            /// </summary>
            /// <param name="Tag"></param>
            /// <param name="Value"></param>
            public TLV(TAG Tag, TLV Value)
            {
                this.Tag = Tag;
                this.Value = Value.Serialize();
            }

            /// <summary>
            /// TLV constructor with specified tag and value
            /// </summary>
            /// <param name="Tag"></param>
            /// <param name="Value"></param>
            public TLV(byte Tag, TLV[] Value)
            {
                this.Tag = (TAG)Tag;
                // Children are appended in array order. An empty array leaves Value null, and a
                // null element throws.
                foreach (TLV v in Value)
                {
                    Append(v);
                }
            }

            /// <summary>
            /// TLV constructor with specified tag and value
            /// </summary>
            /// <param name="Tag"></param>
            /// <param name="Value"></param>
            public TLV(TAG Tag, TLV[] Value)
            {
                this.Tag = Tag;
                foreach (TLV v in Value)
                {
                    Append(v);
                }
            }

            public Dictionary<byte, byte[]> GetChildrenRaw()
            {
                // Decodes Value as a sequence of child TLVs and keys them by tag byte, so a
                // repeated child tag keeps the last value. A null Value throws
                // ArgumentNullException from Deserialize.
                List<TLV> tlvList = DeserializeList(this.Value);
                Dictionary<byte, byte[]> result = new Dictionary<byte, byte[]>();

                foreach (TLV tlv in tlvList)
                {
                    result[(byte)tlv.Tag] = tlv.Value;
                }

                return result;
            }

            /// <summary>
            /// With explain set, prints the tag number, the enum name, the section name if there is
            /// one, and the hex value on separate lines, then increases the indent. Children are
            /// printed with explain and root off, as tag=hex. Only a root container listed in
            /// ENUMERATED_TAGS is expanded, and only one level deep.
            /// </summary>
            public void Dump(int depth = 0, bool explain = true, bool root = true)
            {
                string spaces = "";
                for (int d = 0; d < depth; d++)
                {
                    spaces += "\t";
                }

                if (explain)
                {
                    if (TAG_SECTION_NAMES.ContainsKey(this.Tag))
                    {
                        Console.WriteLine("{0}{1:X02} {2} \"{3}\"", spaces, (byte)this.Tag, this.Tag.ToString(), TAG_SECTION_NAMES[this.Tag]);
                    }
                    else
                    {
                        Console.WriteLine("{0}{1:X02} {2}", spaces, (byte)this.Tag, this.Tag.ToString());
                    }
                    Console.WriteLine("{0}\t{1}", spaces, BinConvert.ToHex(this.Value));
                    depth++;
                }
                else
                {
                    Console.WriteLine("{0}{1:X02}={2}", spaces, (byte)this.Tag, BinConvert.ToHex(this.Value));
                }

                if (root && ConfigData.ENUMERATED_TAGS.Contains(this.Tag))
                {
                    Logger.Debug("Dumping child TLV: {0}", BinConvert.ToHex(this.Value));

                    // Children are shown in tag order, and a repeated child tag throws from
                    // SortedList.Add.
                    List<TLV> children = TLV.DeserializeListSorted(this.Value);
                    foreach (TLV child in children)
                    {
                        child.Dump(depth + 1, false, false);
                    }
                }
            }

            /// <summary>
            /// Writes a root container as "section": { "XX":"hex", ... } with its children in tag
            /// order, and anything else as "XX":"hex". The key is the TAG_SECTION_NAMES name, or
            /// the enum name for a container without one; nested containers are not expanded.
            /// </summary>
            public string ToJSON(bool beautify = false, int depth = 0, bool root = true)
            {
                string spaces = "";
                if (beautify)
                {
                    for (int d = 0; d < depth; d++)
                    {
                        spaces += "\t";
                    }
                }

                if (root && ConfigData.ENUMERATED_TAGS.Contains(this.Tag))
                {
                    string json = "";

                    string key;
                    if (ConfigData.TAG_SECTION_NAMES.ContainsKey(this.Tag))
                    {
                        key = ConfigData.TAG_SECTION_NAMES[this.Tag];
                    }
                    else
                    {
                        key = this.Tag.ToString();
                    }

                    if (beautify)
                    {
                        json += spaces + "\"" + key + "\": {\n";
                    }
                    else
                    {
                        json += "\"" + key + "\":{";
                    }

                    List<string> children = new List<string>();
                    List<TLV> tlvs = TLV.DeserializeListSorted(this.Value);
                    foreach (TLV tlv in tlvs)
                    {
                        children.Add(tlv.ToJSON(beautify, depth + 1, false));
                    }
                    if (beautify)
                    {
                        json += string.Join(",\n", children);
                    }
                    else
                    {
                        json += string.Join(",", children);
                    }

                    if (beautify)
                    {
                        json += "\n" + spaces + "}";
                    }
                    else
                    {
                        json += "}";
                    }

                    return json;
                }
                else
                {
                    if (beautify)
                    {
                        // The tag is written as two uppercase hex digits and the value as hex,
                        // which matches the object form that AddJSONContent reads for a section.
                        return spaces + string.Format("\"{0:X02}\": \"{1}\"", (byte)this.Tag, BinConvert.ToHex(this.Value));
                    }
                    else
                    {
                        return string.Format("\"{0:X02}\":\"{1}\"", (byte)this.Tag, BinConvert.ToHex(this.Value));
                    }
                }
            }

            /// <summary>
            /// Decodes the first TLV in buffer and returns the bytes after it in remaining, or null
            /// when nothing is left. Lengths use the same short form or 0x81 to 0x84 forms as
            /// Serialize, and 0x80 and 0x85 upward are rejected. Null, too-short, malformed or
            /// truncated input throws instead of returning null.
            /// </summary>
            public static TLV Deserialize(byte[] buffer, out byte[] remaining)
            {
                remaining = null;
                int l;
                int i = 0;
                if (buffer == null)
                {
                    throw new ArgumentNullException();
                }
                if (buffer.Length < 2)
                {
                    throw new ArgumentException("TLV:Buffer is too short");
                }
                TLV tlv = new TLV();
                tlv.Tag = (TAG)buffer[0];
                l = buffer[1];
                i = 2;
                // Example: 82 01 00 means a length of 0x0100, with the value starting at offset 4.
                if (l >= 0x80)
                {
                    switch (l)
                    {
                        case 0x81:
                            if (buffer.Length < 3)
                            {
                                throw new FormatException("TLV:Buffer is malformed");
                            }
                            l = buffer[2];
                            i = 3;
                            break;

                        case 0x82:
                            if (buffer.Length < 4)
                            {
                                throw new FormatException("TLV:Buffer is malformed");
                            }
                            l = buffer[2];
                            l <<= 8;
                            l |= buffer[3];
                            i = 4;
                            break;

                        case 0x83:
                            if (buffer.Length < 5)
                            {
                                throw new FormatException("TLV:Buffer is malformed");
                            }
                            l = buffer[2];
                            l <<= 8;
                            l |= buffer[3];
                            l <<= 8;
                            l |= buffer[4];
                            i = 5;
                            break;

                        case 0x84:
                            if (buffer.Length < 6)
                            {
                                throw new FormatException("TLV:Buffer is malformed");
                            }
                            l = buffer[2];
                            l <<= 8;
                            l |= buffer[3];
                            l <<= 8;
                            l |= buffer[4];
                            l <<= 8;
                            l |= buffer[5];
                            i = 6;
                            break;

                        default:
                            throw new FormatException("TLV:1st length byte is invalid");
                    }
                }
                // i is the offset of the value, so the buffer must hold at least i + l bytes.
                if (buffer.Length < (l + i))
                {
                    throw new ArgumentException("TLV:Buffer must have been truncated");
                }
                // A zero length leaves Value null, which is what Serialize writes for both a null
                // and an empty value.
                if (l > 0)
                {
                    tlv.Value = new byte[l];
                    Array.Copy(buffer, i, tlv.Value, 0, l);
                    i += l;
                }
                if (buffer.Length > i)
                {
                    remaining = new byte[buffer.Length - i];
                    Array.Copy(buffer, i, remaining, 0, buffer.Length - i);
                }
                return tlv;
            }

            public static TLV Deserialize(byte[] buffer)
            {
                byte[] remaining;
                return Deserialize(buffer, out remaining);
            }

            /// <summary>
            /// Splits a buffer of back-to-back TLVs in order, and the loop ends when Deserialize
            /// leaves nothing remaining. A malformed tail throws, and the TLVs decoded before it
            /// are not returned.
            /// </summary>
            public static List<TLV> DeserializeList(byte[] buffer)
            {
                List<TLV> tlvlist = new List<TLV>();

                while (true)
                {
                    byte[] remaining;

                    TLV tlv = Deserialize(buffer, out remaining);
                    if (tlv == null)
                    {
                        break;
                    }

                    tlvlist.Add(tlv);

                    if (remaining == null)
                    {
                        break;
                    }

                    buffer = remaining;
                }

                return tlvlist;
            }

            /// <summary>
            /// Same as DeserializeList but ordered by tag. SortedList.Add throws ArgumentException
            /// if two TLVs share a tag.
            /// </summary>
            public static List<TLV> DeserializeListSorted(byte[] buffer)
            {
                SortedList<TAG, TLV> tlvlist = new SortedList<TAG, TLV>();

                while (true)
                {
                    byte[] remaining;

                    TLV tlv = Deserialize(buffer, out remaining);
                    if (tlv == null)
                    {
                        break;
                    }

                    tlvlist.Add(tlv.Tag, tlv);

                    if (remaining == null)
                    {
                        break;
                    }

                    buffer = remaining;
                }

                return new List<TLV>(tlvlist.Values);
            }

            /// <summary>
            /// Concatenates the serialized TLVs in list order; an empty list gives an empty array.
            /// </summary>
            public static byte[] SerializeList(List<TLV> tlvList)
            {
                byte[] packed = new byte[0];

                foreach (TLV tlv in tlvList)
                {
                    byte[] serializedTLV = tlv.Serialize();
                    byte[] newPacked = new byte[packed.Length + serializedTLV.Length];
                    Array.Copy(packed, 0, newPacked, 0, packed.Length);
                    Array.Copy(serializedTLV, 0, newPacked, packed.Length, serializedTLV.Length);
                    packed = newPacked;
                }

                return packed;
            }

            /// <summary>
            /// Serializes each pair as a TLV in ascending tag order, the order in which
            /// SortedDictionary enumerates its keys.
            /// </summary>
            public static byte[] SerializeList(SortedDictionary<TAG, byte[]> tlvList)
            {
                byte[] packed = new byte[0];

                foreach (KeyValuePair<TAG, byte[]> kv in tlvList)
                {
                    byte[] serializedTLV = new TLV(kv.Key, kv.Value).Serialize();
                    byte[] newPacked = new byte[packed.Length + serializedTLV.Length];
                    Array.Copy(packed, 0, newPacked, 0, packed.Length);
                    Array.Copy(serializedTLV, 0, newPacked, packed.Length, serializedTLV.Length);
                    packed = newPacked;
                }

                return packed;
            }
        }
    }
}
