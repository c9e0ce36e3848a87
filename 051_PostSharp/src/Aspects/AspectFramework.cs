using System;
using PostSharp.Extensibility;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Represents the service interface to manipulate aspects.
    /// </summary>
    internal interface IAspectFrameworkService : IService
    {
        AspectInstance[] GetAspectInstances( object target );
    }

    /// <summary>
    /// Static class used to interact with aspect instances.
    /// </summary>
    public static class AspectFramework
    {
        private static IAspectFrameworkService service;

        private static IAspectFrameworkService GetService()
        {
            // The service is resolved once and cached for the lifetime of the process; later
            // project changes do not refresh it.
            if ( service == null )
            {
                service = PostSharpEnvironment.CurrentProject.GetService<IAspectFrameworkService>( true );

                if ( service == null )
                {
                    // Raised when the current project exposes no aspect framework service.
                    throw new InvalidOperationException();
                }
            }

            return service;
        }

        /// <summary>
        /// Gets the instances of aspects applied to a given target.
        /// </summary>
        /// <param name="target">Target of the aspects: a module, a type, a method or a field.</param>
        /// <returns>An array of aspect instances.</returns>
        public static AspectInstance[] GetAspectInstances( object target )
        {
            // The target must be a module, type, method or field; the result comes straight from
            // the service.
            return GetService().GetAspectInstances( target );
        }
    }
}
