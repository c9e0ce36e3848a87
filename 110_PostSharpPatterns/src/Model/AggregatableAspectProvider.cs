using System;
using System.Linq;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Model
{
    // This is a non-public aspect provider for the AggregatableAspect.
    static class AggregatableAspectProvider
    {
        public static IEnumerable<AspectInstance> RequireAggregatableAspect(Type type)
        {
			return RequireAggregatableAspect(type, false);
		}
		
		internal static IEnumerable<AspectInstance> RequireAggregatableAspect(Type type, bool legacy, Func<IEnumerable<AspectInstance>> aspectProvider = null)
		{
			IAspectRepositoryService aspectRepository = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>(true);
            if (!aspectRepository.HasAspect(type, typeof(AggregatableAttribute)))
			{
				// Ensure AggregatableAttribute is aggregated from the parent.
                return new AspectInstance[] { new AspectInstance(type, new AggregatableAttribute(aspectProvider) { LegacyMode = legacy }) { RepresentAsStandalone = true } };
			}
			else if (aspectProvider != null)
			{
				// The AggregatableAttribute has already been aggregated from a parent. Use the specified provider, because it is more specific.
				return aspectProvider() ?? Enumerable.Empty<AspectInstance>();
			}
			else
				return Enumerable.Empty<AspectInstance>();
        }
    }
}
