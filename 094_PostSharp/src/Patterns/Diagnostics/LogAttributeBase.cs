/*
 * Shared base of the method logging attributes. The multicast usage limits it to instance
 * constructors, static constructors and non-abstract methods, one instance per target. It is
 * ordered after validation aspects. Derived attributes pick a profile only through ProfileName:
 * the parameterless LogAttribute leaves it null for the default profile, and LogExceptionAttribute
 * sets it to Exceptions.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using System;

#pragma warning disable 1591

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Base class for the custom attributes that log the execution of methods.
    /// </summary>
    [ProvideAspectRole(StandardRoles.Tracing)]
    [MulticastAttributeUsage(
        MulticastTargets.InstanceConstructor
        | MulticastTargets.StaticConstructor
        | MulticastTargets.Method
        ,
        AllowMultiple = false,
        TargetMemberAttributes = MulticastAttributes.NonAbstract
        )]
    [Metric("UsedFeatures", "Patterns.Diagnostics.Logging")]
    [AttributeUsage(
        AttributeTargets.Assembly
        | AttributeTargets.Module
        | AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Constructor
        | AttributeTargets.Method
        | AttributeTargets.Property
        | AttributeTargets.Event,
        AllowMultiple = true,
        Inherited = false)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, StandardRoles.Validation)]
    public abstract class LogAttributeBase : MethodLevelAspect, ILogAspect
    {
        /// <summary>
        /// Protected, so only the derived logging attributes can create instances.
        /// </summary>
        protected LogAttributeBase()
        {
        }

        /// <summary>
        /// Gets or sets the name of the logging profile.
        /// </summary>
        public string? ProfileName { get; set; }
    }
}
