/*
 * Finds the highest .NET Framework version listed under the 4.0.30319 SKUs registry key and
 * outputs it as "v" plus that version. The result is kept in a static field, so later runs in the
 * same process skip the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace PostSharp.MSBuild
{
  /// <summary>
  /// MSBuild task that detects the native version of .NET Framework, i.e. the highest version
  /// registered among the SKUs of .NET Framework 4.0.30319.
  /// </summary>
  public class PostSharpDetectNativeFrameworkVersion : Task
  {
    /// <summary>
    /// Stays null until a run succeeds, so a failed run leaves nothing cached and the next run
    /// reads the registry again.
    /// </summary>
    private static string cachedNativeFrameworkVersion;

    [Output]
    public string NativeFrameworkVersion { get; private set; }

    public override bool Execute()
    {
      if ( cachedNativeFrameworkVersion == null )
      {
        var sKUsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319\SKUs" );

        if ( sKUsKey == null )
        {
          return false;
        }

        var skus = new List<FrameworkName>();

        foreach ( var subKeyName in sKUsKey.GetSubKeyNames() )
        {
          try
          {
            // Subkey names that FrameworkName cannot parse throw and are skipped by the empty
            // catch.
            var frameworkName = new FrameworkName( subKeyName );
            skus.Add( frameworkName );
          }
          catch { }
        }

        if ( skus.Count == 0 )
        {
          return false;
        }

        // For example, SKUs at 4.5 and 4.7.2 give "v4.7.2".
        var maxVersion = skus.Select( x => x.Version ).Max();

        cachedNativeFrameworkVersion = "v" + maxVersion;
      }

      this.NativeFrameworkVersion = cachedNativeFrameworkVersion;
      return true;
    }
  }
}
