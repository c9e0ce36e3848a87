/*
 * Gives reflection code cached access to five build-time services taken from the current PostSharp
 * project. Each public getter checks its own static field, fetches the service through
 * GetServiceSafely on first use, and returns the stored instance on later calls. GetServiceSafely
 * throws when PostSharpEnvironment has no current project, as happens when build-time code runs at
 * run time. Nothing clears the fields, so a service fetched once keeps being returned afterwards.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Extensibility
{
	static class ServiceProvider
	{
        /// <summary>
        /// Each field caches one getter's service and stays null until a fetch succeeds.
        /// </summary>
        static private IAnnotationRepositoryReflectionService annotationRepositoryService;
        static private IMethodUsageIndexReflectionService methodUsageIndexService;
        static private ITypeHierarchyReflectionService typeHierarchyService;
        static private IMemberTypeIndexReflectionService memberTypeIndexReflectionService;
        static private PostSharp.Reflection.Syntax.ISyntaxReflectionService syntaxReflectionService;

        /// <summary>
        /// All the getters call this. It passes true to GetService and returns whatever that
        /// yields, null included.
        /// </summary>
        internal static T GetServiceSafely<T>()
			where T : class, IService
		{
			IProject project = PostSharpEnvironment.CurrentProject;
			if ( project == null )
			{
				throw new InvalidOperationException("The current project is not available. You are probably running build-time only code in run-time.");
			}

			return project.GetService<T>(true);
		}

        public static IAnnotationRepositoryReflectionService GetAnnotationRepositoryService()
        {
            // A null field means the service has not been fetched yet, so a failed fetch leaves it
            // null and the next call tries again.
            if (annotationRepositoryService == null)
            {
                annotationRepositoryService = GetServiceSafely<IAnnotationRepositoryReflectionService>();
                // Null is rejected here rather than returned, so callers never receive a missing
                // service.
                if (annotationRepositoryService == null)
                    throw new InvalidOperationException();
            }

            return annotationRepositoryService;
        }


        /// <summary>
        /// Uses the same fetch-and-cache steps as above, for the method usage index service.
        /// </summary>
        public static IMethodUsageIndexReflectionService GetIndexUsageService()
        {
            if (methodUsageIndexService == null)
            {
                methodUsageIndexService = GetServiceSafely<IMethodUsageIndexReflectionService>();
                if (methodUsageIndexService == null)
                    throw new InvalidOperationException();
            }

            return methodUsageIndexService;
        }


        public static ITypeHierarchyReflectionService GetTypeHierarchyService()
        {
            if (typeHierarchyService == null)
            {
                typeHierarchyService = GetServiceSafely<ITypeHierarchyReflectionService>();
                if (typeHierarchyService == null)
                    throw new InvalidOperationException();
            }

            return typeHierarchyService;
        }


        public static IMemberTypeIndexReflectionService GetMemberTypeIndexService()
        {
            if (memberTypeIndexReflectionService == null)
            {
                memberTypeIndexReflectionService = GetServiceSafely<IMemberTypeIndexReflectionService>();
                if (memberTypeIndexReflectionService == null)
                    throw new InvalidOperationException();
            }

            return memberTypeIndexReflectionService;
        }


        /// <summary>
        /// Uses the same pattern again, for the syntax reflection service.
        /// </summary>
        public static PostSharp.Reflection.Syntax.ISyntaxReflectionService GetSyntaxReflectionService()
        {
            if (syntaxReflectionService == null)
            {
                syntaxReflectionService = GetServiceSafely<PostSharp.Reflection.Syntax.ISyntaxReflectionService>();
                if (syntaxReflectionService == null)
                    throw new InvalidOperationException();
            }

            return syntaxReflectionService;
        }
	}
}
