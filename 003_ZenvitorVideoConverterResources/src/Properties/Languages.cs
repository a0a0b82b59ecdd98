using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Zenvitor.VideoConverter.Resources.Properties
{
    /// <summary>
    /// The language packs built into the program (Languages.resx): each string property is a
    /// complete pack named after the property, and "&lt;Name&gt;_img" is its flag.
    /// </summary>
    internal static class Languages
    {
        private static ResourceManager resourceMan;

        /// <summary>The manager of the embedded Languages resources.</summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                return resourceMan ?? (resourceMan = new ResourceManager("Zenvitor.VideoConverter.Resources.Properties.Languages", typeof(Languages).Assembly));
            }
        }

        /// <summary>The culture the resources are read for (null: the current UI culture).</summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>The English pack (lang/English.xml).</summary>
        internal static string English
        {
            get { return ResourceManager.GetString("English", Culture); }
        }

        /// <summary>The English flag (a blank placeholder).</summary>
        internal static Bitmap English_img
        {
            get { return (Bitmap)ResourceManager.GetObject("English_img", Culture); }
        }
    }
}
