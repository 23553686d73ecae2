// Stand-in for the device, the peer of the protocol library (EvrivikProtocols): it speaks the device's side of
// layers 2, 4 and 7 through the library's own PacketL2, PacketL4 and PacketL7 classes over TCP or UDP
// and answers from its own state: users and their access rights, data points and their archive,
// clock, baud rate, modem state, restarts, drives and logs. It can also dial in to a TcpServer
// Connection and ask it for data (COT 54).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Evrivik;
using Evrivik.Protocols;

namespace DeviceStub
{
	/// <summary>A data point: its value type and value (byte, float, uint, ulong, int or byte[]).</summary>
	public class Point
	{
		public PacketL7ValueType Type;
		public object Value;
		public Point(PacketL7ValueType type, object value) { Type = type; Value = value; }
	}

	public partial class Device
	{
		public const uint ModemOnValue = 0xFFFFFFFF;
		public const uint ModemOffValue = 0xAA55AA55;

		public int IOASize = 2;
		public uint LogicalAddress;
		/// <summary>Requests of a session that has not logged in get a negative confirmation.</summary>
		public bool RequireLogin;
		public bool Verbose;
		/// <summary>How many of the masters' next data packets the line loses (to show retransmission).</summary>
		public int Lose;

		/// <summary>User number -> password and access level (1-3 read/write, 4-5 read/force, 6+ all).</summary>
		public readonly Dictionary<uint, KeyValuePair<string, byte>> Users = new Dictionary<uint, KeyValuePair<string, byte>>();
		public readonly Dictionary<uint, Point> Points = new Dictionary<uint, Point>();
		/// <summary>Archive: (IOA, time, value).</summary>
		public readonly List<Tuple<uint, DateTime, object>> Archive = new List<Tuple<uint, DateTime, object>>();
		public readonly List<KeyValuePair<DateTime, string>> SystemLog = new List<KeyValuePair<DateTime, string>>();
		public readonly List<KeyValuePair<DateTime, string>> SecurityLog = new List<KeyValuePair<DateTime, string>>();
		public readonly List<Session> Sessions = new List<Session>();

		public TimeSpan ClockOffset;
		public uint BaudRate = 5;
		public bool ModemOn = true;
		public int RestartCount;
		public int FormatCount;

		private readonly List<Socket> listeners = new List<Socket>();

		public Device()
		{
			Users[1] = new KeyValuePair<string, byte>("1234", 7);
			Users[2] = new KeyValuePair<string, byte>("2222", 4);
			Points[100] = new Point(PacketL7ValueType.Digital, (byte)0);
			Points[101] = new Point(PacketL7ValueType.DoubleDigital, (byte)1);
			Points[102] = new Point(PacketL7ValueType.Analog, 21.5f);
			Points[103] = new Point(PacketL7ValueType.Counter, 1000u);
			Points[104] = new Point(PacketL7ValueType.LongCounter, 10000000000UL);
			Points[105] = new Point(PacketL7ValueType.Integer, -5);
			Points[106] = new Point(PacketL7ValueType.ShortBinary, Encoding.ASCII.GetBytes("abc"));
			DateTime now = Now;
			foreach (var p in Points)
				for (int h = 3; h > 0; h--)
					Archive.Add(Tuple.Create(p.Key, now.AddHours(-h), p.Value.Value));
			Log(SystemLog, "power on");
		}

		public DateTime Now { get { return DateTime.Now + ClockOffset; } }

		public void Log(List<KeyValuePair<DateTime, string>> log, string text)
		{
			lock (this)
				log.Add(new KeyValuePair<DateTime, string>(Now, text));
			if (Verbose)
				Console.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, text);
		}

		#region Transports

		/// <summary>Listens on TCP; returns the port (0 picks a free one).</summary>
		public int ListenTcp(IPAddress address, int port)
		{
			Socket listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			listener.Bind(new IPEndPoint(address, port));
			listener.Listen(8);
			lock (listeners)
				listeners.Add(listener);
			Thread t = new Thread(() =>
			{
				try
				{
					while (true)
						Start(new Session(this, listener.Accept(), null));
				}
				catch { }
			});
			t.IsBackground = true;
			t.Start();
			return ((IPEndPoint)listener.LocalEndPoint).Port;
		}

		/// <summary>Binds UDP; answers each datagram to its sender's address at the same port number.</summary>
		public Session ListenUdp(IPAddress address, int port)
		{
			Socket s = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			s.Bind(new IPEndPoint(address, port));
			lock (listeners)
				listeners.Add(s);
			return Start(new Session(this, s, new IPEndPoint(address, port)));
		}

