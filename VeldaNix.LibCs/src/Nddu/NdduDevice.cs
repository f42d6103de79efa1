using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace VeldaNix.LibCs.Nddu
{
    /// <summary>A network device as its NDDU announcement tells it ("Name=Value" lines), and the IP setup to write to it.</summary>
    public class NdduDevice
    {
        public string Announce { get; private set; }
        public string Type { get; private set; }
        public string MacAddress { get; private set; }
        public string Mode { get; private set; }
        public string Port { get; private set; }
        public bool DhcpEnable { get; private set; }
        public string Ipv4Address { get; private set; }
        public string Ipv4Mask { get; private set; }
        public string Ipv4Gateway { get; private set; }
        public string Dns1 { get; private set; }
        public string Dns2 { get; private set; }
        public string ConfigGotoPage { get; private set; }
        public long Uptime { get; private set; }

        /// <summary>The address the device announced from: NDDU messages go there.</summary>
        private string announcedAddress;

        public NdduDevice(string announce)
        {
            Dictionary<string, string> fields = NdduManager.Parse(announce);
            long uptime;
            Announce = announce;
            Type = NdduManager.Get(fields, "Type");
            MacAddress = NdduManager.Get(fields, "MacAddress");
            Mode = NdduManager.Get(fields, "Mode");
            Port = NdduManager.Get(fields, "Port");
            DhcpEnable = NdduManager.Get(fields, "DhcpEnable") == "1";
            Ipv4Address = announcedAddress = NdduManager.Get(fields, "Ipv4Address");
            Ipv4Mask = NdduManager.Get(fields, "Ipv4Mask");
            Ipv4Gateway = NdduManager.Get(fields, "Ipv4Gateway");
            Dns1 = NdduManager.Get(fields, "Dns1");
            Dns2 = NdduManager.Get(fields, "Dns2");
            ConfigGotoPage = NdduManager.Get(fields, "ConfigGotoPage");
            Uptime = long.TryParse(NdduManager.Get(fields, "Uptime"), out uptime) ? uptime : 0;
        }

        public void SetDhcpIpConfig()
        {
            DhcpEnable = true;
        }

        public void SetStaticIpConfig(string address, string mask, string gateway, string dns1, string dns2)
        {
            DhcpEnable = false;
            Ipv4Address = address;
            Ipv4Mask = mask;
            Ipv4Gateway = gateway;
            Dns1 = dns1;
            Dns2 = dns2;
        }

        /// <summary>The message that writes the IP setup into the device, authenticated by its write password (and changing it when newWritePassword is given).</summary>
        public NdduManager.Message NetworkConfigMessage(int sequence, string writePassword, string newWritePassword)
        {
            StringBuilder text = new StringBuilder();
            text.AppendFormat("Sequence={0}\nCommand=NetworkConfig\nMacAddress={1}\nPassword={2}\nDhcpEnable={3}\n", sequence, MacAddress, writePassword, DhcpEnable ? 1 : 0);
            if (!DhcpEnable)
                text.AppendFormat("Ipv4Address={0}\nIpv4Mask={1}\nIpv4Gateway={2}\nDns1={3}\nDns2={4}\n", Ipv4Address, Ipv4Mask, Ipv4Gateway, Dns1, Dns2);
            if (newWritePassword != null)
                text.AppendFormat("NewPassword={0}\n", newWritePassword);
            return new NdduManager.Message { Destination = new IPEndPoint(IPAddress.Parse(announcedAddress), NdduManager.Port), Data = Encoding.UTF8.GetBytes(text.ToString()) };
        }
    }
}
