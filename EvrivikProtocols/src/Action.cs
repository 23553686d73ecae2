/*
 * Tracks one protocol exchange on a Connection as an ordered list of Layer7Action steps, and moves
 * through them as packets and acknowledgements arrive. ProcessPacket gives each incoming PacketL7
 * to the current step, which collects reply data into ReceivedData or a file into Buffer.
 * AckPacket matches acknowledgements to sent steps in order. Both advance through
 * MoveToNextSubAction or the State setter, which move the step cursor and finally set the overall
 * State, raising StateChanged and then InnerCompleted and Completed. Changes to the exchange are
 * serialized on SyncRoot, which every step shares through its Parent, while event subscription is
 * lock-free.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Evrivik.Classes;

namespace Evrivik.Protocols
{
	public class Action
	{
		/// <summary>
		/// Codes stored in ErrorCode; ProcessPacket sets Error_Activation and
		/// Error_InvalidFileSize, and Error_None equals the default value of errorCode.
		/// </summary>
		public const int Error_None = 0;
		public const int Error_Activation = 1;
		public const int Error_InvalidFileSize = 2;
		public const int Error_Timeout = 3;
		public const int Error_Unknown = 4;
		public const int Error_Internal = 5;		
		
		#region Properties

		private Connection connection;
		public Connection Connection
		{
			get { return connection; }
		}	

		private volatile ActionType type;
		public ActionType Type
		{
			get { return type; }
			set { type = value; }
		}
		
		private volatile ActionState state;
		public ActionState State
		{
			get { return state; }
			set 
			{ 
				// The comparison and the write happen under SyncRoot, but OnStateChanged runs
				// after this setter's own lock is released, and assigning the current value raises
				// no event. When the caller already holds SyncRoot, as Reset, MoveToNextSubAction
				// and AckPacket do, handlers run while that lock is held.
				bool changed = false;
				lock (SyncRoot)
				{
					if (state != value)
					{
						state = value;
						changed = true;
					}
				}
				
				if (changed)
					OnStateChanged();
			}
		}

		/// <summary>
		/// Holds cloned data items from packets that ProcessPacket accepts as plain replies; Reset
		/// does not clear this list.
		/// </summary>
		private List<PacketL7Data> receivedData = new List<PacketL7Data>();
		public List<PacketL7Data> ReceivedData
		{
			get { return receivedData; }
		}

		private string caption = string.Empty;
		public string Caption
		{
			get { return caption; }
			set 
			{ 
				if (caption != value)
				{
					caption = value;
					OnCaptionChanged();
				}
			}
		}

		private volatile string remoteFileName = string.Empty;
		public string RemoteFileName
		{
			get { return remoteFileName; }
			set { remoteFileName = value; }
		}

		/// <summary>
		/// Holds the file assembled from LongBinaryFragment packets in ReceiveOne steps, or
		/// whatever was assigned through Data.
		/// </summary>
		private volatile Classes.BinaryBuffer buffer = new Classes.BinaryBuffer();
		public Classes.BinaryBuffer Buffer
		{
			get { return buffer; }
		}

		private volatile string localFileName = string.Empty;
		public string LocalFileName
		{
			get { return localFileName; }
			set { localFileName = value; }
		}

		private object tag;
		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}

		private object mark;
		public object Mark
		{
			get { return mark; }
			set { mark = value; }
		}

		/// <summary>
		/// Starts at the creation time from Environment.TickCount, in milliseconds.
		/// MoveToNextSubAction and AckPacket refresh it whenever the exchange makes progress.
		/// </summary>
		private long ticks = Environment.TickCount;
		public long Ticks
		{
			get { return ticks; }
			set 
			{
				lock (SyncRoot)
				{
					ticks = value; 
				}
			}
		}

		private long timeout = 30000;
		public long Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}

		private volatile int sentPacketsCount = 0;
		public int SentPacketsCount
		{
			get { return sentPacketsCount; }
			set { sentPacketsCount = value; }
		}

		private volatile int receivedAckCount = 0;
		public int ReceivedAckCount
		{
			get { return receivedAckCount; }
		}

		private object _syncRoot = new object();
		public object SyncRoot
		{
			get { return _syncRoot; }
		}
		
		/// <summary>
		/// Indexes the steps in the order AddAction received them; an index outside 0 to Count-1
		/// throws, as List does.
		/// </summary>
		public Layer7Action this[int index]
		{
			get { return childs[index]; }
		}

		public byte[] Data
		{
			get { return buffer.ToArray(); }
			set 
			{ 
				// Replaces the whole buffer content starting at offset 0; a null value leaves the
				// buffer empty.
				lock (SyncRoot)
				{
					buffer.Clear();
					if (value != null)
						buffer.SetBlock(0, value);
				}
			}
		}

		private volatile int errorCode;
		public int ErrorCode
		{
			get { return errorCode; }
			set { errorCode = value; }
		}

		private volatile string errorMessage = string.Empty;
		public string ErrorMessage
		{
			get { return errorMessage; }
			// Null is stored as an empty string, so readers never see null.
			set { errorMessage = value == null ? string.Empty : value; }
		}

		#endregion

		#region Events
		
		private ActionEventHandler stateChanged;
		private ActionEventHandler completed;
		private ActionEventHandler innerCompleted;
		private ActionEventHandler captionChanged;
		private ActionFileTransferEventHandler fileTransferStart;
		private ActionFileTransferEventHandler fileTransferFragment;
		private ActionFileTransferEventHandler fileTransferEnd;
		private ActionDataReceivedEventHandler dataReceived;
		/// <summary>
		/// Each accessor builds the new delegate from a snapshot and swaps it in with
		/// CompareExchange, retrying if another thread changed the field in between, so subscribing
		/// needs no lock; every event below uses the same pattern.
		/// </summary>
		public event ActionEventHandler StateChanged
		{
			add
			{
				ActionEventHandler origin, combined;
				do
				{
					origin = stateChanged;
					combined = (ActionEventHandler)Delegate.Combine(origin, value);
				}
				while (Interlocked.CompareExchange(ref stateChanged, combined, origin) != origin);
			}
			remove
			{
				ActionEventHandler origin, combined;
				do
				{
					origin = stateChanged;
					combined = (ActionEventHandler)Delegate.Remove(origin, value);
				}
				while (Interlocked.CompareExchange(ref stateChanged, combined, origin) != origin);
			}
		}
		public event ActionEventHandler Completed
		{
			add
			{
				ActionEventHandler origin, combined;
				do
				{
					origin = completed;
					combined = (ActionEventHandler)Delegate.Combine(origin, value);
				}
				while (Interlocked.CompareExchange(ref completed, combined, origin) != origin);
			}
			remove
			{
				ActionEventHandler origin, combined;
				do
				{
					origin = completed;
					combined = (ActionEventHandler)Delegate.Remove(origin, value);
				}
				while (Interlocked.CompareExchange(ref completed, combined, origin) != origin);
			}
		}
		/// <summary>
		/// OnCompleted raises this before Completed, so internal listeners see completion first.
		/// </summary>
		protected internal event ActionEventHandler InnerCompleted
		{
			add
			{
				ActionEventHandler origin, combined;
				do
				{
					origin = innerCompleted;
					combined = (ActionEventHandler)Delegate.Combine(origin, value);
				}
				while (Interlocked.CompareExchange(ref innerCompleted, combined, origin) != origin);
			}
			remove
			{
				ActionEventHandler origin, combined;
				do
				{
					origin = innerCompleted;
					combined = (ActionEventHandler)Delegate.Remove(origin, value);
				}
				while (Interlocked.CompareExchange(ref innerCompleted, combined, origin) != origin);
			}
		}
		public event ActionEventHandler CaptionChanged
		{
			add
			{
				ActionEventHandler origin, combined;
				do
				{
					origin = captionChanged;
					combined = (ActionEventHandler)Delegate.Combine(origin, value);
				}
				while (Interlocked.CompareExchange(ref captionChanged, combined, origin) != origin);
			}
			remove
			{
				ActionEventHandler origin, combined;
				do
				{
					origin = captionChanged;
					combined = (ActionEventHandler)Delegate.Remove(origin, value);
				}
				while (Interlocked.CompareExchange(ref captionChanged, combined, origin) != origin);
			}
		}
		public event ActionFileTransferEventHandler FileTransferStart
		{
			add
			{
				ActionFileTransferEventHandler origin, combined;
				do
				{
					origin = fileTransferStart;
					combined = (ActionFileTransferEventHandler)Delegate.Combine(origin, value);
				}
				while (Interlocked.CompareExchange(ref fileTransferStart, combined, origin) != origin);
			}
			remove
			{
				ActionFileTransferEventHandler origin, combined;
				do
				{
					origin = fileTransferStart;
					combined = (ActionFileTransferEventHandler)Delegate.Remove(origin, value);
				}
				while (Interlocked.CompareExchange(ref fileTransferStart, combined, origin) != origin);
			}
		}
		public event ActionFileTransferEventHandler FileTransferFragment
		{
			add
			{
				ActionFileTransferEventHandler origin, combined;
				do
				{
					origin = fileTransferFragment;
					combined = (ActionFileTransferEventHandler)Delegate.Combine(origin, value);
				}
				while (Interlocked.CompareExchange(ref fileTransferFragment, combined, origin) != origin);
			}
			remove
			{
				ActionFileTransferEventHandler origin, combined;
				do
				{
					origin = fileTransferFragment;
					combined = (ActionFileTransferEventHandler)Delegate.Remove(origin, value);
				}
				while (Interlocked.CompareExchange(ref fileTransferFragment, combined, origin) != origin);
			}
		}
		public event ActionFileTransferEventHandler FileTransferEnd
		{
			add
			{
				ActionFileTransferEventHandler origin, combined;
				do
				{
					origin = fileTransferEnd;
					combined = (ActionFileTransferEventHandler)Delegate.Combine(origin, value);
				}
				while (Interlocked.CompareExchange(ref fileTransferEnd, combined, origin) != origin);
			}
			remove
			{
				ActionFileTransferEventHandler origin, combined;
				do
				{
					origin = fileTransferEnd;
					combined = (ActionFileTransferEventHandler)Delegate.Remove(origin, value);
				}
				while (Interlocked.CompareExchange(ref fileTransferEnd, combined, origin) != origin);
			}
		}
		public event ActionDataReceivedEventHandler DataReceived
		{
			add
			{
				ActionDataReceivedEventHandler origin, combined;
				do
				{
					origin = dataReceived;
					combined = (ActionDataReceivedEventHandler)Delegate.Combine(origin, value);
				}
				while (Interlocked.CompareExchange(ref dataReceived, combined, origin) != origin);
			}
			remove
			{
				ActionDataReceivedEventHandler origin, combined;
				do
				{
					origin = dataReceived;
					combined = (ActionDataReceivedEventHandler)Delegate.Remove(origin, value);
				}
				while (Interlocked.CompareExchange(ref dataReceived, combined, origin) != origin);
			}
		}
		#endregion

		#region Public/Internal methods

		/// <summary>
		/// The connection must be non-null and stays fixed for the life of the action.
		/// </summary>
		public Action(Connection connection)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");

			this.connection = connection;
		}

		private List<Layer7Action> childs = new List<Layer7Action>();
		public int Count
		{
			get { return childs.Count; }
		}

		/// <summary>
		/// Null and actions already in the list are ignored. Layer7Action's constructor calls this,
		/// so steps are appended in the order they are created.
		/// </summary>
		public void AddAction(Layer7Action action)
		{
			if (action != null)
				lock (SyncRoot)
					if (childs.IndexOf(action) < 0)
						childs.Add(action);
		}

		/// <summary>
		/// currentIndex is the step being processed and ackIndex the last step matched by
		/// AckPacket. A value of -1 means none yet, and a currentIndex equal to Count means all
		/// steps are done.
		/// </summary>
		private volatile int currentIndex = -1;
		private volatile int ackIndex = -1;

		/// <summary>
		/// Returns the action and every step to Waiting and rewinds both cursors and both counters
		/// under SyncRoot; Buffer, ReceivedData and the error fields keep their values.
		/// </summary>
		public void Reset()
		{
			lock (SyncRoot)
			{
				State = ActionState.Waiting;
				foreach (Layer7Action action in childs)
					action.Reset();
				currentIndex = -1;
				ackIndex = -1;
				receivedAckCount = 0;
				sentPacketsCount = 0;
			}	
		}

		public int DataLength
		{
			get { return (int)buffer.Size; }
		}

		public Layer7Action Current
		{
			get
			{
				// The first read after creation or Reset moves from -1 to step 0 and stamps its
				// Ticks, so merely reading Current starts the first step. Null means there are no
				// steps or all of them have finished.
				if (currentIndex < 0)
				{
					if (childs.Count > 0)
					{
						currentIndex = 0;
						childs[currentIndex].Ticks = Environment.TickCount;
						return childs[currentIndex];
					}
					return null;
				}
				if (currentIndex >= childs.Count)
					return null;
				return childs[currentIndex];
			}
		}

		/// <summary>
		/// Only CompletedOK and CompletedError count as completed; CompletedAckWait does not.
		/// </summary>
		public bool IsCompleted
		{
			get
			{
				return this.State == ActionState.CompletedOK ||
					this.State == ActionState.CompletedError;
			}
		}

		/// <summary>
		/// Length announced by the last LongBinaryHeader in a ReceiveOne step. It stays -1 until a
		/// header arrives, so any earlier fragment falls through to the plain-data branch.
		/// </summary>
		private long expectedBufferLength = -1;
		/// <summary>
		/// Returns true when the current step consumed the packet, and false when the packet was
		/// ignored, there is no current step, or the step type has no case here. The loop runs at
		/// most twice: the combined receive type rewrites itself and retries the same packet.
		/// </summary>
		public bool ProcessPacket(PacketL7 Packet, PacketSettings Settings)
		{
			lock (SyncRoot)
			{
				if (Current == null)
					return false;
				bool tryAgain;
				do
				{
					tryAgain = false;

					switch (Current.Type)
					{
						case Layer7ActionType.ReceiveActivationAck:
							{
								// COT 7 completes the step. When the step's own packet is a
								// LongBinaryHeader, its value becomes totalFileSize, which
								// AckPacket later counts against.
								if (Packet.COT == 7)
								{
									if (Current.Packet != null && 
										Current.Packet.ValueType == PacketL7ValueType.LongBinaryHeader &&
										Current.Packet.Data.Count > 0)
									{
										totalFileSize = Current.Packet.Data[0].LongBinaryHeaderValue;
										currentFileSize = 0;
										OnFileTransferStart(totalFileSize);
									}
									MoveToNextSubAction(ActionState.CompletedOK);
									return true;
								}
								// Any COT with bit 0x40 set ends the whole action with
								// Error_Activation; other COT values leave the packet unconsumed.
								if ((Packet.COT & 0x40) == 0x40)
								{
									ErrorCode = Error_Activation;
									ErrorMessage = string.Format(Strings.ErrorActivation, Packet.COT);
									MoveToNextSubAction(ActionState.CompletedError);
									return true;
								}
							}
							break;
						case Layer7ActionType.ReceiveOne:
							{
								// A header restarts the download. It clears Buffer, records the
								// expected length and keeps the step open, refreshing its Ticks;
								// its file name replaces RemoteFileName only when non-empty.
								if (Packet.ValueType == PacketL7ValueType.LongBinaryHeader &&
									Packet.Data.Count > 0)
								{
									Current.Ticks = Environment.TickCount;

									if (Packet.Data[0].LongBinaryHeaderFileName.Length > 0)
										remoteFileName = Packet.Data[0].LongBinaryHeaderFileName;

									expectedBufferLength = Packet.Data[0].LongBinaryHeaderValue;
									buffer.Clear();
									OnFileTransferStart(expectedBufferLength);
									return true;
								}
								if (Packet.ValueType == PacketL7ValueType.LongBinaryFragment &&
									expectedBufferLength >= 0)
								{
									foreach (PacketL7Data data in Packet.Data)
									{
										Current.Ticks = Environment.TickCount;

										// A zero-length fragment ends the transfer and compares
										// sizes. Example: header 1000, fragments 400 and 600, then
										// 0 gives Size 1000 and CompletedOK, while fragments 400
										// and 500 give Error_InvalidFileSize with 1000 and 900.
										// Items after the terminator in the same packet are not
										// read.
										if (data.FragmentLength == 0)
										{
											if (expectedBufferLength == buffer.Size)
											{
												OnFileTransferEnd(buffer.Size);
												this.MoveToNextSubAction(ActionState.CompletedOK);
												return true;
											}
											else
											{
												OnFileTransferEnd(buffer.Size);
												ErrorCode = Error_InvalidFileSize;
												ErrorMessage = string.Format(
													Strings.ErrorInvalidFileSize, expectedBufferLength, buffer.Size);
												this.MoveToNextSubAction(ActionState.CompletedError);
												return true;
											}
										}
										// Appends at the current end, so fragments must arrive in
										// order; FileTransferFragment reports the new total size.
										buffer.SetBlock(buffer.Size, data.Data);

										OnFileTransferFragment(buffer.Size);
									}
									return true;
								}
								if ((Packet.COT & 0x40) == 0x40)
								{
									ErrorCode = Error_Activation;
									ErrorMessage = string.Format(Strings.ErrorActivation, Packet.COT);
									MoveToNextSubAction(ActionState.CompletedError);
									return true;
								}
								// Any other packet is a plain reply: its data items are cloned
								// into ReceivedData, DataReceived fires and the step completes.
								foreach (PacketL7Data data in Packet.Data)
								{
									receivedData.Add(data.Clone(null));
								}
								OnDataReceived(Packet);
								MoveToNextSubAction(ActionState.CompletedOK);
							}
							return true;
						case Layer7ActionType.ReceiveActivationCancelled:
							// COT 10 completes the step. COT 5 adds data and keeps the step
							// waiting for more, refreshing its Ticks. Any other COT is ignored.
							if (Packet.COT == 10)
							{
								MoveToNextSubAction(ActionState.CompletedOK);
								return true;
							}
							else if (Packet.COT == 5)
							{
								Current.Ticks = Environment.TickCount;
								foreach (PacketL7Data data in Packet.Data)
								{
									receivedData.Add(data.Clone(null));
								}
								OnDataReceived(Packet);								
								return true;
							}
							else
								break;
						case Layer7ActionType.ReceiveLongBinaryOrActivationCancelled:
							// The rewrite stays on the step, so later packets go straight to the
							// chosen branch.
							if (Packet.ValueType == PacketL7ValueType.LongBinaryHeader)
								Current.Type = Layer7ActionType.ReceiveOne;
							else
								Current.Type = Layer7ActionType.ReceiveActivationCancelled;
							tryAgain = true;
							break;
					}					
				} while (tryAgain);

				// Ignore Packet
				return false;
			}
		}

		/// <summary>
		/// Records currentState on the current step, then advances. CompletedOK and
		/// CompletedAckWait move to the next step and mark it Processing. CompletedError marks this
		/// and every remaining step as errors and jumps past the end. Any other state only sets the
		/// step and stops. Once past the last step, the action's own State takes currentState.
		/// Example: with 3 steps and an error on step 1, steps 1 and 2 become CompletedError,
		/// currentIndex becomes 3 and the action ends CompletedError.
		/// </summary>
		public void MoveToNextSubAction(ActionState currentState)
		{
			lock (SyncRoot)
			{
				Ticks = Environment.TickCount;
				if (this.Current == null)
					return;
				Current.State = currentState;
				switch (currentState)
				{
					case ActionState.CompletedOK:
					case ActionState.CompletedAckWait:
						++currentIndex;
						break;
					case ActionState.CompletedError:
						for (int i = currentIndex; i < childs.Count; ++i)
							childs[i].State = currentState;
						currentIndex = childs.Count;
						break;
					default:
						return;
				}
				if (this.Current != null)
				{
					Current.State = ActionState.Processing;
					Current.Ticks = Environment.TickCount;
				}
				else if (currentIndex >= childs.Count)
				{
					this.State = currentState;
				}
			}
		}

		/// <summary>
		/// totalFileSize comes from a sent header in ReceiveActivationAck, and AckPacket sums
		/// currentFileSize from acknowledged fragments; Reset clears neither.
		/// </summary>
		private long totalFileSize = 0;
		private long currentFileSize = 0;

		/// <summary>
		/// Matches one acknowledgement to the step after ackIndex, in order. A step in
		/// CompletedAckWait becomes CompletedOK and its fragments report file progress. A step that
		/// is already completed, or has a packet, is passed over as acknowledged. Otherwise
		/// ackIndex stays put, though ReceivedAckCount grows for any in-range index.
		/// </summary>
		public void AckPacket()
		{
			lock (SyncRoot)
			{
				Ticks = Environment.TickCount;

				int index = ackIndex + 1;
				if (index >= 0 && index < childs.Count)
				{
					Layer7Action action = childs[index];
					if (action.State == ActionState.CompletedAckWait)
					{
						ackIndex = index;
						action.State = ActionState.CompletedOK;
						
						// Example: with totalFileSize 1000, acknowledged fragments of 600 and 400
						// report 600 and then 1000, and a zero-length fragment raises
						// FileTransferEnd with 1000.
						if (action.Packet != null && 
							action.Packet.Data.Count > 0 &&
							action.Packet.ValueType == PacketL7ValueType.LongBinaryFragment)
						{
							foreach (PacketL7Data data in action.Packet.Data)
							{
								if (data.FragmentLength == 0L)
									OnFileTransferEnd(totalFileSize);
								else
								{
									currentFileSize += data.FragmentLength;
									OnFileTransferFragment(currentFileSize);
								}
							}
						}
					}
					else
					{
						if (action.IsCompleted || action.Packet != null)
							ackIndex = index;
					}
					++receivedAckCount;
				}
				// Once the last step is acknowledged and it is a Send step, the action finishes
				// CompletedOK, even though MoveToNextSubAction left it in CompletedAckWait.
				if (ackIndex >= 0 && ackIndex == childs.Count - 1 && !IsCompleted)
				{
					Layer7Action action = childs[ackIndex];
					if (action.Type == Layer7ActionType.Send)
					{
						State = ActionState.CompletedOK;
					}
				}
			}
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// StateChanged fires for every change, and Completed follows only when the new state is
		/// CompletedOK or CompletedError.
		/// </summary>
		protected virtual void OnStateChanged()
		{
			ActionEventHandler handler = stateChanged;
			if (handler != null)
				handler(this);			
			if (IsCompleted)
				OnCompleted();
		}

		protected virtual void OnCaptionChanged()
		{
			ActionEventHandler handler = captionChanged;
			if (handler != null)
				handler(this);
		}

		protected virtual void OnCompleted()
		{
			ActionEventHandler handler = innerCompleted;
			if (handler != null)
				handler(this);
			handler = completed;
			if (handler != null)
				handler(this);
		}

		/// <summary>
		/// Each raiser copies the delegate field to a local before the null check, so a concurrent
		/// remove cannot null it between the check and the call.
		/// </summary>
		protected virtual void OnFileTransferStart(long size)
		{
			ActionFileTransferEventHandler handler = fileTransferStart;
			if (handler != null)
				handler(this, size);
		}

		protected virtual void OnFileTransferFragment(long pos)
		{
			ActionFileTransferEventHandler handler = fileTransferFragment;
			if (handler != null)
				handler(this, pos);						
		}

		protected virtual void OnFileTransferEnd(long size)
		{
			ActionFileTransferEventHandler handler = fileTransferEnd;
			if (handler != null)
				handler(this, size);
		}

		protected virtual void OnDataReceived(PacketL7 Packet)
		{
			ActionDataReceivedEventHandler handler = dataReceived;
			if (handler != null)
				handler(this, Packet);			
		}

		#endregion
	}
}
