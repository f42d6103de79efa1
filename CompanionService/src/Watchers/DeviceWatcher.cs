/*
 * Polls the device list and relays device events to clients. A timer compares a hash of the device
 * list each tick and announces a change only after the hash has stayed the same for one more tick.
 * It then refreshes the list, broadcasts a "Devices.ListChange" event with the current ids to the
 * service and, if present, the WebSocket server, and refreshes the PC/SC reader list. A background
 * thread drains Globals.eventQueue and turns each incoming device event into a JSON-RPC event for
 * the same broadcasts. Start must run before Stop, because Stop interrupts the thread that Start
 * creates.
 */
using System;
using System.Runtime.Versioning;

using Newtonsoft.Json.Linq;

using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using CompanionService.DeviceObjects;
using CompanionService.Common;

namespace CompanionService.Watchers
{
    class DeviceWatcher
    {
        private System.Threading.Timer timer = null;
        /// <summary>
        /// Set when a new hash is first seen; cleared once the change has been broadcast.
        /// </summary>
        private bool deviceListChanged = false;
        private string signature;

		private System.Threading.Thread eventThread;

		private int firstInterval;
        private int nextInterval;

        private Logger logger = null;
        private static int instance = 0;
        /// <summary>
        /// Clamps the intervals to at least 500 ms for the first tick and 1000 ms for later ticks,
        /// so 200/300 becomes 500/1000. The timer is created idle and fires only after Start.
        /// </summary>
        public DeviceWatcher(int firstIntervalMs, int nextIntervalMs)
		{
            logger = new Logger(this, (instance++).ToString());

			if (firstIntervalMs < 500)
                firstIntervalMs = 500;

			firstInterval = firstIntervalMs;

			if (nextIntervalMs < 1000)
                nextIntervalMs = 1000;

			nextInterval = nextIntervalMs;

			timer = new System.Threading.Timer(WatcherProc);
        }

        public void Start()
        {
			eventThread = new System.Threading.Thread(EventProc);
			eventThread.IsBackground = true;
			eventThread.Name = "DeviceWatcher.EventProc";
			eventThread.Start();

			// Takes the baseline hash before the first tick, so devices already present are not
			// reported as a change.
			signature = Globals.Devices.GetDeviceListHash();
			timer.Change(firstInterval, firstInterval);
        }

        public void Stop()
        {
            timer.Change(-1, -1);
			eventThread.Interrupt();
        }

        /// <summary>
        /// Debounces: if the hash goes A→B at one tick and is still B at the next, the broadcast
        /// happens on that second tick. A list that changes at every tick is never announced until
        /// it settles. After the first tick, ticks follow every nextInterval.
        /// </summary>
        private void WatcherProc(object dummy)
        {
            // Stop the timer while the event is being handled
            timer.Change(-1, -1);

            try
            {
                // Detect changes in the list of devices
                string newSignature = Globals.Devices.GetDeviceListHash();
                // A fresh change only records the new hash and arms the flag. Nothing is broadcast
                // yet.
                if (signature != newSignature)
                {
                    signature = newSignature;
                    deviceListChanged = true;
                }

                else if (deviceListChanged)
                {
                    logger.trace("The list of device(s) has changed");

                    // Update the internal list of devices
                    Globals.Devices.UpdateList();

                    // Notify our clients of this change
                    JsonRpcEvent ev = new JsonRpcEvent("Devices.ListChange", new DeviceListEventData(Globals.Devices.GetIds()));
                    Globals.Service.BroadcastEventMessage(ev);
                    if (Globals.WebSocketServer != null)
                        Globals.WebSocketServer.Broadcast(ev);

                    // Reset
                    deviceListChanged = false;

					if (Globals.PcscReaders != null)
						Globals.PcscReaders.UpdateList();
				}
			}
            catch (Exception ex)
            {
                logger.error("Exception {0} in WatcherProc", ex.Message);
            } 

            // Schedule the next watch
            timer.Change(nextInterval, nextInterval);
        }

		private class DeviceListEventData : JsonableObject
		{
			public string[] DeviceIds;

			public DeviceListEventData(string[] DeviceIds)
			{
				if (DeviceIds == null)
					DeviceIds = new string[0];

				this.DeviceIds = DeviceIds;
			}
		}

		/// <summary>
		/// Blocks on Take until an event arrives. A ThreadInterruptedException from Stop's
		/// Interrupt is rethrown past the per-event handler so the outer catch ends the loop. Any
		/// other per-event exception is logged and the loop goes on to the next event.
		/// </summary>
		private void EventProc()
		{
			try
			{
				while (true)
				{
					DirectDevice.IncomingEvent incomingEvent = Globals.eventQueue.Take();

					try
					{

					logger.trace("Incoming event from device {0}, Sequence={1}, CLA={2:X02}, Data={3}",
								incomingEvent.DeviceId,
								incomingEvent.Sequence,
								(byte)incomingEvent.Class,
								BinConvert.ToHex(incomingEvent.Buffer));

					logger.debug("\tCreating the event object");
					DirectDevice.DeviceEvent deviceEvent = DirectDevice.DeviceEvent.Create(incomingEvent);

					if (deviceEvent != null)
					{
						logger.debug("\tCreating the JSON counterpart of the event");
						JsonRpcEvent jsonRpcEvent = JsonRpcDeviceEvent.Create(deviceEvent);
						// Events with no JSON form are dropped here and skip the "Done" trace.
						if (jsonRpcEvent == null)
							continue;

						logger.debug("\tBroadcasting the event to the service's internals");
						Globals.Service.BroadcastEventMessage(jsonRpcEvent);

						if (Globals.WebSocketServer != null)
						{
							logger.debug("\tBroadcasting the event through the WebSocket");
							Globals.WebSocketServer.Broadcast(jsonRpcEvent);
						}
					}
					logger.debug("\tDone with this event");
					}
					catch (System.Threading.ThreadInterruptedException)
					{
						throw;
					}
					catch (Exception e)
					{
						logger.error("Event watcher exception: {0}", e.Message);
					}
				}
			}
			catch (System.Threading.ThreadInterruptedException)
			{
				logger.debug("Event watcher thead interrupted");
			}
			catch (Exception e) 
			{
				logger.error("Event watcher exception: {0}", e.Message);
			}
		}
	}
}
