using System.IO;

namespace Zenvitor.Net
{
    /// <summary>
    /// Helpers of the Zenvitor.Net parts. Partial: each part adds its members in its own file.
    /// </summary>
    internal static partial class Utils
    {
        /// <summary>
        /// The embedded resource named "Zenvitor.Net.&lt;name&gt;" (for example the updater texts
        /// "English.xml"), or null when there is none.
        /// </summary>
        public static Stream GetResource(string name)
        {
            return typeof(Utils).Assembly.GetManifestResourceStream(typeof(Utils).Namespace + "." + name);
        }
    }
}
