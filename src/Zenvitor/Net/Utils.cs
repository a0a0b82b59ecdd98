using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenvitor.Net
{
    /// <summary>
    /// Helpers of Zenvitor.Net: the updater's embedded resources, and the text helpers (regex matches, a
    /// string as a stream) of the online video code.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// The embedded resource named "Zenvitor.Net.&lt;name&gt;" (for example the updater texts
        /// "English.xml"), or null when there is none.
        /// </summary>
        public static Stream GetResource(string name)
        {
            return typeof(Utils).Assembly.GetManifestResourceStream(typeof(Utils).Namespace + "." + name);
        }

        /// <summary>
        /// The first match of pattern in input, or "" when nothing matches.
        /// </summary>
        public static string RegexGet(string input, string pattern, bool ignoreCase)
        {
            Match match = Regex.Match(input, pattern, Options(ignoreCase));
            return match.Success ? match.Value : "";
        }

        /// <summary>
        /// Every match of pattern in input, in order; empty when nothing matches.
        /// </summary>
        public static string[] RegexGetAll(string input, string pattern, bool ignoreCase)
        {
            return Regex.Matches(input, pattern, Options(ignoreCase)).Cast<Match>().Select(m => m.Value).ToArray();
        }

        /// <summary>
        /// A readable stream holding the text in UTF-8.
        /// </summary>
        public static Stream GetStreamFromString(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        private static RegexOptions Options(bool ignoreCase)
        {
            return ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
        }
    }
}
