using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

using Evrivik.Classes;

namespace Evrivik.Protocols
{
	/// <summary>
	/// EVRIVIK RF device based on Telit module. 
	/// </summary>
	public class RFiTelitDevice : IPhysicalDevice, IDisposable
	{
		/// <summary>
		/// Object for holding telit RF device settings.
		/// </summary>
		public class RFiTelitDeviceSettings
		{
			/// <summary>
			/// Creates RFiTelitDeviceSettings.
			/// </summary>
			public RFiTelitDeviceSettings()
			{
				// Defaults for a settings object built without comm settings. Nothing here checks
				// ranges; the values are stored as given.
				Mode = 9;
				Subband = 10;
				Channel = 1;
				RFSpeed = 3;
				RFPower = 7;
				RFFlags = 245;
				AESKey = "0000000000000000";
				LPMode = 5;
				WORPeriod = 1000;
				WORDuration = 10;
				WORTimeout = 2000;
				PLLong = 5000;
				PLShort = 8;
				WORTxDelay = 10;
				TXNumRetries = 2;
				TXLBT = 0;
				TXRndTime = 0;
				TXTimeout = 5;
				PromiscuousMode = false;
			}

			/// <summary>
			/// Creates RFiTelitDeviceSettings from RFiTelitCommSettings.
			/// </summary>
			/// <param name="settings">Settings.</param>
			public RFiTelitDeviceSettings(RFiTelitCommSettings settings)
			{
				// Field-by-field copy. A new property must be added to all three constructors, or
				// it silently keeps its default of 0, false or null.
				Mode = settings.Mode;
				Subband = settings.Subband;
				Channel = settings.Channel;
				RFSpeed = settings.RFSpeed;
				RFPower = settings.RFPower;
				RFFlags = settings.RFFlags;
				AESKey = settings.AESKey;
				LPMode = settings.LPMode;
				WORPeriod = settings.WORPeriod;
				WORDuration = settings.WORDuration;
				WORTimeout = settings.WORTimeout;
				PLLong = settings.PLLong;
				PLShort = settings.PLShort;
				WORTxDelay = settings.WORTxDelay;
				TXNumRetries = settings.TXNumRetries;
				TXLBT = settings.TXLBT;
				TXRndTime = settings.TXRndTime;
				TXTimeout = settings.TXTimeout;
				PromiscuousMode = settings.PromiscuousMode;
			}

			/// <summary>
			/// Creates RFiTelitDeviceSettings from RFiTelitDeviceSettings.
			/// </summary>
			/// <param name="settings">Settings.</param>
			public RFiTelitDeviceSettings(RFiTelitDeviceSettings settings)
			{
				// Same copy as above, taken from another device settings object. AESKey shares the
				// string reference, which is harmless because strings are immutable.
				Mode = settings.Mode;
				Subband = settings.Subband;
				Channel = settings.Channel;
				RFSpeed = settings.RFSpeed;
				RFPower = settings.RFPower;
				RFFlags = settings.RFFlags;
				AESKey = settings.AESKey;
				LPMode = settings.LPMode;
				WORPeriod = settings.WORPeriod;
				WORDuration = settings.WORDuration;
				WORTimeout = settings.WORTimeout;
				PLLong = settings.PLLong;
				PLShort = settings.PLShort;
				WORTxDelay = settings.WORTxDelay;
				TXNumRetries = settings.TXNumRetries;
				TXLBT = settings.TXLBT;
				TXRndTime = settings.TXRndTime;
				TXTimeout = settings.TXTimeout;
				PromiscuousMode = settings.PromiscuousMode;
			}

			/// <summary>
			/// Operational mode
			/// </summary>
			public int Mode { get; set; }

			/// <summary>
			/// Working frequency
			/// </summary>
			public int Subband { get; set; }

			/// <summary>
			/// Working channel
			/// </summary>
			public int Channel { get; set; }

			/// <summary>
			/// Working speed
			/// </summary>
			public int RFSpeed { get; set; }

			/// <summary>
			/// RF Power
			/// </summary>
			public int RFPower { get; set; }

			/// <summary>
			/// RF Flags
			/// </summary>
			public int RFFlags { get; set; }

			/// <summary>
			/// AES key
			/// </summary>
			public string AESKey { get; set; }

