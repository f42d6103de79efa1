/*
 * A snapshot of the reader list, and a monitor thread that reports every change of a reader's state
 * (name, state, ATR) and every change of the list itself (null, 0, null).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using VeldaNix.LibCs;

namespace VeldaNix.PCSC
{
	public delegate void ReaderListMonitorCallback(string ReaderName, uint ReaderState, CardBuffer CardAtr);

	public class SCardReaderList
	{
		private const string PnpNotification = "\\\\?PnP?\\Notification";

		private Thread thread;
		private volatile bool running;
		private IntPtr hContext = IntPtr.Zero;

		public SCardReaderList()
		{
			Readers = SCARD.Readers;
		}

		public string[] Readers { get; private set; }

		public void StartMonitor(ReaderListMonitorCallback callback)
		{
			StopMonitor();
			running = true;
			thread = new Thread(() => MonitorProc(callback)) { IsBackground = true, Name = "SCardReaderList" };
			thread.Start();
		}

		public void StopMonitor()
		{
			running = false;
			if (thread == null)
				return;
			IntPtr context = hContext;
			if (context != IntPtr.Zero)
				SCARD.SCardCancel(context);
			thread.Join();
			thread = null;
		}

		private void MonitorProc(ReaderListMonitorCallback callback)
		{
			Dictionary<string, uint> known = new Dictionary<string, uint>();
			uint pnpState = 0;
			bool listChanged = false, initial = true;

			while (running)
			{
				if (hContext == IntPtr.Zero && SCARD.EstablishContext(SCARD.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext) != SCARD.S_SUCCESS)
				{
					hContext = IntPtr.Zero;
					Thread.Sleep(1000);
					continue;
				}

				string[] readers = SCARD.ListReaders(hContext, null, out uint rc);
				if (listChanged)
				{
					Readers = readers;
					callback(null, 0, null);
					listChanged = false;
				}

				string[] names = readers.Concat(new string[] { PnpNotification }).ToArray();
				uint[] states = names.Select(n => (n == PnpNotification) ? pnpState : (known.TryGetValue(n, out uint s) ? s : 0)).ToArray();
				byte[][] atrs = new byte[names.Length][];

				/* StopMonitor cancels the wait; the timeout covers a cancel that comes between two waits */
				rc = SCARD.GetStatusChange(hContext, 1000, names, states, atrs);
				if (rc == SCARD.SCARD_E_CANCELLED || rc == SCARD.SCARD_E_TIMEOUT)
					continue;
				if (rc != SCARD.S_SUCCESS)
				{
					/* The service went away (or the list changed under our feet): start again */
					Logger.Debug("SCardGetStatusChange: {0}", SCARD.ErrorToString(rc));
					SCARD.ReleaseContext(hContext);
					hContext = IntPtr.Zero;
					listChanged = true;
					Thread.Sleep(1000);
					continue;
				}

				Dictionary<string, uint> now = new Dictionary<string, uint>();
				for (int i = 0; i < readers.Length; i++)
				{
					now[readers[i]] = states[i] & ~SCARD.SCARD_STATE_CHANGED;
					if ((states[i] & SCARD.SCARD_STATE_CHANGED) != 0)
						callback(readers[i], states[i], (atrs[i].Length > 0) ? new CardBuffer(atrs[i]) : null);
				}
				known = now;

				uint pnp = states[readers.Length];
				if ((pnp & SCARD.SCARD_STATE_CHANGED) != 0)
				{
					pnpState = pnp & ~SCARD.SCARD_STATE_CHANGED;
					listChanged = !initial;
				}
				initial = false;
			}

			if (hContext != IntPtr.Zero)
				SCARD.ReleaseContext(hContext);
			hContext = IntPtr.Zero;
		}
	}
}
