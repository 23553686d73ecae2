using System;

namespace Evrivik.Encoding
{
	public static class HexEncoding
	{
		/// <summary>
		/// Two hex digits per byte, first byte first: "0A1b" gives { 0x0A, 0x1B }. With
		/// ignoreInvalid other characters are skipped, else they throw FormatException. A lone last
		/// digit is the high half of a last byte.
		/// </summary>
		public static byte[] ToBytes(string hex, bool ignoreInvalid)
		{
			byte[] result = new byte[(hex.Length + 1) / 2];
			int n = 0;
			foreach (char c in hex)
			{
				int d = Uri.IsHexDigit(c) ? Uri.FromHex(c) : -1;
				if (d < 0)
				{
					if (ignoreInvalid)
						continue;
					throw new FormatException(hex);
				}
				result[n / 2] |= (byte)(n % 2 == 0 ? d << 4 : d);
				n++;
			}
			Array.Resize(ref result, (n + 1) / 2);
			return result;
		}
	}
}
