/*
 * One PC/SC connection to a reader: shared, exclusive or direct (no card needed). The constructor
 * only stores the reader name; every call records its return code in LastError, and a failed
 * Transmit or Control returns null.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using VeldaNix.LibCs;

namespace VeldaNix.PCSC
{
	public class SCardChannel : ICardApduTransmitter, ICardChannel, IDisposable
	{
		#region Native
		[DllImport("winscard.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr SCardConnect(IntPtr hContext, string szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, out IntPtr phCard, ref IntPtr pdwActiveProtocol);
		[DllImport("winscard.dll")]
		static extern IntPtr SCardReconnect(IntPtr hCard, IntPtr dwShareMode, IntPtr dwPreferredProtocols, IntPtr dwInitialization, ref IntPtr pdwActiveProtocol);
		[DllImport("winscard.dll")]
		static extern IntPtr SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);
		[DllImport("winscard.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr SCardStatus(IntPtr hCard, byte[] szReaderName, ref IntPtr pcchReaderLen, ref IntPtr pdwState, ref IntPtr pdwProtocol, byte[] pbAtr, ref IntPtr pcbAtrLen);
		[DllImport("winscard.dll")]
		static extern IntPtr SCardTransmit(IntPtr hCard, byte[] pioSendPci, byte[] pbSendBuffer, IntPtr cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);
		[DllImport("winscard.dll")]
		static extern IntPtr SCardControl(IntPtr hCard, IntPtr dwControlCode, byte[] lpInBuffer, IntPtr cbInBufferSize, byte[] lpOutBuffer, IntPtr cbOutBufferSize, ref IntPtr lpBytesReturned);
		[DllImport("winscard.dll")]
		static extern IntPtr SCardGetAttrib(IntPtr hCard, IntPtr dwAttrId, byte[] pbAttr, ref IntPtr pcbAttrLen);
		#endregion

		/// <summary>
		/// The reader's escape command: SCARD_CTL_CODE(3500) for winscard, IOCTL_CCID_ESCAPE for libccid
		/// </summary>
		private static readonly uint IOCTL_ESCAPE = SCARD.IsWindows ? 0x003136B0U : 0x42000001U;
		private const uint SCARD_ATTR_VENDOR_IFD_SERIAL_NO = 0x00010103;

		private IntPtr hContext = IntPtr.Zero;
		private IntPtr card = IntPtr.Zero;
		private uint shareMode;
		private uint protocol;

		public SCardChannel(string readerName)
		{
			ReaderName = readerName;
		}

		public string ReaderName { get; private set; }

		/// <summary>
		/// Return code of the last PC/SC call
		/// </summary>
		public uint LastError { get; private set; }

		public string LastErrorAsString
		{
			get { return SCARD.ErrorToString(LastError); }
		}

		public IntPtr hCard
		{
			get { return card; }
		}

		private bool Check(IntPtr rc)
		{
			LastError = SCARD.U(rc);
			return LastError == SCARD.S_SUCCESS;
		}

		private bool OpenContext()
		{
			if (hContext == IntPtr.Zero)
				LastError = SCARD.EstablishContext(SCARD.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
			return hContext != IntPtr.Zero;
		}

		private uint ReaderState
		{
			get
			{
				if (!OpenContext())
					return 0;
				uint state = SCARD.GetReaderState(hContext, ReaderName, out byte[] atr, out uint rc);
				LastError = rc;
				return state;
			}
		}

		public bool CardPresent
		{
			get { return (ReaderState & SCARD.SCARD_STATE_PRESENT) != 0; }
		}

		/// <summary>
		/// A card is present and no other application holds it
		/// </summary>
		public bool CardAvailable
		{
			get
			{
				uint state = ReaderState;
				return ((state & SCARD.SCARD_STATE_PRESENT) != 0) && ((state & (SCARD.SCARD_STATE_INUSE | SCARD.SCARD_STATE_EXCLUSIVE | SCARD.SCARD_STATE_MUTE)) == 0);
			}
		}

		private bool Connect(uint share, uint protocols)
		{
			if (Connected)
				Disconnect();
			if (!OpenContext())
				return false;
			IntPtr active = IntPtr.Zero;
			if (!Check(SCardConnect(hContext, ReaderName, SCARD.DW(share), SCARD.DW(protocols), out card, ref active)))
			{
				Logger.Debug("SCardConnect({0}): {1}", ReaderName, LastErrorAsString);
				card = IntPtr.Zero;
				return false;
			}
			shareMode = share;
			protocol = SCARD.U(active);
			return true;
		}

		public bool Connect()
		{
			return Connect(SCARD.SCARD_SHARE_SHARED, SCARD.SCARD_PROTOCOL_T0 | SCARD.SCARD_PROTOCOL_T1);
		}

		public bool ConnectExclusive()
		{
			return Connect(SCARD.SCARD_SHARE_EXCLUSIVE, SCARD.SCARD_PROTOCOL_T0 | SCARD.SCARD_PROTOCOL_T1);
		}

		public bool ConnectDirect()
		{
			return Connect(SCARD.SCARD_SHARE_DIRECT, 0);
		}

		/// <summary>
		/// A handle is held, direct ones included
		/// </summary>
		public virtual bool Connected
		{
			get { return card != IntPtr.Zero; }
		}

		public bool ConnectedDirect
		{
			get { return Connected && (shareMode == SCARD.SCARD_SHARE_DIRECT); }
		}

		private bool Disconnect(uint disposition)
		{
			if (!Connected)
			{
				LastError = SCARD.SCARD_E_INVALID_HANDLE;
				return false;
			}
			bool ok = Check(SCardDisconnect(card, SCARD.DW(disposition)));
			card = IntPtr.Zero;
			return ok;
		}

		public bool Disconnect()
		{
			return Disconnect(SCARD.SCARD_LEAVE_CARD);
		}

		public bool DisconnectLeave()
		{
			return Disconnect(SCARD.SCARD_LEAVE_CARD);
		}

		public bool DisconnectReset()
		{
			return Disconnect(SCARD.SCARD_RESET_CARD);
		}

		/// <summary>
		/// Warm reset of the card, keeping the connection
		/// </summary>
		public bool ReconnectReset()
		{
			IntPtr active = IntPtr.Zero;
			if (!Check(SCardReconnect(card, SCARD.DW(shareMode), SCARD.DW(SCARD.SCARD_PROTOCOL_T0 | SCARD.SCARD_PROTOCOL_T1), SCARD.DW(SCARD.SCARD_RESET_CARD), ref active)))
				return false;
			protocol = SCARD.U(active);
			return true;
		}

		public string ProtocolAsString
		{
			get
			{
				switch (protocol)
				{
					case SCARD.SCARD_PROTOCOL_T0: return "T=0";
					case SCARD.SCARD_PROTOCOL_T1: return "T=1";
					default: return "";
				}
			}
		}

		/// <summary>
		/// ATR of the connected card, or null
		/// </summary>
		public CardBuffer CardAtr
		{
			get
			{
				byte[] atr = new byte[36];
				IntPtr nameLength = IntPtr.Zero, state = IntPtr.Zero, proto = IntPtr.Zero, atrLength = SCARD.DW(atr.Length);
				if (!Connected || !Check(SCardStatus(card, null, ref nameLength, ref state, ref proto, atr, ref atrLength)))
					return null;
				return new CardBuffer(atr.Take((int)SCARD.U(atrLength)).ToArray());
			}
		}

		public CardBuffer GetAtr()
		{
			return CardAtr;
		}

		public byte[] Transmit(byte[] command)
		{
			if (!Connected)
			{
				LastError = SCARD.SCARD_E_INVALID_HANDLE;
				return null;
			}
			if (SCARD.UseLogger)
				Logger.Trace("SCard<{0}", BinConvert.ToHex(command));
			/* SCARD_IO_REQUEST { dwProtocol, cbPciLength } */
			int d = SCARD.IsWindows ? 4 : IntPtr.Size;
			byte[] pci = new byte[2 * d];
			pci[0] = (byte)protocol;
			pci[d] = (byte)pci.Length;
			byte[] response = new byte[65538];
			IntPtr length = SCARD.DW(response.Length);
			if (!Check(SCardTransmit(card, pci, command, SCARD.DW(command.Length), IntPtr.Zero, response, ref length)))
			{
				Logger.Debug("SCardTransmit: {0}", LastErrorAsString);
				return null;
			}
			response = response.Take((int)SCARD.U(length)).ToArray();
			if (SCARD.UseLogger)
				Logger.Trace("SCard>{0}", BinConvert.ToHex(response));
			return response;
		}

		public virtual RAPDU Transmit(CAPDU capdu)
		{
			byte[] response = Transmit(capdu.GetBytes());
			return (response == null) ? null : new RAPDU(response);
		}

		/// <summary>
		/// Escape command to the reader itself
		/// </summary>
		public byte[] Control(byte[] command)
		{
			if (SCARD.UseLogger)
				Logger.Trace("SCardControl<{0}", BinConvert.ToHex(command));
			byte[] response = new byte[65538];
			IntPtr length = IntPtr.Zero;
			if (!Connected)
			{
				LastError = SCARD.SCARD_E_INVALID_HANDLE;
				return null;
			}
			if (!Check(SCardControl(card, SCARD.DW(IOCTL_ESCAPE), command, SCARD.DW(command.Length), response, SCARD.DW(response.Length), ref length)))
			{
				Logger.Debug("SCardControl: {0}", LastErrorAsString);
				return null;
			}
			response = response.Take((int)SCARD.U(length)).ToArray();
			if (SCARD.UseLogger)
				Logger.Trace("SCardControl>{0}", BinConvert.ToHex(response));
			return response;
		}

		public RAPDU Control(CAPDU command)
		{
			byte[] response = Control(command.GetBytes());
			return (response == null) ? null : new RAPDU(response);
		}

		/// <summary>
		/// Serial number of the reader (SCARD_ATTR_VENDOR_IFD_SERIAL_NO), or null
		/// </summary>
		public string SerialNumber()
		{
			byte[] buffer = new byte[256];
			IntPtr length = SCARD.DW(buffer.Length);
			if (!Connected || !Check(SCardGetAttrib(card, SCARD.DW(SCARD_ATTR_VENDOR_IFD_SERIAL_NO), buffer, ref length)))
				return null;
			return Encoding.ASCII.GetString(buffer, 0, (int)SCARD.U(length)).TrimEnd('\0');
		}

		public void Dispose()
		{
			if (Connected)
				DisconnectLeave();
			if (hContext != IntPtr.Zero)
				SCARD.ReleaseContext(hContext);
			hContext = IntPtr.Zero;
		}
	}
}