			/// <summary>
			/// Low power mode
			/// </summary>
			public int LPMode { get; set; }

			/// <summary>
			/// WOR transmission period [ms]
			/// </summary>
			public int WORPeriod { get; set; }

			/// <summary>
			/// WOR transmission duration [ms]
			/// </summary>
			public int WORDuration { get; set; }

			/// <summary>
			/// WOR transmission timeout [ms]
			/// </summary>
			public int WORTimeout { get; set; }

			/// <summary>
			/// Long preamble duration [ms]
			/// </summary>
			public int PLLong { get; set; }

			/// <summary>
			/// Short preamble duration [ms]
			/// </summary>
			public int PLShort { get; set; }

			/// <summary>
			/// Delay before sending the response in WOR transmitter mode (unit of 50ms)
			/// </summary>
			public int WORTxDelay { get; set; }

			/// <summary>
			/// TX number of retries
			/// </summary>
			public int TXNumRetries { get; set; }

			/// <summary>
			/// Last been before transmitting the message [ms]
			/// </summary>
			public int TXLBT { get; set; }

			/// <summary>
			/// Random backoff time between consecutive retries [ms]
			/// </summary>
			public int TXRndTime { get; set; }

			/// <summary>
			/// TX timeout [s]
			/// </summary>
			public int TXTimeout { get; set; }

			/// <summary>
			/// Promiscuous mode
			/// </summary>
			public bool PromiscuousMode { get; set; }
		}

		SerialPort serialPort;
		bool wasOpened;
		RFiTelitCommSettings settings;
		/// <summary>
		/// Volatile because the SerialPort DataReceived thread reads it while Initialization sets
		/// and clears it on the caller's thread.
		/// </summary>
		volatile bool isInitialization;
		/// <summary>
		/// Holds the text of every AT command and reply, one per line. Nothing here clears it, so
		/// each further Open appends to the same history.
		/// </summary>
		StringBuilder initializationProgress = new StringBuilder();
		/// <summary>
		/// Raw reply bytes of the current AT exchange. Each SendATRequest clears it before writing
		/// its command.
		/// </summary>
		BinaryBuffer ATResponseData = new BinaryBuffer();
		event DeviceOperationEventHandler operationOccured;

		/// <summary>
		/// Creates new instance of RFiTelitDevice.
		/// </summary>
		/// <param name="settings">RFiTelit communication settings.</param>
		/// <exception cref="System.ArgumentNullException">settings cannot be null.</exception>
		public RFiTelitDevice(RFiTelitCommSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException("settings cannot be null");
			// A clone is kept, so Initialization and Write read the clone's values rather than the
			// caller's object, which may change later.
			this.settings = (RFiTelitCommSettings)settings.Clone();

			// The port comes from the passed settings. The handler is attached once here and stays
			// for the device's lifetime.
			this.serialPort = settings.GetSerialPort(false);
			this.serialPort.DataReceived += SerialPortDataReceived;
		}

		/// <summary>
		/// Event of device operation.
		/// </summary>
		public event DeviceOperationEventHandler OperationOccured
		{
			// Lock-free subscribe: the combine is retried until no other thread changed the
			// delegate between the read and the swap.
			add
			{
				DeviceOperationEventHandler t;
				DeviceOperationEventHandler newOperationOccured;

				do
				{
					t = operationOccured;
					newOperationOccured = (DeviceOperationEventHandler)System.Delegate.Combine(t, value);
				} while (Interlocked.CompareExchange(ref operationOccured, newOperationOccured, t) != t);
			}

			// Lock-free unsubscribe, with the same retry rule as add.
			remove
			{
				DeviceOperationEventHandler t;
				DeviceOperationEventHandler newOperationOccured;

				do
				{
					t = operationOccured;
					newOperationOccured = (DeviceOperationEventHandler)System.Delegate.Remove(t, value);
				} while (Interlocked.CompareExchange(ref operationOccured, newOperationOccured, t) != t);
			}
		}

		/// <summary>
		/// Serial port handle which is used in the RFiTelitDevice.
		/// </summary>
		public SerialPort SerialPort
		{
			get { return serialPort; }
		}

		/// <summary>
		/// Firmware version of the device.
		/// </summary>
		public string VersionFirmware { get; private set; }

