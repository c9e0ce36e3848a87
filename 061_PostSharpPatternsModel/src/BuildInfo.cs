/*
 * Supplies a fixed build date, parsed from a literal on every read.
 */
using System;
using System.Globalization;
 
internal static class BuildInfo
{
    /// <summary>
    /// Exact format and invariant culture make parsing independent of locale.
    /// </summary>
    public static DateTime BuildDate { get { return DateTime.ParseExact( "2015-07-10", "yyyy-MM-dd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None ); } }
}
