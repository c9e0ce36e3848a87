/*
 * Exposes a fixed build date, parsed anew from a constant string on every read.
 */
using System;

internal static class BuildInfo
{
    public static DateTime BuildDate
    {
        get
        {
            // Exact invariant-culture parsing keeps the result independent of machine locale
            // settings.
            return DateTime.ParseExact("2014-10-22", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
        }
    }
}
