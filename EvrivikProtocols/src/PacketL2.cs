/*
 * Builds and reads layer 2 frames: an optional preamble, the Sync byte, a control byte, a 1- or
 * 2-byte length, an optional layer 2 header, an optional layer 3 header, the data and a 16-bit
 * CRC. The control byte drives everything. Its bits choose the length field size and which header
 * layouts are present. The header arrays are built lazily from the address and protocol
 * properties, cached, and rebuilt only after a setter marks them stale. ToBytes writes the frame
 * and records its CRC, while the static Parse overloads read one frame back, checking only its
 * structure and keeping both the received and the recomputed CRC.
 */
using System;
using System.IO;
using Evrivik.CRC;

namespace Evrivik.Protocols
{
    /// <summary>
    /// EVRIVIK Layer 2 Packet
    /// </summary>
    public class PacketL2 : IPacket
    {
        #region ---------- Constants ----------

        public const byte Sync = 0xA5;                      // Synchro char for packet_...

        /// <summary>
        /// The three groups below split the control byte into bit fields: bits 7-6 for the length
        /// field, bits 5-3 for the layer 2 header type and bits 2-0 for the layer 3 header type.
        /// </summary>
        public const byte CTR_Length =      0xC0;           // mask
        public const byte CTR_LenPresent =  0x80;           //  # Length prensent yes or no
        public const byte CTR_Len2B      =  0x40;           //  # Length 1 or 2 Byte

        public const byte CTR_Layer2     =  0x38;           // mask
        /// <summary>
        /// Layer 2 "none" is 0x10, not zero, so a control byte whose layer 2 bits are all zero
        /// counts as having a header, and building that header then throws NotSupportedException.
        /// </summary>
        public const byte CTR_L2_None    =  0x10;           //  # Layer 2 to use (if needed)
        public const byte CTR_L2_LongUNI =  0x30;

        public const byte CTR_Layer3     =  0x07;           // mask
        public const byte CTR_L3_None    =  0x00;           //  # Layer 3 to use (if needed)
        public const byte CTR_L3_LongSSP =  0x05;

        /// <summary>
        /// Preamble bytes, when enabled, come before Sync and are left out of the CRC.
        /// </summary>
        public const bool DefaultUsePreamble = false;            // the preamble must be use with the debugger (FTDI)
        public const uint DefaultPreambleLength = 2;
        public const byte DefaultPreambleByte   = 0x0F;

        public const byte DefaultMaxLengthSize = 1;

        /// <summary>
        /// Sizes in bytes of the fixed frame parts; MaxLength and Parse subtract them from the raw
        /// length limits and from stream positions.
        /// </summary>
        public const byte SyncSize = 1;
        public const byte ControlSize = 1;
        public const byte CRCSize = 2;

        public const byte Protocol2_ACK = 0;
        public const byte Protocol2_SEARCH_Request = 3;
        public const byte Protocol2_SEARCH_Response = 4;
        public const byte Protocol2_SSP = 5;
        public const byte Protocol2_RFi_Settings = 6;

        public const byte Protocol3_None = 0;

        /// <summary>
        /// Address_Broadcast also serves as the 16-bit mask applied before an address is written to
        /// a header, so only the low 16 bits of a uint address reach the frame.
        /// </summary>
        public const uint Address_Self = 0;
        public const uint Address_Broadcast = 0xFFFF;

        /// <summary>
        /// Gives a readable name for the known layer 2 protocol numbers and falls back to the
        /// decimal value for any other, so 1 becomes "1".
        /// </summary>
        public static string Layer2ProtocolToString(int protocol)
        {
         switch (protocol) {
          case Protocol2_ACK:            return "ACK";
          case Protocol2_SEARCH_Request: return "SEARCH_REQ";
          case Protocol2_SEARCH_Response:return "SEARCH_RES";
          case Protocol2_SSP:            return "SSP";
          case Protocol2_RFi_Settings:   return "RFi";
          default:                       return protocol.ToString();
         }
        }

