/*
 * Loads the program's images by name through one shared ResourceManager, casting each stored
 * object to Bitmap.
 */
using System.Drawing;
using System.Resources;

namespace SensorConfig.Properties
{
	/// <summary>
	/// Images from Resources.resx.
	/// </summary>
	internal class Resources
	{
		private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Resources));

		internal static Bitmap ImageHelp
		{
			get { return (Bitmap)resourceManager.GetObject("ImageHelp"); }
		}

		internal static Bitmap ImageSensorConfig
		{
			get { return (Bitmap)resourceManager.GetObject("ImageSensorConfig"); }
		}
	}
}
