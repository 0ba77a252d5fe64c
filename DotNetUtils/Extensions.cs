/*
 * Null-tolerant helpers for strings and non-generic dictionaries.
 */
using System.Collections;

namespace DotNetUtils
{
    public static class StringExtensions
    {
        public static string GetValueOrEmpty(this string s)
        {
            return s ?? string.Empty;
        }
    }
}

namespace DotNetUtils.Extensions
{
    public static class DictionaryExtensions
    {
        public static object GetValueOrDefault(this IDictionary dict, object key, object defaultValue)
        {
            // A key that is present but maps to null still returns null, not defaultValue.
            return dict.Contains(key) ? dict[key] : defaultValue;
        }
    }
}
