/*
 * Decides whether the PostSharp Visual Studio extension packages need installing, and checks
 * installed ones against a PostSharp version, by asking an IVsxRepository what is present. Each
 * check pairs a package from OurVsxPackages with the VsVersions it supports and the repository
 * reports installed. The answers are combined with Any or All, so an empty selection decides
 * several results. The static helpers map a Visual Studio build number to a readable update name
 * through a fixed table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PostSharp.HQ.Vsx
{
    class VsxPackageChecker
    {
        // ReSharper disable InconsistentNaming

        public static readonly VsxPackage PostSharpToolsVs11Package =
            new VsxPackage( OurPackageId, "PostSharp Tools for Visual Studio 2012", false, "PostSharp.VisualStudio.Package.VS11.0.dll",
                   new Version( 3, 1 ), null, "PostSharp.VisualStudio.v11.0.vsix", new Version( 11, 0 ), null );

        public static readonly VsxPackage PostSharpToolsVs12Package =
            new VsxPackage( OurPackageId, "PostSharp Tools for Visual Studio 2013", false, "PostSharp.VisualStudio.Package.VS12.0.dll",
                   new Version( 3, 1 ), null, "PostSharp.VisualStudio.v12.0.vsix", new Version( 12, 0 ), null );

        public static readonly VsxPackage PostSharpToolsVs14Package =
            new VsxPackage( OurPackageId, "PostSharp Tools for Visual Studio 2015", false, "PostSharp.VisualStudio.Package.VS14.0.dll",
                   new Version( 3, 1 ), null, "PostSharp.VisualStudio.v14.0.vsix", new Version( 14, 0 ), new Version( 14, 0, 23107 ) );

        /// <summary>
        /// Uses the same key file and vsix names as the Visual Studio 2015 entry, and differs from
        /// it only in display name and the last two version arguments.
        /// </summary>
        public static readonly VsxPackage PostSharpToolsVs15Package =
            new VsxPackage( OurPackageId, "PostSharp Tools for Visual Studio vNext", false, "PostSharp.VisualStudio.Package.VS14.0.dll",
                   new Version( 3, 1 ), null, "PostSharp.VisualStudio.v14.0.vsix", new Version( 15, 0 ), null );

        public static readonly VsxPackage PostSharpToolsBackwardCompatibilityPackage =
            new VsxPackage( "34FD9961-296E-432B-9394-DD3BF15E2F05", "PostSharp Backward Compatibility Tools", false,
                   "PostSharp.VisualStudio.Package.BackwardCompatibility.dll", new Version( 3, 1 ), null,
                   "PostSharp.VisualStudio.BackwardCompatibility.vsix", new Version( 14, 0 ), new Version( 14, 0, 23107 ) );

        // ReSharper restore InconsistentNaming

        static readonly Dictionary<string, string> visualStudioUpdateNames = new Dictionary<string, string>()
                                                                       {
                                                                           { "11.0.61030", "Visual Studio 2012 Update 4" },
                                                                           { "11.0.61219", "Visual Studio 2012 Update 5" },
                                                                           { "12.0.31101", "Visual Studio 2013 Update 4" },
                                                                           { "12.0.40629", "Visual Studio 2013 Update 5" },
                                                                           { "14.0.22609", "Visual Studio 2015 CTP6" },
                                                                           { "14.0.22823", "Visual Studio 2015 RC" },
                                                                           { "14.0.23107", "Visual Studio 2015 RTM" },
                                                                           { "14.0.24706", "Visual Studio 2015 Update 1" },
                                                                           { "15.0.25024", "Visual Studio vNext CTP" },
                                                                       };

        public static readonly VsxPackage[] OurVsxPackages = { PostSharpToolsVs11Package, PostSharpToolsVs12Package, PostSharpToolsVs14Package, PostSharpToolsVs15Package, PostSharpToolsBackwardCompatibilityPackage };

        /// <summary>
        /// FindVsixInstaller sorts these as strings, which matches numeric order only while every
        /// major version has two digits.
        /// </summary>
        public static readonly string[] VsVersions = { "11.0", "12.0", "14.0", "15.0" };

        IVsxRepository vsxRepository;

        public VsxPackageChecker( IVsxRepository repository )
        {
            this.vsxRepository = repository;
        }

        public VsxPackageChecker()
            : this( new VsxRepository() )
        {
        }

        public const string OurPackageId = "B1E3658F-0093-4C51-B4D2-5B31354F3E77";



        /// <summary>
        /// When no package has a supported, installed Visual Studio, nothing needs installing.
        /// Otherwise the result is true only when every such package is missing at its
        /// RequiredVersion in all VsVersions, so one package found anywhere makes it false.
        /// </summary>
        public bool MustInstallVsx()
        {
            var pkgs = OurVsxPackages.Where( p => VsVersions.Any( v => p.IsVsSupported( v ) && vsxRepository.IsVisualStudioInstalled( v ) ) ).ToArray();
            if ( !pkgs.Any() )
                return false;

            return pkgs.All( p => MustInstallVsxUnobtrusive( p ) );
        }



        bool MustInstallVsxUnobtrusive( VsxPackage package )
        {
            // Searches every VsVersions entry, not only the ones the package supports or that are
            // installed.
            if ( VsVersions.Any( ( version ) => vsxRepository.IsVsxInstalled( version, package, package.RequiredVersion ) ) )
            {
                return false;
            }

            return true;
        }

        public bool MustInstallVsx( VsxPackage package, Version minimalVersion )
        {
            // All over an empty selection is true, so with no supported, installed Visual Studio
            // the method returns false. Example: 12.0 and 14.0 qualify but only 14.0 has the VSX
            // at minimalVersion, so All fails and the method returns true.
            if ( VsVersions.Where( v => package.IsVsSupported( v ) && vsxRepository.IsVisualStudioInstalled( v ) )
                .All( v => vsxRepository.IsVsxInstalled( v, package, minimalVersion ) ) )
            {
                return false;
            }

            return true;
        }

        public bool CheckInstalledVsxVersions( string postSharpVersion, out string[] checkResultMessages )
        {
            // new Version(string) throws on text it cannot parse, such as a lone major number.
            return CheckInstalledVsxVersions( new Version( postSharpVersion ), out checkResultMessages );
        }

        public bool CheckInstalledVsxVersions( Version postSharpVersion, out string[] checkResultMessages )
        {
            var messages = new List<string>();
            bool result = true;

            foreach ( var package in OurVsxPackages )
            {
                foreach ( string vsVersion in VsVersions.Where( v => package.IsVsSupported( v ) && vsxRepository.IsVisualStudioInstalled( v ) ) )
                {
                    Version installedVersion = vsxRepository.GetVsxInstalledVersion( vsVersion, package );
                    if ( installedVersion != null )
                    {
                        // Only major and minor are compared. Example: installed 3.1.20 against
                        // PostSharp 3.2 fails on minor and adds "3.1.20 is installed for Visual
                        // Studio 14.0"; 3.2.5 against 3.2 passes; a null installed version is not
                        // reported.
                        if ( installedVersion.Major < postSharpVersion.Major ||
                             ( installedVersion.Major == postSharpVersion.Major && installedVersion.Minor < postSharpVersion.Minor ) )
                        {
                            messages.Add( String.Format( "{0} is installed for Visual Studio {1}", installedVersion.ToString( 3 ), vsVersion ) );
                            result = false;
                        }
                    }
                }
            }

            checkResultMessages = messages.ToArray();
            return result;
        }


        public static string GetVisualStudioUpdateName( Version version )
        {
            string versionName;
            // The key is the first three components, so the version needs at least three or
            // ToString(3) throws. Example: 14.0.23107.0 gives "14.0.23107" and maps to "Visual
            // Studio 2015 RTM"; an unlisted build gives null.
            return visualStudioUpdateNames.TryGetValue( version.ToString( 3 ), out versionName ) ? versionName : null;
        }

        public static string GetVisualStudioVersionDescription( Version version )
        {
            var versionName = GetVisualStudioUpdateName( version );

            // Unknown builds fall back to the full version text, e.g. 14.0.25000.0 gives "Visual
            // Studio 14.0.25000.0".
            return string.IsNullOrEmpty( versionName ) ? string.Format( "Visual Studio {0}", version.ToString() ) : string.Format( "{0}", versionName );
        }
    }
}
