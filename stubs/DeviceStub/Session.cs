// Stand-in for the device (see Device.cs): one link to a master, with the device's side of layer 2
// (framing), layer 4 (ids, acks, one packet in flight, login) and the layer 7 frame reassembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Evrivik.Protocols;

namespace DeviceStub
{
	/// <summary>
	/// Run polls the socket every 5 ms and passes the bytes it gets to ReceiveBytes, which finds
	/// frames by their sync byte and checks their CRC. ReceiveLayer4 acks each in-order data
	/// segment and appends its payload to ReceiveLayer7, which cuts out whole 0x86 frames and calls
	/// device.Handle, keeping any partial tail for the next segment. Send splits a packet into
	/// 200-byte segments on the outgoing queue, which is locked because Send can run on other
	/// threads than Run. On each loop Pump resends the pending segment after 1000 ms, or sends the
	/// next one only once the previous one is acked. Over UDP, replies go to the last sender's
	/// address at this socket's own port.
	/// </summary>
	public class Session
	{
		private const int RetryTimeout = 1000;
		private const int SegmentLength = 200;

		private readonly Device device;
		private readonly Socket socket;
		private readonly IPEndPoint udpLocal;
		private EndPoint udpPeer;

		/// <summary>User number after a successful login, else null.</summary>
		public volatile string User;
		public volatile bool IsOpen = true;
		/// <summary>Set when the master's initialisation (layer 4 control 0) arrives.</summary>
		public readonly ManualResetEvent Initialized = new ManualResetEvent(false);
		/// <summary>Values the master answered to this device's own GetData (dial-in), by IOA.</summary>
		public readonly Dictionary<uint, object> Received = new Dictionary<uint, object>();
		public volatile bool Refused;
		internal volatile bool ResetWhenIdle;

		private byte[] rx = new byte[1 << 17];
		private int rxLength;
		private uint lastReceivedId;
		private bool receivedAny;
		private uint sentId;
		private PacketL4 pending;
		private int pendingTicks;
		private readonly Queue<byte[]> outgoing = new Queue<byte[]>();
		private MemoryStream layer7 = new MemoryStream();

		internal Session(Device device, Socket socket, IPEndPoint udpLocal)
		{
			this.device = device;
			this.socket = socket;
			this.udpLocal = udpLocal;
			ResetLayer4();
		}

