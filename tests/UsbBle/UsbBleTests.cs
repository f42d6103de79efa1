using System;
using System.Collections.Generic;
using VeldaNix.Bluetooth;
using VeldaNix.Bluetooth.BlueGecko;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.WinUsb;
using Xunit;

namespace VeldaNix.Tests.UsbBle
{
    public class UsbBleTests
    {
        // Bytes are in over-the-air order (least significant first), text most significant first; bad text throws.
        [Theory]
        [InlineData("uuid", "7a4385c9-f7c7-4e22-9afd-16d68fc588ca", "CA88C58FD616FD9A224EC7F7C985437A", "7A4385C9-F7C7-4E22-9AFD-16D68FC588CA")]
        [InlineData("uuid", "180A", "0A18", "180A")]
        [InlineData("uuid", "7A43-85ZZ", null, null)]
        [InlineData("address", "01:23:45:67:89:ab", "AB8967452301", "01:23:45:67:89:AB")]
        [InlineData("address", "01:23:45:67:89", null, null)]
        public void UuidAndAddressParseAndFormat(string kind, string text, string bytes, string formatted)
        {
            Func<string, byte[]> parse = s => (kind == "uuid") ? new VeldaNix.Bluetooth.BluetoothUuid(s).ToBytes() : new BluetoothAddress(s).ToBytes();
            if (bytes == null)
            {
                Assert.Throws<FormatException>(() => parse(text));
                return;
            }
            Assert.Equal(bytes, BinConvert.ToHex(parse(text)));
            if (kind == "address")
            {
                Assert.Equal(formatted, new BluetoothAddress(BinConvert.HexToBytes(bytes)).ToString());
                return;
            }
            VeldaNix.Bluetooth.BluetoothUuid uuid = new VeldaNix.Bluetooth.BluetoothUuid(BinConvert.HexToBytes(bytes));
            Assert.Equal(formatted, uuid.ToString());
            Assert.True(uuid.Equals(text));
            Assert.False(uuid.Equals("180B"));
            Assert.Equal(bytes, BinConvert.ToHex((byte[])uuid));
        }

        // A service UUID read from advertising data (through the BGAPI driver's parser) matches its text constant.
        [Fact]
        public void AdvertisedServiceUuidMatchesItsText()
        {
            byte[] ad = BinConvert.HexToBytes("11 06 CA88C58FD616FD9A224EC7F7C985437A 05 09 41424344");
            BgApiBle.ScanResponseData data = new BgApiBle.ScanResponseData(ad, (uint)ad.Length);
            Assert.True(data.Uuid.Equals("7A4385C9-F7C7-4E22-9AFD-16D68FC588CA"));
            Assert.Equal("ABCD", data.Name);
        }

        // Off Windows the DrariLio Direct lookup runs on libusb: this machine has no USB device, so the list is empty,
        // and the factory gives the libusb device, which fails to open instead of throwing.
        [Fact]
        public void LibUsbEnumerationFindsNoDevice()
        {
            List<DeviceManagement.DeviceDetails> list = null;
            Assert.True(UsbDeviceManagement.FindDeviceFromGuid(new Guid("{c3b50bd1-8d68-4196-8fcc-04b8a3b4837e}"), ref list));
            Assert.Empty(list);
            WinUsbDevice device = WinUsbDevice.Create(@"USB\VID_1C34&PID_7241\1-4");
            Assert.IsType<LibUsbDevice>(device);
            Assert.False(device.Open());
        }
    }
}
