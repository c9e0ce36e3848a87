/*
 * Holds fixed build metadata as constants; BuildDate re-parses a fixed day string with the
 * invariant culture on each read, so the result does not depend on the machine's locale.
 */
using System;
using System.Globalization;

internal static class BuildInfo
{
    public const string VersionString = "4.1.5.0";

    public const string Commit = "eeef3dc";

    public const string Maturity = "alpha";

    public const string Build = "Release";

    public const string Platform = ".NETFramework";

    public static DateTime BuildDate
    {
        get
        {
            return DateTime.ParseExact("2014-12-11", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
