using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View.Markers;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The package's services find each other in the package's service repository: the markers' span provider, which
    // the marker layer creates for an open document, takes the repository's parsing service, which takes the
    // repository's workspace service; when the solution watcher publishes an update of the solution (through the
    // workspace's publishing side), the provider's spans are invalidated.
    public sealed class ServiceRepositoryTests
    {
        [Fact]
        public void SpanProviderIsInvalidatedWhenTheWatcherPublishesAnUpdate()
        {
            var provider = new EnhancedSpanProvider( new IdeHost.OpenDocument( null, null, "OrderService.cs" ) );
            var invalidations = 0;
            provider.Changed += ( sender, e ) => invalidations++;

            var publishingService = (IWorkspacePublishingService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspacePublishingService) );
            publishingService.OnSolutionUpdated();

            Assert.Equal( 1, invalidations );
        }

        // A reference to a service that initializes itself asynchronously: while the service's initialization runs,
        // waiting for the service with a timeout says it is not available, as the reference's IsAvailable does; once
        // the initialization ends, it is.
        [Fact]
        public async Task ReferenceToAServiceIsAvailableOnlyOnceTheServiceIsInitialized()
        {
            var service = new SlowService();
            service.BeginInitialize();
            var reference = new AsyncRef<SlowService>( Task.FromResult( service ), true );

            Assert.False( reference.IsAvailable );
            Assert.False( await reference.WhenAvailableOrTimeoutAsync( 100, CancellationToken.None ) );

            service.Initialized.SetResult( true );
            Assert.True( await reference.WhenAvailableOrTimeoutAsync( 10000, CancellationToken.None ) );
            Assert.True( reference.IsAvailable );
        }

        // Outside the weaver, the runtime creates the repository's aspect through its serializer before it reads the
        // aspect's catalogue into it: the creation must not ask for the weaver's build-time repository.
        [Fact]
        public void RepositoryAspectIsCreatedAtRunTime()
        {
            var aspect = (OwnServiceRepositoryAspect) new OwnServiceRepositoryAspect.Serializer().CreateInstance( typeof(OwnServiceRepositoryAspect), null );

            Assert.Null( aspect.Catalogue );
        }

        private sealed class SlowService : AsyncInitializedObject
        {
            public readonly TaskCompletionSource<bool> Initialized = new TaskCompletionSource<bool>();

            protected override Task InitializeAsync( CancellationToken cancellationToken ) => this.Initialized.Task;
        }
    }
}
