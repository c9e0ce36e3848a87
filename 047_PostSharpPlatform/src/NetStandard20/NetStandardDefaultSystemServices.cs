/*
 * Registers the default system services: the common defaults first, then a null sponsor service,
 * then a registry service chosen by operating system, each passed to SetService with true.
 */
using System.Runtime.InteropServices;
using PostSharp.Platform.Neutral;

namespace PostSharp.Platform.NetStandard20
{
    public static class NetStandardDefaultSystemServices
    {
        public static void Initialize()
        {
            CommonDefaultSystemServices.Initialize();
            SystemServiceLocator.SetService<ISponsorService>(new NullSponsorService(), true);

            // Windows gets the Win32-backed registry service; any other OS gets the Unix one.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                SystemServiceLocator.SetService<IRegistryService>(new WindowsRegistryService(), true);
            }
            else
            {
                SystemServiceLocator.SetService<IRegistryService>(new UnixRegistryService(), true);
            }
        }
    }
}