        #endregion

        #region ---------- Fields ----------

        private bool usePreamble;
        private uint preambleLength = DefaultPreambleLength;
        private byte preambleByte = DefaultPreambleByte;
        /// <summary>
        /// Holds the bit fields described by the CTR_ constants; change it through the Control
        /// property so the cached headers are marked stale.
        /// </summary>
        private byte control;
        private byte[] data;
        /// <summary>
        /// receivedCrc16 is the value read from the frame; computedCrc16 is set by ToBytes, or by
        /// Parse from the bytes actually present.
        /// </summary>
        private ushort receivedCrc16;
        private ushort computedCrc16;

        // Layer2

        private byte[] layer2header;
        /// <summary>
        /// While true, the next Layer2Header read rebuilds the cached bytes; the setters that
        /// affect the header set it.
        /// </summary>
        private bool refreshLayer2Header = true;
        private uint destinationPhysicalAddress;
        private uint sourcePhysicalAddress;

        /// <summary>
        /// Defaults to SSP but is written only when the layer 2 header type is LongUNI.
        /// </summary>
        private int layer2protocol = Protocol2_SSP;

        // Layer3

        private byte[] layer3header;
        private bool refreshLayer3Header = true;
        private uint destinationLogicalAddress;
        private uint sourceLogicalAddress;

        private int layer3protocol = Protocol3_None;

        // Additional details

        private DateTime timestamp = DateTime.Now;

        #endregion

        #region ---------- Constructors ----------

        /// <summary>
        /// The default control byte is 0x80 | 0x10 | 0x00 = 0x90: length present, 1-byte length, no
        /// layer 2 or layer 3 header.
        /// </summary>
        public PacketL2()
        {
            // see CTRL_Len2B flag and LengthSize property
            control = CTR_LenPresent | CTR_L2_None | CTR_L3_None;
        }


        #endregion

        #region ---------- Properties ----------

        /// <summary>
        /// Assigning a different value marks both cached headers stale, because the header type
        /// bits may have changed; assigning the same value keeps the caches.
        /// </summary>
        public byte Control
        {
            get { return control; }
            set
            {
                if (control != value)
                {
                    control = value;
                    refreshLayer2Header = true;
                    refreshLayer3Header = true;
                }
            }
        }

        /// <summary>
        /// Counts only what the length field covers: both headers plus data, excluding Sync,
        /// control, the length field itself and the CRC. Reading it may build the cached headers.
        /// </summary>
        public uint Length
        {
            get
            {
                return (uint)(Layer2HeaderLength + Layer3HeaderLength + DataLength);
            }
        }

        /// <summary>
        /// Largest content the length field can describe once the fixed parts are taken away, e.g.
        /// 255 - 1 - 1 - 2 - 1 = 250 for a 1-byte length and 65535 - 1 - 1 - 2 - 2 = 65529 for a
        /// 2-byte one.
        /// </summary>
        public uint MaxLength
        {
            get
            {
                switch (LengthSize)
                {
                    case 1: return 255 - SyncSize - ControlSize - CRCSize - LengthSize;
                    case 2: return 65535 - SyncSize - ControlSize - CRCSize - LengthSize;
                    default: throw new ConnectionException(string.Format("Invalid LengthSize = {0}", LengthSize));
                }
            }
        }

        /// <summary>
        /// Stored only as the CTR_Len2B bit: 2 sets it, 1 clears it, and any other value throws
        /// ConnectionException. Changing it does not recheck data already set.
        /// </summary>
        public uint LengthSize
        {
            get
            {
                if ((Control & CTR_Len2B) == CTR_Len2B) return 2;
                else return 1;
            }
            set
            {
                if (value == 1)
                {
                    // The unchecked cast is needed because ~CTR_Len2B is the int -65 and must be
                    // narrowed to the byte mask 0xBF.
                    control &= unchecked((byte)~CTR_Len2B);
                }
                else if (value == 2)
                {
                    control |= CTR_Len2B;
                }
                else
                {
                    throw new ConnectionException(string.Format("Invalid LengthSize = {0}", value));
                }
            }
        }

