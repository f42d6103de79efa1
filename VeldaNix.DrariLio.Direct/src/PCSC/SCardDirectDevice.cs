/*
 * Wraps one PC/SC reader, or the first usable reader in a list, as a Direct device. Commands go
 * either through an SCardChannel control call on a direct connection or, in transmit mode, inside
 * an APDU sent to a card held exclusively. Callers construct it, call Open (or let Probe open it),
 * then call the Exchange overloads, which all go through DoControl and share the single channel
 * field. Close, Release and Dispose drop that channel. The static helpers split reader names into
 * vendor, product, slot and index parts and list the accepted readers as "pcsc:" device names.
 */
using System;
using System.Collections.Generic;

using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.ReaderHelpers;

using VeldaNix.DrariLio.Config;

namespace VeldaNix.DrariLio.Direct.PCSC
{
    public class SCardDirectDevice : DirectDevice, IDisposable
    {
        /// <summary>
        /// When non-null, Open walks this list in order and keeps the first reader that connects;
        /// when null, Open uses readerName alone.
        /// </summary>
        private string[] readerNames = null;
        /// <summary>
        /// Set by the single-name constructor, or by Open to whichever list entry succeeded. With
        /// the list constructor it stays null until Open succeeds.
        /// </summary>
        private string readerName;
        /// <summary>
        /// The only connection; every exchange, probe and close goes through it, and it is null
        /// whenever no reader is open.
        /// </summary>
        private SCardChannel channel;

        /// <summary>
        /// Chooses the path for every command: false sends it as a control call on a direct
        /// connection, true wraps it in an APDU transmitted to a card (see TransmitControl).
        /// </summary>
        private bool useTransmitNotControl;
        /// <summary>
        /// Cached from PcscBridge; the list constructor never sets it, so it reads false until
        /// Probe runs.
        /// </summary>
        private bool isBridgeReader;

        #region Construction / Destruction

        public SCardDirectDevice(string readerName) : this(readerName, false)
        {
        }

        /// <summary>
        /// Only records the settings and checks for a bridge reader; no PC/SC connection is made
        /// until Open.
        /// </summary>
        public SCardDirectDevice(string readerName, bool useTransmitNotControl) : base(readerName)
        {
            if (SCardDirectDevice.UseLogger)
                SCARD.UseLogger = true;

            logger.debug("Accessing PC/SC reader {0} as a Direct device", readerName);

            this.readerName = readerName;
            this.useTransmitNotControl = useTransmitNotControl;
            if (useTransmitNotControl)
                logger.debug("\t(transmit, not control)");

            isBridgeReader = PcscBridge.IsBridgeReader(readerName);
        }

        public SCardDirectDevice(string[] readerNames) : this(readerNames, false)
        {
        }

        /// <summary>
        /// The base class receives the names joined with ";" as its single name, e.g. {"A","B"}
        /// becomes "A;B".
        /// </summary>
        public SCardDirectDevice(string[] readerNames, bool useTransmitNotControl) : base(string.Join(";",readerNames))
        {
            if (SCardDirectDevice.UseLogger)
                SCARD.UseLogger = true;

            logger.debug("Accessing PC/SC reader(s) {0} as a Direct device", string.Join(";", readerNames));

            this.readerNames = readerNames;
            this.useTransmitNotControl = useTransmitNotControl;
            if (useTransmitNotControl)
                logger.debug("\t(transmit, not control)");
        }

        ~SCardDirectDevice()
        {
            Dispose(false);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// The disposedValue flag makes repeated calls harmless: only the first one disconnects
        /// (leaving the card as it is) and disposes the channel. The disposing flag does not change
        /// what is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                logger.debug("PC/SC Direct device dispose...");
                if (channel != null)
                {
                    if (channel.Connected)
                        channel.DisconnectLeave();
                    channel.Dispose();
                    channel = null;
                }

                this.disposedValue = true;
            }
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #endregion Destruction

