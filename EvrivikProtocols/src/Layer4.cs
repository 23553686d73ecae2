using System;
using System.Collections;
using System.IO.Ports;
using System.Threading;
using Evrivik.Classes;

namespace Evrivik.Protocols
{
	public class Layer4 : ILayer, IDisposable
	{
		/// <summary>Value of the maximum count of sent packets by default.</summary>
		public const uint DefaultMaxSentPacketsCount = 1;
		/// <summary>Value of the maximum count of received packets by default.</summary>
		public const uint DefaultMaxReceivedPacketsCount = 1;
		/// <summary>Value of the maximum count of errors before reinitialization by default.</summary>
		public const uint DefaultMaxErrorCount = 5;
		/// <summary>Value of the toleration timeout of timeouts by default.</summary>
		public const long DefaultTimeout = 500;
		/// <summary>Value of the maximum retrial timeout by default.</summary>
		public const long DefaultRetryTimeout = 5000;
		/// <summary>Value of the maximum count of retrying by default.</summary>
		public const uint DefaultRetryCount = 5;
		/// <summary>Value of the wait init ACK by default.</summary>
		public const bool DefaultWaitInitACK = false;

		/// <summary>Value of the ID bounder by default.</summary>
		private const uint MaxId = 255;
		/// <summary>Control value of the authentication result packet.</summary>
		private const uint AuthenticationResult = 17;

		public event PacketEventHandler PacketReceived;
		public event PacketEventHandler PacketSent;
		public event ReinitializedEventHandler Reinitialized;
		public event IdAckEventHandler IdAck;
		public event CredentialsEventHandler CredentialsNeeded;
		public event CredentialsEventHandler UserAuthenticated;
		public event EventHandler AccessRightChanged;

		/// <summary>Thread for creating packets.</summary>
		private Thread thread;
		/// <summary>Event for stopping the thread.</summary>
		private ManualResetEvent stopThread;

		/// <summary>Parent layer.</summary>
		private ILayer parentLayer;
		/// <summary>Child layer.</summary>
		private ILayer childLayer;

		/// <summary>Received packets queue.</summary>
		private Queue ReceivedPackets = Queue.Synchronized(new Queue());
		/// <summary>Sent packets queue.</summary>
		private Queue DataPackets = Queue.Synchronized(new Queue());
		/// <summary>ACK packets queue.</summary>
		private Queue AckPackets = Queue.Synchronized(new Queue());
		/// <summary>Queue of sent and NOT acknowledged packets.</summary>
		private Queue SentPackets = Queue.Synchronized(new Queue());
		/// <summary>Authentication packet lock.</summary>
		private object AuthPacketLock = new object();
		/// <summary>Authentication packet.</summary>
		private PacketL4Pair AuthPacket;
		/// <summary>Authentication packet sent.</summary>
		private bool AuthPacketSent;
		/// <summary>Authentication packet timestamp.</summary>
		private int AuthPacketTimestamp;

		/// <summary>Reinitialization lock.</summary>
		private object reinitLock = new object();

		/// <summary>Wait init ack.</summary>
		private bool waitInitACK;
		/// <summary>Current wait init ack.</summary>
		private bool CurrentWaitInitACK;

		/// <summary>Count of sent packets.</summary>
		private uint sentCount;
		/// <summary>Count of received packets.</summary>
		private uint receivedCount;
		/// <summary>Count of errors.</summary>
		private uint errorCount;
		/// <summary>Syncronized obejct for id.</summary>
		private object _syncId = new object();
		/// <summary>Ticks count of last received packet.</summary>
		private int lastReceivedPacketTicks;

