/*
 * Drives a card reader over three WinUSB endpoints. Open enumerates and opens the device, picks
 * the bulk-in, bulk-out and interrupt-in pipes by address, and starts one reader thread per
 * in-pipe. It then proves the link with a resync exchange and an interrupt wake-up before it
 * accepts events. Every message is a frame of a first byte, a class byte, a two-byte big-endian
 * length field holding the data length minus one, and then the data; nextBuffer rebuilds whole
 * frames from 64-byte reads for both readers. Exchange writes a request and blocks on the bulk
 * reader's signal, shared through bulkInBuffer and bulkInReceived, and loops while the device asks
 * for more time. The interrupt reader turns frames into queued IncomingEvent items and reports the
 * device as lost on a zero-length read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using System.Threading;

using VeldaNix.LibCs;
using VeldaNix.WinUsb;

namespace VeldaNix.DrariLio.Direct.Usb
{
    public class UsbDirectDevice : DirectDevice, IDisposable
    {
        /// <summary>
        /// Bounds each wake-up exchange, including the one Close sends, so a silent device adds at
        /// most 300 ms to closing.
        /// </summary>
        private const int WakeupTimeoutMs = 300;
        /// <summary>
        /// Open makes up to OpenResyncRetry resync attempts. Each waits up to ResyncTimeoutMs for a
        /// reply and, when the reply is not the expected acknowledgement, up to
        /// ResyncExtensionTimeoutMs more, so a stuck device can hold Open for 3 × (3000 + 2000) =
        /// 15000 ms.
        /// </summary>
        private const int ResyncTimeoutMs = 3000;
        private const int ResyncExtensionTimeoutMs = 2000;
        private const int OpenResyncRetry = 3;

        private string devicePath;
        private WinUsbDevice device;

        /// <summary>
        /// Chosen in Open by endpoint address. Bit 7 of a USB endpoint address marks an IN
        /// endpoint, so 0x84 and 0x86 are inputs and 0x05 is an output.
        /// </summary>
        private WinUsbDevice.UsbEndPoint bulkInPipe;
        private WinUsbDevice.UsbEndPoint bulkOutPipe;
        private WinUsbDevice.UsbEndPoint interruptInPipe;

        /// <summary>
        /// bulkInReady lets Open wait until the reader has flushed the pipe. bulkInReceived is set
        /// by the reader when bulkInBuffer holds a complete frame and reset by each BulkExchange
        /// before it sends.
        /// </summary>
        private ManualResetEvent bulkInReady;
        /// <summary>
        /// Shared between the bulk reader, which appends chunks to it, and BulkExchange, which
        /// takes it and sets it to null so the next frame starts empty.
        /// </summary>
        private byte[] bulkInBuffer;
        private Thread bulkInThread;
        private ManualResetEvent bulkInReceived;

        private ManualResetEvent interruptInReady;
        private byte[] interruptInBuffer;
        private Thread interruptInThread;

        /// <summary>
        /// Written by the calling thread and read by the bulk reader thread, hence volatile; it
        /// only suppresses the reader's hex log.
        /// </summary>
        private volatile bool bulkInQuiet;

        private bool device_is_open;
        /// <summary>
        /// Stays false until Open has finished its wake-up exchange; until then the interrupt
        /// reader drops every chunk it reads.
        /// </summary>
        private bool accept_interrupts;

        /// <summary>
        /// Set by either reader thread on a zero-length read. It ends both read loops and makes
        /// Exchange and Active fail.
        /// </summary>
        private volatile bool device_has_been_lost = false;
        private bool disposed;
        /// <summary>
        /// Cleared by Close so both reader loops stop, and so the interruptions Close causes are
        /// not logged.
        /// </summary>
        private volatile bool threads_running = true;

        /// <summary>
        /// The base class gets devicePath as its identifier when deviceId is null or empty.
        /// eventQueue may be null, in which case interrupt frames are only logged.
        /// </summary>
        public UsbDirectDevice(string devicePath, BlockingCollection<IncomingEvent> eventQueue = null, string deviceId = null) : base((deviceId==null || deviceId.Length==0)?devicePath:deviceId)
        {
            logger.debug("Creating WinUSB device");

            this.devicePath = devicePath;
            this.eventQueue = eventQueue;
            this.deviceId = deviceId;
        }

        /// <summary>
        /// Runs only if Dispose was not called, and passes false, so no Close or device I/O happens
        /// on the finalizer thread.
        /// </summary>
        ~UsbDirectDevice()
        {
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes every call after the first do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                logger.debug("Dispose... ({0})", disposing);

                if (disposing)
                {
                    // Dispose all managed resources.
                    logger.debug("Dispose -> closing...");
                    Close();
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

        /// <summary>
        /// Returns true at once if already open. Every failure after the device lookup calls Close,
        /// which tears down whatever part of the setup had been reached.
        /// </summary>
        public override bool Open()
        {
            if (device_is_open)
            {
                logger.debug("WinUSB device is already open");
                return true;
            }

            logger.debug("Listing WinUSB devices");
            List<string> devicePaths = UsbDirect.EnumDevices();
            // The path must appear in a fresh enumeration, and a null list counts as not found;
            // nothing has been set up yet, so no Close is needed.
            if (devicePaths == null || !devicePaths.Contains(devicePath))
            {
                logger.debug("Device {0} not found", devicePath);
                return false;
            }

            logger.debug("Opening device");
            try
            {
                device = UsbDirect.GetDeviceByPath(devicePath);
                // If the returned device already reports itself open, Open is not called on it
                // again.
                if (!device.IsOpen())
                {
                    logger.debug("Opening the device (type is {0})...", device.GetType().ToString());
                    if (!device.Open())
                    {
                        logger.warning("Failed to open device {0}", devicePath);
                        Close();
                        return false;
                    }
                }

                logger.debug("Device data:");
                logger.debug("\tVID:{0:X04} PID:{1:X04} Version:{2:X04}", device.VID, device.PID, device.Version);
                logger.debug("\tVendorName:{0}", device.VendorName);
                logger.debug("\tProductName:{0}", device.ProductName);
                logger.debug("\tConfigurationName:{0}", device.ConfigurationName);
                logger.debug("\tSerialNumber:{0}", device.SerialNumber);

                logger.debug("\tUSB Version:{0:X04} Class:{1:X02} SubClass:{2:X02} Protocol:{3:X02}", device.UsbVersion, device.Class, device.SubClass, device.Protocol);
                logger.debug("\tUSB Attributes:{0:X02} MaxPower:{1:X02} Packet Size EP0:{2}", device.Attributes, device.MaxPower, device.MaxPacketSizeEndPoint0);

                foreach (WinUsbDevice.UsbInterface intf in device.Interfaces)
                {
                    logger.debug("\t\tFound interface Class:{0:X02} SubClass:{1:X02} Protocol:{2:X02}", intf.Class, intf.SubClass, intf.Protocol);
                    foreach (WinUsbDevice.UsbEndPoint pipe in intf.EndPoints)
                    {
                        logger.debug("\t\tFound endpoint {0:X02} (Type:{1}, Packet Size:{2}, Interval:{3})", pipe.Address, pipe.Type.ToString(), pipe.MaxPacketSize, pipe.Interval);
                        // If several interfaces expose the same address, the last one seen wins;
                        // endpoints at other addresses are ignored.
                        switch (pipe.Address)
                        {
                            case 0x84:
                                bulkInPipe = pipe;
                                break;

                            case 0x05:
                                bulkOutPipe = pipe;
                                break;

                            case 0x86:
                                interruptInPipe = pipe;
                                break;

                            default:
                                break;
                        }
                    }
                }

                // All three pipes must exist and configure before any thread starts.
                if (bulkInPipe == null)
                {
                    logger.warning("Device {0} as no BulkIn endpoint", devicePath);
                    Close();
                    return false;
                }

                if (bulkOutPipe == null)
                {
                    logger.warning("Device {0} as no BulkOut endpoint", devicePath);
                    Close();
                    return false;
                }

                if (interruptInPipe == null)
                {
                    logger.warning("Device {0} as no InterruptInPipe endpoint", devicePath);
                    Close();
                    return false;
                }

                if (!bulkInPipe.Configure())
                {
                    logger.warning("Failed to configure the BulkIn endpoint of Device {0}", devicePath);
                    Close();
                    return false;
                }

                if (!bulkOutPipe.Configure())
                {
                    logger.warning("Failed to configure the BulkOut endpoint of Device {0}", devicePath);
                    Close();
                    return false;
                }

                if (!interruptInPipe.Configure())
                {
                    logger.warning("Failed to configure the InterruptIn endpoint of Device {0}", devicePath);
                    Close();
                    return false;
                }

                // Each reader flushes its pipe before setting its ready event, and Open waits on
                // that event. Stale data from before opening therefore cannot be taken as a reply,
                // and the bulk reader is running before Resync depends on its signal.
                bulkInReady = new ManualResetEvent(false);
                bulkInReceived = new ManualResetEvent(false);
                bulkInThread = new Thread(BulkInProc);
                bulkInThread.IsBackground = true;
                bulkInThread.Name = "UsbDirectDevice.BulkInProc." + devicePath;
                bulkInThread.Start();
                bulkInReady.WaitOne();

                interruptInReady = new ManualResetEvent(false);
                interruptInThread = new Thread(InterruptInProc);
                interruptInThread.IsBackground = true;
                interruptInThread.Name = "UsbDirectDevice.InterruptInProc." + devicePath;
                interruptInThread.Start();
                interruptInReady.WaitOne();
            }
            catch (Exception e)
            {
                logger.warning("Can't attach to device {0}: Exception {1}", devicePath, e.Message);
                Close();
                return false;
            }

            logger.debug("Ping/pong device");
            // The failure branches below clear this flag again before calling Close, so Close
            // skips its wake-up exchange with a device that did not answer.
            device_is_open = true;
            try
            {
                bool success = false;
                // Up to three attempts. An exception ends the loop at once and is handled like a
                // failed resync.
                for (int retry = 0; retry < OpenResyncRetry; retry++)
                {
                    success = Resync();
                    if (success)
                        break;
                }

                if (!success)
                {
                    logger.warning("Device {0} is not responding", devicePath);
                    device_is_open = false;
                    Close();
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.warning("Can't communicate with device {0}: Exception {1}", devicePath, e.Message);
                device_is_open = false;
                Close();
                return false;
            }

            logger.debug("Synchronize the interrupt endpoint");
            // 48 bytes from PRNG.Generate go out in a 54-byte frame (see SendMeAnInterrupt). Any
            // interrupt frame read while accept_interrupts is still false is discarded by the
            // interrupt reader.
            byte[] payload = PRNG.Generate(48);
            if (!SendMeAnInterrupt(payload))
            {
                logger.warning("Can't communicate with device {0}", devicePath);
                // device_is_open is still true here, so Close sends one more wake-up before
                // tearing down.
                Close();
                return false;
            }
            accept_interrupts = true;

            logger.debug("Device is open");
            return true;
        }

        /// <summary>
        /// Handles a partly built state because every resource is checked for null; it is called
        /// from each Open failure path and from Dispose. The flags are cleared first so the reader
        /// loops stop after their current Read returns and do not log the interruption.
        /// </summary>
        public override void Close()
        {
            accept_interrupts = false;
            threads_running = false;

            if (device_is_open)
            {
                // A final wake-up exchange while the bulk reader still runs. The reader can still
                // deliver this one reply because it tests threads_running only after Read returns.
                SendMeAnInterrupt();
                device_is_open = false;
            }

            if (bulkInThread != null)
            {
                if (!device_is_open)
                {
                    logger.debug("Killing the BulkIn thread");
                    bulkInThread.Interrupt();
                }

                logger.debug("Waiting for the BulkIn thread to terminate");
                // Each join is bounded to 500 ms so Close does not hang on a Read that never
                // returns; the thread reference is dropped either way.
                bulkInThread.Join(500);
                logger.debug("The BulkIn thread is terminated");
                bulkInThread = null;
            }

            if (interruptInThread != null)
            {
                logger.debug("Killing the InterruptIn thread");
                interruptInThread.Interrupt();

                logger.debug("Waiting for the InterruptIn thread to terminate");
                interruptInThread.Join(500);
                logger.debug("The InterruptIn thread is terminated");
                interruptInThread = null;
            }

            // Closed only after the bulk reader, which sets this event, has been interrupted and
            // joined.
            if (bulkInReceived != null)
            {
                logger.debug("Destroying the Bulk In IPC event");
                bulkInReceived.Close();
                bulkInReceived = null;
                logger.debug("Done destroying the Bulk In IPC event");
            }

            if (bulkInReady != null)
            {
                bulkInReady.Close();
                bulkInReady = null;
            }

            if (interruptInReady != null)
            {
                interruptInReady.Close();
                interruptInReady = null;
            }

            bulkInPipe = null;
            bulkOutPipe = null;
            interruptInPipe = null;

            // An error while closing the handle is logged and swallowed, so Close always finishes
            // and clears device.
            if (device != null)
            {
                try
                {
                    logger.debug("Closing the WinUsb device");
                    device.Close();
                    logger.debug("The device is now closed");
                }
                catch (Exception e)
                {
                    logger.warning("Failed to close the device: {0}", e.Message);
                }
                device = null;

            }
            logger.debug("Device closed");
        }

        public override void Release()
        {
        }

        /// <summary>
        /// True only while Close has not run, the device is marked open and no reader has seen it
        /// disappear.
        /// </summary>
        public override bool Active()
        {
            return threads_running && device_is_open && !device_has_been_lost;
        }

        /// <summary>
        /// Appends one read to the partial frame and judges completeness from its header: total
        /// size is the 16-bit length field plus 5. Example: header 00 05 00 63 gives 0x63 + 5 = 104
        /// bytes, so a first 64-byte read logs 40 more bytes expected and a following 40-byte read
        /// completes the frame. Fewer than 5 bytes never count as complete, and bytes beyond the
        /// expected size stay in the returned buffer.
        /// </summary>
        private byte[] nextBuffer(string context, byte[] previousBuffer, byte[] receivedBuffer, uint receivedLength, out bool terminated)
        {
            byte[] result;

            // A new array is allocated on every call, so the caller's 64-byte read buffer is never
            // kept.
            if (previousBuffer == null)
            {
                result = new byte[receivedLength];
                Array.Copy(receivedBuffer, result, receivedLength);
            }
            else
            {
                result = new byte[previousBuffer.Length + receivedLength];
                Array.Copy(previousBuffer, 0, result, 0, previousBuffer.Length);
                Array.Copy(receivedBuffer, 0, result, previousBuffer.Length, receivedLength);
            }

            terminated = false;
            if (result.Length >= 5)
            {
                int expectedLength = result[2] * 256 + result[3] + 5;
                if (result.Length >= expectedLength)
                {
                    terminated = true;
                }
                else
                {
                    logger.debug("{0}:expecting {1} more bytes", context, expectedLength - result.Length);

                }
            } else {
                logger.debug("{0}:expecting at least 5 bytes", context);
            }

            return result;
        }

        /// <summary>
        /// Runs on its own thread until Close or device loss. Each completed frame sets
        /// bulkInReceived, but only the consumer clears bulkInBuffer. A chunk read before
        /// BulkExchange takes the buffer is therefore appended to it, and the first frame's header
        /// still marks the buffer complete.
        /// </summary>
        private void BulkInProc()
        {
            logger.debug("BulkIn thead running");
            // Flush before signalling ready so Open never sees data queued before the device was
            // opened.
            bulkInPipe.Flush();
            bulkInReady.Set();
            while (threads_running && !device_has_been_lost)
            {
                byte[] receivedBuffer = new byte[64];
                uint receivedLength;
                try
                {
                    receivedLength = bulkInPipe.Read(receivedBuffer);
                }
                catch (ThreadInterruptedException)
                {
                    if (threads_running)
                    {
                        logger.debug("BulkIn thead interrupted");
                    }
                    break;
                }
                catch (Exception e)
                {
                    if (threads_running)
                    {
                        logger.debug("BulkIn exception: {0}", e.Message);
                    }
                    break;
                }

                // A zero-length read is the only unplug signal here. The flag also stops the
                // interrupt reader after its next read returns.
                if (receivedLength == 0)
                {
                    logger.debug("BulkIn error (device lost)");
                    device_has_been_lost = true;
                    break;
                }

                bool terminated;
                bulkInBuffer = nextBuffer("BulkIn", bulkInBuffer, receivedBuffer, receivedLength, out terminated);
                if (terminated)
                {
                    if (!bulkInQuiet)
                    {
                        logger.debug("BulkIn>{0}", BinConvert.ToHex(bulkInBuffer));
                    }

                    bulkInReceived.Set();
                }
            }
            bulkInBuffer = null;
            logger.debug("BulkIn thead has exited");
        }

        /// <summary>
        /// Runs on its own thread like the bulk reader, but turns complete frames into
        /// IncomingEvent items. After its loop ends it is the one place that announces device loss,
        /// by callback and by a marker event.
        /// </summary>
        private void InterruptInProc()
        {
            uint eventCounter = 0;
            // handshakingOk turns true at the first complete frame. Before that, an incomplete
            // chunk is dropped rather than kept, so reading realigns on a frame start.
            bool handshakingOk = false;

            logger.debug("InterruptIn thead running");
            interruptInPipe.Flush();
            interruptInReady.Set();
            while (threads_running && !device_has_been_lost)
            {
                byte[] receivedBuffer = new byte[64];
                uint receivedLength;
                try
                {
                    receivedLength = interruptInPipe.Read(receivedBuffer);
                }
                catch (ThreadInterruptedException)
                {
                    if (threads_running)
                    {
                        logger.debug("InterruptIn thead interrupted");
                    }
                    break;
                }
                catch (Exception e)
                {
                    if (threads_running)
                    {
                        logger.debug("InterruptIn exception: {0}", e.Message);
                    }
                    break;
                }

                if (receivedLength == 0)
                {
                    logger.debug("InterruptIn error (device lost)");
                    device_has_been_lost = true;
                    break;
                }

                // Before Open enables interrupts, every chunk is dropped and any partial frame is
                // discarded.
                if (!accept_interrupts)
                {
                    logger.debug("InterruptIn>{0} (ignore -- interrupts not enabled yet)", BinConvert.ToHex(receivedBuffer, receivedLength));
                    interruptInBuffer = null;
                    continue;
                }

                bool terminated;
                interruptInBuffer = nextBuffer("InterruptIn", interruptInBuffer, receivedBuffer, receivedLength, out terminated);
                if (terminated)
                {
                    handshakingOk = true;

                    logger.debug("InterruptIn>{0}", BinConvert.ToHex(interruptInBuffer));

                    // The sequence follows the low four bits of byte 0. The first complete frame
                    // seeds the counter with them and each later frame increments it; a seed of
                    // zero leaves it unseeded, so the next frame seeds it again.
                    byte c = (byte)(interruptInBuffer[0] & 0x0F);

                    if (eventCounter == 0)
                    {
                        eventCounter = c;
                    }
                    else
                    {
                        eventCounter++;
                        if ((eventCounter & 0x0F) != c)
                        {
                            eventCounter += 15;
                            eventCounter &= 0xFFFFFFF0;
                            eventCounter |= c;
                        }
                    }

                    if (eventQueue != null)
                    {
                        logger.debug("Creating Interrupt event");
                        IncomingEvent ie = new IncomingEvent();
                        ie.Device = this;
                        ie.DeviceId = deviceId;
                        ie.Sequence = eventCounter;
                        // Byte 1 becomes the event class, and Buffer is copied from the frame
                        // starting after its four header bytes.
                        ie.Class = (CLA)interruptInBuffer[1];
                        ie.Buffer = BinUtils.Copy(interruptInBuffer, 4, 0);
                        logger.debug("Enqueuing the event");
                        // Add blocks if the queue is bounded and full, which stalls reading of
                        // further interrupts until space frees.
                        eventQueue.Add(ie);
                        logger.debug("Done enqueue the event");
                    }
                    else
                    {
                        logger.debug("InterruptIn lost (no queue)");
                    }

                    // Reset so the next chunk starts a new frame.
                    interruptInBuffer = null;
                }
                else if (!handshakingOk)
                {
                    logger.debug("InterruptIn>{0} (ignore -- handshaking not OK)", BinConvert.ToHex(receivedBuffer, receivedLength));
                    interruptInBuffer = null;
                }
            }

            // Runs only on unplug, not on a normal Close, and the callback runs on this reader
            // thread.
            if (device_has_been_lost)
            {
                if (onDeviceLost != null)
                {
                    logger.debug("InterruptIn thead: invoke device lost callback");
                    onDeviceLost(this);
                }

                if (eventQueue != null)
                {
                    logger.debug("InterruptIn thead: publish device removed event");
                    IncomingEvent ie = new IncomingEvent();
                    ie.Device = this;
                    ie.DeviceId = deviceId;
                    // Sequence 0xFFFFFFFF with class Protocol and a null Buffer marks this as the
                    // removal event.
                    ie.Sequence = 0xFFFFFFFF;
                    ie.Class = CLA.Protocol;
                    ie.Buffer = null;
                    eventQueue.Add(ie);
                }
            }

            interruptInBuffer = null;
            logger.debug("InterruptIn thead has exited");
        }

        /// <summary>
        /// A short write or an exception counts as failure; a partial write is not retried.
        /// </summary>
        private bool BulkOutSend(byte[] buffer, bool quiet)
        {
            try
            {
                uint written = bulkOutPipe.Write(buffer);
                if (written != buffer.Length)
                {
                    logger.warning("BulkOut, written {0} instead of {1}", written, buffer.Length);
                    return false;
                }
            } catch (Exception e)
            {
                logger.warning("BulkOut Exception {0}", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends an optional request, waits for the bulk reader to signal a complete frame, then
        /// takes ownership of bulkInBuffer. A null send_buffer only waits, which Exchange uses
        /// after a time extension. Every exit restores bulkInQuiet to false.
        /// </summary>
        private byte[] BulkExchange(byte[] send_buffer, uint timeout_ms, bool quiet)
        {
            bulkInQuiet = quiet;
            // Reset before writing so a completion left over from an earlier frame cannot satisfy
            // this wait; resetting after the write could miss a fast reply.
            bulkInReceived.Reset();

            if (send_buffer != null)
            {
                logger.debug("Sending command for answer");
                if (!BulkOutSend(send_buffer, quiet))
                {
                    logger.warning("Bulk !SEND");
                    bulkInQuiet = false;
                    SetLastDeviceError(DeviceError.CommunicationError);
                    return null;
                }
            }

            logger.debug("Waiting for answer");
            // WaitOne(0) only polls, so a timeout of zero is traced as no response rather than
            // warned.
            if (!bulkInReceived.WaitOne((int)timeout_ms))
            {
                if (timeout_ms > 0)
                {
                    logger.warning("BulkOut->In TIMEOUT (after {0}ms)", timeout_ms);
                } else {
                    logger.trace("No response from the device");
                }

                SetLastDeviceError(DeviceError.CommunicationError);
                bulkInQuiet = false;
                return null;
            }
            // Nulling the shared buffer makes the reader start the next frame in a new array.
            byte[] result = bulkInBuffer;
            bulkInBuffer = null;
            bulkInQuiet = false;
            return result;
        }

        /// <summary>
        /// Sends five zero bytes, a class-0 frame whose one data byte is 0x00. It accepts a reply
        /// whose last five bytes are 80 00 00 00 followed by FA or 00, checking the tail because
        /// the buffer may hold more than one frame. Any other reply gets a second chance: if one
        /// more frame arrives within ResyncExtensionTimeoutMs, resync succeeds without that frame
        /// being examined.
        /// </summary>
        private bool Resync()
        {
            byte[] buffer = new byte[5];

            logger.trace("RESYNC < " + BinConvert.ToHex(buffer));
            byte[] resp = BulkExchange(buffer, ResyncTimeoutMs, false);
            if (resp == null) 
            {
                logger.trace("RESYNC failed");
                return false;
            }

            logger.trace("RESYNC > " + BinConvert.ToHex(resp));

            if (resp.Length >= 5)
            {
                int pos = resp.Length - 5;
                if (resp[pos] == 0x80 && resp[pos+1] == 0 && resp[pos+2] == 0 && resp[pos+3] == 0)
                {
                    if (resp[pos+4] == 0xFA || resp[pos+4] == 0x00) {
                        return true;
                    }
                }
            }

            bulkInReceived.Reset();
            if (!bulkInReceived.WaitOne(ResyncExtensionTimeoutMs))
            {
                return false;
            }

            resp = bulkInBuffer;
            bulkInBuffer = null;
            return true;
        }

        /// <summary>
        /// Sends frame 00 00 00 00 01, class 0 with the single data byte 0x01. Success needs only
        /// some reply within 300 ms; the reply's content is not checked.
        /// </summary>
        private bool SendMeAnInterrupt()
        {
            byte[] buffer = new byte[5];
            buffer[4] = 0x01;

            logger.trace("WAKEMEUP < " + BinConvert.ToHex(buffer));
            byte[] resp = BulkExchange(buffer, WakeupTimeoutMs, false);

            if (resp == null)
                return false;

            logger.trace("WAKEMEUP > " + BinConvert.ToHex(resp));
            return true;
        }

        /// <summary>
        /// Same command with a payload appended. Byte 3 holds 1 + payload length, so the data is
        /// 0x01, 0x00 and the payload; for 48 payload bytes the length field is 49, the data is 50
        /// bytes and the frame 54 bytes. Byte 2 stays zero, so the payload must be at most 254
        /// bytes for the length to fit in byte 3.
        /// </summary>
        private bool SendMeAnInterrupt(byte[] payload)
        {
            byte[] in_buffer = new byte[6 + payload.Length];
            in_buffer[3] = (byte)(1 + payload.Length);
            in_buffer[4] = 0x01;
            Array.Copy(payload, 0, in_buffer, 6, payload.Length);

            logger.trace("WAKEMEUP < " + BinConvert.ToHex(in_buffer));
            byte[] out_buffer = BulkExchange(in_buffer, WakeupTimeoutMs, false);

            if (out_buffer == null)
                return false;

            logger.trace("WAKEMEUP > " + BinConvert.ToHex(out_buffer));
            return true;
        }

        /// <summary>
        /// Wraps send in a frame of 00, cla, the data length minus one as two bytes, and the data,
        /// then returns the reply's data in recv. Example: cla 0x02 with send 10 AA BB gives 00 02
        /// 00 02 10 AA BB. A reply of class 0, length 0 and the single byte F0 asks for more time.
        /// The loop then waits again with the same timeout without resending, as often as the
        /// device asks.
        /// </summary>
        public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
        {
            bool isRecvExtension = false;
            bool hideExchanges = false;
            uint actualDeviceTimeout = DefaultDeviceTimeout;

            if (options != null)
            {
                hideExchanges = options.HideExchanges;
                // When options are supplied, their TimeoutMs replaces DefaultDeviceTimeout, even
                // if it is zero.
                actualDeviceTimeout = options.TimeoutMs;
            }

            while (true)
            {
                recv = null;

                // Checked on each pass of the loop, including passes after a time extension.
                if (!device_is_open || device_has_been_lost)
                {
                    logger.trace("Device has been closed or lost");
                    SetLastDeviceError(DeviceError.NotOpen);
                    return false;
                }

                int dataLength = 0;
                if (send != null)
                    dataLength = send.Length;

                byte[] in_buffer = new byte[4 + dataLength];

                in_buffer[0] = 0x00;
                in_buffer[1] = cla;
                in_buffer[2] = 0x00;
                in_buffer[3] = 0x00;
                if (dataLength > 0)
                {
                    in_buffer[2] = (byte)((dataLength - 1) / 256);
                    in_buffer[3] = (byte)((dataLength - 1) % 256);
                    for (int i = 0; i < send.Length; i++)
                    {
                        in_buffer[4 + i] = send[i];
                    }
                }

                if (!hideExchanges)
                {
                    logger.debug("<" + BinConvert.ToHex(in_buffer));
                }

                byte[] out_buffer;
                // After a time extension nothing is written, so BeforeExchange is given zero bytes
                // and BulkExchange only waits.
                if (isRecvExtension)
                {
                    BeforeExchange(0);
                    out_buffer = BulkExchange(null, actualDeviceTimeout, hideExchanges);
                    if (out_buffer == null)
                    {
                        logger.warning("No response");
                        return false;
                    }

                    AfterExchange(out_buffer.Length);
                }
                else
                {
                    BeforeExchange(in_buffer.Length);
                    out_buffer = BulkExchange(in_buffer, actualDeviceTimeout, hideExchanges);
                    if (out_buffer == null)
                    {
                        logger.warning("No response");
                        return false;
                    }

                    AfterExchange(out_buffer.Length);
                }

                if (!hideExchanges)
                {
                    logger.debug(">" + BinConvert.ToHex(out_buffer));
                }

                // At least the four header bytes and one data byte are required.
                if (out_buffer.Length < 5)
                {
                    logger.warning("Response too short");
                    SetLastDeviceError(DeviceError.ProtocolViolation);
                    return false;
                }
                if (!isRecvExtension && (0x80 != (out_buffer[0] & 0x80)))
                {
                    logger.warning("Wrong PCB");
                    SetLastDeviceError(DeviceError.ProtocolViolation);
                    return false;
                }

                // Example: length field 00 02 gives recvLength 3, so the reply must total 7 bytes.
                // A longer reply is a protocol violation and a shorter one is reported as
                // truncated.
                int recvLength = out_buffer[2] * 256 + out_buffer[3] + 1;
                if (out_buffer.Length != 4 + recvLength)
                {
                    if (out_buffer.Length > 4 + recvLength)
                    {
                        logger.warning("LENgth error (too long)");
                        SetLastDeviceError(DeviceError.ProtocolViolation);
                        return false;
                    }

                    if (out_buffer.Length < 4 + recvLength)
                    {
                        logger.warning("LENgth error (too short)");
                        SetLastDeviceError(DeviceError.ResponseTruncated);
                        return false;
                    }
                }

                recv = BinUtils.Copy(out_buffer, 4, recvLength);

                // The extension message still fills recv, but recv is reset to null at the top of
                // the next pass.
                if (out_buffer[1] == 0 && out_buffer[2] == 0 && out_buffer[3] == 0 && out_buffer[4] == 0xF0)
                {
                    logger.trace("Time extension");
                    isRecvExtension = true;
                    continue;
                }

                // The reply class must echo the request's class, except for the answer after a
                // time extension, which is accepted with any class.
                if (out_buffer[1] != in_buffer[1] && !isRecvExtension)
                {
                    logger.warning("Wrong CLAss");
                    SetLastDeviceError(DeviceError.WrongResponseClass);
                    return false;
                }

                SetLastDeviceError(DeviceError.Success);
                return true;
            }
        }

        /// <summary>
        /// Puts cmd before send_data and splits the reply into a status byte and the remaining
        /// data. Exchange succeeds only with at least one data byte (length field + 1), so
        /// out_buffer[0] always exists. Example: reply data 90 01 02 gives sta 0x90 and recv_data
        /// 01 02; on failure sta is 0 and recv_data is null.
        /// </summary>
        public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] recv_data, ExchangeOptions options)
        {
            byte[] in_buffer;
            if (send_data != null)
            {
                in_buffer = new byte[1 + send_data.Length];
                in_buffer[0] = cmd;
                Array.Copy(send_data, 0, in_buffer, 1, send_data.Length);
            }
            else
            {
                in_buffer = new byte[1];
                in_buffer[0] = cmd;
            }

            byte[] out_buffer;
            if (!Exchange(cla, in_buffer, out out_buffer, options))
            {
                sta = 0;
                recv_data = null;
                return false;
            }

            sta = out_buffer[0];
            // The status is recorded on every successful exchange, whatever its value.
            SetLastDeviceStatus(sta);

            recv_data = new byte[out_buffer.Length - 1];
            Array.Copy(out_buffer, 1, recv_data, 0, recv_data.Length);

            return true;
        }
    }
}
