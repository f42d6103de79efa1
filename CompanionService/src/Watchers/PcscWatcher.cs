using System;
using System.Threading;
using Newtonsoft.Json;
using System.Collections.Generic;

using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.SmartReader;

using CompanionService.Pcsc;
using CompanionService.Common;
using CompanionService.DeviceObjects;
using Grapevine;



namespace CompanionService.Watchers
{
	class PcscWatcher
	{
		/// <summary>
		/// A mutex is used to lock the PC/SC driver and prevent `mscoree.dll` to be
		/// loaded while a SCardStartTransaction/SCardEndTransaction is ongoing.
		/// If the driver is loaded during a transaction, it will not be able
		/// to complete its initialization - until the transaction is finished.
		/// If the end of the transaction is never reach because the code is blocked
		/// waiting for the initialization to complete, it deadlocks.
		/// </summary>

		private SCardReaderList readers;

		private const int TimerStartInterval = 10000;
		private const int TimerWatchInterval = 5000;

		readonly System.Threading.Timer timerStart;
		readonly System.Threading.Timer timerWatch;

		System.Threading.Mutex mutexDriver = null;
		System.Threading.Mutex mutexProtect = new System.Threading.Mutex();

		private Logger logger = null;
		private static int instance = 0;

		private Dictionary<string,int> IgnoreReaderStateChanges = new Dictionary<string,int>();

		public PcscWatcher()
		{
			logger = new Logger(this, (instance++).ToString());

			timerStart = new System.Threading.Timer(TimerStartProc);
			timerWatch = new System.Threading.Timer(TimerWatchProc);
		}
		public void Start()
		{
			if (readers != null)
				Stop();

			/**
			 * Start the PC/SC watcher in about 10 seconds.
			 * Delaying is necessary because some devices become _not_ available
			 * for about 8 seconds after boot due to CNG service reinitialization.
			 * This causes some kind of deadlock (I do not understand exactly) and
			 * the Service becomes unresponsive about this time.
			 */
			timerStart.Change(TimerStartInterval, -1);
		}

		private void TimerStartProc(object unused)
		{
			readers = new SCardReaderList();
			readers.StartMonitor(ReaderListMonitorProc);
			timerWatch.Change(TimerWatchInterval, -1);
		}

		public void Stop()
		{
			timerStart.Change(-1, -1);
			if (timerWatch!=null)
				timerWatch.Change(-1, -1);

			if (readers!=null)
			{
				readers.StopMonitor();
				readers = null;
			}
		}

		private bool BeginExcludeDriver()
		{
			System.Threading.Mutex m = null;
			try
			{
				/**
				 * Try to lock the PC/SC driver without waiting, but only if we are not
				 * under a SCardStartTransaction
				 */
				m = new System.Threading.Mutex(false, "Global\\VeldaNixPcscDriverOperation");
				if (!m.WaitOne(0))
				{
					logger.trace("Mutex {0} is already locked", "Global\\VeldaNixPcscDriverOperation");
					m.Dispose();
					return false;
				}
			}
			catch (Exception ex)
			{
				if (ex is System.Threading.AbandonedMutexException)
					logger.trace("Mutex {0} has been abandoned", "Global\\VeldaNixPcscDriverOperation");
				else
				{
					logger.error("Exception while trying to acquire mutex {0}: {1}", "Global\\VeldaNixPcscDriverOperation", ex.Message);
				}
			}
			mutexDriver = m;
			return true;
		}

		private void EndExcludeDriver()
		{
			if (mutexDriver!=null)
			{
				System.Threading.Mutex m = mutexDriver;
				mutexDriver = null;
				m.ReleaseMutex();
				m.Dispose();
			}
		}

