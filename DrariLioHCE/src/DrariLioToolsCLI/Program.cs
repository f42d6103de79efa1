/*
 * A console tool that runs the shared startup for secure tools, then starts a background thread
 * that drains device events from a queue while the main thread waits for ENTER. The event queue is
 * created first and handed to StartupCommon, and EventProc is its consumer. For each event,
 * EventProc logs it and then calls SendOutPdu on the originating device's Hce. A sequence of
 * UInt32.MaxValue ends the tool with a disconnect exit code. Pressing ENTER interrupts the watcher
 * before CleanupCommon runs.
 */
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace DrariLioToolsCLI
{
    class Program : DrariLioToolCLI
    {
        bool doStart = true;
        bool doStop = true;

        /// <summary>
        /// Shared between StartupCommon, which receives it at startup, and EventProc, which takes
        /// items from it on its own thread.
        /// </summary>
        private BlockingCollection<DirectDevice.IncomingEvent> eventQueue;
        private Thread eventThread;

        public static int Main(string[] args)
        {
            Program app = new Program();
            app.ImplementsAuthentication = true; // We do support SCP* operations
            return app.main(args);
        }

        private int main(string[] args)
        {
            eventQueue = new BlockingCollection<DirectDevice.IncomingEvent>();

            // Perform command-line parsing, common to every secure CLI tool
            ExitCode ret = default(ExitCode);
            // On a false return, the ExitCode that StartupCommon wrote into ret is passed to
            // cleanup, and no watcher thread has been started yet.
            if (!StartupCommon(ref ret, args, eventQueue))
                return CleanupCommon(ret);

            // Launch the event-watcher thread
            eventThread = new Thread(EventProc);
            // As a background thread it cannot keep the process running once main returns.
            eventThread.IsBackground = true;
            eventThread.Name = "HCE.EventProc";
            eventThread.Start();

            // Start the HCE
            if (doStart)
            {
                logger.info("Starting the HCE");
            }

            logger.info("Waiting for HCE events, use the ENTER key to exit");
            Console.ReadLine();

            // Interrupt raises ThreadInterruptedException in the watcher, which its dedicated catch handles;
            // being a background thread, it would not keep the process alive anyway.
            eventThread.Interrupt();

            return CleanupCommon(0);
        }

        /// <summary>
        /// DeviceEvent.Create can yield null, in which case the raw trace line in EventProc is the
        /// only output for that event.
        /// </summary>
        private void WriteEventToConsole(DirectDevice.IncomingEvent directEvent)
        {
            DirectDevice.DeviceEvent evt = DirectDevice.DeviceEvent.Create(directEvent);
            if (evt != null)
                logger.info(evt.ToString());
        }

        private void EventProc()
        {
            try
            {
                while (true)
                {
                    // Take blocks until an event arrives, so an Interrupt that lands while waiting
                    // surfaces here as ThreadInterruptedException.
                    DirectDevice.IncomingEvent directEvent = eventQueue.Take();
                    try
                    {
                        logger.trace("Incoming event, Sequence={0}, CLA={1:X02}, Data={2}", directEvent.Sequence, directEvent.Class, BinConvert.ToHex(directEvent.Buffer));

                        WriteEventToConsole(directEvent);

                        // UInt32.MaxValue in Sequence marks a lost device: the thread calls Exit
                        // and returns without sending a PDU, ending the loop.
                        if (directEvent.Sequence == UInt32.MaxValue)
                        {
                            logger.fatal("Device has been lost");
                            Exit(ExitCode.PcscDisconnected);
                            return;
                        }

                        // Runs after the event is logged, and only for events that are not the
                        // lost-device marker.
                        directEvent.Device.Hce.SendOutPdu();
                    }
                    catch (Exception e) when (!(e is ThreadInterruptedException))
                    {
                        // A failure on one event is logged and the loop moves on, while the filter
                        // lets an interruption reach the outer handler and stop the thread.
                        logger.error("Event watcher exception: {0}", e.Message);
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
        /// Returns false for any option character other than 's' or 'p', reporting that it did not
        /// handle that option.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'p':
                    doStop = false;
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
            // Each long option reuses the short option's character, so --no-start and -s arrive at
            // OnParseArg as the same case.
            options.Add(new LongOpt("no-start", Argument.No, null, 's'));
            options.Add(new LongOpt("no-stop", Argument.No, null, 'p'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // Neither letter is followed by a colon, so in the getopt convention both are flags
            // that take no argument.
            optstring += "sp";
        }

        protected override void Banner()
        {
            Console.WriteLine(@" _____         _         _____             __ __ _____ _____ ");
            Console.WriteLine(@"|   __|___ ___|_|___ ___|     |___ ___ ___|  |  |     |   __|");
            Console.WriteLine(@"|__   | . |  _| |   | . |   --| . |  _| -_|     |   --|   __|");
            Console.WriteLine(@"|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|__|_____|_____|");
            Console.WriteLine(@"      |_|           |___|                                  ");
        }
        protected override void Usage()
        {
            Console.WriteLine("  {0} [OPTIONS] <ACTION(S)>", AppInfo.Name);
            Console.WriteLine();
            ConsoleTitle("ACTION(S):");
            Console.WriteLine("  --no-start                 Do not send the RDR START command when starting (default is yes)");
            Console.WriteLine("  --no-stop                  Do not send the RDR STOP command when starting (default is yes)");
            Console.WriteLine();
        }
    }
}
