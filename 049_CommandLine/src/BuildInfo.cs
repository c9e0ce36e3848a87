/// <summary>
/// Exposes fixed build metadata: constant version and commit strings, and a build date parsed on
/// each access in the invariant culture, so it reads the same under any locale.
/// </summary>
internal static class BuildInfo
{
  public static System.DateTime BuildDate
  {
    get
    {
      return System.DateTime.ParseExact("2014-01-17", "yyyy-MM-dd", (System.IFormatProvider) System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
    }
  }
  public const string VersionString = "3.1.29.0";
  public const string Commit = "a25037d";
}
