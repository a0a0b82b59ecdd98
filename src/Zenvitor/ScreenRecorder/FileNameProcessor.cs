/*
 * Generates base file names, without extension, for captures. GenerateFileName chooses the rule:
 * an incrementing counter, a compact timestamp, a user pattern with %-tokens, or "screenshot_"
 * followed by a timestamp. Any exception falls back to the fixed name "screenshot". The counter is
 * process-wide, starts at 1, is protected by a lock, and is shared by the Number rule and the %c
 * token, so the two draw from the same sequence. The pattern is static state; an empty pattern
 * makes the Pattern rule fall back to the simple name.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder
{
    public class FileNameProcessor
    {
        /// <summary>
        /// Never reset, so numbering continues for the lifetime of the process.
        /// </summary>
        private static int indexNum = 0;
        private static object indexNumMutex = new object();

        private static string pattern;
        public static string Pattern
        {
            get
            {
                return pattern;
            }
            // Null or empty values are ignored, so the pattern keeps its last non-empty value.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    pattern = value;
                }
            }
        }

        /// <summary>
        /// Besides characters Windows forbids in file names, this list also includes the comma.
        /// </summary>
        public static string FileNameErrorChars
        {
            get
            {
                return "/\\:,*?\"<>|";
            }
        }

        public static string GenerateFileName(FileNameRule fileNameRule)
        {
            string fileName;

            try
            {
                switch (fileNameRule)
                {
                    case FileNameRule.Number:
                        fileName = GetIndexNum().ToString();
                        break;

                    case FileNameRule.Datetime:
                        fileName = GenerateDateTimeFileName();
                        break;

                    case FileNameRule.Pattern:
                        fileName = GenerateFileNameByPattern();
                        break;

                    // Any unrecognised rule value produces "screenshot_" plus a timestamp.
                    default:
                        fileName = GenerateSimpleFileName();
                        break;
                }
            }
            catch (Exception ex)
            {
                // log
                Logger.Error("FileNameProcessor", "GenerateFileName", string.Format("Failed to GenerateFileName, {0}, {1}.", fileNameRule.ToString(), ex.Message));
                // A fixed name, so callers always get a non-empty string, even after a failure.
                fileName = "screenshot";
            }

            return fileName;
        }

        /// <summary>
        /// file name error chars: /\:,*?\"<>|
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string RemoveErrorChars(string str)
        {
            // Null becomes an empty string rather than throwing.
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }

            StringBuilder strBuilder = new StringBuilder(str.Length);

            char[] chars = str.ToCharArray();

            foreach (var ch in chars)
            {
                // Each character is checked against the list; allowed ones are appended in order,
                // so "a:b,c" becomes "abc".
                if (FileNameErrorChars.IndexOf(ch) == -1)
                {
                    strBuilder.Append(ch);
                }
            }

            return strBuilder.ToString();
        }

        private static int GetIndexNum()
        {
            lock (indexNumMutex)
            {
                // Pre-increment under the lock: the first caller receives 1, and concurrent
                // callers never receive the same number.
                return ++indexNum;
            }
        }

        private static string GenerateSimpleFileName()
        {
            return "screenshot_" + GenerateDateTimeFileName();
        }

        /// <summary>
        /// Four-digit year, then two-digit month and day, an underscore, and two-digit hour (0–23),
        /// minute and second. The result sorts chronologically as text.
        /// </summary>
        private static string GenerateDateTimeFileName()
        {
            DateTime now = DateTime.Now;
            return string.Format("{0:d4}{1:d2}{2:d2}_{3:d2}{4:d2}{5:d2}", now.Year, now.Month, now.Day,
                now.Hour, now.Minute, now.Second);
        }

        /// <summary>
        /// Reads the field directly; Pattern's setter already keeps empty strings out once a
        /// pattern is set, but before that the field is null.
        /// </summary>
        private static string GenerateFileNameByPattern()
        {
            if(string.IsNullOrEmpty(pattern))
            {
                return GenerateSimpleFileName();
            }
            else
            {
                return FillPattern();
            }
        }

        /// <summary>
        /// Y:Year, M:Month, D:Day, h:Hour, m:Minute, s:Second, c:index
        /// </summary>
        /// <returns></returns>
        private static string FillPattern()
        {
            // Works in two passes. It first scans for tokens, then replaces each token found.
            // Tokens are case-sensitive, so %M is the month and %m the minute. Unknown letters
            // after % stay in the name as typed.
            string fileName = pattern;

            bool yearIncluded = false;
            bool monthIncluded = false;
            bool dayIncluded = false;
            bool hourIncluded = false;
            bool minuteIncluded = false;
            bool secondIncluded = false;
            bool countIncluded = false;

            int strLen = fileName.Length;
            // The scan stops one short of the end, so a lone trailing % is not read past and
            // remains literal.
            for (int i = 0; i < strLen - 1; i++)
            {
                if (fileName[i] == '%')
                {
                    switch (fileName[i + 1])
                    {
                        case 'Y':
                            yearIncluded = true;
                            break;
                        case 'M':
                            monthIncluded = true;
                            break;
                        case 'D':
                            dayIncluded = true;
                            break;
                        case 'h':
                            hourIncluded = true;
                            break;
                        case 'm':
                            minuteIncluded = true;
                            break;
                        case 's':
                            secondIncluded = true;
                            break;
                        case 'c':
                            countIncluded = true;
                            break;
                    }
                }
            }

            DateTime now = DateTime.Now;

            // Replace substitutes every occurrence, and all tokens use the same captured time. The
            // inserted values are digits, so they cannot form new tokens.
            if (yearIncluded)
            {
                fileName = fileName.Replace("%Y", now.Year.ToString());
            }

            if (monthIncluded)
            {
                fileName = fileName.Replace("%M", string.Format("{0:d2}", now.Month));
            }

            if (dayIncluded)
            {
                fileName = fileName.Replace("%D", string.Format("{0:d2}", now.Day));
            }

            if (hourIncluded)
            {
                fileName = fileName.Replace("%h", string.Format("{0:d2}", now.Hour));
            }

            if (minuteIncluded)
            {
                fileName = fileName.Replace("%m", string.Format("{0:d2}", now.Minute));
            }

            if (secondIncluded)
            {
                fileName = fileName.Replace("%s", string.Format("{0:d2}", now.Second));
            }

            if (countIncluded)
            {
                // The counter advances once per call, however many %c appear: with the counter at
                // 2, "rec_%c_%c" becomes "rec_3_3".
                fileName = fileName.Replace("%c", GetIndexNum().ToString());
            }

            return fileName;
        }

    }
}
