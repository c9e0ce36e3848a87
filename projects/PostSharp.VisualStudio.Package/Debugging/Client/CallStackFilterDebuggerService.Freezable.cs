using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Debugging.Client
{
    internal partial class CallStackFilterDebuggerService
    {
        /// <summary>
        /// What the <see cref="FreezableAttribute"/> aspect of the frame data introduces into it once woven (the weaver
        /// does not run on this build): <see cref="IFreezable"/>, implemented by the aspect's instance for this object,
        /// which the filter calls to freeze the shared default data.
        /// </summary>
        private partial class StackFrameFilterData : IFreezable
        {
            private FreezableAttribute aspect;

            private FreezableAttribute Aspect
            {
                get
                {
                    if ( this.aspect == null )
                    {
                        var instance = (FreezableAttribute) new FreezableAttribute().CreateInstance( new MethodExecutionArgs( this, Arguments.Empty ) );
                        instance.RuntimeInitializeInstance();
                        this.aspect = instance;
                    }

                    return this.aspect;
                }
            }

            public void Freeze() => ( (IFreezable) this.Aspect ).Freeze();

            IConcurrencyController IThreadAware.ConcurrencyController => ( (IThreadAware) this.Aspect ).ConcurrencyController;

            void IThreadAware.OnParentControllerChanged( IConcurrencyController parentController ) => ( (IThreadAware) this.Aspect ).OnParentControllerChanged( parentController );
        }
    }
}
