using System;
using System.IO.Ports;
using VeldaNix.DrariLio.Direct;
using VeldaNix.LibCs;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace VeldaNix.DrariLio.Direct.Serial
{
    /**
     * \brief Serial port DrariLio device
     */
    public class SerialDirectDevice : DirectDevice, IMonitorableDirectDevice
    {
        const int SYN = 0x16;

        public const int DefaultMaxBitRate = 38400;

        SerialPort serialPort = null;

        int MaxBitRate;
        int CurrentBitrate;
        byte seq;
        int[] BitrateList = new int[] { 38400, 115200, 230400, 460800, 921600 };
        int WaitAfterBitrateChange = 250;
        bool probing = false;
        
        protected void SerialDirectDeviceExEx(string PortName, int MaxBitRate)
        { 
            serialPort = new SerialPort(PortName);
            serialPort.BaudRate = DefaultMaxBitRate;
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;
            serialPort.ReadTimeout = 5000;
            serialPort.WriteTimeout = 500;
            serialPort.ReceivedBytesThreshold = 1;

            if (MaxBitRate != 0)
                this.MaxBitRate = MaxBitRate;
            else
                this.MaxBitRate = DefaultMaxBitRate;
        }

        /// <summary>Constructor</summary>
        /// <param name="deviceInfo">The device information</param>
        /// <param name="eventQueue">Event queue (not used in this implementation)</param>
        public SerialDirectDevice(string deviceInfo, BlockingCollection<DirectDevice.IncomingEvent> eventQueue) : this(deviceInfo)
        { 
        }

        public string PortName
        {
            get
            {
                return serialPort.PortName;
            }
        }

        /// <summary>Constructor</summary>
        /// <param name="PortName">The com port name</param>
        /// <param name="MaxBitRate">The max bit rate that we can use to communicate with the reader</param>
        protected SerialDirectDevice(String PortName, int MaxBitRate = 0) : base(PortName)
        {
            SerialDirectDeviceExEx(PortName, MaxBitRate);
        }

        /// <summary>Constructor</summary>
        /// <param name="PortName">The com port name</param>
        protected SerialDirectDevice(String PortName) : base(PortName)
        {
            int portBitRate = 0;

            if ( PortName.Contains("@") )
			{		
				// Split the string into the port name and the optional bitrate
				String[] temp = PortName.Split('@');
				PortName = temp[0];
                if (Int32.TryParse(temp[1], out int tempBitRate))
                {
                    portBitRate = tempBitRate;
                }
			}

            SerialDirectDeviceExEx(PortName, portBitRate);
        }

        /// <summary>
        /// Create the sendFrame depending of the exchange to communicate
        /// </summary>
        /// <param name="cla">The cla command (to specify the kind)</param>
        /// <param name="send">The buffer to send when specifying a command</param>
        /// <returns></returns>
        protected byte[] FormatSendFrame(byte cla, byte[] send)
        {
            // Assign the correct parameters for Send
            int send_len = send != null ? send.Length : 0;
            byte[] send_frame;

            // formating the buffer to send to the device
            send_frame = new byte[4 + send_len];
            send_frame[0] = 0x00;
            send_frame[1] = cla;
            send_frame[2] = 0x00;
            send_frame[3] = 0x00;
            if (send_len > 0)
            {
                send_frame[2] = (byte)((send_len - 1) / 256);
                send_frame[3] = (byte)((send_len - 1) % 256);
                for (int i = 0; i < send.Length; i++)
                    send_frame[4 + i] = send[i];
            }
            
            return send_frame;
        }

        /// <summary>
        /// Creates a Serial port device object from scratch, from its port name 
        /// </summary>
        /// <param name="PortName">The serial port name (COM<x> under Windows, /dev/ttyS<x> under Linux)</param>
        /// <param name="eventQueue">A BlockingCollection dedicated to store events</param>
        /// <returns>The constructed SerialDirectDevice object</returns>
        public static SerialDirectDevice Create(string PortName, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            if (string.IsNullOrEmpty(PortName))
                throw new ArgumentNullException("PortName");
            return new SerialDirectDevice(PortName);
        }

        /// <summary>Used to open the port at a specified bitrate</summary>
        /// <param name="bitrate">The specified bitrate</param>
        /// <returns>True if the device is open, else false</returns>
        private bool OpenAt(int bitrate)
        {
            logger.debug("Opening {0} at {1}bps", serialPort.PortName, bitrate);
            try
            {
                serialPort.BaudRate = bitrate;
                serialPort.Open();
            }
            catch (Exception e)
            {
                logger.error("Failed to open {0} at {1}bps: {2}", serialPort.PortName, bitrate, e.Message);
                return false;
            }

            if (!serialPort.IsOpen)
            {
                logger.error("Failed to open {0} at {1}bps", serialPort.PortName, bitrate);
                return false;
            }

            logger.debug("Probing, is there a device on {0}?", serialPort.PortName);
            probing = true;
            bool probed = Probe();
            probing = false;
            if (!probed)
            {
                logger.warning("No connexion to device on {0} at {1}bps", serialPort.PortName, bitrate);
                serialPort.Close();
                return false;
            }

            this.CurrentBitrate = bitrate;
            logger.trace("Connexion OK with device on {0} at {1}bps", serialPort.PortName, bitrate);
            return true;
        }

        /// <summary>Opens a serial connection to port and handles the errors</summary>
        /// <returns>True if the open is successful, else false</returns>
        public override bool Open()
        {
            int idx;

            if (serialPort.IsOpen)
                return true;

            try
            {
                logger.trace("Device open, port {0}", serialPort.PortName);
                if (!OpenAt(this.BitrateList[0]))
                {
                    for (idx = this.BitrateList.Length - 1; idx > 0; idx--)
                    {
                        if (this.MaxBitRate != 0 && this.BitrateList[idx] > this.MaxBitRate)
                        {
                            logger.debug("Skipping {0} (max bitrate set to {1})", this.BitrateList[idx], this.MaxBitRate);
                            continue;
                        }

                        if (OpenAt(this.BitrateList[idx]))
                            break;
                    }
                }

                if (!serialPort.IsOpen)
                {
                    logger.info("No device found on {0}", serialPort.PortName);
                    return false;
                }

                if (this.MaxBitRate != 0 && this.MaxBitRate > this.CurrentBitrate && this.CurrentBitrate < this.BitrateList[this.BitrateList.Length - 1])
                {
                    logger.trace("Device found at {0}bps, trying to activate an higher bitrate", this.CurrentBitrate);
                    for (idx = this.BitrateList.Length - 1; idx > 0; idx--)
                    {
                        if (this.MaxBitRate != 0 && this.BitrateList[idx] > this.MaxBitRate)
                            continue;

                        if (this.BitrateList[idx] > this.CurrentBitrate)
                        {
                            logger.debug("Trying {0}", this.BitrateList[idx]);
                            if (!SetDeviceBitrate(this.BitrateList[idx]))
                            {
                                if (!serialPort.IsOpen)
                                {
                                    logger.warning("Device on port {0} lost when trying to set its bitrate to {1}bps", serialPort.PortName, this.BitrateList[idx]);
                                    return false;
                                }
                                logger.debug("Device on port {0} does NOT support bitrate={1}bps", serialPort.PortName, this.BitrateList[idx]);
                                continue;
                            }
                            else
                            {
                                logger.trace("Device on port {0} does support bitrate={1}bps, reconfiguring the port", serialPort.PortName, this.BitrateList[idx]);
                                serialPort.Close();
                                Thread.Sleep(this.WaitAfterBitrateChange);
                                if (OpenAt(this.BitrateList[idx]))
                                    break;
                                else
                                {
                                    logger.warning("Device on port {0} lost when trying to change port bitrate to {1}bps", serialPort.PortName, this.BitrateList[idx]);
                                    return false;
                                }
                            }
                        }
                    }
                }

                logger.info("Connected to device on {0} at {1}bps", serialPort.PortName, this.CurrentBitrate);
                return true;
            }
            catch (Exception e)
            {
                logger.warning("Can't open port {0}: {1}", serialPort.PortName, e.Message);
                if (serialPort.IsOpen)
                    serialPort.Close();
                return false;
            }
        }

        /**
         * \brief Close the COM port
         */
        public override void Close()
        {
            if (serialPort.IsOpen)
            {
                logger.trace("Closing serial device {0}", serialPort.PortName);
                try
                {
                    if (this.CurrentBitrate > this.BitrateList[0])
                        SetDeviceBitrate(this.BitrateList[0]);
                }
                catch { }

                try
                {
                    serialPort.Close();
                }
                catch (Exception e)
                {
                    logger.warning(e.Message);
                }
            }
        }

        public override void Release()
        {
        }

        /// <summary>
        /// Tells if the device is active
        /// </summary>
        /// <returns>return true if the device is still there</returns>
        public override bool Active()
        {
            return serialPort.IsOpen;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void Dispose()
        {
            logger.debug("Disposing device...");
            if (monitorTimer != null)
            {
                monitorTimer.Dispose();
                monitorTimer = null;
            }
            Close();
            base.Dispose();
        }

        public const int DefaultMonitorInterval = 1200;    // ms

        System.Threading.Timer monitorTimer = null;

        /// <summary> Reads a byte from port </summary>
        /// <param name="timeout_ms">Number of milliseconds to wait before returning</param>
        /// <param name="value">Byte value</param>
        /// <returns>True if no error occurred</returns>
        private bool GetByte(uint timeout_ms, out byte value)
        {
            try
            {
                serialPort.ReadTimeout = (int)timeout_ms;
                byte[] b = new byte[1];
                if (serialPort.Read(b, 0, 1) == 1)
                {
                    value = b[0];
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.warning("Failed to receive from Serial device: {0}", e.Message);
            }
            value = 0xFF;
            return false;
        }

        /// <summary> Reads bytes from port </summary>
        /// <param name="timeout_ms">Number of milliseconds to wait before returning</param>
        /// <param name="length">Number of bytes to read</param>
        /// <param name="value">Byte array</param>
        /// <returns>True if no error occurred</returns>
        private bool GetBytes(uint timeout_ms, int length, out byte[] value)
        {
            try
            {
                serialPort.ReadTimeout = (int)timeout_ms;
                value = new byte[length];
                int actual = 0;
                while (actual < length)
                {
                    int cnt = serialPort.Read(value, actual, value.Length - actual);
                    if (cnt == 0)
                        return false;

                    actual += cnt;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.warning("Failed to receive from Serial device: {0}", e.Message);
                value = null;
            }
            return false;
        }

        /// <summary>
        /// Sends a command to the device and wait for the response
        /// </summary>
        /// <param name="cla">The cla command (to specify the kind)</param>
        /// <param name="send">The buffer to send when specifying a command</param>
        /// <param name="recv">The buffer to receive the status and output datas</param>
        /// <param name="options">The different options such as \a hideExchanges and \a timeoutMs</param>
        /// <returns>Flag indicating success</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override bool Exchange(byte cla, byte[] send, out byte[] recv, DirectDevice.ExchangeOptions options)
        {
            bool hideExchanges = false;
            uint replyTimeout = DefaultDeviceTimeout;

            // Assign the correct parameters for Send
            int send_len = send != null ? send.Length : 0;
            byte[] send_frame = new byte[6 + send_len];

            recv = null;

            if (!serialPort.IsOpen)
                return false;

            ScheduleMonitor(false);

            if (options != null)
            {
                hideExchanges = options.HideExchanges;
                replyTimeout = options.TimeoutMs;
            }

            send_frame[0] = SYN;
            send_frame[1] = (byte)(seq & 0x0F);
            send_frame[2] = cla;
            send_frame[3] = 0x00;
            send_frame[4] = 0x00;
            if (send_len > 0)
            {
                send_frame[3] = (byte)((send_len - 1) / 256);
                send_frame[4] = (byte)((send_len - 1) % 256);
                for (int i = 0; i < send.Length; i++)
                    send_frame[5 + i] = send[i];
            }
            byte crc = 0x00;
            for (int i = 1; i < (send_frame.Length-1); i++)
                crc = (byte)(crc ^ send_frame[i]);
            send_frame[send_frame.Length - 1] = crc;

            if (!hideExchanges)
                logger.debug("<" + BinConvert.ToHex(send_frame));

            
            try
            {
                serialPort.Write(send_frame, 0, send_frame.Length);
            }
            catch (Exception e)
            {
                logger.warning("Failed to send to Serial device: {0}", e.Message);
                OnExchangeFailed();
                return false;
            }

            /* Receive the answer */

            if (cla == 0x5D && send != null && send[0] == 0x02)
                return true;

            byte buffer;
            byte[] header;

            if ( !GetByte(replyTimeout, out buffer) )
            {
                if (!hideExchanges)
                    logger.warning("Failed to receive the SYN byte");
                SetLastDeviceError(DeviceError.CommunicationError);
                OnExchangeFailed();
                return false;
            }
            if ( buffer != SYN )
            {
                if (!hideExchanges)
                    logger.warning("First byte is not SYN");
                if (!hideExchanges)
                    logger.debug("(expected {0:X02}, is {1:X02})", SYN, buffer);
                SetLastDeviceError(DeviceError.CommunicationError);
                OnExchangeFailed();
                return false;
            }

            if (!GetBytes(500, 4, out header) || (header == null) || (header.Length != 4))
            {
                logger.warning("Failed to receive the Header SYN byte");
                SetLastDeviceError(DeviceError.CommunicationError);
                OnExchangeFailed();
                return false;
            }

            if ( header[0] == 0x00 )
            {
                logger.warning("Device with a bug in PCB");
            }
            else if ( ((header[0] & 0xF0) != 0x80) || ((header[0] & 0x0F) != seq ) )
            {
                logger.warning("Wrong PCB");
                logger.debug("(expected {0:X02}, is {1:X02})", (send_frame[1] & 0x0F), (uint)header[0]);
                SetLastDeviceError(DeviceError.ProtocolViolation);
                OnExchangeFailed();
                return false;
            }

            if (header[1] != cla)
            {
                logger.warning("Wrong CLA");
                logger.debug("(expected {0:X02}, is {1:X02})", cla, header[1]);
                SetLastDeviceError(DeviceError.ProtocolViolation);
                OnExchangeFailed();
                return false;
            }

            int l = header[2] * 256 + header[3] + 1;
            byte[] payload;
            if (!GetBytes(500, l, out payload))
            {
                logger.warning("Failed to receive {0}B of Payload after header {1}", l, BinConvert.ToHex(header));
                SetLastDeviceError(DeviceError.CommunicationError);
                OnExchangeFailed();
                return false;
            }

            byte crcReceived;
            if (!GetByte(500, out crcReceived))
            {
                logger.warning("Failed to receive the CRC byte");
                SetLastDeviceError(DeviceError.CommunicationError);
                OnExchangeFailed();
                return false;
            }

            byte crcComputed = 0x00;
            for (int i = 0; i < header.Length; i++)
                crcComputed = (byte)(crcComputed ^ header[i]);
            for (int i = 0; i < payload.Length; i++)
                crcComputed = (byte)(crcComputed ^ payload[i]);

            if (crcReceived != crcComputed)
            {
                logger.warning("Wrong CRC");
                logger.debug("(expected {0:X02}, is {1:X02})", crcComputed, crcReceived);
                SetLastDeviceError(DeviceError.ProtocolViolation);
                OnExchangeFailed();
                return false;
            }
         
            recv = payload;

            if (!hideExchanges)
                logger.debug(">" + BinConvert.ToHex(header) + BinConvert.ToHex(payload) + BinConvert.ToHex(crcReceived));

            SetLastDeviceError(DeviceError.Success);
            ScheduleMonitor(true);
            return true;
        }

        /// <summary>
        /// Sends a command to the device and wait for the response
        /// </summary>
        /// <param name="cla">The cla command (to specify the kind)</param>
        /// <param name="cmd"></param>
        /// <param name="send_data">The buffer to send when specifying a command</param>
        /// <param name="sta">The buffer to return the status of the device</param>
        /// <param name="out_data">The buffer to receive output datas</param>
        /// <param name="options">The different options such as \a hideExchanges and \a timeoutMs</param>
        /// <returns>Flag indicating success</returns>
        public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] out_data, DirectDevice.ExchangeOptions options)
        {
            byte[] send;
            byte[] recv;

            if (send_data != null)
            {
                send = new byte[1 + send_data.Length];
                send[0] = cmd;
                Array.Copy(send_data, 0, send, 1, send_data.Length);
            }
            else
            {
                send = new byte[1];
                send[0] = cmd;
            }

            if (!Exchange(cla, send, out recv, options))
            {
                sta = ((byte)0x00);
                out_data = null;
                return false;
            }

            sta = recv[0];
            SetLastDeviceStatus(sta);
            out_data = new byte[recv.Length - 1];
            Array.Copy(recv, 1, out_data, 0, out_data.Length);

            return true;
        }

        /// <summary>
        /// Try to communicate to check if the serial port is open and connected to a device
        /// </summary>
        /// <returns>TRUE if able to communicate with a device</returns>
        bool Probe()
        {
            logger.trace("Sending probe to {0} @{1}bps...", serialPort.PortName, serialPort.BaudRate);

            DirectDevice.ExchangeOptions options = new DirectDevice.ExchangeOptions();
            options.HideExchanges = true;
            options.TimeoutMs = 250;

            byte[] recv;
            bool result = Exchange(0x00, 0x00, null, out recv, options);

            if (!result)
                logger.trace("Probe to {0} failed ({1})", serialPort.PortName, GetLastError());

            return result;
        }

        /// <summary>
        /// Change the bitrate of the device
        /// </summary>
        /// <param name="bitrate">The wanted bitrate</param>
        /// <returns>TRUE if the device is present and if the frame is sent.</returns>
        bool SetDeviceBitrate(int bitrate)
        {
            logger.trace("Setting bitrate of device to {0}...", bitrate);

            DirectDevice.ExchangeOptions options = new DirectDevice.ExchangeOptions();
            options.HideExchanges = true;
            options.TimeoutMs = 500;

            byte[] bitrateAsArray = BinUtils.FromDword((uint)bitrate);
            byte[] result;

            return Exchange(0x00, 0x11, bitrateAsArray, out result, options);
        }

        /// <summary>
        /// When the exchange fails
        /// </summary>
        void OnExchangeFailed()
        {
            logger.debug("Exchange error");

            if (monitorTimer != null)
                monitorTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (serialPort.IsOpen)
                serialPort.Close();

            if (probing)
                return;

            SerialDirect.DetachDevice(serialPort.PortName);

            if (onDeviceLost != null)
                onDeviceLost(this);
        }

        /// <summary>
        /// Activate/deactivate the timer monitor
        /// </summary>
        /// <param name="enabled">If true this function will activate the timer monitor, else it will deactivate the timer monitor</param>
        void ScheduleMonitor(bool enabled)
        {
            if (monitorTimer != null )
            {
                if (enabled)
                    monitorTimer.Change(DefaultMonitorInterval, -1);
                else
                    monitorTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Method to start the timer monitor
        /// </summary>
        public void StartMonitor()
        {
            if (monitorTimer == null)
                monitorTimer = new System.Threading.Timer(MonitorTimerProc);
            ScheduleMonitor(true);
        }

        /// <summary>
        /// Method to stop the timer monitor
        /// </summary>
        public void StopMonitor()
        {
            onDeviceLost = null;
            if (monitorTimer != null)
                monitorTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Timer-based monitoring function, used to detect a lost device
        /// </summary>
        /// <param name="state">The state of the object</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void MonitorTimerProc(object state)
        {
            bool found = false;
            if (!serialPort.IsOpen)
            {
                try
                {
                    logger.trace("Monitor: opening the device to probe it...");
                    Open();
                    found = Probe();
                    logger.trace("Monitor: closing the device after probe");
                    Close();
                }
                catch { }
            }
            else
            {
                logger.trace("Monitor: probing the (already open) device");
                found = Probe();
            }
            if (!found)
            {
                logger.error("Device has been lost");

                if (serialPort.IsOpen)
                    serialPort.Close();

                if (onDeviceLost != null)
                    onDeviceLost(this);
            }
            else
            {
                // Re-schedule the monitoring
                ScheduleMonitor(true);
            }
        }
    }
}
