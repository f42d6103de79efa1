/*
 * Wraps a native library that programs a card held in a reader. The constructor turns on verbose
 * tracing, routes native trace lines to Logger.Trace, and creates a native context that the
 * finalizer destroys. Callers pass an already connected card handle to EraseCard or WriteCard,
 * which store it in a field that the private helpers read. WriteCard stages register values (or a
 * clear-all request) and any keys in the context, checks the card and records its UID, erases and
 * remaps when the mapping check fails, then writes. Each native call reports success as a bool,
 * and the first false ends the operation with false.
 */
namespace VeldaNix.SmartReader.MasterCardV1
{
	using System;
	using System.Collections.Generic;


	using System.Runtime.InteropServices;
	using VeldaNix.LibCs;
	using VeldaNix.DrariLio.Config;

	public class MasterCardV1
	{
		public const string DllName = "iwm2_mastercard.dll";
	    // P/invoke methods

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern System.IntPtr IWM2MC_Create();

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern void IWM2MC_Destroy (System.IntPtr p_ctx);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_SetClearAll(System.IntPtr p_ctx, bool clear_all);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_SetRegister(System.IntPtr p_ctx, byte reg_addr, byte[] reg_value, byte reg_size);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_SetCustomerAuthKey(System.IntPtr p_ctx, byte[] key_value);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_SetCustomerSignKey(System.IntPtr p_ctx, byte[] key_value);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_GetCardAuthKey(System.IntPtr p_ctx, byte[] card_uid, byte[] auth_key);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_GetCardContent(System.IntPtr p_ctx, byte[] card_uid, byte[] data_blob, byte[] sign_value);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_ConnectToCardInReader(System.IntPtr p_ctx, ref System.IntPtr hCard);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_IsCardCompliant(System.IntPtr hCard, [In, Out] byte[] card_uid);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_CardVerifyMapping(System.IntPtr p_ctx, System.IntPtr hCard);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_CardCreateMapping(System.IntPtr p_ctx, System.IntPtr hCard);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_CardErase(System.IntPtr p_ctx, System.IntPtr hCard);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern bool IWM2MC_CardWrite(System.IntPtr p_ctx, System.IntPtr hCard);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public delegate void TraceCallback (string line);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern void IWM2MC_SetVerbose(bool yesno);

		[DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		static extern void IWM2MC_SetTraceCallback(TraceCallback callback);

		/// <summary>
		/// Kept in a static readonly field so the delegate handed to native code stays reachable
		/// for the life of the type; a delegate created inline could be garbage collected while the
		/// library still calls it.
		/// </summary>
		private static readonly TraceCallback traceCallbackDelegate = new TraceCallback(traceCallback);

		static void traceCallback(string line)
		{
			Logger.Trace(line);
		}

		public byte[] CardUid { get; private set;}
		public byte[] AuthKey
		{
			set { this.authKey = value; }
			get => authKey;
		}
		public byte[] SignKey
		{
			set { this.signKey = value; }
			get => signKey;
		}

		private byte[] authKey = null;
		private byte[] signKey = null;
		/// <summary>
		/// Shared by the public entry points and the private helpers; each public call overwrites
		/// it before any helper runs.
		/// </summary>
		IntPtr hCard = System.IntPtr.Zero;
		/// <summary>
		/// Created once in the constructor and passed to every native call that takes a context.
		/// </summary>
		IntPtr P_IWM2MC_CTX = System.IntPtr.Zero;

		public MasterCardV1()
		{
			Logger.Trace("MasterCardV1 creator");
			IWM2MC_SetVerbose(true);
			IWM2MC_SetTraceCallback(traceCallbackDelegate);
			P_IWM2MC_CTX = IWM2MC_Create();
		}

		/// <summary>
		/// Runs when the garbage collector finalizes the object, so the native context stays alive
		/// until then.
		/// </summary>
		~MasterCardV1()
		{
			IWM2MC_Destroy(P_IWM2MC_CTX);
		}

		/// <summary>
		/// Only erases: no registers, keys or compliance check are sent first.
		/// </summary>
		public bool EraseCard(IntPtr hCard)
        {
			this.hCard = hCard;
			if (!CardErase())
				return false;
			return true;
		}

		/// <summary>
		/// The order matters: registers or clear-all, then the compliance check, then keys, then
		/// the mapping check, and only then the write. A null list asks the library to clear all
		/// mapping instead of setting registers.
		/// </summary>
		public bool WriteCard(List<ConfigData.TLV> registers, IntPtr hCard)
        {
			this.hCard = hCard;
			if (registers != null)
            {
				// Set registers
				if (!SetRegisters(registers))
					return false;
			}
			else
			{
				// delete all mapping
				if (!IWM2MC_SetClearAll(P_IWM2MC_CTX, true))
					return false;
			}

			// Also fills CardUid, even when the check returns false.
			if (!IsCardCompliant())
				return false;

			// A null key is skipped, so no key call is made for it.
			if (authKey != null)
            {
				Logger.Trace("SetCustomerAuthKey");
				if (!IWM2MC_SetCustomerAuthKey(P_IWM2MC_CTX, authKey))
					return false;
			}

			if (signKey != null)
			{
				Logger.Trace("SetCustomerSignKey");
				if (!IWM2MC_SetCustomerSignKey(P_IWM2MC_CTX, signKey))
					return false;
			}

			// Verify card mapping and erase card if mapping is different 
			if (!VerifyCardMapping())
            {
				// The erase comes before the new mapping; if it fails, no mapping is created and
				// nothing is written.
				if (!CardErase())
					return false;
				// Create card mapping
				if (!CreateCardMapping())
					return false;
			}

			if (!CardWrite())
				return false;

			return true;
		}

		bool SetRegisters(List<ConfigData.TLV> registers)
		{
			foreach (var tlv in registers)
			{
				if (tlv.Value != null)
				{
					// Tag and length are narrowed to one byte without overflow checks, so a tag of
					// 0x1A3 is sent as 0xA3 and a 300-byte value reports length 44.
					if (!IWM2MC_SetRegister(P_IWM2MC_CTX, (byte)(int)tlv.Tag, tlv.Value, (byte)tlv.Value.Length))
						return false;
				}
				else
				{
					// A null value is sent as a null buffer with size 0.
					if (!IWM2MC_SetRegister(P_IWM2MC_CTX, (byte)(int)tlv.Tag, null, (byte)0))
						return false;
				}
			}
			return true;
		}

		bool IsCardCompliant()
        {
			// A fresh 7-byte buffer is filled by the native call through [In, Out], so a UID array
			// read earlier is never changed.
			byte[] card_uid = new byte[7];
			bool ret = IWM2MC_IsCardCompliant(hCard, card_uid);
			CardUid = card_uid;

			return ret;
		}

		bool VerifyCardMapping()
		{
			return IWM2MC_CardVerifyMapping(P_IWM2MC_CTX, hCard);
		}
		bool CreateCardMapping()
		{
			return IWM2MC_CardCreateMapping(P_IWM2MC_CTX, hCard);
		}

		bool CardWrite()
        {
			return IWM2MC_CardWrite(P_IWM2MC_CTX, hCard);
		}

		bool CardErase()
        {
			return IWM2MC_CardErase(P_IWM2MC_CTX, hCard);
		}
    }
}
