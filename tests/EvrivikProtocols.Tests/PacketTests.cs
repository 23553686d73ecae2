/*
 * Tests packet encoding and the Connection's receive path without a network. PacketL7 frames are
 * built, fed to AppendBytes in pieces and parsed back. Layer 2 and layer 4 frames reach the
 * connection through a subclass that calls its DataReceived handler with a queue-backed device,
 * and acknowledgements are observed through the sent-packet events. Helpers fill and print items
 * per value type, so sent and received items compare as strings. Actions are completed by feeding
 * them the replies built by the PacketL7 factories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;
using Action = Evrivik.Protocols.Action;

namespace EvrivikProtocols.Tests
{
    /// <summary>
    /// The packet rules the protocol tests rest on: layer 7 format and framing, layer 2 CRC,
    /// layer 4 credentials, the reply factories and the actions fed by them.
    /// </summary>
    public class PacketTests
    {
        /// <summary>
        /// Bytes arriving from a device; Connection reads them as from a port.
        /// </summary>
        private class FakeDevice : IPhysicalDevice
        {
            /// <summary>
            /// Holds the bytes of all frames in order, so Read hands them out as one stream
            /// whatever the frame boundaries.
            /// </summary>
            private readonly Queue<byte> bytes = new Queue<byte>();
            public FakeDevice(params byte[][] frames) { foreach (byte[] f in frames) foreach (byte b in f) bytes.Enqueue(b); }
            public bool IsOpen { get { return true; } }
            public int BytesToRead { get { return bytes.Count; } }
            /// <summary>
            /// Returns up to count bytes, fewer when the queue runs short, and 0 once it is empty.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                int n = Math.Min(count, bytes.Count);
                for (int i = 0; i < n; i++) buffer[offset + i] = bytes.Dequeue();
                return n;
            }
            public int ReadByte() { throw new NotSupportedException(); }
            public void WriteByte(byte b) { throw new NotSupportedException(); }
            public void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public void Open() { }
            public void Close() { }
            public void Dispose() { }
            /// <summary>
            /// Subscriptions are ignored; data reaches the connection only when a test calls
            /// Receive.
            /// </summary>
            public event PhysicalDeviceDataReceivedEventHandler DataReceived { add { } remove { } }
        }

        /// <summary>
        /// Lets a test hand received bytes to the connection as its device would.
        /// </summary>
        private class DeviceConnection : Connection
        {
            /// <summary>
            /// Calls the connection's data-received handler directly with the given device, as that
            /// device's own event would.
            /// </summary>
            public void Receive(IPhysicalDevice device) { DataReceived(device, EventArgs.Empty); }
        }

        /// <summary>
        /// Feeds one frame to a fresh connection and returns the single PacketL7 it raises;
        /// Assert.Single fails if the frame yields no packet or several.
        /// </summary>
        private static PacketL7 ReceiveThroughConnection(byte[] frame)
        {
            using (Connection connection = new Connection())
            {
                List<PacketL7> received = new List<PacketL7>();
                connection.PacketL7Received += (s, p) => received.Add(p);
                // In two pieces split inside the length field, as a stream may deliver it.
                connection.AppendBytes(frame, 0, 2, null);
                // This call has to complete the frame buffered by the first one, so the test shows
                // that partial bytes are kept between calls.
                connection.AppendBytes(frame, 2, frame.Length - 2, null);
                Assert.Single(received);
                return received[0];
            }
        }

        /// <summary>
        /// Sets a value that depends on the item index i, so the two items differ; for Analog, i =
        /// 0 gives -12.625 and i = 1 gives -25.25. For None nothing is set.
        /// </summary>
        private static void Fill(PacketL7Data d, PacketL7ValueType type, uint i)
        {
            switch (type)
            {
                case PacketL7ValueType.Digital:
                case PacketL7ValueType.DoubleDigital: d.DigitalValue = (byte)(1 + i); break;
                case PacketL7ValueType.Analog: d.AnalogValue = -12.625f * (i + 1); break;
                case PacketL7ValueType.Double:
                // Double items are filled through LongCounterValue as well, and Value reads them
                // back the same way.
                case PacketL7ValueType.LongCounter: d.LongCounterValue = 0x123456789ABCDEF0UL + i; break;
                // The counter values are 0xFFFFFFF0 and 0xFFFFFFF1, near the top of the 32-bit
                // range, so any loss of sign or width would show.
                case PacketL7ValueType.Counter: d.CounterValue = 0xFFFFFFF0u + i; break;
                case PacketL7ValueType.Integer: d.IntegerValue = -100000 - (int)i; break;
                // The text carries its own trailing zero byte: "cfg0" plus the terminator makes
                // five bytes.
                case PacketL7ValueType.ShortBinary: d.Data = Encoding.ASCII.GetBytes("cfg" + i + "\0"); break;
                case PacketL7ValueType.LongBinaryHeader: d.LongBinaryHeaderValue = 70000 + i; d.LongBinaryHeaderFileName = "dir/file" + i; break;
                // Only the first fragment carries data: 300 bytes that run 0..255 and then wrap to
                // 0..43. The second fragment is empty.
                case PacketL7ValueType.LongBinaryFragment: d.Data = i == 0 ? Enumerable.Range(0, 300).Select(x => (byte)x).ToArray() : new byte[0]; break;
                case PacketL7ValueType.GetData: d.TimeFrom = 600000000 + i; d.TimeTo = 700000000 + i; break;
            }
        }

        /// <summary>
        /// Renders a value as text in the same way for sent and received items, so whole lists
        /// compare in one assertion. Analog uses "R", so a float prints with enough digits to
        /// round-trip, and binary items append FragmentLength.
        /// </summary>
        private static string Value(PacketL7Data d, PacketL7ValueType type)
        {
            switch (type)
            {
                case PacketL7ValueType.Digital:
                case PacketL7ValueType.DoubleDigital: return d.DigitalValue.ToString();
                case PacketL7ValueType.Analog: return d.AnalogValue.ToString("R");
                case PacketL7ValueType.Double:
                case PacketL7ValueType.LongCounter: return d.LongCounterValue.ToString();
                case PacketL7ValueType.Counter: return d.CounterValue.ToString();
                case PacketL7ValueType.Integer: return d.IntegerValue.ToString();
                case PacketL7ValueType.ShortBinary:
                case PacketL7ValueType.LongBinaryFragment: return BitConverter.ToString(d.Data) + "/" + d.FragmentLength;
                case PacketL7ValueType.LongBinaryHeader: return d.LongBinaryHeaderValue + ":" + d.LongBinaryHeaderFileName;
                case PacketL7ValueType.GetData: return d.TimeFrom + "-" + d.TimeTo;
                // For None and any other type an item compares by IOA only.
                default: return "";
            }
        }

        [Theory]
        [InlineData(PacketL7ValueType.None, 5u)]
        [InlineData(PacketL7ValueType.Digital, 3u)]
        [InlineData(PacketL7ValueType.DoubleDigital, 6u)]
        [InlineData(PacketL7ValueType.Analog, 7u)]
        [InlineData(PacketL7ValueType.Double, 10u)]
        [InlineData(PacketL7ValueType.Counter, 0x46u)]
        [InlineData(PacketL7ValueType.LongCounter, 50u)]
        [InlineData(PacketL7ValueType.Integer, 3u)]
        [InlineData(PacketL7ValueType.ShortBinary, 6u)]
        [InlineData(PacketL7ValueType.LongBinaryHeader, 55u)]
        [InlineData(PacketL7ValueType.LongBinaryFragment, 13u)]
        [InlineData(PacketL7ValueType.GetData, 54u)]
        public void PacketL7_RoundTripsThroughConnectionFraming(PacketL7ValueType type, uint cot)
        {
            // Every case, None included, sends two items whose IOAs are 0xFE01 and 0xFE02.
            PacketL7 sent = new PacketL7(2);
            sent.ValueType = type;
            sent.COT = cot;
            sent.COA = 3;
            // IsService is set for every COT except 3, so both values of the flag go through the
            // round trip.
            sent.IsService = cot != 3;
            sent.DataPointType = PacketL7DataPointType.Parameter;
            for (uint i = 0; i < 2; i++)
            {
                PacketL7Data d = new PacketL7Data(sent);
                d.IOA = 0xFE01 + i;
                Fill(d, type, i);
                sent.Data.Add(d);
            }
            byte[] frame = sent.ToBytes();
            // A frame starts with 0x86 followed by a little-endian 16-bit length that counts
            // everything after these three bytes; a 40-byte frame, for example, holds 37 there.
            Assert.Equal(0x86, frame[0]);
            Assert.Equal(frame.Length - 3, frame[1] + 256 * frame[2]);

            PacketL7 got = ReceiveThroughConnection(frame);

            Assert.Equal(type, got.ValueType);
            Assert.Equal(cot, got.COT);
            Assert.Equal(3u, got.COA);
            Assert.Equal(sent.IsService, got.IsService);
            Assert.Equal(PacketL7DataPointType.Parameter, got.DataPointType);
            Assert.False(got.TimeStampPresent);
            Assert.Equal(sent.Data.Select(d => d.IOA + "=" + Value(d, type)), got.Data.Select(d => d.IOA + "=" + Value(d, type)));
            // Encoding the parsed packet again must give identical bytes, so parsing neither loses
            // nor reorders any field.
            Assert.Equal(frame, got.ToBytes());
        }

        [Fact]
        public void PacketL7_CarriesItsTimeStampWhenPresent()
        {
            PacketL7 sent = new PacketL7(2);
            sent.ValueType = PacketL7ValueType.Analog;
            sent.COT = 3;
            // With TimeStampPresent set, the timestamp is encoded and must parse back equal.
            sent.TimeStampPresent = true;
            sent.TimeStamp = new DateTime(2021, 6, 30, 23, 59, 58);
            PacketL7Data d = new PacketL7Data(sent);
            d.IOA = 100;
            d.AnalogValue = 21.5f;
            sent.Data.Add(d);

            PacketL7 got = ReceiveThroughConnection(sent.ToBytes());

            Assert.True(got.TimeStampPresent);
            Assert.Equal(new DateTime(2021, 6, 30, 23, 59, 58), got.TimeStamp);
            Assert.Equal(21.5f, got.Data[0].AnalogValue);
        }

        [Fact]
        public void Connection_DropsAFrameWhoseLengthDoesNotMatchItsItems_AndReadsTheNext()
        {
            // The single item gets the counter value 9600, which identifies the valid packet once
            // it is read after the bad frame.
            PacketL7 good = PacketL7.CreateRequestedValuePacket(2, 1, false, new uint[] { 18 });
            good.ValueType = PacketL7ValueType.Counter;
            good.Data[0].CounterValue = 9600;
            byte[] valid = good.ToBytes();
            // One byte more than the items take: the frame is read whole, then refused.
            byte[] bad = valid.Concat(new byte[] { 0 }).ToArray();
            // Raising the low length byte makes the length cover the extra byte, so the reader
            // takes the whole bad frame and the item parse refuses it. This works because the low
            // byte of this short frame is below 255.
            bad[1]++;

            using (Connection connection = new Connection())
            {
                List<PacketL7> received = new List<PacketL7>();
                connection.PacketL7Received += (s, p) => received.Add(p);
                // Both frames arrive in one buffer, and only the second packet is raised, so
                // dropping the bad frame must not consume the start of the good one.
                connection.AppendBytes(bad.Concat(valid).ToArray(), null);

                Assert.Single(received);
                Assert.Equal(9600u, received[0].Data[0].CounterValue);
            }
        }

        /// <summary>
        /// Wraps a PacketL7 in a layer 4 data packet with the given id, and that packet in a layer
        /// 2 frame with default headers.
        /// </summary>
        private static PacketL2 L2Frame(uint id, PacketL7 packet)
        {
            PacketL4 l4 = new PacketL4();
            l4.Control = PacketL4.CTR_Data;
            l4.Id = id;
            l4.Data = packet.ToBytes();
            PacketL2 l2 = new PacketL2();
            l2.Data = l4.ToBytes();
            return l2;
        }

        /// <summary>
        /// Builds a one-item digital packet with COT 3, marked by the given COA so tests can tell
        /// received packets apart.
        /// </summary>
        private static PacketL7 Spontaneous(uint coa)
        {
            PacketL7 p = new PacketL7(2);
            p.ValueType = PacketL7ValueType.Digital;
            p.COT = 3;
            p.COA = coa;
            PacketL7Data d = new PacketL7Data(p);
            d.IOA = 7;
            d.DigitalValue = 1;
            p.Data.Add(d);
            return p;
        }

        [Fact]
        public void PacketL2_FrameEndsInItsCrc_AndParsesBackWithTheHeaders()
        {
            PacketL2 l2 = new PacketL2();
            // A two-byte length field and the long header types put addresses into the frame, and
            // the parse below must read them back.
            l2.LengthSize = 2;
            l2.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
            l2.Layer3HeaderType = PacketL2.CTR_L3_LongSSP;
            l2.DestinationPhysicalAddress = 0x1234;
            l2.SourcePhysicalAddress = 0x0102;
            l2.DestinationLogicalAddress = 5;
            l2.SourceLogicalAddress = 6;
            l2.Data = new byte[] { 1, 0, 0xAA, 0x55 };
            byte[] frame = l2.ToBytes();

            // The CRC ends the frame: CRC-16/MODBUS from the control byte to the end of the data.
            Assert.Equal(new byte[] { 0xA5, 0xF5, 13, 0, 0x34, 0x12, 0x02, 0x01, 5, 5, 0, 6, 0, 1, 0, 0xAA, 0x55, 0x99, 0xB9 }, frame);

            PacketL2 back = PacketL2.Parse(frame);
            // Parse keeps the received CRC and computes its own, so equal values mean the frame
            // checks out.
            Assert.Equal(back.ReceivedCRC16, back.ComputedCRC16);
            Assert.Equal(0x1234u, back.DestinationPhysicalAddress);
            Assert.Equal(6u, back.SourceLogicalAddress);
            Assert.Equal(PacketL2.Protocol2_SSP, back.Layer2Protocol);
            Assert.Equal(l2.Data, back.Data);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Connection_TakesFramesUpThroughLayers2And4_OnlyWithAMatchingCrc(bool firstCorrupt)
        {
            // Each frame carries a distinct COA. In the corrupt case both frames carry id 0, so
            // once the first is dropped the second is still the id expected next.
            byte[] first = L2Frame(0, Spontaneous(1)).ToBytes();
            byte[] second = L2Frame(firstCorrupt ? 0u : 1u, Spontaneous(2)).ToBytes();
            if (firstCorrupt)
                first[first.Length - 5] ^= 0x01;

            using (DeviceConnection connection = new DeviceConnection())
            {
                List<uint> received = new List<uint>();
                List<PacketL4> sent = new List<PacketL4>();
                // Handlers lock their lists, and the polling loop and the assertions take the same
                // locks.
                connection.PacketL7Received += (s, p) => { lock (received) received.Add(p.COA); };
                connection.PacketL4Sent += (s, p) => { lock (sent) sent.Add(p); };
                connection.Receive(new FakeDevice(first, second));

                // The acknowledgement of the last accepted id marks the end of processing; the
                // loop waits for it at most 300 × 10 ms.
                uint lastId = firstCorrupt ? 0u : 1u;
                for (int i = 0; i < 300; i++)
                {
                    lock (sent)
                        if (sent.Any(p => p.Id == lastId))
                            break;
                    Thread.Sleep(10);
                }

                // A frame with a bad CRC raises nothing, so only COA 2 arrives when the first
                // frame is corrupt.
                lock (received)
                    Assert.Equal(firstCorrupt ? new uint[] { 2 } : new uint[] { 1, 2 }, received);
                // Each data packet in order is acknowledged (window 1).
                lock (sent)
                    Assert.Equal(firstCorrupt ? "2:0:0" : "2:0:0,2:1:0", string.Join(",", sent.Select(p => p.Control + ":" + p.Id + ":" + p.Type)));
            }
        }

        [Fact]
        public void PeerSettingsPacket_TakesItsId_SoTheDataAfterItGoesUpAndIsAcknowledged()
        {
            // The peer's layer 4 after its reinitialisation with a window of two: the settings
            // packet (window 2, timeout 5000 ms) with id 0, then data with ids 1 and 2.
            PacketL2 setup = new PacketL2();
            // After the window byte, 0x88 and 0x13 give 5000 read little-endian: 0x13 × 256 +
            // 0x88.
            setup.Data = new PacketL4 { Control = PacketL4.CTR_Setup, Id = 0, Data = new byte[] { 2, 0x88, 0x13, 0, 0 } }.ToBytes();

            using (DeviceConnection connection = new DeviceConnection())
            {
                List<uint> received = new List<uint>();
                List<PacketL4> sent = new List<PacketL4>();
                connection.PacketL7Received += (s, p) => { lock (received) received.Add(p.COA); };
                connection.PacketL4Sent += (s, p) => { lock (sent) sent.Add(p); };
                // All three frames arrive in one read: settings with id 0, then data with ids 1
                // and 2.
                connection.Receive(new FakeDevice(setup.ToBytes(), L2Frame(1, Spontaneous(1)).ToBytes(), L2Frame(2, Spontaneous(2)).ToBytes()));

                // Waits until both packets have arrived and at least one acknowledgement has been
                // sent; both lists are read under their locks in one check.
                Assert.True(Link.WaitFor(() => { lock (received) lock (sent) return received.Count == 2 && sent.Count > 0; }));
                Assert.Equal(new uint[] { 1, 2 }, received);
                // One acknowledgement for the window of two: the settings packet and data 1.
                lock (sent)
                    Assert.Equal("2:1:0", string.Join(",", sent.Select(p => p.Control + ":" + p.Id + ":" + p.Type)));
            }
        }

        [Fact]
        public void Layer4_SendsTheGivenRangeOfTheArray()
        {
            using (Connection child = new Connection())
            using (Layer4 layer4 = new Layer4(child, null))
            {
                List<PacketL4> sent = new List<PacketL4>();
                layer4.PacketSent += (s, p) => { lock (sent) sent.Add(p); };
                // Offset 2 and count 3 select bytes 3, 4 and 5 of the six, and those must make up
                // the packet's whole data.
                layer4.SendBytes(new byte[] { 1, 2, 3, 4, 5, 6 }, 2, 3, null);

                // Polled because PacketSent may be raised after SendBytes returns.
                Assert.True(Link.WaitFor(() => { lock (sent) return sent.Count > 0; }));
                Assert.Equal(new byte[] { 3, 4, 5 }, sent[0].Data);
            }
        }

        [Fact]
        public void TelitModem_FramesCarryTheModuleAddressAndRssi_BothWays()
        {
            RFiTelitCommSettings settings = new RFiTelitCommSettings();
            settings.PortName = "/dev/ttyNoSuchTelit";
            settings.PhysicalAddress = 0x0010;
            settings.LogicalAddress = 0x0011;
            settings.DestinationPhysicalAddress = 0x0200;
            settings.DestinationLogicalAddress = 0x0201;
            // The incoming frame is addressed from the configured destination to this module's own
            // physical and logical addresses.
            PacketL2 l2 = L2Frame(0, Spontaneous(4));
            l2.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
            l2.Layer3HeaderType = PacketL2.CTR_L3_LongSSP;
            l2.DestinationPhysicalAddress = 0x0010;
            l2.SourcePhysicalAddress = 0x0200;
            l2.DestinationLogicalAddress = 0x0011;
            l2.SourceLogicalAddress = 0x0201;
            TelitPacket fromModem = new TelitPacket();
            // The modem packet's address is the sender's physical address, 0x0200, which is 512.
            fromModem.Address = 0x0200;
            fromModem.Packet = l2;
            // RFFlags 0x80 (on by default): the module appends the RSSI, here -60 dBm.
            byte[] bytes = fromModem.ToBytes().Concat(new byte[] { 0xC4 }).ToArray();

            using (DeviceConnection connection = new DeviceConnection())
            {
                List<TelitPacket> received = new List<TelitPacket>();
                List<TelitPacket> sent = new List<TelitPacket>();
                List<uint> packets = new List<uint>();
                connection.Error += (s, e) => { };
                connection.TelitPacketReceived += (s, p) => received.Add(p);
                connection.TelitPacketSent += (s, p) => { lock (sent) sent.Add(p); };
                connection.PacketL7Received += (s, p) => packets.Add(p.COA);
                // Connect with these settings gives the connection type RFi, asserted below, and
                // the acknowledgement is expected to go to the configured destination; the frame
                // itself arrives through Receive.
                connection.Connect(settings);
                connection.Receive(new FakeDevice(bytes));
                for (int i = 0; i < 300; i++)
                {
                    lock (sent)
                        if (sent.Count > 0)
                            break;
                    Thread.Sleep(10);
                }

                Assert.Equal(ConnectionType.RFi, connection.Type);
                // The address prints as 512, and the appended byte reads back as an RSSI of -60.
                Assert.Equal("512:-60", string.Join(",", received.Select(p => p.Address + ":" + p.RSSI)));
                Assert.Equal(new uint[] { 4 }, packets);
                // The layer 4 acknowledgement goes back to the module addressed by its Telit
                // address, with a long preamble as nothing was sent to it before.
                TelitPacket ack = sent[0];
                Assert.Equal(0x0200u, ack.Address);
                Assert.Equal(TelitPacketPreambleType.Long, ack.PreambleType);
                // The encoded packet begins with the address, high byte first: 0x0200 gives 0x02,
                // 0x00.
                Assert.Equal(new byte[] { 0x02, 0x00 }, ack.ToBytes().Take(2));
                Assert.Equal(0x0201u, ack.Packet.DestinationLogicalAddress);
                Assert.Equal(PacketL4.CTR_Ack, PacketL4.Parse(ack.Packet.Data).Control);
            }
        }

        [Fact]
        public void PacketL4_CredentialsBlock_IsEnciphered_AndReadBack()
        {
            PacketL4 auth = new PacketL4();
            auth.Control = PacketL4.CTR_Authorization;
            auth.Id = 3;
            auth.UserName = "4021";
            auth.Password = "secret";
            // Encoding twice shows whether each encoding produces fresh bytes.
            byte[] a = auth.ToBytes();
            byte[] b = auth.ToBytes();

            // The block has a fixed size, two leading bytes plus MaxCredentialsLength, whatever
            // the lengths of the name and password.
            Assert.Equal(2 + PacketL4.MaxCredentialsLength, a.Length);
            // A fresh nonce leads the block, so the same credentials never look the same.
            Assert.NotEqual(a.Skip(2), b.Skip(2));
            // The enciphered password must not appear as text in the frame either.
            Assert.DoesNotContain(PacketL4.EncryptPassword("secret"), Encoding.ASCII.GetString(a));

            foreach (byte[] frame in new[] { a, b })
            {
                PacketL4 back = PacketL4.Parse(frame);
                Assert.Equal(PacketL4.CTR_Authorization, back.Control);
                Assert.Equal("4021", back.UserName);
                // Parse gives the password back in its enciphered form, not the plain one.
                Assert.Equal(PacketL4.EncryptPassword("secret"), back.EncryptedPassword);
            }
            // EncryptPassword output has the fixed length MaxPasswordLength and depends on letter
            // case: "secret" and "secreT" differ.
            Assert.Equal(PacketL4.MaxPasswordLength, PacketL4.EncryptPassword("secret").Length);
            Assert.NotEqual(PacketL4.EncryptPassword("secret"), PacketL4.EncryptPassword("secreT"));
        }

        [Theory]
        [InlineData(PacketL4.CTR_AuthorizationOK, 0, AccessRight.None)]
        [InlineData(PacketL4.CTR_AuthorizationOK, 2, AccessRight.Read | AccessRight.Write)]
        [InlineData(PacketL4.CTR_AuthorizationError, 9, AccessRight.Full)]
        public void PacketL4_AuthorizationResult_GivesTheAccessRight(uint control, int right, AccessRight expected)
        {
            // The minimal frame is control, a zero and the right value, plus four more bytes for
            // an OK reply; an error reply is cut to three bytes. Rights 0 and 2 give None and
            // Read|Write, and the error reply with 9 gives Full.
            PacketL4 back = PacketL4.Parse(new byte[] { (byte)control, 0, (byte)right, 1, 0, 0, 0 }.Take(control == PacketL4.CTR_AuthorizationOK ? 7 : 3).ToArray());
            Assert.Equal(expected, back.AccessRight);
        }

        [Fact]
        public void ActivationReplies_CarryCot7Or0x46_AndTheAckCompletesTheActionWithoutAnErrorCode()
        {
            using (Connection connection = new Connection())
            {
                // Once the action is added, its first step holds the request packet that the
                // replies are built from.
                Action action = connection.CreateSetDateTimeAction(new DateTime(2020, 1, 2, 3, 4, 5));
                List<Action> completed = new List<Action>();
                connection.ActionCompleted += (c, a) => completed.Add(a);
                connection.AddAction(action);

                PacketL7 request = action[0].Packet;
                // The ack is built from the request with COA 9; it keeps the request's value type
                // and item value, and its item has IOA 3.
                PacketL7 ack = PacketL7.CreateActivationACKPacket(request, 9);
                Assert.Equal(6u, request.COT);
                Assert.Equal(7u, ack.COT);
                Assert.Equal(9u, ack.COA);
                Assert.Equal(request.ValueType, ack.ValueType);
                Assert.Equal(3u, ack.Data[0].IOA);
                Assert.Equal(request.Data[0].CounterValue, ack.Data[0].CounterValue);
                // The error reply differs from the ack only by COT 0x46 instead of 7.
                Assert.Equal(0x46u, PacketL7.CreateActivationErrorPacket(request, 9).COT);

                // The ack passes through connection framing first, so the parsed packet, not the
                // built one, has to complete the action, and ProcessPacket must report true.
                Assert.True(action.ProcessPacket(ReceiveThroughConnection(ack.ToBytes()), null));

                // The connection's ActionCompleted event fires exactly once, for this action.
                Assert.Equal(new[] { action }, completed);
                Assert.Equal(ActionState.CompletedOK, action.State);
                Assert.Equal(Action.Error_None, action.ErrorCode);
            }
        }

        [Fact]
        public void ReadFile_ShorterThanItsDeclaredSize_FailsWithInvalidFileSize()
        {
            using (Connection connection = new Connection())
            {
                Action action = connection.CreateReadConfigurationAction();
                connection.AddAction(action);
                // The first request has COT 54, and its activation ack is passed in directly
                // without framing.
                Assert.Equal(54u, action[0].Packet.COT);
                Assert.True(action.ProcessPacket(PacketL7.CreateActivationACKPacket(action[0].Packet, 0), null));

                PacketL7 header = new PacketL7(2);
                header.ValueType = PacketL7ValueType.LongBinaryHeader;
                header.COT = 5;
                PacketL7Data h = new PacketL7Data(header);
                h.IOA = 2;
                // The header declares 6 bytes, one more than the fragments below carry.
                h.LongBinaryHeaderValue = 6;
                h.LongBinaryHeaderFileName = "device.cfg";
                header.Data.Add(h);
                PacketL7 body = new PacketL7(2);
                body.ValueType = PacketL7ValueType.LongBinaryFragment;
                body.COT = 13;
                // The fragments hold 3, 2 and 0 bytes, 5 bytes in all; after the empty one the
                // action has completed, as asserted below.
                foreach (byte[] part in new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 }, new byte[0] })
                {
                    PacketL7Data f = new PacketL7Data(body);
                    f.IOA = 2;
                    f.Data = part;
                    body.Data.Add(f);
                }

                // Each reply goes through connection framing before the action sees it.
                Assert.True(action.ProcessPacket(ReceiveThroughConnection(header.ToBytes()), null));
                Assert.True(action.ProcessPacket(ReceiveThroughConnection(body.ToBytes()), null));

                Assert.Equal(ActionState.CompletedError, action.State);
                // Five bytes received against six declared gives Error_InvalidFileSize, yet the
                // file name and the received data are still kept.
                Assert.Equal(Action.Error_InvalidFileSize, action.ErrorCode);
                Assert.Equal("device.cfg", action.RemoteFileName);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, action.Data);
            }
        }
    }
}
