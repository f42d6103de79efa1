/*
 * Gives NetworkDirectDevice a typed view of the base descriptor and fills that descriptor from a
 * TLV-encoded buffer. ReadDescriptor makes sure the shared descriptor field holds a
 * NetworkDirectDeviceDescriptor before the base read runs, and that is what lets the Descriptor
 * property cast it. DeserializeDescriptor walks the buffer tag by tag and stores each recognized
 * value on the descriptor passed to it.
 */
using System;
using System.Collections.Concurrent;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct.Network
{
    public abstract partial class NetworkDirectDevice : DirectDevice, IDisposable
    {
        public new NetworkDirectDeviceDescriptor Descriptor
        {
            get
            {
                // The cast throws if descriptor holds another type; ReadDescriptor prevents this
                // by replacing such an instance.
                return (NetworkDirectDeviceDescriptor)descriptor;
            }
        }

        protected NetworkDirectDevice(string deviceInfo)
            : base(deviceInfo)
        {
        }

        public override bool ReadDescriptor()
        {
            // An existing network descriptor is kept; null, or any other type, is replaced with a
            // fresh one.
            if (descriptor == null || !(descriptor is NetworkDirectDeviceDescriptor))
                descriptor = new NetworkDirectDeviceDescriptor();

            return base.ReadDescriptor();
        }

        protected bool DeserializeDescriptor(ref NetworkDirectDeviceDescriptor descriptor, byte[] buffer)
        {
            do
            {
                // Each call returns one TLV and hands back the rest of the bytes through buffer; a
                // null TLV ends parsing.
                var tlv = Asn1Tlv.Deserialize(buffer, out buffer);
                if (tlv == null)
                    break;

                logger.trace("{0:X02}: {1}", tlv.T_AsByte, BinConvert.ToHex(tlv.V));
                switch (tlv.T_AsByte)
                {
                    case (byte)DirectConstants.DescriptorTags.VENDOR: descriptor.VendorName = StrUtils.ToStr(tlv.V); break;
                    case (byte)DirectConstants.DescriptorTags.PRODUCT: descriptor.ProductName = StrUtils.ToStr(tlv.V); break;
                    case (byte)DirectConstants.DescriptorTags.SERIAL_NUMBER: descriptor.SerialNumberRaw = tlv.V; break;
                    case (byte)DirectConstants.DescriptorTags.VERSION: descriptor.VersionRaw = tlv.V; break;
                    case (byte)DirectConstants.DescriptorTags.PROFILE: descriptor.Profile = StrUtils.ToStr(tlv.V); break;
                    case (byte)DirectConstants.DescriptorTags.PNP_ID: descriptor.PnpIdRaw = tlv.V; break;
                    case (byte)DirectConstants.DescriptorTags.FIRMWARE_NAME: descriptor.FirmwareName = StrUtils.ToStr(tlv.V); break;
                    case (byte)DirectConstants.DescriptorTags.FIRMWARE_REVISION: descriptor.FirmwareRevision = StrUtils.ToStr(tlv.V); break;
                    case (byte)DirectConstants.DescriptorTags.CONFIG_ID: descriptor.ConfigIdRaw = tlv.V; break;
                    case (byte)DirectConstants.DescriptorTags.MAC_ADDRESS: descriptor.EthernetAddressRaw = tlv.V; break;
                    // Any non-zero first byte of the value means open.
                    case (byte)DirectConstants.DescriptorTags.DEVICE_OPEN: descriptor.Open = tlv.V[0] != 0 ? true : false; break;

                    // Unknown tags are skipped and parsing continues with the next TLV.
                    default: break;
                }
            } while (buffer != null && buffer.Length > 0);

            // The result is true in every case, so it tells the caller nothing about which tags
            // were present.
            return true;
        }
    }
}
