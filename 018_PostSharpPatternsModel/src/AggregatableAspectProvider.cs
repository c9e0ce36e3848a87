/*
 * Makes sure a type carries the Aggregatable aspect. If the project's aspect repository shows the
 * type lacks it, this returns one standalone AggregatableAttribute instance holding the optional
 * provider and legacy flag; otherwise it returns the provider's own instances, or none.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Patterns.Model
{
    [ExplicitCrossPackageInternal]
    internal static class AggregatableAspectProvider
    {
        public static IEnumerable<AspectInstance> RequireAggregatableAspect( Type type )
        {
            // Uses non-legacy mode with no extra provider.
            return RequireAggregatableAspect( type, false );
        }

        public static IEnumerable<AspectInstance> RequireAggregatableAspect(Type type, bool legacy, Func<IEnumerable<AspectInstance>>? aspectProvider = null)
        {
            // Emit the [Aggregatable] aspect only if the aspect is not already applied to the type.
            IAspectRepositoryService aspectRepositoryService = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>( true );
            if (!aspectRepositoryService.HasAspect( type, typeof( AggregatableAttribute ) ) )
            {
                // The provider goes to the new attribute instead of being invoked here.
                return new[] { new AspectInstance( type, new AggregatableAttribute( aspectProvider ) { LegacyMode = legacy }) { RepresentAsStandalone = true } };
            }

            if (aspectProvider != null)
            {
                // A null result becomes an empty sequence, so callers never get null.
                return aspectProvider.Invoke() ?? Enumerable.Empty<AspectInstance>();
            }

            return Enumerable.Empty<AspectInstance>();
        }

    }
}
