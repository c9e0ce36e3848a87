/*
 * Registers the .NET Framework system services: first the common date, web and file services, then
 * the remoting sponsor service, and then a registry service that is in-memory when registry access
 * is forbidden and the Windows registry otherwise.
 */
using PostSharp.Platform.Neutral;

namespace PostSharp.Platform.NetFramework
{
    public static class NetFrameworkDefaultSystemServices
    {

        public static void Initialize()
        {
            CommonDefaultSystemServices.Initialize();

            SystemServiceLocator.SetService<ISponsorService>(new NetFrameworkSponsorService());

            if ( DisabledRegistrySettings.IsRegistryForbidden() )
            {
                SystemServiceLocator.SetService<IRegistryService>( new DisabledAccessRegistryService() );
            }
            else
            {
                SystemServiceLocator.SetService<IRegistryService>( new WindowsRegistryService() );
            }

        }
    }
}
