/*
 * Drives a tag chip over I2C through the FT4222 bridge functions, with every transfer addressed to
 * device 0x0055 and sent as its own start-to-stop transaction. Single-register reads and masked
 * writes go through ReadRegister and WriteRegister. Whole 16-byte blocks go through Read16 and
 * Write16, and Write16 then polls the session status until the EEPROM write has finished. Every
 * bridge call stores its result in the shared status field, so PrintLastError reports whichever
 * call ran last. The constructor must succeed in resetting the bridge and reading block 0 before
 * Valid, UID or any response parsing can return anything.
 */
using System;

using FTD2XX_NET;
using VeldaNix.LibCs;
using VeldaNix.SmartReader.Config;

namespace VeldaNix.SmartReader.MasterCardV2
{
    /*
     * This class provides scarce services toward NXP NTAG I2C Plus using the
     * VeldaNix SPRC__ I2C-to-USB converter
     */
    public class NTAG_I2C
    {
        /// <summary>
        /// Bridge handle owned by the caller; it is stored but never opened or closed here.
        /// </summary>
        private IntPtr ftHandle;
        /// <summary>
        /// Result of the most recent bridge call; a failed status poll inside WaitEepromReady also
        /// overwrites it.
        /// </summary>
        private FTDI_FT422.FT4222_STATUS status;

        /// <summary>
        /// Copy of block 0 taken at construction; it stays null if the reset or the read failed.
        /// </summary>
        private byte[] i2cBlock0;
        private byte[] i2cConfigBlock;
        /// <summary>
        /// Last byte read from session register NS_REG_ADDR, meaningful only while nsRegValid is
        /// true.
        /// </summary>
        private byte nsRegValue;
        private bool nsRegValid;

        /// <summary>
        /// Resets the bridge first and reads blocks only if that succeeds, so a failed reset leaves
        /// both cached blocks null and Valid false.
        /// </summary>
        public NTAG_I2C(IntPtr ftHandle)
        {
            this.ftHandle = ftHandle;
            if(this.Reset()) {
                this.i2cBlock0 = Read16(0);
                this.i2cConfigBlock = Read16(CONFIGURATION_REGISTERS_ADDR);
            }
        }

        public void PrintLastError()
        {
            Console.WriteLine("FTDI status={0}", status);
        }

