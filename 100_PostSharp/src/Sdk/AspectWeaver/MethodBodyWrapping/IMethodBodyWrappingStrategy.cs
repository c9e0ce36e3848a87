/*
 * A single-step strategy that injects the wrapping advices into a method body.
 */
using PostSharp.Constraints;

namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    [InternalImplement]
    public interface IMethodBodyWrappingStrategy
    {
        void InjectAdvices();
    }
}
