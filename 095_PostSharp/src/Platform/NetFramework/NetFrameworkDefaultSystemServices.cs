using PostSharp.Platform;
using PostSharp.Platform.Neutral;

namespace PostSharp.Platform.NetFramework
{
    /// <summary>
    /// Registers the default system services for the .NET Framework.
    /// </summary>
    public static class NetFrameworkDefaultSystemServices
    {
        public static void Initialize()
        {
            CommonDefaultSystemServices.Initialize();
            SystemServiceLocator.SetService<ISponsorService>( new NetFrameworkSponsorService(), true );
            SystemServiceLocator.SetService<IRegistryService>( new WindowsRegistryService(), true);
        }
    }
}
