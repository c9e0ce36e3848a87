/*
 * Exposes fixed build metadata as constants, with XML-comment warnings off, and parses a build
 * date on each read.
 */
#pragma warning disable 1591

using System;
using System.Globalization;

internal static class BuildInfo
{
  public const string VersionString = "3.2.17.0";
  public const string Commit = "70cdab2";
  public const string Build = "Release";
  public const string Platform = ".NETFramework";
  /// <summary>
  /// The exact format and invariant culture keep this parse independent of the machine's locale.
  /// </summary>
  public static DateTime BuildDate { get { return DateTime.ParseExact("2014-04-17", "yyyy-MM-dd", CultureInfo.InvariantCulture);  } }
}
