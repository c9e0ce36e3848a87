/*
 * Exposes fixed build identity: a version string constant, a build date parsed with the invariant
 * culture on every read, and a commit identifier.
 */
using System;
using System.Globalization;

internal static class AssemblyVersion
{
  public const string VersionString = "3.0.11.0";

  public static DateTime BuildDate
  {
    get
    {
      return DateTime.ParseExact( "2013-03-10", "yyyy-MM-dd", CultureInfo.InvariantCulture );
    }
  }

  public static string Commit
  {
    get
    {
      return "beb7b04";
    }
  }
}
