using System.Collections.Generic;

namespace Evrivik.Config5
{
    public enum ConfParameterType
    {
        Integer,
        Float,
        Binary,
        VarBinary,
        String,
        VarString
    }

    /// <summary>
    /// Configuration definition: sections of items, each item a record of parameters.
    /// </summary>
    public class ConfDefinition
    {
        private readonly List<ConfSection> sections = new List<ConfSection>();

        public ConfDefinition(byte type)
        {
            this.Type = type;
        }

        public byte Type { get; private set; }

        public List<ConfSection> Sections
        {
            get { return sections; }
        }

        /// <summary>
        /// Every section and item belongs to its parent and no item has two parameters with one Id.
        /// </summary>
        public bool IsValid
        {
            get
            {
                foreach (ConfSection section in sections)
                {
                    if (section.Definition != this)
                        return false;
                    foreach (ConfItem item in section.Items)
                    {
                        if (item.Section != section)
                            return false;
                        HashSet<int> ids = new HashSet<int>();
                        foreach (ConfParameter p in item.OrderedParameters)
                            if (!ids.Add(p.Id))
                                return false;
                    }
                }
                return true;
            }
        }
    }

    public class ConfSection
    {
        private readonly List<ConfItem> items = new List<ConfItem>();

        /// <summary>
        /// Adds the new section to the definition's Sections.
        /// </summary>
        public ConfSection(ConfDefinition definition, int address)
        {
            this.Definition = definition;
            this.Address = address;
            definition.Sections.Add(this);
        }

        public ConfDefinition Definition { get; private set; }
        public int Address { get; private set; }

        public List<ConfItem> Items
        {
            get { return items; }
        }
    }

    public class ConfItem
    {
        private readonly List<ConfParameter> parameters = new List<ConfParameter>();
        private readonly ConditionList visibilityConditions = new ConditionList();
        private readonly ConditionList rangeCheckConditions = new ConditionList();

        /// <summary>
        /// Adds the new item to the section's Items.
        /// </summary>
        public ConfItem(ConfSection section, int address)
        {
            this.Section = section;
            this.Address = address;
            section.Items.Add(this);
        }

        public ConfSection Section { get; private set; }
        public int Address { get; private set; }

        /// <summary>
        /// The parameters in record order.
        /// </summary>
        public List<ConfParameter> OrderedParameters
        {
            get { return parameters; }
        }

        /// <summary>
        /// C# statements by parameter Id that set bool Result: whether the parameter is shown.
        /// </summary>
        public ConditionList VisibilityConditions
        {
            get { return visibilityConditions; }
        }

        /// <summary>
        /// C# statements by parameter Id that set bool Result: whether the value is in range.
        /// </summary>
        public ConditionList RangeCheckConditions
        {
            get { return rangeCheckConditions; }
        }

        public class ConditionList : Dictionary<int, string>
        {
            /// <summary>
            /// Null for a parameter with no condition.
            /// </summary>
            public new string this[int id]
            {
                get
                {
                    string condition;
                    TryGetValue(id, out condition);
                    return condition;
                }
                set { base[id] = value; }
            }
        }
    }

    public class ConfParameter
    {
        public ConfParameter(int id, string name, ConfParameterType type, int alignedSize)
        {
            this.Id = id;
            this.Name = name;
            this.Type = type;
            this.AlignedSize = alignedSize;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public ConfParameterType Type { get; private set; }
        /// <summary>
        /// Size in bytes in the record (1, 2, 4 or 8 for numbers).
        /// </summary>
        public int AlignedSize { get; private set; }
    }
}
