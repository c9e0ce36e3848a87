using System.Threading.Tasks;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration
{
    // The options service's imports (lost with the weaving), set before its initialization, which reads the IDE's
    // registry root through the IDE's service provider: the provider the package gives (the one [VsImport] refers its
    // users to) and the package's IDE service. The service starts its initialization once constructed, as
    // [AsyncInitializedObjectAspect] does, after its imports.
    internal partial class OptionsService
    {
        public OptionsService()
        {
            _ = this.ImportThenInitializeAsync();
        }

        private async Task ImportThenInitializeAsync()
        {
            try
            {
                this.vsServiceProvider = ( await ServiceProviderFactory.GetInitializedProviderAsync() ).SyncServiceProvider;
                this.ideService = (IIdeService) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(IIdeService) );
            }
            finally
            {
                this.BeginInitialize();
            }
        }
    }
}
