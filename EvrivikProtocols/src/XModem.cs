/*
 * Sends a byte array to a receiver using the XModem protocol, acting as a layer whose child layer
 * carries the bytes. SendFile starts a worker thread running LayerThread. The receiver's one-byte
 * replies reach that worker through AppendBytes, which queues them in receivedBytes. The worker
 * answers each reply by building a frame with SetPacket, sending it through the child layer and
 * raising progress events. Stop signals the shared stopThread event and waits for the worker;
 * otherwise the worker clears thread itself when the transfer ends, so IsActive turns false either
 * way.
 */
using System;
using System.Collections;
using System.Threading;
using Evrivik.Protocols;

namespace Evrivik.Protocols {
    /// <summary>
    /// None holds until the first transfer ends. Timeout covers both a receiver that never answers
    /// at the start and ten failed attempts on one frame.
    /// </summary>
    public enum XModemTransferResult {
        None,
        OK,
        Timeout,
        Canceled
    }

    /// <summary>
    /// XModem uses a one-byte checksum with 128-byte blocks, XModem_CRC a two-byte CRC with
    /// 128-byte blocks, and XModem_1K a CRC with 1024-byte blocks. The worker may change this value
    /// during the handshake.
    /// </summary>
    public enum XModemType {
        XModem,
        XModem_CRC,
        XModem_1K
    }

    public class XModem : ILayer {
        protected const byte NAK = 0x15;
        protected const byte ACK = 0x06;
        protected const byte SOH = 0x01; // ordinary packet
        protected const byte STX = 0x02; // 1K packet
        protected const byte EOT = 0x04; // end of transmission
        protected const byte SUB = 0x1A;
        protected const byte CAN = 0x18;
        /// <summary>
        /// A receiver sends C instead of NAK at the start to ask for CRC mode.
        /// </summary>
        protected const byte C = 0x43;

        /// <summary>
        /// Given to each worker thread and returned by Name while a transfer runs.
        /// </summary>
        public const string XModemThreadName = "DaltaNo_XModem_SendFile_Thread";

        #region Delegates
        public delegate void InvalidBytesHandler(object sender, byte[] data);
        /// <summary>
        /// id is the packet number as sent, wrapping at 256; pos is the byte offset of that
        /// packet's data within the array being sent.
        /// </summary>
        public delegate void PacketEventHandler(object sender, int id, int pos);
        #endregion

        #region Fields
        private ILayer childLayer;
        /// <summary>
        /// Non-null from SendFile until the worker finishes or Stop returns; IsActive and the
        /// setter guards depend on it.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Set by Stop to ask the worker to finish. The worker polls it with a zero timeout, so a
        /// stop takes effect at its next check.
        /// </summary>
        private ManualResetEvent stopThread;
        private XModemType type;
        private XModemTransferResult transferResult;
        /// <summary>
        /// Filled by AppendBytes on whatever thread delivers incoming data and drained by the
        /// worker, hence the synchronized wrapper. Each item is one boxed byte.
        /// </summary>
        private Queue receivedBytes = Queue.Synchronized(new Queue());
        #endregion

        #region Events
        public event EventHandler TransferStart;
        public event EventHandler TransferEnd;
        public event PacketEventHandler PacketSent;
        public event PacketEventHandler PacketAck;
        public event PacketEventHandler PacketNak;
        public event PacketEventHandler PacketRetry;
        public event InvalidBytesHandler InvalidBytes;
        #endregion

        #region Initialisation
        public XModem() : this(null) { }
        /// <summary>
        /// childLayer must be set before SendFile, because the worker sends every frame and the
        /// final CAN through it.
        /// </summary>
        public XModem(ILayer childLayer) { this.childLayer = childLayer; }
        #endregion

        #region Properties

        public string Name { get { return thread != null ? thread.Name : null; } }
        
        public bool IsActive { get { return thread != null; } }

        public XModemType Type {
            get { return type; }
            set {
                // MaxDataSegmentLength depends on type, and the worker uses it to build frames and
                // advance positions.
                if (IsActive) throw new InvalidOperationException("Cannot change XModem type while thread is active.");

                type = value;
            }
        }

        public XModemTransferResult TransferResult { get { return transferResult; } }

        #endregion

