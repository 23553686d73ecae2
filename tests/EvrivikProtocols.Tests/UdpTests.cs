using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DeviceStub;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;

namespace EvrivikProtocols.Tests
{
	/// <summary>
	/// UDP. UdpSocketDevice receives on its remote port number on every address, so the
	/// device cannot bind that port beside it: the stand-in runs as a process in a network
	/// namespace made here, reached through a veth pair with its own addresses.
	/// </summary>
	public sealed class UdpTests : IDisposable
	{
		private const string Namespace = "evprotocols-udp";
		private const string Host = "10.213.77.1", DeviceAddress = "10.213.77.2";
		private Process device;

		private static void Run(string command)
		{
			Process p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardError = true });
			string error = p.StandardError.ReadToEnd();
			p.WaitForExit();
			Assert.True(p.ExitCode == 0, command + ": " + error);
		}

		[Fact]
		public void ConnectsOverUdpLogsInAndReads()
		{
			int port = Link.FreePort();
			Run("ip netns del " + Namespace + " 2>/dev/null; ip netns add " + Namespace
				+ " && ip link add evp-host type veth peer name evp-dev && ip link set evp-dev netns " + Namespace
				+ " && ip addr add " + Host + "/30 dev evp-host && ip link set evp-host up"
				+ " && ip netns exec " + Namespace + " ip addr add " + DeviceAddress + "/30 dev evp-dev"
				+ " && ip netns exec " + Namespace + " ip link set evp-dev up");
			device = Process.Start(new ProcessStartInfo("ip", string.Format("netns exec {0} mono {1} udp {2}", Namespace, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceStub.exe"), port))
			{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			string line = device.StandardOutput.ReadLine();
			Assert.True(line != null && line.StartsWith("device listening on udp"), line ?? device.StandardError.ReadToEnd());

			using (Link link = new Link())
			{
				UdpCommSettings settings = new UdpCommSettings { Address = DeviceAddress, Port = port, UserName = "1", Password = "1234" };
				link.Connection.Connect(settings);
				// Open binds the receiving port on a thread of its own: a reply that comes before it is
				// lost, and the login is sent again after 10 s.
				Assert.True(link.Ready.WaitOne(15000), "no login over UDP");
				Assert.Equal(AccessRight.Full, link.Connection.AccessRight);
				Assert.Equal(1000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
				Assert.Equal(ConnectionType.Tcp, link.Connection.Type);
			}
		}

		[Fact]
		public void TheDeviceKeepsItsUnreadBytesWhenTheReceiveRingWraps()
		{
			int port = Link.FreePort();
			using (UdpSocketDevice device = new UdpSocketDevice(new UdpCommSettings { Address = "127.0.0.1", Port = port }))
			using (UdpClient sender = new UdpClient())
			{
				device.Open();
				Assert.True(Link.WaitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port)));
				ConnectionTests.RingKeepsUnreadBytesOverTheWrap(device, b => sender.Send(b, b.Length, "127.0.0.1", port));
			}
		}

		[Fact]
		public void ALocalPortInUseEndsTheDeviceAsALostLink()
		{
			// held as another program holds it: Mono's sockets would share the port by default
			using (Socket holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				holder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
				holder.Bind(new IPEndPoint(IPAddress.Any, 0));
				using (UdpSocketDevice device = new UdpSocketDevice(new UdpCommSettings { Address = "127.0.0.1", Port = ((IPEndPoint)holder.LocalEndPoint).Port }))
				{
					device.Open();
					Assert.True(Link.WaitFor(() => !device.IsOpen));
					Assert.Throws<ConnectionLostException>(() => device.BytesToRead);
				}
			}
		}

		public void Dispose()
		{
			if (device != null && !device.HasExited)
				device.Kill();
			Run("ip netns del " + Namespace + " 2>/dev/null; ip link del evp-host 2>/dev/null; true");
		}
	}
}