		private uint maxSentPacketsCount = DefaultMaxSentPacketsCount;
		private uint maxReceivedPacketsCount = DefaultMaxReceivedPacketsCount;
		private uint maxErrorCount = DefaultMaxErrorCount;
		private long maxTimeout = DefaultTimeout;
		private long maxRetryTimeout = DefaultRetryTimeout;
		private uint maxRetryCount = DefaultRetryCount;
		private string username;
		private string password;
		private bool isAuthenticated;
		private bool isAuthenticationError;
		private uint destMaxReceivedPacketsCount = DefaultMaxReceivedPacketsCount;
		private long destMaxTimeout = DefaultTimeout;
		private bool skipAuthentication;
		private bool canUseLastCredentials;
		private bool wereCredentialsSentOnFirstAuthError;
		private uint CurrentMaxSentPacketsCount = DefaultMaxSentPacketsCount;
		private uint CurrentMaxReceivedPacketsCount = DefaultMaxReceivedPacketsCount;
		private uint CurrentMaxErrorCount = DefaultMaxErrorCount;
		private long CurrentMaxTimeout = DefaultTimeout;
		private long CurrentRetryTimeout = DefaultRetryTimeout;
		private uint CurrentRetryCount = DefaultRetryCount;
		private uint lastSentId = MaxId;
		private uint lastReceivedId = MaxId;
		private uint lastAckId = MaxId;
		private uint currentId = MaxId;
		private bool wasInit = true;
		private AccessRight accessright = AccessRight.Full;

		public Layer4(ILayer childLayer, ILayer parentLayer)
		{
			this.childLayer = childLayer;
			this.parentLayer = parentLayer;

			this.stopThread = new ManualResetEvent(false);
			this.thread = new Thread(new ThreadStart(LayerThread));
			this.thread.IsBackground = true;
			this.thread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
			this.thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
			this.thread.Start();
		}

		#region Properties
		/// <summary>Gets or sets the maximum count of packets for sending.</summary>
		/// <value>Maximum count of packets.</value>
		public uint MaxSentPacketsCount
		{
			get { return this.maxSentPacketsCount; }
			set { this.maxSentPacketsCount = value; }
		}
		/// <summary>Gets or sets the maximum count of receiving packets.</summary>
		/// <value>Maximum count of packets.</value>
		public uint MaxReceivedPacketsCount
		{
			get { return this.maxReceivedPacketsCount; }
			set { this.maxReceivedPacketsCount = value; }
		}
		/// <summary> Gets or sets the count of erors.</summary>
		/// <value>Count of errors.</value>
		public uint MaxErrorCount
		{
			get { return this.maxErrorCount; }
			set { this.maxErrorCount = value; }
		}
		/// <summary>Gets or sets the toleration timeout.</summary>
		/// <value>Timeout in ms.</value>
		public Int64 MaxTimeout
		{
			get { return this.maxTimeout; }
			set { this.maxTimeout = value; }
		}
		/// <summary>Gets or sets the retrying timeout.</summary>
		/// <value>Timeout in ms.</value>
		public Int64 MaxRetryTimeout
		{
			get { return this.maxRetryTimeout; }
			set { this.maxRetryTimeout = value; }
		}
		/// <summary>Gets or sets the retrying count.</summary>
		/// <value>Count.</value>
		public uint MaxRetryCount
		{
			get { return this.maxRetryCount; }
			set { this.maxRetryCount = value; }
		}
		/// <summary>Gets or sets the maximum count of receiving packets of the destination.</summary>
		/// <value>Maximum count.</value>
		public uint DestMaxReceivedPacketsCount
		{
			get { return this.destMaxReceivedPacketsCount; }
			set { this.destMaxReceivedPacketsCount = value; }
		}
		/// <summary>Gets or sets the toleration timeout of the destination.</summary>
		/// <value>Timeout in ms.</value>
		public long DestMaxTimeout
		{
			get { return this.destMaxTimeout; }
			set { this.destMaxTimeout = value; }
		}
		/// <summary>Gets or sets the WaitInitACK value.</summary>
		/// <value>WaitInitACK value.</value>
		public bool WaitInitACK
		{
			get { return waitInitACK; }
			set { waitInitACK = value; }
		}
		public AccessRight AccessRight
		{
			get { return accessright; }
		}
		/// <summary>Gets or sets user name.</summary>
		/// <value>User name.</value>
		public string UserName
		{
			get { return username; }
			set { username = value; }
		}
		/// <summary>Gets or sets password.</summary>
		/// <value>Password.</value>
		public string Password
		{
			get { return password; }
			set { password = value; }
		}
		/// <summary>Gets a value indicating whether the layer is authenticated.</summary>
		/// <value><c>true</c> if the layer is authenticated; otherwise, <c>false</c>.</value>
		public bool IsAuthenticated
		{
			get { return isAuthenticated; }
		}
		/// <summary>Gets a value indicating whether the authentication error occured.</summary>
		/// <value><c>true</c> if the authentication error occured; otherwise, <c>false</c>.</value>
		public bool IsAuthenticationError
		{
			get { return isAuthenticationError; }
		}
		/// <summary>Gets or sets a value indicating whether to skip authentication procedure.</summary>
		/// <value><c>true</c> if skip authentication procedure; otherwise, <c>false</c>.</value>
		public bool SkipAuthentication
		{
			get { return skipAuthentication; }
			set
			{
				if (skipAuthentication != value)
				{
					skipAuthentication = value;
					// Setting this flag treats the layer as authenticated; clearing it does not
					// clear the authenticated state.
					if (skipAuthentication)
						isAuthenticated = true;
				}
			}
		}
		#endregion
 
