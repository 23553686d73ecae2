// SensorStub: a stand-in for the sensor device that SensorConfig talks to over a serial
// line. It is not the device: it runs under Mono on one end of a raw pty pair made by socat and
// answers the requests SensorConfig sends (SensorConfig/src/Source/Base/Connection.cs) from its own
// registers: address, identification, measured values and configuration.
//
// A pty has no line speed of its own, so the device's speed is checked against the speed the
// program set on its end of the line: with --line the stand-in opens that end (without reading
// it) and asks tcgetattr for the output speed; at any other speed it stays silent, as a device
// hearing garbage does. Holding that end open also keeps the pair alive while the program closes
// and reopens its port.
//
// Usage: mono SensorStub.exe --port PTY [--line PROGRAM_PTY] [--address N] [--speed BAUD]
//                            [--ident SENSORS HWSW SERIAL] [--data T1 RH T2 STATUS] [--reg REG VALUE]...
// (numbers in hex except --address and --speed; defaults: address 1, 2400 Bd,
//  ident 10 21 0102, data 0158 04B0 1815 6C5A, configuration registers 0)
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SensorStub
{
	/// <summary>
	/// The device's state and how it answers one request frame.
	/// </summary>
	internal class Sensor
	{
		/// <summary>
		/// Holding registers: 0x00-0x03 measured data, 0x08 address, 0x0A-0x12 configuration,
		/// 0x16-0x17 identification.
		/// </summary>
		public readonly ushort[] Registers = new ushort[0x20];

		public int Address
		{
			get { return Registers[0x08]; }
			set { Registers[0x08] = (ushort)value; }
		}

		/// <summary>
		/// CRC-16/MODBUS: reflected polynomial 0xA001, initial value 0xFFFF.
		/// </summary>
		public static ushort Crc(byte[] data, int start, int length)
		{
			int crc = 0xFFFF;
			for (int i = start; i < start + length; i++)
			{
				crc ^= data[i];
				for (int b = 0; b < 8; b++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
			}

			return (ushort)crc;
		}

		private static bool CrcOk(byte[] data, int start, int length)
		{
			ushort crc = Crc(data, start, length - 2);
			return data[start + length - 2] == (crc & 0xFF) && data[start + length - 1] == (crc >> 8);
		}

		/// <summary>
		/// Finds the request at the end of what arrived after a silence: burst bytes or noise
		/// may stand before it. Returns the offset of the frame, or -1.
		/// </summary>
		public static int FindFrame(byte[] data, int count, out int length)
		{
			for (int start = 0; start + 8 <= count; start++)
			{
				length = count - start;
				int function = data[start + 1];
				if (function == 0x03 && length == 8 && CrcOk(data, start, 8))
					return start;
				if (function == 0x10 && length == 9 + data[start + 6] && CrcOk(data, start, length))
					return start;
			}

			length = 0;
			return -1;
		}

		/// <summary>
		/// Answers a frame with a good CRC: null when it is for another address.
		/// </summary>
		public byte[] Answer(byte[] f, int s, int length)
		{
			if (f[s] != 0 && f[s] != Address)
				return null;
			int function = f[s + 1];
			int register = (f[s + 2] << 8) | f[s + 3];
			int count = (f[s + 4] << 8) | f[s + 5];

			if (function == 0x03)
			{
				if (count < 1 || register + count > Registers.Length)
					return Frame(new byte[] { (byte)Address, 0x83, 0x02 });
				byte[] reply = new byte[3 + 2 * count];
				reply[0] = (byte)Address;
				reply[1] = 0x03;
				reply[2] = (byte)(2 * count);
				for (int i = 0; i < count; i++)
				{
					reply[3 + 2 * i] = (byte)(Registers[register + i] >> 8);
					reply[4 + 2 * i] = (byte)Registers[register + i];
				}

				return Frame(reply);
			}

			// FC16: write count registers; the reply echoes address, register and count.
			if (count < 1 || f[s + 6] != 2 * count || register + count > Registers.Length)
				return Frame(new byte[] { (byte)Address, 0x90, 0x02 });
			for (int i = 0; i < count; i++)
				Registers[register + i] = (ushort)((f[s + 7 + 2 * i] << 8) | f[s + 8 + 2 * i]);
			return Frame(new byte[] { (byte)Address, 0x10, f[s + 2], f[s + 3], f[s + 4], f[s + 5] });
		}

		private static byte[] Frame(byte[] body)
		{
			byte[] frame = new byte[body.Length + 2];
			Array.Copy(body, frame, body.Length);
			ushort crc = Crc(body, 0, body.Length);
			frame[body.Length] = (byte)(crc & 0xFF);
			frame[body.Length + 1] = (byte)(crc >> 8);
			return frame;
		}
	}

	/// <summary>
	/// The few libc calls needed to use a pty as a serial line.
	/// </summary>
	internal static class Native
	{
		public const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
		public const short POLLIN = 1;

		[StructLayout(LayoutKind.Sequential)]
		public struct PollFd
		{
			public int fd;
			public short events;
			public short revents;
		}

		[DllImport("libc", SetLastError = true)]
		public static extern int open(string path, int flags);

		[DllImport("libc", SetLastError = true)]
		public static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

		[DllImport("libc", SetLastError = true)]
		public static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

		[DllImport("libc", SetLastError = true)]
		public static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);

		[DllImport("libc", SetLastError = true)]
		public static extern int tcgetattr(int fd, byte[] termios);

		[DllImport("libc")]
		public static extern uint cfgetospeed(byte[] termios);

		/// <summary>
		/// Linux speed_t codes B300..B115200 and their line speeds.
		/// </summary>
		private static readonly uint[] Codes = { 7, 8, 9, 11, 12, 13, 14, 15, 0x1001, 0x1002 };
		private static readonly int[] Bauds = { 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

		/// <summary>
		/// The output speed set on a terminal, in baud; 0 if unknown.
		/// </summary>
		public static int Speed(int fd)
		{
			byte[] termios = new byte[256];
			if (tcgetattr(fd, termios) != 0)
				return 0;
			int i = Array.IndexOf(Codes, cfgetospeed(termios));
			return i < 0 ? 0 : Bauds[i];
		}

		/// <summary>
		/// Waits for input on fd up to timeout ms (-1: forever).
		/// </summary>
		public static bool WaitInput(int fd, int timeout)
		{
			PollFd[] fds = { new PollFd { fd = fd, events = POLLIN } };
			return poll(fds, 1, timeout) > 0;
		}
	}

	internal static class Program
	{

		private static int Main(string[] args)
		{
			Sensor sensor = new Sensor();
			string port = null, line = null;
			int speed = 2400;
			sensor.Address = 1;
			Set(sensor, 0x16, "1021", "0102");
			Set(sensor, 0x00, "0158", "04B0", "1815", "6C5A");

			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
				case "--port": port = args[i + 1]; break;
				case "--line": line = args[i + 1]; break;
				case "--address": sensor.Address = int.Parse(args[i + 1]); break;
				case "--speed": speed = int.Parse(args[i + 1]); break;
				case "--ident":
					Set(sensor, 0x16, args[i + 1].PadLeft(2, '0') + args[i + 2].PadLeft(2, '0'), args[i + 3]);
					i += 2;
					break;
				case "--reg":
					Set(sensor, int.Parse(args[i + 1], NumberStyles.HexNumber), args[i + 2]);
					i += 1;
					break;
				case "--data":
					Set(sensor, 0x00, args[i + 1], args[i + 2], args[i + 3], args[i + 4]);
					i += 3;
					break;
				}
			}

			if (port == null)
			{
				Console.Error.WriteLine("usage: SensorStub.exe --port PTY [--line PROGRAM_PTY] [--address N] [--speed BAUD] ...");
				return 2;
			}

			int fd = Native.open(port, Native.O_RDWR | Native.O_NOCTTY);
			if (fd < 0)
			{
				Console.Error.WriteLine("SensorStub: cannot open " + port + " (errno " + Marshal.GetLastWin32Error() + ")");
				return 1;
			}

			int lineFd = line == null ? -1 : Native.open(line, Native.O_RDWR | Native.O_NOCTTY | Native.O_NONBLOCK);
			Log("I: listening on " + port + ", address " + sensor.Address + ", " + speed + " Bd");

			// A pause of 3.5 characters ends a request, as on a Modbus line; the program pauses
			// BurstDelay between the burst and the frame, and FindFrame copes with both arriving
			// together.
			int silenceMs = Math.Max(2, 38500 / speed);

			byte[] buffer = new byte[512];
			byte[] chunk = new byte[512];
			while (true)
			{
				int count = 0;
				Native.WaitInput(fd, -1);
				while (Native.WaitInput(fd, silenceMs))
				{
					int n = (int)Native.read(fd, chunk, (IntPtr)chunk.Length);
					if (n <= 0)
					{
						// The pair is gone (socat ended).
						Log("I: line closed");
						return 0;
					}

					n = Math.Min(n, buffer.Length - count);
					Array.Copy(chunk, 0, buffer, count, n);
					count += n;
				}

				if (count == 0)
					continue;
				Log("R: " + BitConverter.ToString(buffer, 0, count).Replace("-", " "));
				if (lineFd >= 0 && Native.Speed(lineFd) != speed)
				{
					Log("I: line at " + Native.Speed(lineFd) + " Bd, device at " + speed + " Bd: not understood");
					continue;
				}

				int length;
				int start = Sensor.FindFrame(buffer, count, out length);
				if (start < 0)
				{
					Log("I: no valid frame");
					continue;
				}

				byte[] reply = sensor.Answer(buffer, start, length);
				if (reply == null)
					continue;
				Native.write(fd, reply, (IntPtr)reply.Length);
				Log("S: " + BitConverter.ToString(reply).Replace("-", " "));
			}
		}

		private static void Set(Sensor sensor, int register, params string[] words)
		{
			for (int i = 0; i < words.Length; i++)
				sensor.Registers[register + i] = ushort.Parse(words[i], NumberStyles.HexNumber);
		}

		private static void Log(string text)
		{
			Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "   " + text);
		}
	}
}