        /// <summary>
        /// A channel that is still connected is disconnected first, so calling Open twice
        /// reconnects instead of stacking channels. In transmit mode a reader is accepted only when
        /// a card is present, not held by another application, and connects exclusively. In control
        /// mode a direct connection is enough and no card is needed. Returns false with channel
        /// left null when no reader could be opened.
        /// </summary>
        public override bool Open()
        {
            logger.debug("Opening PC/SC Reader as a Direct device");

            if ((channel != null) && channel.Connected)
                channel.DisconnectLeave();

            if (channel != null)
                channel.Dispose();
            channel = null;

            if (readerNames != null)
            {
                // Readers are tried in list order, and the loop breaks at the first success; a
                // reader that fails leaves channel null so the next one is tried.
                foreach (string n in readerNames)
                {
                    logger.debug("Trying to open PC/SC Direct device over reader {0}", n);
                    channel = new SCardChannel(n);
                    if (useTransmitNotControl)
                    {
                        if (!channel.CardPresent)
                        {
                            logger.debug("No card in the reader...");
                            channel.Dispose();
                            channel = null;
                        }
                        else if (!channel.CardAvailable)
                        {
                            logger.debug("The card in the reader is already in use by another application...");
                            channel.Dispose();
                            channel = null;
                        }
                        else if (!channel.ConnectExclusive())
                        {
                            logger.debug("Failed to connect to the card...");
                            channel.Dispose();
                            channel = null;
                        }
                    }
                    else
                    {
                        if (!channel.ConnectDirect())
                        {
                            logger.debug("Failed...");
                            channel.Dispose();
                            channel = null;
                        }
                    }

                    if (channel != null)
                    {
                        // Remember the reader that actually opened, so Probe and the log messages
                        // refer to it afterwards.
                        readerName = n;
                        break;
                    }
                }
                if (channel == null)
                {
                    logger.warning("Failed to open PC/SC Direct device over reader(s) {0}", string.Join(";", readerNames));
                    return false;
                }
            }
            else
            {
                logger.debug("Opening PC/SC Direct device over reader {0}", readerName);
                channel = new SCardChannel(readerName);
                if (useTransmitNotControl)
                {
                    // Collects the reason so it can be logged after the single failure warning
                    // below.
                    String message = "";
                    if (!channel.CardPresent)
                    {
                        message = "No card in the reader...";
                        channel.Dispose();
                        channel = null;
                    }
                    else if (!channel.CardAvailable)
                    {
                        message = "The card in the reader is already in use by another application...";
                        channel.Dispose();
                        channel = null;
                    }
                    else if (!channel.ConnectExclusive())
                    {
                        message = "Connection to the card has failed";
                        channel.Dispose();
                        channel = null;
                    }

                    if (channel == null)
                    {
                        logger.warning("Failed to open PC/SC Direct device over readers {0}", readerName);
                        logger.warning(message);
                        return false;
                    }
                }
                else
                {
                    if (!channel.ConnectDirect())
                    {
                        channel.Dispose();
                        channel = null;
                        logger.warning("Failed to open PC/SC Direct device over reader {0}", readerName);
                        logger.warning("Check the options of the PC/SC driver, make sure the device is not already used by PC/SC by another application!");
                        return false;
                    }
                }
            }

            logger.debug("PC/SC Direct device is open");
            return true;
        }

        /// <summary>
        /// The channel is disconnected only while it is still connected, and disposed whenever it
        /// exists; in every case
        /// the reference is cleared, so Active and ChannelIsOK report closed afterwards.
        /// </summary>
        public override void Close()
        {
            if ((channel != null) && channel.Connected)
            {
                logger.debug("Closing the PC/SC Direct device");
                channel.DisconnectLeave();
            }
            if (channel != null)
                channel.Dispose();
            channel = null;
        }

        public override void Release()
        {
            logger.trace("Release");

            Close();
        }

        /// <summary>
        /// Checks Connected for both modes, unlike ChannelIsOK, which checks ConnectedDirect in
        /// control mode.
        /// </summary>
        public override bool Active()
        {
            return (channel != null) && channel.Connected;
        }