		internal void Run()
		{
			byte[] buffer = new byte[8192];
			try
			{
				while (IsOpen)
				{
					if (socket.Poll(5000, SelectMode.SelectRead))
					{
						int n;
						if (udpLocal != null)
						{
							EndPoint from = new IPEndPoint(udpLocal.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
							n = socket.ReceiveFrom(buffer, ref from);
							udpPeer = new IPEndPoint(((IPEndPoint)from).Address, udpLocal.Port);
						}
						else if ((n = socket.Receive(buffer)) == 0)
							break;
						ReceiveBytes(buffer, n);
					}
					Pump();
				}
			}
			catch (Exception e)
			{
				if (IsOpen && device.Verbose)
					Console.WriteLine("session: " + e.Message);
			}
			Close();
		}

		public void Close()
		{
			if (IsOpen)
				device.Log(device.SystemLog, "session closed");
			IsOpen = false;
			try { socket.Close(); } catch { }
		}

		/// <summary>Queues a layer 7 packet; it goes out in layer 4 segments, one in flight at a time.</summary>
		public void Send(PacketL7 packet)
		{
			byte[] bytes = packet.ToBytes();
			if (device.Verbose)
				Console.WriteLine("{0:HH:mm:ss.fff} -> COT {1} {2} x{3}", DateTime.Now, packet.COT, packet.ValueType, packet.Data.Count);
			lock (outgoing)
				for (int offset = 0; offset < bytes.Length; offset += SegmentLength)
				{
					byte[] segment = new byte[Math.Min(SegmentLength, bytes.Length - offset)];
					Array.Copy(bytes, offset, segment, 0, segment.Length);
					outgoing.Enqueue(segment);
				}
		}

		private void Pump()
		{
			if (pending != null && Environment.TickCount - pendingTicks > RetryTimeout)
				Transmit(pending);
			if (pending == null)
			{
				byte[] segment = null;
				lock (outgoing)
					if (outgoing.Count > 0)
						segment = outgoing.Dequeue();
				if (segment != null)
				{
					sentId = (sentId + 1) % 256;
					pending = new PacketL4 { Control = PacketL4.CTR_Data, Id = sentId, Data = segment };
					Transmit(pending);
				}
				else if (ResetWhenIdle)
					ResetLayer4(); // the restart is done once its confirmations are through
			}
		}

		private void ResetLayer4()
		{
			lastReceivedId = 255;
			receivedAny = false;
			sentId = 255;
			pending = null;
			ResetWhenIdle = false;
			lock (outgoing)
				outgoing.Clear();
			layer7 = new MemoryStream();
		}

		private void Transmit(PacketL4 packet)
		{
			PacketL2 frame = new PacketL2();
			byte[] data = packet.ToBytes();
			if (data.Length > 250)
				frame.LengthSize = 2;
			frame.Data = data;
			byte[] bytes = frame.ToBytes();
			if (packet == pending)
				pendingTicks = Environment.TickCount;
			if (udpLocal == null)
				socket.Send(bytes);
			else if (udpPeer != null)
				socket.SendTo(bytes, udpPeer);
		}

		#region Receiving

		/// <summary>Layer 2: 0xA5, control, length (1 or 2 bytes), headers and data, CRC16.</summary>
		private void ReceiveBytes(byte[] buffer, int count)
		{
			if (rxLength + count > rx.Length)
				rxLength = 0;
			Array.Copy(buffer, 0, rx, rxLength, count);
			rxLength += count;
			while (true)
			{
				int start = Array.IndexOf(rx, PacketL2.Sync, 0, rxLength);
				Consume(start < 0 ? rxLength : start);
				if (rxLength < 3)
					return;
				if ((rx[1] & PacketL2.CTR_LenPresent) == 0)
				{
					Consume(1);
					continue;
				}
				int lengthSize = (rx[1] & PacketL2.CTR_Len2B) != 0 ? 2 : 1;
				if (rxLength < 2 + lengthSize)
					return;
				int total = 2 + lengthSize + (lengthSize == 1 ? rx[2] : rx[2] | rx[3] << 8) + PacketL2.CRCSize;
				if (rxLength < total)
					return;
				PacketL2 frame = PacketL2.Parse(rx, 0, total);
				Consume(total);
				if (frame != null && frame.ComputedCRC16 == frame.ReceivedCRC16 && frame.Data != null)
					ReceiveLayer4(PacketL4.Parse(frame.Data));
			}
		}

		private void Consume(int count)
		{
			Array.Copy(rx, count, rx, 0, rxLength - count);
			rxLength -= count;
		}

		private void ReceiveLayer4(PacketL4 packet)
		{
			if (packet == null)
				return;
			switch (packet.Control)
			{
				case PacketL4.CTR_Reinit:
					ResetLayer4();
					Initialized.Set();
					break;
				case PacketL4.CTR_Authorization:
					ResetLayer4();
					Login(packet);
					break;
				case PacketL4.CTR_Ack:
					if (pending == null)
						break;
					if (packet.Type == PacketL4.ACK_Ok && packet.Id == pending.Id)
						pending = null;
					else if (packet.Type == PacketL4.ACK_Error)
					{
						// the master names the last id it took in order: continue right after it
						sentId = (packet.Id + 1) % 256;
						pending.Id = sentId;
						Transmit(pending);
					}
					break;
				case PacketL4.CTR_Data:
					if (device.Lose > 0)
					{
						device.Lose--;
						break;
					}
					if (receivedAny && packet.Id != (lastReceivedId + 1) % 256)
					{
						// out of sequence: name the last id taken in order, as the master's layer 4 does
						Transmit(new PacketL4 { Control = PacketL4.CTR_Ack, Id = lastReceivedId, Type = PacketL4.ACK_Error });
						break;
					}
					lastReceivedId = packet.Id;
					receivedAny = true;
					Transmit(new PacketL4 { Control = PacketL4.CTR_Ack, Id = packet.Id, Type = PacketL4.ACK_Ok });
					if (packet.DataLength > 0)
						ReceiveLayer7(packet.Data);
					break;
			}
		}

		/// <summary>Control 16: answered 17 with the user's access level when user and password match, else 18.</summary>
		private void Login(PacketL4 packet)
		{
			uint user;
			KeyValuePair<string, byte> known = default(KeyValuePair<string, byte>);
			bool ok = uint.TryParse(packet.UserName, out user) && device.Users.TryGetValue(user, out known)
				&& Cut(PacketL4.EncryptPassword(known.Key)) == Cut(packet.EncryptedPassword);
			User = ok ? user.ToString() : null;
			device.Log(device.SecurityLog, (ok ? "login user " : "login refused, user ") + packet.UserName);
			Transmit(new PacketL4
			{
				Control = ok ? PacketL4.CTR_AuthorizationOK : PacketL4.CTR_AuthorizationError,
				Id = packet.Id,
				AccessRight = (AccessRight)(ok ? known.Value : 0)
			});
		}

		private static string Cut(string s)
		{
			int end = (s ?? string.Empty).IndexOf('\0');
			return end >= 0 ? s.Substring(0, end) : s ?? string.Empty;
		}

		/// <summary>Layer 7 frames: 0x86, 16-bit little-endian length, body; one may span several segments.</summary>
		private void ReceiveLayer7(byte[] data)
		{
			layer7.Write(data, 0, data.Length);
			byte[] buffer = layer7.ToArray();
			int position = 0;
			while (true)
			{
				while (position < buffer.Length && buffer[position] != 0x86)
					position++;
				if (buffer.Length - position < 3)
					break;
				int need = 3 + (buffer[position + 1] | buffer[position + 2] << 8);
				if (buffer.Length - position < need)
					break;
				PacketL7 packet = null;
				try { packet = PacketL7.Parse(new BinaryReader(new MemoryStream(buffer, position, need)), device.IOASize); }
				catch { }
				position += need;
				if (packet != null)
				{
					if (device.Verbose)
						Console.WriteLine("{0:HH:mm:ss.fff} <- COT {1} {2} x{3}", DateTime.Now, packet.COT, packet.ValueType, packet.Data.Count);
					device.Handle(this, packet);
				}
			}
			layer7 = new MemoryStream();
			layer7.Write(buffer, position, buffer.Length - position);
		}

		/// <summary>The master's answers to this device's own request.</summary>
		internal void Answer(PacketL7 packet)
		{
			if ((packet.COT & 0x40) != 0)
				Refused = true;
			else if (packet.COT == 5)
				lock (Received)
					foreach (PacketL7Data item in packet.Data)
						Received[item.IOA] = Device.GetValue(item, packet.ValueType);
		}

		#endregion
	}
}
