using System.Collections.Generic;

using VeldaNix.LibCs;
using VeldaNix.DrariLio.SmartReader;

namespace VeldaNix.DrariLio.Direct
{
    public abstract partial class DirectDevice
    {
        /// <summary>
        /// An event of a device, decoded from an IncomingEvent
        /// </summary>
        public class DeviceEvent
        {
            public string DeviceId;
            public uint Sequence;

            internal DeviceEvent(IncomingEvent incomingEvent)
            {
                DeviceId = incomingEvent.DeviceId;
                Sequence = incomingEvent.Sequence;
            }

            /// <summary>
            /// A removal (Sequence FFFFFFFF, no buffer) gives a DeviceEvent; a reader event (CLA RDR, first byte 01 = tag,
            /// 02 = state) gives a ReaderEvent; anything else gives null
            /// </summary>
            public static DeviceEvent Create(IncomingEvent incomingEvent)
            {
                if (incomingEvent == null)
                    return null;
                byte[] b = incomingEvent.Buffer;
                if (b == null)
                    return (incomingEvent.Sequence == uint.MaxValue) ? new DeviceEvent(incomingEvent) : null;
                if (incomingEvent.Class != CLA.RDR || b.Length < 2)
                    return null;
                if (b[0] == 0x01 && b.Length >= 7)
                    return new ReaderEvent(incomingEvent, new ReaderEvent.ReaderTagEventData(BinUtils.Copy(b, 1)));
                if (b[0] == 0x02 && b.Length % 2 == 0)
                    return new ReaderEvent(incomingEvent, new ReaderEvent.ReaderStateEventData(BinUtils.Copy(b, 1)));
                return null;
            }

            public override string ToString()
            {
                if (Sequence == uint.MaxValue)
                    return string.Format("Device {0} removed", DeviceId);
                return string.Format("Device {0}, event {1}", DeviceId, Sequence);
            }
        }

        public class ReaderEvent : DeviceEvent
        {
            public object Data;

            internal ReaderEvent(IncomingEvent incomingEvent, object data) : base(incomingEvent)
            {
                Data = data;
            }

            public override string ToString()
            {
                return base.ToString() + ": " + Data.ToString();
            }

            /// <summary>
            /// [flags: 01 insert, 02 remove, 04 data is text, 08 details are text] [interface] [protocol] [template]
            /// [uid length] [uid] [data length] [data] [details]
            /// </summary>
            public class ReaderTagEventData : TagEvent
            {
                internal ReaderTagEventData(byte[] b)
                {
                    IsInsert = (b[0] & 0x01) != 0;
                    IsRemove = (b[0] & 0x02) != 0;
                    DataIsText = (b[0] & 0x04) != 0;
                    DetailsIsText = (b[0] & 0x08) != 0;
                    Interface = b[1];
                    Protocol = b[2];
                    Template = b[3];
                    HasInterface = HasProtocol = HasTemplate = true;
                    int p = 5 + b[4];
                    if (p >= b.Length)
                        return;
                    Uid = BinUtils.Copy(b, 5, b[4]);
                    int dataLength = b[p++];
                    if (p + dataLength > b.Length)
                        return;
                    if (dataLength > 0)
                        Data = BinUtils.Copy(b, p, dataLength);
                    if (p + dataLength < b.Length)
                        Details = BinUtils.Copy(b, p + dataLength);
                    Valid = true;
                }
            }

            /// <summary>
            /// [active] then [interface] [protocol] for each protocol the reader looks for
            /// </summary>
            public class ReaderStateEventData
            {
                public bool Active;
                public byte[] Interfaces;
                public ushort[] Protocols;

                internal ReaderStateEventData(byte[] b)
                {
                    var interfaces = new List<byte>();
                    var protocols = new List<ushort>();
                    Active = b[0] != 0;
                    for (int i = 1; i + 1 < b.Length; i += 2)
                    {
                        if (!interfaces.Contains(b[i]))
                            interfaces.Add(b[i]);
                        protocols.Add((ushort)((b[i] << 8) | b[i + 1]));
                    }
                    Interfaces = interfaces.ToArray();
                    Protocols = protocols.ToArray();
                }

                public override string ToString()
                {
                    return Active ? "reader active" : "reader inactive";
                }
            }
        }
    }
}
