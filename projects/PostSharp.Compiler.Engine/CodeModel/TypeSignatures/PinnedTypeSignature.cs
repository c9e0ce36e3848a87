/*
 * Represents a local variable type marked pinned by wrapping an element type. Almost every
 * question (value size, value-type status, sealedness, system type, reflection name) is passed
 * straight to that element. The pinned mark shows only in the binary signature, in IL text, in
 * equality and in naking. Translating or mapping the type builds a new wrapper only when the
 * element type actually changes.
 */
using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// A local variable type marked <c>pinned</c>.
    /// </summary>
    public sealed class PinnedTypeSignature : TypeSignature
    {
        public PinnedTypeSignature( ITypeSignature elementType ) : base( elementType )
        {
        }

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.Pinned;

        /// <summary>
        /// Returns this same instance when the element comes back as the same reference, so
        /// translating or mapping a signature with nothing to change allocates nothing.
        /// </summary>
        private ITypeSignature With( ITypeSignature elementType )
            => ReferenceEquals( elementType, this.ElementType ) ? this : new PinnedTypeSignature( elementType );

        public override ITypeSignature TranslateType( ModuleDeclaration targetModule ) => this.With( this.ElementType.TranslateType( targetModule ) );

        public override ITypeSignature MapGenericArguments( GenericMap genericMap ) => this.With( this.ElementType.MapGenericArguments( genericMap ) );

        /// <summary>
        /// The wrapper is stripped only when IgnorePinned is set; with the default options the
        /// pinned type stays as it is.
        /// </summary>
        internal override ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default )
            => ( options & TypeNakingOptions.IgnorePinned ) != 0 ? this.ElementType.GetNakedType( options ) : this;

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.ElementType.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );

        public override bool? IsValueTypeSafe() => this.ElementType.IsValueTypeSafe();

        public override bool IsSealed => this.ElementType.IsSealed;

        public override int? GetValueSize() => this.ElementType.GetValueSize();

        internal override bool Equals( ITypeSignature reference, BindingOptions options )
            => reference is PinnedTypeSignature other && TypeEquals( this.ElementType, other.ElementType, options );

        /// <summary>
        /// Combining the element's hash with the constant 0x45 gives the pinned form its own hash,
        /// which fits with Equals matching only another pinned type.
        /// </summary>
        public override int GetCanonicalHashCode() => CombineHashCodes( this.ElementType.GetCanonicalHashCode(), 0x45 );

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
            => this.ElementType.WriteReflectionName( stringBuilder, options, mapper );

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            // The Pinned element-type byte comes first, then the element type's own encoding, as
            // in a local variable signature.
            bufferWriter.WriteByte( (byte) CorElementType.Pinned );
            WriteType( this.ElementType, bufferWriter, moduleWriter );
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            this.InternalElementType.WriteILReference( writer, genericMap, options );
            // In IL notation the modifier follows the element type, for example int32& pinned.
            writer.WriteKeyword( "pinned" );
        }
    }
}
