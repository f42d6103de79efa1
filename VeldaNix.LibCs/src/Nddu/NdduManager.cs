using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VeldaNix.LibCs.Nddu
{
    /// <summary>
    /// NDDU (network device discovery and setup) over UDP. Messages are UTF-8 text, one "Name=Value" per line.
    /// The manager listens on the NDDU port for device messages and sends each message to the one address it holds.
    /// </summary>
    public class NdduManager
    {
        public const int Port = 3979;

        /// <summary>A message for one device.</summary>
        public class Message
        {
            public IPEndPoint Destination;
            public byte[] Data;
        }

        /// <summary>Called with the MAC address, the result code (0: success) and the text of each device message.</summary>
        public Action<string, int, string> OnDeviceMessageRaw { get; set; }

        private UdpClient client;
        private int sequence;

        /// <summary>Opens the NDDU port; throws when it is already in use.</summary>
        public void Start()
        {
            UdpClient c = new UdpClient(AddressFamily.InterNetwork);
            c.ExclusiveAddressUse = true;
            c.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            client = c;
            Thread thread = new Thread(() => ReceiveProc(c));
            thread.IsBackground = true;
            thread.Name = "NdduManager.ReceiveProc";
            thread.Start();
        }

        public int GetNextSequence()
        {
            return Interlocked.Increment(ref sequence);
        }

        public void Send(Message message)
        {
            if (client == null)
                throw new InvalidOperationException("NDDU not started");
            client.Send(message.Data, message.Data.Length, message.Destination);
        }

        public void Stop()
        {
            if (client != null)
                client.Close();
        }

        public void Close()
        {
            Stop();
            client = null;
        }

        private void ReceiveProc(UdpClient c)
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    Dictionary<string, string> fields = Parse(Encoding.UTF8.GetString(c.Receive(ref from)));
                    int code;
                    // a device answer has no Command (that is a request)
                    if (fields.ContainsKey("MacAddress") && !fields.ContainsKey("Command") && OnDeviceMessageRaw != null)
                        OnDeviceMessageRaw(fields["MacAddress"], int.TryParse(Get(fields, "Code"), out code) ? code : -1, Get(fields, "Message"));
                }
            }
            catch (Exception e)
            {
                Logger.Debug("NDDU reception ended ({0})", e.Message);
            }
        }

        internal static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string line in (text ?? "").Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                    fields[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return fields;
        }

        internal static string Get(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : null;
        }
    }
}
