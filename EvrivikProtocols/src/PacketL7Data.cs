/*
 * Serializes one item of a layer 7 packet and reads it back. Write and Read handle the same value
 * types in the same wire order, so a change to one needs the same change to the other. The IOA is
 * written little-endian in ioaSize bytes, then the value as ValueType selects. Read failures
 * surface as EndOfStreamException.
 */
using System;
using System.IO;

namespace Evrivik.Protocols
{
    /// <summary>
    /// One information object of a layer 7 packet: its IOA and its value. The value on the wire
    /// follows the packet's ValueType:
    ///   Digital, DoubleDigital: byte; Analog: float; Double: 8 bytes; Counter: uint32;
    ///   LongCounter: uint64; Integer: int32; ShortBinary: byte length + bytes;
    ///   LongBinaryHeader: uint32 size + file name ending in 0; LongBinaryFragment: uint16 length
    ///   + bytes (length 0 ends the file); GetData: uint32 TimeFrom, uint32 TimeTo (seconds since
    ///   2000); None: nothing.
    /// The integral values share one store, so e.g. a Counter packet carries the
    /// LongBinaryHeaderValue it was given.
    /// </summary>
    public class PacketL7Data
    {
        /// <summary>
        /// One store behind DigitalValue, CounterValue, LongCounterValue, IntegerValue and
        /// LongBinaryHeaderValue, and each getter keeps only its own width: after LongCounterValue
        /// = 0x100000005, CounterValue reads 5 and DigitalValue reads 5. A Double value also goes
        /// through this field as its raw 8 bytes, and no conversion to double is done here.
        /// </summary>
        private ulong value;
        private float analogValue;
        private byte[] data;
        /// <summary>
        /// Starting empty means a header with no name still writes its terminating 0 byte.
        /// </summary>
        private string longBinaryHeaderFileName = string.Empty;

        /// <param name="parent">The packet the item is for; it is not kept (the packet writes its items).</param>
        public PacketL7Data(PacketL7 parent)
        {
        }

        public uint IOA { get; set; }

        /// <summary>
        /// ShortBinary and LongBinaryFragment bytes.
        /// </summary>
        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public uint TimeFrom { get; set; }

        public uint TimeTo { get; set; }

        public byte DigitalValue
        {
            get { return (byte)value; }
            set { this.value = value; }
        }

        public float AnalogValue
        {
            get { return analogValue; }
            set { analogValue = value; }
        }

        public uint CounterValue
        {
            get { return (uint)value; }
            set { this.value = value; }
        }

        public ulong LongCounterValue
        {
            get { return value; }
            set { this.value = value; }
        }

        public int IntegerValue
        {
            // The int is stored as its uint bits with the high half zero, so -1 is stored as
            // 0xFFFFFFFF and reads back as -1, while LongCounterValue reads 4294967295.
            get { return unchecked((int)(uint)value); }
            set { this.value = unchecked((uint)value); }
        }

        /// <summary>
        /// Size of the file a long binary transfer carries.
        /// </summary>
        public uint LongBinaryHeaderValue
        {
            get { return (uint)value; }
            set { this.value = value; }
        }

        public string LongBinaryHeaderFileName
        {
            get { return longBinaryHeaderFileName; }
            set { longBinaryHeaderFileName = value; }
        }

        /// <summary>
        /// Bytes of a long binary fragment; 0 ends the file.
        /// </summary>
        public int FragmentLength
        {
            // Null data counts as length 0, so writing a fragment with no Data sends the
            // end-of-file marker.
            get { return (data != null) ? data.Length : 0; }
        }

        public PacketL7Data Clone(PacketL7 newParent)
        {
            // MemberwiseClone copies the value fields and the name reference. The byte array is
            // copied too, so changing the clone's Data leaves the request unchanged.
            PacketL7Data result = (PacketL7Data)MemberwiseClone();
            if (data != null)
            {
                result.data = (byte[])data.Clone();
            }
            return result;
        }