        #region Methods
        /// <summary>
        /// Starts the transfer and returns at once. The outcome is in TransferResult once
        /// TransferEnd has fired.
        /// </summary>
        public void SendFile(byte[] data) {
            if (IsActive) throw new InvalidOperationException("XModem thread is currently active.");

            if (data == null) throw new ArgumentNullException("Data cannot be null.");

            // The event of a transfer that ended by itself is closed here, before it is replaced.
            if (stopThread != null) stopThread.Close();
            // Created unsignaled before the thread starts, so the worker's first check sees no
            // stop request.
            stopThread = new ManualResetEvent(false);
            thread = new Thread(LayerThread);
            thread.Name = XModemThreadName;
            // The worker takes the caller's cultures, so culture-dependent work in its event
            // handlers matches the calling thread.
            thread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            thread.Start(data);
        }

        /// <summary>
        /// Blocks until the worker has exited, so no worker event follows the return. Does nothing
        /// when no transfer is active.
        /// </summary>
        public void Stop() {
            // The worker clears thread when it ends, so it is read once here.
            Thread worker = thread;
            if (worker != null) {
                // Signalling first lets the worker leave its wait loop, after which it sends CAN
                // and records Canceled.
                stopThread.Set();
                if (worker.IsAlive) worker.Join();
                thread = null;

                // Closed only after Join, because the worker reads the event until it exits.
                stopThread.Close();
                stopThread = null;
            }
        }

        /// <summary>
        /// Every event except InvalidBytes is raised on the worker thread; AppendBytes can also
        /// raise InvalidBytes on the thread delivering data.
        /// </summary>
        protected virtual void OnTransferStart() {
            if (TransferStart != null) TransferStart(this, new EventArgs());
        }

        protected virtual void OnTransferEnd() {
            if (TransferEnd != null) TransferEnd(this, new EventArgs());
        }

        protected virtual void OnPacketSent(int id, int pos) {
            if (PacketSent != null) PacketSent(this, id, pos);
        }

        protected virtual void OnPacketAck(int id, int pos) {
            if (PacketAck != null) PacketAck(this, id, pos);
        }

        protected virtual void OnPacketNak(int id, int pos) {
            if (PacketNak != null) PacketNak(this, id, pos);
        }

        protected virtual void OnPacketRetry(int id, int pos) {
            if (PacketRetry != null) PacketRetry(this, id, pos);
        }

        protected virtual void OnInvalidBytes(byte[] data) {
            if (InvalidBytes != null) InvalidBytes(this, data);
        }

        /// <summary>
        /// Computes the XModem CRC-16: initial value 0 and polynomial 0x1021, with bits taken most
        /// significant first and no final inversion. A block of all zero bytes gives 0.
        /// </summary>
        private ushort CRC_XModem(byte[] data, int offset, int count) {
            ushort w1 = 0x0000;

            int i;
            int k = 0;
            while (--count >= 0) {
                // Each byte is folded into the high half of the register before eight shift steps.
                w1 = (ushort)(w1 ^ (ushort)(data[offset + (k++)] << 8));

                for (i = 8; --i >= 0; ) {
                    if ((w1 & 0x8000) != 0) w1 = (ushort)((w1 << 1) ^ 0x1021);
                    else w1 = (ushort)(w1 << 1);
                }
            }

            return w1;
        }

        /// <summary>
        /// Builds in packet the frame for the segment starting at pos, or a lone EOT byte once pos
        /// has reached the end of data. The buffer is reused when its length already matches, so
        /// the previous frame is overwritten.
        /// </summary>
        private void SetPacket(ref byte[] packet, int id, byte[] data, int pos) {
            int dataEnd = Math.Min(data.Length, pos + MaxDataSegmentLength);
            int crc = 0;
            // A data frame is 3 header bytes, the segment, then 1 checksum byte or 2 CRC bytes:
            // 132 bytes for XModem, 133 for XModem_CRC and 1029 for XModem_1K.
            int packetLength = (pos < data.Length) ? 3 + MaxDataSegmentLength + ((Type == XModemType.XModem) ? 1 : 2) : 1;

            if (packet == null || packet.Length != packetLength) packet = new byte[packetLength];
            if (packetLength == 1) {
                packet[0] = EOT;
                return;
            }

            packet[0] = (Type == XModemType.XModem_1K) ? STX : SOH;
            packet[1] = (byte)(id & 0xFF);
            // The second header byte is the packet number and the third its ones' complement; for
            // example, id 1 gives 0x01 then 0xFE.
            packet[2] = (byte)(0xFF - packet[1]);
            int i;
            for (i = pos; i < dataEnd; i++) {
                packet[3 + i - pos] = data[i];
                crc += data[i];
            }
            // A short last segment is padded with SUB. For 200 data bytes and 128-byte segments,
            // the second frame holds 72 data bytes and 56 SUB bytes, and the next call at pos 256
            // yields EOT.
            for (i = dataEnd - pos; i < MaxDataSegmentLength; i++) {
                packet[3 + i] = SUB;
                crc += SUB;
            }
            // Plain XModem ends with the low byte of the sum of all segment bytes, padding
            // included. For example, three 0x01 bytes plus 125 SUB bytes sum to 3253, giving 0xB5.
            if (Type == XModemType.XModem) {
                packet[packet.Length - 1] = (byte)(crc & 0xFF);
                return;
            }

            // In CRC modes the CRC covers only the segment and is stored high byte first in the
            // last two positions.
            ushort W = CRC_XModem(packet, 3, MaxDataSegmentLength);
            packet[packet.Length - 1] = (byte)(W % 256);
            packet[packet.Length - 2] = (byte)((W / 256) & 255);

        }

