/*
 * Holds one process-wide table of UI strings and converts between language names, short codes and
 * the current culture. Load reads the resource "<name>.xml" into the static LangHashTable, and
 * GetLang then looks strings up by key; until a load fills the table every lookup returns an empty
 * string. GetLangCode turns a name into a code, GetLangName turns a code back into a name, and
 * GetCorrectLangName keeps a name only if it is in a fixed list. GetAutoLanguage picks a name from
 * the current thread culture. The table is static and shared, and nothing here locks it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.VisualBasic.CompilerServices;

namespace Zenvitor.Net.Update
{
    internal class Lang
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static Hashtable _LangHashTable;

        /// <summary>
        /// Replaced as a whole by each Load that finds its resource; it can also be assigned or
        /// cleared directly, and GetLang treats null as an empty table.
        /// </summary>
        public static Hashtable LangHashTable
        {
            [DebuggerNonUserCode()]
            get { return _LangHashTable; }
            [DebuggerNonUserCode()]
            set { _LangHashTable = value; }
        }

        /// <summary>
        /// Returns the stored text for key, or an empty string when no table is loaded or the key
        /// is absent, so a missing entry never yields null. Keys are matched exactly as Load stored
        /// them, already trimmed. A null key throws ArgumentNullException from the Hashtable once a
        /// table exists.
        /// </summary>
        public static string GetLang(string key)
        {
            if (LangHashTable != null && LangHashTable.ContainsKey(key))
            {
                return Conversions.ToString(LangHashTable[key]);
            }
            return "";
        }

        /// <summary>
        /// Maps an English name, or the native name for German and Dutch, to the short code that
        /// GetLangName maps back, comparing exactly and case-sensitively; for example "Deutsch"
        /// gives "de" and "Danish" gives "da". The Chinese names give "hk" and "tw", not "zh".
        /// </summary>
        public static string GetLangCode(string LangName)
        {
            if (Operators.CompareString(LangName, "French", false) == 0)
            {
                return "fr";
            }
            if (Operators.CompareString(LangName, "German", false) == 0 || Operators.CompareString(LangName, "Deutsch", false) == 0)
            {
                return "de";
            }
            if (Operators.CompareString(LangName, "Italian", false) == 0)
            {
                return "it";
            }
            if (Operators.CompareString(LangName, "Spanish", false) == 0)
            {
                return "es";
            }
            if (Operators.CompareString(LangName, "PortugueseBrazil", false) == 0 || Operators.CompareString(LangName, "Portuguese", false) == 0)
            {
                return "pt";
            }
            if (Operators.CompareString(LangName, "Dutch", false) == 0 || Operators.CompareString(LangName, "Nederlands", false) == 0)
            {
                return "nl";
            }
            if (Operators.CompareString(LangName, "Janpanese", false) == 0 || Operators.CompareString(LangName, "Japanese", false) == 0)
            {
                return "jp";
            }
            if (Operators.CompareString(LangName, "ChineseSimplified", false) == 0 || Operators.CompareString(LangName, "Chinese", false) == 0)
            {
                return "hk";
            }
            if (Operators.CompareString(LangName, "ChineseTraditional", false) == 0)
            {
                return "tw";
            }
            if (Operators.CompareString(LangName, "Czech", false) == 0)
            {
                return "cz";
            }
            if (Operators.CompareString(LangName, "Danish", false) == 0)
            {
                return "da";
            }
            if (Operators.CompareString(LangName, "Finnish", false) == 0)
            {
                return "fi";
            }
            if (Operators.CompareString(LangName, "Greek", false) == 0)
            {
                return "gr";
            }
            if (Operators.CompareString(LangName, "Hungarian", false) == 0)
            {
                return "hu";
            }
            if (Operators.CompareString(LangName, "Norwegian", false) == 0)
            {
                return "no";
            }
            if (Operators.CompareString(LangName, "Polish", false) == 0)
            {
                return "pl";
            }
            if (Operators.CompareString(LangName, "Swedish", false) == 0)
            {
                return "se";
            }
            if (Operators.CompareString(LangName, "Turkish", false) == 0)
            {
                return "tr";
            }
            // Reached by every unmatched name, including "English" and differently cased input
            // such as "french", so the result is never empty.
            return "en";
        }

        /// <summary>
        /// Accepts the codes GetLangCode produces plus the culture language codes "ja", "zh", "da",
        /// "cs", "el", "nb" and "sv"; every other code gives "English". Every name returned here
        /// appears in GetCorrectLangName's list.
        /// </summary>
        public static string GetLangName(string langCode)
        {
            // Lower-casing and trimming make lookups tolerant of case and spaces, so " DE " gives
            // "German"; a null code throws NullReferenceException here.
            string lang = langCode.ToLower().Trim();
            if (Operators.CompareString(lang, "fr", false) == 0)
                return "French";
            else if (Operators.CompareString(lang, "de", false) == 0)
                return "German";
            else if (Operators.CompareString(lang, "it", false) == 0)
                return "Italian";
            else if (Operators.CompareString(lang, "es", false) == 0)
                return "Spanish";
            else if (Operators.CompareString(lang, "pt", false) == 0)
                return "PortugueseBrazil";
            else if (Operators.CompareString(lang, "nl", false) == 0)
                return "Dutch";
            else if (Operators.CompareString(lang, "jp", false) == 0 || (Operators.CompareString(lang, "ja", false) == 0))
                return "Japanese";
            else if (Operators.CompareString(lang, "hk", false) == 0 || (Operators.CompareString(lang, "zh", false) == 0))
                return "ChineseSimplified";
            else if (Operators.CompareString(lang, "tw", false) == 0)
                return "ChineseTraditional";
            else if (Operators.CompareString(lang, "cz", false) == 0 || (Operators.CompareString(lang, "cs", false) == 0))
                return "Czech";
            else if (Operators.CompareString(lang, "dk", false) == 0 || (Operators.CompareString(lang, "da", false) == 0))
                return "Danish";
            else if (Operators.CompareString(lang, "fi", false) == 0)
                return "Finnish";
            else if (Operators.CompareString(lang, "gr", false) == 0 || (Operators.CompareString(lang, "el", false) == 0))
                return "Greek";
            else if (Operators.CompareString(lang, "hu", false) == 0)
                return "Hungarian";
            else if (Operators.CompareString(lang, "no", false) == 0 || (Operators.CompareString(lang, "nb", false) == 0))
                return "Norwegian";
            else if (Operators.CompareString(lang, "pl", false) == 0)
                return "Polish";
            else if (Operators.CompareString(lang, "se", false) == 0 || (Operators.CompareString(lang, "sv", false) == 0))
                return "Swedish";
            else if (Operators.CompareString(lang, "tr", false) == 0)
                return "Turkish";
            else
                return "English";
        }

        /// <summary>
        /// Returns langName unchanged only if it matches one of the 19 names in langList exactly,
        /// case included, and otherwise "English"; for example "French" stays "French" but "french"
        /// or "Deutsch" gives "English". A name checked this way is always one Load can be given
        /// without further mapping.
        /// </summary>
        public static string GetCorrectLangName(string langName)
        {
            string[] langList = { "ChineseSimplified", "ChineseTraditional", "Czech", "Danish", "Dutch", "English", "Finnish", "French", "German", "Greek", "Hungarian", "Italian", "Japanese", "Norwegian", "Polish", "PortugueseBrazil", "Spanish", "Swedish", "Turkish" };

            foreach (string lang in langList)
            {
                if (Operators.CompareString(lang, langName, false) == 0)
                {
                    return langName;
                }
            }

            return "English";
        }

        /// <summary>
        /// Reads the resource named LangName plus ".xml" and fills a fresh table from its
        /// /Lang/item elements, keyed by the trimmed name attribute with the trimmed element text
        /// as value. When the resource lookup returns no stream, the previous table, possibly null,
        /// stays in place.
        /// </summary>
        public static void Load(string LangName)
        {
            using (Stream s = Utils.GetResource(LangName + ".xml"))
            {
                if (s != null)
                {
                    // The new table is assigned before parsing, so an exception while loading the
                    // XML leaves an empty table, and one inside the loop leaves it partly filled,
                    // rather than keeping the old one.
                    LangHashTable = new Hashtable();

                    XmlDocument doc = new XmlDocument();
                    // With no resolver, external DTDs or entities referenced by the document are
                    // not fetched.
                    doc.XmlResolver = null;
                    doc.Load(s);
                    XmlNodeList xmlItems = doc.SelectNodes("/Lang/item");
                    foreach (XmlNode item in xmlItems)
                    {
                        // An item without a name attribute makes Attributes["name"] null and
                        // throws, ending the load at that item.
                        string key = item.Attributes["name"].InnerText.Trim();
                        string value = item.InnerText.Trim();
                        // When a key repeats, the first occurrence wins and later ones are skipped
                        // instead of making Add throw.
                        if (!LangHashTable.ContainsKey(key))
                        {
                            LangHashTable.Add(key, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses CurrentCulture rather than CurrentUICulture and always returns one of GetLangName's
        /// names; for example "de-AT" gives "German" and "en-US" gives "English".
        /// </summary>
        public static string GetAutoLanguage()
        {
            string LangName;
            string ln = Thread.CurrentThread.CurrentCulture.Name;
            // Keeps only the two-letter prefix of the culture name, for example "pt-BR" gives "pt"
            // and then "PortugueseBrazil"; Traditional Chinese ("zh-TW", "zh-HK", "zh-MO",
            // "zh-Hant...") gives "tw". A culture name shorter than two characters throws.
            LangName = ln.Substring(0, 2);
            // Checked on the full name after the prefix is taken, so these cultures override the
            // "zh" prefix that would otherwise give ChineseSimplified; "zh-CN" keeps "zh".
            if (ln == "zh-TW" || ln == "zh-HK" || ln == "zh-MO" || ln.StartsWith("zh-Hant"))
                LangName = "tw";
            return GetLangName(LangName);
        }
    }
}
