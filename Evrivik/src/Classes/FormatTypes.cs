/*
 * Declares integer codes for format types, each paired with a string key by name. Codes 0 to 15
 * name value formats such as time, binary data, IP addresses or lists. Codes 100 to 103 carry
 * attributes such as read-only, required, range or key. Nothing here maps a code to its key; the
 * two are linked only by their member names.
 */
using System;
using System.Collections.Generic;

namespace Evrivik.Classes
{
    public static class FormatTypes
    {
        public const int Default = 0;
        public static readonly String KeyDefault = String.Empty;

        /// <summary>
        /// Each code is paired with a Key-prefixed string of the same name; a new format type needs
        /// both members.
        /// </summary>
        public const int EvrivikTime = 1;
        public static readonly String KeyEvrivikTime = "EvrivikTime";

        public const int Time = 2;
        public static readonly String KeyTime = "Time";

        public const int BTS = 3;
        public static readonly String KeyBTS = "BTS";

        public const int SWVersion = 4;
        public static readonly String KeySWVersion = "SWVersion";

        public const int Binary = 5;
        public static readonly String KeyBinary = "Binary";

        public const int IPv4 = 6;
        public static readonly String KeyIPv4 = "IPv4";

        public const int IPv6 = 7;
        public static readonly String KeyIPv6 = "IPv6";

        public const int Bits = 8;
        public static readonly String KeyBits = "Bits";

        public const int List = 9;
        public static readonly String KeyList = "List";

        public const int EvrivikPassword = 10;
        public static readonly String KeyEvrivikPassword = "EvrivikPassword";

        public const int Enum = 11;
        public static readonly String KeyEnum = "Enum";

        public const int PasswordChar = 12;
        public static readonly String KeyPasswordChar = "PasswordChar";

        public const int Values = 13;
        public static readonly String KeyValues = "Values";

        public const int AutoNumber = 14;
        public static readonly String KeyAutoNumber = "AutoNumber";

        public const int SPLDataType = 15;
        public static readonly String KeySPLDataType = "SPLDataType";
        
        /// <summary>
        /// Codes jump from 15 to 100, so value formats and these attribute codes occupy separate
        /// ranges. A new value code below 100 stays clear of them.
        /// </summary>
        public const int ReadOnly = 100;
        public static readonly String KeyReadOnly = "ReadOnly";

        public const int Required = 101;
        public static readonly String KeyRequired = "Required";

        public const int Range = 102;
        public static readonly String KeyRange = "Range";

        public const int Key = 103;
        public static readonly String KeyKey = "Key";
    }
}