        #region ---------- Layer 2 related ----------

        /// <summary>
        /// True unless the layer 2 bits equal CTR_L2_None.
        /// </summary>
        public bool IsLayer2Header
        {
            get
            {
                return !((Control & CTR_Layer2) == CTR_L2_None);
            }
        }

        /// <summary>
        /// The setter keeps every other control bit and masks the value to the layer 2 bits. For
        /// example, control 0x90 with value 0x30 gives (0x90 &amp; ~0x38) | 0x30 = 0xB0. It goes
        /// through Control so the header caches are invalidated.
        /// </summary>
        public byte Layer2HeaderType
        { 
            get
            {
                return (byte)(Control & CTR_Layer2);
            }
            set
            {
                Control = (byte)((Control & ~CTR_Layer2) | (byte)(value & CTR_Layer2));
            }
        }

        /// <summary>
        /// Reading this builds the cached header if it is stale, so it can throw
        /// NotSupportedException for an unsupported type.
        /// </summary>
        public uint Layer2HeaderLength
        {
            get
            {
                if (Layer2Header == null) return 0;
                else return (uint)Layer2Header.Length;
            }
        }

        /// <summary>
        /// Returns the cached header, rebuilding it when stale. CTR_L2_None yields an empty array,
        /// and LongUNI yields 5 bytes: destination and source as little-endian 16-bit values, then
        /// the low byte of Layer2Protocol. An exception leaves the stale flag set, so the next read
        /// tries again.
        /// </summary>
        public byte[] Layer2Header
        {
            get
            {
                if (refreshLayer2Header)
                {
                    BinaryWriter writer = new BinaryWriter(new MemoryStream());
                    try
                    {
                        switch (Layer2HeaderType)
                        {
                            case CTR_L2_None:
                                break;
                            case CTR_L2_LongUNI:
                                // Masking with 0xFFFF first keeps Convert.ToUInt16 from
                                // overflowing on larger uint addresses.
                                writer.Write(Convert.ToUInt16(DestinationPhysicalAddress & Address_Broadcast));
                                writer.Write(Convert.ToUInt16(SourcePhysicalAddress & Address_Broadcast));
                                // The & 0xFF keeps Convert.ToByte in range, even for a negative
                                // protocol value.
                                writer.Write(Convert.ToByte(Layer2Protocol & 0xFF));
                                break;
                            default:
                                throw new NotSupportedException(string.Format("Unsupported Layer2HeaderType: {0}", Layer2HeaderType));
                        }
                        layer2header = (writer.BaseStream as MemoryStream).ToArray();
                        refreshLayer2Header = false;
                    }
                    finally
                    {
                        writer.Close();
                    }
                }
                return layer2header;
            }
        }

        /// <summary>
        /// Setting either physical address marks the layer 2 header stale, even when the value is
        /// unchanged.
        /// </summary>
        public uint DestinationPhysicalAddress
        {
            get { return destinationPhysicalAddress; }
            set 
            {
                destinationPhysicalAddress = value;
                refreshLayer2Header = true;
            }
        }

        public uint SourcePhysicalAddress
        {
            get { return sourcePhysicalAddress; }
            set 
            {
                sourcePhysicalAddress = value;
                refreshLayer2Header = true;
            }
        }

        /// <summary>
        /// L2 protocol ignored if (control & CTR_Layer2) == CTR_L2_None
        /// </summary>
        public int Layer2Protocol
        {
            get { return layer2protocol; }
            set
            {
                layer2protocol = value;
                refreshLayer2Header = true;
            }
        }

        #endregion

        #region ---------- Layer 3 related ----------

        /// <summary>
        /// Here "none" is 0x00, so unlike layer 2 an all-zero field means no header.
        /// </summary>
        public bool IsLayer3Header
        {
            get
            {
                return !((Control & CTR_Layer3) == CTR_L3_None);
            }
        }