		protected virtual void OnPacketReceived(PacketL4 Packet)
		{
			if (PacketReceived != null)
				PacketReceived(this, Packet);
		}
		protected virtual void OnPacketSent(PacketL4 Packet)
		{
			if (PacketSent != null)
				PacketSent(this, Packet);
		}
		protected virtual void OnReinitialized()
		{
			if (Reinitialized != null)
				Reinitialized(this);
		}
		protected virtual void OnIdAck(uint Id)
		{
			if (IdAck != null)
				IdAck(this, Id);
		}
		protected virtual void OnCredentialsNeeded(ConnectionCredentialsEventArgs e)
		{
			if (CredentialsNeeded != null)
			{
				// any user interface should not be involved in DaltaNo:Layer4
				CredentialsNeeded(this, e);
				// A null user name from the handler is stored as an empty string; the password is
				// kept as returned.
				username = (e.UserName != null) ? e.UserName : String.Empty;
				password = e.Password;
			}
		}
		protected virtual void OnUserAuthenticated(ConnectionCredentialsEventArgs e)
		{
			if (UserAuthenticated != null)
				UserAuthenticated(this, e);
		}
		protected virtual void OnAccessRightChanged(System.EventArgs e)
		{
			if (AccessRightChanged != null)
				AccessRightChanged(this, e);
		}

