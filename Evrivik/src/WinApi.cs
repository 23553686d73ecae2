using System;
using System.Runtime.InteropServices;

namespace Evrivik
{
	public static class WinApi
	{
		public const int GWL_STYLE = -16;
		public const int WS_VSCROLL = 0x00200000;
		public const int PRF_CLIENT = 0x00000004;

		/// <summary>
		/// Windows XP (5.1) or later. Other systems have no such old common controls, so they count
		/// as XP too.
		/// </summary>
		public static bool IsWinXP
		{
			get
			{
				OperatingSystem os = Environment.OSVersion;
				return os.Platform != PlatformID.Win32NT || os.Version >= new Version(5, 1);
			}
		}

		[DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
		private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", EntryPoint = "GetWindowLong")]
		private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

		/// <summary>
		/// 32-bit user32 (and Mono) export only GetWindowLong, so that one is used when
		/// GetWindowLongPtr is not found.
		/// </summary>
		public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
		{
			if (IntPtr.Size == 8)
			{
				try
				{
					return GetWindowLongPtr64(hWnd, nIndex);
				}
				catch (EntryPointNotFoundException)
				{
				}
			}
			return new IntPtr(GetWindowLong32(hWnd, nIndex));
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool FreeLibrary(IntPtr hModule);
	}

	public enum Msgs : uint
	{
		WM_PRINTCLIENT = 0x0318
	}

	public class InternalErrorException : Exception
	{
		public InternalErrorException(string message)
			: base(message)
		{
		}
	}
}