        /// <summary>
        /// True only when block 0 was read at construction and its first byte is 0x04.
        /// </summary>
        public bool Valid
        {
            get
            {
                if (this.i2cBlock0 == null) {
                    return false;
                }

                if(this.i2cBlock0[0] != 0x04) {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns a new 7-byte array copied from the start of block 0, or null when Valid is
        /// false.
        /// </summary>
        public byte[] UID
        {
            get
            {
                if(!this.Valid) {
                    return null;
                }

                byte[] result = new byte[7];
                Array.Copy(this.i2cBlock0, result, 7);
                return result;
            }
        }

        public const byte CONFIGURATION_REGISTERS_ADDR = 0x3A;
        public const byte SESSION_REGISTERS_ADDR = 0xFE;

        public const byte LAST_NDEF_BLOCK_ADDR = 1;
        public const byte SRAM_MIRROR_BLOCK_ADDR = 2;
        public const byte WDT_LS_ADDR = 3;
        public const byte WDT_MS_ADDR = 4;
        public const byte I2C_CLOCK_STR_ADDR = 5;
        public const byte REG_LOCK_ADDR = 6;

        public const byte NS_REG_ADDR = 6;
        public const byte NC_REG_ADDR = 0;
        public const byte NC_REG_NFCS_I2C_RST_ON = 128;
        public const byte NC_REG_PASSTHROUGH_ON = 64;
        public const byte NC_REG_FD_OFF_MASK = 48;
        public const byte NC_REG_FD_OFF_FIELD_OFF = 0;
        public const byte NC_REG_FD_OFF_FIELD_OFF_OR_HALT = 16;
        public const byte NC_REG_FD_OFF_FIELD_OFF_OR_END_READ = 32;
        public const byte NC_REG_FD_OFF_FIELD_OFF_OR_PASSTHROUGH = 48;
        public const byte NC_REG_FD_ON_MASK = 12;
        public const byte NC_REG_FD_ON_FIELD_ON = 0;
        public const byte NC_REG_FD_ON_START = 4;
        public const byte NC_REG_FD_ON_SELECT = 8;
        public const byte NC_REG_FD_ON_PASSTHROUGH = 12;
        public const byte NC_REG_SRAM_MIRROR_ON = 2;
        public const byte NC_REG_TRANSFER_DIR_NFC_TO_I2C = 1;

        public const byte NS_REG_NDEF_DATA_READ = 128;
        public const byte NS_REG_I2C_LOCKED = 64;
        public const byte NS_REG_RF_LOCKED = 32;
        public const byte NS_REG_SRAM_I2C_READY = 16;
        public const byte NS_REG_SRAM_RF_READY = 8;
        public const byte NS_REG_EEPROM_WR_ERROR = 4;
        public const byte NS_REG_EEPROM_WR_BUSY = 2;
        public const byte NS_REG_FIELD_PRESENT = 1;

        private const byte I2C_FLAG_START_AND_STOP = 0x06;

        private UInt16 ntagAddr = 0x0055;

        /// <summary>
        /// Re-reads the register on every access and returns 0 on a failed read, so a failure looks
        /// the same as all flags clear.
        /// </summary>
        private byte NS_REG
        {
            get
            {
                Update_NS_REG();
                if(!nsRegValid) {
                    return 0;
                }
                return nsRegValue;
            }
        }

        /// <summary>
        /// Polls session register 6 up to 10 times with 5 ms sleeps, about 50 ms in all, and
        /// succeeds as soon as the busy bit is clear. An error bit, a failed read or a timeout
        /// returns false.
        /// </summary>
        private bool WaitEepromReady()
        {
            byte value = 0;

            for(int i = 0; i<10; i++) {
                if(!ReadSessionRegister(NTAG_I2C.REG_LOCK_ADDR, ref value)) {
                    return false;
                }
                if((value & NTAG_I2C.NS_REG_EEPROM_WR_ERROR) != 0) {
                    Logger.Trace("NTAG I2C:EEPROM error");
                    return false;
                }
                if((value & NTAG_I2C.NS_REG_EEPROM_WR_BUSY) == 0) {
                    return true;
                }
                System.Threading.Thread.Sleep(5);
            }

            Logger.Trace("NTAG I2C:EEPROM timeout {0:X02}", value);
            return false;
        }

        /// <summary>
        /// Sends mask 64|48|8 = 0x78 with value 0x00 to register NC_REG_ADDR, so the pass-through,
        /// both FD_OFF and FD_ON_SELECT bits are the ones being targeted.
        /// </summary>
        public bool ClearSession()
        {
            return WriteSessionRegister(
                NC_REG_ADDR,
                (byte)(NC_REG_PASSTHROUGH_ON | NC_REG_FD_OFF_MASK | NC_REG_FD_ON_SELECT),
                (byte)(0x00)
            );
        }

        /// <summary>
        /// Builds a 16-byte block in which bytes 0, 2, 3, 4 and 5 are set and every other byte
        /// stays zero, then writes it to block CONFIGURATION_REGISTERS_ADDR. Byte 0 is 128|64|1 =
        /// 0xC1.
        /// </summary>
        public bool WriteConfiguration()
        {
            byte[] configBlock = new byte[16];

            configBlock[0x00] = NC_REG_NFCS_I2C_RST_ON | NC_REG_PASSTHROUGH_ON | NC_REG_TRANSFER_DIR_NFC_TO_I2C;

            configBlock[0x02] = 0;
            configBlock[0x02] = 0xF0;

            configBlock[0x03] = 0x48;
            configBlock[0x04] = 0x08;
            configBlock[0x05] = 0x01;
            configBlock[0x06] = 0x00;

            return Write16(CONFIGURATION_REGISTERS_ADDR, configBlock);
        }

        /// <summary>
        /// Mask and value are both 128|64|1 = 0xC1, setting reset-on, pass-through and the
        /// NFC-to-I2C direction bit.
        /// </summary>
        public bool EnablePassthroughNfcToI2c()
        {
            return WriteSessionRegister(
                NC_REG_ADDR,
                (byte)(NTAG_I2C.NC_REG_NFCS_I2C_RST_ON | NTAG_I2C.NC_REG_PASSTHROUGH_ON | NTAG_I2C.NC_REG_TRANSFER_DIR_NFC_TO_I2C),
                (byte)(NTAG_I2C.NC_REG_NFCS_I2C_RST_ON | NTAG_I2C.NC_REG_PASSTHROUGH_ON | NTAG_I2C.NC_REG_TRANSFER_DIR_NFC_TO_I2C)
            );
        }

        /// <summary>
        /// Mask and value are both 128|64 = 0xC0, so the direction bit is left out and therefore
        /// not set.
        /// </summary>
        public bool EnablePassthroughI2cToNfc()
        {
            return WriteSessionRegister(
                NC_REG_ADDR,
                (byte)(NTAG_I2C.NC_REG_NFCS_I2C_RST_ON | NTAG_I2C.NC_REG_PASSTHROUGH_ON),
                (byte)(NTAG_I2C.NC_REG_NFCS_I2C_RST_ON | NTAG_I2C.NC_REG_PASSTHROUGH_ON)
            );
        }

        private void Update_NS_REG()
        {
            nsRegValid = ReadSessionRegister(NS_REG_ADDR, ref nsRegValue);
        }

        /// <summary>
        /// Resets the bridge's I2C master and waits for it to go idle, stopping at the first call
        /// that does not return FT4222_OK.
        /// </summary>
        private bool Reset()
        {
            status = FTDI_FT422.FT4222_I2CMaster_Reset(this.ftHandle);
            if(status != FTDI_FT422.FT4222_STATUS.FT4222_OK)
                return false;
            status = FTDI_FT422.FT4222_I2CMaster_Wait(this.ftHandle);
            if(status != FTDI_FT422.FT4222_STATUS.FT4222_OK)
                return false;
            return true;
        }

        /// <summary>
        /// Writes the two bytes group and register, then reads back one byte as a separate
        /// transaction; each step waits for the bridge before the next begins. value is changed
        /// only on full success.
        /// </summary>
        private bool ReadRegister(byte group, byte register, ref byte value)
        {
            UInt16 bytesTransferred = 0;

            byte[] cmd = new byte[2];
            cmd[0] = group;
            cmd[1] = register;

            byte[] result = new byte[1];

            status = FTDI_FT422.FT4222_I2CMaster_WriteEx(this.ftHandle, ntagAddr, I2C_FLAG_START_AND_STOP, cmd, 2, ref bytesTransferred);
            if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                status = FTDI_FT422.FT4222_I2CMaster_Wait(this.ftHandle);
                if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                    status = FTDI_FT422.FT4222_I2CMaster_ReadEx(this.ftHandle, ntagAddr, I2C_FLAG_START_AND_STOP, result, 1, ref bytesTransferred);
                    if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                        status = FTDI_FT422.FT4222_I2CMaster_Wait(this.ftHandle);
                        if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                            value = result[0];
                            return true;
                        }
                    }
                }
            }