		/// <summary>
		/// Bootloader version of the device.
		/// </summary>
		public string VersionBootloader { get; private set; }

		/// <summary>
		/// Serial number of the device.
		/// </summary>
		public string SerialNumber { get; private set; }

		/// <summary>
		/// Indicates whether the initialization is in progress.
		/// </summary>
		public bool IsInitialization
		{
			get { return isInitialization; }
			private set { isInitialization = value; }
		}

		/// <summary>
		/// Get the content of the log file after initialization.
		/// </summary>
		public string InitializationProgressHistory
		{
			get { return initializationProgress.ToString(); }
		}

		/// <summary>
		/// Runs on a SerialPort worker thread. During initialization, incoming bytes are consumed
		/// here into the AT buffer and never reach DataReceived subscribers. Each CR decrements the
		/// awaited count, and at zero or below the waiting request is released. Example: AT/V
		/// awaits 2, so the request is released only after both reply lines have arrived.
		/// </summary>
		void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			if (IsInitialization)
			{
				// No request has been armed yet, so the bytes stay in the port buffer. The next
				// SendATRequest discards them before writing.
				ManualResetEvent wait = ATRequestWait;
				if (wait == null)
					return;

				byte[] buffer = new byte[BytesToRead];
				Read(buffer, 0, buffer.Length);
				ATResponseData.SetBlock(ATResponseData.Size, buffer);
				foreach (byte b in buffer)
					if (b == '\r')
						Interlocked.Decrement(ref AwaitedCRCount);
				
				// A reply that comes after its request returned or timed out finds the request's
				// event already disposed; there is nothing left to release then.
				if (AwaitedCRCount <= 0)
					try { wait.Set(); }
					catch (ObjectDisposedException) { }
			}
			else
			{
				// Outside initialization this only signals; subscribers must read the bytes
				// themselves through Read or ReadByte. The handler is read once, so an unsubscribe
				// in between cannot leave it null.
				PhysicalDeviceDataReceivedEventHandler handler = dataReceived;
				if (handler != null)
					handler(this, new EventArgs());
			}
		}

		/// <summary>
		/// Indicates whether the connection with the device is opened.
		/// </summary>
		public bool IsOpen
		{
			get { return serialPort != null && serialPort.IsOpen; }
		}

		/// <summary>
		/// Number of bytes available to be read.
		/// </summary>
		/// <exception cref="Evrivik.Protocols.ConnectionLostException">There was a loss of connection (opened already).</exception>
		/// <exception cref="System.InvalidOperationException">Connection was not opened before.</exception>
		public int BytesToRead
		{
			get
			{
				if (IsOpen)
					return serialPort.BytesToRead;
				else
				{
					// wasOpened separates a connection that dropped after a successful Open from
					// one that was never opened.
					if (wasOpened)
						throw new ConnectionLostException();
					else
						throw new InvalidOperationException();
				}
			}
		}

