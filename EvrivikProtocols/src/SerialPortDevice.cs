using System;
using System.IO.Ports;
using System.Threading;

using Evrivik.Classes;

namespace Evrivik.Protocols
{
	/// <summary>
	/// PhysicalDevice based on Serial Port.
	/// </summary>
	public class SerialPortDevice : IPhysicalDevice, IDisposable
	{
		/// <summary>
		/// This device does no buffering of its own; reads go straight to the SerialPort.
		/// </summary>
		SerialPort serialPort;
		bool wasOpened;
		SerialCommSettings settings;

		/// <summary>
		/// Creates new instance of SerialPortDevice.
		/// </summary>
		/// <param name="settings">Serial communication settings.</param>
		/// <exception cref="System.ArgumentNullException">settings cannot be null.</exception>
		public SerialPortDevice(SerialCommSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException("settings cannot be null");
			// The clone supplies DTR and RTS at Open, so caller changes made after construction
			// are ignored.
			this.settings = (SerialCommSettings)settings.Clone();

			// The port comes from the passed settings. The handler is attached once and kept until
			// Dispose.
			this.serialPort = settings.GetSerialPort(false);
			this.serialPort.DataReceived += SerialPortDataReceived;
		}

		/// <summary>
		/// Serial port handle which is used in the SerialPortDevice.
		/// </summary>
		public SerialPort SerialPort
		{
			get { return serialPort; }
		}

		/// <summary>
		/// Runs on the SerialPort worker thread and only signals. Subscribers read the bytes
		/// themselves. The handler is read once, so an unsubscribe in between cannot leave it null.
		/// </summary>
		void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			PhysicalDeviceDataReceivedEventHandler handler = dataReceived;
			if (handler != null)
				handler(this, new EventArgs());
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
					// A connection lost after Open is reported differently from one that was never
					// opened.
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
			{
				return serialPort.Read(buffer, offset, count);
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
			// Unlike the RF device, no pause follows the write.
			if (IsOpen)
				serialPort.Write(buffer, offset, count);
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
						// DTR and RTS are set after Open so they apply to the open port. wasOpened
						// becomes true only if all three steps succeed.
						serialPort.Open();
						serialPort.DtrEnable = settings.DTR;
						serialPort.RtsEnable = settings.RTS;
						wasOpened = true;
					}
				}
			}
			catch (Exception e)
			{
				// All failures, including ones from setting DTR or RTS, are wrapped as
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
					// Reset so later calls report InvalidOperationException, not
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
			// Lock-free subscribe: the combine is retried until the CompareExchange sees no
			// concurrent change.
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
			// Disposes the port without Close and clears wasOpened.
			this.serialPort.Dispose();
			wasOpened = false;
		}
	}
}
