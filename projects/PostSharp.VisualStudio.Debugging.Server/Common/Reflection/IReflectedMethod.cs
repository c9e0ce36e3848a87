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

        string Name { get; }

        /// <summary>
        /// The method's name after its declaring type's full name.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// The method of the source code that the weaver moved into this one (<c>[DebuggerSourceMethod]</c>), or <c>null</c>.
        /// </summary>
        IReflectedMethod SourceMethod { get; }

        /// <summary>
        /// Whether the method is an aspect's (<c>[DebuggerAspectMethod]</c>), or the state machine of such an async method.
        /// </summary>
        bool IsAspectMethod { get; }

        /// <summary>
        /// Whether the weaver generated the method or its type (<c>[DebuggerAspectGeneratedCode]</c>).
        /// </summary>
        bool IsAspectGeneratedCode { get; }

        bool IsAsyncMoveNextMethod { get; }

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
        IReadOnlyList<IReflectedMethod> BindingMethods { get; }

        bool IsAsyncKickOffMethod { get; }

        IReflectedMethod AsyncKickOffMethod { get; }

        IReflectedMethod AsyncMoveNextMethod { get; }
    }
}
