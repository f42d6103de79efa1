using System;
using System.Collections.Concurrent;
using System.Net;

namespace VeldaNix.DrariLio.Direct.Network
{
    public class TcpDirectDevice : NetworkDirectDevice, IDisposable
    {
        public TcpDirectDevice(string Server, ushort Port)
            : base(string.Format("tcp://{0}:{1}", Server, Port))
        {
        }

        public TcpDirectDevice(IPAddress Server, ushort Port)
            : base(string.Format("tcp://{0}:{1}", Server.ToString(), Port))
        {
        }
    }
}
