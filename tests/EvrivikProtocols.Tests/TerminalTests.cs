using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;

namespace EvrivikProtocols.Tests
{
	/// <summary>
	/// A connection over a serial port that hands the bytes of a line to the connection as the port
	/// would. Mono's SerialPort raises no DataReceived, so the serial, terminal and radio paths get
	/// their bytes here; what the connection sends comes out in its PacketL2Sent / TelitPacketSent.
	/// </summary>
	internal class Wire : Connection, IPhysicalDevice
	{
		private readonly Queue<byte> bytes = new Queue<byte>();

		public Wire(SerialCommSettings settings)
		{
			settings.PortName = "/dev/ttyNoSuchPort";
			Error += (s, e) => { };
			Connect(settings);
		}

		public void Receive(params byte[][] frames)
		{
			lock (bytes)
				foreach (byte b in frames.SelectMany(f => f))
					bytes.Enqueue(b);
			DataReceived(this, EventArgs.Empty);
		}

		public static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }

		/// <summary>A layer 2 frame carrying layer 4 data with a spontaneous layer 7 packet of COA coa.</summary>
		public static PacketL2 Frame(uint id, uint coa)
		{
			PacketL7 p = new PacketL7(2) { COT = 3, COA = coa, ValueType = PacketL7ValueType.Digital, DataPointType = PacketL7DataPointType.Variable };
			p.Data.Add(new PacketL7Data(p) { IOA = 100, DigitalValue = 1 });
			PacketL2 frame = new PacketL2();
			frame.Data = new PacketL4 { Control = PacketL4.CTR_Data, Id = id, Data = p.ToBytes() }.ToBytes();
			return frame;
		}

		bool IPhysicalDevice.IsOpen { get { return true; } }
		int IPhysicalDevice.BytesToRead { get { lock (bytes) return bytes.Count; } }
		int IPhysicalDevice.Read(byte[] buffer, int offset, int count)
		{
			lock (bytes)
			{
				int n = Math.Min(count, bytes.Count);
				for (int i = 0; i < n; i++)
					buffer[offset + i] = bytes.Dequeue();
				return n;
			}
		}
		int IPhysicalDevice.ReadByte() { throw new NotSupportedException(); }
		void IPhysicalDevice.WriteByte(byte b) { throw new NotSupportedException(); }
		void IPhysicalDevice.Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		void IPhysicalDevice.Open() { }
		void IPhysicalDevice.Close() { }
		event PhysicalDeviceDataReceivedEventHandler IPhysicalDevice.DataReceived { add { } remove { } }
	}

	/// <summary>Terminal mode, and the bytes that are no frame reaching InvalidBytes.</summary>
	public class TerminalTests
	{
		[Fact]
		public void TextAroundFrames_ReachesInvalidBytes_ByLineAndAfterAPause()
		{
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			using (Connection connection = new Connection())
			{
				List<string> text = new List<string>();
				List<uint> packets = new List<uint>();
				connection.InvalidBytes += (s, b) => { lock (text) text.Add(Encoding.ASCII.GetString(b)); };
				connection.PacketL7Received += (s, p) => { lock (packets) packets.Add(p.COA); };
				connection.Error += (s, e) => { };
				connection.Connect(new TcpCommSettings { Address = "127.0.0.1", Port = ((IPEndPoint)peer.LocalEndpoint).Port, DoNotUseAuthorization = true });
				using (Socket line = peer.AcceptSocket())
				{
					line.Send(Wire.Ascii("BOOT v1.2\r\n").Concat(Wire.Frame(0, 7).ToBytes()).Concat(Wire.Ascii("login: ")).ToArray());
					// "login: " has no CR: it comes out once the line has been quiet for 350 ms.
					Assert.True(Link.WaitFor(() => { lock (text) return text.Count == 2; }));
					Assert.Equal(new[] { "BOOT v1.2\r", "login: " }, text);
					Assert.Equal(new uint[] { 7 }, packets);
				}
				peer.Stop();
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void TerminalMode_SendsNoFrames_WhileTextAndFramesStillComeIn(bool terminal)
		{
			using (Wire wire = new Wire(new SerialCommSettings { UseAsTerminal = terminal }))
			{
				List<string> text = new List<string>();
				List<PacketL2> sent = new List<PacketL2>();
				List<uint> packets = new List<uint>();
				wire.InvalidBytes += (s, b) => { lock (text) text.Add(Encoding.ASCII.GetString(b)); };
				wire.PacketL2Sent += (s, p) => { lock (sent) sent.Add(p); };
				wire.PacketL7Received += (s, p) => { lock (packets) packets.Add(p.COA); };
				wire.Receive(Wire.Ascii("AT\r\n"), Wire.Frame(0, 5).ToBytes(), Wire.Ascii("OK\r\n"));

				Assert.True(Link.WaitFor(() => { lock (packets) return packets.Count == 1; }));
				Thread.Sleep(300);
				Assert.Equal(new[] { "AT\r", "OK\r" }, text);
				Assert.Equal(terminal ? ConnectionType.Terminal : ConnectionType.RS232, wire.Type);
				Assert.Equal(terminal, wire.SkipAuthentication);
				// Layer 4 acknowledges the data, but a terminal's layer 2 puts nothing on the line.
				lock (sent)
					Assert.Equal(terminal ? 0 : 1, sent.Count);
			}
		}
	}
}
