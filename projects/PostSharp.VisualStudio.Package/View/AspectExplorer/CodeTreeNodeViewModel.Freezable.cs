using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    /// <summary>
    /// What the <see cref="FreezableAttribute"/> aspect of the class introduces into it once woven (the weaver does not
    /// run on this build): <see cref="IFreezable"/>, implemented by the aspect's instance for this object, and the
    /// <c>Freeze</c> that the tree builder calls on the root of a finished tree.
    /// </summary>
    internal sealed partial class CodeTreeNodeViewModel : IFreezable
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
