using System.IO;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace Evrivik.Tests
{
	public class SerialPortNamesTests
	{
		[Fact]
		public void LongNamesNameEachPortOfThisMachineOnce()
		{
			string[] names = Utils.GetSerialPortNames(true);
			string[] ports = SerialPort.GetPortNames();
			Assert.Equal(ports.Length, names.Length);
			foreach (string port in ports)
			{
				// A port backed by a device (a UART present) gets "<description> (<port>)", any other keeps its name.
				string tty = "/sys/class/tty/" + Path.GetFileName(port);
				bool device = Directory.Exists(tty + "/device") && !(File.Exists(tty + "/type") && File.ReadAllText(tty + "/type").Trim() == "0");
				Assert.Single(names, n => device ? n.EndsWith(" (" + port + ")") && n.Length > port.Length + 3 : n == port);
			}
		}
	}
}
