/*
 * Extends IField with writing a reference through an ILWriter in a GenericMap context.
 */
using PostSharp.Sdk.Binary;

namespace PostSharp.Sdk.CodeModel
{
    internal interface IFieldInternal : IField
    {
        void WriteILReference( ILWriter writer, GenericMap genericMap );
    }
}
