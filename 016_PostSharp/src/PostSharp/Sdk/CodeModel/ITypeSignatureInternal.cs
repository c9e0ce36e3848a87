/*
 * Extends ITypeSignature with operations used inside the SDK. These include writing an IL
 * reference with a GenericMap and options, testing assignability in a generic context, and
 * comparing under BindingOptions. Signatures can also be written in binary through a BufferWriter
 * for a ModuleWriter and can record a learned TypeClassifications value. Signatures are also
 * visitable and equatable.
 */
using System;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    internal interface ITypeSignatureInternal : ITypeSignature, IVisitable<ITypeSignature>, IEquatable<ITypeSignature>
    {
        void WriteILReference(ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options);

        bool IsAssignableTo(ITypeSignature signature, GenericMap genericMap, IsAssignableToOptions options);

        bool Equals(ITypeSignature reference, PostSharp.Sdk.CodeModel.BindingOptions options);

        void Write(BufferWriter bufferWriter, ModuleWriter moduleWriter);

        void SetLearnedTypeClassification(TypeClassifications classification);
    }
}
