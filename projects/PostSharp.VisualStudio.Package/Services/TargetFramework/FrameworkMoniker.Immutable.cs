using System;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.TargetFramework
{
    /// <summary>
    /// What the <see cref="ImmutableAttribute"/> aspect of the class introduces into it once woven (the weaver does not
    /// run on this build): the members of <see cref="IThreadAware"/>, implemented by the aspect's instance for this
    /// object.
    /// </summary>
    public sealed partial class FrameworkMoniker
    {
        // The monikers of the .NET Core 2.0 generation, which the caching library's compatibility set (034) names and
        // 095's list of monikers lacks.
        public static readonly FrameworkMoniker NetCoreApp20 = new FrameworkMoniker( ".NETCoreApp", new Version( 2, 0 ) );
        public static readonly FrameworkMoniker NetStandard20 = new FrameworkMoniker( ".NETStandard", new Version( 2, 0 ) );

        private ImmutableAttribute aspect;

        private ImmutableAttribute Aspect
        {
            get
            {
                if ( this.aspect == null )
                {
                    var instance = (ImmutableAttribute) new ImmutableAttribute().CreateInstance( new MethodExecutionArgs( this, Arguments.Empty ) );
                    instance.RuntimeInitializeInstance();
                    this.aspect = instance;
                }

                return this.aspect;
            }
        }

        IConcurrencyController IThreadAware.ConcurrencyController => ( (IThreadAware) this.Aspect ).ConcurrencyController;

        void IThreadAware.OnParentControllerChanged( IConcurrencyController parentController ) => ( (IThreadAware) this.Aspect ).OnParentControllerChanged( parentController );
    }
}
