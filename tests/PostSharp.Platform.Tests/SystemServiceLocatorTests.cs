/*
 * Checks the static service locator. A service set for an interface is returned as the same
 * instance, Reset drops only services not set as persistent, and a missing service throws or
 * yields null depending on whether it is required.
 */
using PostSharp.Platform;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.Platform.Tests
{
    public class SystemServiceLocatorTests
    {
        public interface IPersistentService : ISystemService { }

        public interface ITransientService : ISystemService { }

        public interface IMissingService : ISystemService { }

        /// <summary>
        /// One class serves both interfaces, and a separate instance is registered for each.
        /// </summary>
        private class Service : IPersistentService, ITransientService { }

        [Fact]
        public void ServiceSetIsReturned_ResetKeepsOnlyPersistentServices()
        {
            var persistent = new Service();
            var transient = new Service();
            SystemServiceLocator.SetService<IPersistentService>( persistent, persistent: true );
            SystemServiceLocator.SetService<ITransientService>( transient );

            Assert.Same( persistent, SystemServiceLocator.GetService<IPersistentService>() );
            Assert.Same( transient, SystemServiceLocator.GetService<ITransientService>() );

            // After Reset, only the service registered as persistent can still be got.
            SystemServiceLocator.Reset();

            Assert.Same( persistent, SystemServiceLocator.GetService<IPersistentService>() );
            Assert.False( SystemServiceLocator.TryGetService<ITransientService>( out _ ) );
        }

        [Fact]
        public void MissingService_ThrowsWhenRequired_NullOtherwise()
        {
            var exception = Assert.Throws<SystemServiceNotFoundException>( () => SystemServiceLocator.GetService<IMissingService>() );
            Assert.Contains( typeof(IMissingService).FullName, exception.Message );

            Assert.Null( SystemServiceLocator.GetService<IMissingService>( required: false ) );
        }
    }
}