		/// <summary>Thread for creating packets.</summary>
		protected void LayerThread()
		{
			while (!stopThread.WaitOne(TimeSpan.Zero))
			{
				// receiving

				PacketL4Pair pair;
				PacketL4 p;
				if (ReceivedPackets.Count > 0)
				{
					pair = ReceivedPackets.Dequeue() as PacketL4Pair;
					p = pair.First;
				}
				else
				{
					pair = null;
					p = null;
				}

				if (p != null)
				{
					OnPacketReceived(p);

					switch (p.Control)
					{
						case PacketL4.CTR_Reinit:
							Reinitialize(false, pair.Second);
							break;

						case PacketL4.CTR_Ack:
							if (p.Type == PacketL4.ACK_Ok)
							{
								if (!RemoveSentPacketsOnACK(p.Id))
									Reinitialize(true, pair.Second);
							}
							else if (p.Type == PacketL4.ACK_Error)
							{
								// On a NACK the packets still unacknowledged go back ahead of the
								// packets not yet sent, so they are sent again in id order; the
								// not-yet-sent packets are parked in a temporary queue to keep
								// them behind.
								Queue temp_q = new Queue();
								if (!RemoveSentPacketsOnNACK(p.Id))
									Reinitialize(true, pair.Second);

								lock (this.DataPackets.SyncRoot)
								{
									// data packets
									while (this.DataPackets.Count > 0)
										temp_q.Enqueue(this.DataPackets.Dequeue());
									// sent packets
									lock (this.SentPackets.SyncRoot)
									{
										while (this.SentPackets.Count > 0)
											this.DataPackets.Enqueue(this.SentPackets.Dequeue());
										// All requeued packets count as unsent again, so the
										// window restarts from zero.
										sentCount = 0;
									}
									// setting back data packets
									while (temp_q.Count > 0)
										this.DataPackets.Enqueue(temp_q.Dequeue());
								}
							}
							break;

						case PacketL4.CTR_Data:
						case PacketL4.CTR_Setup:
							// Any id other than last received plus one is a sequence error. While
							// the peer is still initialising, or once errors reach the limit, the
							// link is reinitialised; otherwise a NACK naming the last good id asks
							// the peer to resend from there.
							if (GetNextId(lastReceivedId) != p.Id)
							{
								errorCount++;
								if (!wasInit && errorCount < CurrentMaxErrorCount)
								{
									// Send the NACK packet.
									p = new PacketL4();
									p.Control = PacketL4.CTR_Ack;
									p.Id = lastReceivedId;
									p.Type = PacketL4.ACK_Error;
									this.AckPackets.Enqueue(new PacketL4Pair(p, pair.Second));
								}
								else
									Reinitialize(true, pair.Second);
							}
							else
							{
								// Reinitialization
								if (p.Control == PacketL4.CTR_Setup)
								{
									// The settings packet must be exactly one byte of the peer's
									// receive window followed by a four-byte timeout; any other
									// length is ignored and the id is not advanced.
									if (p.DataLength != 5)
										break;

									BinaryBuffer buffer = new BinaryBuffer(p.Data);
									CurrentMaxReceivedPacketsCount = buffer.GetByte(0);
									CurrentMaxTimeout = buffer.GetUInt32(1);
									// The settings packet carries an id of its own, so it goes
									// through the id and ACK bookkeeping below like data.
								}
								// Data
								else if (p.DataLength > 0 && parentLayer != null)
									ParentLayer.AppendBytes(p.Data, pair.Second);

								wasInit = false;
								lastReceivedId = p.Id;
								lastReceivedPacketTicks = Environment.TickCount;
								receivedCount++;
								// Data is acknowledged once per full receive window; smaller
								// remainders are acknowledged by the timeout below.
								if (receivedCount >= CurrentMaxReceivedPacketsCount)
								{
									p = new PacketL4();
									p.Control = PacketL4.CTR_Ack;
									p.Id = lastReceivedId;
									p.Type = PacketL4.ACK_Ok;
									this.AckPackets.Enqueue(new PacketL4Pair(p, pair.Second));
									receivedCount = 0;
								}
								errorCount = 0;
							}
							break;

						case AuthenticationResult:
							lock (this.AuthPacketLock)
								AuthPacket = null;

							// Any access right other than Denied counts as success; on denial the
							// user is asked for new credentials and the last ones may not be
							// reused.
							isAuthenticated = (p.AccessRight != AccessRight.Denied);
							isAuthenticationError = !isAuthenticated;
							accessright = p.AccessRight;

							if (!isAuthenticated)
							{
								this.SkipAuthentication = false;
								this.canUseLastCredentials = false;
								this.Authenticate(true, p, pair.Second);
							}
							else
							{
								// Reinitialize is called with false, so the queues and ids are
								// reset but no init packet is queued.
								this.Reinitialize(false, pair.Second);
								this.canUseLastCredentials = true;
								this.OnUserAuthenticated(new ConnectionCredentialsEventArgs(
									null, this.UserName, this.Password));
								this.OnAccessRightChanged(System.EventArgs.Empty);
							}
							break;

						case PacketL4.CTR_AuthorizationError:
							lock (this.AuthPacketLock)
								AuthPacket = null;

							isAuthenticated = false;
							isAuthenticationError = true;
							this.SkipAuthentication = false;

							// The first authentication error -> authentication request with saved 
							// credentials
							if (!wereCredentialsSentOnFirstAuthError)
							{
								wereCredentialsSentOnFirstAuthError = true;
								Authenticate(false, p, pair.Second);
							}
							// The second authentication error -> authentication request with new 
							// credentials
							else
								Authenticate(!this.canUseLastCredentials, p, pair.Second);

							this.canUseLastCredentials = false;
							break;
					}
				}

				lock (this.AuthPacketLock)
				{
					if ((AuthPacket != null) && (AuthPacket.First != null))
					{
						if (!AuthPacketSent)
						{
							if (ChildLayer != null)
							{
								ChildLayer.SendBytes(AuthPacket.First.ToBytes(), AuthPacket.Second);
								OnPacketSent(AuthPacket.First);
							}
							AuthPacketSent = true;
							AuthPacketTimestamp = Environment.TickCount;
						}
						else if (AuthPacketSent && AuthPacketTimestamp + 10000 < Environment.TickCount)
						{
							if (ChildLayer != null)
							{
								ChildLayer.SendBytes(AuthPacket.First.ToBytes(), AuthPacket.Second);
								OnPacketSent(AuthPacket.First);
							}
							AuthPacketTimestamp = Environment.TickCount;
						}
					}
				}

				// sending ACKs packets
                if (AckPackets.Count > 0)
                {
					// Reinitialize may clear the queue from another thread after the count check.
					lock (AckPackets.SyncRoot)
						pair = (AckPackets.Count > 0) ? AckPackets.Dequeue() as PacketL4Pair : null;
                    if ((pair != null) && (pair.First != null) && (ChildLayer != null))
                    {
                        pair.First.TimeStamp = DateTime.Now;
						ChildLayer.SendBytes(pair.First.ToBytes(), pair.Second);
                        lastAckId = pair.First.Id;
                        OnPacketSent(pair.First);
                    }
                }

				// sending data packets

				if (AuthPacket == null)
				{
					// If values of last received packet and last ack sent Id are different 
					// and the third timeout has expired -> send the ACK packet.
					if (!wasInit && (lastReceivedId != lastAckId) &&
						(lastReceivedPacketTicks + CurrentMaxTimeout <= Environment.TickCount) &&
						(ChildLayer != null))
					{
						p = new PacketL4();
						p.Control = PacketL4.CTR_Ack;
						p.Id = lastReceivedId;
						p.Type = PacketL4.ACK_Ok;

						lastAckId = p.Id;
						ChildLayer.SendBytes(p.ToBytes(), null);
						OnPacketSent(p);
						p = null;
					}

					// Sending stops once sentCount reaches the window; only then is the oldest
					// unacknowledged packet resent after CurrentRetryTimeout.
					if (sentCount < CurrentMaxSentPacketsCount)
					{
						lock (DataPackets.SyncRoot)
						{
							if (DataPackets.Count > 0)
							{
								pair = DataPackets.Dequeue() as PacketL4Pair;
								p = pair.First;
							}
							else
							{
								pair = null;
								p = null;
							}
						}
						if ((p != null) && (ChildLayer != null))
						{
							p.TimeStamp = DateTime.Now;
							p.Ticks = Environment.TickCount;
							ChildLayer.SendBytes(p.ToBytes(), pair.Second);
							lastSentId = p.Id;
							sentCount++;
							SentPackets.Enqueue(new PacketL4Pair(p, pair.Second));
							OnPacketSent(p);
						}
					}
					else
					{
						lock (SentPackets.SyncRoot)
						{
							if (SentPackets.Count > 0)
								pair = SentPackets.Peek() as PacketL4Pair;
							else
								pair = null;
						}
						// retrying -> sending waiting packets
						if ((pair != null) && (pair.First != null) &&
							(pair.First.Ticks + CurrentRetryTimeout < Environment.TickCount) &&
							(ChildLayer != null))
						{
							pair.First.TimeStamp = DateTime.Now;
							pair.First.Ticks = Environment.TickCount;
							ChildLayer.SendBytes(pair.First.ToBytes(), pair.Second);
							OnPacketSent(pair.First);
						}
					}
				}

				// Sleeps 1 ms so the polling loop does not spin a core.
				Thread.Sleep(1);
			}
		}

