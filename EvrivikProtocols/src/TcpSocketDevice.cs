/*
 * Connects a TCP socket and runs a background thread that polls the network stream, copies
 * incoming bytes into a 256 KB ring buffer and raises DataReceived after each chunk. Read,
 * ReadByte and BytesToRead drain that buffer under syncObject, while writes go straight to the
 * stream. When the reader fails or is stopped, it closes the stream and clears socket, so IsOpen
 * turns false; wasOpened then tells a lost connection apart from one never opened. Close stops and
 * joins the reader, and Open can connect again once the reader has cleared the stream.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Evrivik.Classes;

namespace Evrivik.Protocols
{
	public class TcpSocketDevice:IPhysicalDevice
	{
		private const int MaxBufferSize=1024*256;

		private object syncObject=new object();
		private Thread thread;
		private bool stopThread;
		private Socket socket;
		private NetworkStream stream;

		private AddressFamily addressFamily;
		private string address;
		private int port;
		private bool wasOpened;

		/// <summary>
		/// Ring buffer state, guarded by syncObject: bufferStart is the next byte to read,
		/// bufferEnd the next slot to write, and bytesToRead the count of bytes between them.
		/// </summary>
		private int bufferStart;
		private int bufferEnd;
		private int bytesToRead;
		private byte[] buffer=new byte[MaxBufferSize];

		private PhysicalDeviceDataReceivedEventHandler eventDataReceived=null;

		public TcpSocketDevice(TcpCommSettings settings)
		{
			if(settings==null)
			{
				throw new ArgumentNullException("settings cannot be null");
			}

			addressFamily=settings.AddressFamily;
			address=settings.Address;
			port=settings.Port;
		}


		private void Reader()
		{
			byte[] readBuffer=new byte[1024*8];
			bufferStart=0;
			bufferEnd=0;
			bytesToRead=0;

			int bytesRead,first;

			try
			{
				// The loop polls with a 1 ms sleep and calls Read only when DataAvailable is set,
				// so stopThread is rechecked often and the Join in Close can return.
				while(!stopThread)
				{
					if(stream.DataAvailable)
					{
						bytesRead=stream.Read(readBuffer,0,readBuffer.Length);

						lock(syncObject)
						{
							if(MaxBufferSize-bufferEnd>=bytesRead)
							{
								Array.Copy(readBuffer,0,buffer,bufferEnd,bytesRead);
								bufferEnd+=bytesRead;
								bytesToRead+=bytesRead;
							}
							else
							{
								// Wraps around: with bufferEnd=262000 and 8192 bytes read, 144
								// bytes fill the end, the other 8048 go to index 0, and bufferEnd
								// becomes 8048; bytesRead then holds only that second part.
								first=MaxBufferSize-bufferEnd;
								Array.Copy(readBuffer,0,buffer,bufferEnd,first);
								bytesRead-=first;
								Array.Copy(readBuffer,first,buffer,0,bytesRead);
								bufferEnd=bytesRead;
								bytesToRead+=first+bytesRead;
							}
							// On overflow only the newest MaxBufferSize bytes are kept: the oldest
							// are overwritten and reading restarts at the write position.
							if(bytesToRead>MaxBufferSize)
							{
								bufferStart=bufferEnd%MaxBufferSize;
								bytesToRead=MaxBufferSize;
							}
						}

						// The event is raised outside the lock, so a handler can call Read without
						// blocking the reader. The handler is read once, so an unsubscribe in
						// between cannot leave it null.
						PhysicalDeviceDataReceivedEventHandler handler=eventDataReceived;
						if(bytesRead>0 && handler!=null)
						{
							handler(this,new EventArgs());
						}
					}

					Thread.Sleep(1);
				}
			}
			catch
			{}
			// Any exception ends the loop. Closing the stream also closes the socket it owns, and
			// clearing socket makes IsOpen false, so later calls throw ConnectionLostException
			// until Close resets wasOpened.
			stopThread=true;
			lock(syncObject)
			{
				try{stream.Close();}
				catch{}
				stream=null;
				socket=null;
			}
		}

		public bool IsOpen
		{
			get
			{
				return socket!=null && socket.Connected;
			}
		}

		public int BytesToRead
		{
			get
			{
				if(IsOpen)
				{
					lock(syncObject)
					{
						return bytesToRead;
					}
				}
				// Same failure rule as every read and write method: ConnectionLostException if the
				// link dropped after opening, InvalidOperationException if Open never succeeded or
				// Close was called.
				if(wasOpened)
				{
					throw new ConnectionLostException();
				}
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Returns -1 at once when no bytes are buffered, rather than waiting for data.
		/// </summary>
		public int ReadByte()
		{
			if(IsOpen)
			{
				lock(syncObject)
				{
					if(bytesToRead>0)
					{
						int value=buffer[bufferStart];
						++bufferStart;
						if(bufferStart>=MaxBufferSize)
						{
							bufferStart=0;
						}
						--bytesToRead;
						return value;
					}
					return -1;
				}
			}
			if(wasOpened)
			{
				throw new ConnectionLostException();
			}
			throw new InvalidOperationException();
		}

		public int Read(byte[] buffer,int offset,int count)
		{
			if(IsOpen)
			{
				if(buffer==null)
				{
					throw new ArgumentNullException("buffer cannot be null");
				}
				// offset must index inside buffer, so an empty array is rejected even when count
				// is 0.
				if(offset<0 || offset>=buffer.Length || count<0 || count>buffer.Length-offset)
				{
					throw new ArgumentException();
				}
				lock(syncObject)
				{
					int toRead=Math.Min(bytesToRead,count);
					if(MaxBufferSize-bufferStart>=toRead)
					{
						Array.Copy(this.buffer,bufferStart,buffer,offset,toRead);
						bufferStart+=toRead;
						if(bufferStart>=MaxBufferSize)
						{
							bufferStart=0;
						}
					}
					else
					{
						// Wrapped read: with bufferStart=262100 and toRead=100, 44 bytes come from
						// the end, 56 from index 0, and bufferStart becomes 56.
						int firstBuffer=MaxBufferSize-bufferStart;
						Array.Copy(this.buffer,bufferStart,buffer,offset,firstBuffer);
						Array.Copy(this.buffer,0,buffer,offset+firstBuffer,toRead-firstBuffer);
						bufferStart=toRead-firstBuffer;
					}
					bytesToRead-=toRead;
					return toRead;
					
				}
			}
			if(wasOpened)
			{
				throw new ConnectionLostException();
			}
			throw new InvalidOperationException();
		}

		public void WriteByte(byte b)
		{
			if(IsOpen)
			{
				// Stream failures are reported as ConnectionLostException without the original
				// exception.
				try
				{
					stream.WriteByte(b);
				}
				catch
				{
					throw new ConnectionLostException();
				}
			}
			else
			{
				if(wasOpened)
				{
					throw new ConnectionLostException();
				}
				throw new InvalidOperationException();
			}
		}

		public void Write(byte[] buffer,int offset,int count)
		{
			if(IsOpen)
			{
				try
				{
					stream.Write(buffer,offset,count);
				}
				catch
				{
					throw new ConnectionLostException();
				}
			}
			else
			{
				if(wasOpened)
				{
					throw new ConnectionLostException();
				}
				throw new InvalidOperationException();
			}
		}

		public void Open()
		{
			try
			{
				// Does nothing while a stream exists, so Open on a live connection is ignored.
				if(stream==null)
				{
					socket=new Socket(addressFamily,SocketType.Stream,ProtocolType.Tcp);
					socket.Connect(address,port);
					// The stream owns the socket, so closing it in Reader also closes the socket.
					stream=new NetworkStream(socket,true);
					wasOpened=true;
					stopThread=false;
					thread=new Thread(new ThreadStart(Reader));
					thread.IsBackground=true;
					thread.Start();
				}
			}
			catch(Exception e)
			{
				// A failed connect closes the socket it created, so no handle is left behind.
				if(stream==null && socket!=null)
				{
					socket.Close();
					socket=null;
				}
				throw new ConnectionException(e.Message,e);
			}
		}

		public void Close()
		{
			try
			{
				if(thread!=null)
				{
					// When the reader has already stopped on its own, stopThread is true and no
					// Join is needed.
					if(!stopThread)
					{
						stopThread=true;
						thread.Join();
					}
				}
				thread=null;
				wasOpened=false;
			}
			catch(Exception e)
			{
				throw new ConnectionException(e.Message,e);
			}
		}

		public event PhysicalDeviceDataReceivedEventHandler DataReceived
		{
			add{eventDataReceived+=value;}
			remove{eventDataReceived-=value;}
		}

		/// <summary>
		/// Errors from Close are swallowed, so disposing never throws.
		/// </summary>
		public void Dispose()
		{
			try{Close();}
			catch{}
		}
	}
}
