using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Utilities;
using PostSharp.Serialization;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
    [ExplicitCrossPackageInternal]
    internal sealed class MethodReturningTaskPointcut : Pointcut
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MethodReturningTaskPointcut"/> class.
        /// </summary>
        public MethodReturningTaskPointcut()
        {
        }
    }
}
