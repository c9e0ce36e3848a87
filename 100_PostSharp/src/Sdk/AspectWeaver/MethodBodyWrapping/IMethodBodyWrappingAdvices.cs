/*
 * Exposes which wrapping advices apply to a method body, as boolean flags and exception type
 * arrays, and provides one Implement method per advice kind. Each Implement method takes a
 * wrapping advise context.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    public interface IMethodBodyWrappingAdvices
    {
        /// <summary>
        /// These are the exception types for the catch advice, kept apart from the exception filter
        /// advice types below.
        /// </summary>
        ITypeSignature[] ExceptionAdviceTypes { get; }

        ITypeSignature[] ExceptionFilterAdviceTypes { get; }

        bool HasOnExitAdvice { get; }

        bool HasOnSuccessAdvice { get; }

        bool HasOnEntryAdvice { get; }

        void ImplementOnExceptionAdvice( MethodBodyWrappingAdviseContext adviseContext );

        void ImplementOnExceptionFilterAdvice( MethodBodyWrappingAdviseContext adviceContext );

        void ImplementOnExitAdvice( MethodBodyWrappingAdviseContext adviseContext );

        void ImplementOnSuccessAdvice( MethodBodyWrappingAdviseContext adviseContext );

        void ImplementOnEntryAdvice( MethodBodyWrappingAdviseContext adviseContext );
    }
}
