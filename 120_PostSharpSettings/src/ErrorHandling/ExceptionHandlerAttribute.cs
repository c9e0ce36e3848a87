using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings.Profiling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Settings.Utilities;

#pragma warning disable CA1416 // Validate platform compatibility, instead of disabling specific platform suppressions for specific versions, we should be more extensible using OperatingSystem abstractions, but they are huge (2k+ forwarding methods) so that got cut.

namespace PostSharp.Settings.ErrorHandling
{
    /// <summary>
    /// Provides an <see cref="OnExceptionAspect"/> that handles exception and forwards it to our
    /// error reporting system.
    /// </summary>
    [PSerializable]
    [LinesOfCodeAvoided(2)]
    [ProvideAspectRole("ExceptionHandling")]
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Validation)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.DataBinding)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Threading)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "ThreadDispatching")]
    public sealed class ExceptionHandlerAttribute : OnExceptionAspect, IAspectProvider
    {
        public bool IgnorePerformanceMonitor { get; set; }

        public override void OnException( MethodExecutionArgs eventArgs )
        {
            ExceptionHandler.OnException( eventArgs.Exception );

            if ( eventArgs.Method is MethodInfo )
                eventArgs.FlowBehavior = FlowBehavior.Continue;
        }

        IEnumerable<AspectInstance> IAspectProvider.ProvideAspects( object targetElement )
        {
            // Exclude WPF-provided accessors, even if the main property is in external code.
            // They will always be composed with the ExternalAccessAspects, and we don't care about
            // configured exceptions for these anyway.
            if ( ( (MemberInfo)targetElement ).DeclaringType.AnyBaseType( t => t.Namespace != null && t.Namespace.StartsWith( "System.Windows" ) ) )
                yield break;

            // Only provide aspect instances if our target wants to track perf.
            if ( !IgnorePerformanceMonitor )
                yield return new AspectInstance( targetElement, new ObjectConstruction( typeof( MainThreadPerformanceMonitorAspect ) ) );
        }
    }
}
