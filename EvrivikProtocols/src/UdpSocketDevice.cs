/*
 * Sends datagrams through a UdpClient connected to the remote address and port. A background
 * thread receives datagrams on a second client and appends their bytes to a 256 KB ring buffer,
 * raising DataReceived after each one. Datagram boundaries are lost, since Read, ReadByte and
 * BytesToRead see one byte stream, drained under syncObject. When the reader stops or fails, it
 * closes both clients and clears udpClient, which is all IsOpen checks, so later calls throw
 * ConnectionLostException until Close clears wasOpened.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Evrivik.Classes;

namespace Evrivik.Protocols
{
	public class UdpSocketDevice:IPhysicalDevice
	{
		private const int MaxBufferSize=1024*256;

		private object syncObject=new object();
		private Thread thread;
		private bool stopThread;
		private UdpClient udpClient=null;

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

		public UdpSocketDevice(UdpCommSettings settings)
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
			byte[] readBuffer=null;
			int firstBuffer=0;
			bufferStart=0;
			bufferEnd=0;
			bytesToRead=0;
			UdpClient remote=null;
			// Receive overwrites this endpoint with each sender's address; datagrams are accepted
			// from any sender, not only from the connected remote.
			IPEndPoint remoteEP=new IPEndPoint(IPAddress.Any,0);
			
			try
			{
				// Receiving uses its own client bound to the local port equal to the remote port,
				// apart from udpClient, which is used only for sending. A port already in use ends
				// the reader like any other failure.
				remote=new UdpClient(port);
				// Polls Available with a 1 ms sleep, so Receive is called only when a datagram is
				// waiting and stopThread is rechecked often enough for the Join in Close to
				// return.
				while(!stopThread)
				{
					if(remote.Available>0)
					{
						readBuffer=null;
						readBuffer=remote.Receive(ref remoteEP);
						lock(syncObject)
						{
							if(MaxBufferSize-bufferEnd>=readBuffer.Length)
							{
								firstBuffer=readBuffer.Length;
								Array.Copy(readBuffer,0,buffer,bufferEnd,firstBuffer);
								bufferEnd+=firstBuffer;
								bytesToRead+=firstBuffer;
							}
							else
							{
								// Wraps around: for a 1000-byte datagram with bufferEnd=261900,
								// 244 bytes fill the end, the remaining 756 go to index 0, and
								// bufferEnd becomes 756.
								firstBuffer=MaxBufferSize-bufferEnd;
								Array.Copy(readBuffer,0,buffer,bufferEnd,firstBuffer);
								firstBuffer=readBuffer.Length-firstBuffer;
								Array.Copy(readBuffer,MaxBufferSize-bufferEnd,buffer,0,firstBuffer);
								bufferEnd=firstBuffer;
								bytesToRead+=readBuffer.Length;
							}
							// On overflow only the newest MaxBufferSize bytes are kept: the oldest
							// are overwritten and reading restarts at the write position.
							if(bytesToRead>MaxBufferSize)
							{
								bufferStart=bufferEnd%MaxBufferSize;
								bytesToRead=MaxBufferSize;
							}
						}

						// firstBuffer holds the count of the last piece copied, so an empty
						// datagram raises no event. The handler is read once, so an unsubscribe
						// in between cannot leave it null.
						PhysicalDeviceDataReceivedEventHandler handler=eventDataReceived;
						if(firstBuffer>0 && handler!=null)
						{
							handler(this,new EventArgs());
						}
					}

					Thread.Sleep(1);
				}
			}
			catch
			{}
			// Any failure in the loop, including a receive error, ends up here; clearing udpClient
			// under the lock is what turns IsOpen false.
			stopThread=true;
			lock(syncObject)
			{
				try
				{
					if(remote!=null)
					{
						remote.Close();
					}
					udpClient.Close();
				}
				catch{}
				udpClient=null;
			}
		}

		public bool IsOpen
		{
			get
			{
				return udpClient!=null;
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
				// reader ended after opening, InvalidOperationException if Open never succeeded or
				// Close was called.
				if(wasOpened)
				{
					throw new ConnectionLostException();
				}
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Returns -1 at once when nothing is buffered, rather than waiting for data.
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
				try
				{
					// A single byte goes out as its own one-byte datagram.
					byte[] buffer=new byte[1];
					buffer[0]=b;
					udpClient.Send(buffer,1);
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
					// The slice is copied to a new array because this Send overload takes a length
					// but no offset; argument errors here are also reported as
					// ConnectionLostException.
					byte[] toSend=new byte[count];
					Array.Copy(buffer,offset,toSend,0,count);
					udpClient.Send(toSend,count);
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
				// Connect on a UDP client only sets the default remote endpoint for Send and
				// exchanges no packets, so Open succeeds without the remote side answering.
				udpClient=new UdpClient();
				udpClient.Connect(address,port);
				wasOpened=true;
				stopThread=false;
				thread=new Thread(new ThreadStart(Reader));
				thread.IsBackground=true;
				thread.Start();
			}
			catch(Exception e)
			{
				// A failed connect closes the client it created, so IsOpen stays false.
				if(udpClient!=null)
				{
					udpClient.Close();
					udpClient=null;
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
					// If the reader has already ended by itself, stopThread is true and no Join
					// happens.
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

		public void Dispose()
		{
			// Errors from Close are swallowed, so Dispose never throws.
			try{Close();}
			catch{}
		}
	}
}
