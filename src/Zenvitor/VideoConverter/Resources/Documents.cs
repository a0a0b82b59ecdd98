/*
 * Holds two strings copied from the project resources, loaded once by the static constructor and
 * reloadable on demand.
 */
namespace Zenvitor.VideoConverter.Resources
{
    public static class Documents
    {
        public static string profile { get; private set; }

        public static string charset { get; private set; }

        static Documents()
        {
            Refresh();
        }

        /// <summary>
        /// Overwrites both properties with the current resource values; their private setters leave
        /// this method as the only way to change them.
        /// </summary>
        public static void Refresh()
        {
            profile = Properties.Resources.profile;
            charset = Properties.Resources.charset;
        }
    }
}
