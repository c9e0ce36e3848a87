/*
 * An internal method contract that writes its IL reference, given a generic map and writing
 * options.
 */
using PostSharp.Sdk.Binary;

namespace PostSharp.Sdk.CodeModel
{
    internal interface IMethodInternal : IMethod
    {
        void WriteILReference( ILWriter writer, GenericMap genericMap, WriteMethodReferenceOptions options );
    }
}
