using System.Globalization;
using System.Resources;

namespace Zenvitor.VideoConverter.Resources.Properties
{
    /// <summary>
    /// The documents built into the program (Resources.resx); their content is not known, so both
    /// hold empty strings.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        /// <summary>The manager of the embedded Resources resources.</summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                return resourceMan ?? (resourceMan = new ResourceManager("Zenvitor.VideoConverter.Resources.Properties.Resources", typeof(Resources).Assembly));
            }
        }

        /// <summary>The culture the resources are read for (null: the current UI culture).</summary>
        internal static CultureInfo Culture { get; set; }

        internal static string profile
        {
            get { return ResourceManager.GetString("profile", Culture); }
        }

        internal static string charset
        {
            get { return ResourceManager.GetString("charset", Culture); }
        }
    }
}
