/*
 * Reads and writes unsigned integers byte by byte in a fixed order, so results don't depend on
 * BitConverter.IsLittleEndian; floats go through their integer bit patterns.
 */
using System;

namespace Evrivik.Classes.Conversion
{
    /// <summary>
    /// BitConverter with a fixed byte order: Little or Big, whatever the machine's order is.
    /// </summary>
    public class EndianBitConverter
    {
        public static readonly EndianBitConverter Little = new EndianBitConverter(true);
        public static readonly EndianBitConverter Big = new EndianBitConverter(false);

        private readonly bool isLittleEndian;

        private EndianBitConverter(bool isLittleEndian)
        {
            this.isLittleEndian = isLittleEndian;
        }

        private ulong ToNumber(byte[] value, int startIndex, int size)
        {
            if (startIndex < 0 || startIndex + size > value.Length)
                throw new ArgumentOutOfRangeException("startIndex");
            ulong result = 0;
            for (int i = 0; i < size; i++)
                result = (result << 8) | value[startIndex + (isLittleEndian ? size - 1 - i : i)];
            return result;
        }

        public ushort ToUInt16(byte[] value, int startIndex)
        {
            return (ushort)ToNumber(value, startIndex, 2);
        }

        public uint ToUInt32(byte[] value, int startIndex)
        {
            return (uint)ToNumber(value, startIndex, 4);
        }

        public ulong ToUInt64(byte[] value, int startIndex)
        {
            return ToNumber(value, startIndex, 8);
        }

        public float ToSingle(byte[] value, int startIndex)
        {
            // The bits pass through the machine-order BitConverter in both directions, so only
            // ToNumber's order decides the result.
            return BitConverter.ToSingle(BitConverter.GetBytes(ToUInt32(value, startIndex)), 0);
        }

        public double ToDouble(byte[] value, int startIndex)
        {
            return BitConverter.Int64BitsToDouble((long)ToUInt64(value, startIndex));
        }

        public byte[] GetBytes(uint value)
        {
            byte[] result = new byte[4];
            for (int i = 0; i < 4; i++)
                result[isLittleEndian ? i : 3 - i] = (byte)(value >> (8 * i));
            return result;
        }
    }
}
