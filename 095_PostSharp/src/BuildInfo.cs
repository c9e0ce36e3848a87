/// <summary>
/// Holds compile-time constants describing this build (version, commit, maturity, configuration)
/// and parses a fixed build date with the invariant culture.
/// </summary>
internal static class BuildInfo
{
    public const string VersionString = "6.1.12.0";
    public const string Commit = "c55da54";
    public const string Maturity = "preview";
    public const string Build = "Release";
    public static System.DateTime BuildDate
    {
        get
        {
            return System.DateTime.ParseExact("2019-01-29", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
        }
    }

}