		protected uint CountId(uint id, uint increment)
		{
			// Ids wrap within 0..255. Starting from MaxId makes the first id 0, e.g. 255 plus 1
			// gives 0.
			return ((id + increment) % (MaxId + 1));
		}
		protected uint GetNextId(uint id)
		{
			return CountId(id, 1);
		}
		/// <summary>Increment and get the current id.</summary>
		/// <returns>Incremented id.</returns>
		protected uint IncCurrentId()
		{
			uint id;
			lock (_syncId)
			{
				currentId = GetNextId(currentId);
				id = currentId;
			}
			return id;
		}
		/// <summary>Closes the thread.</summary>
		public void Close()
		{
			if (thread != null)
			{
				stopThread.Set();
				thread.Join();
				thread = null;
			}
			PacketReceived = null;
			PacketSent = null;
			Reinitialized = null;
			IdAck = null;
		}
		/// <returns><code>true</code> on success, <code>false</code> on error.</returns>
		protected bool RemoveSentPacketsOnACK(uint id)
		{
			// Reinitialize and RemovePackets may clear the queue from another thread.
			lock (SentPackets.SyncRoot)
			{
				// Sent packets id bounds. If lower-bound value is greater than upper-bound value,
				// then Id number was leapfrogged.
				if (SentPackets.Count > 0)
				{
					uint firstId = ((PacketL4Pair)SentPackets.Peek()).First.Id;
					// The window holds consecutive ids starting at the oldest unacknowledged packet,
					// so the last id is first plus count minus one, modulo 256. Example: first 254
					// with 4 queued gives last 1, and the range wraps past 255.
					uint lastId = CountId(firstId, (uint)(SentPackets.Count - 1));
					if (firstId <= lastId)
					{
						if (!((id <= lastId) && (id >= firstId)))
							return false;
					}
					else
					{
						// Wrapped range: an id is inside when it is at or below the last id or at or
						// above the first, e.g. 255 or 0 for the range 254..1.
						if (!((id <= lastId) || (id >= firstId)))
							return false;
					}
				}
				else
					return true;

				// Dequeues up to and including the acknowledged id, so one ACK confirms every earlier
				// packet in the window; sentCount falls with each removal and opens the send window
				// again.
				while (SentPackets.Count > 0 && sentCount > 0)
				{
					// Remove all sent packets (including given by last sent id). The packets are 
					// removed in queue. Then they are from the lowest sent id to the upper sent id.
					PacketL4 SentP = (SentPackets.Dequeue() as PacketL4Pair).First;
					if (SentP.Control == PacketL4.CTR_Data)
						OnIdAck(SentP.Id);
					sentCount--;

					if (SentP.Id == id)
						break;
				}
				return true;
			}
		}
		/// <returns><code>true</code> on success, <code>false</code> on error.</returns>
		protected bool RemoveSentPacketsOnNACK(uint id)
		{
			// Reinitialize and RemovePackets may clear the queue from another thread.
			lock (SentPackets.SyncRoot)
			{
				// A NACK carries the last id the peer received in order, so everything up to it is
				// confirmed and the next id is the first to resend; that next id must lie inside the
				// window.
				id = GetNextId(id);

				// Sent packets id bounds. If lower-bound value is greater than upper-bound value,
				// then Id number was leapfrogged.
				if (SentPackets.Count > 0)
				{
					uint firstId = ((PacketL4Pair)SentPackets.Peek()).First.Id;
					uint lastId = CountId(firstId, (uint)(SentPackets.Count - 1));
					if (firstId <= lastId)
					{
						if (!((id <= lastId) && (id >= firstId)))
							return false;
					}
					else
					{
						if (!((id <= lastId) || (id >= firstId)))
							return false;
					}
				}
				else
					return true;

				// Stops before the packet with the next id, leaving it and the later ones in
				// SentPackets for the caller to requeue.
				while (SentPackets.Count > 0 && sentCount > 0)
				{
					PacketL4 SentP = (SentPackets.Peek() as PacketL4Pair).First;
					// Remove sent packets in queue. The packets are removed with the lowest id which
					// is followed by bigger.
					if (SentP.Id == id)
						break;

					SentPackets.Dequeue();
					if (SentP.Control == PacketL4.CTR_Data)
						OnIdAck(SentP.Id);
					sentCount--;
				}
				return true;
			}
		}