		/// <summary>Dials in to a TcpServer connection, waits for its initialisation and asks it for the IOAs' values.</summary>
		public Session DialIn(string host, int port, IPAddress localAddress, params uint[] ioas)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			if (localAddress != null)
				s.Bind(new IPEndPoint(localAddress, 0));
			s.Connect(host, port);
			Session session = Start(new Session(this, s, null));
			if (ioas.Length > 0 && session.Initialized.WaitOne(5000))
			{
				PacketL7 request = new PacketL7(IOASize);
				request.DataPointType = PacketL7DataPointType.Command;
				request.ValueType = PacketL7ValueType.GetData;
				request.COT = 54;
				foreach (uint ioa in ioas)
				{
					PacketL7Data item = new PacketL7Data(request);
					item.IOA = ioa;
					request.Data.Add(item);
				}
				session.Send(request);
			}
			return session;
		}

		private Session Start(Session session)
		{
			lock (Sessions)
				Sessions.Add(session);
			Thread t = new Thread(session.Run);
			t.IsBackground = true;
			t.Start();
			return session;
		}

		/// <summary>Closes every session as if the line dropped; listeners stay.</summary>
		public void DropSessions()
		{
			lock (Sessions)
				foreach (Session s in Sessions)
					s.Close();
		}

		public void Stop()
		{
			lock (listeners)
				foreach (Socket s in listeners)
					s.Close();
			DropSessions();
		}

		#endregion

		#region Layer 7: requests of the master

		/// <summary>A value changed at the device: it is stored, archived and sent spontaneously (COT 3).</summary>
		public void ChangeValue(uint ioa, object value)
		{
			Point point;
			lock (this)
			{
				point = Points[ioa];
				point.Value = value;
				Archive.Add(Tuple.Create(ioa, Now, value));
			}
			PacketL7 p = ValuePacket(3, false, 0, point.Type);
			p.TimeStampPresent = true;
			p.TimeStamp = Now;
			p.Data.Add(ValueItem(p, ioa, point.Type, value));
			lock (Sessions)
				foreach (Session s in Sessions)
					if (s.IsOpen && (s.User != null || !RequireLogin))
						s.Send(p);
		}

		internal void Handle(Session session, PacketL7 request)
		{
			if (HandleFile(session, request))
				return;
			switch (request.COT)
			{
				case 6:
				case 50:
				case 54:
				case 55:
					if (RequireLogin && session.User == null)
						session.Send(PacketL7.CreateActivationErrorPacket(request, LogicalAddress));
					else if (request.COT == 6)
						Activate(session, request);
					else if (request.COT == 54)
						GetData(session, request);
					else if (request.COT == 50)
						ActualData(session, request);
					else
						ArchiveData(session, request);
					break;
				default:
					// Answers to this device's own request (dial-in); other causes are not supported and get no answer.
					session.Answer(request);
					break;
			}
		}

		private void Activate(Session session, PacketL7 request)
		{
			bool ok = request.Data.Count > 0;
			foreach (PacketL7Data item in request.Data)
			{
				if (!request.IsService)
				{
					Point point;
					ok &= Points.TryGetValue(item.IOA, out point) && point.Type == request.ValueType;
					if (ok)
					{
						object value = GetValue(item, point.Type);
						lock (this)
						{
							point.Value = value;
							Archive.Add(Tuple.Create(item.IOA, Now, value));
						}
						Log(SystemLog, string.Format("IOA {0} set to {1} by user {2}", item.IOA, Show(value), session.User));
					}
					continue;
				}
				switch (item.IOA)
				{
					case 3: // date/time
						ok &= request.ValueType == PacketL7ValueType.Counter;
						if (ok)
						{
							ClockOffset = Utils.EvrivikTimeToDateTime(item.CounterValue) - DateTime.Now;
							Log(SystemLog, "date/time set");
						}
						break;
					case 4: // restart
						ok &= request.ValueType == PacketL7ValueType.Digital && item.DigitalValue == 1;
						if (ok)
						{
							RestartCount++;
							Log(SystemLog, "restart");
							session.ResetWhenIdle = true;
						}
						break;
					case 18: // baud rate
						ok &= request.ValueType == PacketL7ValueType.Counter;
						if (ok)
						{
							BaudRate = item.CounterValue;
							Log(SystemLog, "baud rate " + BaudRate);
						}
						break;
					case 2800: // modem (transmitter) state: switched without a confirmation
						if (request.ValueType == PacketL7ValueType.Counter)
						{
							ModemOn = item.CounterValue == ModemOnValue;
							Log(SystemLog, "modem " + (ModemOn ? "on" : "off"));
							return;
						}
						ok = false;
						break;
					case 72: // format drive
						string drive = CString(item.Data);
						ok &= request.ValueType == PacketL7ValueType.ShortBinary && drive.Length > 0;
						if (ok)
						{
							FormatCount++;
							Log(SystemLog, "format " + drive);
						}
						break;
					default:
						ok = false;
						break;
				}
			}
			if (!ok)
			{
				session.Send(PacketL7.CreateActivationErrorPacket(request, LogicalAddress));
				return;
			}
			session.Send(PacketL7.CreateActivationACKPacket(request, LogicalAddress));
			session.Send(Termination(request));
			if (!request.IsService)
				foreach (PacketL7Data item in request.Data)
					ChangeValue(item.IOA, Points[item.IOA].Value);
		}

		private void GetData(Session session, PacketL7 request)
		{
			List<PacketL7> answers = new List<PacketL7>();
			foreach (PacketL7Data item in request.Data)
			{
				PacketL7 answer = null;
				if (request.IsService)
				{
					switch (item.IOA)
					{
						case 3: answer = CounterPacket(request, 3, Utils.DateTimeToEvrivikTime(Now)); break;
						case 18: answer = CounterPacket(request, 18, BaudRate); break;
						case 2800: answer = CounterPacket(request, 2800, ModemOn ? ModemOnValue : ModemOffValue); break;
						case 11: LongBinary(answers, request, 11, "SYSVAR.TXT", SystemVariables()); continue;
						case 16: LongBinary(answers, request, 16, "SECURITY.LOG", LogText(SecurityLog, 0, uint.MaxValue)); continue;
					}
				}
				else
				{
					Point point;
					if (Points.TryGetValue(item.IOA, out point))
					{
						answer = PacketL7.CreateRequestedValuePacket(IOASize, LogicalAddress, false, new uint[] { item.IOA });
						answer.COA = request.COA;
						answer.ValueType = point.Type;
						answer.DataPointType = PacketL7DataPointType.Variable;
						lock (this)
							PutValue(answer.Data[0], point.Type, point.Value);
					}
				}
				if (answer == null)
				{
					session.Send(PacketL7.CreateActivationErrorPacket(request, LogicalAddress));
					return;
				}
				answers.Add(answer);
			}
			session.Send(PacketL7.CreateActivationACKPacket(request, LogicalAddress));
			foreach (PacketL7 answer in answers)
				session.Send(answer);
		}

		private void ActualData(Session session, PacketL7 request)
		{
			session.Send(PacketL7.CreateActivationACKPacket(request, LogicalAddress));
			if (request.IsService)
			{
				session.Send(CounterPacket(request, 3, Utils.DateTimeToEvrivikTime(Now)));
				session.Send(CounterPacket(request, 18, BaudRate));
				session.Send(CounterPacket(request, 2800, ModemOn ? ModemOnValue : ModemOffValue));
			}
			else
				lock (this)
					foreach (var p in Points)
					{
						PacketL7 answer = ValuePacket(5, false, request.COA, p.Value.Type);
						answer.Data.Add(ValueItem(answer, p.Key, p.Value.Type, p.Value.Value));
						session.Send(answer);
					}
			session.Send(Termination(request));
		}

		private void ArchiveData(Session session, PacketL7 request)
		{
			PacketL7Data query = request.Data.FirstOrDefault();
			if (query != null && request.IsService && query.IOA == 10)
			{
				// system log: one long binary answer
				List<PacketL7> answers = new List<PacketL7>();
				LongBinary(answers, request, 10, "SYSTEM.LOG", LogText(SystemLog, query.TimeFrom, query.TimeTo));
				session.Send(PacketL7.CreateActivationACKPacket(request, LogicalAddress));
				foreach (PacketL7 answer in answers)
					session.Send(answer);
				return;
			}
			if (query == null || request.IsService || (query.IOA != 0 && !Points.ContainsKey(query.IOA)))
			{
				session.Send(PacketL7.CreateActivationErrorPacket(request, LogicalAddress));
				return;
			}
			session.Send(PacketL7.CreateActivationACKPacket(request, LogicalAddress));
			lock (this)
				foreach (var entry in Archive)
				{
					uint time = Utils.DateTimeToEvrivikTime(entry.Item2);
					if ((query.IOA != 0 && entry.Item1 != query.IOA) || time < query.TimeFrom || time > query.TimeTo)
						continue;
					PacketL7ValueType type = Points[entry.Item1].Type;
					PacketL7 answer = ValuePacket(5, false, request.COA, type);
					answer.TimeStampPresent = true;
					answer.TimeStamp = entry.Item2;
					answer.Data.Add(ValueItem(answer, entry.Item1, type, entry.Item3));
					session.Send(answer);
				}
			session.Send(Termination(request));
		}

		#endregion

		#region Packet helpers

		private PacketL7 Termination(PacketL7 request)
		{
			PacketL7 p = PacketL7.CreateActivationACKPacket(request, LogicalAddress);
			p.COT = 10;
			return p;
		}

		private PacketL7 ValuePacket(uint cot, bool isService, uint coa, PacketL7ValueType type)
		{
			PacketL7 p = new PacketL7(IOASize);
			p.COT = cot;
			p.COA = coa;
			p.IsService = isService;
			p.DataPointType = PacketL7DataPointType.Variable;
			p.ValueType = type;
			return p;
		}

		private PacketL7 CounterPacket(PacketL7 request, uint ioa, uint value)
		{
			PacketL7 p = ValuePacket(5, true, request.COA, PacketL7ValueType.Counter);
			p.Data.Add(ValueItem(p, ioa, PacketL7ValueType.Counter, value));
			return p;
		}

		private static PacketL7Data ValueItem(PacketL7 parent, uint ioa, PacketL7ValueType type, object value)
		{
			PacketL7Data item = new PacketL7Data(parent);
			item.IOA = ioa;
			PutValue(item, type, value);
			return item;
		}

		/// <summary>Long binary answer: a header, fragments, and an empty fragment at the end.</summary>
		private void LongBinary(List<PacketL7> answers, PacketL7 request, uint ioa, string name, byte[] content)
		{
			PacketL7 p = ValuePacket(5, request.IsService, request.COA, PacketL7ValueType.LongBinaryHeader);
			PacketL7Data item = new PacketL7Data(p);
			item.IOA = ioa;
			item.LongBinaryHeaderValue = (uint)content.Length;
			item.LongBinaryHeaderFileName = name;
			p.Data.Add(item);
			answers.Add(p);
			for (int offset = 0; ; offset += 150)
			{
				p = ValuePacket(13, request.IsService, request.COA, PacketL7ValueType.LongBinaryFragment);
				item = new PacketL7Data(p);
				item.IOA = ioa;
				item.Data = content.Skip(offset).Take(150).ToArray();
				p.Data.Add(item);
				answers.Add(p);
				if (item.Data.Length == 0)
					break;
			}
		}

		private byte[] SystemVariables()
		{
			return Encoding.ASCII.GetBytes(string.Format("BaudRate={0}\nModem={1}\nRestarts={2}\nFormats={3}\n",
				BaudRate, ModemOn ? 1 : 0, RestartCount, FormatCount));
		}

		private byte[] LogText(List<KeyValuePair<DateTime, string>> log, uint from, uint to)
		{
			StringBuilder sb = new StringBuilder();
			lock (this)
				foreach (var entry in log)
				{
					uint time = Utils.DateTimeToEvrivikTime(entry.Key);
					if (time >= from && time <= to)
						sb.AppendFormat("{0:yyyy-MM-dd HH:mm:ss} {1}\n", entry.Key, entry.Value);
				}
			return Encoding.ASCII.GetBytes(sb.ToString());
		}

		private static void PutValue(PacketL7Data item, PacketL7ValueType type, object value)
		{
			switch (type)
			{
				case PacketL7ValueType.Digital:
				case PacketL7ValueType.DoubleDigital: item.DigitalValue = (byte)value; break;
				case PacketL7ValueType.Analog: item.AnalogValue = (float)value; break;
				case PacketL7ValueType.Counter: item.CounterValue = (uint)value; break;
				case PacketL7ValueType.LongCounter: item.LongCounterValue = (ulong)value; break;
				case PacketL7ValueType.Integer: item.IntegerValue = (int)value; break;
				case PacketL7ValueType.ShortBinary: item.Data = (byte[])value; break;
			}
		}

		internal static object GetValue(PacketL7Data item, PacketL7ValueType type)
		{
			switch (type)
			{
				case PacketL7ValueType.Digital:
				case PacketL7ValueType.DoubleDigital: return item.DigitalValue;
				case PacketL7ValueType.Analog: return item.AnalogValue;
				case PacketL7ValueType.Counter: return item.CounterValue;
				case PacketL7ValueType.LongCounter: return item.LongCounterValue;
				case PacketL7ValueType.Integer: return item.IntegerValue;
				case PacketL7ValueType.ShortBinary: return item.Data;
				default: return null;
			}
		}

		internal static string Show(object value)
		{
			byte[] b = value as byte[];
			return b != null ? BitConverter.ToString(b) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		private static string CString(byte[] data)
		{
			string s = data == null ? string.Empty : Encoding.ASCII.GetString(data);
			int end = s.IndexOf('\0');
			return end >= 0 ? s.Substring(0, end) : s;
		}

		#endregion
	}
}
