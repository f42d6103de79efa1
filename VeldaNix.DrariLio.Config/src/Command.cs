using System;
using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Config
{
    /// <summary>
    /// Convenient way to translate a command (in form OP,Params) into a byte
    /// array to be output, or a byte array to be interpreted as a command.
    /// </summary>
    internal class Command
    {
        public byte OpCode;
        public byte[] Params;

        private Command() { }

        /// <summary>
        /// Build a Command object from an OpCode plus its parameters
        /// </summary>
        public Command(byte OpCode, byte[] Params = null)
        {
            this.OpCode = OpCode;
            this.Params = Params;
        }

        /// <summary>
        /// Output a string version of a command
        /// </summary>
        public override string ToString()
        {
            string _str = BinConvert.ToHex(OpCode);

            if (Params != null && Params.Length > 0)
            {
                _str += ",";
                _str += BinConvert.ToHex(Params);
            }

            return _str;
        }

        /// <summary>
        /// Build a Command object from a string
        /// Format must be XX,XXXXXX or XX:XXXXXX or XXXXXXXX
        /// </summary>
        public static Command FromString(string CmdStr)
        {
            Command _cmd = new Command();

            if (CmdStr.Contains(","))
            {
                string[] _list = CmdStr.Split(new Char[] { ',' });
                if (_list.Length > 2)
                {
                    throw new System.ArgumentException("Command must be in the form XX,XX..XX", CmdStr);
                }
                _cmd.OpCode = BinConvert.HexToByte(_list[0]);
                if (_list.Length > 1)
                {
                    _cmd.Params = BinConvert.HexToBytes(_list[1]);
                }
            }
            else
                if (CmdStr.Contains(":"))
                {
                    string[] _list = CmdStr.Split(new Char[] { ':' });
                    if (_list.Length > 2)
                    {
                        throw new System.ArgumentException("Command must be in the form XX:XX..XX", CmdStr);
                    }
                    _cmd.OpCode = BinConvert.HexToByte(_list[0]);
                    if (_list.Length > 1)
                    {
                        _cmd.Params = BinConvert.HexToBytes(_list[1]);
                    }
                }
                else
                {
                    byte[] _buffer = BinConvert.HexToBytes(CmdStr);
                    _cmd.OpCode = _buffer[0];
                    _cmd.Params = BinUtils.Copy(_buffer, 1, 0);
                }

            return _cmd;
        }
    }
}