		#region properties of ILayer interface
		public ILayer ParentLayer
		{
			get { return parentLayer; }
			set { parentLayer = value; }
		}
		public ILayer ChildLayer
		{
			get { return childLayer; }
			set { childLayer = value; }
		}
		public int MaxDataSegmentLength
		{
			// Each L4 packet takes two bytes of the child segment, so the data portion is two
			// smaller; with no child a 255-byte segment is assumed.
			get { return (ChildLayer != null) ? ChildLayer.MaxDataSegmentLength - 2 : 255 - 2; }
		}
		#endregion

		#region methods of ILayer interface
		public void AppendPacket(IPacket packet, PacketSettings settings)
		{
			if (packet != null)
				AppendBytes(packet.ToBytes(), settings);
		}
		public void AppendBytes(byte[] data, PacketSettings settings)
		{
			if (data != null)
				AppendBytes(data, 0, data.Length, settings);
		}
		public void AppendBytes(byte[] data, int offset, int count, PacketSettings settings)
		{
			PacketL4 p = PacketL4.Parse(data, offset, count);

			if (p != null)
				ReceivedPackets.Enqueue(new PacketL4Pair(p, settings));
		}
		public void SendPacket(IPacket packet, PacketSettings settings)
		{
			if (packet != null)
				SendBytes(packet.ToBytes(), settings);
		}
		public void SendBytes(byte[] data, PacketSettings settings)
		{
			if (data != null)
				SendBytes(data, 0, data.Length, settings);
		}
		public void SendBytes(byte[] data, int offset, int count, PacketSettings settings)
		{
			if (data == null)
				return;
			// Clamps count to the bytes after offset; a negative result aborts without queueing.
			count = Math.Min(data.Length - offset, count);
			if (count < 0)
				return;

			// This local starts at offset and is compared with offset + count, so it tracks a
			// position in the array rather than the layer's window count.
			int sentCount = offset;

			// Ids are taken and packets queued under _syncId, so packets split from one call keep
			// consecutive ids in queue order even when other threads send at the same time.
			lock (_syncId)
			{
				while (sentCount < offset + count)
				{
					int portionsize = Math.Min(offset + count - sentCount, MaxDataSegmentLength);

					// Create packet
					PacketL4 p = new PacketL4();
					byte[] currentdata = new byte[portionsize];
					Array.Copy(data, sentCount, currentdata, 0, portionsize);
					p.Control = PacketL4.CTR_Data;
					p.Id = IncCurrentId();
					p.Data = currentdata;
					DataPackets.Enqueue(new PacketL4Pair(p, settings));
					sentCount += portionsize;
				}
			}
		}
		public void Reinitialize(bool value, PacketSettings settings)
		{
			// TryEnter makes a reinitialization that is already running, including one reached
			// from itself, skip instead of block or repeat.
			if (Monitor.TryEnter(reinitLock))
			{
				try
				{
					// clear queues
					DataPackets.Clear();
					SentPackets.Clear();
					AckPackets.Clear();
					// id zeroing
					sentCount = 0;
					receivedCount = 0;
					errorCount = 0;
					lastSentId = MaxId;
					lastReceivedId = MaxId;
					lastReceivedPacketTicks = 0;
					lastAckId = MaxId;
					lock (_syncId)
						currentId = MaxId;
					// setting maximum settings to the destination maximum settings
					CurrentMaxSentPacketsCount = maxSentPacketsCount;
					CurrentMaxReceivedPacketsCount = maxReceivedPacketsCount;
					CurrentMaxErrorCount = maxErrorCount;
					CurrentMaxTimeout = maxTimeout;
					CurrentRetryTimeout = maxRetryTimeout;
					CurrentRetryCount = maxRetryCount;
					CurrentWaitInitACK = waitInitACK;

					if (value)
					{
						if (IsAuthenticated || SkipAuthentication)
						{
							// Create the init packet
							PacketL4 p = new PacketL4();
							p.Control = PacketL4.CTR_Reinit;
							// With WaitInitACK the init packet gets an id and goes through the
							// data window, so it is acknowledged and retried; otherwise it is sent
							// once through the ACK queue with no id.
							if (CurrentWaitInitACK)
							{
								p.Id = IncCurrentId();
								DataPackets.Enqueue(new PacketL4Pair(p, settings));
							}
							else
								AckPackets.Enqueue(new PacketL4Pair(p, settings));

							// Create the setting packet
							if (CurrentMaxSentPacketsCount > 1 || CurrentMaxReceivedPacketsCount > 1)
							{
								p = new PacketL4();
								p.Control = PacketL4.CTR_Setup;
								p.Id = IncCurrentId();
								BinaryBuffer buffer = new BinaryBuffer();
								// Layout matches what the receiving side parses: one byte of
								// receive window, then a four-byte timeout, five bytes in all.
								// Window values above 255 are truncated by the cast.
								buffer.SetByte(buffer.Size, (byte)DestMaxReceivedPacketsCount);
								buffer.SetUInt32(buffer.Size, (uint)DestMaxTimeout);
								p.Data = buffer.ToArray();
								DataPackets.Enqueue(new PacketL4Pair(p, settings));
							}
						}
						else
						{
							// Without authentication the link cannot start, so a login is
							// requested instead of queueing the init packet.
							this.Authenticate(false, null, settings);
						}
					}
					// wasInit stays true until the first in-order data packet arrives, which makes
					// every sequence error until then trigger a full reinitialization.
					wasInit = true;

					if (ChildLayer != null)
						ChildLayer.Reinitialize(value, settings);

					OnReinitialized();
				}
				finally
				{
					Monitor.Exit(reinitLock);
				}
			}
		}
		#endregion
		protected void Authenticate(bool credentialsNeeded, PacketL4 packet, PacketSettings settings)
		{
			// setting of available credentials
			ConnectionCredentialsEventArgs e = new ConnectionCredentialsEventArgs(null, UserName, Password);
			e.Packet = packet;

			// The user is asked for credentials when a fresh login is demanded or when either
			// stored value is null or empty.
			if (credentialsNeeded ||
				String.IsNullOrEmpty(e.UserName) || String.IsNullOrEmpty(e.Password))
				OnCredentialsNeeded(e);

			if (!e.Cancel)
				CreateAuthPacket(e.UserName, e.Password, settings);
			else
				isAuthenticated = false;
		}
		protected void CreateAuthPacket(string username, string password, PacketSettings settings)
		{
			lock (AuthPacketLock)
			{
				AuthPacket = new PacketL4Pair(new PacketL4(), settings);
				AuthPacket.First.Control = PacketL4.CTR_Authorization;
				AuthPacket.First.UserName = username;
				AuthPacket.First.Password = password;
				AuthPacketSent = false;
			}
		}
		public void Logout()
		{
			Reinitialize(false, null);
			// The authentication packet with empty credentials is queued after the reset, so it
			// survives the cleared queues and blocks data until a new login result arrives.
			CreateAuthPacket(null, null, null);
		}
		public void RemovePackets()
		{
			lock (DataPackets.SyncRoot)
			{
				DataPackets.Clear();
				lock (SentPackets.SyncRoot)
				{
					SentPackets.Clear();
					sentCount = 0;
				}
			}
		}
		public void Dispose()
		{
			Close();
		}


		protected class PacketL4Pair : Pair<PacketL4, PacketSettings>
		{
			public PacketL4Pair(PacketL4 packet, PacketSettings settings)
				: base(packet, settings)
			{
			}
		}

		public delegate void PacketEventHandler(object sender, PacketL4 packet);
		public delegate void ReinitializedEventHandler(object sender);
		public delegate void IdAckEventHandler(object sender, uint Id);
        public delegate void CredentialsEventHandler(object sender, ConnectionCredentialsEventArgs e);
	}
}
