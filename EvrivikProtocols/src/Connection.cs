/*
 * Runs one link to a device or a TCP server on a background thread and sits at the top of a layer
 * stack made of a Layer2 and a Layer4 built once in the constructor. Connect picks a physical
 * device from the settings type, configures both layers and starts either Communicate, which
 * serves a device, or Listen, which accepts TCP clients as child Connection objects. Device bytes
 * go through DataReceived into layer2, or into an attached XModem. Layer-7 bytes given to
 * AppendBytes are cut into frames, parsed and queued in ReceivedPackets. The worker loop drains
 * that queue, advances the head of the Actions list through ProcessAction, applies
 * acknowledgements counted by Layer4IdAck and writes bytes queued by SendBytes, while the Create
 * and Set factory methods build the multi-step actions that AddAction queues.
 */
using Evrivik.Classes;
using Evrivik.Devices;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Threading;

namespace Evrivik.Protocols
{
    /// <summary>
    /// Acts as the top ILayer: ParentLayer always returns null and ChildLayer always returns
    /// layer4, so every packet sent from here goes down through layer4 and then layer2 to the
    /// device.
    /// </summary>
    public class Connection : ILayer, IDisposable
    {
        /// <summary>
        /// Gets the connection GUID. This is same as the GUID of <see cref="Evrivik.Classes.SSPCommSettings"/> object. 
        /// </summary>
        public Guid Guid { get { return guid; } }

        /// <summary>
        /// Gets the settings object of this connection used in <see cref="Connect"/> method.
        /// </summary>
        public SSPCommSettings InitializationSettings { get; private set; }

        /// <summary>
        /// Gets the modification stamp of the settings object of this connection used in <see cref="Connect"/> method.
        /// </summary>
        public Guid InitializationSettingsModificationStamp { get; private set; }

        /// <summary>
        /// Gets the connection state.
        /// </summary>
        public ConnectionState State { get { return state; } }

        /// <summary>
        /// Gets the connection type.
        /// </summary>
        public ConnectionType Type { get { return type; } }

        /// <summary>
        /// Gets or sets the connection name.
        /// </summary>
        public string Text
        {
            get
            {
                return text;
            }
            // Stores Text, with null turned into an empty string, and rebuilds SafeText from it.
            // Accents are removed first, falling back to the raw text if Utils.RemoveAccents
            // throws, and then each character outside A–Z, a–z and 0–9 is replaced with an
            // underscore, one output character per input character. For example "COM3 (left)"
            // becomes "COM3__left_".
            internal set
            {
                text = value ?? string.Empty;
                // A failure in RemoveAccents must not break the setter; on any exception the
                // unmodified text is filtered below instead.
                try
                {
                    safeText = Utils.RemoveAccents(text);
                }
                catch
                {
                    safeText = text;
                }
                StringBuilder sb = new StringBuilder();
                foreach (char c in safeText)
                {
                    // Only ASCII letters and digits survive; spaces, punctuation and any accented
                    // letter that RemoveAccents left in place all become '_'.
                    if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        sb.Append('_');
                    }
                }
                safeText = sb.ToString();
            }
        }

        /// <summary>
        /// Gets accent-less <see cref="Text"/>.
        /// </summary>
        public string SafeText { get { return safeText; } }

        /// <summary>
        /// Gets additional information about connected physical device or null if not available. At the moment, information is available only when connecting to RFi Telit modem. 
        /// </summary>
        public string PhysicalDeviceInformation { get; private set; }

        /// <summary>
        /// Gets an information about physical device initialization or null if not available. At the moment, information is available only when connecting to RFi Telit modem. 
        /// </summary>
        public string PhysicalDeviceInitializationProgressHistory { get; private set; }

        /// <summary>
        /// Indicates whether allow D2XX working mode.
        /// </summary>
        public bool UseD2XX
        {
            get
            {
                return useD2XX;
            }
            // Read only by Connect when it chooses the serial device, so a change affects the next
            // Connect and not a connection that is already running.
            set
            {
                useD2XX = value;
            }
        }

        /// <summary>
        /// Get or set whether begin one immediate initialization after successfull <see cref="Connect"/>. Default value is true.
        /// </summary>
        public bool Layer4ImmediateReinit
        {
            get
            {
                return layer4ImmediateReinit;
            }
            // Read in OnStateChanged each time the state becomes Connected; when false, no
            // layer4.Reinitialize call is made at that point and initialization is left to other
            // callers such as Reinitialize.
            set
            {
                layer4ImmediateReinit = value;
            }
        }

        /// <summary>
        /// Gets access right after authorization request or ACC_NONE value (0) when not authorized.
        /// </summary>
        public AccessRight AccessRight { get { return layer4.AccessRight; } }

        /// <summary>
        /// Gets user name after authorization request or null when not authorized.
        /// </summary>
        public string UserName { get { return layer4.UserName; } }

        /// <summary>
        /// Gets a value that indicates connection layer 4 authorization is success.
        /// </summary>
        public bool IsAuthenticated { get { return layer4.IsAuthenticated && !layer4.AccessRight.Equals(AccessRight.ACC_NONE); } }

        /// <summary>
        /// Gets a value that indicates whether skip layer 4 authorization.
        /// </summary>
        public bool SkipAuthentication { get { return layer4.SkipAuthentication; } }

        /// <summary>
        /// Gest a value that indicates whether this connection is RFi modem.
        /// </summary>
        public bool IsRFi { get { return layer2 != null && layer2.RFiType != Layer2RFiType.None; } }

        /// <summary>
        /// The four address properties forward to layer2; with no layer2 they read as 0 and ignore
        /// writes. InitializeLayers loads them only for the Evrivik and Telit RFi types, and
        /// SetRFiSettings writes the destination pair.
        /// </summary>
        public uint DestinationPhysicalAddress { get { return (layer2 != null) ? layer2.DestinationPhysicalAddress : 0; } set { if (layer2 != null){ layer2.DestinationPhysicalAddress = value; } } }

        public uint SourcePhysicalAddress { get { return (layer2 != null) ? layer2.SourcePhysicalAddress : 0; } set { if (layer2 != null) { layer2.SourcePhysicalAddress = value; } } }

        public uint DestinationLogicalAddress { get { return (layer2 != null) ? layer2.DestinationLogicalAddress : 0; } set { if (layer2 != null) { layer2.DestinationLogicalAddress = value; } } }

        public uint SourceLogicalAddress { get { return (layer2 != null) ? layer2.SourceLogicalAddress : 0; } set { if (layer2 != null) { layer2.SourceLogicalAddress = value; } } }

        /// <summary>
        /// Gets size of IOA data point area.
        /// </summary>
        public int IOASize
        {
            get
            {
                return ioaSize;
            }
            // Clamps to 1..4: 0 or a negative value becomes 1, 7 becomes 4 and 3 stays 3. The
            // value is passed to PacketL7.Parse and to every PacketL7 constructor in this class,
            // so it fixes the IOA width both ways.
            protected set
            {
                ioaSize = Math.Max(Math.Min(value, 4), 1);
            }
        }

        /// <summary>
        /// Set or rises <see cref="StateChanged"/>.
        /// </summary>
        protected ConnectionState InnerState
        {
            get
            {
                return State;
            }
            // Compares and stores under _syncRoot but calls OnStateChanged only after releasing
            // the lock, and only when the value actually changed; assigning the current state
            // again raises nothing, and StateChanged handlers never run inside _syncRoot.
            set
            {
                bool raise = false;
                lock (_syncRoot)
                {
                    if (state != value)
                    {
                        state = value;
                        raise = true;
                    }
                }
                if (raise)
                {
                    OnStateChanged();
                }

            }
        }

        /// <summary>
        /// Copied from the settings in InitializeLayers; no member of this class reads it.
        /// </summary>
        public bool UseExtendedIOA { get; private set; }

        /// <summary>
        /// Set only by Connect, to true, when an RFiTelitDevice is created; no code in this class
        /// sets it back to false.
        /// </summary>
        public bool SupportsDeviceOperationsNotificaton { get; private set; }

        /// <summary>
        /// Rebuilt by InitializeDeviceActions on each Connect: one Execute-mode DeviceAction per
        /// entry of settings.Actions, or null when the settings list none or ask for standard
        /// actions.
        /// </summary>
        public List<DeviceAction> DeviceActions { get; private set;}

        /// <summary>
        /// Stored for callers; this class does not read it.
        /// </summary>
        public bool ShowInitializationProgress { get; set; }

        /// <summary>
        /// Occurs when any error occured with opening or during communication.
        /// </summary>
        public event ConnectionErrorEventHandler Error;

        /// <summary>
        /// Occurs when connection state changes.
        /// </summary>
        public event ConnectionStateChangedEventHandler StateChanged;

        /// <summary>
        /// The Telit packet events are re-raised from layer2 with the sender layer2 supplied, not
        /// with this connection as sender.
        /// </summary>
        public event TelitPacketEventHandler TelitPacketReceived;

        public event TelitPacketEventHandler TelitPacketSent;

        /// <summary>
        /// The PacketL2 events are forwarded the same way and keep the sender that layer2 passed.
        /// </summary>
        public event PacketL2EventHandler PacketL2Received;

        public event PacketL2EventHandler PacketL2Sent;

        public event PacketL2EventHandler PacketL2Intercepted;

        /// <summary>
        /// The PacketL4 events keep the sender that layer4 passed.
        /// </summary>
        public event PacketL4EventHandler PacketL4Received;

        public event PacketL4EventHandler PacketL4Sent;

        /// <summary>
        /// PacketL7Received and PacketL7Sent are fed by this object's own PacketReceived and
        /// PacketSent through handlers hooked in the constructor, so their sender is this
        /// connection.
        /// </summary>
        public event PacketL7EventHandler PacketL7Received;

        public event PacketL7EventHandler PacketL7Sent;

        /// <summary>
        /// Raised from the worker loop when a received packet with an ordinary COT is rejected by
        /// the head action's ProcessPacket; with an empty queue the packet is dropped without this
        /// event.
        /// </summary>
        public event PacketL7EventHandler PacketL7Unprocessed;

        /// <summary>
        /// Raised from the worker loop for each received packet whose COT is 3.
        /// </summary>
        public event PacketL7EventHandler PacketL7Spontaneous;

        /// <summary>
        /// Occurs when settings for connection layer 4 authorization are needed.
        /// </summary>
        public event ConnectionCredentialsEventHandler CredentialsNeeded;

        /// <summary>
        /// Occurs when connection layer 4 authorization is completed.
        /// </summary>
        public event ConnectionCredentialsEventHandler UserAuthenticated;

        /// <summary>
        /// Occurs when user access has been changed.
        /// </summary>
        public event EventHandler AccessRightChanged;

        /// <summary>
        /// Raised by Listen on its own thread with a fresh Connection that has not been connected
        /// yet, together with the client settings built around the accepted socket.
        /// </summary>
        public event IncomingConnectionEventHandler IncomingConnection;

        /// <summary>
        /// Raised by Listen once per accepted socket with Accepted, Rejected, Rejected_MaxClients
        /// or Rejected_IPAddress, and again with Disconnected whenever an accepted child connection
        /// reaches the Disconnected state.
        /// </summary>
        public event IncomingConnectionStateChangedEventHandler IncomingConnectionStateChanged;

        public event ConnectionInformationEventHandler InformationEvent;

        /// <summary>
        /// Occurs when an action has completed its execution.
        /// </summary>
        public event ActionCompletedEventHandler ActionCompleted;

        /// <summary>
        /// Re-raised from layer2's SearchResponse with this connection as sender; StartRFiSearch
        /// asks layer2 for the search.
        /// </summary>
        public event Layer2SearchResponseEventHandler RFiSearchResponse;

        /// <summary>
        /// Raised on the worker thread for a received GetData command with COT 54. Leaving Cancel
        /// false makes the connection answer with an activation ACK followed by one value packet
        /// per requested IOA; with no subscriber the request is refused with an activation error
        /// packet.
        /// </summary>
        public event ConnectionPacketEventHandler PacketGetData;

        /// <summary>
        /// Raised once per IOA of an accepted GetData request with a prepared value packet; the
        /// handler may fill or replace argument.Packet, or set Cancel to send nothing for that IOA.
        /// With no subscriber every IOA is skipped.
        /// </summary>
        public event ConnectionPacketEventHandler ActualDataNeeded;

        /// <summary>
        /// Raised from AppendBytes for each frame that parses, before it is queued for the worker
        /// loop and on the thread that called AppendBytes.
        /// </summary>
        public event PacketEventHandler PacketReceived;

