using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;

namespace EvrivikProtocols.Tests
{
	/// <summary>
	/// A file sent by XModem to a bootloader. The bootloader is Debian's lrzsz `rx` behind
	/// socat on a loopback TCP port (apt install lrzsz socat); Connection reaches it over TCP.
	/// </summary>
	public class XModemTests
	{
		[Theory]
		[InlineData("-c", XModemType.XModem_CRC, false)] // the receiver starts with 'C': CRC-16
		[InlineData("", XModemType.XModem, false)] // the receiver starts with NAK: checksum
		[InlineData("-c --errors 300", XModemType.XModem_CRC, true)] // blocks seen damaged are NAKed and sent again
		public void AsyncSendFile_DeliversTheFileToTheReceiver(string mode, XModemType expected, bool damaged)
		{
			string folder = Path.Combine(Path.GetTempPath(), "xmodem-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			int port = Link.FreePort();
			ProcessStartInfo start = new ProcessStartInfo("socat", string.Format("TCP-LISTEN:{0},bind=127.0.0.1,reuseaddr \"EXEC:rx -X -b -q -y {1} fw.bin\"", port, mode));
			start.WorkingDirectory = folder;
			start.UseShellExecute = false;
			using (Process receiver = Process.Start(start))
			using (Connection connection = new Connection())
			{
				Assert.True(Link.WaitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port)));
				byte[] firmware = new byte[1000];
				new Random(9).NextBytes(firmware);
				XModem xmodem = new XModem();
				ManualResetEvent end = new ManualResetEvent(false);
				int acks = 0, naks = 0;
				xmodem.PacketAck += (s, id, pos) => acks++;
				xmodem.PacketNak += (s, id, pos) => naks++;
				xmodem.TransferEnd += (s, e) => end.Set();
				connection.Error += (s, e) => { };
				// rx asks at once and then only after 13 s: the transfer is armed before the line opens.
				Assert.True(connection.AsyncSendFile(xmodem, firmware));
				Assert.False(connection.AsyncSendFile(new XModem(), firmware)); // one transfer at a time
				connection.Connect(new TcpCommSettings { Address = "127.0.0.1", Port = port, DoNotUseAuthorization = true });

				Assert.True(end.WaitOne(30000));
				Assert.Equal(XModemTransferResult.OK, xmodem.TransferResult);
				Assert.Equal(expected, xmodem.Type);
				Assert.Equal(8, acks);
				Assert.Equal(damaged, naks > 0);
				Assert.True(receiver.WaitForExit(5000));
				byte[] received = File.ReadAllBytes(Path.Combine(folder, "fw.bin"));
				// The last block is padded with SUB (0x1A) to 128 bytes.
				Assert.Equal(1024, received.Length);
				Assert.Equal(firmware, received.Take(1000));
				Assert.All(received.Skip(1000), b => Assert.Equal(0x1A, b));
			}
			Directory.Delete(folder, true);
		}
	}
}
