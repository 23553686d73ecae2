/*
 * Runs a listening Connection on a free loopback port and has an in-process device dial into it,
 * checking what the server accepts, refuses and answers. The constructor wires the server's
 * IncomingConnection handler, and each test steers that handler through fields set before Listen.
 * cancel rejects the client, answer decides whether the GetData handlers are attached, and skipped
 * names an IOA whose value is withheld. Accepted clients connect with the settings the event hands
 * over and are kept for disposal, while incoming records every IncomingConnectionState in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DeviceStub;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;

namespace EvrivikProtocols.Tests
{
	/// <summary>A TcpServer Connection accepting devices that dial in and answering their GetData.</summary>
	public sealed class ServerTests : IDisposable
	{
		private readonly Connection server = new Connection();
		private readonly TcpServerCommSettings settings = new TcpServerCommSettings();
		private readonly Device device = new Device();
		private readonly List<IncomingConnectionState> incoming = new List<IncomingConnectionState>();
		private readonly List<Connection> clients = new List<Connection>();
		/// <summary>
		/// These are read inside the IncomingConnection handler, so a test must set them before
		/// calling Listen.
		/// </summary>
		private bool answer = true, cancel;
		private uint skipped;

		public ServerTests()
		{
			settings.Port = Link.FreePort();
			server.Error += (s, e) => { };
			server.IncomingConnectionStateChanged += (s, e) => { lock (incoming) incoming.Add(e.State); };
			server.IncomingConnection += (s, e) =>
			{
				Connection client = e.Client;
				client.Error += (s2, e2) => { };
				// With cancel set the event is marked cancelled, and the client is neither kept
				// nor connected.
				e.Canceled = cancel;
				if (answer)
				{
					client.PacketGetData += (s2, e2) => { };
					client.ActualDataNeeded += (s2, e2) =>
					{
						PacketL7 p = (PacketL7)e2.Packet;
						// Each requested item is answered with its IOA times ten as a counter, so
						// IOA 7 gives 70. Setting Cancel leaves out the item whose IOA equals
						// skipped; with skipped at its default of 0, the IOAs these tests use are
						// never left out.
						e2.Cancel = p.Data[0].IOA == skipped;
						p.ValueType = PacketL7ValueType.Counter;
						p.Data[0].CounterValue = p.Data[0].IOA * 10;
					};
				}
				if (cancel)
					return;
				lock (clients)
					clients.Add(client);
				// The client connects last, after its handlers are in place.
				client.Connect(e.Settings);
			};
		}

		private void Listen()
		{
			server.Connect(settings);
			// The server's state is polled until it reads Connected, and these settings give it
			// the type TcpServer.
			Assert.True(Link.WaitFor(() => server.State == ConnectionState.Connected));
			Assert.Equal(ConnectionType.TcpServer, server.Type);
		}

		[Fact]
		public void AcceptsADeviceAndAnswersItsGetData()
		{
			Listen();
			Session session = device.DialIn("127.0.0.1", settings.Port, null, 7, 8);
			Assert.True(Link.WaitFor(() => session.Received.Count == 2, 5000), "no answer");
			Assert.Equal(70u, session.Received[7]);
			Assert.Equal(80u, session.Received[8]);
			Assert.Equal(new[] { IncomingConnectionState.Accepted }, incoming.ToArray());
			Assert.Equal(ConnectionType.TcpServer_Client, clients[0].Type);
			// Each accepted client carries the server settings' SubGuid as its Guid.
			Assert.Equal(settings.SubGuid, clients[0].Guid);

			session.Close();
			Assert.True(Link.WaitFor(() => incoming.Count == 2));
			// Closing the session from the device side is reported as a second state,
			// Disconnected.
			Assert.Equal(IncomingConnectionState.Disconnected, incoming[1]);
		}

		[Fact]
		public void AValueCancelledInActualDataNeededIsLeftOut()
		{
			skipped = 8;
			Listen();
			Session session = device.DialIn("127.0.0.1", settings.Port, null, 7, 8, 9);
			Assert.True(Link.WaitFor(() => session.Received.Count == 2, 5000), "no answer");
			// With skipped set to 8, items 7 and 9 are answered and 8 is left out, and the request
			// is not refused.
			Assert.Equal(new uint[] { 7, 9 }, session.Received.Keys.OrderBy(k => k).ToArray());
			Assert.False(session.Refused);
		}

		[Fact]
		public void ACancelledIncomingConnectionIsRejectedAndClosed()
		{
			cancel = true;
			Listen();
			Session session = device.DialIn("127.0.0.1", settings.Port, null);
			Assert.True(Link.WaitFor(() => incoming.Count == 1));
			Assert.Equal(IncomingConnectionState.Rejected, incoming[0]);
			Assert.True(Link.WaitFor(() => !session.IsOpen), "the rejected link stays open");
		}

		[Fact]
		public void WithoutAPacketGetDataHandlerTheRequestIsRefused()
		{
			answer = false;
			Listen();
			Session session = device.DialIn("127.0.0.1", settings.Port, null, 7);
			Assert.True(Link.WaitFor(() => session.Refused, 5000));
			// Without the handlers the request is refused and no value comes back.
			Assert.Empty(session.Received);
		}

		[Fact]
		public void ADeviceOverMaxClientsIsRefused()
		{
			// With at most one client, the second dial-in is rejected and closed while the first
			// stays open.
			settings.MaxClients = 1;
			Listen();
			Session first = device.DialIn("127.0.0.1", settings.Port, null);
			Assert.True(Link.WaitFor(() => incoming.Count == 1));
			Session second = device.DialIn("127.0.0.1", settings.Port, null);
			Assert.True(Link.WaitFor(() => incoming.Count == 2));
			Assert.Equal(new[] { IncomingConnectionState.Accepted, IncomingConnectionState.Rejected_MaxClients }, incoming.ToArray());
			Assert.True(Link.WaitFor(() => !second.IsOpen), "the refused link stays open");
			Assert.True(first.IsOpen);

			// a client that leaves frees its place
			first.Close();
			Assert.True(Link.WaitFor(() => incoming.Count == 3));
			Assert.Equal(IncomingConnectionState.Disconnected, incoming[2]);
			Session third = device.DialIn("127.0.0.1", settings.Port, null, 7);
			Assert.True(Link.WaitFor(() => third.Received.Count == 1, 5000), "no answer to the next client");
			// Once the first client leaves, the third is accepted and recorded as the fourth
			// state.
			Assert.Equal(IncomingConnectionState.Accepted, incoming[3]);
		}

		[Fact]
		public void OnlyTheFilteredAddressIsLetIn()
		{
			settings.Address = "127.0.0.2";
			Listen();
			Session other = device.DialIn("127.0.0.1", settings.Port, IPAddress.Parse("127.0.0.1"));
			Assert.True(Link.WaitFor(() => incoming.Count == 1));
			Session allowed = device.DialIn("127.0.0.1", settings.Port, IPAddress.Parse("127.0.0.2"), 5);
			Assert.True(Link.WaitFor(() => allowed.Received.Count == 1, 5000), "no answer");
			Assert.Equal(new[] { IncomingConnectionState.Rejected_IPAddress, IncomingConnectionState.Accepted }, incoming.ToArray());
			Assert.True(Link.WaitFor(() => !other.IsOpen));
		}

		public void Dispose()
		{
			device.Stop();
			foreach (Connection c in clients)
				c.Dispose();
			server.Dispose();
		}
	}
}
