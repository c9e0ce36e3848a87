/*
 * Base for aspects that intercept reads and writes of fields and properties. By default each
 * handler just forwards to the location through the args object. A subclass overrides OnGetValue
 * or OnSetValue to run code around the access or in place of it. The configuration it builds is a
 * fresh LocationInterceptionAspectConfiguration with no settings.
 */
using System;
using System.Diagnostics;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using System.Reflection;


namespace PostSharp.Aspects
{
    [Serializable]
    [Serializer( null )]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof( LocationInterceptionAspectConfigurationAttribute ) )]
    [MulticastAttributeUsage( MulticastTargets.Field | MulticastTargets.Property, TargetMemberAttributes = MulticastAttributes.NonAbstract | MulticastAttributes.NonLiteral, AllowMultiple = true, AllowExternalAssemblies = false )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface, AllowMultiple = true )]
    public abstract class LocationInterceptionAspect : LocationLevelAspect, ILocationInterceptionAspect
    {
        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        [LocationInterceptionAdviceOptimization( LocationInterceptionAdviceOptimizations.IgnoreAdvice )]
        [RequiresLocationInterceptionAdviceAnalysis]
        public virtual void OnGetValue( LocationInterceptionArgs args )
        {
            // An override that skips this call never invokes the original getter.
            args.ProceedGetValue();
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        [LocationInterceptionAdviceOptimization( LocationInterceptionAdviceOptimizations.IgnoreAdvice )]
        [RequiresLocationInterceptionAdviceAnalysis]
        public virtual void OnSetValue( LocationInterceptionArgs args )
        {
            // An override that skips this call never runs the original setter.
            args.ProceedSetValue();
        }

        /// <summary>
        /// Sealed, so subclasses cannot replace the configuration type.
        /// </summary>
        protected sealed override AspectConfiguration CreateAspectConfiguration()
        {
            return new LocationInterceptionAspectConfiguration
                {
                };
        }
    }
}
