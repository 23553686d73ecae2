// Stand-in for FTDI's managed wrapper FTD2XX_NET (FTD2XX_NET.dll) around its D2XX driver, which is not
// published as a package. It holds only the members EvrivikProtocols' FTD2XXDevice calls, with the D2XX constants,
// and behaves as a driver with no FTDI chip attached: it enumerates no device, opening any location
// fails with FT_DEVICE_NOT_FOUND and every call on an unopened device gives FT_DEVICE_NOT_OPENED.
// (FTD2XXDevice is only built when FTD2XX.dll loads, which it does not on this machine.)
using System;

namespace FTD2XX_NET
{
	public class FTDI
	{
		public enum FT_STATUS
		{
			FT_OK = 0,
			FT_DEVICE_NOT_FOUND = 2,
			FT_DEVICE_NOT_OPENED = 3,
		}

		public class FT_DEVICE_INFO_NODE
		{
			public UInt32 LocId;
		}

		public class FT_DATA_BITS
		{
			public const byte FT_BITS_7 = 0x07;
			public const byte FT_BITS_8 = 0x08;
		}

		public class FT_PARITY
		{
			public const byte FT_PARITY_NONE = 0x00;
			public const byte FT_PARITY_ODD = 0x01;
			public const byte FT_PARITY_EVEN = 0x02;
			public const byte FT_PARITY_MARK = 0x03;
			public const byte FT_PARITY_SPACE = 0x04;
		}

		public class FT_STOP_BITS
		{
			public const byte FT_STOP_BITS_1 = 0x00;
			public const byte FT_STOP_BITS_2 = 0x02;
		}

		public class FT_FLOW_CONTROL
		{
			public const UInt16 FT_FLOW_NONE = 0x0000;
			public const UInt16 FT_FLOW_RTS_CTS = 0x0100;
			public const UInt16 FT_FLOW_XON_XOFF = 0x0400;
		}

		/// <summary>
		/// D2XX API version this stand-in follows (3.01.19).
		/// </summary>
		private const UInt32 LibraryVersion = 0x030119;

		public FT_STATUS GetLibraryVersion(ref UInt32 LibraryVersion)
		{
			LibraryVersion = FTDI.LibraryVersion;
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
		{
			devcount = 0;
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
		{
			// No device is attached, so no entry of the list is filled.
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS OpenByLocation(UInt32 location)
		{
			return FT_STATUS.FT_DEVICE_NOT_FOUND;
		}

		public FT_STATUS Close()
		{
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS GetCOMPort(out string ComPortName)
		{
			ComPortName = string.Empty;
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS GetRxBytesAvailable(ref UInt32 RxQueue)
		{
			RxQueue = 0;
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
		{
			numBytesRead = 0;
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
		{
			numBytesWritten = 0;
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS SetBaudRate(UInt32 BaudRate)
		{
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
		{
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS SetFlowControl(UInt16 FlowControl, byte Xon, byte Xoff)
		{
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS SetDTR(bool Enable)
		{
			return FT_STATUS.FT_DEVICE_NOT_OPENED;
		}
	}
}