            Logger.Trace("NTAG I2C:Read register {0:X02}:{1:X02} error {2}", group, register, status);
            return false;
        }

        /// <summary>
        /// Returns -1 on failure and 0 to 255 otherwise, so callers can tell a failed read apart
        /// from a zero byte.
        /// </summary>
        private int ReadRegister(byte group, byte register)
        {
            byte value = 0;
            if(!this.ReadRegister(group, register, ref value)) {
                return -1;
            }
            return (int)value;
        }

        public bool ReadSessionRegister(byte register, ref byte value)
        {
            return this.ReadRegister(SESSION_REGISTERS_ADDR, register, ref value);
        }

        public int ReadSessionRegister(byte register)
        {
            return this.ReadRegister(SESSION_REGISTERS_ADDR, register);
        }

        /// <summary>
        /// Sends the four bytes group, register, mask and value in one transaction. It then sleeps
        /// 50 ms after a successful wait, so each register write costs at least that long.
        /// </summary>
        private bool WriteRegister(byte group, byte register, byte mask, byte value)
        {
            UInt16 bytesTransferred = 0;

            byte[] cmd = new byte[4];
            cmd[0] = group;
            cmd[1] = register;
            cmd[2] = mask;
            cmd[3] = value;

            status = FTDI_FT422.FT4222_I2CMaster_WriteEx(this.ftHandle, ntagAddr, I2C_FLAG_START_AND_STOP, cmd, 4, ref bytesTransferred);
            if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                status = FTDI_FT422.FT4222_I2CMaster_Wait(this.ftHandle);
                if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                    System.Threading.Thread.Sleep(50);
                    return true;
                }
            }

            Logger.Trace("NTAG I2C:Write register {0:X02}:{1:X02} error {2}", group, register, status);
            return false;
        }

        private bool WriteSessionRegister(byte register, byte mask, byte value)
        {
            return WriteRegister(SESSION_REGISTERS_ADDR, register, mask, value);
        }

        /// <summary>
        /// data must hold at least 16 bytes, because 16 bytes are read into the caller's array. The
        /// array is filled in place and never replaced, so on failure its contents are undefined.
        /// </summary>
        public bool Read16(byte addr, ref byte[] data)
        {
            UInt16 bytesTransferred = 0;

            byte[] cmd = new byte[1];
            cmd[0] = addr;

            // Writing only the block address first sets where the following 16-byte read starts.
            status = FTDI_FT422.FT4222_I2CMaster_WriteEx(this.ftHandle, ntagAddr, I2C_FLAG_START_AND_STOP, cmd, 1, ref bytesTransferred);
            if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                status = FTDI_FT422.FT4222_I2CMaster_Wait(this.ftHandle);
                if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                    status = FTDI_FT422.FT4222_I2CMaster_ReadEx(this.ftHandle, ntagAddr, I2C_FLAG_START_AND_STOP, data, 16, ref bytesTransferred);
                    if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                        status = FTDI_FT422.FT4222_I2CMaster_Wait(this.ftHandle);
                        if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                            return true;
                        }
                    }
                }
            }

            Logger.Trace("NTAG I2C:Read@{0:X02} error {1}", addr, status);
            return false;
        }
        /// <summary>
        /// Wraps the ref overload in a new 16-byte buffer and turns failure into null.
        /// </summary>
        public byte[] Read16(byte addr)
        {
            byte[] result = new byte[16];
            if(!this.Read16(addr, ref result)) {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Reads data[0] to data[15], so a shorter array throws, and any bytes past 16 are ignored.
        /// The 17-byte frame is the address followed by the block.
        /// </summary>
        public bool Write16(byte addr, byte[] data)
        {
            UInt16 bytesTransferred = 0;

            byte[] cmd = new byte[1 + 16];
            cmd[0] = addr;
            for(int i = 0; i<16; i++)
                cmd[1 + i] = data[i];

            status = FTDI_FT422.FT4222_I2CMaster_WriteEx(this.ftHandle, ntagAddr, I2C_FLAG_START_AND_STOP, cmd, 17, ref bytesTransferred);
            if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                status = FTDI_FT422.FT4222_I2CMaster_Wait(this.ftHandle);
                if(status == FTDI_FT422.FT4222_STATUS.FT4222_OK) {
                    // A write counts as done only after the EEPROM busy bit clears;
                    // WaitEepromReady logs its own failure and returns before the error log below.
                    if(!WaitEepromReady()) {
                        return false;
                    }

                    // The extra 50 ms follows the busy poll, so one block write takes at least 50
                    // ms.
                    System.Threading.Thread.Sleep(50);
                    return true;
                }
            }

            Logger.Error("NTAG I2C:Write@{0:X02} error {1}", addr, status);
            return false;
        }

        /// <summary>
        /// Writes a block of 16 zero bytes through Write16, with the same EEPROM wait and delay.
        /// </summary>
        public bool Erase16(byte addr)
        {
            byte[] data = new byte[16];
            return this.Write16(addr, data);
        }

        public void DumpMemoryContent()
        {
            // A UInt16 counter is used because a byte would wrap from 255 back to 0 and never
            // reach 256. Blocks that fail to read are skipped without output.
            for(UInt16 i = 0; i<256; i++) {
                byte[] contents = Read16((byte)i);
                if(contents != null) {
                    Console.Write("{0:X02}: ", i);
                    for(int j = 0; j<contents.Length; j++)
                        Console.Write("{0:X02}", contents[j]);
                    Console.Write("   ");
                    for(int j = 0; j<contents.Length; j++)
                        Console.Write("{0}", ((contents[j] >= 32) ? (char)contents[j] : '.'));
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Prints the raw value and then the name of each set flag in bit order from 128 down to 1.
        /// For example, 0x11 prints "NS_REG=11 SRAM_I2C_READY FIELD_PRESENT".
        /// </summary>
        private void DumpNsReg(byte value)
        {
            string result = string.Format("NS_REG={0:X02}", value);

            if((value & NTAG_I2C.NS_REG_NDEF_DATA_READ) != 0) {
                result += " NDEF_DATA_READ";
            }
            if((value & NTAG_I2C.NS_REG_I2C_LOCKED) != 0) {
                result += " I2C_LOCKED";
            }
            if((value & NTAG_I2C.NS_REG_RF_LOCKED) != 0) {
                result += " RF_LOCKED";
            }
            if((value & NTAG_I2C.NS_REG_SRAM_I2C_READY) != 0) {
                result += " SRAM_I2C_READY";
            }
            if((value & NTAG_I2C.NS_REG_SRAM_RF_READY) != 0) {
                result += " SRAM_RF_READY";
            }
            if((value & NTAG_I2C.NS_REG_EEPROM_WR_ERROR) != 0) {
                result += " EEPROM_WR_ERROR";
            }
            if((value & NTAG_I2C.NS_REG_EEPROM_WR_BUSY) != 0) {
                result += " EEPROM_WR_BUSY";
            }
            if((value & NTAG_I2C.NS_REG_FIELD_PRESENT) != 0) {
                result += " FIELD_PRESENT";
            }

            Console.WriteLine(result);
        }

        public void DumpSessionRegisters()
        {
            // Session registers 0 to 6 are listed, and registers that fail to read are left out.
            for(byte i = 0; i<7; i++) {
                int value = ReadSessionRegister(i);
                if(value >= 0) {
                    string description = "";
                    switch(i) {
                        case NTAG_I2C.NC_REG_ADDR:
                            if((value & NTAG_I2C.NC_REG_NFCS_I2C_RST_ON) != 0) {
                                description += " NFCS_I2C_RST_ON";
                            }
                            if((value & NTAG_I2C.NC_REG_PASSTHROUGH_ON) != 0) {
                                description += " PASSTHROUGH_ON";
                            }
                            if((value & NTAG_I2C.NC_REG_SRAM_MIRROR_ON) != 0) {
                                description += " SRAM_MIRROR_ON";
                            }
                            if((value & NTAG_I2C.NC_REG_TRANSFER_DIR_NFC_TO_I2C) != 0) {
                                description += " TRANSFER_DIR_NFC_TO_I2C";
                            }
                            break;

                        case NTAG_I2C.NS_REG_ADDR:
                            // The decoded status line is printed before the raw "06: xx" line,
                            // which gets no description.
                            DumpNsReg((byte)value);
                            break;
                    }

                    Console.WriteLine("{0:X02}: {1:X02}{2}", i, value, description);
                }
            }
        }

        /// <summary>
        /// Reads blocks 0xF8 to 0xFB into one 64-byte buffer, with block i placed at offset 16*i.
        /// Null means a read failed or the check below rejected the data.
        /// </summary>
        public TLV ReadResponse()
        {
            byte[] tlv = new byte[64];

            for(int i = 0; i<4; i++) {
                byte[] block = new byte[16];
                if(!this.Read16((byte)(0xF8 + i), ref block)) {
                    Logger.Warning("Read@{0:X02} failed", 0xF8 + i);
                    return null;
                }
                Array.Copy(block, 0, tlv, 16 * i, 16);
            }

            // Only a second byte of at most 0x3E lets the buffer reach TLV.Deserialize.
            if(tlv[0] >= 0x00 && tlv[1] <= 0x3E) {
                return TLV.Deserialize(tlv);
            }

            return null;
        }

        /// <summary>
        /// Zeroes the same four blocks that ReadResponse reads, stopping at the first failure,
        /// which leaves the earlier blocks already cleared. Each block write waits for the EEPROM,
        /// so a full clear takes at least 200 ms.
        /// </summary>
        public bool ClearResponse()
        {
            for(int i = 0; i<4; i++) {
                byte[] block = new byte[16];
                if(!this.Write16((byte)(0xF8 + i), block)) {
                    Logger.Warning("Write@{0:X02} failed", 0xF8 + i);
                    return false;
                }
            }

            return true;
        }
    }
}
