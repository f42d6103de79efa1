/*
 * Maps reader interface codes and combined interface/protocol codes to display names, using two
 * lookup tables built once in a static constructor. Protocol keys are 16-bit values with the
 * interface in the high byte and the protocol in the low byte. TagEvent holds one tag event and
 * prints it through those lookups, showing Data and Details as UTF-8 text or hex according to
 * their flags.
 */
using VeldaNix.LibCs;

using System;
using System.Collections.Generic;

namespace VeldaNix.DrariLio.SmartReader
{
    public static class SmartReaderData
    {
        static Dictionary<byte, string> Interfaces;
        static Dictionary<ushort, string> Protocols;
        static String dummy;

        /// <summary>
        /// Runs once before any member is first used, so both tables are filled before any
        /// Translate call; Add throws on a duplicate key, so each code may appear only once.
        /// </summary>
        static SmartReaderData()
        {
            dummy = T._("Dummy");

            Interfaces = new Dictionary<byte, string>();

            Interfaces.Add(3, "13.56");
            Interfaces.Add(6, "900");
            Interfaces.Add(0x84, "bluetooth");

            // Each key's high byte is one of the interface codes above and its low byte is the
            // protocol within it, so 0x0301 is interface 3 with protocol 1.
            Protocols = new Dictionary<ushort, string>();

            Protocols.Add(0x0301, "NFC-A");
            Protocols.Add(0x0302, "NFC-B");
            Protocols.Add(0x0303, "NFC-F");
            Protocols.Add(0x0304, "NFC-V");
            Protocols.Add(0x0310, "Inside-Pico");
            Protocols.Add(0x0311, "NFC-T1T");
            Protocols.Add(0x0314, "EM-4134");
            Protocols.Add(0x0318, "NFC-Barcode");
            Protocols.Add(0x0320, "ST-SR");
            Protocols.Add(0x0334, "NFC-EPC");
            Protocols.Add(0x0340, "ASK-CTS");
            Protocols.Add(0x0380, "Innovatron");
            Protocols.Add(0x0603, "UHF-EPC");

            Protocols.Add(0x8400, "spy");
            Protocols.Add(0x8411, "iBeacon");
            Protocols.Add(0x8412, "Eddystone");
        }

        /// <summary>
        /// Any code missing from the table yields "unknown" rather than an exception.
        /// </summary>
        public static String TranslateInterface(byte iface)
        {
            if (Interfaces.ContainsKey(iface))
                return Interfaces[iface];

            return "unknown";
        }

        public static String TranslateProtocol(UInt16 iface_and_proto)
        {
            if (Protocols.ContainsKey(iface_and_proto))
                return Protocols[iface_and_proto];

            return "unknown";
        }

        /// <summary>
        /// The shift promotes to int, so (3 &lt;&lt; 8) | 0x01 gives 0x0301, which maps to "NFC-A";
        /// the result never exceeds 0xFFFF, so the cast keeps every bit.
        /// </summary>
        public static String TranslateProtocol(byte iface, byte proto)
        {
            return TranslateProtocol((UInt16)((iface << 8) | proto));
        }
    }

    public class TagEvent
    {
        /// <summary>
        /// The setters are protected, so only this class or a subclass can assign these values.
        /// </summary>
        public bool Valid { get; protected set; }
        public bool IsInsert { get; protected set; }
        public bool IsRemove { get; protected set; }
        public bool HasIndex { get; protected set; }
        public byte Index { get; protected set; }
        public bool HasInterface { get; protected set; }
        public byte Interface { get; protected set; }
        public bool HasProtocol { get; protected set; }
        public byte Protocol { get; protected set; }
        public bool HasRssi { get; protected set; }
        public byte Rssi { get; protected set; }
        public bool HasTemplate { get; protected set; }
        public byte Template { get; protected set; }
        public byte[] Uid { get; protected set; }
        public bool DataIsText { get; protected set; }
        public byte[] Data { get; protected set; }

        public string DataText
        {
            get
            {
                if (DataIsText)
                    return StrUtils.ToStr_UTF8(Data);
                return BinConvert.ToHex(Data);
            }
        }

        public bool DetailsIsText { get; protected set; }
        public byte[] Details { get; protected set; }

        public string DetailsText
        {
            get
            {
                if (DetailsIsText)
                    return StrUtils.ToStr_UTF8(Details);
                return BinConvert.ToHex(Details);
            }
        }

        /// <summary>
        /// Builds one tab-indented, newline-terminated summary line, followed by Data and Details
        /// lines only when those arrays are non-null; Interface, Protocol and Template are printed
        /// whatever the Has flags say.
        /// </summary>
        public override string ToString()
        {
            string s = "";
            string act = "";

            // An event can be both an insert and a removal. The leading space separates the action
            // from "Tag", and with neither flag set the action is left empty.
            if (IsInsert && IsRemove)
                act = " insert,remove";
            else if (IsInsert)
                act = " insert";
            else if (IsRemove)
                act = " remove";

            s += String.Format("\tTag{0} - ID: {1}, Interface: {2}, Protocol: {3}, Template: {4}\n",
                act,
                BinConvert.ToHex(Uid),
                SmartReaderData.TranslateInterface(Interface),
                SmartReaderData.TranslateProtocol(Interface, Protocol),
                Template);

            if (Data != null)
                s += String.Format("\tData: {0}\n", DataText);
            if (Details != null)
                s += String.Format("\tDetails: {0}\n", DetailsText);

            return s;
        }
    }
}
