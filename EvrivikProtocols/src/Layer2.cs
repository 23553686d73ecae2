/*
 * Frames and unframes packets between a byte-level child layer and a payload-level parent layer.
 * Outgoing calls build a PacketL2 frame and queue it in SendPackets. A background thread started
 * by the constructor sends one queued frame per pass through ChildLayer, wrapping it in a
 * TelitPacket when the radio type is Telit. A settings frame blocks further sends until an ACK
 * arrives or its one resend times out. Incoming bytes pass through AppendBytes, a byte-at-a-time
 * state machine that rebuilds frames, checks CRC and address, raises events and queues good frames
 * in ReceivedData. The same thread then forwards payloads to ParentLayer or handles ACK and search
 * replies.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Evrivik.Classes;

namespace Evrivik.Protocols
{
    public class Layer2 : ILayer, IDisposable
    {
        /// <summary>
        /// Milliseconds a settings frame waits for its ACK, measured against Environment.TickCount,
        /// before the worker resends it or gives up.
        /// </summary>
        protected const int AckPacketTimeout = 8000; // 8 sekund.
        /// <summary>
        /// With 1, a settings frame is sent at most twice. The first timeout raises the count to 1
        /// and resends; the second raises it to 2 and reports a missing ACK, about 16 seconds after
        /// the first send.
        /// </summary>
        protected const int MaxAckPacketRetryCount = 1;
        /// <summary>
        /// Pairs a frame with its settings for both queues; Second may be null, for example for
        /// frames built from the instance's own address properties or frames with no headers.
        /// </summary>
        protected class PacketL2Pair : Pair<PacketL2, PacketSettings>
        {
            public PacketL2Pair(PacketL2 packet, PacketSettings settings) : base(packet, settings) { }
        }

        public delegate void PacketEventHandler(object sender, PacketL2 packet);
        public delegate void InvalidByteEventHandler(object sender, byte b);

        public event TelitPacketEventHandler TelitPacketReceived;
        public event TelitPacketEventHandler TelitPacketSent;

        public event PacketEventHandler PacketReceived;
        public event PacketEventHandler PacketSent;

        public event PacketEventHandler PacketMissingAck;
        public event PacketEventHandler PacketIntercepted; // Interceptnut packet, nepatri sa EVRIVIK
        public event InvalidByteEventHandler InvalidByte;

        public event Layer2SearchResponseEventHandler SearchResponse;

        /// <summary>
        /// Holds the bytes of the frame being assembled; a Length of 0 means the parser is waiting
        /// for a sync byte.
        /// </summary>
        System.IO.Stream parserStream;
        System.IO.BinaryReader parserReader;
        /// <summary>
        /// Tick of the last accepted sync byte; AppendBytes drops a partial frame once more than
        /// 5000 ms have passed since it.
        /// </summary>
        int syncByteTicks;
        /// <summary>
        /// Length bytes still to read for the current frame, set from the CTR byte and counted down
        /// to 0.
        /// </summary>
        byte parserLenSize = 1;
        bool parserCTRexpected;
        byte parserCTR;
        bool parserLENexpected;
        /// <summary>
        /// -1 until the first length byte arrives; afterwards the number of frame bytes still
        /// expected.
        /// </summary>
        int parserExpectedLength = -1;
        TelitPacket parserTelitPacket;
        bool parserTelitAddressExpected;
        /// <summary>
        /// Telit address built from the first two prefix bytes, high byte first; the Length field
        /// counts how many have been read.
        /// </summary>
        int parserTelitAddress;
        int parserTelitAddressLength;
        bool parserTelitRSSIExpected;
        /// <summary>
        /// Header settings of a received Telit frame held until its RSSI byte arrives and the frame
        /// is queued.
        /// </summary>
        PacketSettings parserTelitSettings;

        /// <summary>
        /// Time and frame of the last Telit send, used by GetTelitPreambleType to choose between
        /// long and short preambles.
        /// </summary>
        int lastTelitPacketTicks;
        PacketL2 lastTelitPacket;

        volatile bool usePreamble;
        public bool UsePreamble { get { return usePreamble; } set { usePreamble = value; } }

        /// <summary>
        /// Milliseconds after the last Telit send, or since thread start, beyond which the next
        /// Telit frame gets a long preamble.
        /// </summary>
        int telitLongPreambleTimeout = 2000;
        public int TelitLongPreambleTimeout { get { return telitLongPreambleTimeout; } set { telitLongPreambleTimeout = value; } }

        volatile uint preambleLength = PacketL2.DefaultPreambleLength;
        public uint PreambleLength { get { return preambleLength; } set { preambleLength = value; } }

        volatile byte preambleByte = PacketL2.DefaultPreambleByte;
        public byte PreambleByte { get { return preambleByte; } set { preambleByte = value; } }

        /// <summary>
        /// Number of length bytes in outgoing frames; MaxDataSegmentLength accepts only 1 or 2 and
        /// throws otherwise.
        /// </summary>
        volatile uint maxLengthSize = PacketL2.DefaultMaxLengthSize;
        public uint MaxLengthSize { get { return maxLengthSize; } set { maxLengthSize = value; } }

        Layer2RFiType rfiType;
        public Layer2RFiType RFiType { get { return rfiType; } set { rfiType = value; } }
        bool isTerminal;
        public bool IsTerminal { get { return isTerminal; } set { isTerminal = value; } }
        /// <summary>
        /// Default addresses for frames sent without settings; the source addresses also decide
        /// whether a received frame is intercepted.
        /// </summary>
        uint dstPHY, srcPHY, dstLA, srcLA;
        public uint DestinationPhysicalAddress { get { return dstPHY; } set { dstPHY = value; } }
        public uint  SourcePhysicalAddress { get { return srcPHY; } set { srcPHY = value; } }
        public uint DestinationLogicalAddress { get { return dstLA; } set { dstLA = value; } }
        public uint SourceLogicalAddress { get { return srcLA; } set { srcLA = value; } }
        int channel;
        public int Channel { get { return channel; } set { channel = value; } }
        bool powerAmplifierOn;
        public bool PowerAmplifierOn { get { return powerAmplifierOn; } set { powerAmplifierOn = value; } }
        int powerlevel;
        public int PowerLevel { get { return powerlevel; } set { powerlevel = value; } }
        int speed = 4; // RFiPipe8M.
        public int Speed { get { return speed; } set { speed = value; } }
        bool promiscuousMode;
        public bool PromiscuousMode { get { return promiscuousMode; } set { promiscuousMode = value; } }

        /// <summary>
        /// When bit 0x80 is set on a Telit link, the parser expects one RSSI byte after every
        /// frame.
        /// </summary>
        public int TelitFlags { get; set; }

        /// <summary>
        /// Reinitialize takes this lock with TryEnter, so a call made while another is running
        /// returns without doing anything.
        /// </summary>
        object reinitLock = new object();

        /// <summary>
        /// Filled by AppendBytes on the caller's thread and drained by the worker;
        /// Queue.Synchronized makes each single call thread-safe, and the worker also locks
        /// SyncRoot around its count-and-dequeue.
        /// </summary>
        Queue ReceivedData = Queue.Synchronized(new Queue());
        /// <summary>
        /// Filled by SendBytes and SendPacket and drained by the worker, one frame per pass.
        /// </summary>
        Queue SendPackets = Queue.Synchronized(new Queue());

        System.Threading.Thread thread;
        System.Threading.ManualResetEvent stopThread;

        ILayer parentLayer;
        ILayer childLayer;

        /// <summary>
        /// While non-null the worker sends nothing from SendPackets; it is cleared by any received
        /// ACK frame or after the retries run out.
        /// </summary>
        PacketL2Pair PacketNeedAck;
        int ackPacketTicks;
        int ackPacketRetryCount;

        /// <summary>
        /// The worker starts before this returns, so it polls with the default RFiType and
        /// addresses until the caller sets them. The culture is copied so that formatting on the
        /// worker matches the creating thread.
        /// </summary>
        public Layer2(ILayer childLayer, ILayer parentLayer)
        {
            this.childLayer = childLayer;
            this.parentLayer = parentLayer;
            this.parserStream = Stream.Synchronized(new MemoryStream(32767));
            this.parserReader = new BinaryReader(this.parserStream);
            this.stopThread = new System.Threading.ManualResetEvent(false);
            this.thread = new System.Threading.Thread(new System.Threading.ThreadStart(LayerThread));
            this.thread.IsBackground = true;
            this.thread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            this.thread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            this.thread.Start();
        }

        /// <summary>
        /// Each On* method raises its event only when a handler is attached. Receive events run on
        /// the thread that calls AppendBytes; send, ACK and search events run on the worker.
        /// </summary>
        protected virtual void OnPacketReceived(PacketL2 Packet)
        {
            if (PacketReceived != null)
                PacketReceived(this, Packet);
        }
        protected virtual void OnPacketSent(PacketL2 Packet)
        {
            if (PacketSent != null)
                PacketSent(this, Packet);
        }
        protected virtual void OnTelitPacketReceived(TelitPacket Packet)
        {
            if (TelitPacketReceived != null)
                TelitPacketReceived(this, Packet);
        }
        protected virtual void OnTelitPacketSent(TelitPacket Packet)
        {
            if (TelitPacketSent != null)
                TelitPacketSent(this, Packet);
        }
        protected virtual void OnInvalidByte(byte b)
        {
            if (InvalidByte != null)
                InvalidByte(this, b);
        }
        protected virtual void OnPacketIntercepted(PacketL2 Packet)
        {
            if (PacketIntercepted != null)
                PacketIntercepted(this, Packet);
        }
        /// <summary>
        /// Packs the replying node's physical address and payload into the event args; a null
        /// packet raises nothing.
        /// </summary>
        protected virtual void OnSearchResponse(PacketL2 Packet)
        {
            if (SearchResponse != null && Packet != null)
            {
                Layer2SearchResponseEventArgs e = new Layer2SearchResponseEventArgs(Packet.SourcePhysicalAddress, Packet.Data);
                e.UseTelitFormat = (this.RFiType == Layer2RFiType.Telit);
                e.TimeStamp = Packet.TimeStamp;
                SearchResponse(this, e);
            }
        }
        protected virtual void OnMissingAck(PacketL2 Packet)
        {
            if (PacketMissingAck != null)
                PacketMissingAck(this, Packet);
        }

        /// <summary>
        /// Each pass handles at most one outgoing frame or resend and one received frame, then
        /// sleeps.
        /// </summary>
        protected void LayerThread()
        {
            // Predpokladame, ze posledny paket boul davno.
            lastTelitPacketTicks = Environment.TickCount - TelitLongPreambleTimeout - 1;

            // WaitOne with a zero timeout only polls the event, so the loop runs until Close sets
            // stopThread.
            while (!this.stopThread.WaitOne(TimeSpan.Zero))
            {
                PacketL2Pair e;

                // PacketNeedAck.
                if (this.PacketNeedAck == null)
                {
                    // Reinitialize may clear the queues from another thread after a count check.
                    lock (this.SendPackets.SyncRoot)
                        e = (this.SendPackets.Count > 0) ? (PacketL2Pair)this.SendPackets.Dequeue() : null;

                    // A frame is dequeued before this check, so one taken while ChildLayer is null
                    // is discarded.
                    if (e != null && e.First != null && this.ChildLayer != null)
                    {
                        TelitPacket telitPacket=null;
                        // The timestamp records when the frame is actually handed to the child,
                        // not when it was queued.
                        e.First.TimeStamp = DateTime.Now;
                        // On Telit only frames with a Layer2 header are wrapped with an address
                        // and preamble; all others go out as raw frame bytes.
                        if (this.RFiType == Layer2RFiType.Telit && e.First.IsLayer2Header)
                        {
                            telitPacket = CreateTelitPacketForSend(e.First);
                            ChildLayer.SendBytes(telitPacket.ToBytes(), e.Second);
                        }
                        else
                            ChildLayer.SendBytes(e.First.ToBytes(), e.Second);

                        // Only settings frames wait for an ACK; every other frame counts as done
                        // once written.
                        if (e.First.IsLayer2Header && e.First.Layer2Protocol == PacketL2.Protocol2_RFi_Settings)
                        {
                            this.PacketNeedAck = e;
                            this.ackPacketTicks = Environment.TickCount;
                            this.ackPacketRetryCount = 0;
                        }
                        OnPacketSent(e.First);
                        if(telitPacket!=null)
                            OnTelitPacketSent(telitPacket);
                    }
                }
                else if (this.ackPacketTicks + Layer2.AckPacketTimeout < Environment.TickCount)
                {
                    // For example, a settings frame sent at tick 1000 is resent on the first pass
                    // after tick 9000.
                    this.ackPacketRetryCount++;
                    if (this.ackPacketRetryCount <= Layer2.MaxAckPacketRetryCount)
                    {
                        TelitPacket telitPacket = null;
                        if (this.RFiType == Layer2RFiType.Telit && this.PacketNeedAck.First.IsLayer2Header)
                        {
                            telitPacket = CreateTelitPacketForSend(this.PacketNeedAck.First);
                            this.ChildLayer.SendBytes(telitPacket.ToBytes(), this.PacketNeedAck.Second);
                        }
                        else
                            this.ChildLayer.SendBytes(this.PacketNeedAck.First.ToBytes(), this.PacketNeedAck.Second);

                        // The timer restarts, so the second attempt also gets the full timeout.
                        this.ackPacketTicks = Environment.TickCount;
                        OnPacketSent(this.PacketNeedAck.First);
                        if (telitPacket != null)
                            OnTelitPacketSent(telitPacket);
                    }
                    else
                    {
                        // Giving up clears the wait so queued frames can be sent again.
                        OnMissingAck(this.PacketNeedAck.First);
                        this.PacketNeedAck = null;
                    }
                }

                // ReceivedData.
                lock (this.ReceivedData.SyncRoot)
                    e = (this.ReceivedData.Count > 0) ? this.ReceivedData.Dequeue() as PacketL2Pair : null;

                if (e != null && e.First != null)
                {
                    // A frame with no headers passes its data straight to the parent. A frame with
                    // only a Layer3 header matches neither branch and is dropped.
                    if (!e.First.IsLayer2Header && !e.First.IsLayer3Header)
                    {
                        if (this.ParentLayer != null)
                            this.ParentLayer.AppendBytes(e.First.Data, e.Second);
                    }
                    else if (e.First.IsLayer2Header)
                    {
                        switch (e.First.Layer2Protocol)
                        {
                            // Any ACK clears the wait; the ACK is not matched against the pending
                            // frame.
                            case PacketL2.Protocol2_ACK: // RFiAck.
                                this.PacketNeedAck = null;
                                break;
                            case PacketL2.Protocol2_SEARCH_Response: // RFiSearchResponse.
                                OnSearchResponse(e.First);
                                break;
                            // The settings are passed on with the payload. Because they are marked
                            // Received, a reply sent with them has its addresses swapped in
                            // SendBytes.
                            case PacketL2.Protocol2_SSP: // RFiData.
                                if (this.ParentLayer != null)
                                    this.ParentLayer.AppendBytes(e.First.Data, e.Second);
                                break;
                            // Other Layer2 protocols, including settings frames received from the
                            // line, are ignored here.
                            default:
                                break;
                        }
                    }
                }

                // The 1 ms sleep keeps the polling loop from using a full core when both queues
                // are empty.
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Broadcast destinations become Telit address 0. Calling GetTelitPreambleType also records
        /// this frame as the last Telit send, so a resend counts as a new send.
        /// </summary>
        TelitPacket CreateTelitPacketForSend(PacketL2 packet)
        {
            TelitPacket result = new TelitPacket();
            if (packet.DestinationPhysicalAddress == PacketL2.Address_Broadcast)
                result.Address = 0;
            else
                result.Address = packet.DestinationPhysicalAddress;
            result.Packet = packet;
            result.PreambleType = this.GetTelitPreambleType(packet);
            return result;
        }

        /// <summary>
        /// For example, with the 2000 ms timeout, a frame to the same node 1500 ms after the last
        /// one gets a short preamble, and one sent 2500 ms after it gets a long one. A change of
        /// destination or no previous frame also gives a long preamble. Both branches record the
        /// frame and time.
        /// </summary>
        TelitPacketPreambleType GetTelitPreambleType(PacketL2 packet)
        {
            if (lastTelitPacketTicks + TelitLongPreambleTimeout < Environment.TickCount 
                || lastTelitPacket == null 
                || lastTelitPacket.DestinationPhysicalAddress != packet.DestinationPhysicalAddress)
            {
                this.lastTelitPacket = packet;
                this.lastTelitPacketTicks = Environment.TickCount;
                return TelitPacketPreambleType.Long;
            }
            else
            {
                this.lastTelitPacket = packet;
                this.lastTelitPacketTicks = Environment.TickCount;
                return TelitPacketPreambleType.Short;
            }
        }

        /// <summary>
        /// Join blocks until the worker finishes its current pass. Closing the BinaryReader also
        /// closes the synchronized parser stream. A second call finds both fields null and skips
        /// those steps.
        /// </summary>
        public void Close()
        {
            if (this.thread != null)
            {
                this.stopThread.Set();              
                this.thread.Join();
                this.thread = null;
            }
            if (parserReader != null)
            {
                parserReader.Close();
                parserReader = null;
            }
            PacketReceived = null;
            PacketSent = null;
            InvalidByte = null;
        }

        /// <summary>
        /// Builds a settings frame (protocol 6) from the current properties and queues it. It does
        /// nothing unless the type is Evrivik. Channel and PowerLevel keep only their low 8 bits,
        /// so 300 becomes 44.
        /// </summary>
        protected void DoRFiSettings()
        {
            if (this.RFiType == Layer2RFiType.Evrivik)
            { // connection initialization
                PacketSettings settings = new PacketSettings();
                settings.Layer2Protocol = PacketL2.Protocol2_RFi_Settings; // RFiSettings.
                settings.SourcePhysicalAddress = this.SourcePhysicalAddress;
                settings.SourceLogicalAddress = this.SourceLogicalAddress;
                settings.RFiSettings.Channel = (byte)(this.Channel & 0xff);
                settings.RFiSettings.PowerAmplifierOn = this.PowerAmplifierOn;
                settings.RFiSettings.PowerLevel = (byte)(this.PowerLevel & 0xff);
                settings.RFiSettings.Speed = this.Speed;
                settings.RFiSettings.PromiscuousMode = this.PromiscuousMode;
                // The null data is replaced in SendBytes by the bytes from
                // settings.GetRFiSettings.
                SendBytes(null, settings);
            }
        }
        /// <summary>
        /// For Evrivik, only Channel and Speed are taken from the argument; PowerLevel,
        /// PowerAmplifierOn and PromiscuousMode keep their current property values. For None it
        /// does nothing.
        /// </summary>
        public void DoRFiSettings(RFiCommSettings rfiSettings)
        {
          switch (RFiType)
          {
            case Layer2RFiType.None:
              break;
            case Layer2RFiType.Evrivik:
              Channel = rfiSettings.Channel;
              Speed = rfiSettings.Speed;
              DoRFiSettings();
              break;
            default:
              // Telit and every other type besides None and Evrivik throw.
              throw new NotImplementedException("Telit DoRFiSettings not implemented");
          }
        }

        /// <summary>
        /// Both radio branches queue the same broadcast request. Replies come back as
        /// search-response frames and raise SearchResponse from the worker thread. On Telit, the
        /// broadcast address is sent as address 0.
        /// </summary>
        public void DoSearchRequest()
        {
            switch (this.RFiType)
            {
                case Layer2RFiType.None:
                    break;
                case Layer2RFiType.Evrivik:
                    {
                        PacketSettings settings = new PacketSettings();
                        settings.SourcePhysicalAddress = this.SourcePhysicalAddress;
                        settings.DestinationPhysicalAddress = PacketL2.Address_Broadcast;
                        settings.Layer2Protocol = PacketL2.Protocol2_SEARCH_Request; // RFiSearchRequest.
                        SendBytes(null, settings);
                    }
                    break;
                case Layer2RFiType.Telit:
                    {
                        PacketSettings settings = new PacketSettings();
                        settings.SourcePhysicalAddress = this.SourcePhysicalAddress;
                        settings.DestinationPhysicalAddress = PacketL2.Address_Broadcast;
                        settings.Layer2Protocol = PacketL2.Protocol2_SEARCH_Request; // RFiSearchRequest.
                        SendBytes(null, settings);
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Uses the same search-request protocol as DoSearchRequest but sends to one address, so
        /// only that node should answer, through SearchResponse.
        /// </summary>
        public void DoPingRequest(uint destinationPhysicalAddress)
        {
            switch (this.RFiType)
            {
                case Layer2RFiType.None:
                    break;
                case Layer2RFiType.Evrivik:
                    {
                        PacketSettings settings = new PacketSettings();
                        settings.SourcePhysicalAddress = this.SourcePhysicalAddress;
                        settings.DestinationPhysicalAddress = destinationPhysicalAddress;
                        settings.Layer2Protocol = PacketL2.Protocol2_SEARCH_Request; // RFiSearchRequest.
                        SendBytes(null, settings);
                    }
                    break;
                case Layer2RFiType.Telit:
                    {
                        PacketSettings settings = new PacketSettings();
                        settings.SourcePhysicalAddress = this.SourcePhysicalAddress;
                        settings.DestinationPhysicalAddress = destinationPhysicalAddress;
                        settings.Layer2Protocol =PacketL2.Protocol2_SEARCH_Request;// RFiSearchRequest.
                        SendBytes(null, settings);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The worker reads both layer properties on every pass, so changing them takes effect on
        /// the next frame.
        /// </summary>
        public ILayer ParentLayer
        {
            get { return this.parentLayer; }
            set { this.parentLayer = value; }
        }
        public ILayer ChildLayer
        {
            get { return this.childLayer; }
            set { this.childLayer = value; }
        }
        /// <summary>
        /// Largest payload per frame. For length size 1 with a known radio type: 252 - 5 - 4 - 2 =
        /// 241. With None: 250. For length size 2: 65520 or 65529.
        /// </summary>
        public int MaxDataSegmentLength
        {
            get
            {
                switch(MaxLengthSize)
                {
                case 1:
                    return 252 // Maximum Length
                        - (RFiType != Layer2RFiType.None ? 5 : 0) // + Layer2Address
                        - (RFiType != Layer2RFiType.None ? 4 : 0) // + Layer2Header
                        - 2; // Debug2
                case 2:
                    return 65531 // Maximum Length
                        - (RFiType != Layer2RFiType.None ? 5 : 0) // + Layer2Address
                        - (RFiType != Layer2RFiType.None ? 4 : 0) // + Layer2Header
                        - 2; // Debug2
                // Any MaxLengthSize other than 1 or 2 throws ConnectionException.
                default:
                    throw new ConnectionException("Invalid Layer2.MaxLengthSize");
                }
            }
        }

        /// <summary>
        /// Serializes the packet and feeds it to the parser as if it had been received from the
        /// child.
        /// </summary>
        public void AppendPacket(IPacket packet, PacketSettings settings)
        {
            if (packet != null)
                this.AppendBytes(packet.ToBytes(), settings);
        }
        public void AppendBytes(byte[] data, PacketSettings settings)
        {
            if (data == null)
                return;
            AppendBytes(data, 0, data != null ? data.Length : 0, settings);
        }

        /// <summary>
        /// Serializes AppendBytes calls and the buffer reset in Reinitialize, so parser state is
        /// only changed under this lock.
        /// </summary>
        private object _syncAppend = new object();
        /// <summary>
        /// Incoming byte parser. A Evrivik frame is 0xA5, CTR, LEN (1 or 2 bytes), then LEN + 2
        /// bytes. With Telit, each frame is preceded by a 2-byte address and '=', and may be
        /// followed by one RSSI byte.
        /// </summary>
        public void AppendBytes(byte[] data, int offset, int count, PacketSettings settings)
        {
            if (data == null)
                return;

            // Clamps the count to the bytes available, for example length 10, offset 4 and count
            // 100 give 6.
            count = Math.Min(data.Length - offset, count);

            lock (_syncAppend)
            {
                // This check runs once per call, not per byte. It stops a frame cut off mid-way
                // from absorbing the next frame's bytes.
                if (this.syncByteTicks + 5000 < Environment.TickCount)
                { // 5 sekund.
                    parserStream.SetLength(0);
                    parserStream.Position = 0;
                    parserCTRexpected = false;
                    parserLENexpected = false;
                    parserExpectedLength = -1;
                    parserTelitPacket = null;
                    // On Telit the parser goes back to reading the two-byte address prefix.
                    parserTelitAddressExpected = RFiType == Layer2RFiType.Telit;
                    parserTelitRSSIExpected = false;
                    parserTelitAddress = 0;
                    parserTelitAddressLength = 0;
                }

                for (int p = offset; p < offset + count; p++)
                {
                    byte c = data[p];

                    if (parserTelitAddressExpected)
                    {
                        // For example, prefix bytes 0x01 and 0x2C give address 0x012C.
                        if (parserTelitAddressLength < 2)
                        {
                            parserTelitAddress = (parserTelitAddress << 8) | c;
                            parserTelitAddressLength++;
                        }
                        else if (c == '=')
                        {
                            // A '=' after two address bytes opens a new Telit packet; the next
                            // byte must be the sync byte.
                            parserTelitPacket = new TelitPacket();
                            parserTelitPacket.Address =(uint)(parserTelitAddress & 0xFFFF);
                            parserTelitAddressExpected = false;
                            parserTelitAddressLength = 0;
                            parserTelitAddress = 0;
                            parserTelitRSSIExpected = false;
                        }
                        else
                        {
                            // If the third byte is not '=', all three bytes are reported as
                            // invalid and the parser stays in address mode, reading the next two
                            // bytes as a fresh address.
                            this.OnInvalidByte((byte)((parserTelitAddress & 0xFF00) >> 8));
                            this.OnInvalidByte((byte)(parserTelitAddress & 0xFF));
                            this.OnInvalidByte(c);
                            parserTelitAddressLength = 0;
                            parserTelitAddress = 0;
                            parserTelitRSSIExpected = false;
                        }
                    }
                    else if (c == PacketL2.Sync && parserStream.Length == 0)
                    {
                        // A sync byte only opens a frame when the buffer is empty; inside a frame
                        // the same value is stored as ordinary data.
                        parserStream.Position = 0;
                        parserStream.WriteByte(c);
                        this.parserCTRexpected = true;
                        this.syncByteTicks = Environment.TickCount;
                    }
                    else if (parserCTRexpected)
                    {
                        // The CTR byte is stored so that PacketL2.Parse sees the whole frame from
                        // the sync byte on.
                        parserStream.WriteByte(c);
                        this.parserCTR = c;
                        // A CTR without the length-present flag drops the frame silently; the sync
                        // and CTR bytes are not reported as invalid.
                        if ((this.parserCTR & PacketL2.CTR_LenPresent) != PacketL2.CTR_LenPresent)
                        { // Wrong CTR.
                            parserStream.SetLength(0);
                            parserStream.Position = 0;
                            this.parserCTRexpected = false;
                        }
                        else
                        {
                            // The length size comes from the received CTR flag, not from
                            // MaxLengthSize.
                            if ((this.parserCTR & PacketL2.CTR_Len2B) == PacketL2.CTR_Len2B)
                                this.parserLenSize = 2;
                            else
                                this.parserLenSize = 1;
                            this.parserCTRexpected = false;
                            this.parserLENexpected = true;
                            this.parserExpectedLength = -1;
                        }
                    }
                    else if (parserLENexpected)
                    {
                        parserStream.WriteByte(c);
                        // Length bytes are read low byte first. For example, 0x10 then 0x01 give
                        // 272, and with the two extra bytes 274 more bytes are read. A 1-byte
                        // length of 0x20 gives 34.
                        if (parserExpectedLength < 0)
                            this.parserExpectedLength = c;
                        else
                            this.parserExpectedLength = (c * 256) + this.parserExpectedLength;

                        this.parserLenSize--;
                        if (this.parserLenSize == 0)
                        {
                            this.parserLENexpected = false;
                            this.parserExpectedLength += 2; // Adresaciou.
                        }
                    }
                    else if (parserExpectedLength > 0)
                    { // A 1. bajt adresacia.
                        parserStream.WriteByte(c);
                        this.parserExpectedLength--;

                        // The buffer is rewound so Parse reads the frame from the sync byte.
                        if (parserExpectedLength == 0)
                        {
                            // This is decided before the CRC check, so with RSSI on, every result
                            // is held until the RSSI byte arrives.
                            this.parserTelitRSSIExpected = RFiType == Layer2RFiType.Telit && (this.TelitFlags & 0x80) == 0x80; // RSSI ON.

                            parserStream.Position = 0;
                            // If Parse returns null nothing is raised, but the buffer is still
                            // reset below.
                            PacketL2 packet = PacketL2.Parse(parserReader);
                            if (packet != null)
                            {
                                // The packet is attached before the CRC check so the RSSI branch
                                // can find it later.
                                if (parserTelitPacket != null)
                                    parserTelitPacket.Packet = packet;

                                if (packet.ComputedCRC16 == packet.ReceivedCRC16)
                                {
                                    bool intercepted = false;
                                    PacketSettings es;
                                    // A frame with neither header keeps null settings and is never
                                    // intercepted.
                                    if (packet.IsLayer2Header || packet.IsLayer3Header)
                                    {
                                        es = new PacketSettings();
                                        es.Received = true;
                                        if (packet.IsLayer2Header)
                                        {
                                            es.DestinationPhysicalAddress = packet.DestinationPhysicalAddress;
                                            es.SourcePhysicalAddress = packet.SourcePhysicalAddress;
                                            es.Layer2Protocol = packet.Layer2Protocol;
                                            // A packet is intercepted when it is not addressed to
                                            // this node's physical or logical address, and always
                                            // when the radio type is None.
                                            intercepted |= RFiType == Layer2RFiType.None || es.DestinationPhysicalAddress != this.SourcePhysicalAddress;
                                        }
                                        if (packet.IsLayer3Header)
                                        {
                                            es.DestinationLogicalAddress = packet.DestinationLogicalAddress;
                                            es.SourceLogicalAddress = packet.SourceLogicalAddress;
                                            es.Layer3Protocol = packet.Layer3Protocol;
                                            // Either header alone is enough to mark a frame as
                                            // intercepted.
                                            intercepted |= RFiType == Layer2RFiType.None || es.DestinationLogicalAddress != this.SourceLogicalAddress;
                                        }
                                    }
                                    else
                                        es = null;

                                    if (!intercepted)
                                    {
                                        // Without RSSI the frame is raised and queued at once;
                                        // otherwise its settings are kept for the RSSI branch.
                                        if (!parserTelitRSSIExpected)
                                        {
                                            if (parserTelitPacket != null)
                                                OnTelitPacketReceived(parserTelitPacket);

                                            OnPacketReceived(packet);

                                            ReceivedData.Enqueue(new PacketL2Pair(packet, es));
                                        }
                                        else
                                            parserTelitSettings = es;
                                    }
                                    else
                                    {
                                        // Intercepted frames raise only PacketIntercepted and
                                        // never reach ReceivedData or the parent layer.
                                        OnPacketIntercepted(packet);
                                        // Nothing is delivered when its RSSI byte comes.
                                        if (parserTelitPacket != null)
                                            parserTelitPacket.Packet = null;
                                    }
                                }
                                else if (!this.parserTelitRSSIExpected)
                                {
                                    // A frame with a bad CRC still raises the receive events but
                                    // is not queued.
                                    if (parserTelitPacket != null)
                                        OnTelitPacketReceived(parserTelitPacket);
                                    OnPacketReceived(packet);
                                }
                            }
                            // Resetting the buffer makes the next byte be looked at as a possible
                            // sync byte.
                            parserStream.SetLength(0);
                            parserStream.Position = 0;
                            this.parserTelitAddress = 0;
                            this.parserTelitAddressLength = 0;

                            // While an RSSI byte is pending, the Telit packet is kept and address
                            // mode stays off, so the next byte reaches the RSSI branch.
                            if (!parserTelitRSSIExpected)
                            {
                                parserTelitPacket = null;
                                this.parserTelitAddressExpected = RFiType == Layer2RFiType.Telit;
                            }
                        }
                    }
                    else if (parserTelitRSSIExpected)
                    {
                        // The RSSI byte is read as a signed value.
                        this.parserTelitPacket.RSSI = (sbyte)c;

                        // A frame that did not parse, or was intercepted, has no packet here.
                        if (parserTelitPacket.Packet != null)
                        {
                            // NOTE: Nastavime pre ucely fwLaunching.DeviceSearchListForm.
                            if (parserTelitPacket.Packet.IsLayer2Header && parserTelitPacket.Packet.Layer2Protocol == PacketL2.Protocol2_SEARCH_Response && parserTelitPacket.Packet.DataLength >= 5)
                                parserTelitPacket.Packet.Data[4] = c;

                            // For a search response with at least 5 data bytes, the RSSI byte has
                            // already been written into data byte 4, so SearchResponse handlers
                            // see it in the payload. The Telit event is raised before the frame
                            // event.
                            OnTelitPacketReceived(parserTelitPacket);
                            OnPacketReceived(parserTelitPacket.Packet);
                            // Queued with the settings built from the frame's headers.
                            if (parserTelitPacket.Packet.ComputedCRC16 == parserTelitPacket.Packet.ReceivedCRC16)
                            {
                                ReceivedData.Enqueue(new PacketL2Pair(parserTelitPacket.Packet, parserTelitSettings));
                            }
                        }

                        // After the RSSI byte the parser expects the next address prefix, whether
                        // or not a packet was delivered.
                        this.parserTelitPacket = null;
                        this.parserTelitAddressExpected = RFiType == Layer2RFiType.Telit;
                    }
                    else
                        this.OnInvalidByte(c);
                }
            }
        }

        /// <summary>
        /// Terminal mode drops every send. A PacketL2 is queued unchanged, skipping the header
        /// building in SendBytes; any other packet is serialized and framed there.
        /// </summary>
        public void SendPacket(IPacket packet, PacketSettings settings)
        {
            if (this.IsTerminal)
                return;

            if (packet is PacketL2)
            {
                this.SendPackets.Enqueue(new PacketL2Pair(packet as PacketL2, settings));
            }
            else if (packet != null)
                SendBytes(packet.ToBytes(), settings);
        }
        /// <summary>
        /// If both arguments are null nothing is queued. Settings-only calls, such as search and
        /// settings requests, go through with no data.
        /// </summary>
        public void SendBytes(byte[] data, PacketSettings settings)
        {
            if (this.IsTerminal)
                return;

            if (data != null || settings != null)
                SendBytes(data, 0, data != null ? data.Length : 0, settings);
        }
        public void SendBytes(byte[] data, int offset, int count, PacketSettings settings)
        {
            if (this.IsTerminal)
                return;

            PacketL2 packet = new PacketL2();

            // Preamble and length settings are copied now, so later property changes do not affect
            // frames already queued.
            packet.UsePreamble = this.UsePreamble;
            packet.PreambleLength = this.PreambleLength;
            packet.PreambleByte = this.PreambleByte;
            packet.LengthSize = this.MaxLengthSize;

            if (settings != null)
            {
                // The protocol in the settings chooses the header layout; any protocol not listed
                // throws ArgumentException before anything is queued.
                switch (settings.Layer2Protocol)
                {
                    case PacketL2.Protocol2_SEARCH_Request: // RFiSearchRequest.
                        packet.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
                        packet.DestinationPhysicalAddress = settings.DestinationPhysicalAddress;
                        packet.SourcePhysicalAddress = settings.SourcePhysicalAddress;
                        packet.Layer2Protocol = settings.Layer2Protocol;
                        packet.Layer3HeaderType = PacketL2.CTR_L3_None;
                        break;
                    // A settings frame has zeroed addresses, and its payload always comes from
                    // GetRFiSettings, so any data passed in is ignored.
                    case PacketL2.Protocol2_RFi_Settings: // RFiSettings.
                        packet.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
                        packet.DestinationPhysicalAddress = 0x0000;
                        packet.SourcePhysicalAddress = 0x0000;
                        packet.Layer2Protocol = settings.Layer2Protocol;
                        packet.Layer3HeaderType = PacketL2.CTR_L3_None;
                        data = settings.GetRFiSettings();
                        offset = 0;
                        count = data.Length;
                        break;
                    case PacketL2.Protocol2_SSP: // RFiData.
                        packet.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
                        packet.DestinationPhysicalAddress = settings.DestinationPhysicalAddress;
                        packet.SourcePhysicalAddress = settings.SourcePhysicalAddress;
                        packet.Layer2Protocol = settings.Layer2Protocol;
                        packet.Layer3HeaderType = PacketL2.CTR_L3_LongSSP;
                        packet.DestinationLogicalAddress = settings.DestinationLogicalAddress;
                        packet.SourceLogicalAddress = settings.SourceLogicalAddress;
                        break;
                    default:
                        throw new System.ArgumentException("settings in Layer2.SendBytes");
                }
                // Settings marked Received carry the incoming frame's addresses as they arrived;
                // swapping them addresses the reply back to the sender.
                if (settings.Received)
                    packet.SwapAddresses();
            }
            else
            { // Neodosielame tie iste flagy ako mame aktualne nastavene, pretoze sme
                // mohli prijat packet s flagmi ine ako ktore sme nastavili.
                if (this.RFiType != Layer2RFiType.None)
                {
                    // Without settings the header is built from the instance's address properties.
                    // With RFiType None no header is set and only the payload is framed.
                    packet.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
                    packet.DestinationPhysicalAddress = this.DestinationPhysicalAddress;
                    packet.SourcePhysicalAddress = this.SourcePhysicalAddress;
                    packet.Layer2Protocol = PacketL2.Protocol2_SSP; // RFiData.

                    packet.Layer3HeaderType = PacketL2.CTR_L3_LongSSP; // IP + SourceLogicalAddress + DestinationLogicalAddress
                    packet.DestinationLogicalAddress = this.DestinationLogicalAddress;
                    packet.SourceLogicalAddress = this.SourceLogicalAddress;
                }
            }

            if (data != null)
            {
                // For example, length 5, offset 2 and count 10 copy 3 bytes; a count of 0 or less
                // leaves Data null.
                count = Math.Min(data.Length - offset, count);

                if (count > 0)
                {
                    // The bytes are copied, so the caller may reuse its buffer once this returns.
                    byte[] b = new byte[count];
                    Array.Copy(data, offset, b, 0, count);
                    packet.Data = b;
                }
                else
                    packet.Data = null;
            }
            else
                packet.Data = null;

            // The frame is only queued here; the worker writes it to the child later.
            SendPackets.Enqueue(new PacketL2Pair(packet, settings));
        }

        /// <summary>
        /// The parser buffer is cleared under _syncAppend so it cannot change in the middle of an
        /// AppendBytes call. Both queues are then emptied, a new settings frame is queued for
        /// Evrivik, and the value and settings are passed to the child layer unchanged.
        /// </summary>
        public void Reinitialize(bool value, PacketSettings settings)
        {
            if (System.Threading.Monitor.TryEnter(this.reinitLock))
            {
                try
                {
                    lock (this._syncAppend)
                    {
                        this.parserStream.SetLength(0);
                        this.parserStream.Position = 0;
                    }
                    this.ReceivedData.Clear();
                    this.SendPackets.Clear();
                    DoRFiSettings();
                    if (ChildLayer != null)
                        ChildLayer.Reinitialize(value, settings);
                }
                finally
                { System.Threading.Monitor.Exit(this.reinitLock); }
            }
        }

        /// <summary>
        /// Disposing is the same as calling Close.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
