/*
 * Relays PC/SC monitor events to WebSocket clients. Start creates an SCardReaderList monitor whose
 * callback receives either one reader's name, state and ATR, or a null name when the set of
 * readers changed. A state change is broadcast as Pcsc.Reader.StateChange carrying a lightweight
 * PcscReader. A list change first rebuilds the shared Globals.pcscReaders, then broadcasts
 * Pcsc.Readers.ListChange with names and computed IDs.
 */
using VeldaNix.LibCs;
using VeldaNix.PCSC;

namespace CompanionService.WebSocket
{
	internal class PcscWatcher
	{
		private SCardReaderList readers;
		private CompanionWebSocketServer wsServer;

		public PcscWatcher(CompanionWebSocketServer wsServer)
		{
			this.wsServer = wsServer;
		}

		public void Start()
		{
			// Stops any running monitor first, so only one monitor is ever active.
			if (this.readers != null)
				this.Stop();
			
			this.readers = new SCardReaderList();
			this.readers.StartMonitor(this.ReaderListChanged);
		}
		
		public void Stop()
		{
			if (this.readers != null)
			{
				this.readers.StopMonitor();
				this.readers = null;
			}
		}
		
		private void ReaderListChanged(string ReaderName, uint ReaderState, CardBuffer CardAtr)
		{
			if (ReaderName != null)
			{
				Logger.Debug("PCSC:Reader state changed for '{0}'", ReaderName);
				Logger.Trace("\tState: {0}", SCARD.ReaderStatusToString(ReaderState));
				if (CardAtr != null)
					Logger.Trace("\tATR: {0}", CardAtr.AsString());
				
				this.UpdateReaderState(ReaderName, ReaderState, CardAtr);
			}
			else
			{
				Logger.Debug("PCSC:Reader list changed");
				this.UpdateReaderList();
			}
		}
		
		private class PcscReaderListEventData : CompanionService.Common.JsonableObject
		{
			public string[] Names;
			public string[] ReaderIds;

			/// <summary>
			/// A null list becomes empty; each ID is computed by the same ComputeId call that
			/// PcscReader uses for ReaderId.
			/// </summary>
			public PcscReaderListEventData(string[] Names)
			{
				if (Names == null)
				{
					Names = new string[] {};
				}

				this.Names = Names;
				this.ReaderIds = new string[this.Names.Length];
				for (int i = 0; i < this.Names.Length; i++)
				{
					this.ReaderIds[i] = CompanionServiceUtils.ComputeId(this.Names[i]);
				}
			}
		}

		private void UpdateReaderState(string ReaderName, uint ReaderState, CardBuffer CardAtr)
		{
			CompanionService.Common.JsonRpcEvent evt = new CompanionService.Common.JsonRpcEvent("Pcsc.Reader.StateChange", CompanionService.PcscObjects.PcscReader.InstanciateForEvent(ReaderName, ReaderState, CardAtr));
			this.wsServer.Broadcast(evt);
		}

		
		private void UpdateReaderList()
		{
			// Rebuilding the shared list before broadcasting lets clients that react to the event
			// look up the new IDs straight away.
			CompanionService.Common.Globals.pcscReaders.UpdateList(CompanionService.Common.Globals.devices);

			CompanionService.Common.JsonRpcEvent evt = new CompanionService.Common.JsonRpcEvent("Pcsc.Readers.ListChange", new PcscReaderListEventData(SCARD.Readers));
			this.wsServer.Broadcast(evt);
		}
	}
}
