using System.IO;

namespace Evrivik.Protocols
{
    /// <summary>
    /// How a packet travels through layer 2: the layer 2 protocol (3 search, 5 data, 6 radio
    /// settings), the layer 3 protocol and the physical and logical addresses. Settings built from
    /// a received frame have Received set, so a reply sent with them goes back to the sender.
    /// </summary>
    public class PacketSettings
    {
        public PacketSettings()
        {
            Layer2Protocol = PacketL2.Protocol2_SSP;
            Layer3Protocol = PacketL2.Protocol3_None;
            RFiSettings = new RFiSettings();
        }

        public int Layer2Protocol { get; set; }
        public int Layer3Protocol { get; set; }
        public uint SourcePhysicalAddress { get; set; }
        public uint DestinationPhysicalAddress { get; set; }
        public uint SourceLogicalAddress { get; set; }
        public uint DestinationLogicalAddress { get; set; }
        public bool Received { get; set; }
        /// <summary>
        /// Radio settings sent by a protocol 6 frame.
        /// </summary>
        public RFiSettings RFiSettings { get; private set; }

        /// <summary>
        /// Data of the protocol 6 frame that sets up the RFi modem: its physical and logical
        /// address (16 bits each, little-endian, as in the frame headers), channel, flags (bit 0
        /// power amplifier on, bit 1 promiscuous mode), power level and speed.
        /// </summary>
        public byte[] GetRFiSettings()
        {
            using (MemoryStream mem = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(mem))
            {
                writer.Write((ushort)(SourcePhysicalAddress & PacketL2.Address_Broadcast));
                writer.Write((ushort)(SourceLogicalAddress & PacketL2.Address_Broadcast));
                writer.Write(RFiSettings.Channel);
                writer.Write((byte)((RFiSettings.PowerAmplifierOn ? 0x01 : 0) | (RFiSettings.PromiscuousMode ? 0x02 : 0)));
                writer.Write(RFiSettings.PowerLevel);
                writer.Write((byte)RFiSettings.Speed);
                writer.Flush();
                return mem.ToArray();
            }
        }
    }

    /// <summary>
    /// Radio settings of an RFi modem.
    /// </summary>
    public class RFiSettings
    {
        public byte Channel { get; set; }
        public bool PowerAmplifierOn { get; set; }
        public byte PowerLevel { get; set; }
        public int Speed { get; set; }
        public bool PromiscuousMode { get; set; }
    }
}
