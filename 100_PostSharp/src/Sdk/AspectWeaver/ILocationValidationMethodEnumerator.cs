/*
 * Enumerates validation methods as pairs of a method reference and its integer priority.
 */
namespace PostSharp.Sdk.AspectWeaver
{
    internal interface ILocationValidationMethodEnumerator
    {
        System.Collections.Generic.IEnumerable<(PostSharp.Sdk.CodeModel.GenericMethodReference Method, int Priority)> GetValidateMethods();
    }
}
