using System.IO;
using System.Text;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// File helpers SubtitleInfo uses: a free file name in a folder, and the text encoding of a file.
    /// </summary>
    public static class FileExtension
    {
        /// <summary>
        /// A path in the folder for name + extension that no file has yet: characters a file name
        /// cannot hold become '_', and "(1)", "(2)"... is added while the name is taken.
        /// </summary>
        public static string GetValidPath(this string directory, string name, string extension)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            string path = Path.Combine(directory, name + extension);
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(directory, name + "(" + i + ")" + extension);
            return path;
        }

        /// <summary>
        /// The encoding of a text file: from its byte order mark (UTF-8, UTF-16, UTF-32), else
        /// UTF-8 when all its bytes are valid UTF-8, else fallback; with no fallback, the code page
        /// a charset detector (UTF.Unknown) finds in the bytes, else the system's.
        /// </summary>
        public static Encoding GuessTextEncoding(this FileInfo file, Encoding fallback = null)
        {
            byte[] b = File.ReadAllBytes(file.FullName);
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0 && b[3] == 0)
                return Encoding.UTF32;
            if (b.Length >= 4 && b[0] == 0 && b[1] == 0 && b[2] == 0xFE && b[3] == 0xFF)
                return new UTF32Encoding(true, true);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return Encoding.UTF8;
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
                return Encoding.Unicode;
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return Encoding.BigEndianUnicode;
            try
            {
                new UTF8Encoding(false, true).GetString(b);
                return new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
                if (fallback != null)
                    return fallback;
                UtfUnknown.DetectionDetail found = UtfUnknown.CharsetDetector.DetectFromBytes(b).Detected;
                return found != null && found.Encoding != null ? found.Encoding : Encoding.Default;
            }
        }
    }
}
