/*
 * Holds application-wide constants and values read once when the type is first used (assembly
 * version, executable directory), and switches the current thread's UI culture, falling back to
 * the default culture name when the requested one fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;

namespace SensorConfig
{
	internal class Globals
	{
		public const string AppName = "SensorConfig";
		public const string AppVersionPostfix = " RC1";
		public const string AppBuildVersionPostfix = " RC1";

		public const string UsersManualFileName_Format = "SensorConfig.{0}.pdf";
		public const string ChangeLogFileName_Format = "SensorConfig.changelog.{0}.html";

		public const string UsersManualFileNameDefault = "SensorConfig.pdf";
		public const string ChangeLogFileNameDefault = "SensorConfig.changelog.html";

		public const string DefaultCultureName = "en";

		public static string CurrentLanguage = String.Empty;
		public static readonly Version AppVersion;
		public static readonly string AppVersionString;
		public static readonly string AppPath;

		static private void InternalSetUICulture(string cultureName)
		{
			CultureInfo culture = new CultureInfo(cultureName);
			Thread.CurrentThread.CurrentUICulture = culture;
			Globals.CurrentLanguage = cultureName;
		}

		static public void SetUICulture(string cultureName)
		{
			// Any exception from InternalSetUICulture, such as an unknown culture name, is caught
			// and the default culture name is applied instead, so CurrentLanguage then holds the
			// default rather than the requested name; the fallback call itself is not guarded.
			try {
				InternalSetUICulture(cultureName);
			}
			catch	{
				InternalSetUICulture(Globals.DefaultCultureName);
			}
		}

		static Globals() {
			AppVersion = Assembly.GetExecutingAssembly().GetName().Version;
			AppVersionString = AppVersion.ToString();
			AppPath = Path.GetDirectoryName(Application.ExecutablePath);
		}
	}
}
