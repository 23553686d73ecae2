// Stand-in for WMI's System.Management, used where WMI does not exist (builds for non-Windows; under Mono the
// framework's ManagementObjectSearcher.Get() throws NotImplementedException). It holds only what the callers use
// (SensorConfigForm.ChangeCommPortList, Evrivik's Utils.CommPortListDesc) and answers one class, Win32_PnPEntity,
// from this machine's serial devices in sysfs (/sys/class/tty/<port>/device): each has Name
// "<its description> (<the port as SerialPort.GetPortNames names it, /dev/<port>>)" and the ClassGuid of Ports.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObject
	{
		private readonly Dictionary<string, object> properties;

		internal ManagementObject(Dictionary<string, object> properties)
		{
			this.properties = properties;
		}

		public object GetPropertyValue(string propertyName)
		{
			return properties[propertyName];
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}
	}

	public class ManagementObjectSearcher
	{
		// Setup class of serial and parallel ports ("Ports").
		private const string PortsClassGuid = "{4d36e978-e325-11ce-bfc1-08002be10318}";
		private readonly string queryString;

		public ManagementObjectSearcher(string queryString)
		{
			this.queryString = queryString;
		}

		/// <summary>
		/// Runs "SELECT * FROM Win32_PnPEntity [WHERE Property='value']".
		/// </summary>
		public ManagementObjectCollection Get()
		{
			Match m = Regex.Match(queryString, @"^\s*SELECT\s+\*\s+FROM\s+Win32_PnPEntity\s*(?:WHERE\s+(\w+)\s*=\s*'([^']*)'\s*)?$", RegexOptions.IgnoreCase);
			if (!m.Success)
				throw new ArgumentException("Invalid query: " + queryString);

			List<ManagementObject> result = new List<ManagementObject>();
			DirectoryInfo ttys = new DirectoryInfo("/sys/class/tty");
			if (ttys.Exists)
				foreach (DirectoryInfo tty in ttys.GetDirectories())
				{
					// Only ttys backed by a device; a serial8250 slot with no UART behind it has type 0.
					string device = Path.Combine(tty.FullName, "device");
					if (!Directory.Exists(device) || ReadLine(Path.Combine(tty.FullName, "type")) == "0")
						continue;
					Dictionary<string, object> properties = new Dictionary<string, object>();
					properties["Name"] = Describe(device) + " (/dev/" + tty.Name + ")";
					properties["ClassGuid"] = PortsClassGuid;
					if (m.Groups[1].Success && !string.Equals((string)properties[m.Groups[1].Value], m.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
						continue;
					result.Add(new ManagementObject(properties));
				}
			return new ManagementObjectCollection(result);
		}

		// The USB product string of the nearest device up the chain, else the firmware's description,
		// else the name Windows gives a plain serial port.
		private static string Describe(string device)
		{
			StringBuilder path = new StringBuilder(4096);
			if (realpath(device, path) == IntPtr.Zero)
				path.Append(device);
			for (DirectoryInfo dir = new DirectoryInfo(path.ToString()); dir != null && dir.FullName != "/sys/devices"; dir = dir.Parent)
			{
				string product = ReadLine(Path.Combine(dir.FullName, "product"));
				if (!string.IsNullOrEmpty(product))
					return product;
			}
			string description = ReadLine(Path.Combine(device, "firmware_node/description"));
			return string.IsNullOrEmpty(description) ? "Communications Port" : description;
		}

		// sysfs links are relative to the link's own real folder, which .NET's paths do not follow.
		[DllImport("libc")]
		private static extern IntPtr realpath(string path, StringBuilder resolvedPath);

		private static string ReadLine(string path)
		{
			try
			{
				return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
			}
			catch (IOException)
			{
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
		}
	}
}
