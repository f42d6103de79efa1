/*
 * Runs a console host for a direct-attached device: startup gets a blocking event queue, a
 * background thread drains it, and main then waits for ENTER. For each event the thread logs the
 * raw bytes and any decoded form, then calls SendOutPdu on the event's device HCE. A Sequence of
 * uint.MaxValue ends the program as a lost device. On ENTER, main interrupts the thread and runs
 * common cleanup. The --no-start and --no-stop options clear flags through the argument-parsing
 * overrides.
 */
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace DrariLioDirectCli
{
    class Program : DrariLioProgram
    {
        public static int Main(string[] args) => new Program()
        {
            ImplementsAuthentication = true
        }.main(args);

        bool doStart = true;
        bool doStop = true;

        /// <summary>
        /// Handed to StartupCommon and consumed only by EventProc, which blocks in Take until an
        /// item arrives.
        /// </summary>
        BlockingCollection<DirectDevice.IncomingEvent> eventQueue;
        Thread eventThread;

        int main(string[] args)
        {
            eventQueue = new BlockingCollection<DirectDevice.IncomingEvent>();

            ExitCode code;
            if (!StartupCommon(out code, args, eventQueue))
                return CleanupCommon(code);

            eventThread = new Thread(EventProc);
            // As a background thread it cannot keep the process alive while it is blocked in Take.
            eventThread.IsBackground = true;
            eventThread.Name = "HCE.EventProc";
            eventThread.Start();

            if (doStart)
            {
                logger.info("Starting the HCE");
            }

            logger.info("Waiting for HCE events, use the ENTER key to exit");
            Console.ReadLine();
            // Interrupt makes the pending Take throw ThreadInterruptedException, which the outer
            // catch in EventProc turns into a debug log and a normal return.
            eventThread.Interrupt();
            return CleanupCommon(ExitCode.Success);
        }

        void WriteEventToConsole(DirectDevice.IncomingEvent directEvent)
        {
            var deviceEvent = DirectDevice.DeviceEvent.Create(directEvent);

            // Create can yield null, and such events are not written.
            if (deviceEvent != null)
                logger.info(deviceEvent.ToString());
        }

        void EventProc()
        {
            try
            {
                while (true)
                {
                    var ev = eventQueue.Take();
                    // Errors from one event are logged and the loop continues; the filter lets an
                    // interrupt escape to the outer catch so the thread can stop.
                    try
                    {
                        logger.trace("Incoming event, Sequence={0}, CLA={1:X02}, Data={2}", ev.Sequence, ev.Class, BinConvert.ToHex(ev.Buffer));

                        WriteEventToConsole(ev);

                        // uint.MaxValue is treated as the device-lost marker: Exit is called and
                        // the loop ends without sending a PDU.
                        if (ev.Sequence == uint.MaxValue)
                        {
                            logger.fatal("Device has been lost");
                            Exit(ExitCode.DeviceRemoved);
                            return;
                        }

                        ev.Device.Hce.SendOutPdu();
                    }
                    catch (Exception e) when (!(e is ThreadInterruptedException))
                    {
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
        /// c is the code from the option tables, either the short letter or a long-only value.
        /// Returning false passes unknown codes back to the caller.
        /// </summary>
        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 0x200:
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
            // --no-start shares code 's' with the short -s. --no-stop uses 0x200, which has no
            // short letter.
            options.Add(new LongOpt("no-start", Argument.No, null, 's'));
            options.Add(new LongOpt("no-stop", Argument.No, null, 0x200));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            optstring += "sp";
        }

        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             __ __ _____ _____ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|  |  |     |   __|");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|     |   --|   __|");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|__|_____|_____|");
            Console.WriteLine("      |_|           |___|                                  ");
        }

        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " [OPTIONS] <ACTION(S)>");
            Console.WriteLine();

            ConsoleTitle("ACTION(S):");
            Console.WriteLine("  --no-start                 Do not send the RDR START command when starting (default is yes)");
            Console.WriteLine("  --no-stop                  Do not send the RDR STOP command when starting (default is yes)");
            Console.WriteLine();
        }
    }
}
