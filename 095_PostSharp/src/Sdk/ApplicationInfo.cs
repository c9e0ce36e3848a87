using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.Versioning;
using JetBrains.Annotations;
using PostSharp.Platform;

namespace PostSharp.Sdk
{
    /// <summary>
    /// A helper class providing application version information and application-agnostic environment
    /// information. 
    /// </summary>
    [PublicAPI]
    public static partial class ApplicationInfo
    {
        private static readonly string baseDirectory;

        private static readonly Version version;

	    /// <summary>
	    /// The base directory and version are always set first. On .NET Core the constructor
	    /// returns early, so the registry lookup runs only on .NET Framework. Any exception thrown
	    /// here fails the type initializer, so every later use of ApplicationInfo throws.
	    /// </summary>
	    static ApplicationInfo()
	    {
		    var currentAssembly = typeof(ApplicationInfo).Assembly;
		    // A registered location service takes precedence over Assembly.Location.
		    var codeBase = SystemServiceLocator.GetService<IAssemblyLocationService>(false)?.GetAssemblyLocation(currentAssembly) 
		                   ?? currentAssembly.Location;
		    if (currentAssembly.GlobalAssemblyCache)
		    {
			    // For compatibility between net45 and new version, we still use the process path.
#pragma warning disable CS0618
				baseDirectory = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
#pragma warning restore CS0618

		    } else
			    baseDirectory = System.IO.Path.GetDirectoryName(codeBase);

		    // The file version resource is used, not the assembly version, and all four parts are
		    // kept.
		    var fileVersionInfo = FileVersionInfo.GetVersionInfo(codeBase);
		    version = new Version(
			    fileVersionInfo.FileMajorPart,
			    fileVersionInfo.FileMinorPart,
			    fileVersionInfo.FileBuildPart,
			    fileVersionInfo.FilePrivatePart);

		    // The runtime is recognised from the path of its core assembly. On .NET Core that path
		    // has a "Microsoft.NETCore.App" folder followed by a version folder, for example
		    // ".../Microsoft.NETCore.App/a.b.c-suffix/file.dll".
		    var runtimeAssembly = typeof(GCSettings).GetTypeInfo().Assembly;
			var runtimeAssemblyParts = runtimeAssembly.CodeBase?.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
		    var coreIndex = runtimeAssemblyParts == null ? -1 : Array.IndexOf(runtimeAssemblyParts, "Microsoft.NETCore.App");
		    // coreIndex > 0 means the marker is not the first segment. The upper bound ensures
		    // there is a version segment and at least one more segment after it.
		    if (coreIndex > 0 && coreIndex < runtimeAssemblyParts.Length - 2)
		    {
			    NativeFrameworkName = ".NETCoreApp";
				// Splitting on '-' drops a prerelease suffix, which Version.TryParse would reject,
				// so "a.b.c-suffix" parses as a.b.c.
				if (!Version.TryParse(runtimeAssemblyParts[coreIndex + 1].Split('-')[0], out var coreVersion))
					throw new ApplicationException("Unknown .NET Core version. Runtime assembly path: '" + runtimeAssembly.CodeBase +
												   "'");
			    NativeFrameworkVersion = coreVersion;
			    return;
		    }

		    // A runtime whose core assembly is not mscorlib.dll is rejected. A null or empty
		    // CodeBase falls through and is treated as .NET Framework.
		    if (runtimeAssemblyParts != null && runtimeAssemblyParts.Length > 0 && 
				!runtimeAssemblyParts[runtimeAssemblyParts.Length - 1].Equals("mscorlib.dll", StringComparison.OrdinalIgnoreCase))
				throw new ApplicationException("Unknown native framework. Runtime assembly path: '" + runtimeAssembly.CodeBase +
											   "'");
		    NativeFrameworkName = ".NETFramework";
		    // Each SKU subkey is a framework name such as ".NETFramework,Version=v4.7.1". The
		    // highest parsable version becomes the native version.
		    var skusRegistry = SystemServiceLocator.GetService<IRegistryService>(true)
			                       .OpenRegistryKey(true, false,
			                                        @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319\SKUs");
		    if (skusRegistry != null)
		    {
			    var skuList = new List<FrameworkName>();
			    foreach (var subKey in skusRegistry.GetSubKeyNames())
				    if (subKey.StartsWith(".NETFramework"))
					    try
					    {
						    // The FrameworkName constructor throws on malformed names; the empty
						    // catch skips those subkeys.
						    var value = new FrameworkName(subKey);
						    skuList.Add(value);
					    }
					    catch
					    {
					    }
			    if (skuList.Count > 0)
			    {
				    // For example, SKUs for 4.0 and 4.7.1 give 4.7.1.
				    NativeFrameworkVersion = skuList.Select(x => x.Version).Max();
			    }
		    }

		    // This is the fallback when the key is missing or holds no parsable SKU. Only
		    // major.minor is kept, so a CLR version of 4.0.30319 gives 4.0.
		    if (NativeFrameworkVersion == null)
		    {
			    NativeFrameworkVersion = new Version(Environment.Version.Major,
				    Environment.Version.Minor);
		    }
		}

        /// <summary>
        /// Gets a copywrite line for this product.
        /// </summary>
        public static string CopyrightLine
        {
            get
            {
                return String.Format( "{0} - Copyright (c) BrineMex s.r.o., 2004-{1}.", BannerName,
                                      BuildInfo.BuildDate.Year );
            }
        }

        /// <summary>
        /// Gets the base directory where the application is installed.
        /// </summary>
        public static string BaseDirectory
        {
            get { return baseDirectory; }
        }

        /// <summary>
        /// Gets the version of the current application, generally the version of the entry assembly.
        /// </summary>
        public static Version Version
        {
            get { return version; }
        }

        /// <summary>
        /// Gets the version of the native framework, for instance 2.0, 3.0, 3.5, 4.0...
        /// </summary>
        /// <value>
        /// The version of the native framework, or <b>null</b> if the framework is unknown or not available.
        /// </value>
        [NotNull]
        public static Version NativeFrameworkVersion { get; }

        /// <summary>
        /// Gets the name of the native framework, such as &quot;.NETFramework&quot; or &quot;.NETCoreApp&quot;.
        /// </summary>
        [NotNull]
        public static string NativeFrameworkName { get; }

        /// <summary>
        /// Gets the build type of this product, such as &quot;Release&quot;, &quot;Debug&quot;...
        /// </summary>
        public static string Build
        {
            get { return BuildInfo.Build; }
        }

        /// <summary>
        /// Gets the date and time of when this build of the product was created.
        /// </summary>
        public static DateTime BuildDate
        {
            get { return BuildInfo.BuildDate; }
        }

        /// <summary>
        /// Gets the banner name of the product i.e. the product name and the version.
        /// </summary>
        public static string BannerName
        {
            // Version.ToString(3) keeps three parts. Because HostVersion is embedded, the banner
            // also depends on the detected native framework.
            get { return String.Format( "PostSharp {0} [{1}]", Version.ToString( 3 ), HostVersion ); }
        }

        /// <summary>
        /// Gets the location of the main module (including the file name).
        /// </summary>
        [NotNull]
        public static string MainModuleLocation
        {
			// The entry assembly is null when the process was started from unmanaged code. In that
			// case the process main module is used.
			get
            {
				string location;
				
				var entryAssembly = Assembly.GetEntryAssembly();
				if (entryAssembly != null)
				{
					location = entryAssembly.Location;
				}
				else
				{
#pragma warning disable CS0618
					location = Process.GetCurrentProcess().MainModule.FileName;
#pragma warning restore CS0618
				}

				return location;
            }
        }

        /// <summary>
        /// Gets a string composed of main module version number, hosting framework name and hosting framework version.
        /// </summary>
        public static string HostVersion
        {
            get
            {
				string fwName;
				// ".NETFramework" becomes ".NET Framework", and ".NETCoreApp" becomes ".NET
				// CoreApp" and then ".NET Core".
				if (NativeFrameworkName.StartsWith(".NET"))
				{
					fwName = ".NET " + NativeFrameworkName.Substring(".NET".Length);
					fwName = fwName.Replace("CoreApp", "Core");
				}
				else
				{
					fwName = NativeFrameworkName;
				}

				return String.Format("{0} {1} {2} | {3} {4}", Path.GetFileName(MainModuleLocation), Version.ToString(3), Build.ToLowerInvariant(),
		            fwName, NativeFrameworkVersion);
            }
        }

        /// <summary>
        /// Determines whether the current version of the product is a pre-release version.
        /// </summary>
        public static bool IsPrerelease
        {
            // Any non-empty Maturity, such as "preview", marks a prerelease.
            get { return !String.IsNullOrEmpty( BuildInfo.Maturity ); }
        }
    }
}
