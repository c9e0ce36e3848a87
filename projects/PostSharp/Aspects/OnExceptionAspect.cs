using System;
using System.Diagnostics;
using System.Reflection;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Serialization;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect whose <see cref="OnException"/> advice the woven target method calls in an exception handler. The
    /// advice decides through <see cref="MethodExecutionArgs.FlowBehavior"/> whether the exception is rethrown,
    /// replaced or swallowed.
    /// </summary>
    [Serializable]
    [Serializer( null )]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof(OnExceptionAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor,
        TargetMemberAttributes = MulticastAttributes.NonAbstract, AllowMultiple = true )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
                     AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface,
                     AllowMultiple = true )]
    public abstract class OnExceptionAspect : MethodLevelAspect, IOnExceptionAspect
    {
        public virtual void OnException( MethodExecutionArgs args )
        {
        }

        /// <summary>
        /// Gets the type of the exceptions the handler catches in <paramref name="targetMethod"/> (at build time);
        /// <c>null</c> catches <see cref="Exception"/>.
        /// </summary>
        public virtual Type GetExceptionType( MethodBase targetMethod )
        {
            return null;
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new OnExceptionAspectConfiguration();
        }

        protected override void SetAspectConfiguration( AspectConfiguration aspectConfiguration, object targetElement )
        {
            base.SetAspectConfiguration( aspectConfiguration, targetElement );

            if ( targetElement is MethodBase method )
                ( (OnExceptionAspectConfiguration) aspectConfiguration ).ExceptionType = TypeIdentity.FromType( this.GetExceptionType( method ) );
        }
    }
}