        /// <summary>
        /// Same masking as Layer2HeaderType, e.g. control 0x90 with value 0x05 gives 0x95.
        /// </summary>
        public byte Layer3HeaderType
        {
            get
            {
                return (byte)(Control & CTR_Layer3);
            }
            set
            {
                Control = (byte)((Control & ~CTR_Layer3) | (byte)(value & CTR_Layer3));
            }
        }

        public uint Layer3HeaderLength
        {
            get
            {
                if (Layer3Header == null) return 0;
                else return (uint)Layer3Header.Length;
            }
        }

        /// <summary>
        /// LongSSP builds 4 bytes: destination, then source logical address, as little-endian
        /// 16-bit values; Layer3Protocol is not written into it. Caching and retry on failure work
        /// as for Layer2Header.
        /// </summary>
        public byte[] Layer3Header
        {
            get
            {
                if (refreshLayer3Header)
                {
                    BinaryWriter writer = new BinaryWriter(new MemoryStream());
                    try
                    {
                        switch (Layer3HeaderType)
                        {
                            case CTR_L3_None:
                                break;
                            case CTR_L3_LongSSP:
                                writer.Write(Convert.ToUInt16(DestinationLogicalAddress & Address_Broadcast));
                                writer.Write(Convert.ToUInt16(SourceLogicalAddress & Address_Broadcast));
                                break;
                            default:
                                throw new NotSupportedException(string.Format("Unsupported Layer3HeaderType: {0}", Layer3HeaderType));
                        }
                        layer3header = (writer.BaseStream as MemoryStream).ToArray();
                        refreshLayer3Header = false;
                    }
                    finally
                    {
                        writer.Close();
                    }

                }
                return layer3header;
            }
        }

        /// <summary>
        /// Setting either logical address marks the layer 3 header stale.
        /// </summary>
        public uint DestinationLogicalAddress
        {
            get { return destinationLogicalAddress; }
            set 
            {
                destinationLogicalAddress = value;
                refreshLayer3Header = true;
            }
        }

        public uint SourceLogicalAddress
        {
            get { return sourceLogicalAddress; }
            set 
            {
                sourceLogicalAddress = value;
                refreshLayer3Header = true;
            }
        }

        /// <summary>
        /// L3 protocol ignored if (control & CTR_Layer3) == CTR_L3_None
        /// </summary>
        public int Layer3Protocol
        {
            get { return layer3protocol; }
            set
            {
                layer3protocol = value;
                refreshLayer3Header = true;
            }
        }

        #endregion

        /// <summary>
        /// The three preamble settings only affect ToBytes; Parse expects the Sync byte first.
        /// </summary>
        public bool UsePreamble
        {
            get { return usePreamble; }
            set { usePreamble = value; }
        }

        public uint PreambleLength
        {
            get { return preambleLength; }
            set { preambleLength = value; }
        }

        public byte PreambleByte
        {
            get { return preambleByte; }
            set { preambleByte = value; }
        }

        /// <summary>          
        /// L2 level - Log or Debug purpose : the time the packet pass through the EZF network (EvrivikDiag3)
        /// </summary>
        public DateTime TimeStamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        /// <summary>
        /// L3 level - Data
        /// </summary>
        public byte[] Data
        {
            // Non-null data is accepted only if CheckLength finds room after the current headers,
            // and larger blocks throw ConnectionException. Assigning null does nothing and keeps
            // the previous data.
            get { return data; }
            set 
            { 
                if ((value != null) && CheckLength(value))
                {
                    data = value;
                }
                else if (value != null)
                {
                    throw new ConnectionException(string.Format("Data block is too large ({0})", value.Length));
                }
            }
        }

        #endregion

        #region ---------- Methods ----------

