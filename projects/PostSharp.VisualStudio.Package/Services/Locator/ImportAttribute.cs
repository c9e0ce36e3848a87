using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// Imports a service into a property, from the package's own service repository, or, when the package does not
    /// export the contract, from the IDE's services (for contracts such as <c>IVsSolution</c>). Declared in no part:
    /// the plain <c>[Import]</c> that the quick-action instances of 034 put on their properties, beside the
    /// repository-specific imports of the locator (<see cref="OwnImportAttribute"/>, <see cref="VsImportAttribute"/>,
    /// <see cref="MefImportAttribute"/>), whose lookups it combines. The instances also put it on fields.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
    public sealed class ImportAttribute : ImportBaseAttribute
    {
        public ImportAttribute()
        {
        }

        public ImportAttribute( Type contractType ) : base( contractType )
        {
        }

        protected override object GetServiceCore()
            => OwnServiceRepository.RunTimeInstance.GetService( this.ContractType )
               ?? Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider?.GetService( this.ContractType );

        protected override void GetServicesCore( IList list )
        {
            foreach ( var service in OwnServiceRepository.RunTimeInstance.GetServices( this.ContractType ) )
            {
                list.Add( service );
            }
        }

        protected override async Task<object> GetServiceCoreAsync()
        {
            var service = await OwnServiceRepository.RunTimeInstance.GetServiceAsync( this.ContractType );

            if ( service == null )
            {
                var provider = await ServiceProviderFactory.GetInitializedProviderAsync( CancellationToken.None );
                service = await provider.AsyncServiceProvider.GetServiceAsync( this.ContractType );
            }

            if ( service is IAsyncInitializedService initializedService )
            {
                await initializedService.WhenInitializedAsync( CancellationToken.None );
            }

            return service;
        }

        protected override Task GetServicesCoreAsync( IList list )
            => OwnServiceRepository.RunTimeInstance.GetServicesAsync( this.ContractType, list ).AsTask();
    }
}
