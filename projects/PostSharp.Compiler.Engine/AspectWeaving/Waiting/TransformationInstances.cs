using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// A transformation that rewrites the body of a method (in the block the context gives).
    /// </summary>
    public interface IMethodBodyTransformationInstance : ITransformationInstance
    {
        void Implement( MethodBodyTransformationContext context );

        MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic );
    }
}