        internal void Write(BinaryWriter writer, int ioaSize, PacketL7ValueType valueType)
        {
            // The IOA is written little-endian, and bytes above ioaSize are dropped: IOA 0x12345
            // with ioaSize 2 is written as 0x45 0x23.
            for (int i = 0; i < ioaSize; i++)
            {
                writer.Write((byte)((IOA >> (8 * i)) & 0xFF));
            }
            // None, and any type without a case, writes nothing after the IOA.
            switch (valueType)
            {
                case PacketL7ValueType.Digital:
                case PacketL7ValueType.DoubleDigital:
                    writer.Write(DigitalValue);
                    break;
                case PacketL7ValueType.Analog:
                    writer.Write(AnalogValue);
                    break;
                case PacketL7ValueType.Double:
                case PacketL7ValueType.LongCounter:
                    writer.Write(LongCounterValue);
                    break;
                case PacketL7ValueType.Counter:
                    writer.Write(CounterValue);
                    break;
                case PacketL7ValueType.Integer:
                    writer.Write(IntegerValue);
                    break;
                case PacketL7ValueType.ShortBinary:
                    writer.Write((byte)FragmentLength);
                    if (data != null) writer.Write(data, 0, (byte)FragmentLength);
                    break;
                case PacketL7ValueType.LongBinaryHeader:
                    writer.Write(LongBinaryHeaderValue);
                    // The name is encoded with Encoding.Default and ends with a 0 byte. Read
                    // decodes it with the same encoding.
                    writer.Write(System.Text.Encoding.Default.GetBytes((longBinaryHeaderFileName ?? string.Empty) + '\0'));
                    break;
                case PacketL7ValueType.LongBinaryFragment:
                    writer.Write((ushort)FragmentLength);
                    if (data != null) writer.Write(data, 0, (ushort)FragmentLength);
                    break;
                case PacketL7ValueType.GetData:
                    writer.Write(TimeFrom);
                    writer.Write(TimeTo);
                    break;
            }
        }

        internal static PacketL7Data Read(BinaryReader reader, PacketL7 parent, int ioaSize, PacketL7ValueType valueType)
        {
            PacketL7Data item = new PacketL7Data(parent);
            uint ioa = 0;
            // The IOA is rebuilt from its low byte up: 0x45 0x23 gives 0x2345.
            for (int i = 0; i < ioaSize; i++)
            {
                ioa |= (uint)reader.ReadByte() << (8 * i);
            }
            item.IOA = ioa;
            switch (valueType)
            {
                case PacketL7ValueType.Digital:
                case PacketL7ValueType.DoubleDigital:
                    item.DigitalValue = reader.ReadByte();
                    break;
                case PacketL7ValueType.Analog:
                    item.AnalogValue = reader.ReadSingle();
                    break;
                case PacketL7ValueType.Double:
                case PacketL7ValueType.LongCounter:
                    item.LongCounterValue = reader.ReadUInt64();
                    break;
                case PacketL7ValueType.Counter:
                    item.CounterValue = reader.ReadUInt32();
                    break;
                case PacketL7ValueType.Integer:
                    item.IntegerValue = reader.ReadInt32();
                    break;
                case PacketL7ValueType.ShortBinary:
                    // The length byte comes first. If the bytes that follow are too few, an
                    // exception is thrown, which PacketL7.Parse catches and turns into null.
                    item.Data = ReadExactly(reader, reader.ReadByte());
                    break;
                case PacketL7ValueType.LongBinaryHeader:
                    item.LongBinaryHeaderValue = reader.ReadUInt32();
                    MemoryStream name = new MemoryStream();
                    // Bytes are gathered up to the 0 byte, which is consumed but not kept. If
                    // there is no 0 byte, reading runs off the end of the body and throws.
                    for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
                    {
                        name.WriteByte(b);
                    }
                    item.LongBinaryHeaderFileName = System.Text.Encoding.Default.GetString(name.ToArray());
                    break;
                case PacketL7ValueType.LongBinaryFragment:
                    item.Data = ReadExactly(reader, reader.ReadUInt16());
                    break;
                case PacketL7ValueType.GetData:
                    item.TimeFrom = reader.ReadUInt32();
                    item.TimeTo = reader.ReadUInt32();
                    break;
            }
            return item;
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing. The
            // length check turns a truncated value into the same EndOfStreamException that the
            // other reads raise.
            byte[] result = reader.ReadBytes(count);
            if (result.Length != count)
            {
                throw new EndOfStreamException();
            }
            return result;
        }
    }
}
