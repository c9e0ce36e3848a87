using System;
using System.Diagnostics;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Serialization;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect whose advices the woven target method calls when it starts (<see cref="OnEntry"/>), ends
    /// (<see cref="OnExit"/>), returns (<see cref="OnSuccess"/>) or throws (<see cref="OnException"/>), and, in async
    /// and iterator methods, when it awaits or yields (<see cref="OnYield"/>) and resumes (<see cref="OnResume"/>).
    /// </summary>
    [Serializable]
    [Serializer( null )]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof(OnMethodBoundaryAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor,
        TargetMemberAttributes = MulticastAttributes.NonAbstract, AllowMultiple = true )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
                     AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface,
                     AllowMultiple = true )]
    public abstract class OnMethodBoundaryAspect : MethodLevelAspect, IOnStateMachineBoundaryAspect
    {
        public virtual void OnEntry( MethodExecutionArgs args )
        {
        }

        public virtual void OnExit( MethodExecutionArgs args )
        {
        }

        public virtual void OnSuccess( MethodExecutionArgs args )
        {
        }

        public virtual void OnException( MethodExecutionArgs args )
        {
        }

        public virtual void OnResume( MethodExecutionArgs args )
        {
        }

        public virtual void OnYield( MethodExecutionArgs args )
        {
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new OnMethodBoundaryAspectConfiguration();
        }
    }
}
