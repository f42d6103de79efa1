/*
 * Runs a console tool that sends start commands to a device, logs each device event until ENTER is
 * pressed, and then sends stop commands. StartupCommon is given a blocking queue, and EventProc
 * drains that queue on a background thread, turning each item into a DeviceEvent and logging it.
 * Flags set during option parsing decide whether the start and stop commands are sent and whether
 * the gap between logged events is timed. With timing on, a gap above two seconds stops the device
 * and ends the process.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;

namespace DrariLioDirectCli
{
    class Program : DrariLioProgram
    {
        /// <summary>
        /// These defaults hold unless OnParseArg clears doStart or doStop, or sets doMonitor.
        /// </summary>
        bool doStart = true;
        bool doStop = true;
        bool doMonitor = false;

        public static int Main(string[] args)
        {
            Program p = new Program();
            p.ImplementsAuthentication = true;
            return p.main(args);
        }

        /// <summary>
        /// The queue is passed to StartupCommon and drained only by EventProc, whose Take blocks
        /// until an item arrives.
        /// </summary>
        BlockingCollection<DirectDevice.IncomingEvent> eventQueue;
        Thread eventThread;

        int main(string[] args)
        {
            eventQueue = new BlockingCollection<DirectDevice.IncomingEvent>();

            ExitCode exitCode;
            // If common startup fails, its exit code goes through CleanupCommon before the event
            // thread exists, so there is nothing to interrupt.
            if (!StartupCommon(out exitCode, args, eventQueue))
                return CleanupCommon(exitCode);

            eventThread = new Thread(EventProc);
            // A background thread cannot keep the process alive if it is still blocked in Take
            // when main returns.
            eventThread.IsBackground = true;
            eventThread.Name = "RDR.EventProc";
            eventThread.Start();

            if (doStart)
            {
                logger.info("Starting the RDR");
                // A failed first exchange is fatal: the event thread is interrupted so its
                // blocking Take ends before cleanup.
                if (!device.Exchange(DirectDevice.CLA.RDR, 0xA3, null))
                {
                    logger.fatal("Failed to Start the RDR");
                    eventThread.Interrupt();
                    return CleanupCommon(ExitCode.DeviceStartFailed);
                }
                // If the second exchange fails, the tool only logs that there is no scan engine
                // and carries on.
                if (!device.Exchange(DirectDevice.CLA.RDR, 0xB3, null))
                    logger.info("No scan engine");
            }

            logger.info("Waiting for RDR events, use the ENTER key to exit");
            // The main thread blocks here while events are handled on the event thread.
            Console.ReadLine();

            if (doStop)
            {
                logger.info("Stopping the RDR");
                if (!device.Exchange(DirectDevice.CLA.RDR, 0xA0, null))
                {
                    logger.fatal("Failed to Stop the RDR");
                    eventThread.Interrupt();
                    return CleanupCommon(ExitCode.DeviceStopFailed);
                }
                if (!device.Exchange(DirectDevice.CLA.RDR, 0xB0, null))
                    logger.info("No scan engine");
            }

            // Interrupting wakes Take with a ThreadInterruptedException, which EventProc catches
            // as a quiet exit.
            eventThread.Interrupt();

            return CleanupCommon(ExitCode.Success);
        }

        void WriteEventToConsole(DirectDevice.IncomingEvent directEvent)
        {
            // Create may return null; such events are neither logged nor timed, so the stopwatch
            // keeps running across them.
            DirectDevice.DeviceEvent evt = DirectDevice.DeviceEvent.Create(directEvent);

            if (evt != null)
            {
                logger.info(evt.ToString());
                if (doMonitor)
                {
                    // The stopwatch measures from the previous logged event, or from thread start
                    // for the first. For example, events at 0 ms and 2500 ms trigger the warning,
                    // the stop, and the exit.
                    stopWatch.Stop();
                    logger.info(string.Format("Elapsed time {0} ms", stopWatch.ElapsedMilliseconds));
                    if (stopWatch.ElapsedMilliseconds > 2000)
                    {
                        logger.warning(string.Format("WARNING! Elapsed time > 2s ({0} ms)", stopWatch.ElapsedMilliseconds));
                        if (doStop)
                        {
                            logger.info("Stopping the RDR");
                            if (!device.Exchange(DirectDevice.CLA.RDR, 0xA0, null))
                            {
                                logger.fatal("Failed to Stop the RDR");
                                if (Thread.CurrentThread != eventThread)
                                    eventThread.Abort();
                                CleanupCommon(ExitCode.DeviceStopFailed);
                            }
                        }
                        // The process exits with code 7 whether or not stop was sent or succeeded.
                        Environment.Exit(7);
                    }
                    // Below the limit, the timer restarts from zero so that the next event
                    // measures only its own gap.
                    stopWatch.Reset();
                    stopWatch.Start();
                }
            }
        }

        /// <summary>
        /// The stopwatch is created in EventProc only when doMonitor is set, and it is read only
        /// under that same flag.
        /// </summary>
        Stopwatch stopWatch;

        void EventProc()
        {
            if (doMonitor)
            {
                stopWatch = new Stopwatch();
                stopWatch.Start();
            }

            try
            {
                DirectDevice.IncomingEvent evt;

                // Every event is logged, including the last one; an event with Sequence equal to
                // uint.MaxValue ends the loop and is treated as loss of the device.
                do
                {
                    evt = eventQueue.Take();

                    logger.trace("Incoming event, Sequence={0}, CLA={1:X02}, Data={2}", evt.Sequence, (byte)evt.Class, BinConvert.ToHex(evt.Buffer));

                    WriteEventToConsole(evt);
                }
                while (evt.Sequence != uint.MaxValue);

                logger.fatal("Device has been lost");
                Exit(ExitCode.DeviceRemoved);
            }
            catch (ThreadInterruptedException)
            {
                logger.debug("Event watcher thead interrupted");
                return;
            }
            catch (Exception e) { logger.error("Event watcher exception: {0}", e.Message); return; }
        }

        /// <summary>
        /// The value 0x200 lies outside the letter codes, so --no-stop has only a long form; any
        /// other code returns false.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 0x200:
                    doStop = false;
                    break;
                case 'm':
                    doMonitor = true;
                    break;
                case 's':
                    doStart = false;
                    break;
                default:
                    return false;
            }
            return true;
        }

        protected override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            // Each long name maps to the code that OnParseArg switches on.
            options.Add(new LongOpt("no-start", Argument.No, null, 's'));
            options.Add(new LongOpt("no-stop", Argument.No, null, 0x200));
            options.Add(new LongOpt("monitor", Argument.No, null, 'm'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // These short option letters are appended to the option string built by the base
            // class.
            optstring += "spm";
        }

        protected override void Banner()
        {
            Console.WriteLine(@" _____         _         _____             _____ ____  _____ ");
            Console.WriteLine(@"|   __|___ ___|_|___ ___|     |___ ___ ___| __  |    \| __  |");
            Console.WriteLine(@"|__   | . |  _| |   | . |   --| . |  _| -_|    -|  |  |    -|");
            Console.WriteLine(@"|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|__|____/|__|__|");
            Console.WriteLine(@"      |_|           |___|                                    ");
        }

        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " [OPTIONS] <ACTION(S)>");
            Console.WriteLine();

            ConsoleTitle("ACTION(S):");
            Console.WriteLine("  --no-start                 Do not send the RDR START command when starting (default is yes)");
            Console.WriteLine("  --no-stop                  Do not send the RDR STOP command when starting (default is yes)");
            Console.WriteLine("  --monitor                  Print time elapsed between 2 events (disabled by default)");
            Console.WriteLine();
        }
    }
}
