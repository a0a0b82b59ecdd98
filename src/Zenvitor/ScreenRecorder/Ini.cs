/*
 * Reads and writes typed settings in one INI file through the INI helper. Every call uses the
 * shared static IniFilePath, so that path must be set before the first read or write. Each Get
 * falls back to its default when the key is absent, blank or cannot be parsed. Each Write stores
 * the text form that the matching Get parses back.
 */
using System;
using System.Drawing;

using Zenvitor.CommUtilities.Utils;

/// <summary>
/// Class provide the functions deal with the INI file.
///		Get different type of value,
///		modify and save the value in ini file.
/// 
/// </summary>
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder
{
    class Ini
	{
        public static string IniFilePath { get; set; }

		/// <summary>
		/// The value is trimmed, so a key holding only spaces also returns defaultValue.
		/// </summary>
		public static string Get(string section, string keyName, string defaultValue)
		{
            string value = INI.GetINI(section, keyName, defaultValue, IniFilePath).Trim();
			if(!string.IsNullOrEmpty(value))
			{
				return value;
			}
			return defaultValue;
		}

		/// <summary>
		/// The default is passed to the lookup as text, so a missing key parses back to
		/// defaultValue, and text such as "12px" fails TryParse and also gives defaultValue.
		/// </summary>
		public static int Get(string section, string keyName, int defaultValue)
		{
			int value = 0;
			if(int.TryParse(INI.GetINI(section, keyName, defaultValue.ToString(), IniFilePath), out value))
			{
				return value;
			}
			return defaultValue;
		}

		public static float Get(string section, string keyName, float defaultValue)
		{
			float value = 0.0f;
			if (float.TryParse(INI.GetINI(section, keyName, defaultValue.ToString(), IniFilePath), out value))
			{
				return value;
			}
			return defaultValue;
		}

		// Get "true" or "false"
		public static bool Get(string section, string keyName, bool defaultValue)
		{
			string value = INI.GetINI(section, keyName, defaultValue.ToString(), IniFilePath).ToLower().Trim();
			if(!string.IsNullOrEmpty(value))
			{
				return (value == "true");
			}
			return defaultValue;
		}

		/// <summary>
		/// Colors are stored as the signed 32-bit ARGB integer, so opaque red is written as -65536
		/// and rebuilt with Color.FromArgb.
		/// </summary>
		public static Color Get(string section, string keyName, Color defaultValue)
		{
			string value = INI.GetINI(section, keyName, "", IniFilePath).Trim();
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}
			int intValue = 0;
			if (int.TryParse(value, out intValue))
			{
				return Color.FromArgb(intValue);
			}
			return defaultValue;
		}

		// write to ini file.
		public static void Write(string section, string keyName, string strValue)
		{
			INI.WriteINI(section, keyName, strValue, IniFilePath);
		}

		public static void Write(string section, string keyName, bool boolValue)
		{
			INI.WriteINI(section, keyName, boolValue.ToString(), IniFilePath);
		}

		public static void Write(string section, string keyName, int intValue)
		{
			INI.WriteINI(section, keyName, intValue.ToString(), IniFilePath);
		}

		public static void Write(string section, string keyName, float floatValue)
		{
			INI.WriteINI(section, keyName, floatValue.ToString(), IniFilePath);
		}

		public static void Write(string section, string keyName, Color colValue)
		{
			INI.WriteINI(section, keyName, colValue.ToArgb().ToString(), IniFilePath);
		}
	}
}
