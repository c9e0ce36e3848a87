using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
    /// <summary>
    /// What the <see cref="FreezableAttribute"/> aspect of the class introduces into it once woven (the weaver does not
    /// run on this build): <see cref="IFreezable"/> and <see cref="IThreadAware"/>, implemented by the aspect's
    /// instance for this object, which <see cref="Parse"/> freezes through <see cref="Post.Cast{TSource,TTarget}"/>.
    /// </summary>
    public sealed partial class SetupCommandLineArguments : IFreezable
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

        void IFreezable.Freeze() => ( (IFreezable) this.Aspect ).Freeze();

        IConcurrencyController IThreadAware.ConcurrencyController => ( (IThreadAware) this.Aspect ).ConcurrencyController;

        void IThreadAware.OnParentControllerChanged( IConcurrencyController parentController ) => ( (IThreadAware) this.Aspect ).OnParentControllerChanged( parentController );
    }
}
