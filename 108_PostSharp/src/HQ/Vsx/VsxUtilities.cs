/*
 * Decides whether the extension packages need installing and reports outdated installed copies, on
 * top of an IVsxRepository that answers registry and file questions. A fixed table of package
 * descriptors is paired with a fixed list of Visual Studio versions. For each package only the
 * versions it supports and that are installed are considered. The repository can be injected; the
 * parameterless constructor uses the registry-backed VsxRepository. A lookup table also turns
 * Visual Studio build numbers into readable update names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.HQ.Vsx
{
    internal class VsxUtilities
    {
        private readonly IVsxRepository vsxRepository;

        /// <summary>
        /// Shared by the four per-version packages, so an installed copy found under this id counts
        /// for any of them. The backward compatibility package uses its own id.
        /// </summary>
        public const string OurPackageId = "B1E3658F-0093-4C51-B4D2-5B31354F3E77";

        public VsxUtilities(IVsxRepository repository)
        {
            this.vsxRepository = repository;
        }

        public VsxUtilities()
            : this(new VsxRepository())
        {
        }

        /// <summary>
        /// Check that the package is not already installed.
        /// </summary>
        /// <returns> True if installation procedure should continue to the actual installation. </returns>
        public bool MustInstallVsx()
        {
            // Keeps packages whose Visual Studio version is both supported by the package and
            // installed; e.g. with only 14.0 installed, the VS 2015 package and the backward
            // compatibility package remain.
            VsxPackage[] existingPackages =
                OurVsxPackages.Where( p =>
                                      VsVersions.Any(v =>  p.IsVsSupported(v) && this.vsxRepository.IsVisualStudioInstalled( v )) ).ToArray();

            // With no applicable Visual Studio installed there is nothing to install, so false is
            // returned.
            if (!existingPackages.Any()) return false;

            // Installation proceeds only when every applicable package is missing in the sense of
            // MustInstallVsxUnobtrusive; one already satisfied package makes the whole answer
            // false.
            return existingPackages.All(p => this.MustInstallVsxUnobtrusive(p));
        }

        private bool MustInstallVsxUnobtrusive( VsxPackage package)
        {
            // Checks all listed VS versions, not just the package's own, for a copy at or above
            // RequiredVersion.
            if ( VsVersions.Any
                    ( version => this.vsxRepository.IsVsxInstalled( version, package, package.RequiredVersion ) ) )
            {
                // Do not install if not applicable for this version of Windows or not newer than installed package.
                return false;
            }

            return true;
        }

        public bool MustInstallVsx( VsxPackage package, Version minimalVersion )
        {
            // Lazy query; each evaluation below re-runs the repository checks, which the
            // repository serves from its caches.
            IEnumerable<string> existingPackages = VsVersions.Where( v => package.IsVsSupported( v ) && this.vsxRepository.IsVisualStudioInstalled( v ) );

            // All over an empty sequence is true, so when no supported Visual Studio is installed
            // this returns false as well.
            if ( existingPackages.All( v => this.vsxRepository.IsVsxInstalled( v, package, minimalVersion ) ) )
            {
                // Do not install if not applicable for this version of Windows or not newer than installed package.
                return false;
            }

            return true;
        }
        
        public bool CheckInstalledVsxVersions(string postSharpVersion, out string[] checkResultMessages)
        {
            return CheckInstalledVsxVersions(new Version(postSharpVersion), out checkResultMessages);
        }

        public bool CheckInstalledVsxVersions(Version postSharpVersion, out string[] checkResultMessages)
        {
            var messages = new List<string>();
            bool result = true;

            foreach ( VsxPackage package in OurVsxPackages )
            {
                IEnumerable<string> existingPackages = VsVersions.Where( v => package.IsVsSupported( v ) && this.vsxRepository.IsVisualStudioInstalled( v ) );
                foreach ( string vsVersion in existingPackages )
                {
                    Version installedVersion = vsxRepository.GetVsxInstalledVersion(vsVersion, package);

                    if ( installedVersion != null )
                    {
                        // Only major and minor matter: installed 3.1.5 against 4.0 is outdated,
                        // while installed 4.0.2 against 4.0.10 is not.
                        if (installedVersion.Major < postSharpVersion.Major || 
                            (installedVersion.Major == postSharpVersion.Major && installedVersion.Minor < postSharpVersion.Minor))
                        {
                            // Example message: "3.1.5 is installed for Visual Studio 14.0". One
                            // message is added per outdated package and VS version pair, and any
                            // such pair makes the overall result false.
                            messages.Add( String.Format( "{0} is installed for Visual Studio {1}", installedVersion.ToString( 3 ), vsVersion ) );
                            result = false;
                        }
                    }
                }
            }

            checkResultMessages = messages.ToArray();
            return result;
        }
        
        /// <summary>
        /// Keys are the first three version components; GetVisualStudioUpdateName looks versions up
        /// in this form.
        /// </summary>
        private static readonly Dictionary<string,string> visualStudioUpdateNames = new Dictionary<string, string>
                                                                                        {
                                                                                            {"11.0.61030", "Visual Studio 2012 Update 4"},
                                                                                            {"11.0.61219", "Visual Studio 2012 Update 5"},
                                                                                            {"12.0.31101", "Visual Studio 2013 Update 4"},
                                                                                            {"12.0.40629", "Visual Studio 2013 Update 5"},
                                                                                            {"14.0.22609", "Visual Studio 2015 CTP6"},
                                                                                            {"14.0.22823", "Visual Studio 2015 RC"},
                                                                                            {"14.0.23107", "Visual Studio 2015 RTM"},
                                                                                            {"14.0.24706", "Visual Studio 2015 Update 1"},
                                                                                            {"15.0.25024", "Visual Studio vNext CTP"},
                                                                                        };

        public static string GetVisualStudioUpdateName(Version version)
        {
            string updateName;
            // Example: 14.0.23107.0 becomes "14.0.23107" and maps to "Visual Studio 2015 RTM"; a
            // build not listed gives null.
            return visualStudioUpdateNames.TryGetValue(version.ToString(3), out updateName) ? updateName : null;
        }

        public static string GetVisualStudioVersionDescription(Version version)
        {
            string name = GetVisualStudioUpdateName( version );
            // Without a known name the full version is shown, e.g. "Visual Studio 14.0.25420.1".
            string description = !String.IsNullOrEmpty( name ) ? String.Format( "{0}", name ) : String.Format("Visual Studio {0}", version.ToString());
            return description;
        }

        /// <summary>
        /// Every descriptor passes a null search term and a local .vsix file name, which satisfies
        /// the VsxPackage constructor's rule, and requires at least package version 3.1.
        /// </summary>
        public static readonly VsxPackage PostSharpToolsVs11Package = new VsxPackage
                                                                          ( OurPackageId, "PostSharp Tools for Visual Studio 2012", false, "PostSharp.VisualStudio.Package.VS11.0.dll",
                                                                            new Version(3, 1), null, "PostSharp.VisualStudio.v11.0.vsix", new Version(11, 0), null
                                                                          );

        public static readonly VsxPackage PostSharpToolsVs12Package = new VsxPackage
                                                                          ( OurPackageId, "PostSharp Tools for Visual Studio 2013", false, "PostSharp.VisualStudio.Package.VS12.0.dll",
                                                                            new Version(3, 1), null, "PostSharp.VisualStudio.v12.0.vsix", new Version(12, 0), null
                                                                          );

        /// <summary>
        /// Requires at least update 14.0.23107, which the update table names "Visual Studio 2015
        /// RTM"; the other per-version packages set no update minimum.
        /// </summary>
        public static readonly VsxPackage PostSharpToolsVs14Package = new VsxPackage
                                                                          ( OurPackageId, "PostSharp Tools for Visual Studio 2015", false, "PostSharp.VisualStudio.Package.VS14.0.dll",
                                                                            new Version(3, 1), null, "PostSharp.VisualStudio.v14.0.vsix", new Version(14, 0), new Version(14, 0, 23107)
                                                                          );

        public static readonly VsxPackage PostSharpToolsVs15Package = new VsxPackage
                                                                         ( OurPackageId, "PostSharp Tools for Visual Studio vNext", false, "PostSharp.VisualStudio.Package.VS14.0.dll",
                                                                           new Version(3, 1), null, "PostSharp.VisualStudio.v14.0.vsix", new Version( 15, 0 ), null
                                                                         );

        /// <summary>
        /// Backward compatibility extensions are used for PostSharp 2.X transition to PostSharp 3.0.
        /// Note: DO NOT CHANGE THE ID. Versions 2.X use this ID and if we want to update it, we need to recreate the extension 
        /// and completely update the installation process.
        /// </summary>
        public static readonly VsxPackage PostSharpToolsBackwardCompatibilityPackage = new VsxPackage
                                                                                           ( "34FD9961-296E-432B-9394-DD3BF15E2F05", 
                                                                                             "PostSharp Backward Compatibility Tools", false, 
                                                                                             "PostSharp.VisualStudio.Package.BackwardCompatibility.dll",
                                                                                             new Version(3, 1), null, "PostSharp.VisualStudio.BackwardCompatibility.vsix", 
                                                                                             new Version(14, 0), new Version(14,0,23107)
                                                                                           );

        /// <summary>
        /// Static field initializers run in textual order, so this array must stay below the
        /// package fields it lists; moving it above them would fill it with nulls.
        /// </summary>
        public static readonly VsxPackage[] OurVsxPackages =
            new []
            {
                PostSharpToolsVs11Package,
                PostSharpToolsVs12Package,
                PostSharpToolsVs14Package,
                PostSharpToolsVs15Package,
                PostSharpToolsBackwardCompatibilityPackage
            };

        /// <summary>
        /// Drives both the "installed" filter and the newest-first installer search in
        /// VsxRepository.
        /// </summary>
        public static readonly string[] VsVersions = new[] { "11.0", "12.0", "14.0", "15.0" };
    }
}
