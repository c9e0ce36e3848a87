/*
 * True if any argument is null or empty, and false when none are passed.
 */
using System.Linq;

namespace PostSharp.Settings.Utilities
{
    public static class StringHelper
    {
        public static bool IsAnyNullOrEmpty(params string[] strings)
        {
            return strings.Any(s => string.IsNullOrEmpty(s));
        }
    }
}
