/*
 * Exposes named texts as static properties, each looking its key up in one shared ResourceManager
 * at every read. The manager is built from the Strings type, so it loads the resources named after
 * that type's full name from its assembly, and GetString uses the current UI culture with fallback
 * to the neutral resources.
 */
using System.Resources;

namespace Evrivik.Classes
{
    /// <summary>
    /// Texts of Strings.resx (shared by Evrivik and Evrivik.Protocols).
    /// </summary>
    public class Strings
    {
        /// <summary>
        /// Created once, when the class is first used; each getter reads again, so a change of
        /// CurrentUICulture shows at the next read.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));

        public static string DateFrom
        {
            // Each key must match a resource name exactly; GetString gives null for a name that
            // isn't found.
            get { return resourceManager.GetString("DateFrom"); }
        }

        public static string Day
        {
            get { return resourceManager.GetString("Day"); }
        }

        public static string WeekFrom
        {
            get { return resourceManager.GetString("WeekFrom"); }
        }

        public static string Month
        {
            get { return resourceManager.GetString("Month"); }
        }

        public static string Year
        {
            get { return resourceManager.GetString("Year"); }
        }

        public static string All
        {
            get { return resourceManager.GetString("All"); }
        }

        public static string Last
        {
            get { return resourceManager.GetString("Last"); }
        }

        public static string AllFiles
        {
            get { return resourceManager.GetString("AllFiles"); }
        }

        public static string AllFilesExtension
        {
            get { return resourceManager.GetString("AllFilesExtension"); }
        }

        public static string Disconnected
        {
            get { return resourceManager.GetString("Disconnected"); }
        }

        public static string ErrorUnknown
        {
            get { return resourceManager.GetString("ErrorUnknown"); }
        }

        public static string ErrorUnknownActionState
        {
            get { return resourceManager.GetString("ErrorUnknownActionState"); }
        }

        public static string ErrorTimeout
        {
            get { return resourceManager.GetString("ErrorTimeout"); }
        }

        public static string ComPortNotExist
        {
            get { return resourceManager.GetString("ComPortNotExist"); }
        }

        public static string ErrorActivation
        {
            get { return resourceManager.GetString("ErrorActivation"); }
        }

        public static string ErrorInvalidFileSize
        {
            get { return resourceManager.GetString("ErrorInvalidFileSize"); }
        }

        /// <summary>
        /// Gives a composite format string for string.Format; its placeholders are set in the
        /// resource, not in code.
        /// </summary>
        public static string ClientFromToServer_Format
        {
            get { return resourceManager.GetString("ClientFromToServer_Format"); }
        }
    }
}
