/*
 * Method and constructor aspect that sends any escaping exception to ExceptionHandler.OnException.
 * For methods, it then lets execution continue instead of rethrowing. As an aspect provider, it
 * also attaches MainThreadPerformanceMonitorAspect to the same target, unless the target is
 * excluded or IgnorePerformanceMonitor is set. Its role ordering places exception handling before
 * validation. The nested Serializer keeps the one configurable property across build-time
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Aspects.Serialization;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings
{
    /// <summary>
    /// Attribute aspect applicable to methods and constructors that encapsulates the exception handling aspect.
    /// </summary>
    [ProvideAspectRole( StandardRoles.ExceptionHandling )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Validation )]
    [PostSharp.Serialization.Serializer( typeof(ExceptionHandlerAttribute.Serializer) )]
    [OnExceptionAspectConfiguration( SerializerType = typeof(MsilAspectSerializer) )]
    [LinesOfCodeAvoided( 2 )]
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor )]
    public sealed class ExceptionHandlerAttribute : OnExceptionAspect, IAspectProvider
    {
        /// <summary>
        /// Set per use of the attribute. When true, ProvideAspects adds no performance monitor.
        /// </summary>
        public bool IgnorePerformanceMonitor { get; set; }

        public ExceptionHandlerAttribute()
        {
        }

        /// <summary>
        /// Used only by Serializer.CreateInstance. The context argument is ignored and fields are
        /// filled afterwards by DeserializeFields.
        /// </summary>
        protected ExceptionHandlerAttribute( PostSharp.Serialization.PortableFormatterConstructorContext context )
        {
        }

        /// <summary>
        /// The advice uses only the exception and the method, so access to arguments, instance,
        /// return value, tag and yield value is switched off.
        /// </summary>
        [MethodExecutionAdviceOptimization(
            MethodExecutionAdviceOptimizations.IgnoreGetArguments
            | MethodExecutionAdviceOptimizations.IgnoreSetArguments
            | MethodExecutionAdviceOptimizations.IgnoreGetInstance
            | MethodExecutionAdviceOptimizations.IgnoreSetInstance
            | MethodExecutionAdviceOptimizations.IgnoreGetReturnValue
            | MethodExecutionAdviceOptimizations.IgnoreSetReturnValue
            | MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag
            | MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag
            | MethodExecutionAdviceOptimizations.IgnoreGetYieldValue
            | MethodExecutionAdviceOptimizations.IgnoreSetYieldValue
            | MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
        public override void OnException( MethodExecutionArgs eventArgs )
        {
            ExceptionHandler.OnException( eventArgs.Exception );

            // Constructors are not MethodInfo and keep the default flow behavior, so their
            // exception still propagates after being handled.
            if ( eventArgs.Method is MethodInfo )
            {
                // If method has a return value, we have to provide it, otherwise VS crashes.
                eventArgs.FlowBehavior = FlowBehavior.Continue;
            }
        }

        /// <summary>
        /// The target is cast to MemberInfo, so any other target type throws here.
        /// </summary>
        IEnumerable<AspectInstance> IAspectProvider.ProvideAspects( object targetElement )
        {
            var methodInfo = (MemberInfo) targetElement;

            // Methods of types deriving from System.Windows types get no additional aspect.
            if ( methodInfo.DeclaringType.AnyBaseType( t => t.Namespace.StartsWith("System.Windows" ))) 
            {
                yield break;
            }

            if (!IgnorePerformanceMonitor)
            {
                // A fresh ObjectConstruction per target, so each target gets its own monitor
                // aspect built by its default constructor.
                yield return new AspectInstance( targetElement, new ObjectConstruction( typeof( MainThreadPerformanceMonitorAspect ) ) );
            }
        }

        /// <summary>
        /// Writes and reads the auto-property's backing field by its compiler name. The name and
        /// type string must match exactly in both methods, or DeserializeFields will not find the
        /// value.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer()
            {
            }

            public override void SerializeObject( object obj, PostSharp.Serialization.IArgumentsWriter constructorArguments, PostSharp.Serialization.IArgumentsWriter initializationArguments )
            {
                ExceptionHandlerAttribute objFormal = (ExceptionHandlerAttribute)obj;
                initializationArguments.SetValue( "<IgnorePerformanceMonitor>k__BackingField", objFormal.IgnorePerformanceMonitor, "PostSharp.Settings.ExceptionHandlerAttribute" );
            }

            public override void DeserializeFields( object obj, PostSharp.Serialization.IArgumentsReader initializationArguments )
            {
                ExceptionHandlerAttribute objFormal = (ExceptionHandlerAttribute)obj;
                objFormal.IgnorePerformanceMonitor = initializationArguments.GetValue<bool>( "<IgnorePerformanceMonitor>k__BackingField", "PostSharp.Settings.ExceptionHandlerAttribute" );
            }

            public override object CreateInstance( Type type, PostSharp.Serialization.IArgumentsReader constructorArguments )
            {
                // Builds a blank instance through the protected constructor;
                // IgnorePerformanceMonitor stays false until DeserializeFields runs.
                return new ExceptionHandlerAttribute((PostSharp.Serialization.PortableFormatterConstructorContext)null);
            }
        }
    }
}
