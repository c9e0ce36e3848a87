/*
 * Exposes fixed build identifiers as constants, plus a build date parsed from a fixed string with
 * the invariant culture.
 */
using System;
using System.Globalization;

internal static class BuildInfo
{
    public const string VersionString = "3.2.25.0";
    public const string Commit = "42f7514";
    public const string Build = "Release";
    public const string Platform = ".NETFramework";

    public static DateTime BuildDate
    {
        get
        {
            return DateTime.ParseExact( "2014-07-09", "yyyy-MM-dd", CultureInfo.InvariantCulture );
        }
    }
}
