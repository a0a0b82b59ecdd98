using System.Drawing;
using System.Resources;

namespace Zenvitor.VideoConverter.Resources.Properties
{
    /// <summary>
    /// The language packs built into the program (Languages.resx): each string property is a
    /// complete pack named after the property, and "&lt;Name&gt;_img" is its flag.
    /// </summary>
    internal static class Languages
    {
        /// <summary>The manager of the embedded Languages resources.</summary>
        private static readonly ResourceManager ResourceManager = new ResourceManager("Zenvitor.VideoConverter.Resources.Properties.Languages", typeof(Languages).Assembly);

        /// <summary>The English pack (lang/English.xml).</summary>
        internal static string English
        {
            get { return ResourceManager.GetString("English"); }
        }

        /// <summary>The English flag (a blank placeholder).</summary>
        internal static Bitmap English_img
        {
            get { return (Bitmap)ResourceManager.GetObject("English_img"); }
        }
    }
}
