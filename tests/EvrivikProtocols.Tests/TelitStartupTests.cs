using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;

namespace EvrivikProtocols.Tests
{
	/// <summary>
	/// RFiTelitDevice's start-up against a modem answering on the other end of a pty pair (socat;
	/// the test host runs with stubs/ptyshim preloaded). Mono's SerialPort raises no DataReceived,
	/// so a thread here calls the device's own handler whenever bytes wait, as Windows would.
	/// </summary>
	public class TelitStartupTests
	{
		[Fact]
		public void OpenSendsTheSettingsAsATCommandsAndReadsTheModem()
		{
			Assert.Contains("ptyshim", Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "");
			string dir = Path.Combine(Path.GetTempPath(), "telit-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			ProcessStartInfo info = new ProcessStartInfo("socat", "pty,rawer,link=" + dir + "/host pty,rawer,link=" + dir + "/modem") { UseShellExecute = false };
			info.EnvironmentVariables.Remove("LD_PRELOAD");
			Process socat = Process.Start(info);
			SerialPort modem = null;
			RFiTelitDevice device = null;
			List<string> commands = new List<string>();
			List<Exception> faults = new List<Exception>();
			bool stop = false, refuse = false;
			try
			{
				for (int i = 0; i < 250 && !(File.Exists(dir + "/host") && File.Exists(dir + "/modem")); i++)
					Thread.Sleep(20);
				modem = new SerialPort(dir + "/modem") { ReadTimeout = 50 };
				modem.Open();
				// The modem: "+++" or a CR-ended line in, a CR-ended reply out.
				Thread peer = new Thread(() =>
				{
					StringBuilder line = new StringBuilder();
					while (!stop)
					{
						int b;
						try { b = modem.ReadByte(); } catch (TimeoutException) { continue; }
						line.Append((char)b);
						string l = line.ToString();
						if (l != "+++" && b != '\r')
							continue;
						line.Clear();
						l = l.TrimEnd('\r');
						lock (commands)
							commands.Add(l);
						modem.Write(l == "AT/V" ? "2.1.0\r1.4\r" : l == "ATS192?" ? "T0042\r" : refuse && l == "ATS206=3" ? "ERROR\r" : "OK\r");
						// the line feed of ATR's reply comes after the request has returned
						if (l == "ATR")
						{
							Thread.Sleep(50);
							modem.Write("\n");
						}
					}
				}) { IsBackground = true };
				peer.Start();

				RFiTelitCommSettings settings = new RFiTelitCommSettings
				{
					PortName = dir + "/host", PhysicalAddress = 4660, Subband = 3, RFSpeed = 4, Channel = 7, RFPower = 2,
					RFFlags = 17, AESKey = "0123456789ABCDEF", Mode = 1, LPMode = 6, WORPeriod = 1500, WORDuration = 12,
					WORTimeout = 2500, PLLong = 4000, PLShort = 9, TXNumRetries = 3, TXLBT = 11, TXRndTime = 13, TXTimeout = 14,
				};
				device = new RFiTelitDevice(settings);
				MethodInfo handler = typeof(RFiTelitDevice).GetMethod("SerialPortDataReceived", BindingFlags.NonPublic | BindingFlags.Instance);
				RFiTelitDevice d = device;
				Thread pump = new Thread(() =>
				{
					while (!stop)
					{
						try
						{
							if (d.SerialPort.IsOpen && d.SerialPort.BytesToRead > 0 && d.IsInitialization)
								handler.Invoke(d, new object[] { d.SerialPort, null });
						}
						catch (Exception e) { lock (faults) faults.Add(e); }
						Thread.Sleep(2);
					}
				}) { IsBackground = true };
				pump.Start();

				device.Open();

				Assert.False(device.IsInitialization);
				Assert.Equal("2.1.0", device.VersionFirmware);
				Assert.Equal("1.4", device.VersionBootloader);
				Assert.Equal("T0042", device.SerialNumber);
				lock (commands)
					Assert.Equal(new[]
					{
						"+++", "ATR", "AT/V", "ATS192?", "ATS252=4660", "ATS256=0", "ATS206=3", "ATS201=4", "ATS200=7", "ATS202=2",
						"ATS255=17", "ATS280=0123456789ABCDEF", "ATS220=1", "ATS240=6", "ATS243=1500", "ATS245=12", "ATS247=2500",
						"ATS204=4000", "ATS207=9", "ATS223=3", "ATS226=11", "ATS227=13", "ATS214=14", "ATO",
					}, commands);
				lock (faults)
					Assert.Empty(faults);

				// a refused setting ends the start-up with the port closed, so the next Open starts over
				device.Close();
				refuse = true;
				Assert.Throws<ConnectionException>(() => device.Open());
				Assert.False(device.IsOpen);
				Assert.False(device.IsInitialization);
			}
			finally
			{
				stop = true;
				Thread.Sleep(100);
				if (device != null)
					device.Close();
				if (modem != null)
					modem.Close();
				socat.Kill();
				socat.WaitForExit();
				Directory.Delete(dir, true);
			}
		}
	}
}
