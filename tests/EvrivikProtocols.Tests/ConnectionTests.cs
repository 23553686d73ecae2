/*
 * Tests of Connection over TCP against the device held by Link: the states reported on connect and
 * disconnect, reconnect and reinitialize, a failed opening, a lost link, the per-layer packet
 * events and spontaneous data. The assembly-wide attribute makes xunit run every test class of
 * this assembly one after another rather than in parallel. One test drives the socket devices
 * directly, checking that their receive ring keeps unread bytes in order across a wrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvrivikProtocols.Tests
{
	/// <summary>Connect, state changes, disconnect, reconnect; the diagnostics events; spontaneous data; a lost link.</summary>
	public class ConnectionTests
	{
		[Fact]
		public void ConnectReportsStatesThenDisconnectAndReconnectServeAgain()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				// States are recorded in the order reported, so here the list holds just the two
				// connect transitions, and the later Skip(2) looks only at the disconnect ones.
				Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected }, link.States.ToArray());
				Assert.Equal(ConnectionType.Tcp, link.Connection.Type);
				Assert.Equal(1000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);

				link.Connection.Disconnect();
				Assert.True(Link.WaitFor(() => link.Connection.State == ConnectionState.Disconnected));
				Assert.Equal(new[] { ConnectionState.Disconnecting, ConnectionState.Disconnected }, link.States.Skip(2).ToArray());
				Assert.True(Link.WaitFor(() => !link.Device.Sessions[0].IsOpen), "the device still holds the link");

				// the layer stays logged in over the reconnect, so no new login is awaited
				link.Connect(0);
				Assert.True(link.Connected.WaitOne(5000));
				// Reconnecting opens a new device session instead of reusing the closed one, so
				// the count becomes two.
				Assert.Equal(2, link.Device.Sessions.Count);
				Assert.Equal(1000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
				Assert.Empty(link.Errors);
			}
		}

		[Fact]
		public void AfterReinitializeTheLinkServesOn()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Ok(link.Connection.SetCounterData(false, 103, 5));
				link.Connection.Reinitialize();
				// The counter written before Reinitialize still reads 5 after it, and the
				// connection is back in Connected.
				Assert.Equal(5u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
				Assert.Equal(ConnectionState.Connected, link.Connection.State);
			}
		}

		[Fact]
		public void ConnectingToNoDeviceRaisesAnOpeningErrorAndEndsDisconnected()
		{
			using (Link link = new Link())
			{
				// Nothing listens on FreePort's port, so opening fails with a
				// ConnectionOpeningException. The states go from Connecting straight to
				// Disconnected, with no Connected between them.
				link.Settings.Port = Link.FreePort();
				Assert.False(link.Connect(2000));
				Assert.True(Link.WaitFor(() => link.Errors.Count > 0));
				Assert.IsType<ConnectionOpeningException>(link.Errors[0].Exception);
				Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Disconnected }, link.States.ToArray());
			}
		}

		[Fact]
		public void ALostLinkIsReportedAsConnectionLostAndEndsDisconnected()
		{
			using (Link link = new Link())
			{
				// The short retry timeout lets unanswered layer-4 retries run out quickly. The
				// action added after DropSessions gives the connection something to send over the
				// dropped link.
				link.Settings.Layer4RetryTimeout = 200;
				Assert.True(link.Connect());
				link.Device.DropSessions();
				link.Connection.AddAction(link.Connection.CreateGetDataAction(false, 103));
				Assert.True(Link.WaitFor(() => link.Errors.Count > 0, 5000), "no error");
				ConnectionException e = Assert.IsAssignableFrom<ConnectionException>(link.Errors[0].Exception);
				Assert.Equal(ConnectionException.ErrorConnectionLost, e.ErrorCode);
				Assert.True(Link.WaitFor(() => link.Connection.State == ConnectionState.Disconnected));
			}
		}

		[Fact]
		public void TheTcpDevicesKeepTheirUnreadBytesWhenTheReceiveRingWraps()
		{
			// Port 0 lets the system pick a free loopback port. The same listener first accepts
			// the TcpSocketDevice's connection and later the dialling client's.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			using (TcpSocketDevice device = new TcpSocketDevice(new TcpCommSettings { Address = "127.0.0.1", Port = port }))
			{
				device.Open();
				using (Socket peer = listener.AcceptSocket())
					RingKeepsUnreadBytesOverTheWrap(device, b => peer.Send(b));
			}
			// the server's side of a device that dialled in
			using (TcpClient dialler = new TcpClient("127.0.0.1", port))
			{
				TcpServerClientCommSettings settings = new TcpServerClientCommSettings(new TcpServerCommSettings(), listener.AcceptSocket());
				// The server-side device type is looked up by name; if the name is not found,
				// GetType returns null and CreateInstance throws.
				using (IPhysicalDevice device = (IPhysicalDevice)Activator.CreateInstance(typeof(Connection).Assembly.GetType("Evrivik.Protocols.TcpServerClientSocketDevice"), settings))
				{
					device.Open();
					RingKeepsUnreadBytesOverTheWrap(device, b => dialler.GetStream().Write(b, 0, b.Length));
				}
			}
			listener.Stop();
		}

		/// <summary>
		/// Sends through send so that the device's 256 KiB receive ring wraps while bytes are unread,
		/// and again just after the reader drained it to the ring's end.
		/// </summary>
		internal static void RingKeepsUnreadBytesOverTheWrap(IPhysicalDevice device, Action<byte[]> send)
		{
			byte[] bytes = new byte[400], read = new byte[400];
			new Random(3).NextBytes(bytes);
			// Passing 262144 - 144 = 262000 bytes leaves the write position 144 bytes before the
			// ring's end. The last 100 bytes are then added while the wrapped 300 are still
			// unread.
			Pass(device, send, 262144 - 144);
			send(bytes.Take(300).ToArray()); // 144 bytes to the ring's end, 156 to its start
			Assert.True(Link.WaitFor(() => device.BytesToRead == 300));
			send(bytes.Skip(300).ToArray());
			Assert.True(Link.WaitFor(() => device.BytesToRead == 400), "unread " + device.BytesToRead);
			Assert.Equal(400, device.Read(read, 0, 400));
			Assert.Equal(bytes, read);

			// By now 262400 bytes have passed, 256 beyond one full ring. Another 261888 bring the
			// total to 524288, exactly two rings, so the reader has drained to the end and the 10
			// bytes start at the ring's beginning.
			Pass(device, send, 262144 - 256);
			send(bytes.Take(10).ToArray());
			Assert.True(Link.WaitFor(() => device.BytesToRead == 10), "unread " + device.BytesToRead);
			Assert.Equal(10, device.Read(read, 0, 400));
			Assert.Equal(bytes.Take(10), read.Take(10));
		}

		/// <summary>Sends count zero bytes in pieces, reading each piece as it arrives.</summary>
		private static void Pass(IPhysicalDevice device, Action<byte[]> send, int count)
		{
			byte[] read = new byte[32768];
			// Each piece is at most 32768 bytes and is read before the next is sent, so unread
			// bytes never pile up. For example, 262000 bytes take seven full pieces and a last one
			// of 32624.
			for (int n; count > 0; count -= n)
			{
				n = Math.Min(count, read.Length);
				send(new byte[n]);
				Assert.True(Link.WaitFor(() => device.BytesToRead == n));
				Assert.Equal(n, device.Read(read, 0, n));
			}
		}

		[Fact]
		public void PacketEventsShowEachLayerOfAnExchange()
		{
			using (Link link = new Link())
			{
				List<PacketL2> l2In = new List<PacketL2>(), l2Out = new List<PacketL2>();
				List<PacketL4> l4In = new List<PacketL4>(), l4Out = new List<PacketL4>();
				List<PacketL7> l7In = new List<PacketL7>(), l7Out = new List<PacketL7>();
				link.Connection.PacketL2Received += (s, p) => { lock (l2In) l2In.Add(p); };
				link.Connection.PacketL2Sent += (s, p) => { lock (l2Out) l2Out.Add(p); };
				link.Connection.PacketL4Received += (s, p) => { lock (l4In) l4In.Add(p); };
				link.Connection.PacketL4Sent += (s, p) => { lock (l4Out) l4Out.Add(p); };
				link.Connection.PacketL7Received += (s, p) => { lock (l7In) l7In.Add(p); };
				link.Connection.PacketL7Sent += (s, p) => { lock (l7Out) l7Out.Add(p); };
				Assert.True(link.Connect());
				link.Ok(link.Connection.CreateGetDataAction(false, 102));
				// Gives events raised on other threads after Ok returns time to reach the lists
				// before they are checked.
				Thread.Sleep(100);

				PacketL7 request = Assert.Single(l7Out);
				Assert.Equal(54u, request.COT);
				Assert.Equal(PacketL7ValueType.GetData, request.ValueType);
				Assert.Equal(102u, request.Data[0].IOA);
				// One request goes out with COT 54, and two layer-7 packets come back, with COT 7
				// and then COT 5. The second carries IOA 102's analog value, 21.5.
				Assert.Equal(new uint[] { 7, 5 }, l7In.Select(p => p.COT));
				Assert.Equal(21.5f, l7In[1].Data[0].AnalogValue);

				Assert.Equal(PacketL4.CTR_Authorization, l4Out[0].Control);
				Assert.Equal(PacketL4.CTR_AuthorizationOK, l4In[0].Control);
				Assert.Contains(l4Out, p => p.Control == PacketL4.CTR_Data);
				Assert.Contains(l4In, p => p.Control == PacketL4.CTR_Ack && p.Type == PacketL4.ACK_Ok);
				Assert.Equal(2, l4In.Count(p => p.Control == PacketL4.CTR_Data));

				// Layer-2 counts are at least the layer-4 counts, and every received layer-2
				// packet's CRC matches the one computed for it.
				Assert.True(l2In.Count >= l4In.Count && l2Out.Count >= l4Out.Count);
				Assert.All(l2In, p => Assert.Equal(p.ReceivedCRC16, p.ComputedCRC16));
				Assert.Empty(link.Errors);
			}
		}

		[Fact]
		public void ADeviceSideChangeArrivesAsSpontaneousData()
		{
			using (Link link = new Link())
			{
				List<PacketL7> spontaneous = new List<PacketL7>();
				link.Connection.PacketL7Spontaneous += (s, p) => { lock (spontaneous) spontaneous.Add(p); };
				Assert.True(link.Connect());
				// A change made on the device side arrives unasked as a layer-7 packet with COT 3
				// and a time stamp, and a later read returns the new 2000.
				link.Device.ChangeValue(103, 2000u);
				Assert.True(Link.WaitFor(() => spontaneous.Count > 0));
				Assert.Equal(3u, spontaneous[0].COT);
				Assert.Equal(103u, spontaneous[0].Data[0].IOA);
				Assert.Equal(2000u, spontaneous[0].Data[0].CounterValue);
				Assert.True(spontaneous[0].TimeStampPresent);

				Assert.Equal(2000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
			}
		}
	}
}