		private void ReaderListMonitorProc(string ReaderName, uint ReaderState, CardBuffer CardAtr)
		{
			mutexProtect.WaitOne();

			if (ReaderName != null)
			{
				logger.debug("PCSC:Reader state changed for '{0}'", ReaderName);
				logger.trace("\tState: {0} ({1:X08})", SCARD.ReaderStatusToString(ReaderState), ReaderState);
				if (CardAtr != null)
					logger.trace("\tATR: {0}", CardAtr.AsString());

				if ((ReaderState & (1<<5)) != 0)
					Globals.PcscReaders.SetCardPresent(ReaderName);

				if ((ReaderState & (1<<4)) != 0)
					Globals.PcscReaders.SetCardAbsent(ReaderName);

				if (IgnoreReaderStateChanges != null)
				{
					if (IgnoreReaderStateChanges.ContainsKey(ReaderName))
					{
						int ctr = IgnoreReaderStateChanges[ReaderName];
						ctr--;
						if (ctr < 0)
						{
							IgnoreReaderStateChanges.Remove(ReaderName);
						}
						else
						{
							logger.debug("\tIgnoring!");
							IgnoreReaderStateChanges[ReaderName] = ctr;
							mutexProtect.ReleaseMutex();
							return;
						}
					}
				}

				mutexProtect.ReleaseMutex();
				UpdateReaderState(ReaderName, ReaderState, CardAtr);
			}
			else
			{
				logger.debug("PCSC:Reader list changed");
				mutexProtect.ReleaseMutex();
				UpdateReaderList();
			}

		}

		private void UpdateReaderState(string ReaderName, uint ReaderState, CardBuffer CardAtr)
		{
			JsonRpcEvent ev = new JsonRpcEvent("Pcsc.Reader.StateChange", PcscReader.InstanciateForEvent(ReaderName, ReaderState, CardAtr));
			Globals.Service.BroadcastEventMessage(ev);

			if (Globals.WebSocketServer != null)
				Globals.WebSocketServer.Broadcast(ev);
		}

		private void ScheduleTimer()
		{
			timerWatch.Change(TimerWatchInterval, -1);
		}

		private class PcscReaderListEventData : JsonableObject
		{
			public string[] Names;
			public string[] ReaderIds;

			public PcscReaderListEventData(string[] Names)
			{
				if (Names == null)
					Names = new string[0];

				this.Names = Names;

				ReaderIds = new string[Names.Length];
				for (int i = 0; i < Names.Length; i++)
				{
					ReaderIds[i] = CompanionServiceUtils.ComputeId("pcsc", Names[i]);
				}
			}
		}

		private void UpdateReaderList()
		{
			ScheduleTimer();

			Globals.PcscReaders.UpdateList();

			JsonRpcEvent ev = new JsonRpcEvent("Pcsc.Readers.ListChange", new PcscReaderListEventData(SCARD.Readers));
			Globals.Service.BroadcastEventMessage(ev);

			if (Globals.WebSocketServer != null)
				Globals.WebSocketServer.Broadcast(ev);
		}

		private void TimerWatchProc(object unused)
		{
			if (BeginExcludeDriver())
			{
				try
				{
				bool mustUpdateList = false;

				logger.debug("PC/SC:Timer");
				if (Globals.PcscReaders != null && Globals.Devices != null)
				{
					mutexProtect.WaitOne();
					try
					{
					if (Globals.PcscReaders.UpdateBridgeReaders(Globals.Devices, out var sc) == true)
						mustUpdateList = true;
					if (sc != null)
					{
						foreach (var i in sc)
						{
							logger.debug("Ignoring next changes for reader '{0}'", i);
							IgnoreReaderStateChanges[i] = 2;
						}
					}
					}
					finally
					{
					mutexProtect.ReleaseMutex();
					}
				}

				if (mustUpdateList)
				{
					UpdateReaderList();
				}
				}
				catch (Exception ex)
				{
					logger.error("Exception while updating the readers: {0}", ex.Message);
				}
				finally
				{
				EndExcludeDriver();
				}
			}
			ScheduleTimer();
		}
	}
}
