/*
 * Tests of long binary transfers and file commands. Each one writes through a Connection action,
 * checks the bytes in the device's folder on disk through link.Device.PathOf, and reads them back
 * where the protocol allows. Content makes repeatable bytes from a seed, and Clean deletes the
 * device's folder so that later tests start without these files. The nested Line relays TCP
 * between master and device and can drop the device's bytes, which lets a read be cut off midway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Evrivik.Protocols;
using Xunit;
using Action = Evrivik.Protocols.Action;

namespace EvrivikProtocols.Tests
{
	/// <summary>Long binary transfers and file commands against the device stand-in's files.</summary>
	public class FileTests
	{
		/// <summary>
		/// A fixed seed makes Random repeat its sequence, so the same length and seed give the same
		/// bytes.
		/// </summary>
		private static byte[] Content(int length, int seed)
		{
			byte[] b = new byte[length];
			new Random(seed).NextBytes(b);
			return b;
		}

		private static void Clean(Link link)
		{
			// The delete is recursive, so subfolders go too; without it, files written by one test
			// would remain for the next.
			if (Directory.Exists(link.Device.Folder))
				Directory.Delete(link.Device.Folder, true);
		}

		[Fact]
		public void ConfigurationIsWrittenAndReadBack_WithTheProgressOfBoth()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				byte[] config = Content(1000, 1);
				List<string> progress = new List<string>();
				Action write = link.Connection.CreateSendConfigurationAction(config);
				write.FileTransferStart += (a, n) => progress.Add("start " + n);
				write.FileTransferFragment += (a, n) => progress.Add(n.ToString());
				write.FileTransferEnd += (a, n) => progress.Add("end " + n);
				link.Ok(write);
				// Writes advance by 192 bytes: 192, 384, 576, 768, 960, then a last fragment of 40
				// reaching 1000. The end event then reports 1000 once more.
				Assert.Equal("start 1000,192,384,576,768,960,1000,end 1000", string.Join(",", progress));
				Assert.True(Link.WaitFor(() => File.Exists(link.Device.PathOf("A:\\CONFIG.BIN"))));
				Assert.Equal(config, File.ReadAllBytes(link.Device.PathOf("A:\\CONFIG.BIN")));

				progress.Clear();
				Action read = link.Connection.CreateReadConfigurationAction();
				read.FileTransferStart += (a, n) => progress.Add("start " + n);
				read.FileTransferFragment += (a, n) => progress.Add(n.ToString());
				read.FileTransferEnd += (a, n) => progress.Add("end " + n);
				link.Ok(read);
				Assert.Equal(config, read.Data);
				Assert.Equal("A:\\CONFIG.BIN", read.RemoteFileName);
				// Reads advance by 150 instead, so the same 1000 bytes take seven fragments, the
				// last of them 100.
				Assert.Equal("start 1000,150,300,450,600,750,900,1000,end 1000", string.Join(",", progress));
				Clean(link);
			}
		}

		[Theory]
		[InlineData(12u, "A:\\USERS.BIN")]
		[InlineData(13u, "A:\\CALIB.BIN")]
		[InlineData(24u, "A:\\EEPROM.BIN")]
		[InlineData(1u, "A:\\SOFTWARE.BIN")]
		[InlineData(3001u, "A:\\RFI.BIN")]
		public void EachServiceBinaryGoesToItsOwnFile_AndComesBackTheSame(uint ioa, string file)
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				// Lengths differ per row: for example, 12 gives 312 bytes, 24 gives 324, and 3001
				// gives 301, since 3001 % 200 is 1.
				byte[] content = Content(300 + (int)ioa % 200, (int)ioa);
				Connection c = link.Connection;
				Action write = ioa == 12 ? c.CreateSendUsersAction(content) : ioa == 13 ? c.CreateSendCalibrationAction(content)
					: ioa == 24 ? c.CreateSendEepromBinaryAction(content) : ioa == 1 ? c.CreateSendSoftwareAction(content) : c.CreateSendRFiSoftwareAction(content);
				link.Ok(write);
				Action read = ioa == 12 ? c.CreateReadUsersAction() : ioa == 13 ? c.CreateReadCalibrationAction()
					: ioa == 24 ? c.CreateReadEepromBinaryAction() : c.CreateReadServiceBinaryAction(ioa, null);
				Assert.Equal(content, link.Ok(read).Data);
				Assert.Equal(content, File.ReadAllBytes(link.Device.PathOf(file)));
				Clean(link);
			}
		}

		[Fact]
		public void NamedFiles_AreWrittenCopiedReadAndDeleted_AndFreeSpaceFollows()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				Connection c = link.Connection;
				byte[] log = Content(700, 7);
				link.Ok(c.CreateWriteServiceBinaryAction(65, "B:\\DATA\\DAY1.TXT", log));
				Assert.True(Link.WaitFor(() => File.Exists(link.Device.PathOf("B:\\DATA\\DAY1.TXT"))));
				link.Ok(c.CreateSourceDestFileAction(66, "B:\\DATA\\DAY1.TXT", "B:\\DATA\\DAY2.TXT"));

				// The lower-case name finds the upper-case copy, and RemoteFileName keeps the
				// spelling the caller gave.
				Action read = link.Ok(c.CreateReadServiceBinaryAction(65, "b:\\data\\day2.txt"));
				Assert.Equal(log, read.Data);
				Assert.Equal("b:\\data\\day2.txt", read.RemoteFileName);

				// The file header: its size and the time it was written.
				byte[] header = link.Ok(c.CreateReadFileHeaderAction("B:\\DATA\\DAY1.TXT")).Data;
				// The header's first four bytes hold the size, and the next four hold the write
				// time in Evrivik time.
				Assert.Equal(700u, BitConverter.ToUInt32(header, 0));
				Assert.InRange(Evrivik.Utils.EvrivikTimeToDateTime(BitConverter.ToUInt32(header, 4)), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

				Action free = link.Ok(c.CreateGetFreeSpaceAction("B:\\"));
				// Two 700-byte files, DAY1 and its copy DAY2, take 1400 bytes of the drive. After
				// the wildcard delete, the full DriveSize is free again.
				Assert.Equal((uint)(link.Device.DriveSize - 1400), Assert.Single(free.ReceivedData).CounterValue);

				link.Ok(c.CreateDeleteFilesAction(new[] { "B:\\DATA\\*.TXT" }));
				Assert.False(Directory.EnumerateFiles(link.Device.PathOf("B:\\DATA")).Any());
				Assert.Equal((uint)link.Device.DriveSize, Assert.Single(link.Ok(c.CreateGetFreeSpaceAction("B:\\")).ReceivedData).CounterValue);
				Clean(link);
			}
		}

		[Fact]
		public void FormatDrive_RemovesTheDrivesFiles_OnlyThere_AndRestarts()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Ok(link.Connection.CreateWriteServiceBinaryAction(65, "C:\\X.BIN", Content(10, 3)));
				link.Ok(link.Connection.CreateSendConfigurationAction(Content(10, 4)));
				link.Ok(link.Connection.CreateFormatDriveAction("C:"));
				Assert.False(File.Exists(link.Device.PathOf("C:\\X.BIN")));
				// Formatting C: leaves A:'s configuration in place.
				Assert.True(File.Exists(link.Device.PathOf("A:\\CONFIG.BIN")));
				Assert.Equal(1, link.Device.RestartCount);
				Clean(link);
			}
		}

		public static IEnumerable<object[]> Refused()
		{
			yield return new object[] { "read of a missing file", (Func<Connection, Action>)(c => c.CreateReadServiceBinaryAction(65, "A:\\NONE.BIN")) };
			yield return new object[] { "read of a service binary never written", (Func<Connection, Action>)(c => c.CreateReadCalibrationAction()) };
			yield return new object[] { "delete matching nothing", (Func<Connection, Action>)(c => c.CreateDeleteFilesAction(new[] { "A:\\*.NONE" })) };
			yield return new object[] { "copy of a missing file", (Func<Connection, Action>)(c => c.CreateSourceDestFileAction(66, "A:\\NONE.BIN", "A:\\TWO.BIN")) };
			// (1 << 20) + 1 is 1048577 bytes.
			yield return new object[] { "write past the free space", (Func<Connection, Action>)(c => c.CreateWriteServiceBinaryAction(65, "A:\\BIG.BIN", new byte[(1 << 20) + 1])) };
		}

		[Theory]
		[MemberData(nameof(Refused))]
		public void ARefusedRequest_EndsTheActionWithAnActivationError(string why, Func<Connection, Action> create)
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				Action action = link.Run(create(link.Connection));
				// Each row pairs a label, used in the assertion message, with a factory, so the
				// action is built on this test's own connected Link.
				Assert.True(action.State == ActionState.CompletedError, why);
				Assert.Equal(Action.Error_Activation, action.ErrorCode);
				// Neither the copy nor the oversized write may leave its target file behind.
				Assert.False(File.Exists(link.Device.PathOf("A:\\TWO.BIN")) || File.Exists(link.Device.PathOf("A:\\BIG.BIN")));
				// the link stays usable
				link.Ok(link.Connection.CreateGetDataAction(false, 103));
				Clean(link);
			}
		}

		/// <summary>A line between the master and the device that can be cut: then the device's bytes no longer arrive.</summary>
		private sealed class Line : IDisposable
		{
			private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			private readonly List<Socket> sockets = new List<Socket>();
			/// <summary>
			/// The fragment handler sets this on the test's side, and the pump thread relaying the
			/// device's bytes reads it. Once it is set, the device's bytes are dropped, while the
			/// master's bytes still reach the device.
			/// </summary>
			public volatile bool Cut;
			public readonly int Port;

			public Line(int devicePort)
			{
				listener.Start();
				Port = ((IPEndPoint)listener.LocalEndpoint).Port;
				new Thread(() =>
				{
					// Only one master connection is accepted. The device is then dialled, and one
					// pump thread is started for each direction.
					Socket master = listener.AcceptSocket();
					Socket device = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					device.Connect(IPAddress.Loopback, devicePort);
					lock (sockets)
						sockets.AddRange(new[] { master, device });
					Pump(master, device, false);
					Pump(device, master, true);
				}) { IsBackground = true }.Start();
			}

			private void Pump(Socket from, Socket to, bool fromDevice)
			{
				new Thread(() =>
				{
					byte[] buffer = new byte[4096];
					try
					{
						// Receive returns 0 when the peer closes, which ends the loop. Errors from
						// sockets closed by Dispose end the thread quietly.
						for (int n; (n = from.Receive(buffer)) > 0;)
							if (!(fromDevice && Cut))
								to.Send(buffer, n, SocketFlags.None);
					}
					catch { }
				}) { IsBackground = true }.Start();
			}

			public void Dispose()
			{
				listener.Stop();
				lock (sockets)
					foreach (Socket s in sockets)
						s.Close();
			}
		}

		[Fact]
		public void AReadCutOffMidway_EndsInATimeout_WithTheBytesSoFar()
		{
			using (Link link = new Link())
			using (Line line = new Line(link.Settings.Port))
			{
				// The Line was built with the device's own port; the settings are then pointed at
				// the relay, so the master connects through it.
				link.Settings.Port = line.Port;
				Assert.True(link.Connect());
				link.Ok(link.Connection.CreateSendSoftwareAction(Content(3000, 5)));

				Action read = link.Connection.CreateReadServiceBinaryAction(1, null);
				// Only the last step gets the 1500 timeout. The first fragment cuts the line, so
				// the read should end in Error_Timeout without FileTransferEnd, holding between 1
				// and 2999 of the 3000 bytes sent.
				read[read.Count - 1].Timeout = 1500;
				bool ended = false;
				read.FileTransferFragment += (a, n) => line.Cut = true;
				read.FileTransferEnd += (a, n) => ended = true;
				link.Run(read);

				Assert.Equal(ActionState.CompletedError, read.State);
				Assert.Equal(Action.Error_Timeout, read.ErrorCode);
				Assert.False(ended);
				Assert.InRange(read.DataLength, 1, 2999);
				Clean(link);
			}
		}
	}
}
