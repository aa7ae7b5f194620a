/*
 * Parses EWS2File.ini from the program's base directory into sections of key/value strings,
 * matching both section and key names case-insensitively. Each getter re-reads and re-parses the
 * whole file on every call, so a missing file yields only defaults and edits show at the next
 * read. A repeated section merges into the first one, and a repeated key keeps its first value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace nsEWS2File
{
    //
    // Reads the INI file by the rules of the Windows profile functions, in managed code
    //
    public static class PrivateProfile
    {
        public static string IniFileFullname()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EWS2File.ini");
        }

        public static string DataPath()
        {
            return GetIniFileString(IniFileFullname(), "General", "DataPath", "");
        }

        // Sections and their keys, names case-insensitive; the first of two equal keys counts
        static Dictionary<string, Dictionary<string, string>> ReadIniFile(string sFile)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;

            if (!File.Exists(sFile))
                return sections;

            foreach (string sRawLine in File.ReadAllLines(sFile))
            {
                // Trimming accepts indentation and spaces around '='; "  Key = first value " gives
                // the key "Key" and the value "first value".
                string sLine = sRawLine.Trim();
                int iEquals = sLine.IndexOf('=');

                // A header needs a ']' after the first character, and any text after ']' is
                // ignored; "[ ExchangeMailbox_A ]" names the section "ExchangeMailbox_A".
                if (sLine.StartsWith("[") && sLine.IndexOf(']') > 0)
                {
                    string sName = sLine.Substring(1, sLine.IndexOf(']') - 1).Trim();
                    if (!sections.TryGetValue(sName, out section))
                        sections[sName] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (section != null && iEquals > 0)
                {
                    // Only lines with an '=' past their first character inside a section get here;
                    // other lines, and any before the first header, are skipped.
                    string sKey = sLine.Substring(0, iEquals).Trim();
                    if (!section.ContainsKey(sKey))
                        section[sKey] = sLine.Substring(iEquals + 1).Trim();
                }
            }
            return sections;
        }

        public static List<string> GetIniFileSections(string sFile)
        {
            // Names keep the case of their first header, so "[general]" is listed as "general".
            return new List<string>(ReadIniFile(sFile).Keys);
        }

        public static string GetIniFileString(string sFile, string sSection, string sKey, string sDefault)
        {
            Dictionary<string, string> section;
            string sValue;

            if (ReadIniFile(sFile).TryGetValue(sSection, out section) && section.TryGetValue(sKey, out sValue))
                return sValue;
            return sDefault;
        }

        // As GetPrivateProfileInt: the leading whole number of the value, 0 when there is none
        public static int GetIniFileInt(string sFile, string sSection, string sKey, int iDefault)
        {
            string sValue = GetIniFileString(sFile, sSection, sKey, null);

            if (sValue == null)
                return iDefault;

            // Only a leading sign and digits count: "12abc" gives 12, and "abc" gives 0 rather
            // than the default. Digits beyond int's range make int.Parse throw OverflowException.
            Match number = Regex.Match(sValue, @"^[-+]?\d+");
            return number.Success ? int.Parse(number.Value) : 0;
        }
    }
}
