/*
 * The state of one reader, read once when asked (no connection is made).
 */
using System;

namespace VeldaNix.PCSC
{
	public class SCardReader
	{
		private readonly string name;

		public SCardReader(string name)
		{
			this.name = name;
		}

		private uint Read(out byte[] atr)
		{
			atr = null;
			if (SCARD.EstablishContext(SCARD.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out IntPtr context) != SCARD.S_SUCCESS)
				return 0;
			uint state = SCARD.GetReaderState(context, name, out atr, out uint rc);
			SCARD.ReleaseContext(context);
			return state;
		}

		/// <summary>
		/// SCARD_STATE_* bits of the reader, 0 when it can't be read
		/// </summary>
		public uint Status
		{
			get { return Read(out byte[] atr); }
		}

		/// <summary>
		/// ATR of the card in the reader, or null when there is no card
		/// </summary>
		public CardBuffer CardAtr
		{
			get
			{
				uint state = Read(out byte[] atr);
				return ((state & SCARD.SCARD_STATE_PRESENT) != 0 && atr != null && atr.Length > 0) ? new CardBuffer(atr) : null;
			}
		}
	}
}
