using System.Collections.Generic;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    // The service's import of the package's NuGet adapters (lost with the weaving), set before its initialization,
    // which chooses among them; the service starts its initialization once constructed, as
    // [AsyncInitializedObjectAspect] does, after its import.
    internal sealed partial class NuGetService
    {
        public NuGetService()
        {
            _ = this.ImportThenInitializeAsync();
        }

        private async Task ImportThenInitializeAsync()
        {
            try
            {
                var adapters = new List<INugetAdapter>();
                await OwnServiceRepository.RunTimeInstance.GetServicesAsync( typeof(INugetAdapter), adapters );
                this.nugetAdapters = adapters;
            }
            finally
            {
                this.BeginInitialize();
            }
        }
    }
}
