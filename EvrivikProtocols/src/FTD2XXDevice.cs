/*
 * Drives an FTDI USB-serial adapter through the FTD2XX library as an IPhysicalDevice. The
 * constructor finds the adapter whose COM port name matches the settings and converts the serial
 * settings into FTDI constants. Open then opens it by location ID and starts a background reader
 * thread. That thread polls the chip and copies incoming bytes into a fixed ring buffer, raising
 * DataReceived after each copy. ReadByte and Read drain that buffer on the caller's thread and
 * Write sends straight to the chip. The ftdi handle is guarded by syncFtdi and the ring-buffer
 * fields by syncObject, and a null handle means the port is closed.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Evrivik.Classes;
using FTD2XX_NET;

namespace Evrivik.Protocols
{
    public class FTD2XXDevice : IPhysicalDevice, IDisposable
    {
        public static readonly string FTD2XXLibraryFileName = "FTD2XX.dll";
        /// <summary>
        /// Set once when the type initializes, by trying to load the DLL. Both the constructor and
        /// Open refuse to work when it is false.
        /// </summary>
        public static bool IsFTD2XXLibraryPresent = GetFTD2XXLibraryPresent();
        public const UInt32 MinimumFTD2XXLibraryVersion = 0x030119;
        /// <summary>
        /// Capacity of the receive ring buffer in bytes (256 KiB). When the reader overfills it,
        /// the oldest unread bytes are dropped.
        /// </summary>
        private const int MaxBufferSize = 262144;

        /// <summary>
        /// Loads the library only to see whether it resolves, then frees it at once. Any exception
        /// counts as absent.
        /// </summary>
        private static bool GetFTD2XXLibraryPresent()
        {
            bool result;
            try
            {
                IntPtr pDLLModule = WinApi.LoadLibrary(FTD2XXLibraryFileName);
                result = (pDLLModule != IntPtr.Zero);
                if (result)
                {
                    WinApi.FreeLibrary(pDLLModule);
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Defaults only. The constructor overwrites all five line settings with FTDI constants
        /// before Open can use them.
        /// </summary>
        private uint baudrate = 115200;
        private byte databits = 8;
        private byte parity;
        private byte stopbits;
        private UInt16 flowcontrol;

        /// <summary>
        /// Non-null only between a successful Open and the reader's cleanup, so IsOpen is derived
        /// from it.
        /// </summary>
        private FTDI ftdi;
        private UInt32 ftdiLocationId;
        private Thread thread;
        private bool stopThread;
        private object syncFtdi = new object();
        private object syncObject = new object();
        private byte[] buffer = new byte[MaxBufferSize];
        /// <summary>
        /// Lets the access methods tell a lost connection (opened once, handle since dropped) from
        /// a port that was never opened or was closed.
        /// </summary>
        private bool wasOpened;
        /// <summary>
        /// Ring state: bufferStart is the next byte to hand out, bufferEnd is the next free slot,
        /// and bytesToRead is the unread count. All three change only under syncObject.
        /// </summary>
        private int bufferStart;
        private int bufferEnd;
        private int bytesToRead;

        /// <summary>
        /// Picks the adapter and converts the settings, but does not keep the device open. It
        /// throws if the library is missing or too old, if no adapter reports settings.PortName, or
        /// if a line setting has no FTDI equivalent.
        /// </summary>
        public FTD2XXDevice(SerialCommSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings cannot be null");
            }
            if (!IsFTD2XXLibraryPresent)
            {
                throw new InvalidOperationException(String.Format("{0} library missing", FTD2XXLibraryFileName));
            }
            bool found = false;
            FTDI dev = new FTDI();
            UInt32 ftdiLibInstalledVer = 0;
            FTDI.FT_STATUS ftStatus = dev.GetLibraryVersion(ref ftdiLibInstalledVer);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(String.Format("FTDI.GetLibraryVersion error {0}", ftStatus));
            }
            if (ftdiLibInstalledVer < MinimumFTD2XXLibraryVersion)
            {
                throw new InvalidOperationException(String.Format("Unsupported FTD2XX library version 0x{0:X6}", ftdiLibInstalledVer));
            }
            UInt32 devCount = 0;
            ftStatus = dev.GetNumberOfDevices(ref devCount);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(String.Format("FTDI.GetNumberOfDevices error {0}", ftStatus));
            }
            FTDI.FT_DEVICE_INFO_NODE[] devList = new FTDI.FT_DEVICE_INFO_NODE[devCount];
            ftStatus = dev.GetDeviceList(devList);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(String.Format("FTDI.GetDeviceList error {0}", ftStatus));
            }
            // Each listed device is opened briefly to ask its COM port name. The loop ends at the
            // first case-insensitive match, for example "com3" matches "COM3".
            for (int i = 0; !found && i < devList.Length; i++)
            {
                ftStatus = dev.OpenByLocation(devList[i].LocId);
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    string com;
                    ftStatus = dev.GetCOMPort(out com);
                    if (ftStatus == FTDI.FT_STATUS.FT_OK &&
                        com.Equals(settings.PortName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ftdiLocationId = devList[i].LocId;
                        found = true;
                    }
                    // Every probed device is closed again, including the match, because Open
                    // reopens it later by the stored location ID.
                    dev.Close();
                }
            }
            if (!found)
            {
                throw new Exception(String.Format("FTDI - Invalid COM port {0}", settings.PortName));
            }
            // Only 7 or 8 data bits, five parities, one or two stop bits and three handshakes are
            // accepted. Any other value, such as StopBits.OnePointFive, throws here rather than at
            // Open.
            baudrate = (UInt32)settings.BaudRate;
            if (settings.DataBits == 7)
            {
                databits = FTDI.FT_DATA_BITS.FT_BITS_7;
            }
            else if (settings.DataBits == 8)
            {
                databits = FTDI.FT_DATA_BITS.FT_BITS_8;
            }
            else
            {
                throw new ArgumentException(String.Format("Unsupported DataBits value: {0}", settings.DataBits));
            }

            switch (settings.Parity)
            {
                case Parity.Even:
                    parity = FTDI.FT_PARITY.FT_PARITY_EVEN;
                    break;
                case Parity.Mark:
                    parity = FTDI.FT_PARITY.FT_PARITY_MARK;
                    break;
                case Parity.None:
                    parity = FTDI.FT_PARITY.FT_PARITY_NONE;
                    break;
                case Parity.Odd:
                    parity = FTDI.FT_PARITY.FT_PARITY_ODD;
                    break;
                case Parity.Space:
                    parity = FTDI.FT_PARITY.FT_PARITY_SPACE;
                    break;
                default:
                    throw new ArgumentException(String.Format("Unsupported Parity value: {0}", settings.Parity));
            }

            switch (settings.StopBits)
            {
                case StopBits.One:
                    stopbits = FTDI.FT_STOP_BITS.FT_STOP_BITS_1;
                    break;
                case StopBits.Two:
                    stopbits = FTDI.FT_STOP_BITS.FT_STOP_BITS_2;
                    break;
                default:
                    throw new ArgumentException(String.Format("Unsupported StopBits value: {0}", settings.StopBits));
            }

            switch (settings.Handshake)
            {
                case Handshake.None:
                    flowcontrol = FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE;
                    break;
                case Handshake.RequestToSend:
                    flowcontrol = FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS;
                    break;
                case Handshake.XOnXOff:
                    flowcontrol = FTDI.FT_FLOW_CONTROL.FT_FLOW_XON_XOFF;
                    break;
                default:
                    throw new ArgumentException(String.Format("Unsupported Handshake value: {0}", settings.Handshake));
            }
        }

        /// <summary>
        /// Reader thread loop, started by Open. It polls the chip about every millisecond and
        /// appends data to the ring buffer. It runs until stopThread is set by Close, by a failed
        /// status or by an exception. It then closes and nulls the handle, which makes every public
        /// access method throw ConnectionLostException.
        /// </summary>
        private void Reader()
        {
            byte[] temp = new byte[8192];
            bufferStart = 0;
            bufferEnd = 0;
            bytesToRead = 0;
            UInt32 available;
            UInt32 count;
            FTDI.FT_STATUS status;
            int n1;
            int n2;
            try
            {
                while (!stopThread)
                {
                    available = 0;
                    lock (syncFtdi)
                    {
                        status = ftdi.GetRxBytesAvailable(ref available);
                    }
                    if (status == FTDI.FT_STATUS.FT_OK && available > 0)
                    {
                        count = 0;
                        lock (syncFtdi)
                        {
                            // Reads no more than temp can hold, even when the chip reports more.
                            // The rest is picked up on later passes.
                            status = ftdi.Read(temp, Math.Min(available, (UInt32)8192), ref count);
                        }
                        if (status == FTDI.FT_STATUS.FT_OK && count > 0)
                        {
                            n1 = (int)count;
                            lock (syncObject)
                            {
                                // If the new bytes fit before the end of the array they go in one
                                // copy. Otherwise they are split across the end and the start of
                                // the array.
                                if (MaxBufferSize - bufferEnd >= n1)
                                {
                                    Array.Copy(temp, 0, buffer, bufferEnd, n1);
                                    bufferEnd += n1;
                                    bytesToRead += n1;
                                }
                                else
                                {
                                    // Example: with bufferEnd 262140 and 10 new bytes, n2 is 4.
                                    // Four bytes fill the tail, the remaining 6 go to index 0, and
                                    // bufferEnd becomes 6.
                                    n2 = MaxBufferSize - bufferEnd;
                                    Array.Copy(temp, 0, buffer, bufferEnd, n2);
                                    n1 -= n2;
                                    Array.Copy(temp, n2, buffer, 0, n1);
                                    bufferEnd = n1;
                                    bytesToRead += n2 + n1;
                                }
                                // On overflow the buffer keeps only the newest MaxBufferSize
                                // bytes, so the read position jumps to the write position. The
                                // modulo maps a bufferEnd of exactly MaxBufferSize to 0.
                                if (bytesToRead > MaxBufferSize)
                                {
                                    bufferStart = bufferEnd % MaxBufferSize;
                                    bytesToRead = MaxBufferSize;
                                }
                            }
                            // The handler is read once, so an unsubscribe in between cannot leave it
                            // null.
                            PhysicalDeviceDataReceivedEventHandler handler = DataReceived;
                            // The event carries no data and is raised on this thread after
                            // syncObject is released. Subscribers pull the bytes with Read or
                            // ReadByte.
                            if (n1 > 0)
                            {
                                if (handler != null)
                                {
                                    handler(this, new EventArgs());
                                }
                            }
                        }
                        else if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            // A failed read status ends the loop, which leads to the cleanup
                            // below.
                            stopThread = true;
                        }
                    }
                    else if (status != FTDI.FT_STATUS.FT_OK)
                    {
                        stopThread = true;
                    }
                    // Keeps the polling loop from spinning a core when no data arrives.
                    Thread.Sleep(1);
                }
            }
            catch
            {
            }
            // Takes syncObject before syncFtdi. IsOpen holds only syncFtdi, and the access methods
            // release it before taking syncObject, so the two locks are never taken in opposite
            // orders.
            stopThread = true;
            lock (syncObject)
            {
                lock (syncFtdi)
                {
                    try
                    {
                        ftdi.Close();
                    }
                    catch
                    {
                    }
                    ftdi = null;
                }
            }
        }

        /// <summary>
        /// Takes syncFtdi so the check cannot run in the middle of the reader's close-and-null
        /// step.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                bool result;
                lock (syncFtdi)
                {
                    result = ftdi != null;
                }
                return result;
            }
        }

        /// <summary>
        /// Reports how many received bytes are buffered and not yet read. It throws when the port
        /// is not open, just as the read and write methods do.
        /// </summary>
        public int BytesToRead
        {
            get
            {
                int result;
                if (IsOpen)
                {
                    lock (syncObject)
                    {
                        result = bytesToRead;
                    }
                }
                else
                {
                    // The same check appears in every access method: ConnectionLostException after
                    // the reader lost the handle, InvalidOperationException before Open or after
                    // Close.
                    if (wasOpened)
                    {
                        throw new ConnectionLostException();
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Never blocks. It returns the oldest buffered byte as 0–255, or -1 when nothing is
        /// buffered, and wraps bufferStart to 0 at the end of the array.
        /// </summary>
        public int ReadByte()
        {
            int result, temp;
            if (IsOpen)
            {
                lock (syncObject)
                {
                    if (bytesToRead > 0)
                    {
                        temp = buffer[bufferStart++];
                        if (bufferStart >= MaxBufferSize)
                        {
                            bufferStart = 0;
                        }
                        bytesToRead--;
                        result = temp;
                    }
                    else
                    {
                        result = -1;
                    }
                }
            }
            else
            {
                if (wasOpened)
                {
                    throw new ConnectionLostException();
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            return result;
        }

        /// <summary>
        /// Copies up to count buffered bytes into the caller's array and returns how many were
        /// copied. That is 0 when the buffer is empty or count is 0. It never waits for more data.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int result, n1, n2;
            if (IsOpen)
            {
                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer cannot be null");
                }
                // The offset must index an existing element, so an empty destination array is
                // always rejected, even with count 0.
                if (offset < 0 || offset >= buffer.Length ||
                    count < 0 || count > buffer.Length - offset)
                {
                    throw new ArgumentException();
                }
                lock (syncObject)
                {
                    // Only what is actually buffered is taken, so the result may be less than
                    // count.
                    n1 = Math.Min(bytesToRead, count);
                    if (MaxBufferSize - bufferStart >= n1)
                    {
                        Array.Copy(this.buffer, bufferStart, buffer, offset, n1);
                        bufferStart += n1;
                        if (bufferStart >= MaxBufferSize)
                        {
                            bufferStart = 0;
                        }
                    }
                    else
                    {
                        // Example: with bufferStart 262140 and 10 bytes requested, 4 come from the
                        // tail and 6 from index 0, and bufferStart becomes 6.
                        n2 = MaxBufferSize - bufferStart;
                        Array.Copy(this.buffer, bufferStart, buffer, offset, n2);
                        Array.Copy(this.buffer, 0, buffer, offset + n2, n1 - n2);
                        bufferStart = n1 - n2;
                    }
                    bytesToRead -= n1;
                    result = n1;
                }
            }
            else
            {
                if (wasOpened)
                {
                    throw new ConnectionLostException();
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            return result;
        }

        /// <summary>
        /// Sends one byte through Write, so it throws the same exceptions.
        /// </summary>
        public void WriteByte(byte b)
        {
            Write(new byte[] { b }, 0, 1);
        }

        /// <summary>
        /// Loops until the chip has accepted all count bytes. Any failure, including a non-OK
        /// status, becomes ConnectionLostException. This call does not stop the reader thread or
        /// clear the handle.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (IsOpen)
            {
                try
                {
                    UInt32 writtenCount = 0;
                    int currentOffset = offset;
                    FTDI.FT_STATUS status;
                    while (count > 0)
                    {
                        // The library call takes a count but no offset, so the remaining bytes are
                        // copied into a fresh array that starts at currentOffset.
                        byte[] chunk = new byte[count];
                        Array.Copy(buffer, currentOffset, chunk, 0, count);
                        lock (syncFtdi)
                        {
                            status = ftdi.Write(chunk, count, ref writtenCount);
                        }
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            throw new Exception(String.Format("FTDI.Write error {0}", status));
                        }
                        count -= (int)writtenCount;
                        currentOffset += (int)writtenCount;
                    }
                }
                catch
                {
                    throw new ConnectionLostException();
                }
            }
            else
            {
                if (wasOpened)
                {
                    throw new ConnectionLostException();
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Opens the adapter found by the constructor, applies the line settings, raises DTR and
        /// starts the reader thread. It does nothing if the handle is already open. Every failure
        /// is rethrown as ConnectionException.
        /// </summary>
        public void Open()
        {
            try
            {
                if (!IsFTD2XXLibraryPresent)
                {
                    throw new Exception(String.Format("Missing library {0} !", FTD2XXLibraryFileName));
                }
                // This step can run again after the reader has dropped the handle, which
                // reconnects to the same location ID.
                if (ftdi == null)
                {
                    ftdi = new FTDI();
                    FTDI.FT_STATUS ftStatus = ftdi.OpenByLocation(ftdiLocationId);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new Exception(String.Format("FTDI.OpenByLocation({0}) error {1}", ftdiLocationId, ftStatus));
                    }
                    ftStatus = ftdi.SetBaudRate(baudrate);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new Exception(String.Format("FTDI.SetBaudRate error {0}", ftStatus));
                    }
                    ftStatus = ftdi.SetDataCharacteristics(databits, stopbits, parity);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new Exception(String.Format("FTDI.SetDataCharacteristics error {0}", ftStatus));
                    }
                    // The last two arguments fill the library's XON and XOFF character parameters.
                    // They only matter when the XOnXOff handshake was chosen.
                    ftStatus = ftdi.SetFlowControl(flowcontrol, 0x11, 0x13);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new Exception(String.Format("FTDI.SetFlowControl error {0}", ftStatus));
                    }
                    ftStatus = ftdi.SetDTR(true);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new Exception(String.Format("FTDI.SetDTR error {0}", ftStatus));
                    }
                    // Set only after every configuration step has succeeded, so a failed Open
                    // never turns later errors into ConnectionLostException.
                    wasOpened = true;
                    stopThread = false;
                    // The reader is a background thread, so it does not keep the process alive if
                    // Close is never called.
                    thread = new Thread(new ThreadStart(Reader));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception exception)
            {
                // A step that failed after the handle was opened closes it again, so IsOpen stays
                // false and a later Open starts over. A running reader keeps its handle.
                if (ftdi != null && (thread == null || !thread.IsAlive))
                {
                    ftdi.Close();
                    ftdi = null;
                }
                throw new ConnectionException(exception.Message, exception);
            }
        }

        /// <summary>
        /// Signals the reader and waits for it to finish, and the reader's cleanup closes the
        /// handle. If the reader has already stopped itself, no wait is needed because it has
        /// already closed the handle.
        /// </summary>
        public void Close()
        {
            try
            {
                if (thread != null && !stopThread)
                {
                    stopThread = true;
                    thread.Join();
                }
                thread = null;
                // Cleared so that later access throws InvalidOperationException, as before the
                // first Open.
                wasOpened = false;
            }
            catch (Exception exception)
            {
                throw new ConnectionException(exception.Message, exception);
            }
        }

        public event PhysicalDeviceDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Same as Close, but any exception is discarded so disposal never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch
            {
            }
        }
    }
}
