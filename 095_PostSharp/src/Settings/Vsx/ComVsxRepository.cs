/*
 * Answers questions about installed Visual Studio instances through the Visual Studio setup
 * configuration COM API for the settings wizard: whether a version is installed, the highest
 * installed update, which prerequisite packages are missing, and how to run VSIXInstaller.exe. All
 * queries read one lazily built, process-wide array of instances, limited to the editions in the
 * supported set. Instances are matched to a required version by major number only. The
 * extension-query members return fixed values and do not consult the instances.
 */
using Microsoft.VisualStudio.Setup.Configuration;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PostSharp.Settings.Vsx
{
    [Immutable]
    internal sealed class ComVsxRepository : IVsxRepository
    {
        /// <summary>
        /// HRESULT REGDB_E_CLASSNOTREG, which COM returns when the setup configuration class is not
        /// registered on the machine.
        /// </summary>
        private const int regDbEClassNotReg = unchecked((int)0x80040154);
        /// <summary>
        /// Product ids are compared case-insensitively; an instance whose product id is outside
        /// this set is dropped during enumeration and never reaches any query.
        /// </summary>
        private static readonly ISet<string> vs17Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
            {
                "Microsoft.VisualStudio.Product.Enterprise",
                "Microsoft.VisualStudio.Product.Professional",
                "Microsoft.VisualStudio.Product.Community"
            };

        /// <summary>
        /// Enumeration runs once, on first access, and the array is shared by every instance of the
        /// class. Because Lazy with a factory caches exceptions, a failure other than the
        /// unregistered-class case is rethrown on every later access.
        /// </summary>
        private static readonly Lazy<ISetupInstance2[]> visualStudioInstances = new( GetVisualStudioInstances );
        /// <summary>
        /// Installers of this version or later receive the extra "/p" switch in
        /// CreateInstallVsxTask; the comparison also covers build numbers, so 15.3.26228 is at or
        /// above it while 15.2.x is below.
        /// </summary>
        private readonly System.Version prerequisitesRequiredSwitchAvailableVersion = new System.Version( 15, 3 );

        public bool IsVisualStudioInstalled( string visualStudioVersionString )
        {
            // Throws if the string is not a valid version; only its major part is used below, so
            // "15.0" matches any installed 15.x instance.
            var visualStudioVersion = System.Version.Parse(visualStudioVersionString);
            
            return visualStudioInstances.Value.Any( instance => this.MatchMajorVersion( instance, visualStudioVersion) );
        }

        public bool IsVsxInstalled( string vsVersionString, VsxPackage package, Version minimalVersion )
        {
            return false;
        }

        public Version GetVsxInstalledVersion( string vsVersion, VsxPackage package )
        {
            return null;
        }

        public Version GetVsUpdateVersion( Version packageRequiredVsSkuVersion )
        {
            // Yields the highest installed version among instances with the same major version, or
            // null when none match, since Max over a reference type returns null on an empty
            // sequence.
            return visualStudioInstances.Value
                                        .Where( i => this.MatchMajorVersion( i, packageRequiredVsSkuVersion ) )
                                        .Select( i => ParseVersion(i.GetInstallationVersion() ) )
                                        .Max();
        }

        private bool MatchMajorVersion( ISetupInstance2 instance, System.Version vsVersion )
        {
            return ParseVersion(instance.GetInstallationVersion() ).Major == vsVersion.Major;
        }
        
        private static ISetupInstance2[] GetVisualStudioInstances()
        {
            TraceUtility.TraceInformation("Retrieving Visual Studio instances using installer COM API.");
            try
            {
                // Constructing SetupConfiguration is where a missing COM registration surfaces, as
                // a COMException handled below.
                var configuration = new SetupConfiguration();
                var query = configuration.EnumInstances();
                int fetched;
                var instancesAsArray = new ISetupInstance[1];

                var instancesList = new List<ISetupInstance2>(8);
                
                // Next is asked for one instance at a time; the loop ends when a call fetches zero
                // instances.
                query.Next(1, instancesAsArray, out fetched);
                while (fetched > 0)
                {
                    var instance = (ISetupInstance2)instancesAsArray[0];
                    var installationName = instancesAsArray[0].GetInstallationName() ?? "no installation name";
                    if (instance == null)
                    {
                        TraceUtility.TraceInformation("Found instance that cannot be casted to ISetupInstance2: " + installationName);
                    }
                    else
                    {
                        if (IsSupported(instance))
                        {
                            instancesList.Add(instance);
                        }
                    }

                    query.Next(1, instancesAsArray, out fetched);
                }

                // The detailed dump makes extra COM calls per instance and package, so it is
                // skipped unless tracing is enabled.
                if (TraceUtility.TraceInformationEnabled)
                {
                    if (instancesList.Count > 0)
                    {
                        TraceUtility.TraceInformation("Visual Studio instances:");
                        foreach (var instance in instancesList)
                        {
                            TraceUtility.TraceInformation((instance.GetDisplayName() ?? "no display name") + " (" + (instance.GetInstallationVersion() ?? "no version") + ") - " + instance.GetInstanceId());
                            TraceUtility.TraceInformation(instance.GetDescription() ?? "no description");
                            TraceUtility.TraceInformation(instance.GetInstallationPath() ?? "no installation path");
                            foreach (var package in instance.GetPackages())
                            {
                                TraceUtility.TraceInformation(package.GetId() + " (" + package.GetVersion() + ")");
                            }
                            TraceUtility.TraceInformation("-----------------------------");
                        }
                    }
                    else
                    {
                        TraceUtility.TraceInformation("No Visual Studio instances found");
                    }
                }

                return instancesList.ToArray();
            }
            catch (COMException ex)
            {
                // A missing setup API is treated as "no instances installed" and yields an empty
                // array; any other COM error propagates.
                if (ex.ErrorCode == regDbEClassNotReg)
                {
                    TraceUtility.TraceInformation("Installer COM API not found");
                    TraceUtility.TraceInformation(ex.ToString());
                    return new ISetupInstance2[0];
                }
                throw;
            }
            catch(Exception ex)
            {
                TraceUtility.TraceInformation(ex.ToString());
                throw;
            }
        }

        private static System.Version ParseVersion(string versionString)
        {
            System.Version version;
            if (System.Version.TryParse(versionString, out version))
            {
                return version;
            }

            return new System.Version(0,0,0,0);
        }

        public System.Version[] SupportedVisualStudioSkuVersions => supportedVisualStudioSkuVersions;

        public IEnumerable<MissingPrerequisite> GetMissingPrerequisites( [Required] VsxPackage vsxPackage )
        {
            TraceUtility.TraceInformation(string.Concat("Checking prerequisites for ", vsxPackage.Name));

            var missingPrerequisites = new List<MissingPrerequisite>();

            // Instances are restricted to the package's required major version. Package ids are
            // compared ordinally, so case must match exactly.
            foreach (var instance in visualStudioInstances.Value.Where( i => this.MatchMajorVersion( i, vsxPackage.RequiredVsSkuVersion) && ComVsxRepository.IsSupported(i) ) )
            {
                bool allPresent = true;
                TraceUtility.TraceInformation(string.Concat("Checking ", instance.GetDisplayName(), " (", instance.GetInstanceId(), ")"));
                foreach (PrerequisitePackage package in vsxPackage.Prerequisites)
                {
                    bool found = false;
                    foreach (var instancePackage in instance.GetPackages() )
                    {
                        if (instancePackage.GetId().Equals(package.Id, StringComparison.Ordinal))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        allPresent = false;
                        TraceUtility.TraceInformation(string.Concat("Prerequisite package ", package.Id, " not found for ", instance.GetDisplayName(), ", prerequisite considered as not installed."));
                        missingPrerequisites.Add( new MissingPrerequisite(package, instance.GetDisplayName() ) );
                    }
                }

                // One fully equipped instance is enough: the method returns empty as soon as any
                // matching instance has every prerequisite. For example, if A lacks X and B has
                // everything, the result is empty. If A lacks X and B lacks Y, the result holds
                // (X, A) and (Y, B). With no matching instance, the result is an empty list.
                if (allPresent)
                {
                    return Enumerable.Empty<MissingPrerequisite>();
                }
            }

            return missingPrerequisites;
        }

        public IProgressTask CreateInstallVsxTask( VsxPackage package, bool hideTask )
        {
            TraceUtility.TraceInformation("ComVsxRepository: Searching for best VsixInstaller.exe path.");
            var instances = visualStudioInstances.Value.Where( i => this.MatchMajorVersion( i, package.RequiredVsSkuVersion ) && ComVsxRepository.IsSupported(i) ).ToArray(); 
            // Sorting by installation version descending makes the first entry the installer of
            // the newest matching instance; for example, 16.4 is chosen over 16.1.
            var paths = instances.Select( i => new { installerPath = i.ResolvePath("Common7\\IDE\\VSIXInstaller.exe"), version = ParseVersion(i.GetInstallationVersion() ) } ).OrderByDescending(i => i.version).ToArray();
            if (TraceUtility.TraceInformationEnabled)
            {
                TraceUtility.TraceInformation("ComVsxRepository: searching for VsixInstaller.exe on these paths");
                if (paths.Any())
                {
                    TraceUtility.TraceInformation(paths.Select(i => $"{i.version}: {i.installerPath}").Aggregate((string l, string r) => l + Environment.NewLine + r ));
                }
                else
                {
                    TraceUtility.TraceInformation("no Visual Studio instances found");
                }
            }
            // A null result here means no instance matched, so there is no installer to run.
            var path = paths.FirstOrDefault();
            if (path == null)
            {
                TraceUtility.TraceInformation("no path is valid");
                throw new System.InvalidOperationException("Cannot find path to a Visual Studio extension installer.");
            }
            // Aggregate would throw on an empty sequence, but reaching here implies at least one
            // instance. Every matching instance id is passed, comma-separated as "id1,id2", so the
            // single chosen installer targets all of them.
            var instanceIds = instances.Select( i => i.GetInstanceId() ).Aggregate( (string l, string r ) => l + ","+r );
            if ( path.version < this.prerequisitesRequiredSwitchAvailableVersion )
            {
                return new InstallVsxTask(  package, hideTask, path.installerPath, "/instanceIds:" + instanceIds );
            }
            else
            {
                return new InstallVsxTask( package, hideTask, path.installerPath, "/p /instanceIds:" + instanceIds );
            }
        }

        private static bool IsSupported( ISetupInstance2 instance )
        {
            // An instance with no product, or with a product lacking an id, is treated as
            // unsupported rather than failing.
            string productId = instance.GetProduct()?.GetId();
            if ( productId == null )
            {
                TraceUtility.TraceInformation("Cannot get product id for " + ( instance.GetInstallationName() ?? "no installation name" ) );
                return false;
            }
            else
            {
                if ( !vs17Editions.Contains(productId) )
                {
                    TraceUtility.TraceInformation( ( instance.GetInstallationName() ?? "no installation name" ) + ": "+ productId + " is not supported" );
                    return false;
                }
            }

            return true; 
        }

        /// <summary>
        /// These are the major versions 15 and 16 exposed through SupportedVisualStudioSkuVersions.
        /// Because this field is declared after the Lazy field, the order of static initialization
        /// follows declaration order.
        /// </summary>
        private static readonly System.Version[] supportedVisualStudioSkuVersions = new System.Version[]{new System.Version(15, 0), new System.Version( 16, 0) };
    }
}
