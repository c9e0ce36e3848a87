/// <summary>
/// Exposes fixed build metadata as compile-time constants, plus a build date parsed from a literal.
/// </summary>
internal static class BuildInfo
{
    public const string VersionString = "4.2.6.0";
    public const string Commit = "989d8de";
    public const string Maturity = "alpha";
    public const string Build = "Release";
    public const string Platform = ".NETFramework";

    public static System.DateTime BuildDate
    {
        // The invariant culture and exact format keep parsing independent of regional settings,
        // and parsing reruns on each access.
        get { return System.DateTime.ParseExact("2015-07-10", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None); }
    }
}