        /// <summary>
        /// Waits up to 15 s for each reply byte, reacts to ACK, NAK or C, and resends the current
        /// frame when nothing arrives. It ends on success, on a stop request, after 10 NAKs or
        /// silences without an ACK between them, or when no reply comes before the first frame.
        /// </summary>
        private void LayerThread(object parameter) {
            // Stale bytes from an earlier transfer are discarded so they cannot be taken as the
            // receiver's first reply.
            receivedBytes.Clear();
            byte[] data = parameter as byte[];
            if (data == null) return;

            // XModem packet numbers start at 1. currentPacket stays null until the receiver's
            // first reply, which ends the handshake.
            int currentPacketID = 1;
            int currentPacketPosition = 0;
            byte[] currentPacket = null;
            bool endOfTransmissionSent = false;
            bool success = false;
            int retryCount = 0;
            while (!stopThread.WaitOne(TimeSpan.Zero) && (!success && retryCount < 10)) {
                // wait for the next byte received on the transport layer
                int timeoutTicks = Environment.TickCount;
                // Environment.TickCount counts milliseconds, so this polls about every millisecond
                // for up to 15000 ms.
                while (!stopThread.WaitOne(TimeSpan.Zero) && receivedBytes.Count == 0 && timeoutTicks + 15000 > Environment.TickCount) {
                    Thread.Sleep(1);
                }

                // Before any frame exists there is nothing to resend, so silence at the start ends
                // the loop instead of counting as a retry.
                if (stopThread.WaitOne(TimeSpan.Zero) || (receivedBytes.Count == 0 && currentPacket == null)) {
                    // stop thread or timeout while starting
                    break;
                }

                if (receivedBytes.Count > 0) {
                    byte b = (byte)receivedBytes.Dequeue();
                    switch (b) {
                        case ACK:
                            // An ACK after EOT confirms the whole transfer.
                            if (endOfTransmissionSent) {
                                success = true;
                                break;
                            }
                            // Only an ACK resets the retry count, so the limit applies to each
                            // frame separately.
                            retryCount = 0;
                            // An ACK before any frame acts as a start request. Later, it confirms
                            // the current frame, and the number and position advance to the next
                            // segment.
                            if (currentPacket == null) OnTransferStart();
                            else {
                                OnPacketAck(currentPacketID, currentPacketPosition);
                                // Numbers wrap from 255 to 0.
                                currentPacketID = (currentPacketID + 1) % 256;
                                currentPacketPosition += MaxDataSegmentLength;
                            }
                            // Starting by ACK selects checksum mode, as starting by NAK does.
                            if (b == ACK && type != XModemType.XModem && currentPacket == null) type = XModemType.XModem;
                            SetPacket(ref currentPacket, currentPacketID, data, currentPacketPosition);
                            // Remembering that EOT went out lets the next ACK finish the transfer
                            // instead of advancing past the end.
                            endOfTransmissionSent = currentPacket[0] == EOT;
                            childLayer.SendBytes(currentPacket, null);
                            OnPacketSent(currentPacketID, currentPacketPosition);
                            break;
                        case NAK:
                            // A NAK before any frame starts the transfer in checksum mode, which
                            // also turns XModem_1K into 128-byte blocks. A later NAK asks for the
                            // current frame again and counts as a retry.
                            if (currentPacket == null) {
                                OnTransferStart();
                                if (type != XModemType.XModem) type = XModemType.XModem;
                                SetPacket(ref currentPacket, currentPacketID, data, currentPacketPosition);
                                endOfTransmissionSent = currentPacket[0] == EOT;
                            }
                            else {
                                retryCount++;
                                OnPacketNak(currentPacketID, currentPacketPosition);
                            }
                            childLayer.SendBytes(currentPacket, null);
                            OnPacketSent(currentPacketID, currentPacketPosition);
                            break;
                        case C:
                            // C requests CRC mode: plain XModem is upgraded to XModem_CRC while
                            // XModem_1K is kept. A C after the transfer has begun is reported as
                            // an invalid byte.
                            if (currentPacket == null) {
                                OnTransferStart();
                                if (type == XModemType.XModem) type = XModemType.XModem_CRC;
                                SetPacket(ref currentPacket, currentPacketID, data, currentPacketPosition);
                                endOfTransmissionSent = currentPacket[0] == EOT;
                                childLayer.SendBytes(currentPacket, null);
                                OnPacketSent(currentPacketID, currentPacketPosition);
                                break;
                            }
                            OnInvalidBytes(new byte[] { b });
                            break;
                        default:
                            OnInvalidBytes(new byte[] { b });
                            break;
                    }
                }
                else {
                    // no data received, retry
                    retryCount++;
                    // Silence after a frame was sent resends that same frame, which may be the EOT
                    // byte.
                    childLayer.SendBytes(currentPacket, null);
                    OnPacketRetry(currentPacketID, currentPacketPosition);
                }
                Thread.Sleep(1);
            }

            // A stop request takes precedence over every other outcome and sends CAN to the
            // receiver through the child layer.
            if (stopThread.WaitOne(TimeSpan.Zero)) {
                transferResult = XModemTransferResult.Canceled;
                childLayer.SendBytes(new byte[] { CAN }, null);
            }
            else if (currentPacket == null) {
                // timeout while starting
                OnTransferStart();
                transferResult = XModemTransferResult.Timeout;
            }
            else if (retryCount >= 10) {
                // max retries reached
                transferResult = XModemTransferResult.Timeout;
            }
            else transferResult = XModemTransferResult.OK;
            // Raised in every outcome, after transferResult is set. On a start timeout
            // TransferStart was raised just before, so handlers still see the pair.
            OnTransferEnd();

            // Clearing thread lets SendFile run again without Stop; the next SendFile then closes
            // the leftover stopThread event.
            thread = null;
        }
        #endregion

