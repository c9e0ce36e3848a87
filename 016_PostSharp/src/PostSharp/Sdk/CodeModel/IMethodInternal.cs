/*
 * Extends IMethod with writing a reference through an ILWriter, given a GenericMap and
 * WriteMethodReferenceOptions.
 */
using PostSharp.Sdk.Binary;

namespace PostSharp.Sdk.CodeModel
{
    internal interface IMethodInternal : IMethod
    {
        void WriteILReference(ILWriter writer, GenericMap genericMap, WriteMethodReferenceOptions options);
    }
}
