using System;
using System.Collections.Generic;

namespace Evrivik.Config5
{
    /// <summary>
    /// One record of a ConfItem: a value for each parameter, by parameter Id.
    /// </summary>
    public class ConfObject
    {
        private readonly Dictionary<int, ConfValue> values = new Dictionary<int, ConfValue>();

        public ConfObject(ConfItem item)
        {
            this.Item = item;
            foreach (ConfParameter p in item.OrderedParameters)
                values[p.Id] = new ConfValue(p);
        }

        public ConfItem Item { get; private set; }

        public Dictionary<int, ConfValue> Values
        {
            get { return values; }
        }
    }

    /// <summary>
    /// A parameter's value as its bytes in the record (little endian), read as a number, a float
    /// or NUL-terminated text.
    /// </summary>
    public class ConfValue
    {
        private byte[] data;

        public ConfValue(ConfParameter parameter)
        {
            this.data = new byte[parameter.AlignedSize];
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public int DataLength
        {
            get { return data.Length; }
        }

        public ulong ULongValue
        {
            get
            {
                ulong result = 0;
                for (int i = Math.Min(data.Length, 8) - 1; i >= 0; i--)
                    result = (result << 8) | data[i];
                return result;
            }
        }

        /// <summary>
        /// 8 bytes hold a double, fewer a float.
        /// </summary>
        public double FloatValue
        {
            get { return data.Length >= 8 ? BitConverter.ToDouble(data, 0) : BitConverter.ToSingle(data, 0); }
        }

        public string TextValue
        {
            get { return Utils.NullStringToString(data); }
        }
    }
}
