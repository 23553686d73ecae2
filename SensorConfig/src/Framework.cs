using System;
using System.Globalization;

namespace SensorConfig
{
	internal class Framework
	{
		/// <summary>
		/// Reads a decimal number written with either separator: "0.05" and "0,05" both give 0.05
		/// in any culture. Empty text gives 0, as AppConfig's burst settings start empty.
		/// </summary>
		public static double DoubleStringToDoubleTrans(string text)
		{
			if (text.Trim().Length == 0)
				return 0;
			return Double.Parse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
