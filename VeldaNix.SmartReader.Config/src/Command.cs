/*
 * Holds a one-byte opcode with optional parameter bytes, and converts it to and from hex text.
 * ToString writes the opcode, then adds a comma and the parameters only when there are any.
 * FromString accepts a comma or a colon as the separator, or a single hex run with no separator.
 */
using System;
using VeldaNix.LibCs;

namespace VeldaNix.SmartReader.Config
{
    internal class Command
    {
        /// <summary>
        /// Used only by FromString, which fills the fields after construction.
        /// </summary>
        private Command() { }

        public Command(byte OpCode, byte[] Params = null)
        {
            this.OpCode = OpCode;
            this.Params = Params;
        }

        public byte OpCode;
        public byte[] Params;

        public override String ToString()
        {
            String s = VeldaNix.LibCs.BinConvert.ToHex(OpCode);
            if (Params != null && Params.Length > 0)
            {
                s += ",";
                s += VeldaNix.LibCs.BinConvert.ToHex(Params);
            };
            return s;
        }

        public static Command FromString(String CmdStr)
        {
            Command s = new Command();
            if (CmdStr.Contains(","))
            {
                String[] CmdParts = CmdStr.Split(',');
                // More than one separator splits the text into three or more parts, so it is
                // rejected.
                if (CmdParts.Length > 2)
                    throw new ArgumentException("Command must be in the form XX,XX..XX", CmdStr);
                s.OpCode = VeldaNix.LibCs.BinConvert.HexToByte(CmdParts[0]);
                if (CmdParts.Length > 1)
                    s.Params = VeldaNix.LibCs.BinConvert.HexToBytes(CmdParts[1]);
            }
            else if (CmdStr.Contains(":"))
            {
                String[] CmdParts = CmdStr.Split(':');
                if (CmdParts.Length > 2)
                    throw new ArgumentException("Command must be in the form XX:XX..XX", CmdStr);
                s.OpCode = VeldaNix.LibCs.BinConvert.HexToByte(CmdParts[0]);
                if (CmdParts.Length > 1)
                    s.Params = VeldaNix.LibCs.BinConvert.HexToBytes(CmdParts[1]);
            }
            else
            {
                // With no separator, the first byte becomes the opcode and the following bytes go
                // to Params.
                Byte[] CmdBytes = VeldaNix.LibCs.BinConvert.HexToBytes(CmdStr);
                s.OpCode = CmdBytes[0];
                s.Params = VeldaNix.LibCs.BinUtils.Copy(CmdBytes, 1, 0);
            };
            return s;
        }
    }
}
