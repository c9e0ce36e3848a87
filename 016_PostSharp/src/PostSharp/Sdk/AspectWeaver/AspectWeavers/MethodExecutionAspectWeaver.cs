/*
 * Groups weavers whose advices run around a method's execution. It fixes the accepted targets to
 * methods and to both instance and static constructors. It also offers LoadOptimizations, which
 * subclasses call from Initialize once per advice to get the aspect's implementation paired with
 * its optimization flags.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Base class for all aspects that are applied on method executions.
    /// </summary>
    internal abstract class MethodExecutionAspectWeaver : MethodLevelAspectWeaver
    {
        /// <summary>
        /// Constructors of both kinds are accepted here, unlike the method-interception weaver,
        /// which passes only methods.
        /// </summary>
        protected MethodExecutionAspectWeaver( AspectConfigurationAttribute defaultConfiguration )
            : base( defaultConfiguration, MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor )
        {
        }

        /// <summary>
        /// Reduces the given method to its definition, finds the aspect type's implementation with
        /// FindOverride and analyzes that implementation; both results come back through out
        /// parameters so callers keep each reference paired with its flags.
        /// </summary>
        protected void LoadOptimizations( IMethod method, out GenericMethodReference methodImpl,
                                          out MethodExecutionAdviceOptimizations optimizations )
        {
            methodImpl = method.GetMethodDefinition().FindOverride( this.AspectType );
            optimizations = MethodExecutionAdviceAnalyzer.GetOptimizations( methodImpl.Method );
        }

        #region MethodExecutionAspectWeaverInstance

        /// <summary>
        /// Adds nothing to the method-level instance; it gives the execution weavers a common base
        /// for their instances.
        /// </summary>
        protected abstract class MethodExecutionAspectWeaverInstance : MethodLevelAspectWeaverInstance
        {
            protected MethodExecutionAspectWeaverInstance( MethodExecutionAspectWeaver aspectWeaver,
                                                           AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
            }
        }

        #endregion
    }
}
