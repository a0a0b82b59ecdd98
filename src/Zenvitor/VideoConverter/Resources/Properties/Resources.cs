using System.Resources;

namespace Zenvitor.VideoConverter.Resources.Properties
{
    /// <summary>
    /// The documents built into the program (Resources.resx); both hold empty strings.
    /// </summary>
    internal static class Resources
    {
        /// <summary>The manager of the embedded Resources resources.</summary>
        private static readonly ResourceManager ResourceManager = new ResourceManager("Zenvitor.VideoConverter.Resources.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>The profile document (empty).</summary>
        internal static string profile
        {
            get { return ResourceManager.GetString("profile"); }
        }

        /// <summary>The charset document (empty).</summary>
        internal static string charset
        {
            get { return ResourceManager.GetString("charset"); }
        }
    }
}
