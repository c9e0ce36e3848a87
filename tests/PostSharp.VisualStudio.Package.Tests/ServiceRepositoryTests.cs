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
    }
}
