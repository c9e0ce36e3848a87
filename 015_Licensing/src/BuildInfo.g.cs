internal static class BuildInfo
{
    public const string VersionString = "6.4.2.0";
    public static System.DateTime BuildDate => System.DateTime.ParseExact("2019-11-08", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
    public const string Commit = "4362035";
    public const string Maturity = "rc";
    public const string Build = "Release";
}
