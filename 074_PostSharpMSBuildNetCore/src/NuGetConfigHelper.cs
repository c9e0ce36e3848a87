using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Provides methods for locating and merging NuGet configuration files
    /// (nuget.config, NuGet.config, NuGet.Config) following the same discovery
    /// rules as NuGet: walk from the project directory up to the filesystem root,
    /// then add machine-wide and user-level configs.
    /// </summary>
    internal static class NuGetConfigHelper
    {
        /// <summary>
        /// On case-insensitive filesystems (Windows, macOS), NuGet.Config variants
        /// are equivalent, so only search for the canonical name.
        /// On case-sensitive filesystems (Linux), search all known variants.
        /// </summary>
        private static readonly bool IsFileSystemCaseInsensitive =
            RuntimeInformation.IsOSPlatform( OSPlatform.Windows )
            || RuntimeInformation.IsOSPlatform( OSPlatform.OSX );

        /// <summary>
        /// Returns the list of NuGet config file paths found between the filesystem root
        /// and the project directory, ordered from the root down to the project directory.
        /// </summary>
        public static List<string> GetProjectConfigFiles( string projectDirectory )
        {
            var configFiles = new List<string>();

            // Walk from project directory up to the root, collecting nuget.config files.
            // Higher up = lower precedence.
            void DiscoverConfigFiles( string directory )
            {
                var parentDirectory = Path.GetDirectoryName( directory );
                if ( parentDirectory != null )
                {
                    DiscoverConfigFiles( parentDirectory );
                }

                var configPath = FindNuGetConfigInDirectory( directory );

                if ( configPath != null )
                {
                    configFiles.Add( configPath );
                }
            }

            DiscoverConfigFiles( projectDirectory );

            return configFiles;
        }

        /// <summary>
        /// Returns the config files that exist from the project directory up until
        /// (but NOT including) the last common directory prefix between the project
        /// and the NuGet package root.
        /// </summary>
        public static List<string> GetNonSharedConfigFiles( string projectDirectory, string restoreDirectory )
        {
            var commonPrefix = GetCommonDirectoryPrefix( projectDirectory, restoreDirectory );

            var configFiles = new List<string>();

            void DiscoverConfigFiles( string directory )
            {
                if ( IsEqualPath( directory, commonPrefix ) )
                {
                    return;
                }

                var parentDirectory = Path.GetDirectoryName( directory );
                if ( parentDirectory != null )
                {
                    DiscoverConfigFiles( parentDirectory );
                }

                var configPath = FindNuGetConfigInDirectory( directory );

                if ( configPath != null )
                {
                    configFiles.Add( configPath );
                }
            }

            DiscoverConfigFiles( projectDirectory );

            return configFiles;
        }

        /// <summary>
        /// Returns all config files that contribute to the effective configuration
        /// for the given project directory.
        /// </summary>
        public static List<string> GetAllConfigFilesForHash( string projectDirectory )
        {
            var configFiles = new List<string>();

            // Machine-wide
            configFiles.AddRange( GetMachineWideConfigFiles() );

            // User-level
            var userConfigPath = GetUserConfigFilePath();
            if ( userConfigPath != null && File.Exists( userConfigPath ) )
            {
                configFiles.Add( userConfigPath );
            }

            // Project-level
            configFiles.AddRange( GetProjectConfigFiles( projectDirectory ) );

            return configFiles;
        }

        /// <summary>
        /// Merges multiple NuGet config files into a single XDocument,
        /// following NuGet's config merging rules: higher-level config files
        /// override lower-priority ones.
        /// </summary>
        public static XDocument MergeConfigFiles( IReadOnlyList<string> configFiles )
        {
            if ( configFiles.Count == 0 )
            {
                return null;
            }

            XDocument finalConfig = new XDocument();
            finalConfig.Add( new XElement( "configuration" ) );

            foreach ( var configFile in configFiles )
            {
                XDocument configDoc;
                try
                {
                    configDoc = XDocument.Load( configFile );
                }
                catch ( Exception exception )
                    when ( exception is IOException || exception is System.Xml.XmlException || exception is UnauthorizedAccessException )
                {
                    throw new InvalidOperationException( $"Failed to load NuGet config file '{configFile}': {exception.Message}", exception );
                }

                if ( configDoc.Root != null )
                {
                    // Resolve relative paths in packageSources relative to the config file's directory
                    ResolveRelativePaths( configDoc, Path.GetDirectoryName( Path.GetFullPath( configFile ) ) );
                    MergeChildrenNodes( finalConfig.Root, configDoc.Root );
                }
            }

            return finalConfig;
        }

        /// <summary>
        /// Computes a stable content hash from the text of the given files.
        /// If a file's content changes, the hash is different.
        /// </summary>
        public static string ComputeConfigHash( IReadOnlyList<string> configFiles )
        {
            if ( configFiles.Count == 0 )
            {
                return "";
            }

            using var sha = System.Security.Cryptography.SHA256.Create();
            var sb = new System.Text.StringBuilder();

            foreach ( var file in configFiles )
            {
                string content;
                try
                {
                    content = File.ReadAllText( file );
                }
                catch ( Exception exception ) when ( exception is IOException || exception is UnauthorizedAccessException )
                {
                    throw new InvalidOperationException( $"Failed to read NuGet config file '{file}': {exception.Message}", exception );
                }

                sb.Append( file ).Append( '\n' ).Append( content ).Append( '\n' );
            }

            var bytes = sha.ComputeHash( System.Text.Encoding.UTF8.GetBytes( sb.ToString() ) );

            // Use the first 16 hex chars (64 bits) as a concise hash
            var hex = new System.Text.StringBuilder( 16 );
            for ( var i = 0; i < 8; i++ )
            {
                hex.Append( bytes[i].ToString( "x2" ) );
            }

            return hex.ToString();
        }

        // -----------------------------------------------------------------
        // Private helpers
        // -----------------------------------------------------------------

        private static void MergeChildrenNodes( XElement target, XElement increment )
        {
            foreach ( var keyValue in increment.Elements() )
            {
                if ( keyValue.Name == "clear" )
                {
                    foreach ( var b in target.Elements().ToList() )
                    {
                        b.Remove();
                    }

                    target.Add( keyValue );
                    continue;
                }

                if ( keyValue.HasAttributes )
                {
                    target.Add( keyValue );
                    continue;
                }

                var target1 = target.Elements( keyValue.Name ).SingleOrDefault();
                if ( target1 != null )
                {
                    MergeChildrenNodes( target1, keyValue );
                }
                else
                {
                    target.Add( keyValue );
                }
            }
        }

        /// <summary>
        /// Returns the longest shared directory prefix between two paths.
        /// </summary>
        internal static string GetCommonDirectoryPrefix( string path1, string path2 )
        {
            var fullyQualifiedPath1 = Path.GetFullPath( path1 );
            var fullyQualifiedPath2 = Path.GetFullPath( path2 );

            var path1Split = fullyQualifiedPath1.Split( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
            var path2Split = fullyQualifiedPath2.Split( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );

            var stringComparison = RuntimeInformation.IsOSPlatform( OSPlatform.Windows )
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            var commonIndex = 0;
            for ( ; commonIndex < Math.Min( path1Split.Length, path2Split.Length ); commonIndex++ )
            {
                if ( !string.Equals( path1Split[commonIndex], path2Split[commonIndex], stringComparison ) )
                {
                    break;
                }
            }

            if ( commonIndex == 0 )
            {
                return null;
            }

            // Root directory
            if ( commonIndex == 1 )
            {
                return Path.GetPathRoot( fullyQualifiedPath1 );
            }

            return string.Join( Path.DirectorySeparatorChar.ToString(), path1Split.Take( commonIndex ) );
        }

        private static bool IsEqualPath( string path1, string path2 )
        {
            if ( path1 == null || path2 == null )
            {
                return path1 == path2;
            }

            var comparison = RuntimeInformation.IsOSPlatform( OSPlatform.Windows )
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // Normalize trailing separators before comparing
            return string.Equals(
                Path.GetFullPath( path1 ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ),
                Path.GetFullPath( path2 ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ),
                comparison );
        }

        private static List<string> GetMachineWideConfigFiles()
        {
            var files = new List<string>();

            string configDir;
            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            {
                var programFilesX86 = Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 );
                if ( string.IsNullOrEmpty( programFilesX86 ) )
                {
                    programFilesX86 = Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles );
                }

                configDir = Path.Combine( programFilesX86, "NuGet", "Config" );
            }
            else
            {
                var xdgDataHome = Environment.GetEnvironmentVariable( "XDG_DATA_HOME" );
                if ( !string.IsNullOrEmpty( xdgDataHome ) )
                {
                    configDir = Path.Combine( xdgDataHome, "NuGet", "Config" );
                }
                else
                {
                    configDir = "/etc/opt/NuGet/Config";
                }
            }

            if ( Directory.Exists( configDir ) )
            {
                foreach ( var file in Directory.GetFiles( configDir ) )
                {
                    // Only include .config files
                    if ( Path.GetExtension( file ).Equals( ".config", StringComparison.OrdinalIgnoreCase ) )
                    {
                        files.Add( file );
                    }
                }
            }

            return files;
        }

        private static string GetUserConfigFilePath()
        {
            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            {
                // %APPDATA%\NuGet\NuGet.Config
                var appData = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData );
                if ( !string.IsNullOrEmpty( appData ) )
                {
                    return Path.Combine( appData, "NuGet", "NuGet.Config" );
                }
            }
            else
            {
                // ~/.nuget/NuGet/NuGet.Config (NuGet-specific location) is checked first.
                // XDG base directory spec as a fallback
                var home = Environment.GetFolderPath( Environment.SpecialFolder.UserProfile );
                if ( !string.IsNullOrEmpty( home ) )
                {
                    var nugetConfigDir = Path.Combine( home, ".nuget", "NuGet", "NuGet.Config" );
                    if ( File.Exists( nugetConfigDir ) )
                    {
                        return nugetConfigDir;
                    }

                    var xdgConfigHome = Environment.GetEnvironmentVariable( "XDG_CONFIG_HOME" );
                    var configDir = !string.IsNullOrEmpty( xdgConfigHome ) ? xdgConfigHome : Path.Combine( home, ".config" );
                    return Path.Combine( configDir, "NuGet", "NuGet.Config" );
                }
            }

            return null;
        }

        private static string FindNuGetConfigInDirectory( string directory )
        {
            // On case-insensitive filesystems only search for the canonical name.
            // On case-sensitive filesystems (Linux) search all known variants.
            var fileNameVariants = IsFileSystemCaseInsensitive
                ? new[] { "NuGet.Config" }
                : new[] { "nuget.config", "NuGet.config", "NuGet.Config" };

            foreach ( var variant in fileNameVariants )
            {
                var candidatePath = Path.Combine( directory, variant );
                if ( File.Exists( candidatePath ) )
                {
                    return candidatePath;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves relative paths in packageSources and fallbackPackageFolders
        /// relative to the config file's own directory (not the project directory).
        /// </summary>
        private static void ResolveRelativePaths( XDocument document, string configFileDirectory )
        {
            if ( document.Root == null )
            {
                return;
            }

            // Resolve relative paths in packageSources and fallbackPackageFolders.
            foreach ( var sectionTag in new[] { "packageSources", "fallbackPackageFolders" } )
            {
                var section = document.Root.Element( sectionTag );
                if ( section != null )
                {
                    foreach ( var addElement in section.Elements( "add" ) )
                    {
                        var valueAttr = addElement.Attribute( "value" );
                        if ( valueAttr == null || string.IsNullOrEmpty( valueAttr.Value ) )
                        {
                            continue;
                        }

                        var valueAttrValue = valueAttr.Value;
                        if ( !Uri.IsWellFormedUriString( valueAttrValue, UriKind.Absolute )
                             && !Path.IsPathRooted( valueAttrValue ) )
                        {
                            valueAttr.Value = Path.GetFullPath( Path.Combine( configFileDirectory, valueAttrValue ) );
                        }
                    }
                }
            }
        }
    }
}
