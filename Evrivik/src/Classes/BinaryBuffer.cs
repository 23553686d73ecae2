/*
 * Keeps bytes in an array that may be larger than the logical Size, so writes can reuse or grow
 * capacity and Clear only resets Size. Every getter goes through GetBlock, which checks the range
 * and copies the bytes out, then hands the copy to the converter, so the buffer's byte order is
 * set by that one object.
 */
using System;
using Evrivik.Classes.Conversion;

namespace Evrivik.Classes
{
    /// <summary>
    /// Growable byte buffer read and written at offsets in the order of its EndianBitConverter
    /// (little endian by default). Writing at or past Size grows the buffer, the gap filled with
    /// zeros; reading past Size throws ArgumentOutOfRangeException.
    /// </summary>
    public class BinaryBuffer
    {
        private byte[] data;
        private long size;
        private readonly EndianBitConverter converter;

        public BinaryBuffer()
            : this(new byte[0])
        {
        }

        public BinaryBuffer(byte[] data)
            : this(data, 0, data.Length, EndianBitConverter.Little)
        {
        }

        /// <summary>
        /// Copies length bytes of src from offset, so index 0 is src[offset].
        /// </summary>
        public BinaryBuffer(byte[] src, int offset, int length, EndianBitConverter converter)
        {
            // The source is copied, so later changes to src don't show in the buffer.
            this.data = new byte[length];
            Array.Copy(src, offset, this.data, 0, length);
            this.size = length;
            this.converter = converter;
        }

        public long Size
        {
            get { return this.size; }
        }

        public byte[] ToArray()
        {
            return GetBlock(0, (int)this.size);
        }

        public void Clear()
        {
            // Capacity and old bytes stay, but no read can reach them because reads stop at Size.
            this.size = 0;
        }

        public byte[] GetBlock(int offset, int count)
        {
            // Count 0 at offset Size passes and gives an empty array, which is how ToArray works
            // on an empty buffer.
            if (offset < 0 || count < 0 || offset + count > this.size)
                throw new ArgumentOutOfRangeException("offset");
            byte[] result = new byte[count];
            Array.Copy(this.data, offset, result, 0, count);
            return result;
        }

        public string GetString(int offset, int count)
        {
            // Decoded with Encoding.Default, so the text depends on the runtime's default
            // encoding.
            return System.Text.Encoding.Default.GetString(GetBlock(offset, count));
        }

        public byte GetByte(int offset)
        {
            return GetBlock(offset, 1)[0];
        }

        public ushort GetUInt16(int offset)
        {
            return this.converter.ToUInt16(GetBlock(offset, 2), 0);
        }

        public uint GetUInt32(int offset)
        {
            return this.converter.ToUInt32(GetBlock(offset, 4), 0);
        }

        public ulong GetUInt64(int offset)
        {
            return this.converter.ToUInt64(GetBlock(offset, 8), 0);
        }

        public float GetSingle(int offset)
        {
            return this.converter.ToSingle(GetBlock(offset, 4), 0);
        }

        public double GetDouble(int offset)
        {
            return this.converter.ToDouble(GetBlock(offset, 8), 0);
        }

        public void SetBlock(long offset, byte[] value)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");
            long end = offset + value.Length;
            if (end > this.data.Length)
                Array.Resize(ref this.data, (int)Math.Max(end, 2L * this.data.Length));
            // Bytes left from before a Clear must not show in a gap.
            if (offset > this.size)
                Array.Clear(this.data, (int)this.size, (int)(offset - this.size));
            Array.Copy(value, 0, this.data, offset, value.Length);
            // A write inside the current data never shrinks Size.
            this.size = Math.Max(this.size, end);
        }

        public void SetByte(long offset, byte value)
        {
            SetBlock(offset, new byte[] { value });
        }

        public void SetUInt32(long offset, uint value)
        {
            SetBlock(offset, this.converter.GetBytes(value));
        }
    }
}
