/*
 * INI reads and writes each start by loading the whole file into a list of lines under one shared
 * lock. They find the section header and then the key line inside it. GetINI returns the text
 * after that line's '=', while WriteINI replaces, inserts or appends a line and rewrites the whole
 * file as UTF-8. Section and key names match ignoring case, and only the first matching section is
 * searched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zenvitor.CommUtilities.Utils
{
    /// <summary>
    /// Reads and writes keys of an INI file: [section] lines followed by key=value lines.
    /// </summary>
    public static class INI
    {
        /// <summary>
        /// Serializes every read-modify-write within this process; the lock does not cover other
        /// processes using the same file.
        /// </summary>
        private static readonly object fileLock = new object();

        /// <summary>
        /// The value of the key in the section, or defaultValue (never null) when the file, the
        /// section or the key is missing.
        /// </summary>
        public static string GetINI(string section, string key, string defaultValue, string iniPath)
        {
            lock (fileLock)
            {
                List<string> lines = ReadLines(iniPath);
                int index = FindKey(lines, section, key);
                if (index >= 0)
                {
                    string line = lines[index];
                    // The value is everything after the first '=', trimmed, so "a = b=c" gives
                    // "b=c".
                    return line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            // Reached when the key is not found; a null default is returned as "".
            return defaultValue ?? "";
        }

        /// <summary>
        /// Sets the key in the section, adding the section or the key where missing.
        /// </summary>
        public static void WriteINI(string section, string key, string value, string iniPath)
        {
            lock (fileLock)
            {
                List<string> lines = ReadLines(iniPath);
                string entry = key + "=" + value;
                int index = FindKey(lines, section, key);
                if (index >= 0)
                {
                    lines[index] = entry;
                }
                else
                {
                    int sectionIndex = FindSection(lines, section);
                    if (sectionIndex < 0)
                    {
                        // A missing section is appended at the end of the file, together with the
                        // new key.
                        lines.Add("[" + section + "]");
                        lines.Add(entry);
                    }
                    else
                    {
                        // The new key goes after the section's last line, before the next header:
                        // for a header at 0, keys at 1-2 and a header at 3, insertAt ends at 3.
                        int insertAt = sectionIndex + 1;
                        while (insertAt < lines.Count && !IsSection(lines[insertAt]))
                        {
                            insertAt++;
                        }
                        lines.Insert(insertAt, entry);
                    }
                }
                // GetFullPath makes a bare file name resolve to the current directory; otherwise
                // GetDirectoryName returns "" and CreateDirectory would throw.
                string dir = Path.GetDirectoryName(Path.GetFullPath(iniPath));
                Directory.CreateDirectory(dir);
                File.WriteAllLines(iniPath, lines.ToArray(), Encoding.UTF8);
            }
        }

        private static List<string> ReadLines(string iniPath)
        {
            // A missing file reads as empty, so WriteINI creates it.
            if (string.IsNullOrEmpty(iniPath) || !File.Exists(iniPath))
            {
                return new List<string>();
            }
            return new List<string>(File.ReadAllLines(iniPath, Encoding.UTF8));
        }

        private static bool IsSection(string line)
        {
            string trimmed = line.Trim();
            return trimmed.StartsWith("[") && trimmed.EndsWith("]");
        }

        private static int FindSection(List<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                // Brackets and spaces are trimmed, so "[ Main ]" matches "main".
                if (IsSection(lines[i]) && string.Equals(lines[i].Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            int sectionIndex = FindSection(lines, section);
            if (sectionIndex < 0)
            {
                return -1;
            }
            for (int i = sectionIndex + 1; i < lines.Count && !IsSection(lines[i]); i++)
            {
                int eq = lines[i].IndexOf('=');
                // eq > 0 skips lines without '=' and lines with an empty key.
                if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
