/*
 * String helpers built on ordinal comparison, Path and Json.NET.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace DRCommon
{
    public static class StringUtils
    {
        public static bool CmpNoCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNullOrWhiteSpace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        public static bool IsValidJson(string s)
        {
            try
            {
                // Any JSON token passes, including a bare number such as "5", not just objects and
                // arrays.
                JToken.Parse(s);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string CutStringAndTrimIfNeeded(this string s, int maxLength)
        {
            if (s == null)
            {
                return null;
            }
            s = s.Trim();
            // The text is trimmed before the length test. For example, "  abcdef " with maxLength
            // 3 gives "abc".
            return s.Length > maxLength ? s.Substring(0, maxLength) : s;
        }

        public static string GetFileNameOnly(this string path)
        {
            return Path.GetFileName(path);
        }
    }
}
