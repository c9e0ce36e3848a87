using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Settings.Utilities;
using System.Linq;
using System.Reflection;

namespace PostSharp.Settings.ErrorHandling
{

    public static class ExceptionHandlerHelper
    {
        /// <summary>
        /// Determine if the target should get an exception handler. If an exception handler
        /// instance is returned, the caller should add it to the target. Otherwise, the target
        /// is "already handled".
        /// </summary>
        public static bool TryCreateExceptionHandlerInstance( MethodInfo targetMethod, bool ignorePerformanceMonitor,
            out AspectInstance exceptionHandlerInstance )
        {
            if ( targetMethod.IsAbstract )
            {
                exceptionHandlerInstance = null;
                return false;
            }

            // The target method might already have an ExceptionHandler applied.
            var targetExceptionHandlerAttribute = targetMethod.GetCustomAttribute<ExceptionHandlerAttribute>();

            if ( targetExceptionHandlerAttribute != null )
            {
                // If user has explicitly excluded the target, keep them excluded.
                // If user has explicitly targeted the target, ignore the PS handler.
                if ( targetExceptionHandlerAttribute.AttributeExclude || IsExplicitExceptionHandlerAttributeAllowed( targetExceptionHandlerAttribute ) )
                {
                    exceptionHandlerInstance = null;
                    return false;
                }
                // Otherwise, explicitly add the aspect.
            }

            // We don't want to add exception handlers to these properties.
            if (targetMethod.IsPropertyAccessor() &&
                ReflectionSearch.HasCustomAttribute( targetMethod, typeof(PostSharp.Patterns.Threading.ExplicitlySynchronizedAttribute), true ) &&
                !targetMethod.GetBaseDefinition().DeclaringType.IsExternal() &&
                !targetMethod.ImplementsExternalInterface())
            {
                exceptionHandlerInstance = null;
                return false;
            }

            // An attribute will never explicitly provide itself.
            if ( ReflectionSearch.GetCustomAttributesOnTarget( targetMethod ).Any( x => x.Attribute.GetType().IsEquivalentTo( typeof(ExceptionHandlerAttribute) ) ) )
            {
                Message.Write( MessageLocation.Of( targetMethod ), SeverityType.Error, "HQ001", "ExceptionHandler is applied automatically. Please, remove ExceptionHandler attribute." );
                exceptionHandlerInstance = null;
                return false;
            }

            // We are definitely not explicitly excluding, and we don't explicitly add instances.
            // Lets finally check if the method implicitly has this aspect applied.
            if ( PostSharp.Extensibility.PostSharpEnvironment.CurrentProject
                .GetService<IAspectRepositoryService>( throwIfMissing: true ).HasAspect( targetMethod,
                    typeof(ExceptionHandlerAttribute) ) )
            {
                exceptionHandlerInstance = null;
                return false;
            }

            var constructor = new ObjectConstruction( typeof(ExceptionHandlerAttribute) );

            if ( ignorePerformanceMonitor )
                constructor.NamedArguments.Add( "IgnorePerformanceMonitor", true );

            exceptionHandlerInstance = new AspectInstance( targetMethod, constructor );

            return true;
        }

        private static bool IsExplicitExceptionHandlerAttributeAllowed( ExceptionHandlerAttribute explicitExceptionHandlerAttribute )
        {
            return explicitExceptionHandlerAttribute.AttributeExclude
                   || explicitExceptionHandlerAttribute.IgnorePerformanceMonitor;
        }
    }
}
