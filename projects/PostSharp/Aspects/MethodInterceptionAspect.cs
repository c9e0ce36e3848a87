using System;
using System.Diagnostics;
using System.Threading.Tasks;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Serialization;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect whose <see cref="OnInvoke"/> advice runs instead of the target method; the advice calls
    /// <see cref="MethodInterceptionArgs.Proceed"/> to run the original body. Async methods go through
    /// <see cref="OnInvokeAsync"/>.
    /// </summary>
    [Serializable]
    [Serializer( null )]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof(MethodInterceptionAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Method, AllowMultiple = true )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
                     AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface, AllowMultiple = true )]
    public abstract class MethodInterceptionAspect : MethodLevelAspect, IAsyncMethodInterceptionAspect
    {
        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        public virtual void OnInvoke( MethodInterceptionArgs args )
        {
            args.Proceed();
        }

        /// <summary>
        /// Advice of async target methods: runs instead of the method; the task it returns stands for the call. The
        /// base implementation calls the original body and waits for it.
        /// </summary>
        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        public virtual Task OnInvokeAsync( MethodInterceptionArgs args )
        {
            return args.ProceedAsync();
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new MethodInterceptionAspectConfiguration();
        }
    }
}
