/*
 * Static access to the PC/SC service: context, reader list, reader state and error texts, over
 * winscard.dll (Windows) or libpcsclite.so.1 (elsewhere, through VeldaNix.PCSC.dll.config).
 * pcsc-lite takes DWORD and LONG as pointer-sized values, Windows as 32-bit ones: every DWORD
 * goes through an IntPtr, and only its low 32 bits are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using VeldaNix.LibCs;

namespace VeldaNix.PCSC
{
	public static class SCARD
	{
		public const uint SCARD_SCOPE_SYSTEM = 2;
		public const uint S_SUCCESS = 0;

		internal const uint SCARD_E_CANCELLED = 0x80100002;
		internal const uint SCARD_E_INVALID_HANDLE = 0x80100003;
		internal const uint SCARD_E_TIMEOUT = 0x8010000A;
		internal const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

		internal const uint SCARD_SHARE_EXCLUSIVE = 1, SCARD_SHARE_SHARED = 2, SCARD_SHARE_DIRECT = 3;
		internal const uint SCARD_PROTOCOL_T0 = 1, SCARD_PROTOCOL_T1 = 2;
		internal const uint SCARD_LEAVE_CARD = 0, SCARD_RESET_CARD = 1;

		internal const uint SCARD_STATE_CHANGED = 0x0002, SCARD_STATE_PRESENT = 0x0020, SCARD_STATE_EXCLUSIVE = 0x0080, SCARD_STATE_INUSE = 0x0100, SCARD_STATE_MUTE = 0x0200;

		internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

		/// <summary>
		/// Traces every APDU and control exchange to the Logger while set
		/// </summary>
		public static bool UseLogger { get; set; }

		#region Native
		[DllImport("winscard.dll")]
		static extern IntPtr SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);
		[DllImport("winscard.dll")]
		static extern IntPtr SCardReleaseContext(IntPtr hContext);
		[DllImport("winscard.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);
		[DllImport("winscard.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr SCardGetStatusChange(IntPtr hContext, IntPtr dwTimeout, IntPtr rgReaderStates, IntPtr cReaders);
		[DllImport("winscard.dll")]
		internal static extern IntPtr SCardCancel(IntPtr hContext);
		[DllImport("winscard.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr SCardGetReaderDeviceInstanceId(IntPtr hContext, string szReaderName, byte[] szDeviceInstanceId, ref IntPtr pcchDeviceInstanceId);
		#endregion

		/// <summary>
		/// A DWORD argument (pointer-sized for pcsc-lite, the low half is read by winscard)
		/// </summary>
		internal static IntPtr DW(long value)
		{
			return new IntPtr(IntPtr.Size == 8 ? value : unchecked((int)value));
		}

		/// <summary>
		/// A LONG result or DWORD output, of which only the low 32 bits are meaningful
		/// </summary>
		internal static uint U(IntPtr value)
		{
			return unchecked((uint)value.ToInt64());
		}

		public static uint EstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context)
		{
			try
			{
				return U(SCardEstablishContext(DW(scope), reserved1, reserved2, out context));
			}
			catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
			{
				Logger.Debug("PC/SC library not found: {0}", e.Message);
				context = IntPtr.Zero;
				return 0x8010001D; /* SCARD_E_NO_SERVICE */
			}
		}

		public static uint ReleaseContext(IntPtr context)
		{
			return U(SCardReleaseContext(context));
		}

		/// <summary>
		/// Names of the readers, an empty array when there are none or the service is down
		/// </summary>
		public static string[] Readers
		{
			get { return ListReaders(null); }
		}

		public static string[] ListReaders(string groups)
		{
			IntPtr context;
			uint rc = EstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context);
			if (rc != S_SUCCESS)
				return new string[0];
			try
			{
				return ListReaders(context, groups, out rc);
			}
			finally
			{
				ReleaseContext(context);
			}
		}

		internal static string[] ListReaders(IntPtr context, string groups, out uint rc)
		{
			IntPtr length = IntPtr.Zero;
			rc = U(SCardListReaders(context, groups, null, ref length));
			if (rc == S_SUCCESS)
			{
				byte[] buffer = new byte[U(length)];
				rc = U(SCardListReaders(context, groups, buffer, ref length));
				if (rc == S_SUCCESS)
					return Encoding.UTF8.GetString(buffer, 0, (int)U(length)).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
			}
			if (rc != SCARD_E_NO_READERS_AVAILABLE)
				Logger.Debug("SCardListReaders: {0}", ErrorToString(rc));
			return new string[0];
		}

		/// <summary>
		/// Reader name to device instance id (Windows only; empty elsewhere)
		/// </summary>
		public static Dictionary<string, string> ListReadersWithInstanceId(string groups = null)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			IntPtr context;
			if (!IsWindows || EstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context) != S_SUCCESS)
				return result;
			foreach (string reader in ListReaders(context, groups, out uint rc))
			{
				byte[] buffer = new byte[1024];
				IntPtr length = DW(buffer.Length);
				rc = U(SCardGetReaderDeviceInstanceId(context, reader, buffer, ref length));
				result[reader] = (rc == S_SUCCESS) ? Encoding.UTF8.GetString(buffer).TrimEnd('\0') : "";
			}
			ReleaseContext(context);
			return result;
		}

		/// <summary>
		/// Device instance id to the names of its readers, joined by '|' (Windows only; empty elsewhere)
		/// </summary>
		public static Dictionary<string, string> ListReadersByInstanceId(string groups)
		{
			return ListReadersWithInstanceId(groups).Where(p => p.Value != "").GroupBy(p => p.Value).ToDictionary(g => g.Key, g => string.Join("|", g.Select(p => p.Key)));
		}

		public static bool ReaderExists(string name)
		{
			return Readers.Contains(name);
		}

		/// <summary>
		/// First reader whose name matches the pattern, where '*' stands for any text
		/// </summary>
		public static string ReaderLike(string pattern)
		{
			Regex regex = new Regex("^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase);
			return Readers.FirstOrDefault(r => regex.IsMatch(r));
		}

		/// <summary>
		/// SCardGetStatusChange over a list of readers. The SCARD_READERSTATE array is laid out by hand,
		/// since its DWORD and ATR sizes differ between winscard and pcsc-lite.
		/// </summary>
		internal static uint GetStatusChange(IntPtr context, long timeout, string[] readers, uint[] states, byte[][] atrs)
		{
			int p = IntPtr.Size, d = IsWindows ? 4 : p, atrSize = IsWindows ? 36 : 33;
			int size = (2 * p + 3 * d + atrSize + p - 1) / p * p;
			IntPtr buffer = Marshal.AllocHGlobal(size * readers.Length);
			IntPtr[] names = new IntPtr[readers.Length];
			try
			{
				for (int i = 0; i < readers.Length; i++)
				{
					for (int j = 0; j < size; j++)
						Marshal.WriteByte(buffer, i * size + j, 0);
					names[i] = Marshal.StringToHGlobalAnsi(readers[i]);
					Marshal.WriteIntPtr(buffer, i * size, names[i]);
					Marshal.WriteInt32(buffer, i * size + 2 * p, (int)states[i]);
				}
				uint rc = U(SCardGetStatusChange(context, DW(timeout), buffer, DW(readers.Length)));
				for (int i = 0; rc == S_SUCCESS && i < readers.Length; i++)
				{
					states[i] = (uint)Marshal.ReadInt32(buffer, i * size + 2 * p + d);
					atrs[i] = new byte[Math.Min(Marshal.ReadInt32(buffer, i * size + 2 * p + 2 * d), atrSize)];
					Marshal.Copy(buffer + i * size + 2 * p + 3 * d, atrs[i], 0, atrs[i].Length);
				}
				return rc;
			}
			finally
			{
				foreach (IntPtr name in names)
					Marshal.FreeHGlobal(name);
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Current state of one reader (SCARD_STATE_* bits) and its card's ATR
		/// </summary>
		internal static uint GetReaderState(IntPtr context, string reader, out byte[] atr, out uint rc)
		{
			uint[] states = new uint[1];
			byte[][] atrs = new byte[1][];
			rc = GetStatusChange(context, 0, new string[] { reader }, states, atrs);
			atr = atrs[0];
			return (rc == S_SUCCESS) ? states[0] : 0;
		}

		private static readonly string[] StateNames = { "IGNORE", "CHANGED", "UNKNOWN", "UNAVAILABLE", "EMPTY", "PRESENT", "ATRMATCH", "EXCLUSIVE", "INUSE", "MUTE", "UNPOWERED" };

		public static string ReaderStatusToString(uint state)
		{
			List<string> names = new List<string>();
			for (int i = 0; i < StateNames.Length; i++)
				if ((state & (1U << i)) != 0)
					names.Add(StateNames[i]);
			return (names.Count == 0) ? "UNAWARE" : string.Join(",", names);
		}

		private static readonly Dictionary<uint, string[]> Errors = new Dictionary<uint, string[]>
		{
			{ 0x00000000, new string[] { "SCARD_S_SUCCESS", "No error" } },
			{ 0x80100001, new string[] { "SCARD_F_INTERNAL_ERROR", "An internal consistency check failed" } },
			{ 0x80100002, new string[] { "SCARD_E_CANCELLED", "The action was cancelled" } },
			{ 0x80100003, new string[] { "SCARD_E_INVALID_HANDLE", "The supplied handle was invalid" } },
			{ 0x80100004, new string[] { "SCARD_E_INVALID_PARAMETER", "One or more of the supplied parameters could not be properly interpreted" } },
			{ 0x80100008, new string[] { "SCARD_E_INSUFFICIENT_BUFFER", "The data buffer to receive returned data is too small" } },
			{ 0x80100009, new string[] { "SCARD_E_UNKNOWN_READER", "The specified reader name is not recognized" } },
			{ 0x8010000A, new string[] { "SCARD_E_TIMEOUT", "The user-specified timeout value has expired" } },
			{ 0x8010000B, new string[] { "SCARD_E_SHARING_VIOLATION", "The smart card cannot be accessed because of other connections outstanding" } },
			{ 0x8010000C, new string[] { "SCARD_E_NO_SMARTCARD", "The operation requires a smart card, but no smart card is currently in the device" } },
			{ 0x8010000F, new string[] { "SCARD_E_PROTO_MISMATCH", "The requested protocols are incompatible with the protocol currently in use with the card" } },
			{ 0x80100016, new string[] { "SCARD_E_NOT_TRANSACTED", "An attempt was made to end a non-existent transaction" } },
			{ 0x80100017, new string[] { "SCARD_E_READER_UNAVAILABLE", "The specified reader is not currently available for use" } },
			{ 0x8010001D, new string[] { "SCARD_E_NO_SERVICE", "The smart card resource manager is not running" } },
			{ 0x8010001F, new string[] { "SCARD_E_UNSUPPORTED_FEATURE", "This smart card does not support the requested feature" } },
			{ 0x8010002E, new string[] { "SCARD_E_NO_READERS_AVAILABLE", "Cannot find a smart card reader" } },
			{ 0x80100065, new string[] { "SCARD_W_UNRESPONSIVE_CARD", "The smart card is not responding to a reset" } },
			{ 0x80100066, new string[] { "SCARD_W_UNPOWERED_CARD", "Power has been removed from the smart card" } },
			{ 0x80100068, new string[] { "SCARD_W_RESET_CARD", "The smart card has been reset" } },
			{ 0x80100069, new string[] { "SCARD_W_REMOVED_CARD", "The smart card has been removed" } },
		};

		/// <summary>
		/// Name of the error code, e.g. SCARD_E_NO_SMARTCARD
		/// </summary>
		public static string ErrorCodeToString(uint code)
		{
			return Errors.TryGetValue(code, out string[] e) ? e[0] : string.Format("0x{0:X08}", code);
		}

		/// <summary>
		/// Human-readable text of the error code
		/// </summary>
		public static string ErrorToString(uint code)
		{
			return Errors.TryGetValue(code, out string[] e) ? e[1] : string.Format("Error 0x{0:X08}", code);
		}
	}
}
