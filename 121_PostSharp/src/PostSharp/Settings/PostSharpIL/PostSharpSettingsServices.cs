/*
 * Bundles the concrete services the settings layer uses for this product family and prepares the
 * process-wide services they depend on. The static constructor runs once, before the first
 * instance is created or any static member is used. It registers directory and assembly-location
 * services, platform defaults, and trace logging and in-memory caching backends, then initializes
 * metrics. Each instance builds its own license manager, user settings, exception packager,
 * metrics, web links and application info.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Platform;
using PostSharp.Platform.NetFramework;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.PostSharpIL.Services;
using PostSharp.Sdk.User;
using System.Windows;

namespace PostSharp.Settings.PostSharpIL
{
    /// <summary>
    /// Every property is get-only and assigned in the constructor.
    /// </summary>
    [Immutable]
    public class PostSharpSettingsServices : ISettingsServices
    {
        static PostSharpSettingsServices()
        {
            // System
            SystemServiceLocator.SetService<ICommonDirectoryProvider>(new CommonDirectoryProvider(), true);
            NetFrameworkDefaultSystemServices.Initialize();
            NetFrameworkDefaultPlatformServices.Initialize();
            SystemServiceLocator.SetService<IAssemblyLocationService>(new NullAssemblyLocationService(), true);
            PostSharp.Patterns.Diagnostics.LoggingServices.DefaultBackend = new PostSharp.Patterns.Diagnostics.Backends.Trace.TraceLoggingBackend();
            PostSharp.Patterns.Caching.CachingServices.DefaultBackend = new PostSharp.Patterns.Caching.Backends.MemoryCachingBackend();

            Ceip.MetricsUtilities.Initialize();
        }

        public PostSharpSettingsServices()
        {
            // The license manager receives this instance while every other property is still
            // unassigned.
            this.LicenseManager = new PostSharpLicenseManager(this);
            this.UserSettings = new PostSharpUserSettings();
            this.ExceptionPackager = new PostSharpExceptionPackager();
            this.MetricsUtilities = new PostSharpMetricsUtilities();
            this.WebLinks = new PostSharpWebLinks();
            this.ApplicationInfo = new PostSharpApplicationInfo();
        }

        /// <summary>
        /// Writes the program paths to static user settings, so the effect is shared by all
        /// instances.
        /// </summary>
        public void Initialize(params string[] postSharpProgramPaths)
        {
            PostSharp.Sdk.User.UserSettings.SetPostSharpProgramPaths(postSharpProgramPaths);
        }

        public IUserSettings UserSettings { get; }
        public IMetricsUtilities MetricsUtilities { get; }
        public IExceptionPackager ExceptionPackager { get; }
        public IWebLinks WebLinks { get; }
        public IApplicationInfo ApplicationInfo { get; }
        public ILicenseManager LicenseManager { get; }
    }
}
