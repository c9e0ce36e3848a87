/*
 * Exposes constant build identification strings and a build date, parsed with the invariant
 * culture from a fixed yyyy-MM-dd text so the machine's locale cannot change it.
 */
using System;
using System.Globalization;

static class Info
{
    public const string VersionString = "3.2.25.0";
    public const string Commit = "42f7514";
    public const string Build = "Release";
    public const string Platform = ".NETFramework";
    public static DateTime BuildDate
    {
        get
        {
            return DateTime.ParseExact( "2014-07-09", "yyyy-MM-dd",
                                        CultureInfo.InvariantCulture );
        }
    }
}
