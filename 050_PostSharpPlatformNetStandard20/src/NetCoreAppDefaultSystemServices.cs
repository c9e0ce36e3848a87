/*
 * Registers the platform's default system services: shared defaults first, then a
 * NullSponsorService, then one IRegistryService chosen by registry policy and operating system.
 */
using PostSharp.Platform.Neutral;

namespace PostSharp.Platform.NetStandard20;

public static class NetCoreAppDefaultSystemServices
{
    public static void Initialize()
    {
        CommonDefaultSystemServices.Initialize();

        SystemServiceLocator.SetService<ISponsorService>(new NullSponsorService(), true);

        // This check comes before OS detection, so Windows also gets the disabled registry service
        // when the registry is forbidden.
        if (DisabledRegistrySettings.IsRegistryForbidden())
        {
            SystemServiceLocator.SetService<IRegistryService>(new DisabledAccessRegistryService(), true);
        }
        else
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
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
