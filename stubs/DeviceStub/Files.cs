// Stand-in for the device (see Device.cs): its file system, kept in a folder of its own (Folder, one
// subfolder per drive: A:\DIR\X.BIN is <Folder>/A/DIR/X.BIN, names are case-insensitive). It answers
// the master's long binary transfers: writes (COT 6 header, COT 13 fragments, an empty one ends the
// file), reads (COT 54: ACK, then header and fragments), the service binaries on their own IOAs,
// and the file commands on a name set first on IOA 65: 66 copy to, 67 delete (wildcards), 68 free
// space, 72 format drive, 73 file header (size and time of the file). IOA 66 is this stand-in's
// choice: the library names none for the copy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evrivik;
using Evrivik.Protocols;

namespace DeviceStub
{
	public partial class Device
	{
		/// <summary>Folder that holds the device's drives and files.</summary>
		public string Folder = Path.Combine(Path.GetTempPath(), "DeviceStub-" + Guid.NewGuid().ToString("N"));
		/// <summary>Size of each drive in bytes; its free space is this less the bytes of its files.</summary>
		public long DriveSize = 1 << 20;

		/// <summary>The files the service IOAs read and write.</summary>
		private static readonly Dictionary<uint, string> ServiceFiles = new Dictionary<uint, string>
		{
			{ 1, "A:\\SOFTWARE.BIN" }, { 2, "A:\\CONFIG.BIN" }, { 12, "A:\\USERS.BIN" },
			{ 13, "A:\\CALIB.BIN" }, { 24, "A:\\EEPROM.BIN" }, { 3001, "A:\\RFI.BIN" },
		};

		private class Upload
		{
			public string Name;
			public long Size;
			public readonly MemoryStream Data = new MemoryStream();
		}

		private readonly object fileLock = new object();
		/// <summary>Per session: the name set on IOA 65, and the file being written.</summary>
		private readonly Dictionary<Session, string> fileNames = new Dictionary<Session, string>();
		private readonly Dictionary<Session, Upload> uploads = new Dictionary<Session, Upload>();

		/// <summary>Path of a device file name in the folder.</summary>
		public string PathOf(string name)
		{
			name = name.Replace('/', '\\').ToUpperInvariant();
			string drive = "A";
			int colon = name.IndexOf(':');
			if (colon > 0)
			{
				drive = name.Substring(0, colon);
				name = name.Substring(colon + 1);
			}
			IEnumerable<string> parts = name.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Where(p => p != "." && p != "..");
			return Path.Combine(new[] { Folder, drive }.Concat(parts).ToArray());
		}

