/*
 * Pairs an annotation's value with the metadata declaration it is applied to.
 */
using PostSharp.Constraints;

namespace PostSharp.Sdk.CodeModel
{
    [InternalImplement]
    public interface IAnnotationInstance
    {
        IAnnotationValue Value { get; }
        MetadataDeclaration TargetElement { get; }

    }
}
