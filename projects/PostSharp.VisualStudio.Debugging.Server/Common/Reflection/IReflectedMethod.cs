using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.Clr;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// A method of the debuggee, read from its module's metadata and symbols, with what the weaver recorded of it.
    /// </summary>
    internal interface IReflectedMethod
    {
        DkmClrMethodId Id { get; }

        IReflectedModule DeclaringModule { get; }

        /// <summary>
        /// The method's sequence points; the weaver marks its own code with special line numbers (0xFEEFxx).
        /// </summary>
        SequencePointSet SequencePoints { get; }

        /// <summary>
        /// The behaviour the aspect method declares for stepping over it.
        /// </summary>
        DebuggerStepOverAspectBehavior StepOverAspectBehavior { get; }

        /// <summary>
        /// The source method whose body the woven method calls, or <c>null</c>.
        /// </summary>
        IReflectedMethod TargetMethod { get; }

        /// <summary>
        /// The binding methods through which the aspect calls the target, or <c>null</c>.
        /// </summary>
        IEnumerable<IReflectedMethod> BindingMethods { get; }

        bool IsAsyncKickOffMethod { get; }

        IReflectedMethod AsyncKickOffMethod { get; }

        IReflectedMethod AsyncMoveNextMethod { get; }
    }
}