		private long FreeSpace(string name)
		{
			string drive = PathOf(name.Contains(":") ? name.Substring(0, name.IndexOf(':') + 1) : "A:");
			return DriveSize - (Directory.Exists(drive) ? Directory.GetFiles(drive, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0);
		}

		/// <summary>Takes the requests on files; false leaves the request to Handle.</summary>
		internal bool HandleFile(Session session, PacketL7 request)
		{
			PacketL7Data item = request.Data.FirstOrDefault();
			if (!request.IsService || item == null)
				return false;
			if (request.COT == 13 && request.ValueType == PacketL7ValueType.LongBinaryFragment)
			{
				Fragment(session, request);
				return true;
			}
			bool header = request.COT == 6 && request.ValueType == PacketL7ValueType.LongBinaryHeader;
			bool command = request.COT == 6 && request.ValueType == PacketL7ValueType.ShortBinary && new uint[] { 65, 66, 67, 72 }.Contains(item.IOA);
			bool read = request.COT == 54 && request.ValueType == PacketL7ValueType.GetData && (ServiceFiles.ContainsKey(item.IOA) || new uint[] { 65, 68, 73 }.Contains(item.IOA));
			if (!header && !command && !read)
				return false;
			if (RequireLogin && session.User == null)
			{
				session.Send(PacketL7.CreateActivationErrorPacket(request, LogicalAddress));
				return true;
			}
			if (command && item.IOA == 72)
			{
				// format: the drive's files go, then Handle confirms
				string drive = PathOf(CString(item.Data) + "\\");
				if (Directory.Exists(drive))
					Directory.Delete(drive, true);
				return false;
			}
			bool ok;
			lock (fileLock)
			{
				string name;
				fileNames.TryGetValue(session, out name);
				if (header)
					ok = StartUpload(session, item);
				else if (command)
					ok = FileCommand(session, item.IOA, CString(item.Data), name);
				else
				{
					ok = Read(session, request, item.IOA, name);
					if (ok)
						return true;
				}
			}
			session.Send(ok ? PacketL7.CreateActivationACKPacket(request, LogicalAddress) : PacketL7.CreateActivationErrorPacket(request, LogicalAddress));
			return true;
		}

		private bool StartUpload(Session session, PacketL7Data item)
		{
			string name;
			if (!ServiceFiles.TryGetValue(item.IOA, out name))
				name = item.LongBinaryHeaderFileName;
			string path = string.IsNullOrEmpty(name) ? null : PathOf(name);
			long old = path != null && File.Exists(path) ? new FileInfo(path).Length : 0;
			if (path == null || item.LongBinaryHeaderValue > FreeSpace(name) + old)
			{
				Log(SystemLog, "write refused: " + (name ?? "no name"));
				return false;
			}
			uploads[session] = new Upload { Name = name, Size = item.LongBinaryHeaderValue };
			return true;
		}

		private void Fragment(Session session, PacketL7 request)
		{
			lock (fileLock)
			{
				Upload upload;
				if (!uploads.TryGetValue(session, out upload))
					return;
				foreach (PacketL7Data item in request.Data)
				{
					if (item.FragmentLength > 0)
					{
						upload.Data.Write(item.Data, 0, item.FragmentLength);
						continue;
					}
					uploads.Remove(session);
					if (upload.Data.Length != upload.Size)
					{
						Log(SystemLog, string.Format("write of {0} dropped: {1} bytes of {2}", upload.Name, upload.Data.Length, upload.Size));
						return;
					}
					string path = PathOf(upload.Name);
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					File.WriteAllBytes(path, upload.Data.ToArray());
					Log(SystemLog, string.Format("{0} written, {1} bytes", upload.Name, upload.Size));
					return;
				}
			}
		}

		private bool FileCommand(Session session, uint ioa, string argument, string name)
		{
			switch (ioa)
			{
				case 65:
					fileNames[session] = argument;
					return argument.Length > 0;
				case 66:
					if (name == null || !File.Exists(PathOf(name)) || argument.Length == 0)
						return false;
					string to = PathOf(argument);
					Directory.CreateDirectory(Path.GetDirectoryName(to));
					File.Copy(PathOf(name), to, true);
					Log(SystemLog, string.Format("{0} copied to {1}", name, argument));
					return true;
				default: // 67 delete
					string path = PathOf(argument);
					string folder = Path.GetDirectoryName(path);
					string[] found = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path)) : new string[0];
					foreach (string file in found)
						File.Delete(file);
					Log(SystemLog, string.Format("delete {0}: {1} files", argument, found.Length));
					return found.Length > 0;
			}
		}

		/// <summary>Answers a GetData on a file IOA: ACK and the file, its header or the free space.</summary>
		private bool Read(Session session, PacketL7 request, uint ioa, string name)
		{
			List<PacketL7> answers = new List<PacketL7>();
			if (ioa == 68)
			{
				PacketL7 p = CounterPacket(request, 68, (uint)Math.Max(0, FreeSpace(name ?? "A:")));
				answers.Add(p);
			}
			else
			{
				if (ioa != 65 && ioa != 73)
					name = ServiceFiles[ioa];
				string path = name == null ? null : PathOf(name);
				if (path == null || !File.Exists(path))
					return false;
				byte[] content = File.ReadAllBytes(path);
				if (ioa == 73)
				{
					MemoryStream header = new MemoryStream();
					BinaryWriter writer = new BinaryWriter(header);
					writer.Write((uint)content.Length);
					writer.Write(Utils.DateTimeToEvrivikTime(File.GetLastWriteTime(path)));
					content = header.ToArray();
				}
				LongBinary(answers, request, ioa, name, content);
			}
			session.Send(PacketL7.CreateActivationACKPacket(request, LogicalAddress));
			foreach (PacketL7 answer in answers)
				session.Send(answer);
			return true;
		}
	}
}