        /// <summary>
        /// Swaps destination and source at both layers and marks both headers stale; the protocol
        /// numbers are kept.
        /// </summary>
        public void SwapAddresses()
        {
            Utils.Swap<uint>(ref destinationPhysicalAddress, ref sourcePhysicalAddress);
            Utils.Swap<uint>(ref destinationLogicalAddress, ref sourceLogicalAddress);
            refreshLayer2Header = true;
            refreshLayer3Header = true;
        }

        /// <summary>
        /// Room left for data under MaxLength after the current headers. For example, a 1-byte
        /// length with LongUNI and LongSSP headers leaves 250 - 5 - 4 = 241, so a 241-byte block
        /// passes and a 242-byte one fails.
        /// </summary>
        protected bool CheckLength(byte[] buffer)
        {
            long available = MaxLength - Layer2HeaderLength - Layer3HeaderLength;
            int needed = (buffer == null) ? 0 : buffer.Length;
            return ((available - needed) >= 0);
        }

        /// <summary>
        /// Zero when no data has been set.
        /// </summary>
        public int DataLength
        {
            get 
            {
                if (data != null) return data.Length;
                else return 0;
            }
        }

        /// <summary>
        /// Parse fills both CRC values and does not compare them.
        /// </summary>
        public ushort ReceivedCRC16
        {
            get { return receivedCrc16; }
            set { receivedCrc16 = value; }
        }

        public ushort ComputedCRC16
        {
            get { return computedCrc16; }
            set { computedCrc16 = value; }
        }

        /// <summary>
        /// Writes the frame in order: preamble if enabled, Sync, control, length, headers, data,
        /// then the CRC, with multi-byte values little-endian as BinaryWriter writes them. It also
        /// stores the CRC in ComputedCRC16.
        /// </summary>
        public byte[] ToBytes()
        {
            MemoryStream mem = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(mem);
            try
            {
                if (UsePreamble)
                {
                    for (uint i = 0; i < PreambleLength; i++)
                    {
                        writer.Write(PreambleByte);
                    }
                }

                writer.Write(Sync);
                writer.Write(Control);

                if (LengthSize == 1)
                {
                    // The 1-byte form keeps only the low 8 bits of Length.
                    writer.Write((byte)Length);
                }
                else if (LengthSize == 2)
                {
                    writer.Write((ushort)Length);
                }
                else
                {
                    throw new ConnectionException(string.Format("Invalid LengthSize = {0}", LengthSize));
                }

                // Headers are written only when the control bits declare them, so the bytes match
                // what Parse reads for the same control value.
                if ((IsLayer2Header) && (Layer2HeaderLength > 0))
                {
                    writer.Write(Layer2Header);
                }

                if ((IsLayer3Header) && (Layer3HeaderLength > 0))
                {
                    writer.Write(Layer3Header);
                }

                if (DataLength > 0)
                {
                    writer.Write(data);
                }

                // From the control byte (after the preamble and sync byte) to the end of the data.
                long crcOffset = UsePreamble ? (PreambleLength + 1) : 1;
                // With a 2-byte preamble crcOffset is 3. For a frame with a 1-byte length and 4
                // data bytes, mem.Length is 9, so the CRC covers 9 - 3 = 6 bytes starting at the
                // control byte, the same range Parse recomputes.
                computedCrc16 = CRC16.Get(mem, crcOffset, mem.Length - crcOffset);
                writer.Write(computedCrc16);

                return mem.ToArray();
            }
            finally
            {
                writer.Close();
            }
        }

        #region ---------- Parse Methods ----------

        /// <summary>
        /// Returns null for null input; otherwise parses the whole array.
        /// </summary>
        public static PacketL2 Parse(byte[] data)
        {
            if (data == null) return null;
            else return Parse(data, 0, data.Length);
        }

