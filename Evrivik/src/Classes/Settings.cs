using System.Collections.Generic;

namespace Evrivik.Classes
{
    /// <summary>
    /// Values by section and key, as in an INI file.
    /// </summary>
    public class Settings
    {
        private readonly Dictionary<string, Dictionary<string, int>> sections =
            new Dictionary<string, Dictionary<string, int>>();

        public void SetInteger(string section, string key, int value)
        {
            Dictionary<string, int> s;
            if (!sections.TryGetValue(section, out s))
                sections[section] = s = new Dictionary<string, int>();
            s[key] = value;
        }

        /// <summary>
        /// A value never set gives defaultValue.
        /// </summary>
        public int GetInteger(string section, string key, int defaultValue)
        {
            Dictionary<string, int> s;
            int value;
            if (sections.TryGetValue(section, out s) && s.TryGetValue(key, out value))
                return value;
            return defaultValue;
        }
    }
}
