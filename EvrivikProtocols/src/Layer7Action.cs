/*
 * Describes one step of an Action: its type, state, timing and the packet it sends or expects. The
 * constructor registers the step with its parent. Every setter locks the parent's SyncRoot, so
 * changes to a step are serialized with the parent's ProcessPacket, MoveToNextSubAction and
 * AckPacket.
 */
using System;

namespace Evrivik.Protocols
{
	public class Layer7Action
	{
		#region Properties

		private volatile Layer7ActionType type = Layer7ActionType.Send;
		public Layer7ActionType Type
		{
			get { return type; }
			set 
			{ 
				lock (SyncRoot)
					type = value; 
			}
		}

		private volatile ActionState state;
		public ActionState State
		{
			get { return state; }
			set 
			{
				lock (SyncRoot)
					state = value; 
			}
		}

		private long timeout = 15000;
		public long Timeout
		{
			get { return timeout; }
			set 
			{
				lock (SyncRoot)
					timeout = value; 
			}
		}
		
		/// <summary>
		/// Stays zero until the parent stamps it with Environment.TickCount when the step becomes
		/// current.
		/// </summary>
		private long ticks = 0;
		public long Ticks
		{
			get { return ticks; }
			set 
			{
				lock (SyncRoot)
					ticks = value; 
			}
		}

		private Action parent;

		private PacketL7 packet;
		public PacketL7 Packet
		{
			get { return packet; }
			set 
			{
				lock (SyncRoot)
					packet = value; 
			}
		}

		private PacketSettings packetSettings;
		public PacketSettings PacketSettings
		{
			get { return packetSettings; }
			set 
			{
				lock (SyncRoot)
					packetSettings = value; 
			}
		}

		private bool packetSent;
		public bool PacketSent
		{
			get { return packetSent; }
			set 
			{
				lock (SyncRoot)
					packetSent = value; 
			}
		}

		public Action Parent
		{
			get { return parent; }
		}

		public object SyncRoot
		{
			// Returns the parent's lock, so the parent and its steps share one lock; the
			// constructor guarantees that parent is non-null.
			get { return parent.SyncRoot; }
		}

		public bool IsCompleted
		{
			get
			{
				lock (SyncRoot)
				{
					return State == ActionState.CompletedOK || State == ActionState.CompletedError;					
				}
			}
		}
		
		#endregion
		
		#region Public/Internal methods
		
		public Layer7Action(Action parent)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");

			this.parent = parent;
			this.parent.AddAction(this);
		}

		/// <summary>
		/// Writes the fields directly under the lock. Type, Packet and Timeout keep their values,
		/// so a combined receive type rewritten by ProcessPacket stays rewritten.
		/// </summary>
		public void Reset()
		{
			lock (SyncRoot)
			{
				state = ActionState.Waiting;
				packetSent = false;
			}
		}

		#endregion
	}
}