        /// <summary>
        /// The MemoryStream covers only the given slice, so position 0 and every offset used later
        /// in Parse are relative to offset. Closing the reader also closes that stream.
        /// </summary>
        public static PacketL2 Parse(byte[] data, int offset, int count)
        {
            if (data == null) return null;

            MemoryStream memory = new MemoryStream(data, offset, count);
            BinaryReader reader = new BinaryReader(memory);
            try
            {
                memory.Position = 0;
                return Parse(reader);
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Reads one frame starting at the Sync byte and returns null when the structure is not
        /// recognised. That covers a wrong Sync, no length-present bit, an unsupported header type,
        /// a length smaller than the headers, or a frame cut short.
        /// </summary>
        public static PacketL2 Parse(BinaryReader reader)
        {
            if (reader == null) return null;

            // find a TAG_Synchro
            // preamble not parsed - msg not usefull anymore
            if (reader.ReadByte() != Sync) return null;

            byte control;
            ushort length;
            ushort length_size;
            try
            {
                control = reader.ReadByte();
                // Frames without a length field are not supported.
                if ((control & CTR_LenPresent) != CTR_LenPresent) return null;

                if ((control & CTR_Len2B) == CTR_Len2B)
                {
                    length = reader.ReadUInt16();
                    length_size = 2;
                }
                else
                {
                    length = reader.ReadByte();
                    length_size = 1;
                }

                uint dest_physaddr = 0;
                uint src_physaddr = 0;
                int l2protocol = 0;
                int l2header_length = 0;

                switch (control & CTR_Layer2)
                {
                    case CTR_L2_None:
                        {
                            break;
                        }
                    case CTR_L2_LongUNI:
                        {
                            dest_physaddr = reader.ReadUInt16();
                            src_physaddr = reader.ReadUInt16();
                            l2protocol = reader.ReadByte();
                            // These header lengths must match the byte counts read above, since
                            // they are subtracted from the length field to find the data size.
                            l2header_length = 5;
                            break;
                        }
                    default:
                        {
                            return null;
                        }
                }

                uint dest_lgcaddr = 0;
                uint src_lgcaddr = 0;
                int l3protocol = 0;
                int l3header_length = 0;

                switch (control & CTR_Layer3)
                {
                    case CTR_L3_None:
                        {
                            break;
                        }
                    case CTR_L3_LongSSP:
                        {
                            dest_lgcaddr = reader.ReadUInt16();
                            src_lgcaddr = reader.ReadUInt16();
                            l3header_length = 4;
                            break;
                        }
                    default:
                        {
                            return null;
                        }
                }

                // For example, length 12 with both long headers leaves 12 - 5 - 4 = 3 data bytes.
                byte[] data = reader.ReadBytes(length - l2header_length - l3header_length);

                ushort received_crc16;
                received_crc16 = reader.ReadUInt16();

                // Steps back from the position after the CRC to the control byte. With a 1-byte
                // length and length 12, the frame ends at 1 + 1 + 1 + 12 + 2 = 17, so offset_msg =
                // 17 - 2 - 12 - 1 - 1 = 1. The CRC then runs over 17 - 1 - 2 = 14 bytes, matching
                // ToBytes.
                long offset_msg = reader.BaseStream.Position - CRCSize - length - length_size - SyncSize;
                ushort computed_crc16 = CRC16.Get(reader.BaseStream, offset_msg, reader.BaseStream.Position - offset_msg - CRCSize);

                // Control is assigned before the addresses and Data, so the header types and
                // length size are in place when the Data setter runs CheckLength.
                return new PacketL2
                {
                    Control = control,
                    DestinationPhysicalAddress = dest_physaddr,
                    SourcePhysicalAddress = src_physaddr,
                    Layer2Protocol = l2protocol,

                    DestinationLogicalAddress = dest_lgcaddr,
                    SourceLogicalAddress = src_lgcaddr,
                    Layer3Protocol = l3protocol,

                    Data = data,

                    ComputedCRC16 = computed_crc16,
                    ReceivedCRC16 = received_crc16,

                    TimeStamp = DateTime.Now
                };
            }
            catch
            {
            }
            // Any exception inside the try, such as reading past the end, ends up here as null.
            return null;
        }

        #endregion


        #endregion
    }
}