		/// <summary>
		/// Reads one byte from device input buffer. Buffer MUST contain at least one byte. 
		/// </summary>
		/// <returns>Red byte.</returns>
		/// <exception cref="Evrivik.Protocols.ConnectionLostException">There was a loss of connection (opened already).</exception>
		/// <exception cref="System.InvalidOperationException">Connection was not opened before.</exception>
		/// <exception cref="System.IO.EndOfStreamException">The operation completed prior to reading the specified number of bytes into the underlying buffer.</exception>
		public int ReadByte()
		{
			if (IsOpen)
				return serialPort.ReadByte();
			else
			{
				if (wasOpened)
					throw new ConnectionLostException();
				else
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Reads block of data from device input buffer. Asynchronous.
		/// </summary>
		/// <param name="buffer">An array of Byte values that contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source. </param>
		/// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream.</param>
		/// <param name="count">The maximum number of bytes to be read from the current stream.</param>
		/// <returns>Number of succesfuly read bytes. </returns>
		/// <exception cref="Evrivik.Protocols.ConnectionLostException">There was a loss of connection (opened already).</exception>
		/// <exception cref="System.InvalidOperationException">Connection was not opened before.</exception>
		/// <exception cref="System.ArgumentException">The sum of offset and count is larger than the buffer length.</exception>
		/// <exception cref="System.ArgumentNullException">buffer is null.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException">offset, count or timeout is negative. </exception>
		/// <exception cref="System.TimeoutException">No bytes were available to read.</exception>
		public int Read(byte[] buffer, int offset, int count)
		{
			if (IsOpen)
				return serialPort.Read(buffer, offset, count);
			else
			{
				if (wasOpened)
					throw new ConnectionLostException();
				else
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Writes 1 byte to device output buffer.
		/// </summary>
		/// <param name="b">Byte to write.</param>
		/// <exception cref="Evrivik.Protocols.ConnectionLostException">There was a loss of connection (opened already).</exception>
		/// <exception cref="System.InvalidOperationException">Connection was not opened before.</exception>
		/// <exception cref="System.ObjectDisposedException">The stream has been closed.</exception>
		/// <exception cref="System.IO.IOException">Write operation error.</exception>
		public void WriteByte(byte b)
		{
			// write byte to the buffered output byte array
			this.Write(new byte[1] { b }, 0, 1);
		}

		/// <summary>
		/// Writes a block of bytes to device output buffer.
		/// </summary>
		/// <param name="buffer">Array of bytes. This method copies "count" bytes from buffer to the output stream.</param>
		/// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the output stream.</param>
		/// <param name="count">The number of bytes to be written to the current stream.</param>
		/// <exception cref="Evrivik.Protocols.ConnectionLostException">There was a loss of connection (opened already).</exception>
		/// <exception cref="System.InvalidOperationException">Connection was not opened before.</exception>
		/// <exception cref="System.ArgumentNullException">Buffer is null.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException">Offset or count is negative.</exception>
		/// <exception cref="System.ArgumentException">Offset subtracted from the buffer length is less than count.</exception>
		/// <exception cref="System.ObjectDisposedException">The stream has been closed.</exception>
		/// <exception cref="System.IO.IOException">Write operation error.</exception>
		public void Write(byte[] buffer, int offset, int count)
		{
			if (IsOpen)
			{
				serialPort.Write(buffer, offset, count);

				// After initialization, every write is followed by Thread.Sleep(TXTimeout), a
				// value in milliseconds. AT writes during initialization skip this pause, so it
				// does not eat into their short reply timeouts.
				if (!IsInitialization)
					Thread.Sleep(settings.TXTimeout);
			}
			else
			{
				if (wasOpened)
					throw new ConnectionLostException();
				else
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Opens connection with device.
		/// </summary>
		/// <exception cref="Evrivik.Protocols.ConnectionException">Opening connection error.</exception>
		public void Open()
		{
			try
			{
				if (serialPort != null)
				{
					if (!serialPort.IsOpen)
					{
						serialPort.Open();
						// DTR and RTS are applied only after Open, so they take effect on the live
						// port.
						serialPort.DtrEnable = settings.DTR;
						serialPort.RtsEnable = settings.RTS;
						// Runs before wasOpened is set. If it throws, initialization ends and the
						// port is closed again, so a later Open starts over.
						try
						{
							Initialization();
						}
						catch
						{
							IsInitialization = false;
							serialPort.Close();
							throw;
						}
						wasOpened = true;
					}
				}
			}
			catch (ConnectionException)
			{
				// ConnectionException from the AT exchange is rethrown as is, so it is not wrapped
				// a second time below.
				throw;
			}
			catch (Exception e)
			{
				// Every other failure, from the port or the settings, reaches the caller as a
				// ConnectionException.
				throw new ConnectionException(e.Message, e);
			}
		}

		/// <summary>
		/// Closes opened connection.
		/// </summary>
		/// <exception cref="Evrivik.Protocols.ConnectionException">Closing connection error.</exception>
		public void Close()
		{
			try
			{
				if (IsOpen)
				{
					serialPort.Close();
					// Reset so later access reports InvalidOperationException instead of
					// ConnectionLostException.
					wasOpened = false;
				}
			}
			catch (System.IO.IOException)
			{
				// port was opened or it is second time closed
			}
			catch (Exception e)
			{
				throw new ConnectionException(e.Message, e);
			}
		}

		event PhysicalDeviceDataReceivedEventHandler dataReceived;

		/// <summary>
		/// Event of data receiving. 
		/// </summary>
		public event PhysicalDeviceDataReceivedEventHandler DataReceived
		{
			add
			{
				PhysicalDeviceDataReceivedEventHandler newDataReceived;
				PhysicalDeviceDataReceivedEventHandler t;

				do
				{
					t = dataReceived;
					newDataReceived = (PhysicalDeviceDataReceivedEventHandler)System.Delegate.Combine(t, value);
				} while (Interlocked.CompareExchange(ref dataReceived, newDataReceived, t) != t);
			}

			remove
			{
				PhysicalDeviceDataReceivedEventHandler newDataReceived;
				PhysicalDeviceDataReceivedEventHandler t;

				do
				{
					t = dataReceived;
					newDataReceived = (PhysicalDeviceDataReceivedEventHandler)System.Delegate.Remove(t, value);
				} while (Interlocked.CompareExchange(ref dataReceived, newDataReceived, t) != t);
			}
		}

		/// <summary>
		/// Disposes device.
		/// </summary>
		public void Dispose()
		{
			// Disposes the port directly without going through Close. wasOpened is cleared so
			// later calls report never-opened.
			this.serialPort.Dispose();
			wasOpened = false;
		}

		void Initialization()
		{
			// Must be set before the first AT write. It routes incoming bytes to the AT buffer and
			// suppresses the post-write sleep in Write.
			IsInitialization = true;
			CultureInfo culture = CultureInfo.InvariantCulture;

			// Escape mode
			Thread.Sleep(100);
			// Sent with no CR terminator, yet the reply is still awaited until one CR arrives.
			SendATRequest("+++", "OK");

			// Restore factory default profile
			SendATRequest("ATR\r", "OK", 500);

			// Version and serial number reading
			Thread.Sleep(200);

			// Waits for two CR-terminated lines. TrimEnd drops the trailing CR first, so "A\rB\r"
			// becomes "A\rB" and splits to ["A","B"]. Split always yields at least one element.
			string[] response = SendATRequest("AT/V\r", 2).TrimEnd().Split('\r');

			if (response.Length > 0)
				VersionFirmware = response[0];
			if (response.Length > 1)
				VersionBootloader = response[1];
			// One CR-terminated line. Trailing whitespace is removed before it is stored.
			SerialNumber = SendATRequest("ATS192?\r", 1).TrimEnd();

			// Settings
			SendATRequest(string.Format(culture, "ATS252={0}\r", settings.PhysicalAddress), "OK");
			SendATRequest("ATS256=0\r", "OK");
			SendATRequest(string.Format(culture, "ATS206={0}\r", settings.Subband), "OK");
			SendATRequest(string.Format(culture, "ATS201={0}\r", settings.RFSpeed), "OK");
			SendATRequest(string.Format(culture, "ATS200={0}\r", settings.Channel), "OK");
			SendATRequest(string.Format(culture, "ATS202={0}\r", settings.RFPower), "OK");
			SendATRequest(string.Format(culture, "ATS255={0}\r", settings.RFFlags), "OK");
			SendATRequest(string.Format(culture, "ATS280={0}\r", settings.AESKey), "OK");

			// Communication
			SendATRequest(string.Format(culture, "ATS220={0}\r", settings.Mode), "OK");
			SendATRequest(string.Format(culture, "ATS240={0}\r", settings.LPMode), "OK");
			SendATRequest(string.Format(culture, "ATS243={0}\r", settings.WORPeriod), "OK");
			SendATRequest(string.Format(culture, "ATS245={0}\r", settings.WORDuration), "OK");
			SendATRequest(string.Format(culture, "ATS247={0}\r", settings.WORTimeout), "OK");
			SendATRequest(string.Format(culture, "ATS204={0}\r", settings.PLLong), "OK");
			SendATRequest(string.Format(culture, "ATS207={0}\r", settings.PLShort), "OK");
			SendATRequest(string.Format(culture, "ATS223={0}\r", settings.TXNumRetries), "OK");
			SendATRequest(string.Format(culture, "ATS226={0}\r", settings.TXLBT), "OK");
			SendATRequest(string.Format(culture, "ATS227={0}\r", settings.TXRndTime), "OK");
			SendATRequest(string.Format(culture, "ATS214={0}\r", settings.TXTimeout), "OK");

			// Setting saving
			SendATRequest("ATO\r", "OK");

			// Reached only when every request succeeded. On an exception anywhere above, Open
			// clears IsInitialization.
			IsInitialization = false;
		}

		/// <summary>
		/// Shared with the DataReceived handler. It is the field that handler checks before
		/// buffering bytes.
		/// </summary>
		ManualResetEvent ATRequestWait;
		int AwaitedCRCount;

		/// <summary>
		/// Completes once awaitedCRcount CRs have arrived or after timeout ms. It returns the raw
		/// reply text without checking its content, and a timeout throws ConnectionException.
		/// </summary>
		string SendATRequest(string atcommand, int awaitedCRcount, int timeout = 100)
		{
			byte[] atbytes = System.Text.Encoding.Default.GetBytes(atcommand);
			// Drops leftovers from an earlier reply so their CRs are not counted toward this
			// request.
			serialPort.DiscardInBuffer();

			// The field and the local refer to the same event, which is disposed when the block
			// ends.
			using (ManualResetEvent wait = ATRequestWait = new ManualResetEvent(false))
			{
				ATResponseData.Clear();

				// Set before Write, so the handler never counts against a stale value.
				AwaitedCRCount = awaitedCRcount;
				initializationProgress.AppendLine(atcommand.TrimEnd());
				OnOperationOccured(new DeviceOperationEventArgs(DeviceOperationDirection.Write, atcommand.TrimEnd()));

				// Goes through Write, so a closed port throws here. While initializing, no sleep
				// follows the write.
				Write(atbytes, 0, atbytes.Length);
				if (ATRequestWait.WaitOne(timeout))
				{
					byte[] response = ATResponseData.ToArray();
					string strResponse = null;
					if (response != null)
						strResponse = System.Text.Encoding.Default.GetString(response);

					if (strResponse != null)
					{
						initializationProgress.AppendLine(strResponse.TrimEnd());
						OnOperationOccured(new DeviceOperationEventArgs(DeviceOperationDirection.Read, strResponse.TrimEnd()));
						return strResponse;
					}
					else
						throw new ConnectionException("Telit initialization error (no response): " + atcommand);
				}
				else
					throw new ConnectionException("Telit initialization error (timeout): " + atcommand);
			}
		}

		/// <summary>
		/// Awaits one CR. The reply is compared after Trim, so "\r\nOK\r\n" matches "OK". A null
		/// awaitedResponse accepts any reply.
		/// </summary>
		string SendATRequest(string atcommand, string awaitedResponse = null, int timeout = 100)
		{
			byte[] atbytes = System.Text.Encoding.Default.GetBytes(atcommand);
			serialPort.DiscardInBuffer();

			using (ManualResetEvent wait = ATRequestWait = new ManualResetEvent(false))
			{
				ATResponseData.Clear();

				// Always one CR: a single-line reply is expected.
				AwaitedCRCount = 1;
				initializationProgress.AppendLine(atcommand.TrimEnd());
				OnOperationOccured(new DeviceOperationEventArgs(DeviceOperationDirection.Write, atcommand.TrimEnd()));

				Write(atbytes, 0, atbytes.Length);
				if (ATRequestWait.WaitOne(timeout))
				{
					byte[] response = ATResponseData.ToArray();
					string strResponse = null;
					if (response != null)
						strResponse = System.Text.Encoding.Default.GetString(response);

					if (strResponse != null)
					{
						initializationProgress.AppendLine(strResponse.TrimEnd());
						OnOperationOccured(new DeviceOperationEventArgs(DeviceOperationDirection.Read, strResponse.TrimEnd()));
						// A mismatch puts both the command and the raw reply in the exception
						// message.
						if (awaitedResponse != null && awaitedResponse != strResponse.Trim())
							throw new ConnectionException("Telit initialization error (invalid response): " + atcommand + " " + strResponse);
						else
							return strResponse;
					}
					else
						throw new ConnectionException("Telit initialization error (no response): " + atcommand);
				}
				else
					throw new ConnectionException("Telit initialization error (timeout): " + atcommand);
			}
		}

		/// <summary>
		/// Handlers run synchronously on the thread that called SendATRequest.
		/// </summary>
		void OnOperationOccured(DeviceOperationEventArgs e)
		{
			if (operationOccured != null)
				operationOccured(this, e);
		}
	}
}
