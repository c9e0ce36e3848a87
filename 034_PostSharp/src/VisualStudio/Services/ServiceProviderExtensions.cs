using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Contracts;
using System;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Extension functions for <see cref="IAsyncServiceProvider"/> and <see cref="IServiceProvider"/>.
    /// </summary>
    public static class ServiceProviderExtensions
    {
        private static TargetServiceType CheckAndCastService<SourceServiceType, TargetServiceType>( object serviceObject )
        {
            // Check whether the service was found.
            if ( serviceObject == null )
            {
                throw new InvalidOperationException( string.Format( "\"{0}\" service was not found.", typeof( SourceServiceType ) ) );
            }

            TargetServiceType serviceInterface;

            // Check whether the service can be casted to requested type.
            if ( serviceObject is TargetServiceType )
            {
                serviceInterface = ( TargetServiceType ) serviceObject;
            }
            else
            {
                throw new InvalidOperationException( string.Format( "Got \"{0}\" service instead of \"{1}\" service when asking for \"{2}\" service.", serviceObject.GetType(), typeof( TargetServiceType ), typeof( SourceServiceType ) ) );
            }

            return serviceInterface;
        }

        /// <summary>
        /// Returns a service. Throws an exception when the service is not available or cannot be safely casted.
        /// </summary>
        /// <typeparam name="SourceServiceType">Service type to be requested from <paramref name="serviceProvider"/>.</typeparam>
        /// <typeparam name="TargetServiceType">Service interface type to be returned.</typeparam>
        /// <param name="serviceProvider">Service provider that should provide the service.</param>
        /// <returns>The service.</returns>
        public static TargetServiceType GetServiceSafely<SourceServiceType, TargetServiceType>( [Required] this IServiceProvider serviceProvider )
        {
            TargetServiceType result = CheckAndCastService<SourceServiceType, TargetServiceType>( serviceProvider.GetService( typeof( SourceServiceType ) ) );

            return result;
        }

        /// <summary>
        /// Returns a service. Throws an exception when the service is not available or cannot be safely casted.
        /// </summary>
        /// <typeparam name="ServiceType">Type of service to be requested from <paramref name="serviceProvider"/> and returned.</typeparam>
        /// <param name="serviceProvider">Service provider that should provide the service.</param>
        /// <returns>The service.</returns>
        public static ServiceType GetServiceSafely<ServiceType>( [Required] this IServiceProvider serviceProvider )
        {
            ServiceType result = GetServiceSafely<ServiceType, ServiceType>( serviceProvider );

            return result;
        }

        /// <summary>
        /// Returns a service. Throws an exception when the service is not available or cannot be safely casted.
        /// </summary>
        /// <typeparam name="SourceServiceType">Service type to be requested from <paramref name="serviceProvider"/>.</typeparam>
        /// <typeparam name="TargetServiceType">Service interface type to be returned.</typeparam>
        /// <param name="serviceProvider">Service provider that should provide the service.</param>
        /// <returns>The service.</returns>
        public static async Task<TargetServiceType> GetServiceSafelyAsync<SourceServiceType, TargetServiceType>( [Required] this IAsyncServiceProvider serviceProvider )
        {
            TargetServiceType result = CheckAndCastService<SourceServiceType, TargetServiceType>( await serviceProvider.GetServiceAsync( typeof( SourceServiceType ) ) );

            return result;
        }

        /// <summary>
        /// Returns a service. Throws an exception when the service is not available or cannot be safely casted.
        /// </summary>
        /// <typeparam name="ServiceType">Type of service to be requested from <paramref name="serviceProvider"/> and returned.</typeparam>
        /// <param name="serviceProvider">Service provider that should provide the service.</param>
        /// <returns>The service.</returns>
        public static Task<ServiceType> GetServiceSafelyAsync<ServiceType>( [Required] this IAsyncServiceProvider serviceProvider )
        {
            Task<ServiceType> result = GetServiceSafelyAsync<ServiceType, ServiceType>( serviceProvider );

            return result;
        }
    }
}
