using System.Collections.Generic;
using System.Drawing;

namespace Evrivik.Classes
{
    /// <summary>
    /// Named set of (flag) values, each with a caption, colours and an icon.
    /// </summary>
    public class Enum
    {
        private readonly EnumValueList values = new EnumValueList();

        public EnumValueList Values
        {
            get { return this.values; }
        }
    }

    public class EnumValueList : List<EnumValue>
    {
        /// <summary>
        /// Index of the first value with exactly this caption, -1 if none.
        /// </summary>
        public int IndexOfCaption(string caption)
        {
            return this.FindIndex((v) => { return v.Caption == caption; });
        }

        public EnumValue At(int index)
        {
            return this[index];
        }
    }

    public class EnumValue
    {
        public EnumValue(long value, string caption)
        {
            this.Value = value;
            this.Caption = caption;
            this.BackColor = Color.Empty;
            this.ForeColor = Color.Empty;
            this.IconId = -1;
        }

        public long Value { get; set; }
        public string Caption { get; set; }
        /// <summary>
        /// Color.Empty keeps the default colour.
        /// </summary>
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        /// <summary>
        /// Image index in the owner's ImageList, -1 for none.
        /// </summary>
        public int IconId { get; set; }
    }
}
