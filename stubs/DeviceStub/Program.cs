// Stand-in for the device (see Device.cs), as a program:
//   mono DeviceStub.exe tcp <port> [--login]      listen on 127.0.0.1:<port>
//   mono DeviceStub.exe udp <port> [--login]      bind <port> on every address; answer the sender at <port>
//   mono DeviceStub.exe dial <host> <port> [<local address>] [<ioa> ...]
//                                                  dial in to a TcpServer connection and ask it for the IOAs
// It runs until killed and prints what it does.
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace DeviceStub
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: DeviceStub.exe tcp|udp <port> [--login] | dial <host> <port> [<local address>] [<ioa> ...]");
				return 2;
			}
			Device device = new Device { Verbose = true, RequireLogin = args.Contains("--login") };
			switch (args[0])
			{
				case "tcp":
					Console.WriteLine("device listening on tcp 127.0.0.1:{0}", device.ListenTcp(IPAddress.Loopback, int.Parse(args[1])));
					break;
				case "udp":
					device.ListenUdp(IPAddress.Any, int.Parse(args[1]));
					Console.WriteLine("device listening on udp port {0}", args[1]);
					break;
				case "dial":
					IPAddress local = null;
					int first = 3;
					if (args.Length > 3 && args[3].IndexOfAny(new[] { '.', ':' }) >= 0 && IPAddress.TryParse(args[3], out local))
						first = 4;
					uint[] ioas = args.Skip(first).Select(uint.Parse).ToArray();
					Session session = device.DialIn(args[1], int.Parse(args[2]), local, ioas);
					Console.WriteLine("device dialled in to {0}:{1}", args[1], args[2]);
					while (session.IsOpen)
					{
						Thread.Sleep(500);
						lock (session.Received)
							foreach (var value in session.Received)
								Console.WriteLine("master answered IOA {0} = {1}", value.Key, Device.Show(value.Value));
						if (session.Refused)
							Console.WriteLine("master refused the request");
						if (session.Received.Count > 0 || session.Refused)
							break;
					}
					session.Close();
					return session.Refused ? 1 : 0;
			}
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
