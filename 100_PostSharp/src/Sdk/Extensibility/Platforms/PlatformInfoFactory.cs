/*
 * Creates PlatformInfo objects from a framework name, an optional platform name and a processor
 * architecture, and caches them so that equal inputs return the same instance. GetPlatformInfo
 * builds a text key, consults the cache and otherwise calls CreatePlatformInfo, which picks a
 * subclass by framework identifier and version. GetNativePlatform resolves the host platform
 * through the INativePlatformProvider registered by the static constructor and keeps it after the
 * first call. The optional SdkAssemblyRepository is what created platforms later use to find
 * reference directories.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Extensibility.Tasks;
using PostSharp.CompilerServices;
using System.Diagnostics;
using PostSharp.Platform.Neutral;
using PostSharp.EarlyTraceExtensions;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    public sealed class PlatformInfoFactory : IService
    {
        /// <summary>
        /// Registers the default native platform provider when the type is first used, before
        /// GetNativePlatform can ask for it.
        /// </summary>
        static PlatformInfoFactory()
        {
            SystemServiceLocator.SetService<INativePlatformProvider>(new DefaultNativePlatformProvider(), true);
        }

        /// <summary>
        /// Null until the first GetNativePlatform call.
        /// </summary>
        private PlatformInfo nativePlatform;

        /// <summary>
        /// Cache keyed by the framework, platform and architecture text; entries are never removed.
        /// </summary>
        private readonly Dictionary<string, PlatformInfo> instances = new Dictionary<string, PlatformInfo>();

        [TaskService]
        internal SdkAssemblyRepository SdkAssemblyRepository { get; }

        internal PlatformInfoFactory(SdkAssemblyRepository sdkAssemblyRepository)
        {
            this.SdkAssemblyRepository = sdkAssemblyRepository;
        }

        /// <summary>
        /// Leaves SdkAssemblyRepository null, so platforms created from this factory cannot list
        /// SDK reference directories.
        /// </summary>
        public PlatformInfoFactory()
        {
        }

        public PlatformInfo GetPlatformInfo(FrameworkName? frameworkName, FrameworkName? platformName, AssemblyProcessorArchitecture processorArchitecture)
        {
            // For example, .NETStandard 2.0 with no platform and architecture None gives the key
            // ".NETStandard,Version=v2.0-null-None". A null framework name contributes an empty
            // string.
            var key = frameworkName + "-" + (platformName?.ToString() ?? "null" )+ "-" + processorArchitecture;
            PlatformInfo? platform;

            if (!this.instances.TryGetValue(key, out platform))
            {
                platform = this.CreatePlatformInfo(frameworkName, platformName, processorArchitecture);
                this.instances[key] = platform;
            }

            return platform;
        }

        public PlatformInfo GetNativePlatform()
        {
            // Resolved once; later calls return the same instance, which also sits in the
            // instances cache.
            if (this.nativePlatform == null)
            {
                var nativePlatformProvider = SystemServiceLocator.GetService<INativePlatformProvider>(true);
                this.nativePlatform = this.GetPlatformInfo(nativePlatformProvider.NativeFrameworkName, nativePlatformProvider.NativePlatformName,
                    nativePlatformProvider.NativeProcessorArchitecture);
            }
            return this.nativePlatform;
        }

        private PlatformInfo CreatePlatformInfo(FrameworkName? frameworkName, FrameworkName? platformName, AssemblyProcessorArchitecture processorArchitecture)
        {
            using ( EarlyTrace.AssemblyBinder?.Activity( "Creating PlatformInfo for framework={0}, platform={1}, processorArchitecture={2}", frameworkName, platformName, processorArchitecture) )
            {
                switch ( frameworkName?.Identifier )
                {
                    // Only the .NETFramework and .NETCore branches forward processorArchitecture;
                    // the other classes get the base default None even though their cache keys
                    // differ by architecture.
                    case ".NETFramework":
                        return new NetFrameworkPlatformInfo(this, frameworkName, processorArchitecture);
                    case ".NETCore":
                        // Version 5 and above gives UwpPlatformInfo, which needs platformName to
                        // build its reference paths. Lower versions give WinRtPlatformInfo.
                        if ( frameworkName.Version.Major >= 5 )
                        {
                            return new UwpPlatformInfo( this, frameworkName, platformName!, processorArchitecture );
                        }
                        else
                        {
                            return new WinRtPlatformInfo( this, frameworkName, processorArchitecture );
                        }
                    case ".NETCoreApp":
                        // Thresholds are 5 or above, then 3 and 4, then exactly 2; anything lower,
                        // including 0 and 1, uses the version 1 class. Only the version 5 class
                        // receives platformName.
                        if ( frameworkName.Version.Major >= 5 )
                        {
                            return new Net5PlatformInfo( this, frameworkName, platformName );
                        }
                        else if ( frameworkName.Version.Major >= 3 )
                        {
                            return new NetCoreApp3PlatformInfo( this, frameworkName );
                        }
                        else if ( frameworkName.Version.Major == 2 )
                        {
                            return new NetCoreApp2PlatformInfo( this, frameworkName );
                        }
                        else
                        {
                            return new NetCoreApp1PlatformInfo( this, frameworkName );
                        }
                    case ".NETPortable":
                        if ( frameworkName.Version.Major >= 5 )
                        {
                            return new NetPortable5PlatformInfo( this, frameworkName );
                        }
                        else
                        {
                            return new NetPortable4PlatformInfo(this, frameworkName);
                        }
                    case ".NETStandard":
                        // System.Version comparison decides the class: 2.1 and later give the 2.1
                        // class, exactly 2.0 gives the 2 class, and anything else, such as 1.6,
                        // gives the 1 class.
                        if ( frameworkName.Version >= new Version( 2, 1 ) )
                        {
                            return new NetStandard21PlatformInfo( this, frameworkName );
                        }
                        else if ( frameworkName.Version == new Version( 2, 0 ) )
                        {
                            return new NetStandard2PlatformInfo( this, frameworkName );
                        }
                        else
                        {
                            return new NetStandard1PlatformInfo( this, frameworkName );
                        }
                    case "MonoAndroid":
                        return new MonoAndroidPlatformInfo( frameworkName, this );
                    case "MonoTouch":
                        return new MonoTouchPlatformInfo( frameworkName, this );
                    case "Xamarin.iOS":
                        return new XamarinIosFramework( this, frameworkName );
                    default:
                        // Unrecognized identifiers, and a null framework name, report error PS0275
                        // with the framework name and then throw UnreachableException.
                        CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Error, "PS0275",
                                                          frameworkName );
                        throw new UnreachableException();
                }
            }
        }
    }
}