        /// <summary>
        /// Returns IntPtr.Zero instead of throwing when no channel is active.
        /// </summary>
        public IntPtr hCard()
        {
            if (Active())
                return channel.hCard;
            else
                return IntPtr.Zero;
        }

        #region Probe

        /// <summary>
        /// The connection that has to be up depends on the mode: a card connection for transmit
        /// mode, a direct connection for control mode. Both Exchange overloads refuse to send when
        /// this returns false.
        /// </summary>
        private Boolean ChannelIsOK()
        {
            if (channel == null)
            {
                logger.debug("channel is null");
                return false;
            }

            if (useTransmitNotControl)
            {
                if (!channel.Connected)
                {
                    logger.debug("no card connection");
                    return false;
                }
            }
            else
            {
                if (!channel.ConnectedDirect)
                {
                    logger.debug("no direct connection");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds an APDU header from bytes FF F0 00, then the first command byte as P2, then the
        /// length and the remaining bytes, then an Le of zero. send must hold at least one byte,
        /// because send[0] is read unconditionally.
        /// </summary>
        private byte[] TransmitControl(byte[] send)
        {
            byte[] wrappedSendBuffer;

            // Short form for up to 254 bytes. For example, a 3-byte command gives an 8-byte
            // buffer: FF F0 00 send[0] 02 send[1] send[2] 00.
            if (send.Length < 255)
            {
                wrappedSendBuffer = new byte[5 + send.Length - 1 + 1];
                wrappedSendBuffer[0] = 0xFF;
                wrappedSendBuffer[1] = 0xF0;
                wrappedSendBuffer[2] = 0x00;
                wrappedSendBuffer[3] = send[0];
                wrappedSendBuffer[4] = (byte)(send.Length - 1);
                Array.Copy(send, 1, wrappedSendBuffer, 5, send.Length - 1);
                wrappedSendBuffer[wrappedSendBuffer.Length - 1] = 0x00;
            }
            else
            {
                // Extended form: a zero byte, then a two-byte length and a two-byte zero Le. For
                // example, 300 command bytes give 299 data bytes, so the length is 01 2B and the
                // buffer holds 7 + 299 + 2 = 308 bytes.
                wrappedSendBuffer = new byte[7 + send.Length - 1 + 2];
                wrappedSendBuffer[0] = 0xFF;
                wrappedSendBuffer[1] = 0xF0;
                wrappedSendBuffer[2] = 0x00;
                wrappedSendBuffer[3] = send[0];
                wrappedSendBuffer[4] = 0x00;
                wrappedSendBuffer[5] = (byte)((send.Length - 1) / 256);
                wrappedSendBuffer[6] = (byte)((send.Length - 1) % 256);
                Array.Copy(send, 1, wrappedSendBuffer, 7, send.Length - 1);
                wrappedSendBuffer[wrappedSendBuffer.Length - 1] = 0x00;
                wrappedSendBuffer[wrappedSendBuffer.Length - 2] = 0x00;
            }

            byte[] Response = channel.Transmit(wrappedSendBuffer);

            if (Response == null)
            {
                logger.trace("PC/SC Direct transmit error {0} ({1})", channel.LastError, channel.LastErrorAsString);
                return null;
            }

            if (Response.Length < 2)
            {
                logger.trace("PC/SC Direct transmit too short");
                return null;
            }

            // Only SW1 is checked. Any response whose second-to-last byte is not 0x90 is treated
            // as a failure, whatever SW2 holds.
            if (Response[Response.Length - 2] != 0x90)
            {
                logger.trace("PC/SC Direct transmit SW={0:X02}{1:X02}", Response[Response.Length - 2], Response[Response.Length - 1]);
                return null;
            }

            // Rebuilds the control-call layout: SW2 moves to the front as the status byte,
            // followed by the response data without the status words. For example, D1 D2 90 05
            // becomes 05 D1 D2.
            byte[] unwrappedResponse = new byte[Response.Length - 1];
            unwrappedResponse[0] = Response[Response.Length - 1];
            Array.Copy(Response, 0, unwrappedResponse, 1, Response.Length - 2);

            return unwrappedResponse;
        }

        private byte[] ActualControl(byte[] send_buffer)
        {
            return channel.Control(send_buffer);
        }

        /// <summary>
        /// Both paths return the same shape, a leading status byte followed by data, or null on
        /// failure. The channel's LastError then tells callers why.
        /// </summary>
        private byte[] DoControl(byte[] send_buffer)
        {
            if (useTransmitNotControl)
                return TransmitControl(send_buffer);
            else
                return ActualControl(send_buffer);
        }

        public bool IsBridgeReader
        {
            get
            {
                return isBridgeReader;
            }
        }

        public enum ProbeResultE
        {
            Success,
            DriverNotCompliant,
            DriverNotActive,
            DeviceNotConnected,
            DeviceNotCompliant,
            NotOpen,
            OtherError,
            ProbeOk = Success,
            LIKELY_DIRECT = Success,
            ReaderNotFound = DeviceNotConnected,
            NOT_DIRECT = NotOpen
        }

        /// <summary>
        /// Bridge readers are judged only by PcscBridge and never receive a command. For other
        /// readers, the probe opens the reader if needed, sends the two-byte command 00 00 through
        /// DoControl, and reports Success for any non-null answer. A reader that the probe opened
        /// itself stays open after a successful probe.
        /// </summary>
        public ProbeResultE Probe()
        {
            bool weHaveOpenedTheReader = false;

            isBridgeReader = PcscBridge.IsBridgeReader(readerName, out bool driverWorks, out bool deviceConnected);
            if (isBridgeReader)
            {
                if (!driverWorks)
                    return ProbeResultE.DriverNotActive;
                else if (!deviceConnected)
                    return ProbeResultE.DeviceNotConnected;
                else
                    return ProbeResultE.Success;
            }

            // weHaveOpenedTheReader becomes true only when the channel was already usable. On
            // failure, the close below therefore runs only for a channel that Probe opened through
            // Open.
            if (ChannelIsOK())
            {
                weHaveOpenedTheReader = true;
            }
            else if (!Open())
            {
                return ProbeResultE.NotOpen;
            }

            byte[] SEND = new byte[2];
            SEND[0] = 0x00;
            SEND[1] = 0x00;

            logger.debug("PC/SC Direct (probe)<" + BinConvert.ToHex(SEND));
            byte[] RECV = DoControl(SEND);

            if ((RECV == null))
            {
                // The error details are read before the channel is closed below, because closing
                // sets channel to null.
                uint error = channel.LastError;
                String errorAsString = channel.LastErrorAsString;

                if (!weHaveOpenedTheReader)
                {
                    Close();
                    Release();
                }

                if (error != 0)
                {
                    logger.debug("PC/SC Direct (probe)> error {0:X08}", error);
                    logger.trace("PC/SC Direct device: error {0} ({1})", error, errorAsString);
                }
                
                // A failure with LastError 0 means an empty or rejected answer and counts as a
                // non-compliant device. The listed error codes map to their specific results, and
                // any other code becomes OtherError.
                switch (error)
                {
                    case 0:
                        logger.debug("PC/SC Direct (probe)> Empty response");
                        return ProbeResultE.DeviceNotCompliant;

                    case 1:
                    case 0x8010001F: /* SCARD_E_UNSUPPORTED_FEATURE */
                        return ProbeResultE.DriverNotCompliant;

                    case 6:
                    case 0x80100003: /* SCARD_E_INVALID_HANDLE */
                        return ProbeResultE.NotOpen;

                    case 21:
                    case 0x80100017: /* SCARD_E_READER_UNAVAILABLE */
                        return ProbeResultE.DeviceNotConnected;

                    case 22:
                    case 0x80100016: /* SCARD_E_NOT_TRANSACTED */
                        return ProbeResultE.DeviceNotCompliant;

                    default:
                        return ProbeResultE.OtherError;
                }
            }
            else
            {
                logger.debug("PC/SC Direct (probe)>" + BinConvert.ToHex(RECV));
                return ProbeResultE.Success;
            }
        }

        #endregion Probe

        /// <summary>
        /// Sends cla followed by send; with send null, only the one-byte cla goes out. The whole
        /// response is returned in recv, status byte included, and recv stays an empty array on
        /// failure. The return value and the last device error report the outcome.
        /// </summary>
        public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
        {
            recv = new byte[0];

            if (!ChannelIsOK())
            {
                logger.warning("PC/SC Direct device : not open");
                SetLastDeviceError(DeviceError.NotOpen);
                return false;
            }

            byte[] send_buffer;
            if (send == null)
            {
                send_buffer = new byte[1];
                send_buffer[0] = cla;
            }
            else
            {
                send_buffer = new byte[1 + send.Length];
                send_buffer[0] = cla;
                System.Array.Copy(send, 0, send_buffer, 1, send.Length);
            }
            if ((options == null) || !options.HideExchanges)
                logger.debug("PC/SC Direct<" + BinConvert.ToHex(send_buffer));

            // BeforeExchange and AfterExchange are given the sent and received byte counts around
            // the command itself; AfterExchange is skipped when the command fails.
            BeforeExchange(send_buffer.Length);
            byte[] recv_buffer = DoControl(send_buffer);

            if (recv_buffer == null)
            {
                logger.debug("PC/SC Direct> error {0:X08}", channel.LastError);
                logger.warning("PC/SC Direct device: error {0} ({1})", channel.LastError, channel.LastErrorAsString);
                SetLastDeviceError(DeviceError.CommunicationError);
                return false;
            }

            AfterExchange(recv_buffer.Length);
            if ((options == null) || !options.HideExchanges)
                logger.debug("PC/SC Direct>" + BinConvert.ToHex(recv_buffer));

            recv = recv_buffer;
            SetLastDeviceError(DeviceError.Success);
            return true;
        }

        /// <summary>
        /// Sends cla, cmd and the optional data as one buffer. The response is split into the
        /// status byte sta, which is also recorded as the last device status, and out_data with
        /// everything after it. For example, a response of 00 AA BB gives sta 00 and out_data AA
        /// BB.
        /// </summary>
        public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] out_data, ExchangeOptions options)
        {
            sta = 0xFF;
            out_data = new byte[0];

            if (!ChannelIsOK())
            {
                logger.warning("PC/SC Direct device : not open");
                SetLastDeviceError(DeviceError.NotOpen);
                return false;
            }

            byte[] send_buffer;
            if (send_data == null)
            {
                send_buffer = new byte[2];
                send_buffer[0] = cla;
                send_buffer[1] = cmd;
            }
            else
            {
                send_buffer = new byte[2 + send_data.Length];
                send_buffer[0] = cla;
                send_buffer[1] = cmd;
                System.Array.Copy(send_data, 0, send_buffer, 2, send_data.Length);
            }
            if ((options == null) || !options.HideExchanges)
                logger.debug("PC/SC Direct<" + BinConvert.ToHex(send_buffer));

            BeforeExchange(send_buffer.Length);
            byte[] recv_buffer = DoControl(send_buffer);

            if (recv_buffer == null)
            {
                logger.debug("PC/SC Direct> error {0:X08}", channel.LastError);
                logger.warning("PC/SC Direct device: error {0} ({1})", channel.LastError, channel.LastErrorAsString);
                SetLastDeviceError(DeviceError.CommunicationError);
                return false;
            }

            AfterExchange(recv_buffer.Length);
            if ((options == null) || !options.HideExchanges)
                logger.debug("PC/SC Direct>" + BinConvert.ToHex(recv_buffer));

            // An empty response still returns true: sta keeps its initial 0xFF, out_data stays
            // empty, and the last device error is set to ResponseEmpty.
            if (recv_buffer.Length > 0)
            {
                sta = recv_buffer[0];
                SetLastDeviceStatus(sta);
            }
            else
                SetLastDeviceError(DeviceError.ResponseEmpty);

            if (recv_buffer.Length > 1)
            {
                out_data = new byte[recv_buffer.Length - 1];
                Array.Copy(recv_buffer, 1, out_data, 0, out_data.Length);
            }

            return true;
        }

        #region Device Enumeration

        /// <summary>
        /// When the first space-separated word matches, case-insensitively, one of the vendor names
        /// from Library, the parsing depends on the runtime system. Otherwise the generic split
        /// after the loop is used. Every out value is always assigned, with "" where a part is
        /// missing.
        /// </summary>
        public static void ExplainReaderName(
            string ReaderName,
            out String VendorName,
            out String ProductName,
            out String SlotName,
            out String ReaderIndex
            )
        {
            foreach (String vendorName in Library.VeldaNixAndCustomersVendorNames)
            {
                // string.Split always returns at least one element, so subparts[0] exists even for
                // an empty name and the 0 cases below are never reached.
                String[] subparts = ReaderName.Split(' ');
                if (subparts[0].ToLower() == vendorName.ToLower())
                {
                    VendorName = subparts[0];
                    if (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.Windows)
                    {
                        switch (subparts.Length)
                        {
                            case 0:
                            case 1:
                                {
                                    ProductName = "";
                                    SlotName = "";
                                    ReaderIndex = "";
                                    break;
                                }
                            case 2:
                                {
                                    ProductName = "";
                                    SlotName = "";
                                    ReaderIndex = subparts[1];
                                    break;
                                }
                            case 3:
                                {
                                    ProductName = subparts[1];
                                    SlotName = "";
                                    ReaderIndex = subparts[2];
                                    break;
                                }
                            default:
                                {
                                    // With four or more words, all words between the vendor and
                                    // the last two make up the product. For example, "V Foo Bar
                                    // Slot 0" gives product "Foo Bar", slot "Slot" and index "0".
                                    ProductName = String.Join(" ", subparts, 1, subparts.Length - 3);
                                    SlotName = subparts[subparts.Length - 2];
                                    ReaderIndex = subparts[subparts.Length - 1];
                                    break;
                                }
                        }
                    }
                    else
                    {
                        switch (subparts.Length)
                        {
                            case 0:
                            case 1:
                                {
                                    ProductName = "";
                                    ReaderIndex = "";
                                    SlotName = "";
                                    break;
                                }
                            case 2:
                                {
                                    ProductName = "";
                                    ReaderIndex = subparts[1];
                                    SlotName = "";
                                    break;
                                }
                            case 3:
                                {
                                    ProductName = subparts[1];
                                    ReaderIndex = subparts[2];
                                    SlotName = "";
                                    break;
                                }
                            default:
                                {
                                    // On other systems the order of the last two words is
                                    // reversed: the second-to-last word is the index and the last
                                    // word is the slot. Middle words starting with "[" or "(" are
                                    // left out of the product, so "V Foo (x) 00 01" gives product
                                    // "Foo", index "00" and slot "01".
                                    ProductName = subparts[1];
                                    for (int i = 2; i < (subparts.Length - 2); i++)
                                    {
                                        if (!subparts[i].StartsWith("[") && !subparts[i].StartsWith("("))
                                            ProductName += " " + subparts[i];
                                    }
                                    ReaderIndex = subparts[subparts.Length - 2];
                                    SlotName = subparts[subparts.Length - 1];
                                    break;
                                }
                        }
                    }
                    return;
                }
            }
            {
                // Generic split for names with no known vendor: the first word is the vendor and
                // the last word is the index. With four words, the third word is the slot, and
                // with five or more, the words in between extend the product.
                String[] subparts = ReaderName.Split(' ');
                if (subparts.Length <= 1)
                {
                    VendorName = "";
                    ProductName = "";
                    SlotName = "";
                    ReaderIndex = subparts[0];
                }
                else if (subparts.Length == 2)
                {
                    VendorName = subparts[0];
                    ProductName = "";
                    SlotName = "";
                    ReaderIndex = subparts[1];
                }
                else if (subparts.Length == 3)
                {
                    VendorName = subparts[0];
                    ProductName = subparts[1];
                    SlotName = "";
                    ReaderIndex = subparts[2];
                }
                else if (subparts.Length == 4)
                {
                    VendorName = subparts[0];
                    ProductName = subparts[1];
                    SlotName = subparts[2];
                    ReaderIndex = subparts[3];
                }
                else
                {
                    VendorName = subparts[0];
                    ProductName = subparts[1];
                    for (int i = 2; i < (subparts.Length - 2); i++)
                    {
                        ProductName += " " + subparts[i];
                    }
                    SlotName = subparts[subparts.Length - 2];
                    ReaderIndex = subparts[subparts.Length - 1];
                }
            }
        }

        /// <summary>
        /// With VendorNames null every reader is accepted. Otherwise a reader must start,
        /// case-insensitively, with one of the names followed by a space, so a non-null empty array
        /// accepts nothing. Each accepted reader is returned as "pcsc:" plus its full name, in the
        /// order PC/SC lists them. The list is empty when none match or no readers are found.
        /// </summary>
        public static List<String> EnumDevices(string[] VendorNames)
        {
            // The text is only a label for the log messages; it does not affect which readers are
            // accepted.
            string deviceName = ((VendorNames != null) && (VendorNames.Length > 0)) ? "VeldaNix PS/SC" : "PC/SC";

            Logger logger = new Logger(typeof(SCardDirectDevice).FullName, "GetDeviceList");
            List<String> devices = new List<String>();

            logger.trace("Looking for {0} readers...", deviceName);

            SCardReaderList RL = new SCardReaderList();
            if (RL.Readers != null)
            { 
                logger.debug("Found {0} PC/SC reader(s)", RL.Readers.Length);

                List<String> NetreaderNames = new List<String>();

                foreach (String reader in RL.Readers)
                {
                    bool ok = false;
                    if (VendorNames == null)
                    {
                        logger.trace("\t{0}", reader);
                        ok = true;
                    }
                    else
                    {
                        foreach (String vendorName in VendorNames)
                        {
                            if (reader.ToLower().StartsWith(vendorName.ToLower() + " "))
                            {
                                logger.trace("\t{0} (vendor {1})", reader, vendorName);
                                ok = true;
                                break;
                            }
                        }
                        if (!ok)
                            logger.debug("\t{0} (ignored -- not VeldaNix)", reader);
                    }

                    if (ok)
                    { 
                        // we need to know the productname and the readername
                        String vendorName;
                        String productName;
                        String slotName;
                        String readerIndex;
                        ExplainReaderName(reader, out vendorName, out productName, out slotName, out readerIndex);
                        // The key of vendor, product and index leaves out the slot, so several
                        // slots of one reader share a key. A repeated key only changes the log
                        // line, since both branches add the reader.
                        String hash = String.Format("{0} {1} {2}", vendorName, productName, readerIndex);
                        if (!NetreaderNames.Contains(hash))
                        {
                            logger.debug("\t\t--> {0}", hash);
                            NetreaderNames.Add(hash);
                            devices.Add("pcsc:" + reader);
                        }
                        else
                        {
                            logger.debug("\t\t--> {0} (already seen)", hash);
                            devices.Add("pcsc:" + reader);
                        }
                    }
                }
            }

            if (devices.Count == 0)
            {
                logger.debug("No {0} reader identified", deviceName);
                return devices;
            }

            logger.debug("Found {0} {1} reader(s):", devices.Count, deviceName);
            foreach(String dn in devices)
                logger.debug("\t{0}", dn);

            return devices;
        }
        #endregion
    }
}
