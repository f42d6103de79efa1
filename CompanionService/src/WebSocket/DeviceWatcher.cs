/*
 * Watches for device changes along two paths and pushes them to WebSocket clients. A timer
 * compares a hash of the device list with the last one seen. A change is acted on only once the
 * hash has held steady for a full tick: the list is refreshed, a Devices.ListChange event with the
 * current ids is broadcast, and the PC/SC readers are rebuilt. A separate thread drains the shared
 * event queue, converting each device event to a JSON-RPC event and broadcasting it.
 */
using System;
using System.Linq;
using System.Timers;
using System.Threading;

using VeldaNix.LibCs;
using VeldaNix.DrariLio;
using VeldaNix.DrariLio.Direct;

namespace CompanionService.WebSocket
{
	internal class DeviceWatcher
	{
		private CompanionWebSocketServer wsServer;
		private System.Timers.Timer timer;
		/// <summary>
		/// Set when the hash moved on a tick, and cleared once the change has been broadcast.
		/// </summary>
		private bool deviceListChanged;
		private string signature;
		private Thread eventThread;
		/// <summary>
		/// Period used after the first tick, because the timer is constructed with the first-tick
		/// delay.
		/// </summary>
		private int interval;
		
		private class DeviceListEventData : CompanionService.Common.JsonableObject
		{
			public string[] DeviceIds;
			
			public DeviceListEventData(string[] DeviceIds)
			{
				// A null id array becomes an empty list in the event.
				if (DeviceIds == null)
					DeviceIds = new string[] {};
				
				this.DeviceIds = DeviceIds;
			}
		}
		
		public DeviceWatcher(CompanionWebSocketServer wsServer, int firstIntervalMs, int nextIntervalMs)
		{
			this.wsServer = wsServer;
			this.interval = nextIntervalMs;
			this.timer = new System.Timers.Timer(firstIntervalMs);
			this.timer.Elapsed += new ElapsedEventHandler(this.CheckChanges);
		}

		public void Start()
		{
			this.eventThread = new Thread(this.EventProc);
			this.eventThread.Start();
			// The baseline hash is taken before the timer starts so the first tick has something
			// to compare against.
			this.signature = CompanionService.Common.Globals.devices.GetDeviceListHash();
			this.timer.Start();
		}
		
		public void Stop()
		{
			this.timer.Stop();
			this.eventThread.Interrupt();
		}
		
		private void CheckChanges(object source, ElapsedEventArgs e)
		{
			// This is true only on the first tick, for example a 500 ms first delay followed by a
			// 2000 ms period, and restarting applies the new period.
			if (this.timer.Interval != interval)
			{
				this.timer.Stop();
				this.timer.Interval = interval;
				this.timer.Start();
			}
			
			string currentSignature = CompanionService.Common.Globals.devices.GetDeviceListHash();
			if (this.signature != currentSignature)
			{
				this.signature = currentSignature;
				this.deviceListChanged = true;
				// Restarting pushes the next check a full interval away, so a burst of changes is
				// reported once, after it settles.
				this.timer.Stop();
				this.timer.Start();
			}
			else
			{
				if (this.deviceListChanged)
				{
					Logger.Trace("The list of device(s) has changed");
					CompanionService.Common.Globals.devices.UpdateList();

					CompanionService.Common.JsonRpcEvent evt = new CompanionService.Common.JsonRpcEvent("Devices.ListChange", new DeviceListEventData(CompanionService.Common.Globals.devices.GetIds()));
					this.wsServer.Broadcast(evt);
					this.deviceListChanged = false;
					CompanionService.Common.Globals.pcscReaders.UpdateList(CompanionService.Common.Globals.devices);
				}
			}
		}
		
		private void  EventProc()
		{
			try 
			{
				while (true)
				{
					// Blocks until an event is queued, and the Interrupt from Stop ends the wait
					// by throwing.
					VeldaNix.DrariLio.Direct.DirectDevice.IncomingEvent e = CompanionService.Common.Globals.eventQueue.Take();
					try
					{
					Logger.Trace("Incoming event from device {0}, Sequence={1}, CLA={2:X02}, Data={3}",
					             e.DeviceId, e.Sequence, (byte) e.Class, BinConvert.ToHex(e.Buffer));
					Logger.Debug("\tCreating the event object");
					// Events that Create maps to null are skipped without a broadcast.
					DirectDevice.DeviceEvent evt = DirectDevice.DeviceEvent.Create(e);
					if (evt != null)
					{
						Logger.Debug("\tCreating the JSON counterpart of the event");
						CompanionService.Common.JsonRpcEvent jsonEvt = CompanionService.DeviceObjects.JsonRpcDeviceEvent.Create(evt);
						Logger.Debug("\tBroadcasting the event through the WebSocket");
						this.wsServer.Broadcast(jsonEvt);
					}
					Logger.Debug("\tDone with this event");
					}
					catch (ThreadInterruptedException)
					{
						// Rethrown so the outer handler ends the loop instead of logging it and
						// continuing.
						throw;
					}
					catch (Exception ex)
					{
						// Any other failure is logged, and the loop moves on to the next event.
						Logger.Error("Event watcher exception: {0}", ex.Message);
					}
				}
			}
			catch (ThreadInterruptedException)
			{
				Logger.Debug("Event watcher thead interrupted");
			}
			catch (Exception ex)
			{
				Logger.Error("Event watcher exception: {0}", ex.Message);
			}
		}
	}
}
