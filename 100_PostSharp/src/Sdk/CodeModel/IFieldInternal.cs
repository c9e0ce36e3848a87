/*
 * An internal field contract that can write its IL reference, given a generic map.
 */
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    internal interface IFieldInternal : IField, IMember, INamed
    {
        void WriteILReference( ILWriter writer, GenericMap genericMap );
    }
}