        /// <summary>
        /// Raised after a layer-7 packet has been handed to ChildLayer for sending.
        /// </summary>
        public event PacketEventHandler PacketSent;

        /// <summary>
        /// Delivers bytes that layer2 reported as invalid, in chunks that end at a carriage return,
        /// at the buffer limit or after an idle gap of MaxInvalidByteTimeout.
        /// </summary>
        public event InvalidBytesEventHandler InvalidBytes;

        public event FileReceivedEventHandler FileReceived;

        /// <summary>
        /// Re-raised from the OperationOccured event of the RFiTelitDevice that Connect creates.
        /// </summary>
        public event DeviceOperationEventHandler DeviceOperation;

        /// <summary>
        /// Replaced by settings.Guid on each Connect; until then it is a fresh random value.
        /// </summary>
        private Guid guid = Guid.NewGuid();
        /// <summary>
        /// Guards state and the Connect-time assignments of guid, Text, type and the worker thread.
        /// </summary>
        private object _syncRoot = new object();

        /// <summary>
        /// Default true, so a new connection reinitializes layer4 as soon as it becomes Connected.
        /// </summary>
        private bool layer4ImmediateReinit = true;
        /// <summary>
        /// Set by Connect and Disconnect to end the worker loop; Connect joins the old thread
        /// before resetting it for the next worker.
        /// </summary>
        private ManualResetEvent stopThread = new ManualResetEvent(false);
        /// <summary>
        /// Held while Layer4Reinitialized clears the frame parser and the acknowledgement counters.
        /// </summary>
        private object reinitLock = new object();
        /// <summary>
        /// Set by Layer2InvalidByte when the invalid-byte buffer reaches its limit, telling the
        /// worker loop to flush it on its next pass.
        /// </summary>
        private ManualResetEvent invalidBytesEvent = new ManualResetEvent(false);
        /// <summary>
        /// Collects invalid bytes and is also used as their lock; its initial capacity equals
        /// MaxInvalidBytesLength.
        /// </summary>
        private MemoryStream invalidBytes = new MemoryStream(MaxInvalidBytesLength);
        private const int MaxInvalidBytesLength = 32767;
        /// <summary>
        /// Milliseconds without a new invalid byte after which the worker loop flushes whatever is
        /// buffered.
        /// </summary>
        private const int MaxInvalidByteTimeout = 350;

        private ConnectionState state;
        private ConnectionType type;
        private string text;
        private string safeText;
        private bool useD2XX;
        private Thread thread;
        /// <summary>
        /// Previous invalid byte, used to drop the LF of a CR LF pair.
        /// </summary>
        private byte lastInvalidByte;
        /// <summary>
        /// Environment.TickCount of the last invalid byte; the worker loop compares it with
        /// MaxInvalidByteTimeout.
        /// </summary>
        private int lastInvalidByteTick;

        private Layer2 layer2;
        private Layer4 layer4;
        /// <summary>
        /// Upper bound for a layer-7 data segment, used to size upload chunks; volatile so that
        /// every thread reads the latest write.
        /// </summary>
        private volatile uint maxDataSegmentLength = 200;
        /// <summary>
        /// Width of the IOA field in bytes, kept within 1..4 by the IOASize setter.
        /// </summary>
        private volatile int ioaSize = 2;

        private object _syncActions = new object();
        /// <summary>
        /// FIFO of queued actions. Only the first entry is ever processed, and it leaves the list
        /// through InnerActionCompleted, Reinitialize or a clear in OnStateChanged.
        /// </summary>
        private LinkedList<Action> Actions = new LinkedList<Action>();
        /// <summary>
        /// Acknowledgements counted by Layer4IdAck and not yet applied by the worker loop.
        /// </summary>
        private int ackCount = 0;
        /// <summary>
        /// Acknowledgements still owed to packets of actions that were already removed; the worker
        /// loop absorbs this many before crediting the current head action.
        /// </summary>
        private int ackNeeded = 0;

        /// <summary>
        /// Holds the layer-7 frame being assembled by AppendBytes; its length is zero between
        /// frames.
        /// </summary>
        private Stream parserStream;
        private BinaryReader parserReader;
        /// <summary>
        /// True while the length bytes that follow the start byte 134 are still being read.
        /// </summary>
        private bool parserLENexpected = false;
        /// <summary>
        /// Number of length bytes still to read; set to 2 at the start of each frame.
        /// </summary>
        private byte parserLenSize = 2;
        /// <summary>
        /// -1 before the first length byte, then the declared body length, counted down as body
        /// bytes arrive.
        /// </summary>
        private int parserExpectedLength = -1;

        /// <summary>
        /// Builds the fixed layer stack and all event wiring once, so the same layers serve every
        /// later Connect. layer4 is created with layer2 and this connection, and only after that
        /// can layer2.ParentLayer point to it.
        /// </summary>
        public Connection()
        {
            Text = Strings.Disconnected;
            // Stream.Synchronized serializes each single call on the frame buffer; AppendBytes
            // also holds _syncAppend, but Layer4Reinitialized resets the buffer without that lock.
            parserStream = Stream.Synchronized(new MemoryStream(65791));
            parserReader = new BinaryReader(parserStream);

            layer2 = new Layer2(this, null);
            layer4 = new Layer4(layer2, this);
            layer2.ParentLayer = layer4;

            layer2.TelitPacketReceived += Layer2TelitPacketReceived;
            layer2.TelitPacketSent += Layer2TelitPacketSent;
            layer2.PacketReceived += Layer2PacketReceived;
            layer2.PacketSent += Layer2PacketSent;
            layer2.PacketIntercepted += Layer2PacketIntercepted;
            layer2.InvalidByte += Layer2InvalidByte;
            layer2.PacketMissingAck += Layer2PacketMissingAck;
            layer2.SearchResponse += Layer2SearchResponse;

            layer4.PacketReceived += Layer4PacketReceived;
            layer4.PacketSent += Layer4PacketSent;
            layer4.IdAck += Layer4IdAck;
            layer4.Reinitialized += Layer4Reinitialized;

            layer4.CredentialsNeeded += Layer4CredentialsNeeded;
            layer4.UserAuthenticated += Layer4UserAuthenticated;
            layer4.AccessRightChanged += Layer4AccessRightChanged;

            // The connection subscribes to its own PacketReceived and PacketSent in order to relay
            // them as PacketL7Received and PacketL7Sent.
            PacketReceived += Layer7PacketReceived;
            PacketSent += Layer7PacketSent;
        }

        protected void Layer2TelitPacketReceived(object sender, TelitPacket packet)
        {
            if (TelitPacketReceived != null)
            {
                TelitPacketReceived(sender, packet);
            }
        }

        protected void Layer2TelitPacketSent(object sender, TelitPacket packet)
        {
            if (TelitPacketSent != null)
            {
                TelitPacketSent(sender, packet);
            }
        }

        protected void Layer2PacketReceived(object sender, PacketL2 packet)
        {
            if (PacketL2Received != null)
            {
                PacketL2Received(sender, packet);
            }
        }

        protected void Layer2PacketSent(object sender, PacketL2 packet)
        {
            if (PacketL2Sent != null)
            {
                PacketL2Sent(sender, packet);
            }
        }

        protected void Layer2PacketIntercepted(object sender, PacketL2 packet)
        {
            if (PacketL2Intercepted != null)
            {
                PacketL2Intercepted(sender, packet);
            }
        }

        /// <summary>
        /// Buffers one invalid byte and decides when to flush. A CR (13) is stored and flushes at
        /// once; an LF (10) right after a CR is dropped, and because that early return leaves
        /// lastInvalidByte at 13, further LFs directly after are dropped as well. Reaching
        /// MaxInvalidBytesLength only sets invalidBytesEvent for the worker loop. Each call, a
        /// dropped LF included, refreshes lastInvalidByteTick for the idle flush. Example: 'O',
        /// 'K', 13, 10 raises InvalidBytes with "OK\r" and discards the 10.
        /// </summary>
        protected void Layer2InvalidByte(object sender, byte b)
        {
            lock (invalidBytes)
            {
                lastInvalidByteTick = Environment.TickCount;
                if (b == 10 && lastInvalidByte == 13)
                {
                    return;
                }
                invalidBytes.WriteByte(b);
                if (b == 13)
                {
                    OnInvalidBytes();
                }
                else if (invalidBytes.Length >= MaxInvalidBytesLength)
                {
                    invalidBytesEvent.Set();
                }
                lastInvalidByte = b;
            }
        }

        /// <summary>
        /// Turns a missing acknowledgement for an RFi settings packet into a
        /// ConnectionRFiSettingsException; missing acknowledgements for any other packet are
        /// ignored here.
        /// </summary>
        protected void Layer2PacketMissingAck(object sender, PacketL2 packet)
        {
            if (packet != null && packet.IsLayer2Header && packet.Layer2Protocol == PacketL2.Protocol2_RFi_Settings) 
            {
                OnError(new ConnectionRFiSettingsException(null));
            }
        }

        /// <summary>
        /// Unlike the other layer2 forwarders, this one passes this connection as the sender.
        /// </summary>
        protected void Layer2SearchResponse(object sender, Layer2SearchResponseEventArgs e)
        {
            if (RFiSearchResponse != null)
            {
                RFiSearchResponse(this, e);
            }
        }

        protected void Layer4PacketReceived(object sender, PacketL4 packet)
        {
            if (PacketL4Received != null)
            {
                PacketL4Received(sender, packet);
            }
        }

        protected void Layer4PacketSent(object sender, PacketL4 packet)
        {
            if (PacketL4Sent != null)
            {
                PacketL4Sent(sender, packet);
            }
        }

        /// <summary>
        /// Only counts the acknowledgement; the worker loop later decides whether it pays off
        /// ackNeeded or goes to the head action. Interlocked is used because the worker loop
        /// decrements the same counter.
        /// </summary>
        protected void Layer4IdAck(object sender, uint Id)
        {
            Interlocked.Increment(ref ackCount);
        }

