/*
 * Works out the effective C# or Visual Basic language version of a build and warns when it is
 * newer than LatestSupportedVersion. With Visual Studio versions below 15, the version comes from
 * fixed defaults or from parsing the LangVersion setting. From 15 on, named settings such as
 * Default or Latest are resolved by loading the Roslyn compiler assembly found near
 * RoslynTargetsPath and querying it through reflection. Those results are cached in a text file
 * under ProgramDataDirectory, keyed by assembly path and version name and invalidated by the
 * assembly's write time. Every return path yields true, so detection problems surface as warnings
 * or an unset EffectiveVersion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Build.Framework;
using PostSharp.MSBuild;

namespace PostSharp.MSBuild
{
  /// <summary>
  /// MSBuild task that validates and computes the language version (C# or Visual Basic) that is being
  /// compiled.
  /// </summary>
  public sealed class PostSharpValidateLanguageVersion : BaseTask
  {
    /// <summary>
    /// Splits Execute between the fixed-default path and the Roslyn-detection path.
    /// </summary>
    private static readonly Version version15 = new Version( 15, 0 );

    private const string versionNotDetectedMessage = "The {0} language version cannot be detected. Using a language version that is not supported by PostSharp may result in a build failure or run-time errors. The latest supported version is {1}.";
    private const string versionNotSupportedMessage = "The selected {0} language version \"{1}\" is not supported by PostSharp. The latest supported version is {2}. Using an unsupported language version may result in a build failure or run-time errors. Please select the latest supported version in project properties or upgrade to a newer version of PostSharp.";
    /// <summary>
    /// Relative to ProgramDataDirectory. Each line has the form path|name|ticks|version, with the
    /// path and the name lower-cased.
    /// </summary>
    private const string cacheFileRelativePath = @"LangVersionCache\v1.txt";

    [Required]
    public string Language { get; set; }

    [Required]
    public string LatestSupportedVersion { get; set; }

    /// <summary>
    /// The project's LangVersion setting; null or empty means the default.
    /// </summary>
    public string CurrentVersion { get; set; }

    [Required]
    public string VisualStudioVersion { get; set; }

    /// <summary>
    /// Root of the version cache; when it is empty, reading and writing the cache are both skipped.
    /// </summary>
    public string ProgramDataDirectory { get; set; }

    [Output]
    public string EffectiveVersion { get; set; }

    /// <summary>
    /// The Roslyn compiler assembly is searched for in this directory, in its bincore subfolder and
    /// in its parent.
    /// </summary>
    public string RoslynTargetsPath { get; set; }

    public override bool Execute()
    {
      // A Visual Studio version that doesn't parse only logs a warning and leaves EffectiveVersion
      // unset.
      if ( !Version.TryParse( VisualStudioVersion, out Version msBuildToolsVersion ) )
      {
        this.Log.LogWarning( "Could not parse the Visual Studio version '{0}'. {1}", VisualStudioVersion, GetVersionNotDetectedMessage() );
        return true;
      }

      // Below 15 there is no Roslyn probing. A missing LangVersion maps to C# 6.0 or VB 14.0, and
      // no comparison with LatestSupportedVersion is made on this path. A Language other than
      // CSharp or VisualBasic leaves EffectiveVersion unset.
      if ( msBuildToolsVersion < version15 )
      {
        if ( string.IsNullOrEmpty( this.CurrentVersion ) )
        {
          if ( this.Language == "CSharp" )
          {
            this.EffectiveVersion = "6.0";
          }
          else if ( this.Language == "VisualBasic" )
          {
            this.EffectiveVersion = "14.0";
          }
        }
        else if ( this.Language == "CSharp" )
        {
          switch ( this.CurrentVersion.ToLowerInvariant() )
          {
            case "default":
            case "latest":
              this.EffectiveVersion = "6.0";
              break;
            case "iso-1":
              this.EffectiveVersion = "1.0";
              break;
            case "iso-2":
              this.EffectiveVersion = "2.0";
              break;
            default:
              // A value such as "5" becomes "5.0". A value that doesn't parse logs a warning and
              // leaves EffectiveVersion null.
              this.EffectiveVersion = ParseLangVersion( this.CurrentVersion )?.ToString();
              break;
          }
        }
        else if ( this.Language == "VisualBasic" )
        {
          switch ( this.CurrentVersion.ToLowerInvariant() )
          {
            case "default":
            case "latest":
              this.EffectiveVersion = "14.0";
              break;
            default:
              this.EffectiveVersion = ParseLangVersion( this.CurrentVersion )?.ToString();
              break;
          }
        }

        return true;
      }

      // Named settings go to GetLangVersion, which asks the installed compiler. The iso names and
      // numeric values are mapped directly.
      VersionInfo langVersion;
      if ( string.IsNullOrEmpty( this.CurrentVersion ) )
      {
        langVersion = GetLangVersion( "Default", msBuildToolsVersion );
      }
      else
      {
        switch ( this.CurrentVersion.ToLowerInvariant() )
        {
          case "default":
            langVersion = GetLangVersion( "Default", msBuildToolsVersion );
            break;
          case "latest":
            langVersion = GetLangVersion( "Latest", msBuildToolsVersion );
            break;
          case "latestmajor":
            langVersion = GetLangVersion( "LatestMajor", msBuildToolsVersion );
            break;
          case "preview":
            langVersion = GetLangVersion( "Preview", msBuildToolsVersion );
            break;
          case "iso-1":
            langVersion = VersionInfo.Create( 1, 0 );
            break;
          case "iso-2":
            langVersion = VersionInfo.Create( 2, 0 );
            break;
          default:
            langVersion = ParseLangVersion( this.CurrentVersion );
            break;
        }
      }

      // Detection failed, so EffectiveVersion stays unset and the task still succeeds.
      if ( langVersion == null )
      {
        return true;
      }

      // Parse throws if LatestSupportedVersion is neither a version nor "preview", and nothing
      // here catches it. Preview compares above every numbered version, so a preview setting warns
      // unless the supported version is also preview. For example, 8.0 against 7.3 warns, while
      // 7.3 against 7.3 does not.
      VersionInfo supportedVersion = VersionInfo.Parse( this.LatestSupportedVersion );
      if ( langVersion > supportedVersion )
      {
        this.Log.LogWarning( versionNotSupportedMessage, this.Language, langVersion, this.LatestSupportedVersion );
      }

      this.EffectiveVersion = langVersion.ToString();
      return true;
    }

    /// <summary>
    /// Tries dotted versions and "preview" through VersionInfo.TryParse first, then bare integers,
    /// so "7" becomes 7.0, since Version.TryParse rejects a single number. Anything else logs a
    /// warning and returns null.
    /// </summary>
    private VersionInfo ParseLangVersion( string versionString )
    {
      if ( VersionInfo.TryParse( versionString, out VersionInfo result ) )
      {
        return result;
      }

      if ( int.TryParse( versionString, NumberStyles.Integer, CultureInfo.InvariantCulture, out int major ) )
      {
        return VersionInfo.Create( major, 0 );
      }

      this.Log.LogWarning( "Could not parse the language version '{0}'. {1}", versionString, GetVersionNotDetectedMessage()  );
      return null;
    }

    /// <summary>
    /// Checks the cache first and uses reflection only on a miss. A detected value is written back,
    /// so later builds with the same compiler file skip loading it. Returns null without a warning
    /// when no compiler assembly is found in the probed locations.
    /// </summary>
    private VersionInfo GetLangVersion( string versionName, Version msBuildToolsVersion )
    {
      if ( !Directory.Exists( this.RoslynTargetsPath ) )
      {
        this.Log.LogWarning( "Could not find the RoslynTargetsPath directory '{0}'. {1}", this.RoslynTargetsPath, GetVersionNotDetectedMessage() );
        return null;
      }

      string roslynAssemblyFileName = "Microsoft.CodeAnalysis." + this.Language + ".dll";
      var roslynAssemblyPath = this.GetRoslynAssemblyPath( roslynAssemblyFileName );

      if ( string.IsNullOrEmpty( roslynAssemblyPath ) )
      {
        return null;
      }

      VersionInfo version = ReadVersionFromCache( roslynAssemblyPath, versionName );
      
      if ( version != null )
      {
        return version;
      }

      version = this.DetectRoslynVersion( roslynAssemblyPath, versionName, msBuildToolsVersion );
      if ( version != null )
      {
        this.WriteVersionToCache( roslynAssemblyPath, versionName, version );
      }

      return version;
    }

    /// <summary>
    /// Probes three locations in order and returns the first hit. For C# these are
    /// RoslynTargetsPath\Microsoft.CodeAnalysis.CSharp.dll, then the same file name under bincore,
    /// then the same file name in the parent directory.
    /// </summary>
    private string GetRoslynAssemblyPath( string roslynAssemblyFileName )
    {
      var path = GetPathIfFileExists( Path.Combine( this.RoslynTargetsPath, roslynAssemblyFileName ) );
      if ( path != null )
      {
        return path;
      }

      path = GetPathIfFileExists( Path.Combine( this.RoslynTargetsPath, "bincore", roslynAssemblyFileName ) );
      if ( path != null )
      {
        return path;
      }

      path = GetPathIfFileExists( Path.Combine( Path.GetDirectoryName( this.RoslynTargetsPath ), roslynAssemblyFileName ) );
      if ( path != null )
      {
        return path;
      }

      return null;
    }

    private string GetPathIfFileExists( string path )
    {
      if ( File.Exists( path ) )
      {
        this.Log.LogMessage( MessageImportance.Low, "File found: '{0}'.", path );
        return path;
      }
      else
      {
        this.Log.LogMessage( MessageImportance.Low, "File not found: '{0}'.", path );
        return null;
      }
    }

    private Assembly LoadAssembly( string assemblyPath )
    {
      try
      {
        this.Log.LogMessage( MessageImportance.Low, "Loading assembly: '{0}'.", assemblyPath );
        // Any exception from LoadFrom becomes a warning and a null result.
        return Assembly.LoadFrom( assemblyPath );
      }
      catch ( Exception e )
      {
        this.Log.LogWarning( "Could not load the assembly '{0}'. {1} {2}", assemblyPath, e.Message, GetVersionNotDetectedMessage() );
        return null;
      }
    }

    private VersionInfo DetectRoslynVersion( string roslynAssemblyPath, string versionName, Version msBuildToolsVersion )
    {
      Assembly roslynAssembly = LoadAssembly( roslynAssemblyPath );
      if ( roslynAssembly == null )
      {
        return null;
      }

      string versionString;
      try
      {
        // Reads the LanguageVersion enum field named by versionName. A missing type or field
        // throws inside the try and ends as a warning.
        object value = roslynAssembly
          .GetType( "Microsoft.CodeAnalysis." + this.Language + ".LanguageVersion" )
          .GetField( versionName )
          .GetValue( null );

        var versionFactsType = roslynAssembly.GetType( "Microsoft.CodeAnalysis." + this.Language + ".LanguageVersionFacts" );
        // When LanguageVersionFacts is absent and the Visual Studio version is exactly 15.0, the
        // fixed values C# 7.0 or VB 15.0 are returned. With any other version, the missing type
        // throws on the next call and is caught below.
        if ( versionFactsType == null && msBuildToolsVersion == version15 )
        {
          switch ( Language )
          {
            case "CSharp":
              return VersionInfo.Create( 7, 0 );
            case "VisualBasic":
              return VersionInfo.Create( 15, 0 );
          }
        }

        var mapSpecifiedToEffectiveVersionMethod = versionFactsType.GetMethod( "MapSpecifiedToEffectiveVersion" );
        var toDisplayStringMethod = versionFactsType.GetMethod( "ToDisplayString" );

        // MapSpecifiedToEffectiveVersion turns a name such as Latest into a concrete enum value.
        // ToDisplayString renders that value as text such as "7.3", which is then parsed back
        // through ParseLangVersion.
        object parsedVersion = mapSpecifiedToEffectiveVersionMethod.Invoke( null, new object[] { value } );
        versionString = (string) toDisplayStringMethod.Invoke( null, new object[] { parsedVersion } );
      }
      catch ( Exception e )
      {
        this.Log.LogWarning( "Could not detect the language version '{0}'. {1} {2}", versionName, e.Message, GetVersionNotDetectedMessage() );
        this.Log.LogMessage( MessageImportance.Low, e.ToString() );
        return null;
      }

      this.Log.LogMessage( MessageImportance.Low, "Detected {0} version {1}.", this.Language, versionString );

      return ParseLangVersion( versionString );
    }

    private VersionInfo ReadVersionFromCache( string roslynAssemblyPath, string versionName )
    {
      if ( string.IsNullOrEmpty( this.ProgramDataDirectory ) )
      {
        return null;
      }

      try
      {
        using ( FileStream cacheFileStream = File.Open( Path.Combine( this.ProgramDataDirectory, cacheFileRelativePath ), FileMode.Open, FileAccess.Read, FileShare.Read ) )
        using ( TextReader cacheFileReader = new StreamReader( cacheFileStream ) )
        {
          // Both key parts are lower-cased on read and write, so lookups ignore case in the path
          // and the name.
          string keyPrefix = string.Format( CultureInfo.InvariantCulture, "{0}|{1}|", roslynAssemblyPath.ToLowerInvariant(), versionName.ToLowerInvariant() );

          string cacheLine;
          while ( ( cacheLine = cacheFileReader.ReadLine() ) != null )
          {
            if ( cacheLine.StartsWith( keyPrefix, StringComparison.Ordinal ) )
            {
              string[] valueParts = cacheLine.Substring( keyPrefix.Length ).Split( '|' );
              // A malformed line throws here. The catch below swallows it, and the lookup counts
              // as a miss.
              long lastWriteTimeUtcTicks = long.Parse( valueParts[0], CultureInfo.InvariantCulture );

              var fileInfo = new FileInfo( roslynAssemblyPath );

              // An entry counts only if the compiler file's UTC write time is unchanged, so a
              // replaced compiler forces detection again.
              if ( fileInfo.LastWriteTimeUtc.Ticks == lastWriteTimeUtcTicks )
              {
                string version = valueParts[1];
                this.Log.LogMessage( MessageImportance.Low, "Read {0} version {1} from cache.", this.Language, version );
                return VersionInfo.Parse( version );
              }
            }
          }
        }
      }
      catch
      {
        // If we fail to open or read the cache, it is just slower.
      }

      return null;
    }

    private void WriteVersionToCache( string roslynAssemblyPath, string versionName, VersionInfo version )
    {
      if ( string.IsNullOrEmpty( this.ProgramDataDirectory ) )
      {
        return;
      }

      try
      {
        string cacheFilePath = Path.Combine( this.ProgramDataDirectory, cacheFileRelativePath );
        string cacheDirectory = Path.GetDirectoryName( cacheFilePath );
        Directory.CreateDirectory( cacheDirectory );

        // SystemLock on the cache directory, with a 5-second timeout, together with FileShare.None
        // guards the read-and-rewrite below. Any exception in this block only means the value
        // isn't cached.
        using ( SystemLock.Acquire( this.Logger, cacheDirectory, TimeSpan.FromSeconds( 5 ), System.Threading.CancellationToken.None ) )
        using ( FileStream cacheFileStream = File.Open( cacheFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None ) )
        using ( TextReader cacheFileReader = new StreamReader( cacheFileStream ) )
        using ( TextWriter cacheFileWriter = new StreamWriter( cacheFileStream ) )
        {
          // All lines are read first, then the stream is rewound and rewritten. Lines for other
          // keys are copied back, and any old entry for this key is dropped in favour of the new
          // line at the end.
          string[] cacheLines = cacheFileReader.ReadToEnd().Split( new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries );
          cacheFileStream.Seek( 0, SeekOrigin.Begin );

          string keyPrefix = string.Format( CultureInfo.InvariantCulture, "{0}|{1}|", roslynAssemblyPath.ToLowerInvariant(), versionName.ToLowerInvariant() );
          foreach ( string cacheLine in cacheLines )
          {
            if ( !cacheLine.StartsWith( keyPrefix, StringComparison.Ordinal ) )
            {
              cacheFileWriter.WriteLine( cacheLine );
            }
          }

          var roslynAssemblyFileInfo = new FileInfo( roslynAssemblyPath );

          // Writes the line in the path|name|ticks|version form that ReadVersionFromCache splits
          // and parses.
          cacheFileWriter.WriteLine( "{0}{1}|{2}", keyPrefix, roslynAssemblyFileInfo.LastWriteTimeUtc.Ticks, version );
        }
      }
      catch
      {
        // If we fail to write to the cache, it is just slower.
      }
    }

    private string GetVersionNotDetectedMessage()
    {
      return string.Format( CultureInfo.InvariantCulture, versionNotDetectedMessage, Language, LatestSupportedVersion );
    }

    /// <summary>
    /// A language version that is either a numbered Version or the special preview value, which
    /// sorts above every numbered version.
    /// </summary>
    private class VersionInfo : IComparable<VersionInfo>, IEquatable<VersionInfo>
    {
      private VersionInfo( bool isPreview, Version version )
      {
        this.IsPreview = isPreview;
        this.Version = version;
      }

      public bool IsPreview { get; }

      public Version Version { get; }

      public static VersionInfo CreatePreview()
      {
        return new VersionInfo( true, null );
      }

      public static VersionInfo Create( Version version )
      {
        return new VersionInfo( false, version );
      }

      public static VersionInfo Create( int major, int minor )
      {
        return new VersionInfo( false, new Version( major, minor ) );
      }

      public static VersionInfo Create( int major, int minor, int build )
      {
        return new VersionInfo( false, new Version( major, minor, build ) );
      }

      public static VersionInfo Create( int major, int minor, int build, int revision )
      {
        return new VersionInfo( false, new Version( major, minor, build, revision ) );
      }

      /// <summary>
      /// Preview against preview gives 0, preview against a numbered version gives int.MaxValue,
      /// and the reverse gives int.MinValue. Otherwise Version.CompareTo decides, so 7.3 &gt; 7.0
      /// and 7.0 &lt; 7.0.1.
      /// </summary>
      public int CompareTo( VersionInfo other )
      {
        if ( this.IsPreview )
        {
          if ( other.IsPreview )
          {
            return 0;
          }

          return int.MaxValue;
        }
        else
        {
          if ( other.IsPreview )
          {
            return int.MinValue;
          }

          return this.Version.CompareTo( other.Version );
        }
      }

      public bool Equals( VersionInfo other )
      {
        return Equals( this, other );
      }

      /// <summary>
      /// Null-aware equality shared by Equals and the == and != operators; two nulls count as
      /// equal.
      /// </summary>
      private static bool Equals( VersionInfo a, VersionInfo b )
      {
        if ( a is null )
        {
          return b is null;
        }

        if ( b is null )
        {
          return false;
        }

        return a.IsPreview == b.IsPreview && EqualityComparer<Version>.Default.Equals( a.Version, b.Version );
      }

      public override bool Equals( object obj )
      {
        return obj is VersionInfo objAsVersionInfo && this.Equals( objAsVersionInfo );
      }

      public override int GetHashCode()
      {
        unchecked
        {
          // Combines IsPreview and Version, so instances that are equal under Equals get the same
          // hash.
          var hashCode = 1035681366;
          hashCode = ( hashCode * -1521134295 ) + this.IsPreview.GetHashCode();
          hashCode = ( hashCode * -1521134295 ) + EqualityComparer<Version>.Default.GetHashCode( this.Version );
          return hashCode;
        }
      }

      public static bool operator <( VersionInfo a, VersionInfo b )
      {
        return a.CompareTo( b ) < 0;
      }

      public static bool operator <=( VersionInfo a, VersionInfo b )
      {
        return a.CompareTo( b ) <= 0;
      }
      
      public static bool operator >( VersionInfo a, VersionInfo b )
      {
        return a.CompareTo( b ) > 0;
      }

      public static bool operator >=( VersionInfo a, VersionInfo b )
      {
        return a.CompareTo( b ) >= 0;
      }

      public static bool operator ==( VersionInfo a, VersionInfo b )
      {
        return VersionInfo.Equals( a, b );
      }

      public static bool operator !=( VersionInfo a, VersionInfo b )
      {
        return !VersionInfo.Equals( a, b );
      }

      public static bool TryParse( string versionString, out VersionInfo value )
      {
        // "preview" is matched case-insensitively before Version.TryParse, which would reject it.
        if ( StringComparer.OrdinalIgnoreCase.Equals( versionString, "preview" ) )
        {
          value = VersionInfo.CreatePreview();
          return true;
        }

        if ( Version.TryParse( versionString, out Version version ) )
        {
          value = VersionInfo.Create( version );
          return true;
        }

        value = null;
        return false;
      }

      public static VersionInfo Parse( string versionString )
      {
        if ( !VersionInfo.TryParse( versionString, out VersionInfo value ) )
        {
          // Inside ReadVersionFromCache this exception is swallowed as a cache miss. Inside
          // Execute it propagates.
          throw new ArgumentException( $@"Could not parse version string ""{versionString}""." );
        }

        return value;
      }

      public override string ToString()
      {
        // Produces text that TryParse accepts again: "preview", or the Version text.
        return this.IsPreview ? "preview" : this.Version.ToString();
      }
    }
  }
}
