/*
 * Holds one command as an opcode byte plus optional parameter bytes, and converts it to and from
 * hex text. ToString writes the opcode, then a comma and the parameters when there are any.
 * FromString accepts a comma or a colon as the separator, or an unbroken hex string whose first
 * byte is the opcode.
 */
using System;
using System.Linq;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Config
{
    #region Command

    /// <summary>
    /// A command stored within a config file
    /// </summary>
    internal class Command
    {
        public byte OpCode;
        public byte[] Params;

        private Command()
        {
        }

        public Command(byte OpCode, byte[] Params = null)
        {
            this.OpCode = OpCode;
            this.Params = Params;
        }

        public override string ToString()
        {
            String s;

            s = BinConvert.ToHex(OpCode);
            // Null and empty parameters are treated alike, so a command with no parameters gives
            // only the opcode hex and never a trailing comma.
            if ((Params != null) && (Params.Length != 0))
            {
                s += ",";
                s += BinConvert.ToHex(Params);
            }

            return s;
        }

        public static Command FromString(String CmdStr)
        {
            Command o = new Command();

            if (CmdStr.Contains(","))
            {
                String[] vals = CmdStr.Split(new Char[] { ',' });
                // One separator splits into exactly two parts, so a third part means extra
                // separators and is rejected.
                if (vals.Length > 2)
                    throw new ArgumentException("Command must be in the form XX,XX..XX", CmdStr);

                o.OpCode = BinConvert.HexToByte(vals[0]);
                if (vals.Length > 1)
                    o.Params = BinConvert.HexToBytes(vals[1]);
            }
            else if (CmdStr.Contains(":"))
            {
                String[] vals = CmdStr.Split(new Char[] { ':' });
                if (vals.Length > 2)
                    throw new ArgumentException("Command must be in the form XX:XX..XX", CmdStr);

                o.OpCode = BinConvert.HexToByte(vals[0]);
                if (vals.Length > 1)
                    o.Params = BinConvert.HexToBytes(vals[1]);
            }
            else
            {
                // With no separator, the first decoded byte becomes the opcode and the following
                // bytes become the parameters.
                Byte[] bytes = BinConvert.HexToBytes(CmdStr);
                o.OpCode = bytes[0];
                o.Params = BinUtils.Copy(bytes, 1, 0);
            }

            return o;
        }
    }

    #endregion Command
}
