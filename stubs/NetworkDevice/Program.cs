/*
 * Stand-in for a DrariLio network reader, so that the UDP transport (--network=127.0.0.1) can run on a machine
 * without the hardware. It is not the device firmware: it listens on 127.0.0.1 only (port 3978 by
 * default), unwraps the frame that Network/UdpDirectDevice.cs sends (PCB, CLA, FLAGS, 00, LEN, the optional
 * fields given by FLAGS, payload), and answers to the sender with the minimal frame 80 CLA 00 00 LEN payload.
 * The protocol class (CLA 00) is answered here: 00 probe, 06 descriptor (TLV); 07/08 (quiet) get no answer.
 * Every other class goes to VirtualDirectDevice.Exchange, i.e. to the virtual device of virtual-devices.json.
 * It never broadcasts.
 *
 * Usage: DrariLioNetworkStandIn [--port=N] [virtual:UNIQUEID]
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Virtual;

namespace DrariLioNetworkStandIn
{
    public static class Program
    {
        static readonly byte[] MacAddress = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 };

        public static int Main(string[] args)
        {
            int port = 3978;
            string path = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("--port="))
                    port = int.Parse(arg.Substring(7));
                else
                    path = arg;
            }
            if (path == null)
            {
                List<string> devices = VirtualDirect.EnumDevices();
                if (devices.Count == 0)
                {
                    Console.Error.WriteLine("No virtual device in {0}", VirtualDirect.VirtualDeviceFileName);
                    return 1;
                }
                path = devices[0];
            }

            DirectDevice device = VirtualDirect.GetDevice(path);
            device.Open();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                Console.WriteLine("{0} on udp://127.0.0.1:{1}", path, port);
                for (;;)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] frame = udp.Receive(ref remote);
                    byte[] reply = Answer(device, frame);
                    if (reply != null)
                        udp.Send(reply, reply.Length, remote);
                }
            }
        }

        /// <summary>
        /// The reply frame to a request frame, or null when no reply is due
        /// </summary>
        public static byte[] Answer(DirectDevice device, byte[] frame)
        {
            if (frame.Length < 7 || frame.Length != 7 + frame[4] * 256 + frame[5])
                return null;

            byte cla = frame[1];
            byte flags = frame[2];
            int p = 6;
            if ((flags & 0x01) != 0) p += 6;
            if ((flags & 0x02) != 0) p += 6;
            if ((flags & 0x04) != 0) p += 16;
            if ((flags & 0x08) != 0) p += 8;
            if ((flags & 0x10) != 0) p += 16;
            int end = frame.Length - (((flags & 0x20) != 0) ? 32 : 0);
            if (p >= end)
                return null;
            byte[] payload = BinUtils.Copy(frame, p, end - p);

            byte[] response;
            if (cla != 0x00)
            {
                if (!device.Exchange(cla, payload, out response, null))
                    return null;
            }
            else if (payload[0] == 0x00)
                response = new byte[] { 0x00 };
            else if (payload[0] == 0x06)
                response = BinUtils.Concat((byte)0x00, Descriptor(device));
            else
                return null;

            byte[] reply = new byte[6 + response.Length];
            reply[0] = 0x80;
            reply[1] = cla;
            reply[4] = (byte)((response.Length - 1) / 256);
            reply[5] = (byte)((response.Length - 1) % 256);
            Array.Copy(response, 0, reply, 6, response.Length);
            return reply;
        }

        static byte[] Descriptor(DirectDevice device)
        {
            var tlv = new List<byte>();
            Add(tlv, DirectConstants.DescriptorTags.VENDOR, Data(device, 1));
            Add(tlv, DirectConstants.DescriptorTags.PRODUCT, Data(device, 2));
            Add(tlv, DirectConstants.DescriptorTags.SERIAL_NUMBER, Data(device, 0x83));
            Add(tlv, DirectConstants.DescriptorTags.VERSION, Data(device, 0x85));
            Add(tlv, DirectConstants.DescriptorTags.PNP_ID, Data(device, 0x84));
            Add(tlv, DirectConstants.DescriptorTags.FIRMWARE_NAME, Data(device, 7));
            Add(tlv, DirectConstants.DescriptorTags.FIRMWARE_REVISION, Data(device, 6));
            byte[] configId;
            if (device.Control.ReadFreeRegister(0x0200, out configId) && configId != null && configId.Length == 16)
                Add(tlv, DirectConstants.DescriptorTags.CONFIG_ID, configId);
            Add(tlv, DirectConstants.DescriptorTags.MAC_ADDRESS, MacAddress);
            Add(tlv, DirectConstants.DescriptorTags.DEVICE_OPEN, new byte[] { 0x01 });
            return tlv.ToArray();
        }

        static byte[] Data(DirectDevice device, byte index)
        {
            byte[] value;
            return device.Control.GetData(index, out value) ? value : null;
        }

        static void Add(List<byte> tlv, DirectConstants.DescriptorTags tag, byte[] value)
        {
            if (value == null || value.Length == 0 || value.Length > 127)
                return;
            tlv.Add((byte)tag);
            tlv.Add((byte)value.Length);
            tlv.AddRange(value);
        }
    }
}
