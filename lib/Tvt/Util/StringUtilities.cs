using System;

namespace Tvt.Util
{
    /// <summary>
    /// String helpers.
    /// </summary>
    public static class StringUtilities
    {
        /// <summary>
        /// True when both strings are equal (both null counts as equal, one null as different),
        /// optionally ignoring case.
        /// </summary>
        public static bool Compare(string a, string b, bool ignoreCase = false)
        {
            return string.Equals(a, b, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }
}
