using System;
using System.Collections.Generic;
using System.IO;

namespace Evrivik.Protocols
{
    /// <summary>
    /// EVRIVIK Layer 7 (application) packet, in the manner of IEC 60870-5-101/104.
    /// Frame: 0x86, uint16 little-endian length of the body, body.
    /// Body:  type (bits 0-3 ValueType, 4-5 DataPointType, 6 IsService, 7 TimeStampPresent),
    ///        item count, COT (bit 0x40 negative confirmation), COA,
    ///        [uint32 time stamp, seconds since 2000, if TimeStampPresent],
    ///        per item the IOA (IOASize bytes, little-endian) and its value (see PacketL7Data).
    /// </summary>
    public class PacketL7 : IPacket
    {
        #region ---------- Constants ----------

        private const byte Start = 0x86;

        private const byte TYPE_Value = 0x0F;
        private const byte TYPE_DataPoint = 0x30;
        private const int TYPE_DataPointShift = 4;
        private const byte TYPE_Service = 0x40;
        private const byte TYPE_TimeStamp = 0x80;

        private const uint COT_Requested = 5;
        private const uint COT_ActivationConfirmation = 7;
        private const uint COT_Negative = 0x40;

        #endregion

        #region ---------- Fields ----------

        private int ioaSize;
        private List<PacketL7Data> data = new List<PacketL7Data>();
        private DateTime timestamp = DateTime.Now;

        #endregion

        #region ---------- Constructors ----------

        /// <param name="ioaSize">Bytes of an IOA on the wire (1 to 4).</param>
        public PacketL7(int ioaSize)
        {
            this.ioaSize = ioaSize;
        }

        #endregion

        #region ---------- Properties ----------

        /// <summary>
        /// Cause of transmission.
        /// </summary>
        public uint COT { get; set; }

        /// <summary>
        /// Common address (module number).
        /// </summary>
        public uint COA { get; set; }

        public bool IsService { get; set; }

        public bool TimeStampPresent { get; set; }

        public PacketL7DataPointType DataPointType { get; set; }

        public PacketL7ValueType ValueType { get; set; }

        public List<PacketL7Data> Data
        {
            get { return data; }
        }

        /// <summary>
        /// Sent on the wire only when TimeStampPresent (to the second); otherwise the time the
        /// packet was made, sent or received.
        /// </summary>
        public DateTime TimeStamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        #endregion

        #region ---------- Methods ----------

        public byte[] ToBytes()
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            try
            {
                writer.Write((byte)(((byte)ValueType & TYPE_Value) |
                    (((byte)DataPointType << TYPE_DataPointShift) & TYPE_DataPoint) |
                    (IsService ? TYPE_Service : 0) |
                    (TimeStampPresent ? TYPE_TimeStamp : 0)));
                writer.Write((byte)data.Count);
                writer.Write((byte)(COT & 0xFF));
                writer.Write((byte)(COA & 0xFF));
                if (TimeStampPresent)
                {
                    writer.Write(Utils.DateTimeToEvrivikTime(TimeStamp));
                }
                foreach (PacketL7Data item in data)
                {
                    item.Write(writer, ioaSize, ValueType);
                }
                writer.Flush();

                byte[] result = new byte[3 + body.Length];
                result[0] = Start;
                result[1] = (byte)(body.Length & 0xFF);
                result[2] = (byte)((body.Length >> 8) & 0xFF);
                Array.Copy(body.ToArray(), 0, result, 3, body.Length);
                return result;
            }
            finally
            {
                writer.Close();
            }
        }

        /// <summary>
        /// Reads one frame from its start byte on. Returns null when the bytes are not a whole,
        /// valid frame. The reader is left open.
        /// </summary>
        public static PacketL7 Parse(BinaryReader reader, int ioaSize)
        {
            if (reader == null) return null;
            try
            {
                if (reader.ReadByte() != Start) return null;
                ushort length = reader.ReadUInt16();
                byte[] body = reader.ReadBytes(length);
                if (body.Length != length) return null;

                using (BinaryReader br = new BinaryReader(new MemoryStream(body)))
                {
                    byte type = br.ReadByte();
                    PacketL7ValueType valueType = (PacketL7ValueType)(type & TYPE_Value);
                    if (!Enum.IsDefined(typeof(PacketL7ValueType), valueType)) return null;

                    PacketL7 packet = new PacketL7(ioaSize);
                    packet.ValueType = valueType;
                    packet.DataPointType = (PacketL7DataPointType)((type & TYPE_DataPoint) >> TYPE_DataPointShift);
                    packet.IsService = (type & TYPE_Service) == TYPE_Service;
                    packet.TimeStampPresent = (type & TYPE_TimeStamp) == TYPE_TimeStamp;
                    int count = br.ReadByte();
                    packet.COT = br.ReadByte();
                    packet.COA = br.ReadByte();
                    packet.TimeStamp = packet.TimeStampPresent ? Utils.EvrivikTimeToDateTime(br.ReadUInt32()) : DateTime.Now;
                    for (int i = 0; i < count; i++)
                    {
                        packet.Data.Add(PacketL7Data.Read(br, packet, ioaSize, valueType));
                    }
                    // Bytes left over mean the frame did not match its header.
                    if (br.BaseStream.Position != body.Length) return null;
                    return packet;
                }
            }
            catch (EndOfStreamException)
            {
            }
            return null;
        }

        /// <summary>
        /// The request's items answered with the same type, values and IOAs. In the monitoring
        /// direction the common address names the answering station, so COA is this side's
        /// logical address.
        /// </summary>
        private static PacketL7 CreateReply(PacketL7 request, uint sourceLogicalAddress, uint cot)
        {
            PacketL7 packet = new PacketL7(request.ioaSize);
            packet.IsService = request.IsService;
            packet.DataPointType = request.DataPointType;
            packet.ValueType = request.ValueType;
            packet.TimeStampPresent = false;
            packet.COT = cot;
            packet.COA = sourceLogicalAddress;
            foreach (PacketL7Data item in request.Data)
            {
                packet.Data.Add(item.Clone(packet));
            }
            return packet;
        }

        /// <summary>
        /// Positive confirmation of an activation (COT 7).
        /// </summary>
        public static PacketL7 CreateActivationACKPacket(PacketL7 request, uint sourceLogicalAddress)
        {
            return CreateReply(request, sourceLogicalAddress, COT_ActivationConfirmation);
        }

        /// <summary>
        /// Negative confirmation: the request's COT with bit 0x40 set.
        /// </summary>
        public static PacketL7 CreateActivationErrorPacket(PacketL7 request, uint sourceLogicalAddress)
        {
            return CreateReply(request, sourceLogicalAddress, request.COT | COT_Negative);
        }

        /// <summary>
        /// Requested values (COT 5), one item per IOA; the caller sets ValueType and the values.
        /// </summary>
        public static PacketL7 CreateRequestedValuePacket(int ioaSize, uint sourceLogicalAddress, bool isService, uint[] ioas)
        {
            PacketL7 packet = new PacketL7(ioaSize);
            packet.IsService = isService;
            packet.DataPointType = PacketL7DataPointType.Variable;
            packet.ValueType = PacketL7ValueType.None;
            packet.TimeStampPresent = false;
            packet.COT = COT_Requested;
            packet.COA = sourceLogicalAddress;
            if (ioas != null)
            {
                foreach (uint ioa in ioas)
                {
                    PacketL7Data item = new PacketL7Data(packet);
                    item.IOA = ioa;
                    packet.Data.Add(item);
                }
            }
            return packet;
        }

        #endregion
    }
}
