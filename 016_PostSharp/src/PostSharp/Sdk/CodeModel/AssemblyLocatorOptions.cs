using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Defines location strategies for .NET assembly locator.
    /// </summary>
    [Flags]
    public enum AssemblyLocatorOptions
    {
        /// <summary>
        /// Empty option set, meaning that nothing can be located.
        /// </summary>
        None = 0,

        /// <summary>
        /// Probe the global assembly cache.
        /// </summary>
        ProbeGlobalCache = 1,

        /// <summary>
        /// Probe the application domain.
        /// </summary>
        ProbeAppDomain = 2,

        /// <summary>
        /// Evaluate ConfigSystem and publisher policy.
        /// </summary>
        EvaluateSystemPolicies = 4,

        /// <summary>
        /// Check platform compatibility (if assemble have specified a processor architecture).
        /// </summary>
        CheckPlatformCompatibility = 8,

        /// <summary>
        /// Probe application domain paths.
        /// </summary>
        ProbeAppDomainDirectories = 0x10,

        /// <summary>
        /// Probe the global assembly cache first.
        /// </summary>
        ProbeGlobalCacheFirst = 0x20,

        /// <summary>
        /// ForClrLoading leaves out only ProbeAppDomainDirectories: 0x01|0x02|0x04|0x08|0x20 =
        /// 0x2F. Default is ~0, so it also sets bits that no member defines. Test single strategies
        /// with HasFlag or a mask rather than by equality with Default.
        /// </summary>
        ForClrLoading = AssemblyLocatorOptions.None
                       | AssemblyLocatorOptions.ProbeGlobalCache
                       | AssemblyLocatorOptions.ProbeAppDomain
                       | AssemblyLocatorOptions.EvaluateSystemPolicies
                       | AssemblyLocatorOptions.ProbeGlobalCacheFirst
                       | AssemblyLocatorOptions.CheckPlatformCompatibility,

        /// <summary>
        /// Enable all strategies.
        /// </summary>
        Default = ~0,
    }
}