        /// <summary>
        /// Returns the layer-7 side to a clean start after layer4 reinitializes: a half-assembled
        /// frame is discarded, both acknowledgement counters are zeroed and the head action, if
        /// any, is reset. Monitor.TryEnter makes a call that arrives while another thread is inside
        /// this block return at once instead of waiting.
        /// </summary>
        protected void Layer4Reinitialized(object sender)
        {
            if (System.Threading.Monitor.TryEnter(reinitLock))
            {
                try
                {
                    parserExpectedLength = -1;
                    parserLENexpected = false;
                    parserStream.SetLength(0);
                    parserStream.Position = 0;
                    ackCount = 0;
                    ackNeeded = 0;
                    lock (_syncActions)
                    {
                        if (Actions.Count > 0)
                        {
                            Actions.First.Value.Reset();
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(reinitLock);
                }
            }
        }

        /// <summary>
        /// Puts this connection into the arguments so CredentialsNeeded subscribers can tell which
        /// connection is asking.
        /// </summary>
        protected void Layer4CredentialsNeeded(object sender, ConnectionCredentialsEventArgs e)
        {
            e.Connection = this;
            OnCredentialsNeeded(e);
        }

        /// <summary>
        /// Writes the accepted user name and password back into the settings object used by
        /// Connect, but only if its ModificationStamp still equals the one Connect recorded; a
        /// settings object changed since then is left alone.
        /// </summary>
        protected void Layer4UserAuthenticated(object sender, ConnectionCredentialsEventArgs e)
        {
            e.Connection = this;
            if (InitializationSettings != null && InitializationSettingsModificationStamp == InitializationSettings.ModificationStamp)
            {
                InitializationSettings.UserName = e.UserName;
                InitializationSettings.Password = e.Password;
            }
            OnUserAuthenticated(e);
        }

        protected void Layer4AccessRightChanged(object sender, EventArgs e)
        {
            OnAccessRightChanged(e);
        }

        protected void Layer7PacketReceived(object sender, PacketL7 packet)
        {
            if (PacketL7Received != null)
            {
                PacketL7Received(sender, packet);
            }
        }

        protected void Layer7PacketSent(object sender, PacketL7 packet)
        {
            if (PacketL7Sent != null)
            {
                PacketL7Sent(sender, packet);
            }
        }

        /// <summary>
        /// Runs through Action.InnerCompleted and handles only the head of Actions; a completion
        /// from any other action is ignored. Packets the action sent but never saw acknowledged are
        /// added to ackNeeded so that late ACKs do not reach the next action: 5 sent and 3
        /// acknowledged adds 2. CompletedError without an error code becomes Error_Unknown, and a
        /// state that is neither CompletedOK nor CompletedError becomes Error_Internal naming that
        /// state. ActionCompleted subscribers run while _syncActions is held.
        /// </summary>
        protected void InnerActionCompleted(Action action)
        {
            lock (_syncActions)
            {
                if (Actions.First != null && Actions.First.Value == action)
                {
                    Interlocked.Add(ref ackNeeded, Math.Max(0, Actions.First.Value.SentPacketsCount - Actions.First.Value.ReceivedAckCount));
                    Actions.RemoveFirst();
                    if (action.State == ActionState.CompletedError && action.ErrorCode == Action.Error_None)
                    {
                        action.ErrorCode = Action.Error_Unknown;
                        action.ErrorMessage = Strings.ErrorUnknown;
                    }
                    else if (action.State != ActionState.CompletedError && action.State != ActionState.CompletedOK)
                    {
                        action.ErrorCode = Action.Error_Internal;
                        action.ErrorMessage = string.Format(Strings.ErrorUnknownActionState, action.State);
                    }
                    OnActionCompleted(action);
                }
            }
        }

        /// <summary>
        /// With no Error subscriber the message is thrown as a ConnectionException on the calling
        /// thread, which for Communicate and Listen is the worker thread.
        /// </summary>
        protected virtual void OnError(string message)
        {
            if (Error != null)
            {
                Error(this, new ConnectionErrorEventArgs(this, message));
            }
            else
            {
                throw new ConnectionException(message);
            }
        }

        /// <summary>
        /// A ConnectionException with ErrorConnectionLost first moves the state to Disconnected, so
        /// StateChanged fires before Error. Without an Error subscriber the same exception object
        /// is thrown again with throw exception, which restarts its stack trace at this method.
        /// </summary>
        protected virtual void OnError(Exception exception)
        {
            if (exception is ConnectionException && ((ConnectionException)exception).ErrorCode == ConnectionException.ErrorConnectionLost)
            {
                InnerState = ConnectionState.Disconnected;
            }
            if (Error != null)
            {
                Error(this, new ConnectionErrorEventArgs(this, exception));
            }
            else
            {
                throw exception;
            }
        }

        /// <summary>
        /// On entering Connected, actions left from an earlier session are dropped and, if
        /// Layer4ImmediateReinit is set, layer4 starts an immediate reinitialization. Both happen
        /// before StateChanged subscribers run, so they already see an empty queue.
        /// </summary>
        protected virtual void OnStateChanged()
        {
            if (State == ConnectionState.Connected)
            {
                lock(_syncActions)
                {
                    Actions.Clear();
                }
                if (Layer4ImmediateReinit)
                {
                    layer4.Reinitialize(true, null);
                }
            }
            // StateChanged runs on the thread that changed the state, which is usually the worker
            // thread of Communicate or Listen.
            if (StateChanged != null)
            {
                StateChanged(this, new ConnectionEventArgs(this));
            }
        }

        protected virtual void OnCredentialsNeeded(ConnectionCredentialsEventArgs e)
        {
            if (CredentialsNeeded != null)
            {
                CredentialsNeeded(this, e);
            }
        }

        protected virtual void OnUserAuthenticated(ConnectionCredentialsEventArgs e)
        {
            if (UserAuthenticated != null)
            {
                UserAuthenticated(this, e);
            }
        }

        protected virtual void OnAccessRightChanged(EventArgs e)
        {
            if (AccessRightChanged != null)
            {
                AccessRightChanged(this, e);
            }
        }

        protected virtual void OnIncomingConnection(IncomingConnectionEventArgs e)
        {
            if (IncomingConnection != null)
            {
                IncomingConnection(this, e);
            }
        }

        protected virtual void OnIncomingConnectionStateChanged(IncomingConnectionStateChangedEventArgs e)
        {
            if (IncomingConnectionStateChanged != null)
            {
                IncomingConnectionStateChanged(this, e);
            }
        }

        protected virtual void OnInformationEvent(string information)
        {
            if (InformationEvent != null)
            {
                InformationEvent(this, new ConnectionInformationEventArgs(this, information));
            }
        }

        protected virtual void OnDeviceOperation(DeviceOperationEventArgs e)
        {
            if (DeviceOperation != null)
            {
                DeviceOperation(this, e);
            }
        }

        // Executes in another thread context!
        protected virtual void OnInvalidBytes()
        {
            // Resets invalidBytesEvent, passes a copy of the buffer to InvalidBytes and then
            // empties the buffer, all under its lock so Layer2InvalidByte cannot append in
            // between. It runs both from Layer2InvalidByte on a CR and from the worker loop; with
            // nothing buffered or no subscriber only the reset and the truncation happen.
            lock (invalidBytes)
            {
                invalidBytesEvent.Reset();
                if (InvalidBytes != null && invalidBytes.Length > 0)
                {
                    InvalidBytes(this, invalidBytes.ToArray());
                }
                invalidBytes.SetLength(0);
                invalidBytes.Position = 0;
            }
        }

        // Executes in another thread context!
        protected virtual void OnFileReceived(BinaryBuffer buffer)
        {
            if (FileReceived != null)
            {
                FileReceived(this, buffer);
            }
        }

        protected virtual void OnPacketL7Unprocessed(PacketL7 Packet)
        {
            if (PacketL7Unprocessed != null)
            {
                PacketL7Unprocessed(this, Packet);
            }
        }

        protected virtual void OnSpontaneousPacket(PacketL7 Packet)
        {
            if (PacketL7Spontaneous != null)
            {
                PacketL7Spontaneous(this, Packet);
            }
        }

        protected virtual void OnPacketReceived(PacketL7 Packet)
        {
            if (PacketReceived != null)
            {
                PacketReceived(this, Packet);
            }
        }

        protected virtual void OnPacketSent(PacketL7 Packet)
        {
            if (PacketSent != null)
            {
                PacketSent(this, Packet);
            }
        }

        protected virtual void OnActionCompleted(Action action)
        {
            if (ActionCompleted != null)
            {
                ActionCompleted(this, action);
            }
        }

        /// <summary>
        /// No subscriber counts as Cancel, so without a handler every incoming GetData request is
        /// refused with an activation error packet.
        /// </summary>
        protected virtual void OnPacketGetData(ConnectionPacketEventArgs e)
        {
            if (PacketGetData != null)
            {
                PacketGetData(this, e);
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// No subscriber counts as Cancel, so no value packet is sent for that IOA.
        /// </summary>
        protected virtual void OnActualDataNeeded(ConnectionPacketEventArgs e)
        {
            if (ActualDataNeeded != null)
            {
                ActualDataNeeded(this, e);
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Copies link settings into layer2 and layer4 and layer-7 limits into this object. The RFi
        /// type chosen here (Evrivik, Telit or None) decides which address fields are loaded; for
        /// plain links the address fields keep whatever layer2 held before.
        /// </summary>
        private void InitializeLayers(SSPCommSettings settings)
        {
            RFiCommSettings rfi = settings as RFiCommSettings;
            // If both casts succeed, only rfi is used, because the RFi type is chosen by testing
            // rfi first.
            RFiTelitCommSettings telit = settings as RFiTelitCommSettings;

            layer2.UsePreamble = settings.Layer2UsePreamble;
            layer2.PreambleLength = settings.Layer2PreambleLength;
            layer2.PreambleByte = settings.Layer2PreambleByte;
            layer2.MaxLengthSize = settings.Layer2MaxLenSize;

            if (settings is SerialCommSettings)
            {
                layer2.IsTerminal = ((SerialCommSettings)settings).UseAsTerminal;
            }
            else
            {
                layer2.IsTerminal = false;
            }

            if (rfi != null)
            {
                layer2.RFiType = Layer2RFiType.Evrivik;
            }
            else if (telit != null)
            {
                layer2.RFiType = Layer2RFiType.Telit;
                // The long-preamble timeout is WORTimeout plus PLLong * 8 * 1000 / RFBaudrate plus
                // TXTimeout; with PLLong 48 and RFBaudrate 9600 the middle term is 384000 / 9600 =
                // 40, which is then added to the two configured timeouts.
                layer2.TelitLongPreambleTimeout = telit.WORTimeout + telit.PLLong * 8 * 1000 / telit.RFBaudrate + telit.TXTimeout;
                layer2.TelitFlags = telit.RFFlags;
            }
            else
            {
                layer2.RFiType = Layer2RFiType.None;
            }

            switch (layer2.RFiType)
            {
                case Layer2RFiType.Evrivik:
                    layer2.DestinationPhysicalAddress = rfi.DestinationPhysicalAddress;
                    layer2.SourcePhysicalAddress = rfi.PhysicalAddress;
                    layer2.DestinationLogicalAddress = rfi.DestinationLogicalAddress;
                    layer2.SourceLogicalAddress = rfi.LogicalAddress;
                    layer2.Channel = rfi.Channel;
                    layer2.PowerAmplifierOn = rfi.PowerAmplifierOn;
                    layer2.PowerLevel = rfi.PowerLevel;
                    layer2.Speed = rfi.Speed;
                    layer2.PromiscuousMode = rfi.PromiscuousMode;
                    break;

                case Layer2RFiType.Telit:
                    layer2.DestinationPhysicalAddress = telit.DestinationPhysicalAddress;
                    layer2.SourcePhysicalAddress = telit.PhysicalAddress;
                    layer2.DestinationLogicalAddress = telit.DestinationLogicalAddress;
                    layer2.SourceLogicalAddress = telit.LogicalAddress;
                    layer2.PromiscuousMode = telit.PromiscuousMode;
                    break;
            }

            layer4.MaxSentPacketsCount = settings.Layer4MaxSentPackets;
            layer4.MaxReceivedPacketsCount = settings.Layer4MaxReceivedPackets;
            layer4.MaxErrorCount = settings.Layer4MaxErrorCount;
            layer4.MaxTimeout = settings.Layer4Timeout;
            layer4.MaxRetryTimeout = settings.Layer4RetryTimeout;
            layer4.MaxRetryCount = settings.Layer4RetryCount;
            layer4.DestMaxReceivedPacketsCount = settings.Layer4DestMaxReceivedPackets;
            layer4.DestMaxTimeout = settings.Layer4DestTimeout;
            layer4.WaitInitACK = settings.Layer4WaitInitACK;
            // Authorization is skipped when the settings say so, for a serial port used as a
            // terminal and for a TCP server listener.
            layer4.SkipAuthentication = settings.DoNotUseAuthorization || (settings is SerialCommSettings && ((SerialCommSettings)settings).UseAsTerminal) || settings is TcpServerCommSettings;
            layer4.UserName = settings.UserName;
            layer4.Password = settings.Password;

            maxDataSegmentLength = settings.Layer7MaxDataSegmentLength;
            // Goes through the clamping setter, so a configured 0 or 6 becomes 1 or 4.
            IOASize = settings.Layer7IOASize;
            UseExtendedIOA = settings.UseExtendedIOA;
        }

        /// <summary>
        /// Custom device actions are used only when the settings list some and do not ask for
        /// standard actions; in every other case DeviceActions is null.
        /// </summary>
        private void InitializeDeviceActions(SSPCommSettings settings)
        {
            if (settings.Actions != null && settings.Actions.Count > 0 && !settings.UseStandardActions)
            {
                DeviceActions = new List<DeviceAction>();
                foreach (var item in settings.Actions)
                {
                    DeviceActions.Add(new DeviceAction(DeviceActionMode.Execute, item));
                }
            }
            else
            {
                DeviceActions = null;
            }
        }

        /// <summary>
        /// Tries to establish connection.
        /// </summary>
        /// <param name="settings">Connection settings.</param>
        /// <exception cref="ArgumentNullException">Thrown where settings are null (nothing).</exception>
        public void Connect(SSPCommSettings settings)
        {
            // A running worker is stopped and joined with no time limit before anything else
            // happens, even if the new settings then turn out to be null.
            if (thread != null)
            {
                stopThread.Set();
                thread.Join();
                type = ConnectionType.None;
                thread = null;
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // The stamp is kept so Layer4UserAuthenticated can tell whether this settings object
            // was modified after Connect.
            InitializationSettings = settings;
            InitializationSettingsModificationStamp = settings.ModificationStamp;

            IPhysicalDevice device = null;

            // Each settings object takes the first branch whose type test succeeds. A TCP server
            // listener gets no device and is served by Listen instead of Communicate.
            if (settings is TcpServerCommSettings)
            {
                // No device initialization for TCP server.
            }
            else if (settings is TcpServerClientCommSettings)
            {
                device = new TcpServerClientSocketDevice(settings as TcpServerClientCommSettings);
            }
            else if (settings is UdpCommSettings)
            {
                device = new UdpSocketDevice(settings as UdpCommSettings);
            }
            else if (settings is TcpCommSettings)
            {
                device = new TcpSocketDevice(settings as TcpCommSettings);
            }
            else if (settings is RFiTelitCommSettings)
            {
                device = new RFiTelitDevice(settings as RFiTelitCommSettings);
                ((RFiTelitDevice)device).OperationOccured += (s, e) => { OnDeviceOperation(e); };
                SupportsDeviceOperationsNotificaton = true;
            }
            else
            {
                // FTD2XXDevice is tried only when UseD2XX is set and its library is present; any
                // exception while creating it falls back silently to SerialPortDevice.
                if (UseD2XX && FTD2XXDevice.IsFTD2XXLibraryPresent)
                {
                    try
                    {
                        device = new FTD2XXDevice(settings as SerialCommSettings);
                    }
                    catch { }
                }
                if (device == null)
                {
                    device = new SerialPortDevice(settings as SerialCommSettings);
                }
            }

            if (device != null)
            {
                // DataReceived passes incoming bytes to layer2, or to the XModem while a transfer
                // is attached.
                device.DataReceived += DataReceived;
            }

            // A client accepted by a TCP server takes its layer and device-action settings from
            // the server's settings rather than from its own.
            if (settings is TcpServerClientCommSettings)
            {
                SSPCommSettings serverSettings = ((TcpServerClientCommSettings)settings).ServerSettings;
                InitializeLayers(serverSettings);
                InitializeDeviceActions(serverSettings);
            }
            else
            {
                InitializeLayers(settings);
                InitializeDeviceActions(settings);
            }

            lock (_syncRoot)
            {
                // Identity and name follow the settings; an empty name falls back to the port name
                // for serial settings or to settings.ToString() otherwise.
                guid = settings.Guid;
                if (string.IsNullOrEmpty(settings.Name))
                {
                    if (settings is SerialCommSettings)
                    {
                        Text = ((SerialCommSettings)settings).PortName;
                    }
                    else
                    {
                        Text = settings.ToString();
                    }
                }
                else
                {
                    Text = settings.Name;
                }

                if (settings is TcpServerClientCommSettings)
                {
                    type = ConnectionType.TcpServer_Client;
                }
                else if (settings is TcpServerCommSettings)
                {
                    type = ConnectionType.TcpServer;
                }
                else if (settings is TcpCommSettings)
                {
                    type = ConnectionType.Tcp;
                }
                else
                {
                    // Settings not recognized as TCP are treated as serial: RFi when layer2 got an
                    // RFi type, otherwise Terminal or RS232 depending on UseAsTerminal.
                    type = (layer2.RFiType == Layer2RFiType.None) ? ((((SerialCommSettings)settings).UseAsTerminal) ? ConnectionType.Terminal : ConnectionType.RS232) : ConnectionType.RFi;
                }
                // Reset only after the old worker was joined above, so the new worker does not
                // start with a stale stop request.
                stopThread.Reset();

                object threadParameter;
                // A TCP server runs Listen with the settings as parameter; every other type runs
                // Communicate with the device.
                if (settings is TcpServerCommSettings)
                {
                    thread = new Thread(new ParameterizedThreadStart(Listen));
                    threadParameter = settings;
                }
                else
                {
                    thread = new Thread(new ParameterizedThreadStart(Communicate));
                    threadParameter = device;
                }

                // A background thread does not keep the process alive; it also takes the caller's
                // culture and UI culture, which affect Strings resources and formatting on the
                // worker.
                thread.IsBackground = true;
                thread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
                thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                thread.Start(threadParameter);
            }
        }

        /// <summary>
        /// Closes connection.
        /// </summary>
        public void Disconnect()
        {
            // Does nothing when no worker was started. Otherwise it waits at most 2.5 seconds,
            // then drops the thread reference even if the worker is still running; the stop signal
            // stays set, and the worker itself moves State to Disconnected as it exits.
            if (thread != null)
            {
                stopThread.Set();
                thread.Join(2500);
                type = ConnectionType.None;
                Text = Strings.Disconnected;
                thread = null;
            }
        }

        /// <summary>
        /// Closes connection after sending logout action.
        /// </summary>
        public void Logout()
        {
            // layer4.Logout is called first, then Disconnect gives the worker up to 2.5 seconds
            // before the thread reference is dropped.
            layer4.Logout();
            Disconnect();
        }

        /// <summary>
        /// Adds 'search' command to queue to be sent.
        /// </summary>
        public void StartRFiSearch()
        {
            layer2.DoSearchRequest();
        }

        /// <summary>
        /// Adds 'ping' request to queue to be sent.
        /// </summary>
        /// <param name="destinationPhysicalAddress">Destination physical address.</param>
        public void StartPing(uint destinationPhysicalAddress)
        {
            layer2.DoPingRequest(destinationPhysicalAddress);
        }

        private XModem xmodem;
        private object xmodemLock = new object();
        private Queue<byte[]> XModemSendData = new Queue<byte[]>();

        /// <summary>
        /// Starts an upload only when no transfer is attached and the given XModem is not active,
        /// and returns false otherwise. Until TransferEnd, incoming bytes go to the XModem, the
        /// worker loop writes from XModemSendData instead of SendData, and the layer-7 part of the
        /// loop is skipped.
        /// </summary>
        public bool AsyncSendFile(XModem XModem, byte[] data)
        {
            if (XModem != null && xmodem == null)
            {
                if (!XModem.IsActive)
                {
                    lock (xmodemLock)
                    {
                        XModemSendData.Clear();
                    }
                    xmodem = XModem;
                    // Setting ChildLayer gives the XModem this connection as the layer below it.
                    xmodem.ChildLayer = this;
                    xmodem.TransferEnd += XModemTransferEnd;
                    xmodem.SendFile(data);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads everything the device reports as available into a new buffer and passes on only
        /// the count Read actually returned. The sender is expected to be an IPhysicalDevice.
        /// xmodem is checked on each call, so bytes change destination as soon as a transfer starts
        /// or ends.
        /// </summary>
        protected void DataReceived(object sender, EventArgs e)
        {
            IPhysicalDevice device = sender as IPhysicalDevice;
            if (device.BytesToRead > 0)
            {
                byte[] inBuffer = new byte[device.BytesToRead];
                int Length = device.Read(inBuffer, 0, inBuffer.Length);
                if (xmodem == null)
                {
                    layer2.AppendBytes(inBuffer, 0, Length, null);
                }
                else
                {
                    xmodem.AppendBytes(inBuffer, 0, Length, null);
                }
            }
        }

        /// <summary>
        /// Drops any XModem output still queued and detaches the transfer, so later bytes go back
        /// to layer2.
        /// </summary>
        protected void XModemTransferEnd(object sender, EventArgs e)
        {
            lock (xmodemLock)
            {
                XModemSendData.Clear();
            }
            xmodem = null;
        }

        /// <summary>
        /// Advances the head action by one step per worker pass, under the action's lock, and does
        /// nothing until layer4 is authenticated. A Waiting action becomes Processing; the current
        /// sub-action's packet is sent once. A Send sub-action then completes straight into
        /// CompletedAckWait, a Reinit sub-action completes and reinitializes layer4, and any other
        /// kind waits for a reply or its timeout.
        /// </summary>
        protected void ProcessAction(Action action)
        {
            PacketSettings settings;
            if (!layer4.IsAuthenticated)
            {
                return;
            }
            lock (action.SyncRoot)
            {
                if (action.State == ActionState.Waiting)
                {
                    action.State = ActionState.Processing;
                }
                if (!action.IsCompleted && action.Current != null)
                {
                    lock (action.Current.SyncRoot)
                    {
                        if (!action.Current.PacketSent && action.Current.Packet != null)
                        {
                            // TimeStamp is set just before the packet goes down to layer4;
                            // PacketSent and SentPacketsCount are updated in the same locked step,
                            // so each sub-action's packet is sent at most once.
                            action.Current.Packet.TimeStamp = DateTime.Now;
                            if (ChildLayer != null)
                            {
                                ChildLayer.SendPacket(action.Current.Packet, action.Current.PacketSettings);
                                OnPacketSent(action.Current.Packet);
                            }
                            action.Current.PacketSent = true;
                            action.SentPacketsCount++;
                        }
                        if (action.Current.Type == Layer7ActionType.Send)
                        {
                            action.MoveToNextSubAction(ActionState.CompletedAckWait);
                        }
                        else if (action.Current.Type == Layer7ActionType.Reinit)
                        {
                            // The settings are captured before MoveToNextSubAction is called, so
                            // the Reinitialize call below uses this sub-action's settings whatever
                            // Current becomes afterwards.
                            settings = action.Current.PacketSettings;
                            action.MoveToNextSubAction(ActionState.CompletedOK);
                            layer4.Reinitialize(false, settings);
                        }
                        else if (action.Current.Ticks + action.Current.Timeout < Environment.TickCount)
                        {
                            if (action.Current.Type == Layer7ActionType.Wait)
                            {
                                action.MoveToNextSubAction(ActionState.CompletedOK);
                            }
                            else
                            {
                                action.ErrorCode = Action.Error_Timeout;
                                action.ErrorMessage = Strings.ErrorTimeout;
                                action.MoveToNextSubAction(ActionState.CompletedError);
                                layer4.RemovePackets();
                            }
                        }
                    }
                }
                else if (!action.IsCompleted)
                {
                    // With no current sub-action, a CloseConnection action completes OK by itself;
                    // any other action fails once its overall timeout has passed.
                    if (action.Type == ActionType.CloseConnection)
                    {
                        action.State = ActionState.CompletedOK;
                    }
                    else if (action.Ticks + action.Timeout < Environment.TickCount)
                    {
                        action.ErrorCode = Action.Error_Timeout;
                        action.ErrorMessage = Strings.ErrorTimeout;
                        action.State = ActionState.CompletedError;
                        layer4.RemovePackets();
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes the action's InnerCompleted to InnerActionCompleted and appends the action;
        /// the worker loop starts it once everything ahead of it has completed. A null action is
        /// ignored, and adding the same action twice subscribes and queues it twice.
        /// </summary>
        public void AddAction(Action action)
        {
            if (action != null)
            {
                action.InnerCompleted += InnerActionCompleted;
                lock (_syncActions)
                {
                    Actions.AddLast(action);
                }
            }
        }

        /// <summary>
        /// Only a Waiting action can be withdrawn, and for a Waiting action the result is true
        /// whether or not it was in the queue.
        /// </summary>
        public bool RemoveAction(Action action)
        {
            if (action != null && action.State == ActionState.Waiting)
            {
                lock (_syncActions)
                {
                    Actions.Remove(action);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes all packets and action queues and begins one immediate initialization.
        /// </summary>
        public void Reinitialize()
        {
            // Drops queued actions, parsed packets not yet handled and unsent bytes, each under
            // its own lock, then asks layer4 to reinitialize; the dropped actions get no
            // ActionCompleted.
            lock (_syncActions)
            {
                Actions.Clear();
            }
            lock (ReceivedPackets)
            {
                ReceivedPackets.Clear();
            }
            lock (SendData)
            {
                SendData.Clear();
            }
            layer4.Reinitialize(false, null);
        }

        /// <summary>
        /// Pairs a parsed layer-7 packet with the PacketSettings it arrived with, so replies the
        /// worker loop generates go out with the same settings.
        /// </summary>
        protected class PacketL7Pair : Pair<PacketL7, PacketSettings>
        {
            public PacketL7Pair(PacketL7 packet, PacketSettings settings)
                : base(packet, settings)
            {
            }
        }

        // Packets for CC layer
        private Queue<PacketL7Pair> ReceivedPackets = new Queue<PacketL7Pair>();

        /// <summary>
        /// Serializes AppendBytes so the frame assembly state is changed by one caller at a time.
        /// </summary>
        private object _syncAppend = new object();

        /// <summary>
        /// Acts only on an RFi connection: the addresses in rfi become this connection's
        /// destination addresses, then layer2.DoRFiSettings is called with rfi. A settings packet
        /// that layer2 reports as unacknowledged becomes ConnectionRFiSettingsException through
        /// Layer2PacketMissingAck.
        /// </summary>
        public void SetRFiSettings(RFiCommSettings rfi)
        {
            if (rfi != null && Type == ConnectionType.RFi)
            {
                DestinationPhysicalAddress = rfi.PhysicalAddress;
                DestinationLogicalAddress = rfi.LogicalAddress;
                layer2.DoRFiSettings(rfi);
            }
        }

        // Executes in another thread context!
        protected void Listen(object sourceSettings)
        {
            // The client name format is built once from the server's name, or its ToString when
            // unnamed, and filled later with each client's address.
            TcpServerCommSettings settings = sourceSettings as TcpServerCommSettings;
            string clientConnectionNameFormat;
            if (string.IsNullOrEmpty(settings.Name))
            {
                clientConnectionNameFormat = string.Format(Strings.ClientFromToServer_Format, settings.ToString());
            }
            else
            {
                clientConnectionNameFormat = string.Format(Strings.ClientFromToServer_Format, settings.Name);
            }

            // Number of accepted clients still connected; each child's StateChanged handler
            // captures it and decrements it with Interlocked from the child's thread.
            int totalConnections = 0;
            TcpListener listener = null;
            InnerState = ConnectionState.Connecting;
            try
            {
                listener = new TcpListener(IPAddress.Any, settings.Port);
                // MaxClients also sets the backlog of pending connections.
                listener.Start(settings.MaxClients);
            }
            catch (Exception e)
            {
                InnerState = ConnectionState.Disconnected;
                OnError(new ConnectionOpeningException(e));
                return;
            }

            // settings.Address can restrict the accepted client address; an unparsable value, or
            // the IPv4 or IPv6 any-address, turns the filter off.
            IPAddress addr = null;
            if (!string.IsNullOrEmpty(settings.Address))
            {
                try
                {
                    addr = IPAddress.Parse(settings.Address);
                }
                catch { }
            }

            if (IPAddress.Any.Equals(addr) || IPAddress.IPv6Any.Equals(addr))
            {
                addr = null;
            }

            InnerState = ConnectionState.Connected;
            try
            {
                while (true)
                {
                    // The loop polls every 100 ms: the wait on stopThread serves as the sleep, and
                    // checking Pending keeps AcceptSocket from blocking, so a stop request is
                    // noticed within one interval.
                    if (stopThread.WaitOne(100))
                    {
                        break;
                    }
                    if (listener.Pending())
                    {
                        Socket s = listener.AcceptSocket();
                        IPEndPoint endpoint = s.RemoteEndPoint as IPEndPoint;
                        IncomingConnectionStateChangedEventArgs e = new IncomingConnectionStateChangedEventArgs(this, endpoint);

                        // Limits are checked after accepting, so a refused client is connected and
                        // then closed rather than left pending. With MaxClients 2 and two clients
                        // connected, a third is closed and reported as Rejected_MaxClients.
                        if (totalConnections >= settings.MaxClients)
                        {
                            s.Close();
                            e.State = IncomingConnectionState.Rejected_MaxClients;
                        }
                        else if (addr != null && !endpoint.Address.Equals(addr))
                        {
                            s.Close();
                            e.State = IncomingConnectionState.Rejected_IPAddress;
                        }
                        else 
                        {
                            // The child gets its own settings wrapped around the accepted socket,
                            // named from the format with the client's address and given the
                            // server's SubGuid as its Guid.
                            TcpServerClientCommSettings newSettings = new TcpServerClientCommSettings(settings, s);
                            newSettings.Name = string.Format(clientConnectionNameFormat, endpoint.Address);
                            newSettings.Guid = settings.SubGuid;

                            Connection newConnection = new Connection();
                            // Hooked before any subscriber sees the connection, so the count drops
                            // and Disconnected is reported whenever this child disconnects, no
                            // matter who connected it.
                            newConnection.StateChanged += delegate(object sender, ConnectionEventArgs argument)
                            {
                                if (argument.Connection.State == ConnectionState.Disconnected)
                                {
                                    Interlocked.Decrement(ref totalConnections);
                                    IncomingConnectionStateChangedEventArgs e2 = new IncomingConnectionStateChangedEventArgs(argument.Connection, endpoint);
                                    e2.State = IncomingConnectionState.Disconnected;
                                    OnIncomingConnectionStateChanged(e2);
                                }
                            };
                            IncomingConnectionEventArgs incoming = new IncomingConnectionEventArgs(this, newConnection, newSettings);
                            OnIncomingConnection(incoming);

                            // A subscriber owns the new connection unless it cancels. A cancelled
                            // connection is disposed and its client socket closed here.
                            if (incoming.Canceled)
                            {
                                newConnection.Dispose();
                                s.Close();
                                e.State = IncomingConnectionState.Rejected;
                            }
                            else
                            {
                                Interlocked.Increment(ref totalConnections);
                                e.State = IncomingConnectionState.Accepted;
                            }
                        }
                        OnIncomingConnectionStateChanged(e);
                    }
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception e)
            {
                OnError(e);
            }
            // Shutdown reports Disconnecting and then Disconnected, also when the loop ended with
            // an error that OnError reported.
            InnerState = ConnectionState.Disconnecting;
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }
            InnerState = ConnectionState.Disconnected;
        }

        private Queue<byte[]> SendData = new Queue<byte[]>();

        // Executes in another thread context!
        protected void Communicate(object deviceObject)
        {
            // A failed Open closes the device, ignoring errors from Close, sets Disconnected and
            // reports a ConnectionOpeningException; the loop is never entered in that case.
            IPhysicalDevice device = deviceObject as IPhysicalDevice;
            InnerState = ConnectionState.Connecting;
            try
            {
                device.Open();
            }
            catch(Exception e)
            {
                try
                {
                    device.Close();
                }
                catch { }
                InnerState = ConnectionState.Disconnected;
                OnError(new ConnectionOpeningException(e));
                return;
            }

            // For an RFiTelitDevice the firmware, bootloader and serial number are kept as a
            // three-line text in PhysicalDeviceInformation, together with its initialization
            // history.
            if (device is RFiTelitDevice)
            {
                RFiTelitDevice d = (RFiTelitDevice)device;
                StringBuilder sb = new StringBuilder();

                sb.AppendLine(string.Format("Firmware: {0}", d.VersionFirmware));
                sb.AppendLine(string.Format("Bootloader: {0}", d.VersionBootloader));
                sb.Append(string.Format("Serial: {0}", d.SerialNumber));

                PhysicalDeviceInformation = sb.ToString();
                PhysicalDeviceInitializationProgressHistory = d.InitializationProgressHistory;
            }

            // Waits 500 ms after opening before announcing Connected, and so before the queue
            // clear and layer4 reinitialization that OnStateChanged performs.
            Thread.Sleep(500);
            InnerState = ConnectionState.Connected;
            byte[] outBuffer = null;
            try
            {
                // Each pass runs until a stop request or until the device closes, and ends with a
                // 1 ms sleep; stopThread is only polled here with a zero timeout.
                while (!stopThread.WaitOne(TimeSpan.Zero) && device.IsOpen)
                {
                    if (xmodem == null)
                    {
                        // Flushes invalid bytes when the buffer filled up or when 350 ms have
                        // passed since the last invalid byte. The idle test stays true on every
                        // later pass, but OnInvalidBytes raises InvalidBytes only when something
                        // is buffered.
                        if (invalidBytesEvent.WaitOne(TimeSpan.Zero) || lastInvalidByteTick + MaxInvalidByteTimeout <= Environment.TickCount)
                        {
                            OnInvalidBytes();
                        }

                        lock (_syncActions)
                        {
                            if (Actions.Count > 0)
                            {
                                ProcessAction(Actions.First.Value);
                            }
                        }

                        //  ackCount can be incremented in other thread...
                        while (ackCount > 0)
                        {
                            // Each counted acknowledgement first pays off ackNeeded left by
                            // removed actions and only then is credited to the head action: with
                            // ackNeeded 2 and ackCount 3, two are absorbed and one reaches
                            // AckPacket. With ackNeeded 0 and an empty queue, the acknowledgement
                            // is discarded.
                            if (ackNeeded > 0)
                            {
                                Interlocked.Decrement(ref ackNeeded);
                            }
                            else
                            {
                                lock (_syncActions)
                                {
                                    if (Actions.Count > 0)
                                    {
                                        Actions.First.Value.AckPacket();
                                    }
                                }
                            }
                            Interlocked.Decrement(ref ackCount);
                        }

                        // At most one received packet is handled per pass.
                        PacketL7Pair receivedPacket;
                        lock (ReceivedPackets)
                        {
                            if (ReceivedPackets.Count > 0)
                            {
                                receivedPacket = ReceivedPackets.Dequeue();
                            }
                            else
                            {
                                receivedPacket = null;
                            }
                        }
                        if (receivedPacket != null && receivedPacket.First != null)
                        {
                            // Routing is by COT: 3 goes to PacketL7Spontaneous, 54 is treated as a
                            // request to this side, and every other value is offered to the head
                            // action.
                            switch (receivedPacket.First.COT)
                            {
                                case 3:
                                    OnSpontaneousPacket(receivedPacket.First);
                                    break;
                                case 54:
                                    // Only a GetData command with COT 54 is served; any other
                                    // packet with that COT is refused with an activation error
                                    // packet.
                                    if (receivedPacket.First.DataPointType == PacketL7DataPointType.Command && receivedPacket.First.ValueType == PacketL7ValueType.GetData)
                                    {
                                        ConnectionPacketEventArgs argument = new ConnectionPacketEventArgs(this, receivedPacket.First);
                                        OnPacketGetData(argument);
                                        if (argument.Cancel)
                                        {
                                            // Replies use this connection's SourceLogicalAddress
                                            // and go out with the settings the request arrived
                                            // with.
                                            PacketL7 errorPacket = PacketL7.CreateActivationErrorPacket(receivedPacket.First, SourceLogicalAddress);
                                            ChildLayer.SendPacket(errorPacket, receivedPacket.Second);
                                            OnPacketSent(errorPacket);
                                        }
                                        else
                                        {
                                            PacketL7 ackPacket = PacketL7.CreateActivationACKPacket(receivedPacket.First, SourceLogicalAddress);
                                            ChildLayer.SendPacket(ackPacket, receivedPacket.Second);
                                            OnPacketSent(ackPacket);
                                            // Each requested IOA gets its own value packet, built
                                            // with this connection's IOASize and the request's
                                            // IsService flag, and ActualDataNeeded decides whether
                                            // it is sent.
                                            foreach (PacketL7Data item in receivedPacket.First.Data)
                                            {
                                                PacketL7 reqPacket = PacketL7.CreateRequestedValuePacket(IOASize, SourceLogicalAddress, receivedPacket.First.IsService, new uint[] { item.IOA });
                                                argument = new ConnectionPacketEventArgs(this, reqPacket);
                                                OnActualDataNeeded(argument);
                                                if (!argument.Cancel)
                                                {
                                                    ChildLayer.SendPacket(argument.Packet, receivedPacket.Second);
                                                    OnPacketSent(argument.Packet as PacketL7);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        PacketL7 errorPacket = PacketL7.CreateActivationErrorPacket(receivedPacket.First, SourceLogicalAddress);
                                        ChildLayer.SendPacket(errorPacket, receivedPacket.Second);
                                        OnPacketSent(errorPacket);
                                    }
                                    break;
                                default:
                                    // With an empty action queue the packet is dropped and
                                    // PacketL7Unprocessed is not raised.
                                    lock (_syncActions)
                                    {
                                        if (Actions.Count > 0)
                                        {
                                            Action action = Actions.First.Value;
                                            bool ok;
                                            lock (action.SyncRoot)
                                            {
                                                ok = action.ProcessPacket(receivedPacket.First, receivedPacket.Second);
                                            }
                                            if (!ok)
                                            {
                                                OnPacketL7Unprocessed(receivedPacket.First);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }

                    // Outgoing bytes come from SendData normally and from XModemSendData while a
                    // transfer is attached; one buffer is written per pass.
                    if (xmodem == null)
                    {
                        lock (SendData)
                        {
                            if (SendData.Count > 0)
                            {
                                outBuffer = SendData.Dequeue();
                            }
                            else
                            {
                                outBuffer = null;
                            }
                        }
                    }
                    else
                    {
                        lock (xmodemLock)
                        {
                            if (XModemSendData.Count > 0)
                            {
                                outBuffer = XModemSendData.Dequeue();
                            }
                            else
                            {
                                outBuffer = null;
                            }
                        }
                    }
                    // IsOpen is checked again because the device can close during the pass.
                    if (outBuffer != null && outBuffer.Length > 0 && device.IsOpen)
                    {
                        device.Write(outBuffer, 0, outBuffer.Length);
                    }
                    Thread.Sleep(1);
                }
            }
            catch (IOException)
            {
                // Any IOException from the loop is reported with the Strings.ComPortNotExist
                // message instead of the exception itself.
                OnError(Strings.ComPortNotExist);
            }
            catch (Exception e)
            {
                OnError(e);
            }
            // The device is closed only if still open, but after a successful Open it is disposed
            // and Disconnected is reported on every exit from the loop.
            if (device.IsOpen)
            {
                InnerState = ConnectionState.Disconnecting;
                device.Close();
            }
            device.Dispose();
            InnerState = ConnectionState.Disconnected;
        }

        #region ILayer implementation


        /// <summary>
        /// Gets preceding layer.
        /// </summary>
        /// <value>
        /// <para>
        /// For compatibility with ILayer interface only.
        /// </para>
        /// Always returns null.
        /// </value>
        /// <remarks>This is the first layer.</remarks>
        public ILayer ParentLayer
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        /// <summary>
        /// Gets following layer.
        /// </summary>
        public ILayer ChildLayer
        {
            get
            {
                return layer4;
            }
            // The setter ignores its value, so ChildLayer always stays layer4.
            set
            {
            }
        }

        /// <summary>
        /// Gets or sets the maximum length of a segment of data without address information.
        /// </summary>
        /// <value>Value in bytes.</value>
        /// <remarks>This is not used in the creation of packets.</remarks>
        public int MaxDataSegmentLength { get { return (int)maxDataSegmentLength; } set { maxDataSegmentLength = (uint)value; } }

        /// <summary>
        /// Appends received packet.
        /// </summary>
        /// <param name="packet">A packet to append.</param>
        /// <param name="settings">Optional packet settings.</param>
        public void AppendPacket(IPacket packet, PacketSettings settings)
        {
            // Only PacketL7 is queued and other packet types are ignored; the worker loop takes
            // one queued packet per pass.
            PacketL7 p = packet as PacketL7;
            if (p != null)
            {
                lock (ReceivedPackets)
                {
                    ReceivedPackets.Enqueue(new PacketL7Pair(p, settings));
                }
            }
        }

        /// <summary>
        /// Appends received packets.
        /// </summary>
        /// <param name="data">Data that contains raw data to append.</param>
        /// <param name="settings">Optional packet settings.</param>
        public void AppendBytes(byte[] data, PacketSettings settings)
        {
            if (data != null)
            {
                AppendBytes(data, 0, data.Length, settings);
            }
        }

        /// <summary>
        /// Appends received packets.
        /// </summary>
        /// <param name="data">Data that contains raw data to append.</param>
        /// <param name="settings">Optional packet settings.</param>
        /// <param name="offset">The zero-based byte offset</param>
        /// <param name="count">The number of bytes to write</param>
        public void AppendBytes(byte[] data, int offset, int count, PacketSettings settings)
        {
            if (data == null)
            {
                return;
            }
            // count is clamped to what the array holds after offset: length 10, offset 4 and count
            // 100 process 6 bytes.
            count = Math.Min(data.Length - offset, count);
            lock (_syncAppend)
            {
                for (int i = offset; i < offset + count; i++)
                {
                    byte b = data[i];

                    // A frame starts only with byte 134 arriving while the buffer is empty; any
                    // other byte arriving between frames is dropped. The start byte stays in the
                    // buffer, so PacketL7.Parse reads it too.
                    if (b == 134 && parserStream.Length == 0)
                    {
                        parserStream.Position = 0;
                        parserStream.WriteByte(b);
                        parserLENexpected = true;
                        parserLenSize = 2;
                        parserExpectedLength = -1;
                    }
                    else if (parserLENexpected)
                    {
                        // The length takes two bytes, low byte first: 134, 0x05, 0x01 declares 5 +
                        // 1 * 256 = 261 body bytes.
                        parserStream.WriteByte(b);
                        if (parserExpectedLength < 0)
                        {
                            parserExpectedLength = b;
                        }
                        else
                        {
                            parserExpectedLength = b * 256 + parserExpectedLength;
                        }
                        parserLenSize--;
                        if (parserLenSize == 0)
                        {
                            parserLENexpected = false;
                        }
                    }
                    else if (parserExpectedLength > 0)
                    {
                        // Body bytes count the length down; at zero the whole frame, start and
                        // length bytes included, is parsed from position 0 with the current
                        // IOASize.
                        parserStream.WriteByte(b);
                        parserExpectedLength--;
                        if (parserExpectedLength == 0)
                        {
                            parserStream.Position = 0;
                            PacketL7 p = PacketL7.Parse(parserReader, IOASize);
                            // A frame that does not parse is dropped silently; in both cases the
                            // buffer is emptied for the next start byte.
                            if (p != null)
                            {
                                // PacketReceived fires before the packet is queued, on the thread
                                // that called AppendBytes.
                                OnPacketReceived(p);
                                AppendPacket(p, settings);
                            }
                            parserStream.SetLength(0);
                            parserStream.Position = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends packet.
        /// </summary>
        /// <param name="packet">A packet to send.</param>
        /// <param name="settings">Optional packet settings.</param>
        /// <remarks>This is the first layer and can not send packets. It throws <see cref="NotSupportedException"/>.</remarks>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        public void SendPacket(IPacket packet, PacketSettings settings)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends packets.
        /// </summary>
        /// <param name="data">Byte array containing the data to send.</param>
        /// <param name="settings">Optional packet settings.</param>
        public void SendBytes(byte[] data, PacketSettings settings)
        {
            if (data != null)
            {
                SendBytes(data, 0, data.Length, settings);
            }
        }

        /// <summary>
        /// Sends packets.
        /// </summary>
        /// <param name="data">Byte array containing the data to send.</param>
        /// <param name="offset">The zero-based byte offset</param>
        /// <param name="count">The number of bytes to write.</param>
        /// <param name="settings">Optional packet settings.</param>
        public void SendBytes(byte[] data, int offset, int count, PacketSettings settings)
        {
            if (data != null)
            {
                // The slice is copied into a new array, so the caller may reuse data at once; a
                // count of zero or less queues nothing, and an offset past the end makes the
                // clamped count negative.
                count = Math.Min(data.Length - offset, count);
                if (count > 0)
                {
                    byte[] dataToSend = new byte[count];
                    System.Array.Copy(data, offset, dataToSend, 0, count);
                    // Calls made on a thread named XModem.XModemThreadName while a transfer is
                    // attached go to XModemSendData; all others go to SendData, which the worker
                    // writes one buffer per pass.
                    if (xmodem != null && XModem.XModemThreadName.Equals(Thread.CurrentThread.Name))
                    {
                        lock (xmodemLock)
                        {
                            XModemSendData.Enqueue(dataToSend);
                        }
                    }
                    else
                    {
                        lock (SendData)
                        {
                            SendData.Enqueue(dataToSend);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For compatibility with ILayer interface only. Does nothing.
        /// </summary>
        /// <param name="value">Not used.</param>
        /// <param name="settings">Not used.</param>
        public void Reinitialize(bool value, PacketSettings settings)
        {
        }

        /// <summary>
        /// Disconnects connection.
        /// </summary>
        public void Dispose()
        {
            // Stops the worker, waiting up to 2.5 seconds, closes both layers, stops any attached
            // XModem and closes the frame reader, which also closes the stream it reads from.
            Disconnect();
            layer2.Close();
            layer4.Close();
            if (xmodem != null)
            {
                xmodem.Stop();
            }
            parserReader.Close();
        }

        #endregion


        /// <summary>
        /// Creates writing service binary action.
        /// </summary>
        /// <param name="IOA">IOA</param>
        /// <param name="RemoteFilename">Remote file name</param>
        /// <param name="buffer">Buffer with data.</param>
        /// <returns>Returns <see cref="Action"/> that implements writing file action with client/server file system.</returns>
        public Action CreateWriteServiceBinaryAction(uint IOA, string RemoteFilename, byte[] buffer)
        {
            // Builds an upload as a chain of sub-actions: a header awaiting activation ACK that
            // carries the total length and the remote file name, then one LongBinaryFragment per
            // chunk of buffer, then an empty fragment. IOA 1, 2, 12, 13 and 2800 map to named
            // action types and any other IOA to WriteFile; IOA 2800 sends its header as a Counter
            // instead of LongBinaryHeader.
            Action action = new Action(this);
            if (IOA == 1)
            {
                action.Type = ActionType.WriteSoftware;
            }
            else if (IOA == 2)
            {
                action.Type = ActionType.WriteConfiguration;
            }
            else if (IOA == 12)
            {
                action.Type = ActionType.WriteUsers;
            }
            else if (IOA == 13)
            {
                action.Type = ActionType.WriteCalibration;
            }
            else if (IOA == 2800)
            {
                action.Type = ActionType.WriteCalibration;
            }
            else
            {
                action.Type = ActionType.WriteFile;
            }
            action.RemoteFileName = RemoteFilename;
            action.Data = buffer;
            // Every Layer7Action here is constructed with action and only configured through a
            // local variable; the method returns action and not the sub-actions.
            Layer7Action act = new Layer7Action(action);

            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = true;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            if (IOA == 2800)
            {
                packet.ValueType = PacketL7ValueType.Counter;
            }
            else
            {
                packet.ValueType = PacketL7ValueType.LongBinaryHeader;
            }
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            // buffer must not be null, because its Length is read here.
            data.LongBinaryHeaderValue = (uint)buffer.Length;
            data.LongBinaryHeaderFileName = RemoteFilename;
            packet.Data.Add(data);

            act.Packet = packet;

            // Chunk size is MaxDataSegmentLength minus a fixed 6 bytes and the IOA width: the
            // defaults 200 and 2 give 192, so a 500-byte buffer goes out as 192, 192 and 116
            // bytes. The loop advances only while this value is positive.
            int n = MaxDataSegmentLength - 1 - 1 - 2 - IOASize - 2;
            int s = 0;
            while (s < buffer.Length)
            {
                int c = Math.Min(buffer.Length - s, n);
                act = new Layer7Action(action);
                // Fragments are Send sub-actions, which ProcessAction completes into
                // CompletedAckWait right after sending instead of waiting for a reply.
                act.Type = Layer7ActionType.Send;

                packet = new PacketL7(IOASize);
                packet.IsService = true;
                packet.DataPointType = PacketL7DataPointType.Command;
                packet.TimeStampPresent = false;
                packet.ValueType = PacketL7ValueType.LongBinaryFragment;
                packet.COT = 13;
                packet.COA = 0;

                data = new PacketL7Data(packet);
                data.IOA = IOA;
                data.Data = new byte[c];
                System.Array.Copy(buffer, s, data.Data, 0, c);
                packet.Data.Add(data);

                act.Packet = packet;

                s += c;
            }

            // An empty fragment follows the last chunk; for an empty buffer only the header and
            // this empty fragment are sent.
            act = new Layer7Action(action);
            act.Type = Layer7ActionType.Send;

            packet = new PacketL7(IOASize);
            packet.IsService = true;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.LongBinaryFragment;
            packet.COT = 13;
            packet.COA = 0;

            data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.Data = new byte[0];
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }

        /// <summary>
        /// Creates action that implements writing configuration in client/server file system.
        /// </summary>
        /// <param name="buffer">Buffer with configuration data.</param>
        /// <returns>Returns <see cref="Action"/> that implements writing configuration in client/server file system.</returns>
        public Action CreateSendConfigurationAction(byte[] buffer)
        {
            return CreateWriteServiceBinaryAction(2, string.Empty, buffer);
        }

        /// <summary>
        /// Creates action that implements writing users in client/server file system.
        /// </summary>
        /// <param name="buffer">Buffer with users data.</param>
        /// <returns>Returns <see cref="Action"/> that implements writing users in client/server file system.</returns>
        public Action CreateSendUsersAction(byte[] buffer)
        {
            return CreateWriteServiceBinaryAction(12, string.Empty, buffer);
        }

        /// <summary>
        /// Creates action that implements writing calibration table in client/server file system.
        /// </summary>
        /// <param name="buffer">Buffer with calibration data.</param>
        /// <returns>Returns <see cref="Action"/> that implements writing calibration table in client/server file system.</returns>
        public Action CreateSendCalibrationAction(byte[] buffer)
        {
            return CreateWriteServiceBinaryAction(13, string.Empty, buffer);
        }

        /// <summary>
        /// Creates action that implements writing software in client/server file system.
        /// </summary>
        /// <param name="buffer">Buffer with software data.</param>
        /// <returns>Returns <see cref="Action"/> that implements writing software in client/server file system.</returns>
        public Action CreateSendSoftwareAction(byte[] buffer)
        {
            return CreateWriteServiceBinaryAction(1, string.Empty, buffer);
        }

        /// <summary>
        /// Creates action that implements writing RFi modem software in client/server file system.
        /// </summary>
        /// <param name="buffer">Buffer with software data.</param>
        /// <returns>Returns <see cref="Action"/> that implements writing RFi modem software in client/server file system.</returns>
        public Action CreateSendRFiSoftwareAction(byte[] buffer)
        {
            // IOA 3001 is none of the named cases, so the action type is WriteFile.
            return CreateWriteServiceBinaryAction(3001, string.Empty, buffer);
        }

        
        /// <summary>
        /// Creates action that implements writing file in client/server file system.
        /// </summary>
        /// <param name="buffer">Buffer with file data.</param>
        /// <returns>Returns <see cref="Action"/> that implements writing file in client/server file system.</returns>
        public Action CreateSendEepromBinaryAction(byte[] buffer)
        {
            // IOA 24 also yields WriteFile as the action type.
            return CreateWriteServiceBinaryAction(24, string.Empty, buffer);
        }

        /// <summary>
        /// Creates action that implements reading file or data in client/server file system.
        /// </summary>
        /// <param name="IOA">IOA</param>
        /// <param name="RemoteFileName">File name to read.</param>
        /// <returns>Returns <see cref="Action"/> that implements reading file or data in client/server file system.</returns>
        /// <remarks>
        /// If the <paramref name="IOA"/> value is eqaual to 2, 12, 13 or 24 then this method is equal to <see cref="CreateReadConfigurationAction()"/>, <see cref="CreateReadUsersAction()"/>, <see cref="CreateReadCalibrationAction()"/> or <see cref="CreateReadEepromBinaryAction()"/>.
        /// </remarks>
        public Action CreateReadServiceBinaryAction(uint IOA, string RemoteFileName)
        {
            // Builds a download. When a file name is given, a first step names the file through
            // IOA 65 as a NUL-terminated string; then a GetData request with COT 54 for the IOA
            // awaits activation ACK, and a ReceiveOne step waits up to 30000 ms for the data. IOA
            // 1, 2, 12 and 13 map to named read types and anything else to ReadFile.
            Action action = new Action(this);
            if (IOA == 1)
            {
                action.Type = ActionType.ReadSoftware;
            }
            else if (IOA == 2)
            {
                action.Type = ActionType.ReadConfiguration;
            }
            else if (IOA == 12)
            {
                action.Type = ActionType.ReadUsers;
            }
            else if (IOA == 13)
            {
                action.Type = ActionType.ReadCalibration;
            }
            else
            {
                action.Type = ActionType.ReadFile;
            }

            if (RemoteFileName != null && RemoteFileName.Length > 0)
            {
                action.RemoteFileName = RemoteFileName;
                Layer7Action act = new Layer7Action(action);
                act.Type = Layer7ActionType.ReceiveActivationAck;

                PacketL7 packet = new PacketL7(IOASize);
                packet.IsService = true;
                packet.DataPointType = PacketL7DataPointType.Command;
                packet.TimeStampPresent = false;
                packet.ValueType = PacketL7ValueType.ShortBinary;
                packet.COT = 6;
                packet.COA = 0;

                PacketL7Data data = new PacketL7Data(packet);
                data.IOA = 65;
                // The NUL is appended before encoding; Encoding.Default depends on the platform
                // and system settings, so non-ASCII names may encode differently on different
                // machines.
                data.Data = System.Text.Encoding.Default.GetBytes(RemoteFileName + '\0');
                packet.Data.Add(data);

                act.Packet = packet;
            }

            Layer7Action action2 = new Layer7Action(action);
            action2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.GetData;
            packet2.COT = 54;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = IOA;
            data2.TimeFrom = 0;
            data2.TimeTo = 0;
            packet2.Data.Add(data2);

            action2.Packet = packet2;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveOne;
            act2.Timeout = 30000;
            return action;
        }

        /// <summary>
        /// Creates action that implements reading configuration in client/server file system.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements reading configuration in client/server file system.</returns>
        public Action CreateReadConfigurationAction()
        {
            return CreateReadServiceBinaryAction(2, null);
        }

        /// <summary>
        /// Creates action that implements reading users in client/server file system.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements reading users in client/server file system.</returns>
        public Action CreateReadUsersAction()
        {
            return CreateReadServiceBinaryAction(12, null);
        }

        /// <summary>
        /// Creates action that implements reading calibration table in client/server file system.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements reading calibration table in client/server file system.</returns>
        public Action CreateReadCalibrationAction()
        {
            return CreateReadServiceBinaryAction(13, null);
        }

        /// <summary>
        /// Creates action that implements writing file in client/server file system.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements writing file in client/server file system.</returns>
        public Action CreateReadEepromBinaryAction()
        {
            return CreateReadServiceBinaryAction(24, null);
        }

        /// <summary>
        /// Creates action that implements reading file header in client/server file system.
        /// </summary>
        /// <param name="RemoteFileName">File name to read.</param>
        /// <returns>Returns <see cref="Action"/> that implements reading file header in client/server file system.</returns>
        public Action CreateReadFileHeaderAction(string RemoteFileName)
        {
            // IOA 73 is not one of the named cases, so the action type is ReadFile.
            return CreateReadServiceBinaryAction(73, RemoteFileName);
        }

        /// <summary>
        /// Creates action that implements restarting device.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements restarting device.</returns>
        public Action CreateRestartDeviceAction()
        {
            // Three steps: digital 1 on service IOA 4 awaiting activation ACK, a 3000 ms Wait,
            // then a Reinit step that makes ProcessAction reinitialize layer4.
            Action action = new Action(this);
            action.Type = ActionType.Restart;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = true;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.Digital;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = 4;
            data.DigitalValue = 1;
            packet.Data.Add(data);

            act.Packet = packet;

            act = new Layer7Action(action);
            act.Type = Layer7ActionType.Wait;
            act.Timeout = 3000;
            act = new Layer7Action(action);
            act.Type = Layer7ActionType.Reinit;
            return action;
        }



        /// <summary>
        /// Creates action that implements setting device date and time.
        /// </summary>
        /// <param name="datetime">Date and time to set.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting device date and time.</returns>
        public Action CreateSetDateTimeAction(DateTime datetime)
        {
            // Sends the date as a Counter on service IOA 3, converted by
            // Utils.DateTimeToEvrivikTime, and completes on activation ACK.
            Action action = new Action(this);
            action.Type = ActionType.SetDateTime;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.Counter;
            packet2.COT = 6;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = 3;
            data2.CounterValue = Utils.DateTimeToEvrivikTime(datetime);
            packet2.Data.Add(data2);

            act2.Packet = packet2;
            return action;
        }

        /// <summary>
        /// Creates action that implements setting device transmitter state.
        /// </summary>
        /// <param name="state">Whether to switch on the transmitter.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting device transmitter state.</returns>
        public Action CreateSetModemStateAction(bool state)
        {
            // Uses a Send sub-action, so the action does not wait for an activation reply. The
            // Counter on IOA 2800 is 0xFFFFFFFF when state is true and 0xAA55AA55 otherwise.
            Action action = new Action(this);
            action.Type = ActionType.SetModemState;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.Send;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.Counter;
            packet2.COT = 6;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = 2800;
            if (state)
            {
                data2.CounterValue = 0xFFFFFFFF;
            }
            else
            {
                data2.CounterValue = 0xAA55AA55;
            }
            packet2.Data.Add(data2);

            act2.Packet = packet2;
            return action;
        }

        /// <summary>
        /// Creates action that implements demanding current date and time of device.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements demanding current date and time of device.</returns>
        public Action GetDateTime()
        {
            // Overload resolution picks the public CreateGetDataAction(bool, uint) because it
            // matches without expanding a params array, so 3 is the IOA and COA stays 0.
            return CreateGetDataAction(true, 3);
        }
        
        /// <summary>
        /// Creates action that implements demanding actual values for all device data points.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <returns>Returns <see cref="Action"/> that implements demanding actual values for all device data points.</returns>
        /// <remarks>Action returns packets, silently.</remarks>
        public Action CreateGetActualDataAction(bool isService)
        {
            // Requests all points with IOA 0 and COT 50, then waits up to 10000 ms for activation
            // cancelled; the data packets arriving meanwhile are offered to this action by the
            // worker loop.
            Action action = new Action(this);
            action.Type = ActionType.GetActualData;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = isService;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.GetData;
            packet2.COT = 50;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = 0;
            data2.TimeFrom = 0;
            data2.TimeTo = 0;
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationCancelled;
            act.Timeout = 10000;
            return action;
        }
        
        /// <summary>
        /// Creates action that implements demanding actual data from specific data point.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="IOA">IOA.</param>
        /// <returns>Returns <see cref="Action"/> that implements demanding actual data from specific data point.</returns>
        public Action CreateGetDataAction(bool isService, uint IOA)
        {
            // Requests one IOA with COT 54 and COA 0, awaits activation ACK, then adds a
            // ReceiveOne step with no timeout set here.
            Action action = new Action(this);
            action.Type = ActionType.GetData;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = isService;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.GetData;
            packet2.COT = 54;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = IOA;
            data2.TimeFrom = 0;
            data2.TimeTo = 0;
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            Layer7Action act3 = new Layer7Action(action);
            act3.Type = Layer7ActionType.ReceiveOne;
            return action;
        }

        /// <summary>
        /// Variant with an explicit COA and any number of IOAs in one request; an empty list sends
        /// a request with no data entries.
        /// </summary>
        private Action CreateGetDataAction(bool isService, uint COA, params uint[] IOAList)
        {
            Action action = new Action(this);
            action.Type = ActionType.GetData;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = isService;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.GetData;
            packet2.COT = 54;
            packet2.COA = COA;

            foreach (uint item in IOAList)
            {
                PacketL7Data data2 = new PacketL7Data(packet2);
                data2.IOA = item;
                data2.TimeFrom = 0;
                data2.TimeTo = 0;
                packet2.Data.Add(data2);
            }

            act2.Packet = packet2;

            Layer7Action act3 = new Layer7Action(action);
            act3.Type = Layer7ActionType.ReceiveOne;
            return action;
        }

        /// <summary>
        /// Creates action that implements demanding data archive.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="COA">Module number.</param>
        /// <param name="IOA">IOA of the queried data.</param>
        /// <param name="datefrom">Beginning of the period when the queried data was archived.</param>
        /// <param name="dateto">End of the period.</param>
        /// <returns>Returns <see cref="Action"/> that implements demanding data archive.</returns>
        /// <remarks>Action returns packets, silently.</remarks>
        public Action CreateGetArchiveDataAction(bool isService, uint COA, uint IOA, DateTime datefrom, DateTime dateto)
        {
            // Dates before Utils.MinEvrivikDateTime or after Utils.MaxEvrivikDateTime are replaced
            // by those limits before conversion; the request uses COT 55 and ends on activation
            // cancelled.
            Action action = new Action(this);
            action.Type = ActionType.GetArchiveData;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = isService;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.GetData;
            packet2.COT = 55;
            packet2.COA = COA;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = IOA;
            if (datefrom.CompareTo(Utils.MinEvrivikDateTime) < 0)
            {
                data2.TimeFrom = Utils.DateTimeToEvrivikTime(Utils.MinEvrivikDateTime);
            }
            else
            {
                data2.TimeFrom = Utils.DateTimeToEvrivikTime(datefrom);
            }
            if (dateto.CompareTo(Utils.MaxEvrivikDateTime) > 0)
            {
                data2.TimeTo = Utils.DateTimeToEvrivikTime(Utils.MaxEvrivikDateTime);
            }
            else
            {
                data2.TimeTo = Utils.DateTimeToEvrivikTime(dateto);
            }
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationCancelled;
            return action;
        }
        
        /// <summary>
        /// Creates action that implements demanding general data for event and alarm data points.
        /// </summary>
        /// <param name="COT">Cause of transmission value.</param>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="dateFrom">Beginning of the period of events filtering.</param>
        /// <param name="dateTo">End of the period of events filtering.</param>
        /// <returns>Returns <see cref="Action"/> that implements demanding general data for event and alarm data points.</returns>
        /// <remarks>Action returns packets, silently.</remarks>
        public Action CreateGetDataAction(uint COT, bool isService, DateTime dateFrom, DateTime dateTo)
        {
            // Unlike the archive request, dateFrom and dateTo are converted without clamping; the
            // COT is the caller's and IOA 0 covers all points.
            Action action = new Action(this);
            action.Type = ActionType.GetData;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = isService;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.GetData;
            packet2.COT = COT;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = 0;
            data2.TimeFrom = Utils.DateTimeToEvrivikTime(dateFrom);
            data2.TimeTo = Utils.DateTimeToEvrivikTime(dateTo);
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationCancelled;
            return action;
        }

        /// <summary>
        /// Creates action that copies file from one location to another.
        /// </summary>
        /// <param name="IOA">IOA.</param>
        /// <param name="SourceFileName">Source file name.</param>
        /// <param name="DestFileName">Destination file name.</param>
        /// <returns>Returns <see cref="Action"/> that implements copying file from one location to another.</returns>
        public Action CreateSourceDestFileAction(uint IOA, string SourceFileName, string DestFileName)
        {
            // Two steps awaiting activation ACK: the source name on IOA 65, then the destination
            // name on the given IOA, both NUL-terminated; action.Type is not set here.
            Action action = new Action(this);

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = true;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.ShortBinary;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = 65;
            data.Data = System.Text.Encoding.Default.GetBytes(SourceFileName + '\0');
            packet.Data.Add(data);

            act.Packet = packet;

            act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            packet = new PacketL7(IOASize);
            packet.IsService = true;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.ShortBinary;
            packet.COT = 6;
            packet.COA = 0;

            data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.Data = System.Text.Encoding.Default.GetBytes(DestFileName + '\0');
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }
        
        /// <summary>
        /// Creates action that implements setting digital value for selected data point.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="IOA">IOA.</param>
        /// <param name="value">Value to set.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting digital value for selected data point.</returns>
        public Action SetDigitalData(bool isService, uint IOA, byte value)
        {
            // The Set methods share one shape: a single command packet with COT 6 and COA 0
            // carrying one value on the IOA and completing on activation ACK; only the value type
            // and the value field differ.
            Action action = new Action(this);
            action.Type = ActionType.SetData;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.Digital;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.DigitalValue = value;
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }

        /// <summary>
        /// Creates action that implements setting double digital value for selected data point.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="IOA">IOA.</param>
        /// <param name="value">Value to set.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting double digital value for selected data point.</returns>
        public Action SetDoubleDigitalData(bool isService, uint IOA, byte value)
        {
            // Same as SetDigitalData but typed DoubleDigital; the byte still goes into
            // DigitalValue.
            Action action = new Action(this);
            action.Type = ActionType.SetData;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.DoubleDigital;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.DigitalValue = value;
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }

        /// <summary>
        /// Creates action that implements setting analog value for selected data point.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="IOA">IOA.</param>
        /// <param name="value">Value to set.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting analog value for selected data point.</returns>
        public Action SetAnalogData(bool isService, uint IOA, float value)
        {
            Action action = new Action(this);
            action.Type = ActionType.SetData;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.Analog;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.AnalogValue = value;
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }

        /// <summary>
        /// Creates action that implements setting counter value for selected data point.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="IOA">IOA.</param>
        /// <param name="value">Value to set.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting counter value for selected data point.</returns>
        public Action SetCounterData(bool isService, uint IOA, uint value)
        {
            Action action = new Action(this);
            action.Type = ActionType.SetData;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.Counter;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.CounterValue = value;
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }

        /// <summary>
        /// Creates action that implements setting long counter value for selected data point.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="IOA">IOA.</param>
        /// <param name="value">Value to set.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting long counter value for selected data point.</returns>
        public Action SetLongCounterData(bool isService, uint IOA, ulong value)
        {
            Action action = new Action(this);
            action.Type = ActionType.SetData;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.LongCounter;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.LongCounterValue = value;
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }

        /// <summary>
        /// Creates action that implements setting integer number for selected data point.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="IOA">IOA.</param>
        /// <param name="value">Value to set.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting integer number for selected data point.</returns>
        public Action SetIntegerData(bool isService, uint IOA, int value)
        {
            Action action = new Action(this);
            action.Type = ActionType.SetData;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.Integer;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.IntegerValue = value;
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }

        /// <summary>
        /// Creates action that implements setting binary buffer for selected data point.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="IOA">IOA.</param>
        /// <param name="binaryData">Buffer to set.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting binary buffer for selected data point.</returns>
        public Action SetShortBinaryData(bool isService, uint IOA, byte[] binaryData)
        {
            Action action = new Action(this);
            action.Type = ActionType.SetData;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.ShortBinary;
            packet.COT = 6;
            packet.COA = 0;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.Data = binaryData;
            packet.Data.Add(data);

            act.Packet = packet;
            return action;
        }

        /// <summary>
        /// Creates action that implements deleting file(s).
        /// </summary>
        /// <param name="filenames">File name(s).</param>
        /// <returns>Returns <see cref="Action"/> that implements deleting file(s).</returns>
        /// <remarks>Wildcard file names are permitted.</remarks>
        public Action CreateDeleteFilesAction(string[] filenames)
        {
            // Null or empty input returns null instead of an action; each name becomes its own IOA
            // 67 step, so files are deleted one request at a time in the order given.
            if (filenames == null || filenames.Length == 0)
            {
                return null;
            }
            Action action = new Action(this);
            action.Type = ActionType.None;

            foreach (string filename in filenames)
            {
                Layer7Action act2 = new Layer7Action(action);
                act2.Type = Layer7ActionType.ReceiveActivationAck;

                PacketL7 packet2 = new PacketL7(IOASize);
                packet2.IsService = true;
                packet2.DataPointType = PacketL7DataPointType.Command;
                packet2.TimeStampPresent = false;
                packet2.ValueType = PacketL7ValueType.ShortBinary;
                packet2.COT = 6;
                packet2.COA = 0;

                PacketL7Data data2 = new PacketL7Data(packet2);
                data2.IOA = 67;
                data2.Data = System.Text.Encoding.Default.GetBytes(filename + '\0');
                packet2.Data.Add(data2);

                act2.Packet = packet2;
            }
            return action;
        }

        /// <summary>
        /// Creates action that implements getting free space on a server.
        /// </summary>
        /// <param name="filename">File name.</param>
        /// <returns>Returns action that implements getting free space on a server.</returns>
        public Action CreateGetFreeSpaceAction(string filename)
        {
            // Names the file through IOA 65, then requests IOA 68 with GetData and waits for one
            // reply; the name is stored as both RemoteFileName and LocalFileName.
            Action action = new Action(this);
            action.RemoteFileName = filename;
            action.LocalFileName = filename;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.ShortBinary;
            packet2.COT = 6;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = 65;
            data2.Data = System.Text.Encoding.Default.GetBytes(filename + '\0');
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.GetData;
            packet2.COT = 54;
            packet2.COA = 0;

            data2 = new PacketL7Data(packet2);
            data2.IOA = 68;
            data2.TimeFrom = 0;
            data2.TimeTo = 0;
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            Layer7Action act3 = new Layer7Action(action);
            act3.Type = Layer7ActionType.ReceiveOne;
            return action;
        }
        
        /// <summary>
        /// Creates action that implements device startup (deprecated).
        /// </summary>
        /// <param name="filename">file name</param>
        /// <returns>Returns action that implements device startup.</returns>
        public Action CreateFormatDriveAction(string filename)
        {
            // Sends the name on IOA 72 with a 30000 ms timeout for its ACK, then the same restart,
            // 3000 ms Wait and Reinit steps as CreateRestartDeviceAction.
            Action action = new Action(this);
            action.Type = ActionType.SetData;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.ShortBinary;
            packet2.COT = 6;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = 72;
            data2.Data = System.Text.Encoding.Default.GetBytes(filename + '\0');
            packet2.Data.Add(data2);
            act2.Timeout = 30000;
            act2.Packet = packet2;

            act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.Digital;
            packet2.COT = 6;
            packet2.COA = 0;

            data2 = new PacketL7Data(packet2);
            data2.IOA = 4;
            data2.DigitalValue = 1;
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.Wait;
            act2.Timeout = 3000;
            act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.Reinit;
            return action;
        }
        
        /// <summary>
        /// Creates action that implements setting baudrate.
        /// </summary>
        /// <param name="baudrateId">Baudrate id.</param>
        /// <returns>Returns <see cref="Action"/> that implements setting baudrate.</returns>
        public Action CreateSetBaudrateAction(int baudrateId)
        {
            // Starts from SetCounterData on service IOA 18, then adds a restart command on IOA 4
            // and a 3000 ms Wait; unlike CreateRestartDeviceAction, no Reinit step follows.
            Action action = SetCounterData(true, 18, (uint)baudrateId);

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.Digital;
            packet2.COT = 6;
            packet2.COA = 0;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = 4;
            data2.DigitalValue = 1;
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.Wait;
            act2.Timeout = 3000;
            return action;
        }

        /// <summary>
        /// Creates action that implements getting long binary data.
        /// </summary>
        /// <param name="isService">Whether to use service data points.</param>
        /// <param name="COA">COA</param>
        /// <param name="IOA">IOA.</param>
        /// <returns>Returns <see cref="Action"/> that implements getting long binary data. The IOA should be 11 (system variables), 16 (security log).</returns>
        public Action GetLongBinaryData(bool isService, uint COA, uint IOA)
        {
            // Requests one IOA with COT 54 and the caller's COA, then waits up to 30000 ms for a
            // single reply; the action type is ReadFile.
            Action action = new Action(this);
            action.Type = ActionType.ReadFile;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet = new PacketL7(IOASize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Command;
            packet.TimeStampPresent = false;
            packet.ValueType = PacketL7ValueType.GetData;
            packet.COT = 54;
            packet.COA = COA;

            PacketL7Data data = new PacketL7Data(packet);
            data.IOA = IOA;
            data.TimeFrom = 0;
            data.TimeTo = 0;
            packet.Data.Add(data);

            act.Packet = packet;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveOne;
            act2.Timeout = 30000;
            return action;
        }

        /// <summary>
        /// Creates action that implements reading data point data.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements reading data point data.</returns>
        public Action CreateReadSystemVariablesAction()
        {
            return GetLongBinaryData(true, 0, 11);
        }

        /// <summary>
        /// Creates action that implements reading security log file.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements reading security log file.</returns>
        public Action CreateReadSecurityLogAction()
        {
            return GetLongBinaryData(true, 0, 16);
        }

        /// <summary>
        /// Creates action that implements reading system log file.
        /// </summary>
        /// <param name="COA">COA.</param>
        /// <param name="datefrom">Beginning of the period when the queried data was archived.</param>
        /// <param name="dateto">End of the period.</param>
        /// <returns>Returns <see cref="Action"/> that implements reading system log file.</returns>
        public Action CreateReadSystemLogAction(uint COA, DateTime datefrom, DateTime dateto)
        {
            // Same clamped date range as CreateGetArchiveDataAction but fixed to service IOA 10,
            // ending on a long binary reply or activation cancelled.
            Action action = new Action(this);
            action.Type = ActionType.GetArchiveData;

            Layer7Action act2 = new Layer7Action(action);
            act2.Type = Layer7ActionType.ReceiveActivationAck;

            PacketL7 packet2 = new PacketL7(IOASize);
            packet2.IsService = true;
            packet2.DataPointType = PacketL7DataPointType.Command;
            packet2.TimeStampPresent = false;
            packet2.ValueType = PacketL7ValueType.GetData;
            packet2.COT = 55;
            packet2.COA = COA;

            PacketL7Data data2 = new PacketL7Data(packet2);
            data2.IOA = 10;
            if (datefrom.CompareTo(Utils.MinEvrivikDateTime) < 0)
            {
                data2.TimeFrom = Utils.DateTimeToEvrivikTime(Utils.MinEvrivikDateTime);
            }
            else
            {
                data2.TimeFrom = Utils.DateTimeToEvrivikTime(datefrom);
            }
            if (dateto.CompareTo(Utils.MaxEvrivikDateTime) > 0)
            {
                data2.TimeTo = Utils.DateTimeToEvrivikTime(Utils.MaxEvrivikDateTime);
            }
            else
            {
                data2.TimeTo = Utils.DateTimeToEvrivikTime(dateto);
            }
            packet2.Data.Add(data2);

            act2.Packet = packet2;

            Layer7Action act = new Layer7Action(action);
            act.Type = Layer7ActionType.ReceiveLongBinaryOrActivationCancelled;
            return action;
        }

        /// <summary>
        /// Creates action that implements closing connection.
        /// </summary>
        /// <returns>Returns <see cref="Action"/> that implements closing connection.</returns>
        public Action CreateCloseConnectionAction()
        {
            // Has no sub-actions; ProcessAction marks it CompletedOK the first time it is at the
            // head of the queue while layer4 is authenticated.
            Action action = new Action(this);
            action.Type = ActionType.CloseConnection;
            return action;
        }

        public delegate void FileReceivedEventHandler(object sender, BinaryBuffer buffer);

        /// <summary>
        /// Handlers receive a copy made by MemoryStream.ToArray, so they may keep the array after
        /// the buffer is emptied.
        /// </summary>
        public delegate void InvalidBytesEventHandler(object sender, byte[] bytes);

        public delegate void PacketEventHandler(object sender, PacketL7 Packet);
    }
}
