namespace SensorConfig
{
	/// <summary>
	/// Serial-line settings as AppConfig stores them: each value is the index that the matching
	/// combo and Connection read back.
	/// </summary>
	internal class NSerial
	{
		/// <summary>
		/// Speed index: the line speed is 300 * 2^index.
		/// </summary>
		public enum Speed
		{
			br2400 = 3
		}

		/// <summary>
		/// Cast to System.IO.Ports.Parity.
		/// </summary>
		public enum Parity
		{
			none = 0
		}

		/// <summary>
		/// Index + 1 is System.IO.Ports.StopBits.
		/// </summary>
		public enum StopBits
		{
			one = 0
		}

		/// <summary>
		/// Index + 6 is the number of data bits.
		/// </summary>
		public enum DataBits
		{
			Bit8 = 2
		}

		/// <summary>
		/// Read timeout in milliseconds.
		/// </summary>
		public enum TimeoutFactor
		{
			n50ms = 50
		}
	}
}
