/*
 * A service that builds a wrapping strategy from a transformation context, the wrapping options
 * and the advice set to inject.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    [InternalImplement]
    public interface IMethodBodyWrappingStrategyFactory : IService
    {
        IMethodBodyWrappingStrategy Create( MethodBodyTransformationContext context, MethodBodyWrappingOptions options, IMethodBodyWrappingAdvices advices );
    }
}
