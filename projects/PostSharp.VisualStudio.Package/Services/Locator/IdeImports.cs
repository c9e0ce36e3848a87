using System;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// What the locator's <see cref="VsImportAttribute"/> and <see cref="MefImportAttribute"/> do for a location (not
    /// woven here), for the services that write their imports of the IDE's services out beside them: each waits until
    /// the package has given the IDE's service providers (<see cref="ServiceProviderFactory"/>), then asks the IDE's
    /// service provider, or the IDE's component model, for the service.
    /// </summary>
    internal static class IdeImports
    {
        public static async Task<T> VsAsync<T>( Type serviceType )
        {
            var provider = await ServiceProviderFactory.GetInitializedProviderAsync( CancellationToken.None );
            return (T) await provider.AsyncServiceProvider.GetServiceAsync( serviceType );
        }

        public static async Task<T> MefAsync<T>()
        {
            var provider = await ServiceProviderFactory.GetInitializedProviderAsync( CancellationToken.None );

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var importDefinition = new ImportDefinition( exportDefinition => true, typeof(T).FullName, ImportCardinality.ZeroOrOne, false, false );

            return (T) provider.ComponentModel.DefaultExportProvider.GetExports( importDefinition ).SingleOrDefault()?.Value;
        }
    }
}
