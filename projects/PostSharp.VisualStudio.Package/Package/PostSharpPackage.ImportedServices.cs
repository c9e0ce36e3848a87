using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View;

namespace PostSharp.VisualStudio.Package
{
    public sealed partial class PostSharpPackage
    {
        /// <summary>
        /// What the locator's import aspect does for the package's services (its marks on the properties are lost with
        /// the weaving): once the object is constructed, each property is set to the service that the package's service
        /// repository gives for its type (a list property to all the services of its type), each service initialized.
        /// </summary>
        private partial class ImportedServices
        {
            public ImportedServices()
            {
                // What [AsyncInitializedObjectAspect] does once the instance is constructed.
                this.BeginInitialize();
            }

            protected override async Task InitializeAsync( CancellationToken cancellationToken )
            {
                this.WorkspaceService = await ImportAsync<IWorkspaceService>();
                this.ExtensionServices = await ImportManyAsync<IAutoStartService>();
                this.AsyncExtensionServices = await ImportManyAsync<IAsyncAutoStartService>();
                this.AddAspectService = await ImportAsync<IAddAspectService>();
                this.AdvancedOptions = await ImportAsync<IAdvancedOptions>();
                this.DebuggerOptions = await ImportAsync<IDebuggerOptions>();
                this.LicensingService = await ImportAsync<ILicensingService>();
                this.QuickActionProvider = await ImportAsync<QuickActionProvider>();
                this.QuickActionContextEvaluator = await ImportAsync<IQuickActionContextFilterEvaluator>();
                this.QuickActionContextFactory = await ImportAsync<IQuickActionContextFactory>();
                this.SolutionWatcher = await ImportAsync<IWorkspaceService>();
                this.AddPostSharpService = await ImportAsync<IAddPostSharpService>();
                this.DocumentTable = await ImportAsync<IDocumentTable>();
                this.LearningHubOptions = await ImportAsync<ILearningHubOptions>();
            }

            private static async Task<T> ImportAsync<T>()
            {
                var service = await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(T) );
                await WhenInitializedAsync( service );
                return (T) service;
            }

            private static async Task<IReadOnlyList<T>> ImportManyAsync<T>()
            {
                var services = new List<object>();
                await OwnServiceRepository.RunTimeInstance.GetServicesAsync( typeof(T), services );
                foreach ( var service in services )
                {
                    await WhenInitializedAsync( service );
                }

                return services.Cast<T>().ToList();
            }

            // The import waits for a service that initializes asynchronously; the repository creates it without the
            // aspect that starts its initialization once constructed.
            private static Task WhenInitializedAsync( object service )
            {
                ( service as AsyncInitializedObject )?.BeginInitialize();
                return ( service as IAsyncInitializedService )?.WhenInitializedAsync() ?? Task.CompletedTask;
            }
        }
    }
}
