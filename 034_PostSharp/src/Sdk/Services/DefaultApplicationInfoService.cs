/*
 * Registers one instance as the IApplicationInfoService when the static constructor runs, then
 * answers the prerelease flag and version by reading ApplicationInfo.
 */
using System;
using PostSharp.Platform;

namespace PostSharp.Sdk.Services
{
    internal class DefaultApplicationInfoService : IApplicationInfoService, ISystemService
    {
        static DefaultApplicationInfoService()
        {
            SystemServiceLocator.SetService<IApplicationInfoService>( new DefaultApplicationInfoService(), true );
        }

        /// <summary>
        /// The empty body still makes the static constructor run on the first call, and that
        /// constructor performs the registration.
        /// </summary>
        public static void Initialize() { }
        private DefaultApplicationInfoService() { }

        bool IApplicationInfoService.IsPrerelease
        {
            get
            {
                return ApplicationInfo.IsPrerelease;
            }
        }

        Version IApplicationInfoService.Version
        {
            get
            {
                return ApplicationInfo.Version;
            }
        }
    }
}
