/*
 * A static helper class that groups small conversions and UI helpers: it converts boxed numbers,
 * expands C-style escapes and printf formats, adjusts WinForms controls, and builds file dialog
 * filters. It also converts device times counted in seconds from 1 Jan 2000, parses and prints
 * timeouts in a chosen unit, maps bit masks to captions, and converts IPv4/IPv6 addresses and
 * identifier byte strings. Other parts store column widths in Settings, list serial ports, take
 * lock files, detect NUL bytes, and look up the mail client in the registry. The methods hold no
 * shared mutable state apart from the two public time format strings. Year2000 must be initialized
 * before the Min/Max fields that are computed from it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using Microsoft.Win32;
using System.Management;
using System.Net;
using System.Diagnostics;
using System.ComponentModel;
using System.Reflection;
using Evrivik.Encoding;
using Evrivik.Classes;
using Ionic.Zip;

namespace Evrivik
{
	public static class Utils
	{
		/// <summary>
		/// Unit in which a timeout number is expressed; GetTimeoutType maps a one-letter code to it
		/// and the timeout methods convert through TimeSpan in that unit.
		/// </summary>
		public enum TimeoutType { Days, Hours, Minutes, Seconds, Milliseconds }

		#region Constants

		/// <summary>
		/// Epoch for device times; it must stay above MinEvrivikDateTime because static
		/// initializers run in text order, and moving it below would make the next two fields start
		/// from DateTime.MinValue.
		/// </summary>
		public static readonly DateTime Year2000 = new DateTime(2000, 1, 1, 0, 0, 0, 0);
		public static readonly DateTime MinEvrivikDateTime = EvrivikTimeToDateTime(0);
		/// <summary>
		/// The largest uint second count, 4294967295 s, lands at about year 2136, the upper bound
		/// DateTimeToEvrivikTime can represent.
		/// </summary>
		public static readonly DateTime MaxEvrivikDateTime = EvrivikTimeToDateTime(0xFFFFFFFF);

		/// <summary>
		/// FFF drops trailing zeros of the fraction while fff always prints three digits, so 12.5 s
		/// prints as 12.5 versus 12.500; '/' and ':' are replaced by the current culture's
		/// separators when formatting.
		/// </summary>
		public static string EvrivikTimeFormat = "d/M/yyyy HH:mm:ss.FFF";
		public static string EvrivikTimeExFormat = "d/M/yyyy HH:mm:ss.fff";

		/// <summary>
		/// Settings keys for column widths; ParamColumnWidth is a composite format, so index 2
		/// gives "Column[2].Width".
		/// </summary>
		private const string ParamCount = "Count";
		private const string ParamColumnWidth = "Column[{0}].Width";

		/// <summary>
		/// Default separator for bit captions; BitsToString follows it with a space, and
		/// StringToBits trims that space away when reading back.
		/// </summary>
		private static readonly char BitsSeparator = ',';

		#endregion

		#region Dot-Net like conversions
		/// <summary>
		/// Only the primitive numeric types and decimal count; char and bool are excluded, which is
		/// why %c tests for char separately.
		/// </summary>
		public static bool IsNumericType(object o)
		{
			return (o is byte || o is sbyte || o is short || o is ushort || o is int || o is uint ||
					o is long || o is ulong || o is float || o is double || o is decimal);
		}

		/// <summary>
		/// Unboxes to the exact runtime type before comparing; for unsigned types and char,
		/// ZeroIsPositive true always yields true. A null Value throws from GetType, and any
		/// non-numeric type returns false.
		/// </summary>
		public static bool IsPositive(object Value, bool ZeroIsPositive)
		{
			switch (Type.GetTypeCode(Value.GetType()))
			{
				case TypeCode.SByte:
					return (ZeroIsPositive ? (sbyte)Value >= 0 : (sbyte)Value > 0);
				case TypeCode.Int16:
					return (ZeroIsPositive ? (short)Value >= 0 : (short)Value > 0);
				case TypeCode.Int32:
					return (ZeroIsPositive ? (int)Value >= 0 : (int)Value > 0);
				case TypeCode.Int64:
					return (ZeroIsPositive ? (long)Value >= 0 : (long)Value > 0);
				case TypeCode.Single:
					return (ZeroIsPositive ? (float)Value >= 0 : (float)Value > 0);
				case TypeCode.Double:
					return (ZeroIsPositive ? (double)Value >= 0 : (double)Value > 0);
				case TypeCode.Decimal:
					return (ZeroIsPositive ? (decimal)Value >= 0 : (decimal)Value > 0);
				case TypeCode.Byte:
					return (ZeroIsPositive ? (byte)Value >= 0 : (byte)Value > 0);
				case TypeCode.UInt16:
					return (ZeroIsPositive ? (ushort)Value >= 0 : (ushort)Value > 0);
				case TypeCode.UInt32:
					return (ZeroIsPositive ? (uint)Value >= 0 : (uint)Value > 0);
				case TypeCode.UInt64:
					return (ZeroIsPositive ? (ulong)Value >= 0 : (ulong)Value > 0);
				case TypeCode.Char:
					return (ZeroIsPositive ? (char)Value >= 0 : (char)Value > 0);
				default:
					return false;
			}
		}

		/// <summary>
		/// Reinterprets signed integers as their same-width unsigned type, so (int)-1 becomes
		/// 4294967295 and (sbyte)-1 becomes 255. Float truncates to uint and double/decimal to
		/// ulong; a negative decimal throws OverflowException because decimal conversions are
		/// always range-checked. Null or non-numeric input returns null.
		/// </summary>
		public static object ToUnsigned(object Value)
		{
			switch (Type.GetTypeCode(Value == null ? null : Value.GetType()))
			{
				case TypeCode.SByte:
					return (byte)(sbyte)Value;
				case TypeCode.Int16:
					return (ushort)(short)Value;
				case TypeCode.Int32:
					return (uint)(int)Value;
				case TypeCode.Int64:
					return (ulong)(long)Value;
				case TypeCode.Byte:
					return Value;
				case TypeCode.UInt16:
					return Value;
				case TypeCode.UInt32:
					return Value;
				case TypeCode.UInt64:
					return Value;
				case TypeCode.Single:
					return (uint)((float)Value);
				case TypeCode.Double:
					return (ulong)((double)Value);
				case TypeCode.Decimal:
					return (ulong)((decimal)Value);
				default:
					return null;
			}
		}

		/// <summary>
		/// Integers come back unchanged. Float becomes int and double becomes long; Round uses
		/// Math.Round's default banker's rounding (2.5 to 2, 3.5 to 4), otherwise the value
		/// truncates toward zero (-2.7 to -2). Decimal stays decimal, and a null Value throws.
		/// </summary>
		public static object ToInteger(object Value, bool Round)
		{
			switch (Type.GetTypeCode(Value.GetType()))
			{
				case TypeCode.SByte:
					return Value;
				case TypeCode.Int16:
					return Value;
				case TypeCode.Int32:
					return Value;
				case TypeCode.Int64:
					return Value;
				case TypeCode.Byte:
					return Value;
				case TypeCode.UInt16:
					return Value;
				case TypeCode.UInt32:
					return Value;
				case TypeCode.UInt64:
					return Value;
				case TypeCode.Single:
					return (Round ? (int)Math.Round((float)Value) : (int)((float)Value));
				case TypeCode.Double:
					return (Round ? (long)Math.Round((double)Value) : (long)((double)Value));
				case TypeCode.Decimal:
					return (Round ? Math.Round((decimal)Value) : (decimal)Value);
				default:
					return null;
			}
		}

		/// <summary>
		/// The switch is needed because a boxed value can only be unboxed to its exact type before
		/// widening. A ulong above long.MaxValue wraps, so ulong.MaxValue gives -1, and non-numeric
		/// values give 0. FormatOct relies on this.
		/// </summary>
		public static long UnboxToLong(object Value, bool Round)
		{
			switch (Type.GetTypeCode(Value.GetType()))
			{
				case TypeCode.SByte:
					return (sbyte)Value;
				case TypeCode.Int16:
					return (short)Value;
				case TypeCode.Int32:
					return (int)Value;
				case TypeCode.Int64:
					return (long)Value;
				case TypeCode.Byte:
					return (byte)Value;
				case TypeCode.UInt16:
					return (ushort)Value;
				case TypeCode.UInt32:
					return (uint)Value;
				case TypeCode.UInt64:
					return (long)((ulong)Value);
				case TypeCode.Single:
					return (Round ? (long)Math.Round((float)Value) : (long)((float)Value));
				case TypeCode.Double:
					return (Round ? (long)Math.Round((double)Value) : (long)((double)Value));
				case TypeCode.Decimal:
					return (Round ? (long)Math.Round((decimal)Value) : (long)((decimal)Value));
				default:
					return 0L;
			}
		}
		#endregion

		#region string
		/// <summary>
		/// Group 1 is the backslash and group 2 the optional escape body: three digits, a single 0,
		/// or any one non-digit. Alternatives are tried in that order, so "\012" is octal 10 rather
		/// than NUL followed by "12", while "\05" is NUL followed by "5".
		/// </summary>
		public static string ReplaceMetaChars(string input)
		{
			return Regex.Replace(input, @"(\\)(\d{3}|0|[^\d])?", new MatchEvaluator(ReplaceMetaCharsMatch));
		}

		private static string ReplaceMetaCharsMatch(Match m)
		{
			// A three-digit body is read as octal, so "\101" gives 65, 'A'. Values above 377 octal
			// overflow a byte and throw, and the digits 8 or 9 throw FormatException.
			if (m.Groups[2].Length == 3)
				return Convert.ToChar(Convert.ToByte(m.Groups[2].Value, 8)).ToString();

			switch (m.Groups[2].Value)
			{
				case "0":
					return "\0";
				case "a":
					return "\a";
				case "b":
					return "\b";
				case "f":
					return "\f";
				case "v":
					return "\v";
				case "r":
					return "\r";
				case "n":
					return "\n";
				case "t":
					return "\t";
				// An unknown escape yields its character, so "\\\\" becomes one backslash and "\q"
				// becomes "q". A backslash with no matching body, such as at the end or before
				// "12", has an empty group 2 and is simply removed.
				default:
					return m.Groups[2].Value;
			}
		}
		#endregion

		#region C-like formats
		// e.g. Format = "%-8.3f"
		public static void printf(string Format, params object[] Parameters)
		{
			Console.Write(sprintf(Format, Parameters));
		}

		// e.g. Format = "%-8.3f"
		public static void fprintf(TextWriter Destination, string Format, params object[] Parameters)
		{
			Destination.Write(sprintf(Format, Parameters));
		}

		// e.g. Format = "%-8.3f"
		public static string sprintf(string Format, params object[] Parameters)
		{
			// Copies Format into a builder and replaces each % specifier in place with its
			// formatted argument. The next search starts just after the inserted text, so a '%'
			// inside a substituted value is never parsed again.
			StringBuilder result = new StringBuilder();
			// Groups: 1 positional "n$", 2 flags, 3 width, 4 precision, 5 size h or l, 6
			// conversion letter. Text that fits none of these, such as "%q", stays as literal
			// text.
			Regex reValue = new Regex(@"\%(\d*\$)?([\'\#\-\+ ]*)(\d*)(?:\.(\d+))?([hl])?([dioxXucsfeEgGpn%])");
			Match m = null;

			string temp = string.Empty;
			int nCurrentParameter = 0;
			int nIndex;
			object value = null;

			bool aleft = false;
			bool aalternate = false;
			bool asign = false;
			bool aspace = false;
			bool azero = false;
			bool aquote = false;

			int ilength = 0;
			int iprecision = 0;
			char size = '\0';
			char spec = '\0';

			char pad = ' ';

			result.Append(Format);

			m = reValue.Match(result.ToString());
			while (m.Success)
			{
				nIndex = nCurrentParameter;
				// "n$" is 1-based, so "2$" selects Parameters[1]. The sequential counter is not
				// reset, so in "%2$d %d" both specifiers print Parameters[1].
				if (m.Groups[1] != null && m.Groups[1].Value.Length > 0)
					nIndex = Convert.ToInt32(m.Groups[1].Value.Substring(0, m.Groups[1].Value.Length - 1)) - 1;

				aalternate = false;
				aleft = false;
				asign = false;
				aspace = false;
				azero = false;
				aquote = false;

				if (m.Groups[2] != null && m.Groups[2].Value.Length > 0)
				{
					string flags = m.Groups[2].Value;
					aalternate = (flags.IndexOf('#') >= 0);
					aleft = (flags.IndexOf('-') >= 0);
					asign = (flags.IndexOf('+') >= 0);
					aspace = (flags.IndexOf(' ') >= 0);
					aquote = (flags.IndexOf('\'') >= 0);

					// As in C, '+' wins over ' ' when both flags are given.
					if (asign && aspace)
						aspace = false;
				}

				pad = ' ';
				// int.MinValue marks "no width" for the formatters. A width whose first digit is
				// 0, such as "08", means zero padding of width 8.
				ilength = int.MinValue;
				if (m.Groups[3] != null && m.Groups[3].Value.Length > 0)
				{
					ilength = Convert.ToInt32(m.Groups[3].Value);
					azero = (m.Groups[3].Value[0] == '0');
				}
				if (azero)
					pad = '0';

				// '-' cancels zero padding, because left-justified output is padded with spaces on
				// the right.
				if (aleft && azero)
				{
					azero = false;
					pad = ' ';
				}

				iprecision = int.MinValue;
				if (m.Groups[4] != null && m.Groups[4].Value.Length > 0)
					iprecision = Convert.ToInt32(m.Groups[4].Value);

				size = '\0';
				if (m.Groups[5] != null && m.Groups[5].Value.Length > 0)
					size = m.Groups[5].Value[0];

				spec = '\0';
				if (m.Groups[6] != null && m.Groups[6].Value.Length > 0)
					spec = m.Groups[6].Value[0];

				// Floating conversions default to 6 decimals as in C. Strings, chars, hex and
				// octal keep int.MinValue so no precision is applied; d, i and u never receive it.
				if (iprecision == int.MinValue)
				{
					switch (spec)
					{
						case 's':
						case 'c':
						case 'X':
						case 'x':
						case 'o':
							break;
						default:
							iprecision = 6;
							break;
					}
				}

				// A missing argument leaves value null: the numeric formatters then produce an
				// empty string and %s prints an empty string.
				if (Parameters == null || nIndex >= Parameters.Length)
				{
					value = null;
				}
				else
				{
					value = Parameters[nIndex];
					switch (size)
					{
						// 'h' narrows to 16 bits and can change the value; 70000 as int becomes
						// (short)4464.
						case 'h':
							if (value is int)
								value = (short)((int)value);
							else if (value is long)
								value = (short)((long)value);
							else if (value is uint)
								value = (ushort)((uint)value);
							else if (value is ulong)
								value = (ushort)((ulong)value);
							break;
						// 'l' only widens to 64 bits and never changes the value.
						case 'l':
							if (value is short)
								value = (long)((short)value);
							else if (value is int)
								value = (long)((int)value);
							else if (value is ushort)
								value = (ulong)((ushort)value);
							else if (value is uint)
								value = (ulong)((uint)value);
							break;
						default:
							break;
					}
				}

				temp = string.Empty;
				switch (spec)
				{
					// %% emits a single percent sign and does not consume an argument.
					case '%':
						temp = "%";
						break;

					case 'd':
					case 'i':
						// The apostrophe flag switches to the culture's "n" format, which adds
						// group separators (1234567 to "1,234,567"). A plain "d" format requires
						// an integral argument, and string.Format throws FormatException for
						// float, double or decimal.
						temp = FormatNumber((aquote ? "n" : "d"), aalternate, ilength, int.MinValue, aleft, asign, aspace, pad, value);
						nCurrentParameter++;
						break;

					case 'o':
						temp = FormatOct("o", aalternate, ilength, int.MinValue, aleft, pad, value);
						nCurrentParameter++;
						break;

					case 'x':
						temp = FormatHex("x", aalternate, ilength, iprecision, aleft, pad, value);
						nCurrentParameter++;
						break;

					case 'X':
						temp = FormatHex("X", aalternate, ilength, iprecision, aleft, pad, value);
						nCurrentParameter++;
						break;

					case 'u':
						// %u reinterprets negatives through ToUnsigned (-1 prints 4294967295) and
						// forces sign and space flags off.
						temp = FormatNumber((aquote ? "n" : "d"), aalternate, ilength, int.MinValue, aleft, false, false, pad, Utils.ToUnsigned(value));
						nCurrentParameter++;
						break;

					case 'c':
						// Numbers are converted to the char with that code (65 to 'A'), and
						// strings contribute their first character. Other values leave the output
						// empty.
						if (IsNumericType(value))
							temp = Convert.ToChar(value).ToString();
						else if (value is char)
							temp = ((char)value).ToString();
						else if (value is string && ((string)value).Length > 0)
							temp = ((string)value)[0].ToString();
						nCurrentParameter++;
						break;

					case 's':
						{
							temp = Convert.ToString(value);
							// Precision truncates (%.3s of "abcdef" gives "abc"); width pads with
							// spaces, or with zeros when the width starts with 0.
							if (iprecision >= 0)
								temp = temp.Substring(0, Math.Min(iprecision, temp.Length));
							if (ilength != int.MinValue)
							{
								if (aleft)
									temp = temp.PadRight(ilength, pad);
								else
									temp = temp.PadLeft(ilength, pad);
							}
							nCurrentParameter++;
						} break;

					case 'f':
						temp = FormatNumber((aquote ? "n" : "f"), aalternate, ilength, iprecision, aleft, asign, aspace, pad, value);
						nCurrentParameter++;
						break;

					case 'e':
						temp = FormatNumber("e", aalternate, ilength, iprecision, aleft,asign, aspace, pad, value);
						nCurrentParameter++;
						break;

					case 'E':
						temp = FormatNumber("E", aalternate, ilength, iprecision, aleft, asign, aspace, pad, value);
						nCurrentParameter++;
						break;

					case 'g':
						temp = FormatNumber("g", aalternate, ilength, iprecision, aleft, asign, aspace, pad, value);
						nCurrentParameter++;
						break;

					case 'G':
						temp = FormatNumber("G", aalternate, ilength, iprecision, aleft, asign, aspace, pad, value);
						nCurrentParameter++;
						break;

					case 'p':
						if (value is IntPtr)
							temp = "0x" + ((IntPtr)value).ToString("x");
						nCurrentParameter++;
						break;

					case 'n':
						// Unlike C, %n stores nothing. It prints m.Index, the offset of the
						// specifier in the partly built result, and consumes no argument; "ab%n"
						// gives "ab2".
						temp = FormatNumber("d", aalternate, ilength, int.MinValue, aleft, asign, aspace, pad, m.Index);
						break;

					default:
						temp = string.Empty;
						nCurrentParameter++;
						break;
				}

				// Replacing in place shifts later text, which is why the next match starts at
				// m.Index plus the inserted length.
				result.Remove(m.Index, m.Length);
				result.Insert(m.Index, temp);
				m = reValue.Match(result.ToString(), m.Index + temp.Length);
			}

			return result.ToString();
		}

		/// <summary>
		/// Renders the value in octal through UnboxToLong with rounding, so fractional values are
		/// rounded first and negatives appear in 64-bit two's complement.
		/// </summary>
		private static string FormatOct(string NativeFormat, bool Alternate, int FieldLength, int FieldPrecision, bool Left2Right, char Padding, object Value)
		{
			string temp = string.Empty;
			string FormatConvert = "{0" +
				(FieldLength != int.MinValue ? "," + (Left2Right ? "-" : string.Empty) + FieldLength.ToString() : string.Empty) +
				"}";
			if (IsNumericType(Value))
			{
				temp = Convert.ToString(UnboxToLong(Value, true), 8);
				// With space padding or left alignment, the '#' prefix 0 is added first (8 gives
				// "010"), and composite alignment "{0,n}" or "{0,-n}" then pads the whole text.
				if (Left2Right || Padding == ' ')
				{
					if (Alternate && temp != "0")
						temp = "0" + temp;
					temp = string.Format(FormatConvert, temp);
				}
				else
				{
					// Zero padding reserves one column for the prefix, so %#06o of 8 pads "10" to
					// "00010", then adds 0 to give "000010".
					if (FieldLength != int.MinValue)
						temp = temp.PadLeft(FieldLength - ((Alternate && temp != "0") ? 1: 0), Padding);
					if (Alternate && temp != "0")
						temp = "0" + temp;
				}
			}
			return temp;
		}

		/// <summary>
		/// Uses .NET "x"/"X" formatting with precision as the minimum digit count ("{0:x4}").
		/// Negative integers print at their own type's width, so int -1 gives "ffffffff", and
		/// non-integral values make string.Format throw.
		/// </summary>
		private static string FormatHex(string NativeFormat, bool Alternate, int FieldLength, int FieldPrecision, bool Left2Right, char Padding, object Value)
		{
			string temp = string.Empty;
			string FormatConvert = "{0" +
				(FieldLength != int.MinValue ? ("," + (Left2Right ? "-" : string.Empty) + FieldLength.ToString()) : string.Empty) +
				"}";
			string NativeFormatNumber = "{0:" + NativeFormat + 
				(FieldPrecision != int.MinValue ? FieldPrecision.ToString() : string.Empty) + "}";
			if (IsNumericType(Value))
			{
				temp = string.Format(NativeFormatNumber, Value);
				if (Left2Right || Padding == ' ')
				{
					if (Alternate)
						temp = (NativeFormat == "x" ? "0x" : "0X") + temp;
					temp = string.Format(FormatConvert, temp);
				}
				else
				{
					// Zero padding leaves two columns for "0x", so %#08x of 255 pads "ff" to
					// "0000ff" and gives "0x0000ff".
					if (FieldLength != int.MinValue)
					{
						temp = temp.PadLeft(FieldLength - (Alternate ? 2 : 0), Padding);
					}

					if (Alternate)
						temp = (NativeFormat == "x" ? "0x" : "0X") + temp;
				}
			}
			return temp;
		}

		/// <summary>
		/// Formats with a .NET standard format plus precision (f6, e6, g6, or d0/n0 when no
		/// precision applies) in the current culture. The "e" format writes a three-digit exponent,
		/// such as 1.234560e+003.
		/// </summary>
		private static string FormatNumber(string NativeFormat, bool Alternate, int FieldLength, int FieldPrecision, bool Left2Right,  bool PositiveSign, bool PositiveSpace, char Padding, object Value)
		{
			string temp = string.Empty;
			string FormatConvert = "{0" +
				(FieldLength != int.MinValue ? ("," + (Left2Right ? "-" : string.Empty) + FieldLength.ToString()) : string.Empty) +
				"}";
			string sPrecision = "{0:" + NativeFormat +
				(FieldPrecision != int.MinValue ? FieldPrecision.ToString() : "0") +
				"}";
			if (IsNumericType(Value))
			{
				temp = string.Format(sPrecision, Value);
				// With space padding, a non-negative value (zero included) gets '+' or ' ' per the
				// flags, and composite alignment then pads the result.
				if (Left2Right || Padding == ' ')
				{
					if (IsPositive(Value, true))
						temp = (PositiveSign ? "+" : (PositiveSpace ? " " : string.Empty)) + temp;
					temp = string.Format(FormatConvert, temp);
				}
				else
				{
					// With zero padding, the sign is stripped and the digits are padded to width
					// minus one, leaving one column for a sign. That column holds '+', ' ', a pad
					// zero or '-'. For %06.2f, -3.14159 gives "-03.14" and 3.14159 gives "003.14".
					if (temp.StartsWith("-"))
						temp = temp.Substring(1);
					if (FieldLength != int.MinValue)
						temp = temp.PadLeft(FieldLength - 1, Padding);
					if (IsPositive(Value, true))
						temp = (PositiveSign ? "+" : (PositiveSpace ? " " : FieldLength != int.MinValue ? Padding.ToString() : string.Empty)) + temp;
					else 
						temp = "-" + temp;
				}
			}
			return temp;
		}
		#endregion

		#region Delphi
		/// <summary>
		/// Takes red from the low byte, green from the next byte and blue from the third; the top
		/// byte is ignored and the result is opaque. For example, 0x0000FF gives pure red, and 0
		/// gives Color.Empty rather than black.
		/// </summary>
		public static System.Drawing.Color ConvertDelphiColor(int color)
		{
			if (color == 0)
				return Color.Empty;
			return Color.FromArgb(
				color & 0x0000FF,
				(color & 0x00FF00) >> 8,
				(color & 0xFF0000) >> 16
				);
		}
		#endregion

		#region Windows stuff
		/// <summary>
		/// Depth-first search: returns a control that has focus itself, otherwise descends into the
		/// first child whose subtree contains focus. Returns null when nothing in the collection is
		/// focused.
		/// </summary>
		public static Control GetFocused(Control.ControlCollection controls)
		{
			foreach (Control c in controls)
			{
				if (c.Focused)
					return c;
				else if (c.ContainsFocus)
					return GetFocused(c.Controls);
			}
			return null;
		}

		/// <summary>
		/// These nested classes named ComboBox, ToolStrip and Enum hide the framework types inside
		/// Utils, which is why their bodies use fully qualified names such as
		/// System.Windows.Forms.ComboBox and System.Enum.Parse.
		/// </summary>
		public static class ComboBox
		{
			/// <summary>
			/// Result is at least the control's current width, widened to the widest item text
			/// measured in the control's font. A vertical scrollbar's width is added when the list
			/// has more items than MaxDropDownItems.
			/// </summary>
			public static int GetMinDropDownWidth(System.Windows.Forms.ComboBox Combobox)
			{
				if (Combobox == null)
					throw new ArgumentNullException("Combobox is null !");
				if (Combobox.IsDisposed)
					throw new ArgumentException("Combobox is disposed !");

				int iMaxWidth = Combobox.Width;
				try
				{
					// Any failure while measuring is swallowed, and the widest value found so far
					// is returned.
					int iScrollWidth = (Combobox.Items.Count > Combobox.MaxDropDownItems) ? SystemInformation.VerticalScrollBarWidth : 0;
					using (Graphics g = Combobox.CreateGraphics())
						foreach (object item in Combobox.Items)
							iMaxWidth = Math.Max(iMaxWidth, g.MeasureString(Combobox.GetItemText(item), Combobox.Font).ToSize().Width + iScrollWidth);
				}
				catch
				{
				}
				return iMaxWidth;
			}

			public static int GetMinDropDownWidth(ToolStripComboBox Combobox)
			{
				if (Combobox == null)
					throw new ArgumentNullException("Combobox is null !");
				if (Combobox.IsDisposed)
					throw new ArgumentException("Combobox is disposed !");

				// Delegates to the hosted ComboBox so both overloads measure the same way.
				return GetMinDropDownWidth(Combobox.ComboBox);
			}
		}

		public static class Grid
		{
			/// <summary>
			/// Pastes clipboard text as rows split on '\n' and columns split on tab, starting at
			/// the current cell, which must not be null. Pasting stops at the first empty line or
			/// past the last row, and values beyond the last column are dropped.
			/// </summary>
			public static void Paste(DataGridView Grid)
			{
				string[] lines = Clipboard.GetText().Split('\n');
				int iRow = Grid.CurrentCell.RowIndex;
				int iCol = Grid.CurrentCell.ColumnIndex;
				foreach (string line in lines)
				{
					if (iRow >= Grid.RowCount || line.Length <= 0)
						break;

					string[] values = line.Split('\t');
					for (int j = 0; j < values.Length; j++)
					{
						if (iCol + j >= Grid.ColumnCount)
							break;

						DataGridViewCell cell = Grid[iCol + j, iRow];
						if (!cell.ReadOnly)
						{
							// Text copied with CRLF line breaks leaves '\r' on the last value of
							// each line, so it is cut there. A read-only cell keeps its value but
							// still takes up its column position.
							if (j == values.Length - 1 && values[j].EndsWith("\r"))
								values[j] = values[j].Substring(0, values[j].Length - 1);
							cell.Value = values[j];
						}
					}
					iRow++;
				}
			}
		}

		public static class ToolStrip
		{
			/// <summary>
			/// Hides disabled items and any separator that would appear first, next to another
			/// separator, or last, and returns how many items were hidden. Example: [Sep, A
			/// enabled, Sep, B disabled, Sep, C disabled] shows only A and returns 5.
			/// </summary>
			public static int HideDisabledItems(ToolStripItemCollection Items)
			{
				int count = 0;
				ToolStripItem last = null;
				foreach(ToolStripItem item in Items)
				{
					if (item is ToolStripSeparator)
					{
						// last tracks only items left visible, so a separator is shown only when
						// the visible item before it is not a separator.
						if (last != null && !(last is ToolStripSeparator))
						{
							last = item;
							item.Visible = true;
						}
						else
						{
							item.Visible = false;
							count++;
						}
					}
					else
					{
						item.Visible = item.Enabled;
						if (item.Enabled)
							last = item;
						else
							count++;
					}
				}
				// A separator kept visible at the end of the loop would trail the menu, so it is
				// hidden here.
				if (last != null && last is ToolStripSeparator)
				{
					last.Visible = false;
					count++;
				}
				return count;
			}
			public static ToolStripItem FindItemByTag(ToolStripItemCollection Items, object Tag)
			{
				if (Items == null)
					return null;
				foreach (ToolStripItem item in Items)
				{
					// Matches by reference or by Equals, so a null Tag finds the first item with
					// no tag. Only the given collection is searched, not drop-down children.
					if (item.Tag == Tag || (item.Tag != null && (item.Tag.Equals(Tag))))
						return item;
				}
				return null;
			}
		}

		public static class Enum
		{
			public static string GetDescription(System.Enum Enum)
			{
				// A combined flags value like "A, B", or an undefined number, has no member with
				// that name and falls back to ToString.
				MemberInfo[] mi = Enum.GetType().GetMember(Enum.ToString());
				if (mi != null && mi.Length > 0)
				{
					object[] attributes = mi[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
					if (attributes != null && attributes.Length > 0)
						return ((DescriptionAttribute)attributes[0]).Description;
				}
				return Enum.ToString();
			}

			public static T TryParse<T>(string value, T defaultValue)
			{
				Type type = typeof(T);
				// The type check sits outside the try so a non-enum T still throws instead of
				// returning the default.
				if (!type.IsEnum)
					throw new ArgumentException("Generic type must be of enum type !");
				try
				{
					// Case-insensitive; a numeric string parses even if no member has that value
					// ("42" gives (T)42), while null or unknown names return defaultValue.
					return (T)System.Enum.Parse(type, value, true);
				}
				catch
				{
					return defaultValue;
				}
			}
		}

		public static class Tree
		{
			/// <summary>
			/// Searches only the direct children and compares with object ==, so a boxed value
			/// matches only the same boxed instance, never an equal value boxed separately.
			/// </summary>
			public static TreeNode NodeByTag(TreeNode ParentNode, object Tag)
			{
				foreach (TreeNode node in ParentNode.Nodes)
				{
					if (node.Tag == Tag)
						return node;
				}
				return null;
			}

			public static TreeNode NodeByTag(TreeView Tree, object Tag)
			{
				foreach (TreeNode node in Tree.Nodes)
				{
					if (node.Tag == Tag)
						return node;
				}
				return null;
			}
		}
		#endregion

		#region Dialogs
		/// <summary>
		/// Builds a FileDialog Filter of "caption (ext)|ext" pairs separated by '|', with the
		/// Strings all-files entry appended last. The pair is skipped when caption or extension is
		/// null.
		/// </summary>
		public static string CreateDialogFilter(string caption, string extension, bool includeAllFiles, bool includeExtensions)
		{
			StringBuilder filter = new StringBuilder();
			if (caption != null && extension != null)
			{
				filter.Append(caption);
				if (includeExtensions)
				{
					filter.Append(" (");
					filter.Append(extension);
					filter.Append(")");
				}
				filter.Append('|');
				filter.Append(extension);
			}

			if (includeAllFiles)
			{
				if (filter.Length > 0)
					filter.Append('|');
				filter.Append(Strings.AllFiles);
				if (includeExtensions)
				{
					filter.Append(" (");
					filter.Append(Strings.AllFilesExtension);
					filter.Append(")");
				}
				filter.Append('|');
				filter.Append(Strings.AllFilesExtension);
			}
			return filter.ToString();
		}

		public static string CreateDialogFilter(string[] captions, string[] extensions, bool includeAllFiles, bool includeExtensions)
		{
			StringBuilder filter = new StringBuilder();
			if (captions != null && extensions != null)
			{
				// Pairs are taken up to the shorter array's length, so extra captions or
				// extensions are ignored.
				for (int i = 0, j = Math.Min(captions.Length, extensions.Length); i < j; i++)
				{
					if (filter.Length > 0)
						filter.Append('|');
					filter.Append(captions[i]);
					if (includeExtensions)
					{
						filter.Append(" (");
						filter.Append(extensions[i]);
						filter.Append(")");
					}
					filter.Append('|');
					filter.Append(extensions[i]);
				}
			}

			if (includeAllFiles)
			{
				if (filter.Length > 0)
					filter.Append('|');
				filter.Append(Strings.AllFiles);
				if (includeExtensions)
				{
					filter.Append(" (");
					filter.Append(Strings.AllFilesExtension);
					filter.Append(")");
				}
				filter.Append('|');
				filter.Append(Strings.AllFilesExtension);
			}
			return filter.ToString();
		}
		#endregion

		#region Evrivik stuff
		public static bool IsIntegerType(object o)
		{
			return (o is byte || o is sbyte || o is short || o is ushort || o is int || o is uint ||
					o is long || o is ulong);
		}

		public static bool IsFloatType(object o)
		{
			return (o is float || o is double || o is decimal);
		}

		/// <summary>
		/// Adds the second count to the 2000 epoch; fractional seconds carry into the time of day.
		/// </summary>
		public static DateTime EvrivikTimeToDateTime(double evrivikTime)
		{
			return Year2000.AddSeconds(evrivikTime);
		}

		public static uint DateTimeToEvrivikTime(DateTime date)
		{
			// Floors to whole seconds, so 2000-01-02 00:00:01.9 gives 86401.
			return (uint)Math.Floor(date.Subtract(Year2000).TotalSeconds);
		}

		/// <summary>
		/// Same offset as DateTimeToEvrivikTime but keeps the fractional seconds.
		/// </summary>
		public static double DateTimeToEvrivikTimeEx(DateTime date)
		{
			return date.Subtract(Year2000).TotalSeconds;
		}

		public static string EvrivikTimeToString(double evrivikTime)
		{
			return EvrivikTimeToDateTime(evrivikTime).ToString(EvrivikTimeFormat);
		}

		public static string EvrivikTimeExToString(double evrivikTime)
		{
			return Utils.EvrivikTimeToDateTime(evrivikTime).ToString(EvrivikTimeExFormat);
		}

		/// <summary>
		/// Case-insensitive one-letter codes; "m" and "n" both mean minutes. Null, empty or any
		/// other text, including "ms", means milliseconds.
		/// </summary>
		public static TimeoutType GetTimeoutType(string format)
		{
			if (format == null || format == string.Empty)
				format = "ms";
			else
				format = format.ToLower();
			switch (format)
			{
				case "d":
					return TimeoutType.Days;
				case "h":
					return TimeoutType.Hours;
				case "m":
                case "n":
					return TimeoutType.Minutes;
				case "s":
					return TimeoutType.Seconds;
				default:
					return TimeoutType.Milliseconds;
			}
		}

		public static TimeSpan TimeoutToTimeSpan(string format, ulong timeout)
		{
			return TimeoutToTimeSpan(GetTimeoutType(format), timeout);
		}

		/// <summary>
		/// The ulong count goes to a double for TimeSpan.FromX, and values beyond TimeSpan's range
		/// throw OverflowException.
		/// </summary>
		public static TimeSpan TimeoutToTimeSpan(TimeoutType type, ulong timeout)
		{
			switch (type)
			{
				case TimeoutType.Days:
					return TimeSpan.FromDays(timeout);
				case TimeoutType.Hours:
					return TimeSpan.FromHours(timeout);
				case TimeoutType.Minutes:
					return TimeSpan.FromMinutes(timeout);
				case TimeoutType.Seconds:
					return TimeSpan.FromSeconds(timeout);
				case TimeoutType.Milliseconds:
					return TimeSpan.FromMilliseconds(timeout);
				default:
					throw new NotImplementedException("Not implemented TimeoutType = " + type.ToString());
			}
		}

		public static string TimeoutToString(string format, ulong timeout)
		{
			return TimeoutToString(GetTimeoutType(format), timeout);
		}

		public static string TimeoutToString(TimeoutType type, ulong timeout)
		{
			return Formats.FormatTimeSpan(TimeoutToTimeSpan(type, timeout));
		}

		public static ulong StringToTimeout(string format, string value)
		{
			return StringToTimeout(GetTimeoutType(format), value);
		}

		/// <summary>
		/// Parses "[N d] [h:]m[:s][.fff]", or a bare number in the given unit, into parts days,
		/// hours, minutes, seconds and milliseconds, then converts to a count in that unit. "2d
		/// 3:04:05" gives 2 days 3 h 4 min 5 s, and "1:30" gives 1 h 30 min.
		/// </summary>
		public static ulong StringToTimeout(TimeoutType type, string value)
		{
			int[] parts = new int[5];
			int i = 0;
			bool has_days = false;
			int decimals = 1000;
			for (int j = 0; j < value.Length && i < parts.Length; j++)
			{
				if (Char.IsDigit(value[j]))
				{
					parts[i] = parts[i] * 10 + (value[j] - '0');
					// Each fraction digit divides decimals by 10, so ".5" stores 5 with decimals
					// 100, which later becomes 500 ms; ".25" becomes 250 ms.
					if (i == 4)
						decimals /= 10;
				}
				else if (value[j] == ':')
				{
					// A colon before any day part moves the number read so far to hours and
					// continues with minutes; later colons step on to seconds. A colon after the
					// fraction throws FormatException.
					if (i == 0)
					{
						parts[1] = parts[0];
						parts[0] = 0;
						i = 2;
					}
					else
					{
						if (i > 3)
							throw new FormatException(value);
						i++;
					}
				}
				else if (value[j] == '.' || value[j] == ',')
				{
					// A dot or comma starts the millisecond fraction; a second one throws
					// FormatException.
					if (i < 4)
						i = 4;
					else
						throw new FormatException(value);
				}
				else if (i == 0 && Char.ToLower(value[j]) == 'd')
				{
					// 'd' is accepted only right after the first number, which then counts as
					// days. Trailing whitespace is skipped and j steps back so the loop's
					// increment lands on the next character.
					has_days = true;
					i++;
					for (j++; j < value.Length && Char.IsWhiteSpace(value[j]); j++)
					{ /* do nothing */ }
					if (j < value.Length)
						j--;
				}
				else if (!Char.IsWhiteSpace(value[j]))
					throw new FormatException(value);

			}
			// A bare number belongs to the requested unit, so "90" with Seconds gives 90 s.
			// Setting decimals to 0 stops the fraction scaling from touching it.
			if ((!has_days) && i == 0 && type != TimeoutType.Days)
			{
				switch (type)
				{
					case TimeoutType.Hours:
						parts[1] = parts[0];
						break;
					case TimeoutType.Minutes:
						parts[2] = parts[0];
						break;
					case TimeoutType.Seconds:
						parts[3] = parts[0];
						break;
					case TimeoutType.Milliseconds:
					default:
						parts[4] = parts[0];
						break;
				}
				parts[0] = 0;
				decimals = 0;
			}
			if (decimals > 1)
				parts[4] *= decimals;
			// The TimeSpan is converted back to the requested unit with floor, so "1:30" read as
			// Hours returns 1.
			return TimeSpanToTimeout(type, new TimeSpan(parts[0], parts[1], parts[2], parts[3], parts[4]));
		}

		public static ulong TimeSpanToTimeout(string format, TimeSpan time)
		{
			return TimeSpanToTimeout(GetTimeoutType(format), time);
		}

		/// <summary>
		/// Each case floors the TimeSpan total in the chosen unit, dropping any remainder.
		/// </summary>
		public static ulong TimeSpanToTimeout(TimeoutType type, TimeSpan time)
		{
			switch (type)
			{
				case TimeoutType.Days:
					return (ulong)Math.Floor(time.TotalDays);
				case TimeoutType.Hours:
					return (ulong)Math.Floor(time.TotalHours);
				case TimeoutType.Minutes:
					return (ulong)Math.Floor(time.TotalMinutes);
				case TimeoutType.Seconds:
					return (ulong)Math.Floor(time.TotalSeconds);
				case TimeoutType.Milliseconds:
					return (ulong)Math.Floor(time.TotalMilliseconds);
				default:
					throw new NotImplementedException("Not implemented TimeoutType = " + type.ToString());
			}
		}

		/// <summary>
		/// Splits into the high and low 16 bits as four hex digits each: 0x00120034 gives
		/// "0012:0034".
		/// </summary>
		public static string BTSToString(uint value)
		{
			return string.Format("{0:X4}:{1:X4}", value / 0x10000, value % 0x10000);
		}

		/// <summary>
		/// Splits the decimal digits as major, two-digit and four-digit fields: 1020304 gives
		/// "1:02:0304".
		/// </summary>
		public static string VerziaSWToString(uint value)
		{
			return string.Format("{0:D}:{1:D2}:{2:D4}", value / 1000000, (value / 10000) % 100, value % 10000);
		}

		public static string BitsToString(Evrivik.Classes.Enum Enum, uint value)
		{
			return Utils.BitsToString(Enum, value, BitsSeparator);
		}

		/// <summary>
		/// Lists, in Values order, the caption of every nonzero entry whose bits are all set in
		/// value, joined by separator and a space. With A=1, B=2, AB=3 the value 3 gives "A, B,
		/// AB". Bits no entry covers are ignored, and 0 gives an empty string.
		/// </summary>
		public static string BitsToString(Evrivik.Classes.Enum Enum, uint value, char separator)
		{
			if (Enum == null)
				return string.Empty;

			StringBuilder s = new StringBuilder();

			foreach (EnumValue val in Enum.Values)
			{
				if (val.Value != 0 && (value & val.Value) == val.Value)
				{
					if (s.Length == 0)
					{
						s.Append(val.Caption);
					}
					else
					{
						s.Append(separator);
						s.Append(' ');
						s.Append(val.Caption);
					}
				}
			}
			return s.ToString();
		}

		public static uint StringToBits(Evrivik.Classes.Enum Enum, string value)
		{
			return Utils.StringToBits(Enum, value, BitsSeparator);
		}

		public static uint StringToBits(Evrivik.Classes.Enum Enum, string value, char separator)
		{
			uint i = 0;
			// A null string gives 0, and a plain decimal number is taken as the mask directly;
			// TryParse leaves i at 0 on failure, so the OR below starts from zero.
			if (value == null || uint.TryParse(value, out i))
				return i;

			// Captions are trimmed and looked up, and unknown ones are skipped; this path needs a
			// non-null Enum.
			foreach (string text in value.Split(separator))
			{
				int k = Enum.Values.IndexOfCaption(text.Trim());
				if (k >= 0)
					i |= (uint)Enum.Values.At(k).Value;
			}

			return i;
		}

		public static string IPv4ToString(uint value)
		{
			return Utils.IPv4ToString(BitConverter.GetBytes(value));
		}

		public static string IPv4ToString(byte[] value)
		{
			return Utils.IPv4ToString(value, 0);
		}

		public static string IPv4ToString(byte[] value, int offset)
		{
			// Fewer than four bytes from offset gives an empty string instead of throwing.
			if (value.Length - offset < 4)
				return string.Empty;
			return string.Format("{0}.{1}.{2}.{3}",
				value[offset], value[offset + 1], value[offset + 2], value[offset + 3]);
		}

		public static uint StringToIPv4UInt(string value)
		{
			return BitConverter.ToUInt32(Utils.StringToIPv4(value), 0);
		}

		/// <summary>
		/// Fills up to four bytes from dot-separated parts; missing parts stay 0 and extra parts
		/// are ignored. An unparsable or out-of-range part, such as "300", becomes 0, so "10.1"
		/// gives 10.1.0.0.
		/// </summary>
		public static byte[] StringToIPv4(string value)
		{
			byte[] data = new byte[4];
			string[] numbers = value.Split('.');
			for (int i = 0; i < Math.Min(numbers.Length, data.Length); i++)
			{
				try
				{
					data[i] = Convert.ToByte(numbers[i]);
				}
				catch
				{
					data[i] = 0;
				}
			}
			return data;
		}

		public static string IPv6ToString(byte[] value)
		{
			return Utils.IPv6ToString(value, 0);
		}

		/// <summary>
		/// Reads 16 bytes as eight big-endian 16-bit groups and fewer bytes gives an empty string.
		/// </summary>
		public static string IPv6ToString(byte[] value, int offset)
		{
			if (value.Length - offset < 16)
				return string.Empty;
			ushort[] numbers = new ushort[8];
			for (int i = 0; i < numbers.Length; i++)
				numbers[i] = (ushort)((value[offset + 2 * i] << 8) | value[offset + 2 * i + 1]);
			return Utils.IPv6ToString(numbers);
		}

		public static string IPv6ToString(ushort[] value)
		{
			return Utils.IPv6ToString(value, 0);
		}

		/// <summary>
		/// Prints lowercase hex groups without leading zeros and replaces the first longest run of
		/// zero groups, of any length, with "::". 2001:db8:0:0:0:0:0:1 gives "2001:db8::1", and all
		/// zeros give "::".
		/// </summary>
		public static string IPv6ToString(ushort[] value, int offset)
		{
			if (value.Length - offset < 8)
				return string.Empty;
			int st = offset;
			int len = 0;
			int i = offset;
			// The inner while skips a run of zeros; the outer increment then passes the non-zero
			// group that ended it, and ties keep the earlier run because the test is strictly
			// greater.
			for (; i < offset + 8; i++)
			{
				int start = i;
				while(i < offset + 8 && value[i] == 0)
					i++;
				if (i - start > len)
				{
					st = start;
					len = i - start;
				}
			}
			StringBuilder result = new StringBuilder();
			i = offset;
			for (; i < st; i++)
			{
				if (i > offset)
					result.Append(":");
				result.Append(string.Format("{0:x}", value[i]));
			}
			if (len > 0)
				result.Append("::");
			i = st + len;
			for (; i < offset + 8; i++)
			{
				// The first group after "::" gets no leading colon. With no zero run, st equals
				// offset and this loop prints every group.
				if (i > st + len)
					result.Append(":");
				result.Append(string.Format("{0:x}", value[i]));
			}
			return result.ToString();
		}

		public static byte[] StringToIPv6Byte(string value)
		{
			IPAddress ip = IPAddress.Parse(value);
			byte[] result = ip.GetAddressBytes();
			// IPAddress.Parse also accepts IPv4, which yields 4 bytes, so this check limits input
			// to IPv6; bad text already throws FormatException from Parse.
			if (result.Length < 16)
				throw new FormatException(value);
			return result;
		}

		public static ushort[] StringToIPv6(string value)
		{
			byte[] b = StringToIPv6Byte(value);
			if (b.Length < 16)
				throw new FormatException(value);
			ushort[] ip = new ushort[8];
			for (int i = 0; i < ip.Length; i++)
				ip[i] = (ushort)((b[2 * i] << 8) | b[2 * i + 1]);
			return ip;
		}

		/// <summary>
		/// ASCIIEncoding.Default resolves to the inherited Encoding.Default, not ASCII. The last 14
		/// characters get dots inserted right to left so earlier positions stay valid:
		/// "12345678901234" gives "1234.56.78.90.1234".
		/// </summary>
		public static string SUIDToString(byte[] suid)
		{
			if (suid != null && suid.Length >= 14)
			{
				return ASCIIEncoding.Default.GetString(suid).Substring(suid.Length - 14).Insert(10, ".").Insert(8, ".").Insert(6, ".").Insert(4, ".");
			}
			else if (suid != null)
			{
				// Shorter input gets only the dots whose position the growing string reaches.
				string str = ASCIIEncoding.Default.GetString(suid);
				if (str.Length >= 10) str = str.Insert(10, ".");
				if (str.Length >= 8) str = str.Insert(8, ".");
				if (str.Length >= 6) str = str.Insert(6, ".");
				if (str.Length >= 4) str = str.Insert(4, ".");
				return str;
			}
			return string.Empty;
		}

		/// <summary>
		/// Dots are removed, then the text is right-padded with '0' or cut to 14 characters before
		/// encoding.
		/// </summary>
		public static byte[] StringToSUID(string suid)
		{
			suid = suid.Replace(".", string.Empty);
			if (suid.Length < 14)
				suid += new string('0', 14 - suid.Length);
			else if (suid.Length > 14)
				suid = suid.Substring(0, 14);
			return ASCIIEncoding.Default.GetBytes(suid);
		}

		public static string SUID2ToString(byte[] suid)
		{
			if (suid != null)
			{
				StringBuilder str = new StringBuilder();
				// l counts hex characters, so at most 11 bytes are printed, as 22 uppercase
				// digits, with dots at 10, 6 and 4, for example "0123.45.6789.ABCDEF012345".
				for (int i = 0, l = 0; i < suid.Length && l < 22; i++, l += 2 )
					str.Append(suid[i].ToString("X2"));

				if (str.Length >= 10) str.Insert(10, ".");
				if (str.Length >= 6) str.Insert(6, ".");
				if (str.Length >= 4) str.Insert(4, ".");
				return str.ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// Dots are removed and the text padded or cut to 22 hex digits before HexEncoding turns it
		/// into bytes.
		/// </summary>
		public static byte[] StringToSUID2(string suid)
		{
			suid = suid.Replace(".", string.Empty);
			if (suid.Length < 22)
				suid += new string('0', 22 - suid.Length);
			else if (suid.Length > 22)
				suid = suid.Substring(0, 22);
			return HexEncoding.ToBytes(suid, true);
		}

		public static string SUID3ToString(byte[] suid)
		{
			if (suid != null && suid.Length >= 14)
			{
				return ASCIIEncoding.Default.GetString(suid).Substring(suid.Length - 14);
			}
			else if (suid != null)
			{
				return ASCIIEncoding.Default.GetString(suid);
			}
			return string.Empty;
		}

		/// <summary>
		/// Same padding as StringToSUID, but dots are kept.
		/// </summary>
		public static byte[] StringToSUID3(string suid)
		{
			if (suid.Length < 14)
				suid += new string('0', 14 - suid.Length);
			else if (suid.Length > 14)
				suid = suid.Substring(0, 14);
			return ASCIIEncoding.Default.GetBytes(suid);
		}

		/// <summary>
		/// Decodes up to the first zero byte, or the whole array if it has none.
		/// </summary>
		public static string NullStringToString(byte[] data)
		{
			if (data != null)
			{
				int i = 0;
				for (; i < data.Length && data[i] != 0; i++)
					;
				return ASCIIEncoding.Default.GetString(data, 0, i);
			}
			return string.Empty;
		}

		public static byte[] StringToNullString(string data)
		{
			return ASCIIEncoding.Default.GetBytes(data + '\0');
		}

		public static string IntToBin(long value)
		{
			return IntToBin(value, 0);
		}

		public static string IntToBin(long value, int minlength)
		{
			// Negative values print as 64-bit two's complement. minlength only left-pads with
			// zeros and never truncates, so (5, 8) gives "00000101".
			string result = Convert.ToString(value, 2);
			if (result.Length < minlength)
				result = new string('0', minlength - result.Length) + result;
			return result;
		}

		/// <summary>
		/// Stores the column count and each width under the section. LoadColumnWidths reads no more
		/// entries than both that count and the current column count allow.
		/// </summary>
		public static void SaveColumnWidths(Settings settings, string section, ListView listview)
		{
			if (settings == null || listview == null)
				return;

			settings.SetInteger(section, ParamCount, listview.Columns.Count);
			for (int i = 0; i < listview.Columns.Count; i++)
			{
				settings.SetInteger(section, string.Format(ParamColumnWidth, i), listview.Columns[i].Width);
			}
		}

		public static void LoadColumnWidths(Settings settings, string section, ListView listview)
		{
			if (settings == null || listview == null)
				return;

			// The current count and widths are passed as the fallback arguments, and the loop is
			// bounded by the smaller count so a changed column set never goes out of range.
			int l = settings.GetInteger(section, ParamCount, listview.Columns.Count);
			l = Math.Min(l, listview.Columns.Count);
			for (int i = 0; i < l; i++)
			{
				listview.Columns[i].Width = settings.GetInteger(section, string.Format(ParamColumnWidth, i), listview.Columns[i].Width);
			}
		}

		public static void SaveColumnWidths(Settings settings, string section, DataGridView grid)
		{
			if (settings == null || grid == null)
				return;

			settings.SetInteger(section, ParamCount, grid.Columns.Count);
			for (int i = 0; i < grid.Columns.Count; i++)
			{
				settings.SetInteger(section, string.Format(ParamColumnWidth, i), grid.Columns[i].Width);
			}
		}

		public static void LoadColumnWidths(Settings settings, string section, DataGridView grid)
		{
			if (settings == null || grid == null)
				return;

			int l = settings.GetInteger(section, ParamCount, grid.Columns.Count);
			l = Math.Min(l, grid.Columns.Count);
			for (int i = 0; i < l; i++)
			{
				grid.Columns[i].Width = settings.GetInteger(section, string.Format(ParamColumnWidth, i), grid.Columns[i].Width);
			}
		}

		/// <summary>
		/// Shorter names sort first, and equal lengths use CompareTo, so "COM2" comes before
		/// "COM10". Long descriptive names are ordered by their length the same way.
		/// </summary>
		private static int SerialPortNameComparison(string port1, string port2)
		{
			int i = Math.Sign(port1.Length - port2.Length);
			if (i == 0)
				i = port1.CompareTo(port2);
			return i;
		}

		public static string[] GetSerialPortNames(bool longNames)
		{
			string[] ports;
			if (longNames)
				ports = CommPortListDesc();
			else
				ports = SerialPort.GetPortNames();
			Array.Sort<string>(ports, SerialPortNameComparison);
			return ports;
		}

		/// <summary>
		/// Replaces each port name with the name of the Plug-and-Play device whose name contains
		/// the port in parentheses, such as "... (COM3)". Ports without a match keep their short
		/// name.
		/// </summary>
		private static string[] CommPortListDesc()
		{
			// Get a list of serial port names.
			string[] ports = SerialPort.GetPortNames();
			if (ports == null)
				return new string[0];

			// Query the system for a list of devices using class guid Ports.
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(
				"SELECT * FROM  Win32_PnPEntity WHERE ClassGuid='{4d36e978-e325-11ce-bfc1-08002be10318}'");
			ManagementObjectCollection collection = searcher.Get();
			if (collection != null)
			{
				// Loop through the collection looking for the port name within the device description.
				foreach (ManagementObject device in collection)
				{
					if (device != null)
					{
						string description = device.GetPropertyValue("Name") as string;
						if (description != null)
						{
							for (int i = 0; i < ports.Length; i++)
							{
								// The parentheses stop "COM1" from matching a device named
								// "(COM10)".
								if (description.IndexOf("(" + ports[i] + ")") != -1)
								{
									ports[i] = description;
								}
							}
						}
					}
				}
			}
			return ports;
		}
		#endregion

		#region Swap

		/// <summary>
		/// The typed overloads below all forward to this generic swap.
		/// </summary>
		public static void Swap<T>(ref T a, ref T b)
		{
			T temp = a;
			a = b;
			b = temp;
		}

		public static void Swap(ref byte a, ref byte b)
		{
			Utils.Swap<byte>(ref a, ref b);
		}

		public static void Swap(ref sbyte a, ref sbyte b)
		{
			Utils.Swap<sbyte>(ref a, ref b);
		}

		public static void Swap(ref ushort a, ref ushort b)
		{
			Utils.Swap<ushort>(ref a, ref b);
		}

		public static void Swap(ref short a, ref short b)
		{
			Utils.Swap<short>(ref a, ref b);
		}

		public static void Swap(ref uint a, ref uint b)
		{
			Utils.Swap<uint>(ref a, ref b);
		}

		public static void Swap(ref int a, ref int b)
		{
			Utils.Swap<int>(ref a, ref b);
		}

		public static void Swap(ref ulong a, ref ulong b)
		{
			Utils.Swap<ulong>(ref a, ref b);
		}

		public static void Swap(ref long a, ref long b)
		{
			Utils.Swap<long>(ref a, ref b);
		}
		#endregion

		#region System-wide file locking
		/// <summary>
		/// Takes a cross-process lock by exclusively creating "&lt;filename&gt;.lock", retrying
		/// once per second. It makes maxRetries + 1 attempts, then returns null. The caller keeps
		/// the returned stream and passes it to ReleaseFileSystemLock.
		/// </summary>
		public static FileStream AcquireFileSystemLock(string filename, int maxRetries)
		{
			string lockName = filename + ".lock";
			FileStream lck = null;
			int retries = 0;
			while (lck == null)
			{
				try
				{
					// CreateNew fails when the file exists, and FileShare.None stops any other
					// open while it is held.
					lck = new FileStream(lockName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
				}
				catch (ArgumentNullException)
				{
					// Argument, path, permission and missing-directory errors are rethrown at once
					// because retrying cannot help; only other failures, such as the file already
					// existing, lead to a retry.
					throw;
				}
				catch (ArgumentException)
				{
					throw;
				}
				catch (NotSupportedException)
				{
					throw;
				}
				catch (System.Security.SecurityException)
				{
					throw;
				}
				catch (DirectoryNotFoundException)
				{
					throw;
				}
				catch (UnauthorizedAccessException)
				{
					throw;
				}
				catch (PathTooLongException)
				{
					throw;
				}
				catch
				{
					retries++;
					if (retries > maxRetries)
					{
						return null;
					}
					else
					{
						Thread.Sleep(1000);
						lck = null;
					}
				}
			}
			return lck;
		}

		/// <summary>
		/// Closes the lock stream before deleting its file, because the exclusive handle would
		/// block the delete. Errors from either step are swallowed and the reference is nulled, so
		/// a second call does nothing.
		/// </summary>
		public static void ReleaseFileSystemLock(ref FileStream stream)
		{
			if (stream != null)
			{
				try
				{
					stream.Close();
				}
				catch
				{ }
				try
				{
					// A lock file left behind by a process that never released it blocks every
					// later acquire until it is removed.
					File.Delete(stream.Name);
				}
				catch
				{ }
				stream = null;
			}
		}
		#endregion

		#region Drawing

		/// <summary>
		/// Draws a 1-pixel black border and fills the interior with color; the caller owns and must
		/// dispose the returned bitmap.
		/// </summary>
		public static Image CreateColorImage(int width, int height, Color color)
		{
			Image result = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			using (Graphics g = Graphics.FromImage(result))
			{
				using (Pen p = new Pen(Color.Black, 1))
				{
					g.DrawRectangle(p, 0, 0, result.Width - 1, result.Height - 1);
				}
				using (SolidBrush b = new SolidBrush(color))
				{
					g.FillRectangle(b, 1, 1, result.Width - 2, result.Height - 2);
				}
			}
			return result;
		}

		#endregion

        /// <summary>
        /// Reads byte by byte until a zero byte or end of file; an empty or NUL-free file gives
        /// false. FileShare.ReadWrite lets it read files other processes still have open for
        /// writing.
        /// </summary>
        public static bool FileContainsNUL(string filename)
        {
            using (BufferedStream s = new BufferedStream(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                int l = s.ReadByte();
                while (l > 0)
                {
                    l = s.ReadByte();
                }

                return (l == 0); // EOF
            }
        }

        /// <summary>
        /// With throwException false, any I/O error, including a missing file, is reported as
        /// false.
        /// </summary>
        public static bool FileContainsNUL(string filename, bool throwException)
        {
            if (throwException)
                return Utils.FileContainsNUL(filename);
            else
            {
                try
                {
                    return Utils.FileContainsNUL(filename);
                }
                catch
                {
                    return false;
                }
            }
        }

		#region mailto:

		/// <summary>
		/// Subject and body are percent-encoded but the address is inserted as is; Process.Start
		/// hands the mailto URI to its handler.
		/// </summary>
		public static void SendMailTo(string address, string subject, string body)
		{
			Process.Start(string.Format(@"mailto:{0}?subject={1}&body={2}", address,
				Uri.EscapeDataString(subject), Uri.EscapeDataString(body)));
		}

		#endregion

		/// <summary>
		/// Only Path.GetInvalidPathChars is checked, so directory separators are accepted; null
		/// throws.
		/// </summary>
		public static bool IsValidFilename(string filename)
		{
			foreach (char invalid in Path.GetInvalidPathChars())
				if (filename.IndexOf(invalid) >= 0)
					return false;
			return true;
		}

		public static string RemoveAccents(string input)
		{
			// Compatibility decomposition splits accented letters into base plus combining marks,
			// which are then dropped: "é" gives "e". It also rewrites forms such as the "ﬁ"
			// ligature to "fi" and "²" to "2".
			string normalizedString = input.Normalize(System.Text.NormalizationForm.FormKD);
			StringBuilder stringBuilder = new StringBuilder();

			foreach (char c in normalizedString)
			{
				if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
					stringBuilder.Append(c);
			}

			return stringBuilder.ToString();
		}

        /// <summary>
        /// Special values use the spellings that StringToDouble accepts, and finite values use the
        /// current culture.
        /// </summary>
        public static string DoubleToString(double value, string format)
        {
			if (double.IsNaN(value))
				return "NaN";
			else if (double.IsNegativeInfinity(value))
				return "-Inf";
			else if (double.IsPositiveInfinity(value))
				return "+Inf";
			else
				return value.ToString(format);
        }

        /// <summary>
        /// Null gives NaN, and the special tokens are matched case-insensitively after trimming.
        /// Other text goes to double.Parse in the current culture and throws FormatException if
        /// invalid.
        /// </summary>
        public static double StringToDouble(string value)
        {
            if (value == null)
                return double.NaN;
			value = value.Trim();
			if ("-Inf".Equals(value, StringComparison.InvariantCultureIgnoreCase))
				return double.NegativeInfinity;
			if ("+Inf".Equals(value, StringComparison.InvariantCultureIgnoreCase))
				return double.PositiveInfinity;
			if ("NaN".Equals(value, StringComparison.InvariantCultureIgnoreCase))
				return double.NaN;
			return double.Parse(value);
        }

        /// <summary>
        /// Null input gives an empty BinaryBuffer. Any failure while reading the archive or
        /// extracting the named entry gives null, so callers can tell the two cases apart.
        /// </summary>
        public static BinaryBuffer UnzipFile(byte[] data, string filename)
        {
            if (data == null)
                return new BinaryBuffer();

            try
            {
                using (ZipFile z = ZipFile.Read(new MemoryStream(data)))
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        z[filename].Extract(output);
                        return new BinaryBuffer(output.ToArray());
                    }
                }
            }
            catch
            {
                return null;
            }
        }

		/// <summary>
		/// Reads the default value of the current user's SOFTWARE\Clients\Mail key and returns null
		/// when the key or value is missing, not a string, or any error occurs.
		/// </summary>
		public static string GetDefaultEmailClientForUser()
		{
			try
			{
				// retrieve current user's mail client
				RegistryKey curUserMailClientKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Clients\Mail");

				if (curUserMailClientKey != null)
				{
					using (curUserMailClientKey)
					{
						// Passing null reads the key's default value; when it is absent
						// GetValueKind throws, and the outer catch turns that into null.
						RegistryValueKind curUserMailClientValueKind = curUserMailClientKey.GetValueKind(null);

						// check types
						if ((curUserMailClientValueKind != RegistryValueKind.String) &&
							(curUserMailClientValueKind != RegistryValueKind.ExpandString))
						{
							return null;
						}
						else
						{
							return curUserMailClientKey.GetValue(null) as string;
						}
					}
				}
				else
				{
					// no key
					return null;
				}
			}
			catch
			{
				// error
				return null;
			}
		}

		/// <summary>
		/// Checks only HKEY_LOCAL_MACHINE for a subkey named after the client; any registry error
		/// counts as not found.
		/// </summary>
		public static bool ExistRegistryKeyForEmailClient(string ClientName)
		{
			try
			{
				string regKeyName = string.Format(@"SOFTWARE\Clients\Mail\{0}", ClientName);

				RegistryKey k = Registry.LocalMachine.OpenSubKey(regKeyName);

				if (k != null)
				{
					k.Close();
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// True only when the user has chosen a mail client and that client is also registered
		/// machine-wide.
		/// </summary>
		public static bool ExistRegistryKeyForCurrentUserDefaultEmailClient()
		{
			string mailClientName = Utils.GetDefaultEmailClientForUser();

			return ((mailClientName != null) && Utils.ExistRegistryKeyForEmailClient(mailClientName));
		}
	}
}
