/*
 * Exchanges framed commands with a card-reader device over UDP and turns missing, malformed or
 * time-extended replies into device errors. Open finds the local interface address, resolves the
 * device, binds a local UDP port, starts an asynchronous receive loop and sends a probe. The
 * receive callback places each accepted datagram into a single-slot buffer and signals an event.
 * BulkExchange sends a frame and waits on that event. Exchange builds frames with
 * encodeSendBuffer, retries or waits through time extensions, and checks replies with
 * decodeRecvBuffer. Both send and receive update the shared sequence counters.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VeldaNix.LibCs;

using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace VeldaNix.DrariLio.Direct.PCSC
{
	public class UdpDirectDevice : NetDirectDevice, IDisposable
	{
		/// <summary>
		/// Used as the device port and the local port whenever a constructor is not given one.
		/// </summary>
		public const ushort DefaultPort = 3978;
		/// <summary>
		/// Probe timeout in milliseconds, passed to Exchange as ExchangeOptions.TimeoutMs.
		/// </summary>
		public const int DefaultProbeTimeout = 3000;
		private ushort LocalServerPort;
		private UdpClient localEndpoint;
		private IPEndPoint deviceEndpoint;

		/// <summary>
		/// Read by the receive callback on a thread-pool thread and written by Open, Close and
		/// openFailed, so it is volatile. While it is false the callback stops re-arming the
		/// receive.
		/// </summary>
		volatile bool active;
		/// <summary>
		/// Holds the counter last read from a device reply. It is echoed as the first counter of
		/// every outgoing frame.
		/// </summary>
		uint recvSequence;
		/// <summary>
		/// Incremented each time a frame is encoded, unless usePreviousSequence is set. Starting
		/// from 0, the first frame carries 1.
		/// </summary>
		uint sendSequence;
		/// <summary>
		/// Interface address found by ReadLocalIpAddress. encodeSendBuffer writes it into the
		/// reply-to field, so Open must set it before any frame is built.
		/// </summary>
		IPAddress localAddr;

		/// <summary>
		/// A zero DeviceServerPort is replaced by DefaultPort here and in the other name-based
		/// constructors. The name is resolved later, in Open.
		/// </summary>
		public UdpDirectDevice(ushort LocalServerPort, string DeviceServerName, ushort DeviceServerPort) : base(String.Format("udp://{0}:{1}~{2}", DeviceServerName, DeviceServerPort, LocalServerPort))
		{
			this.DeviceServerName = DeviceServerName;
			if (DeviceServerPort == 0)
				DeviceServerPort = DefaultPort;
			this.DeviceServerPort = DeviceServerPort;
			this.LocalServerPort = LocalServerPort;
		}

		public UdpDirectDevice(string DeviceServerName, ushort DeviceServerPort) : base(String.Format("udp://{0}:{1}", DeviceServerName, DeviceServerPort))
		{
			this.DeviceServerName = DeviceServerName;
			if (DeviceServerPort == 0)
				DeviceServerPort = DefaultPort;
			this.DeviceServerPort = DeviceServerPort;
			this.LocalServerPort = DefaultPort;
		}

		public UdpDirectDevice(string Server) : base(String.Format("udp://{0}", Server))
		{
			this.DeviceServerName = Server;
			this.DeviceServerPort = DefaultPort;
			this.LocalServerPort = DefaultPort;
		}

		/// <summary>
		/// Unlike the name-based constructors, a zero DeviceServerPort is kept as given. No
		/// resolution happens in Open because DeviceServerName stays unset.
		/// </summary>
		public UdpDirectDevice(ushort LocalServerPort, IPAddress DeviceServerAddr, ushort DeviceServerPort) : base(String.Format("udp://{0}:{1}~{2}", DeviceServerAddr.ToString(), DeviceServerPort, LocalServerPort))
		{
			this.DeviceServerAddr = DeviceServerAddr;
			this.DeviceServerPort = DeviceServerPort;
			this.LocalServerPort = LocalServerPort;
		}

		public UdpDirectDevice(IPAddress DeviceServerAddr, ushort DeviceServerPort) : base(String.Format("udp://{0}:{1}", DeviceServerAddr.ToString(), DeviceServerPort))
		{
			this.DeviceServerAddr = DeviceServerAddr;
			this.DeviceServerPort = DeviceServerPort;
			this.LocalServerPort = DefaultPort;
		}

		public UdpDirectDevice(IPAddress DeviceServerAddr) : base(String.Format("udp://{0}", DeviceServerAddr.ToString()))
		{
			this.DeviceServerAddr = DeviceServerAddr;
			this.DeviceServerPort = DefaultPort;
			this.LocalServerPort = DefaultPort;
		}

		/// <summary>
		/// The steps run in a fixed order: local address, device address, local socket, receive
		/// loop, then probe. Each failure goes through openFailed, so a partly opened socket is
		/// closed and active is cleared.
		/// </summary>
		public override bool Open()
		{ 
			try
			{
				ReadLocalIpAddress();
			}
			catch (Exception e)
			{
				logger.error("Failed to read local IP address {0}", e.Message);
				return openFailed();
			}

			// Reached if the lookup completes without an exception but yields no address.
			if (localAddr == null)
			{
				logger.error("Failed to read local IP address");
				return openFailed();
			}
			logger.info("Local IP address is {0}", localAddr.ToString());

			// A host name takes priority over any address. The name is resolved again on every
			// Open.
			if (DeviceServerName != null)
			{
				logger.trace("Resolving {0}...", DeviceServerName);

				try
				{
					IPAddress[] addrs = Dns.GetHostAddresses(DeviceServerName);
					if ((addrs == null) || (addrs.Length == 0))
					{
						logger.error("No IP address found for DNS name {0}", DeviceServerName);
						return openFailed();
					}

					// Only the first address returned by the resolver is used. Any others are
					// ignored.
					DeviceServerAddr = addrs[0];
					logger.info("{0} is {1}", DeviceServerName, DeviceServerAddr.ToString());
				}
				catch (Exception e)
				{
					logger.error("Failed to resolve DNS name {0}", DeviceServerName, e.Message);
					return openFailed();
				}
			}

			// Rebuilds the endpoint on each Open, so a new resolution result replaces the earlier
			// one.
			if (DeviceServerAddr != null)
			{
				deviceEndpoint = new IPEndPoint(DeviceServerAddr, DeviceServerPort);
			}

			if (deviceEndpoint == null)
			{
				logger.error("Device host name/address not set!");
				return openFailed();
			}

			logger.trace("Opening UDP port {0}...", LocalServerPort);

			try
			{
				// Binds IPv4 only, on LocalServerPort. A port already in use makes this throw,
				// which is reported as an open failure.
				localEndpoint = new UdpClient(LocalServerPort, System.Net.Sockets.AddressFamily.InterNetwork);
			}
			catch (Exception e)
			{
				logger.error("Failed to open local UDP port {0}: {1}", LocalServerPort, e.Message);
				localEndpoint = null;
				return openFailed();
			}

			try
			{
				// Set before BeginReceive so the callback accepts the first frame. Exchange also
				// refuses to run while this is false.
				active = true;
				localEndpoint.BeginReceive(new AsyncCallback(onIncomingFrame), null);
			}
			catch (Exception e)
			{
				logger.error("Failed to listen on local UDP port {0}: {1}", LocalServerPort, e.Message);
				return openFailed();
			}

			logger.info("Listening on UDP port {0}...", LocalServerPort);

			// The probe uses the full Exchange path, so a successful Open proves that the device
			// answered a framed command on this port.
			if (!Probe())
			{
				logger.error("No response from device to our Probe");
				return openFailed();
			}

			return true;
		}

		/// <summary>
		/// Shared cleanup for every failed Open step. It closes the socket and ignores any error
		/// from closing, then always returns false so callers can return it directly.
		/// </summary>
		private bool openFailed()
		{
			active = false;
			if (localEndpoint != null)
			{
				try
				{
					localEndpoint.Close();
				}
				catch
				{
				}
				localEndpoint = null;
			}

			return false;
		}


		/// <summary>
		/// Completion callback of the receive loop. Each datagram is passed on and the next receive
		/// is started, also after a socket error, and Close ends it by clearing active first.
		/// </summary>
		void onIncomingFrame(IAsyncResult ar)
		{ 
			if (active)
			{
				try
				{
					// Placeholder endpoint that EndReceive overwrites with the sender's address
					// and port.
					IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
					byte[] frame = localEndpoint.EndReceive(ar, ref endpoint);
					onIncomingFrame(endpoint, frame);
					// Re-arms only after the frame has been handled, so at most one receive is
					// outstanding.
					localEndpoint.BeginReceive(new AsyncCallback(onIncomingFrame), null);
				}
				catch (Exception e)
				{
					logger.error("Exception while listening on local UDP port {0}: {1}", LocalServerPort, e.Message);
					if (active && (e is SocketException))
					{
						try
						{
							localEndpoint.BeginReceive(new AsyncCallback(onIncomingFrame), null);
						}
						catch
						{
						}
					}
				}
			}
		}

		public override bool Active()
		{
			return active;
		}


		/// <summary>
		/// Clears active before closing, so the pending receive callback skips EndReceive instead
		/// of re-arming. Calling it again does nothing beyond setting active to false.
		/// </summary>
		public override void Close()
		{
			if (active || (localEndpoint != null))
				logger.debug("Closing the UDP Direct device");
			active = false;
			if (localEndpoint != null)
			{
				try
				{
					localEndpoint.Close();
				}
				catch
				{
				}
				try
				{
					localEndpoint.Dispose();
				}
				catch
				{
				}
				localEndpoint = null;
			}
		}



		/// <summary>
		/// Sends a command with CLA 0x00 and a single zero payload byte. Any reply that passes
		/// Exchange's checks counts as success.
		/// </summary>
		bool Probe()
		{
			logger.info("Sending probe to {0}...", deviceEndpoint.ToString());

			DirectDevice.ExchangeOptions options = new DirectDevice.ExchangeOptions();
			options.HideExchanges = false;
			options.TimeoutMs = DefaultProbeTimeout;
			byte[] recv;
			return Exchange(0x00, new byte[1], out recv, options);
		}

		#region IDisposable Support
		private bool disposedValue = false; // Pour détecter les appels redondants

		/// <summary>
		/// Releases the socket only on the first call. disposedValue makes later calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				logger.debug("UDP Direct device dispose...");
        
				if (localEndpoint != null)
				{
					try
					{
						localEndpoint.Close();
					}
					catch
					{
					}
					try
					{
						localEndpoint.Dispose();
					}
					catch
					{
					}
					localEndpoint = null;
				}

				disposedValue = true;
			}
		}

		// Ce code est ajouté pour implémenter correctement le modèle supprimable.
		public override void Dispose()
		{
			// Ne modifiez pas ce code. Placez le code de nettoyage dans Dispose (bool).
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion


		/// <summary>
		/// Release only delegates to Close, so the device can be opened again afterwards.
		/// </summary>
		public override void Release()
		{
			logger.trace("Release");
			Close();

		}




		// ReadLocalIpAddress
		// Recherche l'adresse IP de la carte réseau utilisée pour accéder à
		// l'extérieur (c'est-à-dire, avec la route la moins "chère")
		//
		// Ceci se fait en essayant de se connecter sur l'adresse IP (bidon)
		// 8.8.8.8, port 65530 (UDP)
		//
		// L'appel RÉseau à Connect() n'est jamais fait, c'est une RUST
		private void ReadLocalIpAddress()
		{
			// A connected datagram socket sends nothing on Connect. The system still picks a route
			// and binds the matching local interface, which LocalEndPoint then reports.
			using (Socket sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.IP))
			{
				sock.Connect("8.8.8.8", 65530);
				IPEndPoint endPoint = sock.LocalEndPoint as IPEndPoint;
				// A failure here throws, and Open catches it and reports the open as failed.
				this.localAddr = endPoint.Address;
			}
		}

		/// <summary>
		/// Hands a received datagram to BulkExchange through bulkInBuffer and bulkInReceived.
		/// </summary>
		private void onIncomingFrame(IPEndPoint endpoint, byte[] frame)
		{
			// Only the address is compared, so a frame from the device's host is accepted whatever
			// its source port.
			if ((deviceEndpoint != null) && !endpoint.Address.Equals(deviceEndpoint.Address))
			{
				logger.debug("Ignoring frame from {0}", endpoint.ToString());
				return;
			}

			if (!bulkInQuiet)
				logger.debug("{0}>{1}", endpoint.ToString(), BinConvert.ToHex(frame));

			// Only one slot exists: a second frame arriving before BulkExchange reads the slot
			// replaces the first.
			this.bulkInBuffer = frame;
			this.bulkInReceived.Set();
		}

		/// <summary>
		/// Treats a short send count as a failure. The quiet flag only suppresses the hex log.
		/// </summary>
		private bool BulkOutSend(IPEndPoint endpoint, byte[] send_buffer, bool quiet)
		{
			if (!quiet)
				logger.debug("{0}<{1}", endpoint.ToString(), BinConvert.ToHex(send_buffer));

			int sent = localEndpoint.Send(send_buffer, send_buffer.Length, endpoint);
			if (sent < send_buffer.Length)
			{
				logger.warning("Failed to send to {0}", endpoint.ToString());
				return false;
			}

			return true;
		}

		private bool BulkOutSend(byte[] send_buffer, bool quiet)
		{
			return BulkOutSend(deviceEndpoint, send_buffer, quiet);
		}

		/// <summary>
		/// Single-slot mailbox shared between the receive callback and BulkExchange. bulkInQuiet
		/// also silences the callback's log line during quiet exchanges.
		/// </summary>
		ManualResetEvent bulkInReceived = new ManualResetEvent(false);
		byte[] bulkInBuffer;
		bool bulkInQuiet;

		/// <summary>
		/// Returns null on send failure or timeout and sets CommunicationError. A null send_buffer
		/// only waits, which Exchange uses after a time extension.
		/// </summary>
		private byte[] BulkExchange(byte[] send_buffer, uint timeout_ms, bool quiet)
		{
			bulkInQuiet = quiet;
			// Cleared before sending, so a signal left by an earlier frame cannot end this wait at
			// once.
			bulkInReceived.Reset();

			if (send_buffer != null)
			{
				logger.debug("Sending command for answer");
				if (!BulkOutSend(send_buffer, quiet))
				{
					logger.warning("Bulk !SEND");
					this.bulkInQuiet = false;
					SetLastDeviceError(DeviceError.CommunicationError);
					return null;
				}
			}

			logger.debug("Waiting for answer (timeout={0}ms)", timeout_ms);
			// A timeout of 0 only checks whether a frame has already arrived and does not block.
			if (!bulkInReceived.WaitOne((int)timeout_ms))
			{
				if (timeout_ms > 0)
					logger.warning("BulkOut->In TIMEOUT (after {0}ms)", timeout_ms);
				else
					logger.trace("No response from the device");
				SetLastDeviceError(DeviceError.CommunicationError);
				this.bulkInQuiet = false;
				return null;
			}

			// The slot is emptied once taken, and quiet logging is switched back off.
			byte[] response = bulkInBuffer;
			bulkInBuffer = null;
			this.bulkInQuiet = false;
			return response;
		}


		/// <summary>
		/// Bits of the header's flags byte. Each set bit adds a fixed-size field after the 6-byte
		/// header, in the order these bits are listed.
		/// </summary>
		const byte FLAG_REPLY_TO = 0x01;
		const byte FLAG_MAC_ADDRESS = 0x02;
		const byte FLAG_SESSION_TOKEN = 0x04;
		const byte FLAG_SEQUENCE_COUNTERS = 0x08;
		const byte FLAG_NONCE = 0x10;
		const byte FLAG_HMAC = 0x20;

		/// <summary>
		/// When set, the next encodeSendBuffer call reuses the current sendSequence instead of
		/// incrementing it, then clears the flag.
		/// </summary>
		bool usePreviousSequence;

		/// <summary>
		/// Logs each field of a frame, walking the optional fields in the same order as
		/// encodeSendBuffer. It stops at the first field that would run past the end of the buffer.
		/// </summary>
		void traceBuffer(byte[] buffer)
		{
			if ((buffer == null) || (buffer.Length < 6))
			{
				logger.trace("\tBuffer too short");
				return;
			}
			logger.trace("\tPCB={0:X02}", buffer[0]);
			logger.trace("\tCLA={0:X02}", buffer[1]);
			byte flags = buffer[2];
			logger.trace("\tFlags={0:X02}", flags);

			uint length = (BinUtils.ToDword(BinUtils.Copy(buffer, 2, 4), BinUtils.Endianness.Little) & 0x00FFFFFF) + 7;
			if (buffer.Length != length)
				logger.trace("\tLength={0} but got {1}", length, buffer.Length);
			else
				logger.trace("\tLength={0}", length);

			int idx = 6;

			if ((flags & FLAG_REPLY_TO) != 0)
			{
				if (idx + 6 > buffer.Length)
				{
					logger.trace("\tBuffer too short");
					return;
				}
				byte[] replyTo = BinUtils.Copy(buffer, idx, 6);
				idx += 6;
				logger.debug("\tReplyTo:{0}", BinConvert.ToHex(replyTo));
				logger.trace("\tReplyToAddr={0}.{1}.{2}.{3}", replyTo[0], replyTo[1], replyTo[2], replyTo[3]);
				// The reply-to port is read big-endian, matching encodeSendBuffer. Bytes 0x0F 0x8A
				// give 3978.
				ushort replyToPort = (ushort)(replyTo[4] * 256 + replyTo[5]);
				logger.trace("\tReplyToPort={0}", replyToPort);
			}
			if ((flags & FLAG_MAC_ADDRESS) != 0)
			{
				if (idx + 6 > buffer.Length)
				{
					logger.trace("\tBuffer too short");
					return;
				}
				logger.trace("\tMacAddress={0}", BinConvert.ToHex(buffer, idx, 6));
				idx += 6;
			}
			if ((flags & FLAG_SESSION_TOKEN) != 0)
			{
				if (idx + 16 > buffer.Length)
				{
					logger.trace("\tBuffer too short");
					return;
				}
				logger.trace("\tSessionToken={0}", BinConvert.ToHex(buffer, idx, 16));
				idx += 16;
			}
			if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
			{
				if (idx + 8 > buffer.Length)
				{
					logger.trace("\tBuffer too short");
					return;
				}
				byte[] seq = BinUtils.Copy(buffer, idx, 8);
				idx += 8;
				logger.debug("\tSequenceCounters:{0}", BinConvert.ToHex(seq));
				logger.trace("\tAckSequence={0}", BinUtils.ToDword(BinUtils.Copy(seq, 0, 4)));
				logger.trace("\tNextSequence={0}", BinUtils.ToDword(BinUtils.Copy(seq, 4, 4)));
			}
			if ((flags & FLAG_NONCE) != 0)
			{
				if (idx + 16 > buffer.Length)
				{
					logger.trace("\tBuffer too short");
					return;
				}
				logger.trace("\tNonce={0}", BinConvert.ToHex(buffer, idx, 16));
				idx += 16;
			}
			if ((flags & FLAG_HMAC) != 0)
			{
				if (idx + 32 > buffer.Length)
				{
					logger.trace("\tBuffer too short");
					return;
				}
				// With the HMAC flag set, the last 32 bytes are shown as the MAC and everything
				// between the fields and the MAC as payload.
				logger.trace("\tPayload={0}", BinConvert.ToHex(buffer, idx, buffer.Length - 32 - idx));
				logger.trace("\tMAC={0}", BinConvert.ToHex(buffer, buffer.Length - 32, 32));
			}
			else
			{
				logger.trace("\tPayload={0}", BinConvert.ToHex(buffer, idx, buffer.Length - idx));
			}
		}

		/// <summary>
		/// Builds a frame: a 6-byte header, optional fields in flag order, the payload, then a
		/// zeroed 32-byte trailer if the HMAC flag is set. The array starts zero-filled, so the
		/// skipped token and nonce fields and the trailer stay zero.
		/// </summary>
		byte[] encodeSendBuffer(byte pcb, byte cla, byte flags, byte[] payload)
		{
			int encodedLength = 6;

			if ((flags & FLAG_REPLY_TO) != 0)
				encodedLength += 6;
			if ((flags & FLAG_MAC_ADDRESS) != 0)
				encodedLength += 6;
			if ((flags & FLAG_SESSION_TOKEN) != 0)
				encodedLength += 16;
			if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
				encodedLength += 8;
			if ((flags & FLAG_NONCE) != 0)
				encodedLength += 16;
			if ((flags & FLAG_HMAC) != 0)
				encodedLength += 32;

			// A null payload becomes one zero byte, so every frame carries at least one payload
			// byte.
			if (payload == null)
			{
				payload = new byte[1];
				encodedLength++;
			}
			else
			{
				encodedLength += payload.Length;
			}

			byte[] encoded = new byte[encodedLength];
			encoded[0 /*pcb*/] = pcb;
			encoded[1 /*cla*/] = cla;
			encoded[2 /*flags*/] = flags;
			encoded[3 /*reserved*/] = 0x00;
			// The length field is big-endian and excludes 7 bytes. With reply-to, MAC and sequence
			// counters plus one payload byte, the frame is 6+6+6+8+1=27 bytes and the field holds
			// 20.
			encoded[4] = (byte) ((encodedLength - 7) / 256);
			encoded[5] = (byte) ((encodedLength - 7) % 256);

			int idx = 6;
			if ((flags & FLAG_REPLY_TO) != 0)
			{
				// Writes the four IPv4 address bytes, then the local port big-endian. localAddr
				// must already be set by Open.
				byte[] replyTo = localAddr.GetAddressBytes();
				encoded[idx++] = replyTo[0];
				encoded[idx++] = replyTo[1];
				encoded[idx++] = replyTo[2];
				encoded[idx++] = replyTo[3];
				encoded[idx++] = (byte) ((LocalServerPort >> 8) & 0xFF);
				encoded[idx++] = (byte) ((LocalServerPort >> 0) & 0xFF);
			}
			if ((flags & FLAG_MAC_ADDRESS) != 0)
			{
				// The MAC field is always sent as six 0xFF bytes.
				encoded[idx++] = 0xFF;
				encoded[idx++] = 0xFF;
				encoded[idx++] = 0xFF;
				encoded[idx++] = 0xFF;
				encoded[idx++] = 0xFF;
				encoded[idx++] = 0xFF;
			}
			if ((flags & FLAG_SESSION_TOKEN) != 0)
			{
				// The session token is skipped and left as zeros.
				idx += 16;
			}
			if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
			{
				// The counters are written most significant byte first: recvSequence, then
				// sendSequence.
				encoded[idx++] = (byte)((recvSequence >> 24) & 0xFF);
				encoded[idx++] = (byte)((recvSequence >> 16) & 0xFF);
				encoded[idx++] = (byte)((recvSequence >> 8) & 0xFF);
				encoded[idx++] = (byte)((recvSequence >> 0) & 0xFF);
				// A flag set during an Exchange retry is consumed here by the next frame built,
				// which then repeats the current sendSequence.
				if (usePreviousSequence)
				{
					usePreviousSequence = false;
				}
				else
				{
					sendSequence++;
				}
				encoded[idx++] = (byte)((sendSequence >> 24) & 0xFF);
				encoded[idx++] = (byte)((sendSequence >> 16) & 0xFF);
				encoded[idx++] = (byte)((sendSequence >> 8) & 0xFF);
				encoded[idx++] = (byte)((sendSequence >> 0) & 0xFF);
			}
			// The nonce is skipped and left as zeros.
			if ((flags & FLAG_NONCE) != 0)
				idx += 16;
			for (int i = 0; i < payload.Length; i++)
				encoded[idx++] = payload[i];

			return encoded;
		}

		/// <summary>
		/// Validates the length field and skips the optional fields. It returns the payload and
		/// stores the device's counter in recvSequence. Every length failure sets a device error
		/// and returns false with a null payload.
		/// </summary>
		bool decodeRecvBuffer(byte[] recvBuffer, out byte cla, out byte flags, out byte[] payload)
		{
			if ((recvBuffer == null) || (recvBuffer.Length < 6))
			{
				logger.warning("LENgth error (too short)");
				SetLastDeviceError(DeviceError.ResponseTruncated);
				cla = 0;
				flags = 0;
				payload = null;
				return false;
			}

			// The frame size must equal the length field plus 7. A 27-byte frame needs the field
			// to hold 20. A larger frame is a protocol violation and a smaller one is truncated.
			int recvLen = 7 + recvBuffer[4]*256 + recvBuffer[5];
			if (recvBuffer.Length == recvLen)
			{
				logger.debug("LENgth is OK");
			}
			else if (recvBuffer.Length > recvLen)
			{
				logger.warning("LENgth error (too long)");
				SetLastDeviceError(DeviceError.ProtocolViolation);
				cla = 0;
				flags = 0;
				payload = null;
				return false;
			}
			else if (recvBuffer.Length < recvLen)
			{
				logger.warning("LENgth error (too short)");
				SetLastDeviceError(DeviceError.ResponseTruncated);
				cla = 0;
				flags = 0;
				payload = null;
				return false;
			}

			cla = recvBuffer[1];
			flags = recvBuffer[2];

			// Fields are skipped in the same order encodeSendBuffer writes them, so their sizes
			// must stay in step with it.
			int idx = 6;
			if ((flags & FLAG_REPLY_TO) != 0)
			{
				idx += 4; // IP address is 4 bytes
				idx += 2; // UDP port is 2 bytes
			}
			if ((flags & FLAG_MAC_ADDRESS) != 0)
				idx += 6; // MAC address is 6 bytes
			if ((flags & FLAG_SESSION_TOKEN) != 0)
				idx += 16; // Session token is 16 bytes
			if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
			{
				idx += 4; // AckSequence is 4 bytes
				idx += 4; // NextSequence is 4 bytes, but beware that this is the NEXT value
			}
			if ((flags & FLAG_NONCE) != 0)
				idx += 16; // Nonce is 16 bytes

			// Rejects flags whose fields and trailer would extend past the frame, before any copy
			// is attempted.
			int trailerLen = ((flags & FLAG_HMAC) != 0) ? 32 : 0;
			if (idx + trailerLen > recvBuffer.Length)
			{
				logger.warning("LENgth error (fields exceed frame)");
				SetLastDeviceError(DeviceError.ProtocolViolation);
				payload = null;
				return false;
			}

			if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
			{
				// Points at the second 4-byte counter by stepping back over the nonce, if present,
				// and then 4 bytes.
				int seqIdx = idx - (((flags & FLAG_NONCE) != 0) ? 16 : 0) - 4;
				recvSequence = BinUtils.ToDword(BinUtils.Copy(recvBuffer, seqIdx, 4));
			}

			if ((flags & FLAG_HMAC) != 0)
			{
				// Payload = ....HMAC
				payload = BinUtils.Copy(recvBuffer, idx, recvBuffer.Length - 32 - idx);
			}
			else
			{
				// Payload = ....
				payload = BinUtils.Copy(recvBuffer, idx, recvBuffer.Length - idx);
			}

			return true;
		}

		/// <summary>
		/// Sends one command and loops only on time extensions. Without options it uses
		/// DefaultDeviceTimeout. Every return sets the last device error except the no-response
		/// returns, which keep the error set by BulkExchange.
		/// </summary>
		public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
		{
			bool requestTimeExtension = false;

			bool hideExchanges = false;
			uint timeout = DefaultDeviceTimeout;
			if (options != null)
			{
				hideExchanges = options.HideExchanges;
				timeout = options.TimeoutMs;
			}

			while (true)
			{
				recv = null;
				if (!active)
				{
					logger.trace("Device has been closed or lost");
					SetLastDeviceError(DeviceError.NotOpen);
					return false;
				}

				// Rebuilt on every pass, including time-extension passes that send nothing, so
				// each pass advances sendSequence unless usePreviousSequence is set.
				byte[] send_buffer = encodeSendBuffer(0x00, cla, FLAG_REPLY_TO | FLAG_MAC_ADDRESS | FLAG_SEQUENCE_COUNTERS, send);

				if (!hideExchanges)
				{
					logger.debug("<" + BinConvert.ToHex(send_buffer));
					traceBuffer(send_buffer);
				}

				byte[] recv_buffer;
				// After a time extension, nothing is resent: the same timeout is waited again,
				// with no retries.
				if (requestTimeExtension)
				{
					BeforeExchange(0);
					recv_buffer = BulkExchange(null, timeout, hideExchanges); // Don't send anything!
					if (recv_buffer == null)
					{
						logger.warning("No response");
						return false;
					}

					AfterExchange(recv_buffer.Length);
				}
				else {
					const int RetryCount = 3;

					// After the first timeout, the same frame is resent up to 3 times with 2000 ms
					// each. With the 3000 ms probe timeout, giving up takes about 3000+3×2000=9000
					// ms.
					int retryCount = RetryCount;

					BeforeExchange(send_buffer.Length);
					recv_buffer = BulkExchange(send_buffer, timeout, hideExchanges);
					if (recv_buffer == null)
					{
						while (retryCount != 0)
						{
							// The frame is built again with the same sequence, which clears
							// the flag.
							this.usePreviousSequence = true;
							send_buffer = encodeSendBuffer(0x00, cla, FLAG_REPLY_TO | FLAG_MAC_ADDRESS | FLAG_SEQUENCE_COUNTERS, send);
							BeforeExchange(send_buffer.Length);
							recv_buffer = BulkExchange(send_buffer, 2000 /* 2s again */, true);
							if (recv_buffer == null)
							{
								logger.warning("No response, retrying");
								retryCount--;
							}
							else
							{
								Console.WriteLine("answer");
								break;
							}
						}

						// The counter is still nonzero whenever a retry got an answer, so zero
						// means all retries failed.
						if (retryCount == 0)
						{
							return false;
						}
					}

					AfterExchange(recv_buffer.Length);
				}

				if (!hideExchanges)
				{
					logger.debug(">" + BinConvert.ToHex(recv_buffer));
					traceBuffer(recv_buffer);
				}

				if (recv_buffer.Length < 6)
				{
					logger.warning("Response too short");
					SetLastDeviceError(DeviceError.ProtocolViolation);
					return false;
				}

				if (!requestTimeExtension && (0x80 != (recv_buffer[0] & 0x80)))
				{
					logger.warning("Wrong PCB");
					SetLastDeviceError(DeviceError.ProtocolViolation);
					return false;
				}

				byte recv_cla, recv_flags;
				if (!decodeRecvBuffer(recv_buffer, out recv_cla, out recv_flags, out recv))
				{
					logger.warning("Protocol error");
					SetLastDeviceError(DeviceError.ProtocolViolation);
					return false;
				}

				// A reply with CLA 0x00 and a single payload byte carries a device status. 0xF0
				// asks for more time, and any other value is logged but still checked like a
				// normal reply.
				if (recv_cla == 0x00 && recv.Length == 1)
				{
					byte error = recv[0];
					if (error == 0xF0)
					{
						logger.trace("Time extension");
						requestTimeExtension = true;
						usePreviousSequence = true;
						continue;
					}
					else
					{
						logger.trace("Protocol error {0:X02} signaled by the device", error);
					}
				}

				// Skipped once a time extension has occurred, so a reply that follows a time
				// extension is accepted with any CLA.
				if (!requestTimeExtension && (recv_buffer[1] != send_buffer[1]))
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
		/// Prepends cmd to the data and splits the reply payload into its first byte, sta, and the
		/// rest. A reply payload of 00 AA BB gives sta 0x00 and recv_data AA BB.
		/// </summary>
		public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] recv_data, ExchangeOptions options)
		{
			byte[] tmp;
			if (send_data != null)
			{
				tmp = new byte[1 + send_data.Length];
				tmp[0] = cmd;
				Array.Copy(send_data, 0, tmp, 1, send_data.Length);
			}
			else
			{
				tmp = new byte[1];
				tmp[0] = cmd;
			}
			// tmp is reused as the output, so from here on it holds the reply payload, not the
			// command.
			if (!Exchange(cla, tmp, out tmp, options))
			{
				sta = 0;
				recv_data = null;
				return false;
			}

			if ((tmp == null) || (tmp.Length < 1))
			{
				logger.warning("Response too short");
				SetLastDeviceError(DeviceError.ProtocolViolation);
				sta = 0;
				recv_data = null;
				return false;
			}

			// Every successful exchange reports the status byte through SetLastDeviceStatus,
			// whatever its value.
			sta = tmp[0];
			SetLastDeviceStatus(sta);
			recv_data = new byte[tmp.Length - 1];
			Array.Copy(tmp, 1, recv_data, 0, recv_data.Length);
			return true;
		}
	}
}
