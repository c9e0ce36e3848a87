/*
 * Extends the wrapping advice set with resume and yield advices, each with a presence flag and a
 * method that implements it.
 */
namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    public interface IStateMachineWrappingAdvices : IMethodBodyWrappingAdvices
    {
        bool HasOnResumeAdvice { get; }

        bool HasOnYieldAdvice { get; }

        void ImplementOnResumeAdvice( MethodBodyWrappingAdviseContext adviseContext );

        void ImplementOnYieldAdvice( MethodBodyWrappingAdviseContext adviseContext );
    }
}
