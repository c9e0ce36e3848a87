/*
 * Holds constants that describe this build, plus a build date that is parsed from a fixed string
 * each time it is read.
 */
using System;
using System.Globalization;

// ReSharper disable CheckNamespace

internal static class BuildInfo
{
    public const string VersionString = "4.1.16.0";

    public const string Commit = "c6b8155";

    public const string Maturity = "";

    public const string Build = "Release";

    public const string Platform = ".NETFramework";

    /// <summary>
    /// ParseExact with the invariant culture and an exact pattern gives the same DateTime whatever
    /// the machine's regional settings are.
    /// </summary>
    public static DateTime BuildDate
    {
        get
        {
            return DateTime.ParseExact
             ("2015-07-10",
              "yyyy-MM-dd",
              CultureInfo.InvariantCulture,
              DateTimeStyles.None);
        }
    }

}
