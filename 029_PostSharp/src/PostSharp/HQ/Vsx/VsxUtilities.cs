/*
 * Decides whether the two extension packages need installing or are out of date. It combines the
 * static package descriptions and the Visual Studio version list with queries to an
 * IVsxRepository. A Visual Studio version is considered only when a package supports it and the
 * repository reports it as installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.HQ.Vsx
{
  public class VsxUtilities
  {
    private IVsxRepository vsxRepository;

    /// <summary>
    /// A repository can be passed in to replace registry and disk access; the parameterless
    /// constructor uses VsxRepository.
    /// </summary>
    public VsxUtilities( IVsxRepository repository )
    {
      this.vsxRepository = repository;
    }

    public VsxUtilities()
      : this( new VsxRepository() )
    {
    }

        /// <summary>
        /// No search term is given, which the constructor allows because a local vsix name is
        /// given. The supported list makes 11.0 the minimal version.
        /// </summary>
        public static readonly VsxPackage PostSharpToolsVs11Package = new VsxPackage(
          "B1E3658F-0093-4C51-B4D2-5B31354F3E77",
          "PostSharp Tools for Visual Studio 2012-2013",
          false,
          "PostSharp.VisualStudio.Package.VS11.0.dll",
          new Version( 3, 1 ),
          null,
          "PostSharp.VisualStudio.v11.0.vsix",
          new[] { new Version( 11, 0 ), new Version( 12, 0 ) });

        /// <summary>
        /// The single-version constructor turns 14.0 into a one-element supported list.
        /// </summary>
        public static readonly VsxPackage PostSharpToolsVs14Package = new VsxPackage(
            "34FD9961-296E-432B-9394-DD3BF15E2F05",
            "PostSharp Tools for Visual Studio 2015",
            false,
            "PostSharp.VisualStudio.Package.VS14.0.dll",
            new Version( 3, 1 ),
            null,
            "PostSharp.VisualStudio.v14.0.vsix",
            new Version(14, 0));

        public static readonly VsxPackage[] OurVsxPackages = { PostSharpToolsVs11Package, PostSharpToolsVs14Package };

        public static readonly string[] VsVersions = { "11.0", "12.0", "14.0" };

    /// <summary>
    /// True only when at least one package targets an installed Visual Studio and none of those
    /// packages is found at its required version in any listed Visual Studio version.
    /// </summary>
    public bool MustInstallVsx()
    {
      VsxPackage[] packages =
        OurVsxPackages.Where( p => VsVersions.Any( v =>  p.IsVsSupported(v) && this.vsxRepository.IsVisualStudioInstalled( v ) ) ).ToArray();

      if ( !packages.Any() )
        return false;

      return packages.All( p => MustInstallVsxUnobtrusive( p ) );
    }

    private bool MustInstallVsxUnobtrusive( VsxPackage package )
    {
      if ( VsVersions.Any( version => this.vsxRepository.IsVsxInstalled( version, package, package.RequiredVersion ) ) )
        return false;

      return true;
    }

    /// <summary>
    /// False when every installed and supported Visual Studio has the package at minimalVersion or
    /// above. Because All is true on an empty set, it is also false when no such Visual Studio is
    /// installed.
    /// </summary>
    public bool MustInstallVsx( VsxPackage package, Version minimalVersion )
    {
      var installedVsVsersion =
        VsVersions.Where( v => package.IsVsSupported( v ) && this.vsxRepository.IsVisualStudioInstalled( v ) );

      if ( installedVsVsersion.All( v => this.vsxRepository.IsVsxInstalled( v, package, minimalVersion ) ) )
      {
        return false;
      }

      return true;
    }

    public bool CheckInstalledVsxVersions( string postSharpVersion, out string[] checkResultMessages )
    {
      return this.CheckInstalledVsxVersions( new Version( postSharpVersion ), out checkResultMessages );
    }

    public bool CheckInstalledVsxVersions( Version postSharpVersion, out string[] checkResultMessages )
    {
      var messages = new List<string>();

      var success = true;
      foreach ( var package in OurVsxPackages )
      {
        var vsVersionInstalled =
          VsVersions.Where( v => package.IsVsSupported( v ) && this.vsxRepository.IsVisualStudioInstalled( v ) );

        foreach ( var vsVersion in vsVersionInstalled )
        {
          var installedVersion = this.vsxRepository.GetVsxInstalledVersion( vsVersion, package );
          if ( installedVersion == null )
            continue;

          // Only major and minor are compared: against 4.1, an installed 4.0.5 fails, while 4.1.2
          // passes. A package that is not found at all is skipped.
          if ( installedVersion.Major < postSharpVersion.Major ||
               ( installedVersion.Major == postSharpVersion.Major && installedVersion.Minor < postSharpVersion.Minor ) )
          {
            messages.Add( string.Format(
              "{0} is installed for Visual Studio {1}",
              installedVersion.ToString( 3 ),
              vsVersion ) );
            success = false;
          }
        }
      }

      checkResultMessages = messages.ToArray();
      return success;
    }

    
  }
}
