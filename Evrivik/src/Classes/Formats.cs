/*
 * Converts values to display text using legacy format patterns. Date-time patterns are rewritten
 * into .NET custom format strings before DateTime.ToString is called. Binary buffers are rendered
 * through a small percent-directive language that reads consecutive fields. Booleans, floats, time
 * spans and EvrivikTime values have their own helpers, and the EvrivikTime and timeout helpers
 * convert through Utils before reusing FormatDateTime or FormatTimeSpan. The nested Format class
 * and the static Parse split a semicolon-separated definition into a display format plus
 * ':'-prefixed keywords, each of which may carry comma-separated arguments in parentheses.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Evrivik.Classes
{
	public static class Formats
	{
		#region Text formatting
		/// <summary>
		/// Formats a string using a Borland formatting pattern.
		/// </summary>
		/// <remarks>
		/// Supported formats: Those in Utils::sprintf.
		/// </remarks>
		public static string FormatString(string format, params object[] parameters)
		{
			return Utils.sprintf(format, parameters);
		}
		#endregion

		#region Float formatting
		/// <summary>
		/// Formats a float value using a Borland formatting pattern.
		/// </summary>
		/// <remarks>
		/// Supported characters: 0, #, ., ,, %, E+, E-, e+, e-
		/// </remarks>
		public static string FormatFloat(string format, double value)
		{
			// A null or empty format falls back to the culture's default number text. Any other
			// format goes to double.ToString unchanged, so its characters act as .NET custom
			// numeric specifiers.
			if (format == null || format == String.Empty)
				return value.ToString();

			return value.ToString(format);
		}
		#endregion

		#region DateTime formatting
		/// <summary>
		/// Formats a DateTime value using a Borland formatting pattern.
		/// </summary>
		/// <remarks>
		/// Supported characters: c, d, t, tt, T, T, D, h, hh, H, HH, m, n, mm, M, MM, s, ss, S, SS, yy, yyyy
		/// </remarks>
		public static string FormatDateTime(string format, DateTime value)
		{
			if (format == null || format == String.Empty)
				return value.ToString();

			StringBuilder str = new StringBuilder();
			int pos = 0;
			char prev = ' ';

			// Walks the pattern once. Most cases consume a run of identical characters through
			// GetCount, which advances pos, and append the .NET equivalent to str.
			while (pos < format.Length)
			{
				char chr = format[pos];

				// Letters match case-insensitively here, but GetCount still compares the original
				// characters, so a mixed-case run such as 'Dd' is read as two runs of one.
				if (chr >= 'A' && chr <= 'Z')
					chr = Char.ToLower(chr);

				if (chr >= 'a' && chr <= 'z')
				{
					// prev tracks only letters, so an 'm' after an 'h', with only separators
					// between, means minutes and is remapped to 'n'. For 'hh:mm', prev is 'h' when
					// the first 'm' is read, GetCount consumes both m's, and the result is .NET
					// 'mm'; any other 'm' means month.
					if (chr == 'm' && prev == 'h') chr = 'n';
					prev = chr;
				}

				switch (chr)
				{
				// One or two y's give two-digit 'yy'; three or more give 'yyyy'.
				case 'y':
					{
						int count = GetCount(format, ref pos);
						if (count <= 2)
							str.Append("yy");
						else
							str.Append("yyyy");
					} break;

				case 'g':
					{
						int count = GetCount(format, ref pos);
						str.Append(new string('g', count));
					} break;

				// Runs of 'e' become runs of 'y' of the same length.
				case 'e':
					{
						int count = GetCount(format, ref pos);
						str.Append(new string('y', count));
					} break;

				// Month run capped at four, so 'mmmmm' becomes 'MMMM', the full month name.
				case 'm':
					{
						int count = GetCount(format, ref pos);
						str.Append(new string('M', Math.Min(count, 4)));
					} break;

				// Up to four d's map directly, with 'dddd' giving the full day name. Five d's
				// insert the short date and six or more the long date, each computed now from
				// value and quoted as literal text.
				case 'd':
					{
						int count = GetCount(format, ref pos);
						if (count <= 4)
							str.Append(new string('d', Math.Min(count, 4)));
						else if (count == 5)
							str.Append(String.Format("\"{0}\"", value.ToShortDateString()));
						else
							str.Append(String.Format("\"{0}\"", value.ToLongDateString()));
					} break;

				// Minutes come from a remapped 'm' or a literal 'n', capped at two.
				case 'n':
					{
						int count = GetCount(format, ref pos);
						str.Append(new string('m', Math.Min(count, 2)));
					} break;

				case 's':
					{
						int count = GetCount(format, ref pos);
						str.Append(new string('s', Math.Min(count, 2)));
					} break;

				// One 't' inserts the short time and two or more the long time, both as quoted
				// literals.
				case 't':
					{
						int count = GetCount(format, ref pos);
						if (count == 1)
							str.Append(String.Format("\"{0}\"", value.ToShortTimeString()));
						else
							str.Append(String.Format("\"{0}\"", value.ToLongTimeString()));
					} break;

				// Milliseconds become .NET fractional seconds 'f', at most three digits.
				case 'z':
					{
						int count = GetCount(format, ref pos);
						str.Append(new string('f', Math.Min(count, 3)));
					} break;

				// A run of 'c' of any length is consumed as one, and the short date is written as
				// a quoted literal.
				case 'c':
					{
						int count = GetCount(format, ref pos);
						str.Append(String.Format("\"{0}\"", value.ToShortDateString()));
						// The long time is added unless the time is exactly midnight, which shows
						// the date alone.
						if ((value.Hour != 0) || (value.Minute != 0) || (value.Second != 0))
							str.Append(String.Format("\" {0}\"", value.ToLongTimeString()));
					} break;

				// Scans forward from the end of the h run to the next unquoted 'h', and the last
				// unquoted 'a' seen decides whether an AM/PM marker follows. With a marker the
				// 12-hour 'h' is used, otherwise the 24-hour 'H'. For example, 'hh:nn ampm' yields
				// 'hh' and 'hh:nn' yields 'HH'.
				case 'h':
					{
						int count = GetCount(format, ref pos);
						bool am = false;
						bool quote = false;
						for (int i = pos; i < format.Length; i++)
						{
							switch (format[i])
							{
							case 'A':
							case 'a':
								if (!quote)
									am = format.Substring(i).ToLower().StartsWith("am/pm") ||
									     format.Substring(i).ToLower().StartsWith("a/p") ||
										 format.Substring(i).ToLower().StartsWith("ampm");
								break;

							case 'h':
							case 'H':
								if (!quote)
								{
									// Ends the scan at the next unquoted hour field, so markers
									// belonging to a later hour are not counted.
									i = format.Length;
									continue;
								}
								break;

							case '\'':
							case '"':
								quote = !quote;
								break;
							}
						}

						str.Append(new string(am ? 'h' : 'H', Math.Min(count, 2)));
					} break;


				// 'am/pm' writes the pattern's own two letters for the half of the day, keeping
				// their case: positions 0-1 before noon, 3-4 after. 'a/p' writes one letter the
				// same way. 'ampm' becomes .NET 'tt', which uses the culture's designators.
				case 'a':
					{
						string form = format.Substring(pos).ToLower();
						if (form.StartsWith("am/pm"))
						{
							if (value.Hour < 12)
								str.Append(String.Format("\"{0}\"", format.Substring(pos, 2)));
							else
								str.Append(String.Format("\"{0}\"", format.Substring(pos + 3, 2)));
							pos += 5;
						}
						else if (form.StartsWith("a/p"))
						{
							if (value.Hour < 12)
								str.Append(format[pos]);
							else
								str.Append(format[pos + 2]);
							pos += 3;
						}
						else if (form.StartsWith("ampm"))
						{
							str.Append("tt");
							pos += 4;
						}
						else
						{
							// Other runs of 'a' are day names: 'aaa' becomes 'ddd' and four or
							// more become 'dddd'. One or two a's are copied as they appear in the
							// pattern.
							int count = GetCount(format, ref pos);
							if (count >= 4)
								str.Append("dddd");
							else if (count == 3)
								str.Append("ddd");
							else
								str.Append(format.Substring(pos - count, count));
						}
					} break;

				// Quoted text is copied with its quotes so .NET treats it as a literal. An
				// unterminated quote is closed by appending the same quote character, and pos then
				// moves past the closing quote.
				case '"':
				case '\'':
					{
						int start = pos;
						pos++;
						while (pos < format.Length && format[pos] != format[start])
						{
							pos++;
						}
						if (pos < format.Length)
							str.Append(format.Substring(start, pos - start + 1));
						else
							str.Append(String.Format("{0}{1}", format.Substring(start), format[start]));
						pos++;
					} break;

				// Any other character is copied unchanged, so letters without a case here keep
				// whatever meaning .NET gives them.
				default:
					str.Append(format[pos]);
					pos++;
					break;
				}
			}

			// A single letter would be read as a .NET standard format; '%' marks it custom.
			return value.ToString(str.Length == 1 ? "%" + str : str.ToString());
		}
		#endregion

		

		#region TimeSpan formatting
		/// <summary>
		/// Writes hh:mm:ss, prefixed with 'Nd ' when Days is positive and followed by .fff when
		/// milliseconds are positive. For example, 1 day, 2 h, 3 min and 4.5 s gives '1d
		/// 02:03:04.500'. Negative spans never show days or milliseconds.
		/// </summary>
		public static string FormatTimeSpan(TimeSpan time)
		{
			if (time.Days > 0)
			{
				if (time.Milliseconds > 0)
					return String.Format("{0}d {1:00}:{2:00}:{3:00}.{4:000}",
						time.Days, time.Hours, time.Minutes, time.Seconds, time.Milliseconds);

				return String.Format("{0}d {1:00}:{2:00}:{3:00}", time.Days, time.Hours, time.Minutes, time.Seconds);
			}

			if (time.Milliseconds > 0)
				return String.Format("{0:00}:{1:00}:{2:00}.{3:000}", time.Hours, time.Minutes, time.Seconds, time.Milliseconds);

			return String.Format("{0:00}:{1:00}:{2:00}", time.Hours, time.Minutes, time.Seconds);
		}

		#endregion

		#region EvrivikTime formatting
		/// <summary>
		/// Formats a 32-bit EvrivikTime value using a Borland formatting pattern.
		/// </summary>
		/// <remarks>
		/// Supported characters: see DateTime.FormatDateTime
		/// </remarks>
		public static string FormatEvrivikTime(string format, uint value)
		{
			// Converts the 32-bit value with Utils, then applies the FormatDateTime pattern rules.
			return FormatDateTime(format, Utils.EvrivikTimeToDateTime(value));
		}

		/// <summary>
		/// Formats a 64-bit EvrivikTime value using a Borland formatting pattern.
		/// </summary>
		/// <remarks>
		/// Supported characters: see DateTime.FormatDateTime
		/// </remarks>
		public static string FormatEvrivikTime(string format, double value)
		{
			return FormatDateTime(format, Utils.EvrivikTimeToDateTime(value));
		}
		#endregion

		#region Timeout formatting
		/// <summary>
		/// Formats a 64-bit Timeout value as a time span.
		/// </summary>
		public static string FormatTimeout(string format, ulong value)
		{
			// Here format is passed to Utils.TimeoutToTimeSpan for the conversion and is not used
			// as an output pattern; the text comes from FormatTimeSpan.
			return FormatTimeSpan(Utils.TimeoutToTimeSpan(format, value));
		}
		#endregion

		#region Binary formatting

		/// <summary>
		/// Default pattern for FormatBool. It contains no '/', so true yields this text and false
		/// yields an empty string.
		/// </summary>
		public static string BoolTrueValue = "Áno";


		public static string FormatBinary(string format, BinaryBuffer buffer)
		{
			// Formats the whole buffer, from position 0 up to its Size.
			return FormatBinary(format, buffer, 0, (int)buffer.Size);
		}

		public static string FormatBinary(string format, byte[] buffer, Conversion.EndianBitConverter converter)
		{
			return FormatBinary(format, buffer, 0, buffer.Length, converter);
		}

		public static string FormatBinary(string format, byte[] buffer, int offset, int length, Conversion.EndianBitConverter converter)
		{
			// Hands the byte range and converter to a new BinaryBuffer, then formats positions 0
			// to length of that buffer.
			return FormatBinary(format, new BinaryBuffer(buffer, offset, length, converter), 0, length);
		}

		/// <summary>
		/// Expands '%' directives that read consecutive fields, with wsize as the read cursor
		/// relative to offset. A directive is '%', an optional decimal width in bytes, then a type:
		/// s text, d unsigned decimal, x/X hex, f float, t EvrivikTime, n SUID. For example,
		/// '%2x-%4d' reads 2 bytes as four hex digits, prints '-', then reads the next 4 bytes as a
		/// decimal.
		/// </summary>
		public static string FormatBinary(string format, BinaryBuffer buffer, int offset, int length)
		{
			if (format == null)
				return String.Empty;

			StringBuilder str = new StringBuilder();

			int i = 0;
			int format_arg = 0;
			Boolean format_active = false;
			int size = 0;
			int wsize = 0;

			for (; i < format.Length; ++i)
			{
				// Outside a directive, a backslash escapes the next character. A backslash before
				// an actual newline character yields Environment.NewLine and a double backslash
				// yields one backslash; any other escaped character is dropped along with the
				// backslash.
				if ((format[i] == '\\') && (format_active == false))
				{
					++i;
					if (i >= format.Length)
						continue;
					switch (format[i])
					{
					case '\n':
						str.Append(System.Environment.NewLine);
						continue;

					case '\\':
						str.Append('\\');
						continue;
					};

					continue;
				};

				if (format[i] == '%')
				{
					// '%%' prints a single '%'. A '%' after width digits, as in '%2%', restarts
					// the directive and keeps the width.
					if (format_active && format_arg == 0)
					{
						str.Append('%');
						format_active = false;
					}
					else
						format_active = true;
					continue;
				};

				if (format_active == true)
				{
					if (Char.IsDigit(format[i]))
					{
						// Digits accumulate the width; for example '%14n' gives 14.
						format_arg = (format_arg * 10) + format[i] - '0';
						continue;
					};

					if ("sxXdftn".IndexOf(format[i]) >= 0)
					{
						if (format_arg == 0)
						{
							// Default widths apply when none is given: 4 for f and t, 14 for n,
							// and 1 for s, d, x and X.
							if ("ft".IndexOf(format[i]) >= 0)
								format_arg = 4;
							else if (format[i] == 'n')
								format_arg = 14;
							else
								format_arg = 1;
						}
						// Clips the width to the bytes left in the range, never below zero; width
						// 8 with 3 bytes left gives 3.
						size = Math.Min(format_arg, Math.Max(0, length - wsize));

						// False only once the cursor has already passed the end of the range; the
						// directive then prints nothing but still advances.
						if (wsize + size <= length)
						{
							switch (format[i])
							{
							case 's':
								string s = buffer.GetString(offset + wsize, Math.Min(format_arg, Math.Max(0, length - wsize)));
								// Text stops at the first NUL character.
								if (s.IndexOf('\0') >= 0) s = s.Remove(s.IndexOf('\0'));
								str.Append(s);
								break;

							case 'd':
							case 'x':
							case 'X':
								UInt64 m = 0;
								// Reads the largest integer that fits the clipped size: 8, 4, 2 or
								// 1 bytes. A 3-byte field therefore reads 2 bytes, a 5- to 7-byte
								// field reads 4, and size 0 leaves m at 0.
								if (size >= 8)
									m = buffer.GetUInt64(offset + wsize);
								else if (size >= 4)
									m = buffer.GetUInt32(offset + wsize);
								else if (size >= 2)
									m = buffer.GetUInt16(offset + wsize);
								else if (size == 1)
									m = buffer.GetByte(offset + wsize);

								// 'd' prints the plain number. x and X pad to two hex digits per
								// byte of size, so a 3-byte field read as UInt16 prints six
								// digits. With size 0, d prints '0' and x or X print nothing.
								if (format[i] == 'd')
									str.Append(m.ToString());
								else if (size >= 1)
									str.Append(String.Format("{0:" + format[i] + (size * 2) + "}", m));
								break;

							case 'f':
								// Needs at least 4 bytes after clipping and reads a double from 8
								// or more; up to four decimals are shown.
								if (size >= 8)
									str.Append(FormatFloat("0.####", buffer.GetDouble(offset + wsize)));
								else if (size >= 4)
									str.Append(FormatFloat("0.####", buffer.GetSingle(offset + wsize)));
								break;

							case 't':
								if (size >= 4)
									str.Append(Utils.EvrivikTimeToString(buffer.GetUInt32(offset + wsize)));
								break;

							case 'n':
								// Needs at least 14 bytes, and all size bytes form the SUID.
								if (size >= 14)
								{
									SUID suid = new SUID(buffer.GetBlock(offset + wsize, size));
									str.Append(suid.ToString());
								}
								break;
							}
						}

						// Advances by the requested width, not the clipped size, so later fields
						// keep their positions.
						wsize += format_arg;
						format_arg = 0;
						format_active = false;
						continue;
					}

					// An unrecognized type character prints nothing and skips width bytes, 1 by
					// default; for example '%4_' skips four bytes.
					if (format_arg == 0)
						format_arg = 1;
					wsize += format_arg;
					format_arg = 0;
					format_active = false;
					continue;
				};

				/* Default */
				str.Append(format[i]);
			}

			return str.ToString();
		}
		#endregion

		#region Boolean formatting
		/// <summary>
		/// The pattern is 'true text/false text': true returns the part before the first '/', and
		/// false the part after it. For example, 'On/Off' gives 'On' or 'Off'. Without a '/', false
		/// gives an empty string.
		/// </summary>
		public static string FormatBool(string format, bool value)
		{
			if (format == null || format == String.Empty)
				format = BoolTrueValue;

			string[] arr = format.Split('/');
			if (value == true)
				return arr[0];

			if (arr.Length >= 2)
				return arr[1];

			return string.Empty;
		}
		#endregion

		#region helper functions
		/// <summary>
		/// Counts the run of characters identical to the one at pos, using an exact case-sensitive
		/// match, and leaves pos on the first differing character. When pos is inside the string
		/// the result is at least 1.
		/// </summary>
		private static int GetCount(string format, ref int pos)
		{
			int t = pos;
			while (pos < format.Length && format[pos] == format[t])
				pos++;

			return pos - t;
		}
		#endregion

		#region Format parser
		/// <summary>
		/// Holds one parsed format definition. The Text setter splits it with Formats.Parse and
		/// stores each keyword's arguments by name for the indexers and Contains.
		/// </summary>
		public class Format
		{
			#region Fields
			/// <summary>
			/// Maps keyword names, lowercased when ignoreCase is set, to their arguments; for a
			/// repeated keyword only the first occurrence is kept.
			/// </summary>
			private SortedList<string, List<string>> keywords;
			private string[] formats;

			private bool ignoreCase;
				
			private string text;
			#endregion

			#region Constructors
			public Format(string Text, bool IgnoreCase)
			{
				ignoreCase = IgnoreCase;
				// ignoreCase must be set before this assignment, because the setter builds the
				// keyword keys through GetName.
				this.Text = Text;
			}
			#endregion
		
			#region Properties
			public string Text
			{
				get { return text; }
				set
				{
					// Reparses when the text changes or nothing has been parsed yet, so the first
					// assignment always parses.
					if (text != value || formats == null)
					{
						text = value;
						formats = Evrivik.Classes.Formats.Parse(value);

						keywords=new SortedList<string,List<string>>();

						// Index 0 is the display format, so keywords start at 1. An entry such as
						// 'Range(0, 10)' becomes the name 'Range' with the arguments '0' and '10'.
						for (int i=1;i<formats.Length;i++)
						{
                            string[] arr=Format.Parse(formats[i]);

							if (!keywords.ContainsKey(GetName(arr[0])))
							{
								List<string> _list = new List<string>();
								for (int j = 1; j < arr.Length; j++)
									_list.Add(arr[j]);

								keywords[GetName(arr[0])] = _list;
							}
						}
					}
				}
			}

			public string[] Formats
			{
				get { return formats; }
			}

			public string DisplayFormat
			{
				// Empty when nothing has been parsed; otherwise entry 0, which Formats.Parse fills
				// with the display format.
				get { return formats==null||formats.Length==0?string.Empty:formats[0]; }
			}

			public List<string> this[string name]
			{
				get 
				{
					List<string> result;
					// Returns the stored argument list itself, or null when the keyword is absent.
					if (keywords.TryGetValue(GetName(name), out result))
						return result;

					return null;
				}
			}

			public string this[string name, int index]
			{
				get 
				{ 
					List<string> result;
					if (keywords.TryGetValue(GetName(name), out result))
					{
						// An absent keyword and an out-of-range index both give an empty string.
						if (index >= 0 && index < result.Count)
							return result[index];
						return string.Empty;
					}

					return string.Empty;
				}
			}
			#endregion
			
			#region Methods
			public bool Contains(string name)
			{
				return keywords.ContainsKey(GetName(name));
			}

			private string GetName(string name)
			{
				// Lowercasing both here and in the setter keeps stored keys and lookups in
				// agreement when ignoreCase is set.
				if (ignoreCase && name != null)
					return name.ToLower();

				return name;
			}
			#endregion

			#region Static Methods
			/// <summary>
			/// Splits 'name(arg, arg)' into the trimmed name followed by trimmed arguments; text
			/// after ')' is ignored. 'Values(a, b)' gives Values, a, b. 'Key' gives only Key, while
			/// 'Key()' adds one empty argument.
			/// </summary>
			public static string[] Parse(string format)
			{
				List<string> arr = new List<string>();
				int pos=0;

				while (pos<format.Length && format[pos]!='(')
					pos++;

				arr.Add(format.Substring(0, pos).Trim());

				// parse remaining parameters
				pos++;
				int start = pos;
				while (pos < format.Length && format[pos] != ')')
				{
					if (format[pos] == ',')
					{
						arr.Add(format.Substring(start, pos - start).Trim());
						start=pos+1;
					}
					pos++;
				}

				// When ')' is missing, the last argument runs to the end of the string.
				if (start < format.Length)
					arr.Add(format.Substring(start, pos - start).Trim());

				return arr.ToArray();
			}
			#endregion
		}
		#endregion

		#region Parse helper function
		/// <summary>
		/// Splits on ';' and trims each entry. The display format comes first, followed by the
		/// other entries, which may change order through the swap. Entries without ':' other than
		/// the chosen one stay in the array, so Format treats them as keywords. For example, 'a;b'
		/// gives b, a.
		/// </summary>
		public static string[] Parse(string format)
		{
			string[] arr = format.Split(';');
			int pos=-1;

			for (int i=0;i<arr.Length;i++)
			{
				arr[i] = arr[i].Trim();
				// Entries starting with ':' are keywords and lose the ':'. The last entry without
				// ':' becomes the display format and is swapped to index 0; an empty one only when
				// no other is found.
				if (arr[i].Length == 0 || arr[i][0] != ':')
				{
					if (arr[i].Length > 0 || pos < 0)
						pos = i;
					continue;
				}

				arr[i] = arr[i].Substring(1);
			}

			if (pos>=0)
			{
				string t=arr[0];
				arr[0]=arr[pos];
				arr[pos]=t;
				return arr;
			}

			// With no display entry, an empty one is prepended so index 0 stays the display
			// format; for example ':ReadOnly' gives an empty string, then ReadOnly.
			string[] retVal = new string[arr.Length + 1];
			retVal[0] = string.Empty;
			arr.CopyTo(retVal, 1);
			return retVal;
		}
		#endregion
	}
}
