using System.Resources;

namespace SensorConfig
{
	/// <summary>
	/// Texts from Strings.resx in the current UI culture.
	/// </summary>
	internal class Strings
	{
		private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));

		internal static string ChangeLog
		{
			get { return resourceManager.GetString("ChangeLog"); }
		}
	}
}
