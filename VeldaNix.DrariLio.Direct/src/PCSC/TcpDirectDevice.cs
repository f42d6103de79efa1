using System;
using System.Net;
using System.Net.Sockets;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct.PCSC
{
    public class TcpDirectDevice: NetDirectDevice
    {
        /// <summary>
        /// Server is inserted as given, so either a host name or address text is accepted, and no
        /// resolution happens here.
        /// </summary>
        public TcpDirectDevice(string Server, ushort Port)
            : base(string.Format("tcp://{0}:{1}", Server, Port))
        {
        }

        public TcpDirectDevice(IPAddress Server, ushort Port)
            : base(string.Format("tcp://{0}:{1}", Server.ToString(), Port))
        {
        }

        public override bool Active()
        {
            throw new NotSupportedException();
        }

        public override void Close()
        {
            throw new NotSupportedException();
        }

        public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
        {
            throw new NotSupportedException();
        }

        public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] out_data, ExchangeOptions options)
        {
            throw new NotSupportedException();
        }

        public override bool Open()
        {
            throw new NotSupportedException();
        }

        public override void Release()
        {
            throw new NotSupportedException();
        }
    }
}
