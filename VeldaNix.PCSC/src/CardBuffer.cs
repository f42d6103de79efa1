/*
 * Byte buffers exchanged with cards: CardBuffer, and the command (CAPDU) and response (RAPDU) APDUs
 * built on it. Texts are contiguous upper-case hexadecimal.
 */
using System.Linq;

using VeldaNix.LibCs;

namespace VeldaNix.PCSC
{
	public class CardBuffer
	{
		protected byte[] bytes;

		public CardBuffer()
		{
			bytes = new byte[0];
		}

		public CardBuffer(byte[] bytes)
		{
			this.bytes = bytes ?? new byte[0];
		}

		/// <summary>
		/// Parses hexadecimal text; text that is not hexadecimal gives an empty buffer
		/// </summary>
		public CardBuffer(string hex)
		{
			bytes = BinConvert.TryHexToBytes(hex ?? "") ?? new byte[0];
		}

		public byte[] Bytes
		{
			get { return bytes; }
		}

		public byte[] GetBytes()
		{
			return bytes;
		}

		public string AsString()
		{
			return BinConvert.ToHex(bytes);
		}

		public override string ToString()
		{
			return AsString();
		}
	}

	public class CAPDU : CardBuffer
	{
		public CAPDU(byte[] bytes) : base(bytes)
		{
		}

		public CAPDU(string hex) : base(hex)
		{
		}

		/// <summary>
		/// Case 2: header and Le (0 asks for up to 256 bytes)
		/// </summary>
		public CAPDU(byte cla, byte ins, byte p1, byte p2, byte le) : this(cla, ins, p1, p2, null, le)
		{
		}

		/// <summary>
		/// Case 3, or case 1 when there is no data
		/// </summary>
		public CAPDU(byte cla, byte ins, byte p1, byte p2, byte[] data) : base(Build(cla, ins, p1, p2, data))
		{
		}

		/// <summary>
		/// Case 4, or case 2 when there is no data
		/// </summary>
		public CAPDU(byte cla, byte ins, byte p1, byte p2, byte[] data, byte le) : base(BinUtils.Concat(Build(cla, ins, p1, p2, data), le))
		{
		}

		private static byte[] Build(byte cla, byte ins, byte p1, byte p2, byte[] data)
		{
			byte[] header = new byte[] { cla, ins, p1, p2 };
			if (data == null || data.Length == 0)
				return header;
			return BinUtils.Concat(BinUtils.Concat(header, (byte)data.Length), data);
		}
	}

	public class RAPDU : CardBuffer
	{
		public RAPDU(byte[] bytes) : base(bytes)
		{
		}

		/// <summary>
		/// Status word (the last two bytes), 0 when the response is shorter
		/// </summary>
		public ushort SW
		{
			get { return (bytes.Length < 2) ? (ushort)0 : (ushort)((bytes[bytes.Length - 2] << 8) | bytes[bytes.Length - 1]); }
		}

		/// <summary>
		/// The response without its status word
		/// </summary>
		public byte[] DataBytes
		{
			get { return (bytes.Length < 2) ? bytes : bytes.Take(bytes.Length - 2).ToArray(); }
		}

		public CardBuffer data
		{
			get { return new CardBuffer(DataBytes); }
		}
	}
}
