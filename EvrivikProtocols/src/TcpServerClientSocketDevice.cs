using System;
using System.Net.Sockets;
using System.Threading;

using Evrivik.Classes;

namespace Evrivik.Protocols
{
	/// <summary>
	/// TcpServerClientSocket based PhysicalDevice.
	/// </summary>
	internal class TcpServerClientSocketDevice : IPhysicalDevice, IDisposable
	{
		/// <summary>
		/// Size of the receive ring, 256 KiB.
		/// </summary>
		const int MaxBufferSize = 262144;

		Thread thread;
		bool stopThread;
		Socket socket;
		NetworkStream stream;
		bool wasOpened;
		object syncObject = new object();
		/// <summary>
		/// Ring buffer: bufferStart is the read index, bufferEnd the write index, bytesToRead the
		/// unread count. All three are guarded by syncObject.
		/// </summary>
		byte[] buffer = new byte[MaxBufferSize];
		int bufferStart, bufferEnd, bytesToRead;
		
		/// <summary>
		/// Creates new instance of TcpServerClientSocketDevice.
		/// </summary>
		/// <param name="settings">TCP Server communication settings.</param>
		/// <exception cref="System.ArgumentNullException">settings cannot be null.</exception>
		public TcpServerClientSocketDevice(TcpServerClientCommSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException("settings cannot be null");

			// The socket arrives already connected from the settings. Open wraps it in a stream.
			this.socket = settings.ClientSocket;
		}

		/// <summary>
		/// Background receive loop. It copies socket data into the ring and ends when the peer
		/// closes, an error occurs or stopThread is set.
		/// </summary>
		void Reader()
		{
			byte[] receiveBuffer = new byte[8192];
			int bytesRead;

			bufferStart = 0;
			bufferEnd = 0;
			bytesToRead = 0;

			try
			{
				while (!stopThread)
				{
					if (stream.DataAvailable)
					{
						// At most 8192 bytes per pass, matching receiveBuffer.
						bytesRead = stream.Read(receiveBuffer, 0, 8192);

						lock (syncObject)
						{
							// The data fits before the end of the ring: plain append. Example:
							// bufferEnd 262000 plus 100 bytes gives 262100.
							if (MaxBufferSize - bufferEnd >= bytesRead)
							{
								Array.Copy(receiveBuffer, 0, buffer, bufferEnd, bytesRead);
								bufferEnd += bytesRead;
								bytesToRead += bytesRead;
							}
							else
							{
								// The data wraps. Example: bufferEnd 262100 with 100 bytes copies
								// 44 to the tail and 56 to the start, so bufferEnd becomes 56.
								int partialCount = MaxBufferSize - bufferEnd;
								Array.Copy(receiveBuffer, 0, buffer, bufferEnd, partialCount);
								bytesRead -= partialCount;
								Array.Copy(receiveBuffer, partialCount, buffer, 0, bytesRead);
								bufferEnd = bytesRead;
								bytesToRead += partialCount + bytesRead;
							}
							// When the write passes the read index, the read index is moved up to
							// the write index, and the unread bytes in between are dropped.
							if (bytesToRead > MaxBufferSize)
							{
								bufferStart = bufferEnd % MaxBufferSize;
								bytesToRead = MaxBufferSize;
							}
						}

						// Raised after the lock is released, so other readers are not blocked
						// while handlers run. The handler is read once, so an unsubscribe in
						// between cannot leave it null.
						PhysicalDeviceDataReceivedEventHandler handler = dataReceived;
						if (bytesRead > 0 && handler != null)
							handler(this, new EventArgs());
					}
					else
					{
						// Readable with 0 bytes available means the peer closed the connection,
						// which ends the loop. The poll waits 100 microseconds.
						bool readable = socket.Poll(100, SelectMode.SelectRead);
						bool nothingAvailable = (socket.Available == 0);
						if (readable)
							if (nothingAvailable)
								stopThread = true;
					}
					
					// Yields between passes so the loop does not spin a core.
					Thread.Sleep(1);
				}
			}
			catch
			{
			}
			// Set on every exit path, including exceptions, so Close does not Join a finished
			// thread.
			stopThread = true;

			lock (syncObject)
			{
				try
				{
					// The stream owns the socket, since Open passes true, so closing the stream
					// also closes the socket.
					stream.Close();
				}
				catch
				{
				}

				stream = null;
				// With socket null, IsOpen is false, so later calls throw ConnectionLostException
				// if the device had been opened.
				socket = null;
			}
		}

