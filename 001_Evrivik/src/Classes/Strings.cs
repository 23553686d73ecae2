using System.Globalization;
using System.Resources;

namespace Evrivik.Classes
{
    /// <summary>
    /// Texts of Strings.resx (shared by Evrivik and Evrivik.Protocols).
    /// </summary>
    public class Strings
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("Evrivik.Classes.Strings", typeof(Strings).Assembly);
                return resourceMan;
            }
        }

        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string DateFrom
        {
            get { return ResourceManager.GetString("DateFrom", resourceCulture); }
        }

        public static string Day
        {
            get { return ResourceManager.GetString("Day", resourceCulture); }
        }

        public static string WeekFrom
        {
            get { return ResourceManager.GetString("WeekFrom", resourceCulture); }
        }

        public static string Month
        {
            get { return ResourceManager.GetString("Month", resourceCulture); }
        }

        public static string Year
        {
            get { return ResourceManager.GetString("Year", resourceCulture); }
        }

        public static string All
        {
            get { return ResourceManager.GetString("All", resourceCulture); }
        }

        public static string Last
        {
            get { return ResourceManager.GetString("Last", resourceCulture); }
        }

        public static string AllFiles
        {
            get { return ResourceManager.GetString("AllFiles", resourceCulture); }
        }

        public static string AllFilesExtension
        {
            get { return ResourceManager.GetString("AllFilesExtension", resourceCulture); }
        }

        public static string Disconnected
        {
            get { return ResourceManager.GetString("Disconnected", resourceCulture); }
        }

        public static string ErrorUnknown
        {
            get { return ResourceManager.GetString("ErrorUnknown", resourceCulture); }
        }

        public static string ErrorUnknownActionState
        {
            get { return ResourceManager.GetString("ErrorUnknownActionState", resourceCulture); }
        }

        public static string ErrorTimeout
        {
            get { return ResourceManager.GetString("ErrorTimeout", resourceCulture); }
        }

        public static string ComPortNotExist
        {
            get { return ResourceManager.GetString("ComPortNotExist", resourceCulture); }
        }

        public static string ErrorActivation
        {
            get { return ResourceManager.GetString("ErrorActivation", resourceCulture); }
        }

        public static string ErrorInvalidFileSize
        {
            get { return ResourceManager.GetString("ErrorInvalidFileSize", resourceCulture); }
        }

        public static string ClientFromToServer_Format
        {
            get { return ResourceManager.GetString("ClientFromToServer_Format", resourceCulture); }
        }
    }
}
