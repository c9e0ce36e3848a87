/*
 * Lets a type specification act as a type signature by passing each operation to the signature it
 * wraps.
 */
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A type specification stands for its signature: it is written, compared and assigned as the signature.
    /// </summary>
    partial class TypeSpecDeclaration : ITypeSignatureInternal
    {
        /// <summary>
        /// The cast requires every Signature assigned to a specification to implement
        /// ITypeSignatureInternal.
        /// </summary>
        private ITypeSignatureInternal InternalSignature => (ITypeSignatureInternal) this.Signature;

        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
            => this.InternalSignature.WriteILReference( writer, genericMap, options );

        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter ) => this.InternalSignature.Write( bufferWriter, moduleWriter );

        /// <summary>
        /// The value-type flag lands on the wrapped signature, so a later query through either
        /// object sees it.
        /// </summary>
        void ITypeSignatureInternal.SetIsValueType( bool isValueType ) => this.InternalSignature.SetIsValueType( isValueType );

        /// <summary>
        /// An identical object matches at once; otherwise the wrapped signature is compared with
        /// reference through TypeEquals, which unwraps a specification on the other side too, so
        /// two specifications with equal signatures are equal.
        /// </summary>
        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options )
            => ReferenceEquals( this, reference ) || TypeSignature.TypeEquals( this.Signature, reference, options );

        /// <summary>
        /// The specification adds no step of its own, so its distance is exactly that of its
        /// signature.
        /// </summary>
        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
            => this.InternalSignature.GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector, out derivedGenericMap );
    }
}
