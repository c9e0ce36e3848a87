internal static class BuildInfo
{
    /// <summary>
    /// Version of current assembly.
    /// </summary>
    public const string VersionString = "4.1.5.0";

    /// <summary>
    /// The git commit of the current build.
    /// </summary>
    public const string Commit = "eeef3dc";

    /// <summary>
    /// Maturity of the current build (stable, preview, experimental, etc.)
    /// </summary>
    public const string Maturity = "alpha";
    
    /// <summary>
    /// Build type ("DebugWindows", "ReleaseMac", etc.).
    /// </summary>
    public const string Build = "Release";
    
    /// <summary>
    /// Target platform ("Windows", "Loadable", "iOS-AOT", etc.).
    /// </summary>
    public const string Platform = ".NETFramework";

    /// <summary>
    /// Current build date.
    /// </summary>
    public static System.DateTime BuildDate
    {
        get
        {
            return System.DateTime.ParseExact( "2014-12-11", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None );
        }
    }
}
