using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    // The factory of a reference to one of the package's own services (`AsyncRef<INuGetService>.Service<INuGetService>()`,
    // in a field initializer of the dialogs), which no copy of the struct holds: the reference completes when the
    // package's service repository gives the service.
    public partial struct AsyncRef<T>
    {
        public static AsyncRef<TService> Service<TService>()
            => new AsyncRef<TService>( GetServiceAsync<TService>(), false );

        private static async Task<TService> GetServiceAsync<TService>()
            => (TService) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(TService) );
    }
}
