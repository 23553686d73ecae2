namespace Evrivik.Protocols {
    #region Delegates

    /// <summary>
    /// Invoked when Telit packet is received
    /// </summary>
    public delegate void TelitPacketEventHandler(object sender, TelitPacket packet);
    #endregion

    #region Enums
    /// <summary>
    /// Preamble length of a Telit radio packet.
    /// </summary>
    public enum TelitPacketPreambleType {
        /// <summary>
        /// None means no preamble type has been chosen.
        /// </summary>
        None,
        Short,
        Long,
    }
    #endregion

    /// <summary>
    /// A layer 2 frame as it passes a Telit radio module: the module's 2-byte big-endian address,
    /// a separator, the frame, and on receipt (RFFlags 0x80) a signed RSSI byte. Sent frames pick
    /// the preamble by the separator: '=' short, '#' long (to wake a sleeping node).
    /// </summary>
    public class TelitPacket {
        private const byte Separator = (byte)'=';
        private const byte SeparatorLongPreamble = (byte)'#';

        public uint Address { get; set; }
        public PacketL2 Packet { get; set; }
        public TelitPacketPreambleType PreambleType { get; set; }
        public int RSSI { get; set; }

        public byte[] ToBytes() {
            byte[] frame = Packet != null ? Packet.ToBytes() : new byte[0];
            byte[] result = new byte[3 + frame.Length];
            result[0] = (byte)((Address >> 8) & 0xFF);
            result[1] = (byte)(Address & 0xFF);
            result[2] = PreambleType == TelitPacketPreambleType.Long ? SeparatorLongPreamble : Separator;
            System.Array.Copy(frame, 0, result, 3, frame.Length);
            return result;
        }
    }
}
