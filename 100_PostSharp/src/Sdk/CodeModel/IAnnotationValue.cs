/*
 * Describes an annotation as its constructor plus its constructor and named arguments, and can
 * produce an equivalent value for another module.
 */
using PostSharp.Constraints;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    [InternalImplement]
    public interface IAnnotationValue
    {
        IMethod Constructor { get; }
        MemberValuePairCollection NamedArguments { get; }
        MemberValuePairCollection ConstructorArguments { get; }
        IAnnotationValue Translate( ModuleDeclaration module );

    }
}
