/*
 * Adds two things to NetworkDirectDevice. The first is a descriptor type that carries each
 * device's IP and Ethernet addresses and orders descriptors by the hex text of the Ethernet
 * address. The second is a helper that puts an outgoing payload behind a four-byte header with a
 * class byte and a length field.
 */
using System;
using System.Net;
using System.Collections.Concurrent;

using VeldaNix.LibCs;


namespace VeldaNix.DrariLio.Direct.Network
{
    public abstract partial class NetworkDirectDevice : DirectDevice, IDisposable
    {
        public class NetworkDirectDeviceDescriptor : DirectDeviceDescriptor, IComparable<NetworkDirectDeviceDescriptor>
        {
            public IPAddress IpAddressRaw
            {
                get;
                internal set;
            }

            public string IpAddress
            {
                get
                {
                    // IpAddressRaw must be set, since ToString is called on it.
                    return IpAddressRaw.ToString();
                }
            }

            public byte[] EthernetAddressRaw
            {
                get;
                internal set;
            }

            public string EthernetAddress
            {
                get
                {
                    return BinConvert.ToHex(EthernetAddressRaw);
                }
            }

            /// <summary>
            /// Orders by the hex string of the raw Ethernet address, which is what GetList's Sort
            /// relies on; other must be non-null.
            /// </summary>
            public int CompareTo(NetworkDirectDeviceDescriptor other)
            {
                string m_str = BinConvert.ToHex(EthernetAddressRaw);
                string o_str = BinConvert.ToHex(other.EthernetAddressRaw);

                return m_str.CompareTo(o_str);
            }
        }

        /// <summary>
        /// Header is 0, then cla, then the payload length minus one as high and low bytes. For
        /// example, a 300-byte payload gives 299 = 1*256 + 43, so bytes 2 and 3 are 1 and 43 and
        /// the frame is 304 bytes long. An empty or null payload yields 00 cla 00 00, the same
        /// length field as a one-byte payload.
        /// </summary>
        protected byte[] FormatSendFrame(byte cla, byte[] send)
        {
            int len = send != null ? send.Length : 0;
            byte[] std_frame = new byte[4 + len];
            std_frame[0] = 0;
            std_frame[1] = cla;
            std_frame[2] = 0;
            std_frame[3] = 0;
            if (len > 0)
            {
                // Two bytes hold len-1 only up to 65535, which limits the payload to 65536 bytes.
                std_frame[2] = (byte)(((len - 1) / 256));
                std_frame[3] = (byte)(((len - 1) % 256));
                for (int index = 0; index < send.Length; index++)
                {
                    std_frame[4 + index] = send[index];
                }
            }

            return std_frame;
        }
    }
}
