/*
 * Console tool that watches a device for incoming events until ENTER is pressed. StartupCommon
 * receives the event queue, and EventProc drains that queue on a background thread, tracing each
 * event and logging those that decode as device events. The main thread may send vendor start
 * commands before waiting and vendor stop commands afterwards, then interrupts EventProc and
 * returns through CleanupCommon. The option hooks let the command line skip the start or stop
 * commands and turn on monitoring, where a shared stopwatch times the gap between decoded events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.CliTools;

namespace DrariLioToolsCLI
{
    /// <summary>
    /// device, logger and the StartupCommon, CleanupCommon and Exit helpers are inherited, and the
    /// option hooks below are overrides.
    /// </summary>
    class Program : DrariLioToolCLI
    {
        /// <summary>
        /// When set, EventProc creates stopWatch, and WriteEventToConsole then reads and restarts
        /// it on each decoded event.
        /// </summary>
        bool doMonitor;
        /// <summary>
        /// True by default and cleared by the 's' option; doStop works the same way with 'p'.
        /// </summary>
        bool doStart = true;
        bool doStop = true;
        /// <summary>
        /// Passed to StartupCommon to be filled with events, and read only by EventProc.
        /// </summary>
        BlockingCollection<DirectDevice.IncomingEvent> eventQueue;
		Thread eventThread;
		System.Diagnostics.Stopwatch stopWatch;

        public static int Main(string[] args)
        {
            Program app = new Program();
			app.ImplementsAuthentication = true;
            return app.main(args);
        }

        int main(string[] args)
		{
			// The queue has to exist before StartupCommon, because StartupCommon takes it as an
			// argument.
			eventQueue = new BlockingCollection<DirectDevice.IncomingEvent>();

			ExitCode ret;
			if (!StartupCommon(out ret, args, eventQueue))
				return CleanupCommon(ret);



			// Start a thread for event monitoring
			eventThread = new Thread(new ThreadStart(EventProc));
			// A background thread does not keep the process alive if it is still blocked when main
			// returns.
			eventThread.IsBackground = true;
			eventThread.Name = "RDR.EventProc";

			eventThread.Start();

			// Start the RDR incoming Data flow if needed (command RDR-START)
			if (doStart)
			{
				logger.info("Starting the RDR");
				// Only this first command is required; if the second one fails, the code just logs
				// that and carries on.
				if (!device.Exchange(DirectDevice.CLA.VENDOR, 0xA3))
				{
					logger.fatal("Failed to Start the RDR");
					eventThread.Interrupt();
					return CleanupCommon(ExitCode.DevCmdFailed);
				}
				if (!device.Exchange(DirectDevice.CLA.VENDOR, 0xB3))
				{
					logger.info("No scan engine");
				}
			}

			logger.info("Waiting for RDR events, use the ENTER key to exit");
			// Wait for the ENTER key
			Console.ReadLine();

			// Stop the RDR incoming Data flow if needed (command RDR-STOP)
			if (doStop)
			{
				logger.info("Stopping the RDR");
				if (!device.Exchange(DirectDevice.CLA.VENDOR, 0xA0))
				{
					logger.fatal("Failed to Stop the RDR");
					eventThread.Interrupt();
					return CleanupCommon(ExitCode.DevCmdFailed);
				}
				if (!device.Exchange(DirectDevice.CLA.VENDOR, 0xB0))
				{
					logger.info("No scan engine");
				}
			}
			// If EventProc is blocked in Take, the interrupt makes Take throw
			// ThreadInterruptedException, which ends the loop.
			eventThread.Interrupt();
            return CleanupCommon(ExitCode.Success);
        }

        void WriteEventToConsole(DirectDevice.IncomingEvent directEvent)
        {
            // Create can return null, and such events show up only in EventProc's trace line.
            DirectDevice.DeviceEvent dEvent = DirectDevice.DeviceEvent.Create(directEvent);
            if (dEvent != null)
            {
				logger.info(dEvent.ToString());
				if (doMonitor)
				{
					// The stopwatch measures time since the last decoded event, or since the
					// thread started for the first one. For example, a gap of 2500 ms passes the
					// 2000 ms limit and leads to the stop-and-exit path.
					stopWatch.Stop();
					logger.info(string.Format("Elapsed time {0} ms", stopWatch.ElapsedMilliseconds));
					if(stopWatch.ElapsedMilliseconds > 2000)
					{
						logger.warning(string.Format("WARNING! Elapsed time > 2s ({0} ms)", stopWatch.ElapsedMilliseconds));
						if (doStop)
						{
							logger.info("Stopping the RDR");
							if (!device.Exchange(DirectDevice.CLA.VENDOR, 0xA0))
							{
								logger.fatal("Failed to Stop the RDR");
								// The only caller shown is EventProc, so this is usually the event
								// thread itself, and then Abort is skipped.
								if (Thread.CurrentThread != eventThread)
									eventThread.Abort();
								CleanupCommon(ExitCode.DevCmdFailed);
							}
						}
						// Reached when the stop succeeded or was skipped; a failed stop has already
						// exited through CleanupCommon with DevCmdFailed.
						Environment.Exit((int)ExitCode.DeviceErrorDoHardReset);
					}
					// Reset followed by Start makes the next interval count from this event.
					stopWatch.Reset();
					stopWatch.Start();
				}
			}
        }

        void EventProc()
        {
			if(doMonitor)
			{
				stopWatch = new System.Diagnostics.Stopwatch();
				stopWatch.Start();
			}

			try 
            {
                while (true)
                {
                    // Wait for the next incoming event
                    DirectDevice.IncomingEvent directEvent = eventQueue.Take();
					// Log it
					logger.trace("Incoming event, Sequence={0}, CLA={1:X02}, Data={2}", directEvent.Sequence, (byte)directEvent.Class, BinConvert.ToHex(directEvent.Buffer));
					// Try to convert it as a Device Event (may return null)
					WriteEventToConsole(directEvent);

					// A sequence of uint.MaxValue is treated as the device being lost. The event
					// has already gone through WriteEventToConsole by this point.
					if (directEvent.Sequence == uint.MaxValue)
                    {
                        logger.fatal("Device has been lost");
                        Exit(ExitCode.AppErrorLostEvent);
                        break;
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                logger.debug("Event watcher thead interrupted");
            }
            catch (Exception e)
            {
                logger.error("Event watcher exception: {0}", e.Message);
            }
        }
		
		/// <summary>
		/// Returns true for the three added flags and false for any other character, leaving that
		/// character unhandled here.
		/// </summary>
		protected override bool OnParseArg(int c, string arg)
		{
			switch(c)
			{
				case 's':
					doStart = false;
					break;
				case 'p':
					doStop = false;
					break;
				case 'm':
					doMonitor = true;
					break;
				default:
					return false;
			}

			return true;
		}

		protected override void OverrideArgsOptions(ref List<LongOpt> options)
		{
			options.Add(new LongOpt("no-start", Argument.No, null, 's'));
			options.Add(new LongOpt("no-stop", Argument.No, null, 'p'));
			options.Add(new LongOpt("monitor", Argument.No, null, 'm'));
		}

		/// <summary>
		/// Each added letter must match the short character of one LongOpt above.
		/// </summary>
		protected override void OverrideArgsString(ref string optstring)
		{
			optstring = optstring + "spm";
		}

		protected override void Banner()
		{
			System.Console.WriteLine(" _____         _         _____             _____ ____  _____ ");
			System.Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___| __  |    \\| __  |");
			System.Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|    -|  |  |    -|");
			System.Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|__|____/|__|__|");
			System.Console.WriteLine("      |_|           |___|                                    ");
		}

		protected override void Usage()
		{
			System.Console.WriteLine("  " + AppInfo.Name + " [OPTIONS] <ACTION(S)>");
			System.Console.WriteLine();
			ConsoleTitle("ACTION(S):");
			System.Console.WriteLine("  --no-start                 Do not send the RDR START command when starting (default is yes)");
			System.Console.WriteLine("  --no-stop                  Do not send the RDR STOP command when starting (default is yes)");
			System.Console.WriteLine("  --monitor                  Print time elapsed between 2 events (disabled by default)");
			System.Console.WriteLine();
		}
	}
}
