/*
 * Answers, from the Windows registry and the file system, whether a Visual Studio version is
 * installed and which versions of an extension package it has. An installed Visual Studio is
 * detected by an InstallDir that holds devenv.exe, plus a servicing Install flag for one of that
 * version's known editions. Extension versions come from two sources: the per-user
 * EnabledExtensions registry values, and the key file in folders that have a manifest under the
 * IDE's Extensions directory. Both sources skip folders listed as pending deletion. Results are
 * kept in static caches, so all instances share them and they are never cleared during the
 * process.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;

namespace PostSharp.HQ.Vsx
{
  public class VsxRepository : IVsxRepository
  {
        /// <summary>
        /// The {0} placeholder takes the Visual Studio version; for example, 14.0 gives
        /// Software\Microsoft\VisualStudio\14.0\ExtensionManager\EnabledExtensions, which is opened
        /// under the current user.
        /// </summary>
        const string enabledExtensionsRegistryKey = @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions";


        /// <summary>
        /// Keyed by Visual Studio version, package id and minimum version, and holds the
        /// IsVsxInstalled answer.
        /// </summary>
        static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();
        /// <summary>
        /// Keyed by package id and Visual Studio version, and holds every version found in the
        /// registry and on disk; the same version can appear once from each source.
        /// </summary>
        static readonly Dictionary< string, Version[] > installedVsxVersionCache = new Dictionary<string, Version[]>();



        /// <summary>
        /// Edition subkey names checked under the servicing key, in order: for 10.0, for 11.0 and
        /// 12.0, and for 14.0.
        /// </summary>
        static readonly ISet<string> vs10Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "VSTSCore", "VSTDCore", "PROCore" };
        static readonly ISet<string> vs11Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "ultimate", "premium", "professional" };
        static readonly ISet<string> vs14Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "pro", "enterprise", "community" };



        /// <summary>
        /// Returns true only when all of these hold: the IDE registry key exists, InstallDir is
        /// non-empty and holds devenv.exe, the version has a known edition set, and at least one
        /// edition's servicing key has an Install value of 1. A SecurityException from registry
        /// access gives false instead of propagating.
        /// </summary>
        public bool IsVisualStudioInstalled( string version )
    {
        try
        {
            var applicationRegistryRoot = GetIdeRegistryKey(version);
            if (applicationRegistryRoot == null)
                return false;

            // The caller owns the key returned by GetIdeRegistryKey, so it is disposed here once
            // InstallDir has been checked.
            using (applicationRegistryRoot)
            {
                var installDir = applicationRegistryRoot.GetValue( "InstallDir" ) as string;
                if ( string.IsNullOrEmpty( installDir ) )
                    return false;

                if (!File.Exists(Path.Combine(installDir, "devenv.exe")))
                    return false;
            }

            // Versions other than 10.0, 11.0, 12.0 and 14.0 have no edition list, so they count as
            // not installed.
            var editions = GetVisualStudioEditions(version);
            if (editions == null)
                return false;

            // A 64-bit process reads the 32-bit registry view explicitly through Wow6432Node,
            // while a 32-bit process uses the plain path. The leading backslash lets this path
            // follow the root key name.
            string productServicingKey = ( IntPtr.Size == 4 ? @"\SOFTWARE\Microsoft\DevDiv\vs\Servicing\" : @"\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\" ) +
                                         version + "\\";

            foreach (var edition in editions)
            {
                // Registry.LocalMachine turns into its name, HKEY_LOCAL_MACHINE, to form a full
                // path for Registry.GetValue. That call gives null for a missing key and the
                // default 0 for a missing value, so only a stored 1 counts.
                var installed = (int?) Registry.GetValue
                    ( Registry.LocalMachine + productServicingKey + edition, "Install", 0 );
                if ( installed == 1 )
                    return true;
            }

            return false;
        }
        catch ( SecurityException )
        {
          return false;
        }
    }

    private static ISet<string> GetVisualStudioEditions( string version )
    {
        switch ( version )
        {
          case "10.0":
            return vs10Editions;
          case "11.0":
          case "12.0":
            return vs11Editions;
          case "14.0":
            return vs14Editions;
        }

      return null;
    }

    /// <summary>
    /// Gets the registry key for a Visual Studio version.
    /// </summary>
    /// <param name="version">The Visual Studio version, in a string form like "10.0".</param>
    /// <returns>An opened, readable <see cref="RegistryKey"/>, or <b>null</b> if no registry
    /// key was found.</returns>
    public static RegistryKey GetIdeRegistryKey( string version )
    {
      // Get the registry key for the VS installation.
      var rawBaseKeyName = "SOFTWARE\\" + ( IntPtr.Size == 4 ? "" : "Wow6432Node\\" ) +
                            "Microsoft\\VisualStudio\\" + version;
      // Uses the same Wow6432Node rule as the servicing path. The key is opened read-only, and the
      // caller owns it and must dispose it.
      var rawBaseKey = Registry.LocalMachine.OpenSubKey( rawBaseKeyName );

      var applicationRegistryRoot = rawBaseKey;
      if ( applicationRegistryRoot == null )
        return null;

      return applicationRegistryRoot;
    }

    /// <summary>
    /// Gets the installation directory of Visual Studio from the registry.
    /// </summary>
    /// <param name="applicationRegistryRoot">The registry key of Visual Studio.</param>
    /// <returns>Full path of the Visual Studio installation directory.</returns>
    public static string GetIdeDirectory(RegistryKey applicationRegistryRoot)
    {
        // Concatenating a RegistryKey uses its full name, so this reads EnvironmentDirectory from
        // the Setup\VS subkey of the IDE key; a missing key or value gives null.
        var rawInstallationPath = Registry.GetValue(applicationRegistryRoot + "\\Setup\\VS", "EnvironmentDirectory", null);
        return rawInstallationPath as string;
    }

    /// <summary>
    /// Gets the installation directory of Visual Studio from the registry.
    /// </summary>
    /// <param name="version">Visual Studio version.</param>
    /// <returns>Full path of the Visual Studio installation directory.</returns>
    public static string GetIdeDirectory(string version)
    {
      // A missing IDE key returns null before the lookup; otherwise the key is disposed once the
      // directory has been read.
      using ( var applicationRegistryRoot = GetIdeRegistryKey( version ) )
      {
        if (applicationRegistryRoot == null)
          return null;

        return GetIdeDirectory(applicationRegistryRoot);
      }
    }

    /// <summary>
    /// Finds the Visual Studio Extensions Installer.
    /// </summary>
    /// <returns>Full path of VsixInstaller.exe, or <b>null</b> if it was not found.</returns>
    public static string FindVsixInstaller()
    {
      string baseKey = null;
      // Tries the newest version first, since descending string order gives 14.0, 12.0, 11.0. The
      // first version with an IDE directory is used; if that directory lacks VsixInstaller.exe,
      // null is returned without trying older versions.
      foreach ( var vsVersion in VsxUtilities.VsVersions.OrderByDescending( s => s ) )
      {
        baseKey = GetIdeDirectory( vsVersion );
        if ( baseKey != null )
          break;
      }
      if ( baseKey == null )
        return null;

      var toolsKey = Path.Combine( baseKey, "VsixInstaller.exe" );
      if ( !File.Exists( toolsKey ) )
        return null;
      else
        return toolsKey;
    }

    /// <summary>
    /// Max over an empty sequence of Version returns null, so a package found nowhere gives null
    /// instead of throwing.
    /// </summary>
    public Version GetVsxInstalledVersion( string vsVersion, VsxPackage package )
    {
      return this.GetVsxInstalledVersions( vsVersion, package ).Max();
    }

    /// <summary>
    /// The registry query runs lazily, so ToArray runs it in full and closes its key before the
    /// result is cached. Pending deletions are read once and shared by both sources.
    /// </summary>
    IEnumerable<Version> GetVsxInstalledVersions( string vsVersion, VsxPackage package )
    {
      // A key such as id-14.0 caches per package and Visual Studio version. It does not depend on
      // a minimum version, so every IsVsxInstalled call reuses it.
      var cacheKey = string.Format( "{0}-{1}", package.Id, vsVersion );
      Version[] installedVersions;
      if ( !installedVsxVersionCache.TryGetValue( cacheKey, out installedVersions ) )
      {
        var pendingDeletionDirectories = GetPendingDeletionDirectories( vsVersion );
        installedVersions =
          GetVsxInstalledVersionsFromRegistry( vsVersion, package.Id, enabledExtensionsRegistryKey, pendingDeletionDirectories )
            .Concat( GetVsxInstalledVersionsFromFile( vsVersion, package.KeyFileName, pendingDeletionDirectories ) )
            .ToArray();

        installedVsxVersionCache[cacheKey] = installedVersions;
      }

      return installedVersions;
    }

    public bool IsVsxInstalled( string vsVersion, VsxPackage package, Version minimalVersion )
    {
      // The minimum version is part of the key, so asking with 3.1 and then with 4.0 caches two
      // separate answers. The result is true when any found version is at or above the minimum.
      var cacheKey = string.Format("{0}-{1}-{2}", vsVersion, package.Id, minimalVersion);
      bool isInstalled;
      if ( !enabledVsxVersionCache.TryGetValue( cacheKey, out isInstalled ) )
      {
        var installedVersions = this.GetVsxInstalledVersions(vsVersion, package);
        isInstalled = installedVersions.Any(v => v >= minimalVersion);
        enabledVsxVersionCache.Add( cacheKey, isInstalled );
      }

      return isInstalled;
    }

    private static IEnumerable<Version> GetVsxInstalledVersionsFromRegistry(
      string vsVersion, string id, string key, List<string> pendingDeletionDirectories )
    {
      string fullKey = string.Format( key, vsVersion );
      using ( var hive = Registry.CurrentUser.OpenSubKey( fullKey, false ) )
      {
        if ( hive != null )
        {
          var valueNames = hive.GetValueNames();
          for ( int i = 0; i < valueNames.Length; i++ )
          {
            var name = valueNames[i];
            var value = hive.GetValue( name ) as string;
            // Each value name has the form id,version and its data is the extension folder. An
            // entry is skipped unless its data is a string, its name starts with the package id
            // and a comma (ignoring case), its folder has extension.vsixmanifest, and that folder
            // is not pending deletion.
            if ( value == null || !name.StartsWith( id + ",", StringComparison.OrdinalIgnoreCase ) || !ManifestExists( value ) || IsDeletionPending( pendingDeletionDirectories, value ) )
            {
              continue;
            }

            var versionString = name.Substring( id.Length + 1 );
            Version version;
            try
            {
              version = new Version( versionString );
            }
            catch ( Exception )
            {
              continue;
            }

            yield return version;
          }
        }
      }
    }

    /// <summary>
    /// Each value under PendingDeletions is a folder path. It is stored with trailing backslashes
    /// trimmed and in lower case, the same form IsDeletionPending compares with; for example,
    /// C:\Ext\Foo\ becomes c:\ext\foo. A missing key gives an empty list.
    /// </summary>
    static List<string> GetPendingDeletionDirectories( string vsVersion )
    {
      var result = new List<string>();
      var pendingDeletionRegistryKey = string.Format( @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\PendingDeletions", vsVersion );
      var hive = Registry.CurrentUser.OpenSubKey( pendingDeletionRegistryKey, false );
      if ( hive != null )
      {
        try
        {
          foreach ( var name in hive.GetValueNames() )
          {
            var value = hive.GetValue( name ) as string;
            if ( value != null )
            {
              result.Add( value.TrimEnd( '\\' ).ToLowerInvariant() );
            }
          }
        }
        finally
        {
          // Closes the key even if reading a value throws.
          hive.Close();
        }
      }

      return result;
    }

    /// <summary>
    /// Returns an empty result when the IDE directory or its Extensions subfolder is missing;
    /// otherwise it fills the list through a walk with limited depth.
    /// </summary>
    private static IEnumerable<Version> GetVsxInstalledVersionsFromFile( string vsVersion, string keyFileName, List<string> pendingDeletionDirectories, int recursiveLevel = 3 )
    {
      var versions = new List<Version>( 8 );
      var ideDirectory = GetIdeDirectory(vsVersion);
      if (ideDirectory == null)
        return Enumerable.Empty<Version>();

      var extensionsDirectory = Path.Combine(ideDirectory, "Extensions");
      if (!Directory.Exists(extensionsDirectory))
        return Enumerable.Empty<Version>();

      GetVsxInstalledVersionsFromFileImpl( keyFileName, extensionsDirectory, recursiveLevel, pendingDeletionDirectories, versions );

      return versions;
    }

    private static void GetVsxInstalledVersionsFromFileImpl( string keyFileName, string parentDirectory, int recursiveLevel, List<string> pendingDeletionDirectories, List<Version> installedVersions )
    {
      // With recursiveLevel 3 the walk checks folders one, two and three levels below Extensions.
      // Level 3 visits the children, the call at level 2 visits the grandchildren, and the call at
      // level 1 does not descend further.
      var directories = Directory.GetDirectories( parentDirectory );
      foreach ( var directory in directories )
      {
        // A pending-deletion folder is skipped together with all of its subfolders.
        if ( IsDeletionPending( pendingDeletionDirectories, directory ) )
          continue;

        // Only folders with a manifest are read. The file-version parts of the key file become a
        // four-part Version, and a file that cannot be read is ignored.
        if ( ManifestExists( directory ) )
        {
          string fullPath = Path.Combine( directory, keyFileName );
          if ( File.Exists( fullPath ) )
          {
            try
            {
              var fvi = FileVersionInfo.GetVersionInfo( fullPath );
              var version = new Version( fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart );
              installedVersions.Add( version );
            }
            catch ( Exception )
            {
              // Ignore errors from invalid files
            }
          }
        }

        if ( recursiveLevel > 1 )
        {
          GetVsxInstalledVersionsFromFileImpl( keyFileName, directory, recursiveLevel - 1, pendingDeletionDirectories, installedVersions );
        }
      }
    }

    static bool IsDeletionPending( List<string> pendingDeletionDirectories, string directory )
    {
      // Matching depends on both sides being trimmed and lower-cased, so C:\Ext\Foo\ and
      // c:\ext\foo count as the same folder.
      if ( pendingDeletionDirectories.Contains( directory.TrimEnd( '\\' ).ToLowerInvariant() ) )
        return true;
      return false;
    }

    static bool ManifestExists( string directory )
    {
      var vsixManifestLocation = Path.Combine( directory, "extension.vsixmanifest" );
      if ( !File.Exists( vsixManifestLocation ) )
        return false;

      return true;
    }
  }
}
