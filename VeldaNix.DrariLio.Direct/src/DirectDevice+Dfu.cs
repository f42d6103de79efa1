using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Digests;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct
{
    public abstract partial class DirectDevice
    {
        /// <summary>
        /// Firmware update (CLA DFU). A firmware file is a list of parts: [type] [length, 32-bit big endian] [data].
        /// Type Unknown holds the image of the MCU, Meta a JSON object (with "Firmware" and "Revision"),
        /// FileMeta the SHA-256 of all the bytes of the file that come before it.
        /// The file is pushed into the storage of the device by blocks of [offset, 32-bit big endian] [data].
        /// </summary>
        public class DFUI
        {
            public enum INS : byte
            {
                GetContext = 0x01,
                Reset = 0x02,
                PushToStorage = 0x03,
                PushToStorageFast = 0x04,
                ClearStorage = 0x05,
                ForceReflash = 0x06,
                ReadStorage = 0x07
            }

            public enum DfuPart : byte
            {
                Unknown = 0x00,
                Meta = 0x01,
                FileMeta = 0x02
            }

            private const int BlockSize = 240;

            private readonly DirectDevice device;

            internal DFUI(DirectDevice device)
            {
                this.device = device;
            }

            private bool Command(INS ins, byte[] data, out byte[] response, uint timeoutMs = DefaultDeviceTimeout)
            {
                return device.Exchange((byte)CLA.DFU, (byte)ins, data, out response, ExchangeOptions.Create(timeoutMs, true));
            }

            #region File helpers

            private static List<KeyValuePair<uint, DfuPart>> ListParts(byte[] firmware)
            {
                var parts = new List<KeyValuePair<uint, DfuPart>>();
                uint offset = 0;
                while (firmware != null && offset + 5 <= firmware.Length)
                {
                    uint length = BinUtils.ToDword(BinUtils.Copy(firmware, (int)offset + 1, 4));
                    if (offset + 5 + length > firmware.Length)
                        return null;
                    parts.Add(new KeyValuePair<uint, DfuPart>(offset, (DfuPart)firmware[offset]));
                    offset += 5 + length;
                }
                if (firmware == null || offset != firmware.Length)
                    return null;
                return parts;
            }

            public static bool FindPart(byte[] firmware, DfuPart part, out uint offset, out byte[] data)
            {
                offset = 0;
                data = null;
                var parts = ListParts(firmware);
                if (parts == null)
                    return false;
                foreach (var p in parts)
                {
                    if (p.Value == part)
                    {
                        offset = p.Key + 5;
                        data = BinUtils.Copy(firmware, (int)offset, (int)BinUtils.ToDword(BinUtils.Copy(firmware, (int)p.Key + 1, 4)));
                        return true;
                    }
                }
                return false;
            }

            public static bool GetMetaData(byte[] firmware, out byte[] metaData)
            {
                uint offset;
                return FindPart(firmware, DfuPart.Meta, out offset, out metaData);
            }

            public static Dictionary<string, string> MetaDataToList(byte[] metaData)
            {
                try
                {
                    var result = new Dictionary<string, string>();
                    foreach (var p in JObject.Parse(StrUtils.ToStr(metaData)).Properties())
                        result[p.Name] = p.Value.ToString();
                    return result;
                }
                catch
                {
                    return null;
                }
            }

            public static string MetaDataToStr(byte[] metaData, string fileName = null)
            {
                var list = MetaDataToList(metaData);
                if (list == null)
                    return null;
                if (fileName != null)
                    list["FileName"] = fileName;
                return JsonConvert.SerializeObject(list, Formatting.Indented);
            }

            public static bool IsValidFirmware(byte[] firmware, out string errorMessage)
            {
                return IsValidFirmware(firmware, false, out errorMessage);
            }

            /// <summary>
            /// A valid file has an image and meta-data with Firmware and Revision; its FileMeta, when present, must match
            /// (unless noSignatureErrors)
            /// </summary>
            public static bool IsValidFirmware(byte[] firmware, bool noSignatureErrors, out string errorMessage)
            {
                uint offset;
                byte[] data;
                Dictionary<string, string> meta = null;

                errorMessage = null;
                if (ListParts(firmware) == null)
                    errorMessage = "The structure of the file is invalid";
                else if (!FindPart(firmware, DfuPart.Unknown, out offset, out data))
                    errorMessage = "The file holds no firmware image";
                else if (!GetMetaData(firmware, out data) || (meta = MetaDataToList(data)) == null || !meta.ContainsKey("Firmware") || !meta.ContainsKey("Revision"))
                    errorMessage = "The meta-data of the file are missing or invalid";
                else if (FindPart(firmware, DfuPart.FileMeta, out offset, out data) && !BinUtils.Equals(data, Sha256(firmware, (int)offset - 5)) && !noSignatureErrors)
                    errorMessage = "The checksum of the file is invalid";

                return errorMessage == null;
            }

            private static byte[] Sha256(byte[] data, int length)
            {
                var digest = new Sha256Digest();
                byte[] result = new byte[digest.GetDigestSize()];
                digest.BlockUpdate(data, 0, length);
                digest.DoFinal(result, 0);
                return result;
            }

            public static bool DumpDetails(byte[] firmware, bool verbose = false)
            {
                string errorMessage;
                if (!IsValidFirmware(firmware, true, out errorMessage))
                {
                    Console.WriteLine(errorMessage);
                    return false;
                }
                foreach (var p in ListParts(firmware))
                {
                    uint length = BinUtils.ToDword(BinUtils.Copy(firmware, (int)p.Key + 1, 4));
                    Console.WriteLine("{0,-8} offset={1:X08} length={2}", p.Value, p.Key + 5, length);
                    if (verbose && p.Value != DfuPart.Meta)
                        Console.WriteLine("\t{0}", BinConvert.ToHex(firmware, (int)p.Key + 5, (int)Math.Min(length, 32)));
                }
                byte[] meta;
                GetMetaData(firmware, out meta);
                Console.WriteLine(MetaDataToStr(meta));
                return true;
            }

            public static bool DumpContext(byte[] context)
            {
                if (context == null || context.Length < 16)
                    return false;
                var flags = new GetData.BootloaderFlags(context);
                foreach (var f in typeof(GetData.BootloaderFlags).GetFields())
                    Console.WriteLine("{0,-16}: {1}", f.Name, f.GetValue(flags));
                return true;
            }

            #endregion

            #region Device operations

            public bool ReadContext(out byte[] context)
            {
                return Command(INS.GetContext, null, out context);
            }

            public bool Reset()
            {
                byte[] response;
                return Command(INS.Reset, null, out response, 1000);
            }

            /// <summary>
            /// Reset the device into its bootloader (control class)
            /// </summary>
            public bool ResetInDFU()
            {
                byte[] response;
                return device.Exchange((byte)CLA.Control, (byte)ControlI.INS.Reset, new byte[] { 0xFA, 0xDA }, out response, ExchangeOptions.Create(1000, false));
            }

            public bool ClearStorage()
            {
                byte[] response;
                return Command(INS.ClearStorage, null, out response, 30000);
            }

            public bool ForceReflash()
            {
                byte[] response;
                return Command(INS.ForceReflash, null, out response);
            }

            public bool ReadBackToFile(string fileName, long beginAddress, long endAddress)
            {
                var content = new List<byte>();
                for (long address = beginAddress; address < endAddress; address += BlockSize)
                {
                    byte[] block;
                    int length = (int)Math.Min(BlockSize, endAddress - address);
                    if (!Command(INS.ReadStorage, BinUtils.Concat(BinUtils.FromDword((uint)address), BinUtils.FromWord((ushort)length)), out block))
                        return false;
                    content.AddRange(block);
                }
                File.WriteAllBytes(fileName, content.ToArray());
                return true;
            }

            public bool Write(byte[] firmware, bool reset, out bool upToDate)
            {
                return Write(firmware, false, reset, out upToDate, 0xFF);
            }

            public bool Write(byte[] firmware, bool reset, out bool upToDate, byte maxProtocolVersion)
            {
                return Write(firmware, false, reset, out upToDate, maxProtocolVersion);
            }

            public bool WriteOnlyMcu(byte[] firmware, bool reset, out bool upToDate, byte maxProtocolVersion)
            {
                return Write(firmware, true, reset, out upToDate, maxProtocolVersion);
            }

            /// <summary>
            /// Push the firmware file (or only the image of the MCU) into the storage of the device, then reset it.
            /// Nothing is written when the device already runs this firmware and revision.
            /// Protocol version 1 pushes without the fast mode. The checksum is the caller's to check (IsValidFirmware).
            /// </summary>
            public bool Write(byte[] firmware, bool onlyMcu, bool reset, out bool upToDate, byte maxProtocolVersion)
            {
                string errorMessage;
                byte[] meta, context, data;
                uint offset;

                upToDate = false;
                if (!IsValidFirmware(firmware, true, out errorMessage))
                {
                    Message(errorMessage, MessageTypeE.Error);
                    return false;
                }

                GetMetaData(firmware, out meta);
                var metaList = MetaDataToList(meta);
                var d = device.descriptor;
                if (d != null && d.FirmwareName == metaList["Firmware"] && d.FirmwareRevision == metaList["Revision"])
                {
                    Message("The device is already up to date", MessageTypeE.Info);
                    upToDate = true;
                    return true;
                }

                if (!ReadContext(out context))
                {
                    Message("The device does not answer to the DFU class", MessageTypeE.Error);
                    return false;
                }

                data = firmware;
                if (onlyMcu)
                    FindPart(firmware, DfuPart.Unknown, out offset, out data);

                INS ins = (maxProtocolVersion >= 2) ? INS.PushToStorageFast : INS.PushToStorage;
                for (int position = 0; position < data.Length; position += BlockSize)
                {
                    byte[] response;
                    byte[] block = BinUtils.Copy(data, position, Math.Min(BlockSize, data.Length - position));
                    if (!Command(ins, BinUtils.Concat(BinUtils.FromDword((uint)position), block), out response))
                    {
                        Message(string.Format("Failed to write at offset {0}", position), MessageTypeE.Error);
                        return false;
                    }
                    if (device.OnProgress != null && !device.OnProgress(device, (int)(100L * (position + block.Length) / data.Length)))
                    {
                        Message("Cancelled", MessageTypeE.Warning);
                        return false;
                    }
                }

                Message("Firmware written", MessageTypeE.Success);
                if (reset)
                    Reset();
                return true;
            }

            private void Message(string message, MessageTypeE type)
            {
                device.logger.debug(message);
                if (device.OnMessage != null)
                    device.OnMessage(device, message, type);
            }

            #endregion
        }
    }
}