        #region ILayer Members

        /// <summary>
        /// XModem is the top of its stack: it reports no parent and ignores assignments.
        /// </summary>
        public ILayer ParentLayer { get { return null; } set {  } }

        public ILayer ChildLayer {
            get { return childLayer; }
            set {
                if (IsActive) throw new InvalidOperationException("Cannot change child layer while thread is active.");
                childLayer = value;
            }
        }

        /// <summary>
        /// Follows type changes the worker makes during the handshake, so the block size is fixed
        /// only once the receiver has answered.
        /// </summary>
        public int MaxDataSegmentLength { get { return (type == XModemType.XModem_1K) ? 1024 : 128; } }

        public void AppendPacket(IPacket packet, PacketSettings settings) { 
            if (packet != null) AppendBytes(packet.ToBytes(), settings);
        }

        public void AppendBytes(byte[] data, PacketSettings settings) {
            if (data != null) AppendBytes(data, 0, data.Length, settings);
        }

        /// <summary>
        /// Receiver replies are single control bytes, so only one-byte chunks are queued for the
        /// worker. Longer chunks are reported as invalid and empty chunks are ignored.
        /// </summary>
        public void AppendBytes(byte[] data, int offset, int count, PacketSettings settings) {
            if (count > 1) {
                byte[] b = new byte[count];
                Array.Copy(data, offset, b, 0, count);
                OnInvalidBytes(b);
            }
            else if (count == 1) receivedBytes.Enqueue(data[offset]);
        }

        public void SendPacket(IPacket packet, PacketSettings settings) {
            if (packet != null) SendBytes(packet.ToBytes(), settings);
        }

        public void SendBytes(byte[] data, PacketSettings settings) {
            if (data != null) SendBytes(data, 0, data.Length, settings);
        }

        /// <summary>
        /// Outgoing data cannot be pushed through this layer; every Send overload given non-null
        /// data ends here and throws.
        /// </summary>
        public void SendBytes(byte[] data, int offset, int count, PacketSettings settings) {
            throw new NotSupportedException("Use XModem.SendFile instead.");
        }

        /// <summary>
        /// Has no effect; LayerThread resets the per-transfer state when a transfer starts.
        /// </summary>
        public void Reinitialize(bool value, PacketSettings settings) { }

        #endregion
    }
}
