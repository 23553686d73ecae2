using System.IO;

namespace Evrivik.CRC
{
    /// <summary>
    /// CRC-16 of the devices' frames (CRC-16/MODBUS: reflected polynomial 0xA001, start value
    /// 0xFFFF), computed a nibble at a time through two 16-entry tables.
    /// </summary>
    public static class CRC16
    {
        private static readonly uint[] crc16l =
        {
            0x0000, 0xC0C1, 0xC181, 0x0140, 0xC301, 0x03C0, 0x0280, 0xC241,
            0xC601, 0x06C0, 0x0780, 0xC741, 0x0500, 0xC5C1, 0xC481, 0x0440
        };

        private static readonly uint[] crc16h =
        {
            0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
            0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400
        };

        /// <summary>
        /// CRC of count bytes of the stream from offset on; it stops at the end of the stream. The
        /// stream position is left where it was.
        /// </summary>
        public static ushort Get(Stream stream, long offset, long count)
        {
            long position = stream.Position;
            uint crc = 0xFFFF;
            try
            {
                stream.Position = offset;
                for (long i = 0; i < count; i++)
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        break;
                    uint ds = (uint)b ^ crc;
                    crc = crc16l[ds & 0xF] ^ crc16h[(ds & 0xF0) >> 4] ^ (crc >> 8);
                }
            }
            finally
            {
                stream.Position = position;
            }
            return (ushort)crc;
        }
    }
}