		/// <summary>
		/// Indicates whether the connection with the device is opened.
		/// </summary>
		public bool IsOpen
		{
			get { return socket != null && socket.Connected; }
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
				int result;

				if (IsOpen)
				{
					lock (syncObject)
					{
						result = bytesToRead;
					}
				}
				else
				{
					if (wasOpened)
						throw new ConnectionLostException();
					else
						throw new InvalidOperationException();
				}
				return result;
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
			int result;

			if (IsOpen)
			{
				lock (syncObject)
				{
					// Returns -1 on an empty ring instead of blocking.
					if (bytesToRead > 0)
					{
						int b = buffer[bufferStart];
						bufferStart++;
						if (bufferStart >= MaxBufferSize)
							bufferStart = 0;
						bytesToRead--;
						result = b;
					}
					else
						result = -1;
				}
			}
			else
			{
				if (wasOpened)
					throw new ConnectionLostException();
				else
					throw new InvalidOperationException();
			}
			return result;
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
			int result;

			if (IsOpen)
			{
				if (buffer == null)
					throw new ArgumentNullException("buffer cannot be null");
				// Checked before taking the lock. An offset equal to buffer.Length is rejected
				// even when count is 0.
				if ((offset < 0) || (offset >= buffer.Length) || (count < 0) || (count > buffer.Length - offset))
					throw new ArgumentException();

				lock (syncObject)
				{
					// Never blocks: returns 0 when the ring is empty.
					int copyCount = Math.Min(bytesToRead, count);
					if (MaxBufferSize - bufferStart >= copyCount)
					{
						Array.Copy(this.buffer, bufferStart, buffer, offset, copyCount);
						bufferStart += copyCount;
						if (bufferStart >= MaxBufferSize)
							bufferStart = 0;
					}
					else
					{
						// Wrapped read. Example: bufferStart 262100 and 100 bytes copy 44 from the
						// tail and 56 from the start, leaving bufferStart at 56.
						int partialCount = MaxBufferSize - bufferStart;
						Array.Copy(this.buffer, bufferStart, buffer, offset, partialCount);
						Array.Copy(this.buffer, 0, buffer, offset + partialCount, copyCount - partialCount);
						bufferStart = copyCount - partialCount;
					}
					bytesToRead -= copyCount;
					result = copyCount;
				}
			}
			else
			{
				if (wasOpened)
					throw new ConnectionLostException();
				else
					throw new InvalidOperationException();
			}
			return result;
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
			if (IsOpen)
			{
				// Any stream failure is reported as ConnectionLostException.
				try { stream.WriteByte(b); }
				catch { throw new ConnectionLostException(); }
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
				try { stream.Write(buffer, offset, count); }
				catch { throw new ConnectionLostException(); }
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
				// Opens only once per stream. After the reader ends, socket is null, so a new Open
				// fails and surfaces as ConnectionException.
				if (stream == null)
				{
					// ownsSocket true: closing this stream closes the socket.
					stream = new NetworkStream(this.socket, true);
					wasOpened = true;
					thread = new Thread(new ThreadStart(Reader));
					// A background thread, so it does not keep the process alive.
					thread.IsBackground = true;
					thread.Start();
				}
			}
			catch (Exception e)
			{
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
				// If the reader already stopped itself, there is nothing to join.
				if (thread != null && !stopThread)
				{
					// The reader checks the flag each pass. Join waits until it has closed the
					// stream.
					stopThread = true;
					thread.Join();
				}
				thread = null;
				wasOpened = false;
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
			try
			{
				// Dispose never throws; Close errors are swallowed.
				Close();
			}
			catch {	}
		}
	}
}
