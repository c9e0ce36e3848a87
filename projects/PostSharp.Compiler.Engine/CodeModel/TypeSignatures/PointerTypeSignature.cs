/*
 * Represents a pointer over an element type, with IsManaged choosing between the by-reference form
 * and the unmanaged form. That choice carries into every output: the system Type, the reflection
 * name, the binary signature and the IL text. For assignment, a pointer goes only to a pointer of
 * the same kind whose pointed type is exactly equal. An unmanaged pointer can also go to native
 * int or unsigned native int, at distance 1. Naking removes only a managed pointer, and only when
 * the options ask for it.
 */
using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// A managed pointer (<c>T&amp;</c>, by reference) or an unmanaged pointer (<c>T*</c>).
    /// </summary>
    public sealed class PointerTypeSignature : TypeSignature
    {
        public PointerTypeSignature( ITypeSignature elementType, bool isManaged ) : base( elementType )
        {
            this.IsManaged = isManaged;
        }

        /// <summary>
        /// Gets whether the pointer is managed (<c>T&amp;</c>) rather than unmanaged (<c>T*</c>).
        /// </summary>
        public bool IsManaged { get; }

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.Pointer;

        /// <summary>
        /// Keeps IsManaged and returns this same instance when the element is unchanged, so a
        /// translation with nothing to change allocates nothing.
        /// </summary>
        private ITypeSignature With( ITypeSignature elementType )
            => ReferenceEquals( elementType, this.ElementType ) ? this : new PointerTypeSignature( elementType, this.IsManaged );

        public override ITypeSignature TranslateType( ModuleDeclaration targetModule ) => this.With( this.ElementType.TranslateType( targetModule ) );

        public override ITypeSignature MapGenericArguments( GenericMap genericMap ) => this.With( this.ElementType.MapGenericArguments( genericMap ) );

        internal override ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default )
        {
            // Only a managed pointer is stripped, and only under IgnoreManagedPointers; an
            // unmanaged pointer stays a pointer whatever the options.
            if ( this.IsManaged && ( options & TypeNakingOptions.IgnoreManagedPointers ) != 0 )
            {
                return this.ElementType.GetNakedType( options );
            }

            return this;
        }

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            Type elementType = this.ElementType.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
            // If the element cannot be resolved to a Type, null is passed back instead of building
            // a pointer type.
            if ( elementType == null )
            {
                return null;
            }

            return this.IsManaged ? elementType.MakeByRefType() : elementType.MakePointerType();
        }

        /// <summary>
        /// Both kinds report true, whatever the element type is.
        /// </summary>
        public override bool? IsValueTypeSafe() => true;

        public override TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default ) => null;

        public override int? GetValueSize() => null;

        internal override bool Equals( ITypeSignature reference, BindingOptions options )
        {
            if ( reference is PointerTypeSignature other )
            {
                return other.IsManaged == this.IsManaged && TypeEquals( this.ElementType, other.ElementType, options );
            }

            // A type specification is compared through the signature it wraps, so a TypeSpec that
            // holds T* can equal a PointerTypeSignature over T.
            return reference is TypeSpecDeclaration typeSpec && this.Equals( typeSpec.Signature, options );
        }

        /// <summary>
        /// The two constants keep a managed and an unmanaged pointer over the same element from
        /// mixing in the same value.
        /// </summary>
        public override int GetCanonicalHashCode() => CombineHashCodes( this.ElementType.GetCanonicalHashCode(), this.IsManaged ? 0x10 : 0x0f );

        internal override int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                     GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;

            // A base that is not a pointer, or is a pointer of the other kind, can only match
            // through the native int rule.
            if ( !( baseType is PointerTypeSignature basePointer ) || basePointer.IsManaged != this.IsManaged )
            {
                // An unmanaged pointer goes to native int.
                if ( !this.IsManaged && baseType is IntrinsicTypeSignature intrinsic &&
                     ( intrinsic.IntrinsicType == IntrinsicType.IntPtr || intrinsic.IntrinsicType == IntrinsicType.UIntPtr ) &&
                     ( options & IsAssignableToOptions.RequiresEquality ) == 0 )
                {
                    // For example, int32* to native int gives 1. With RequiresEquality set, or for
                    // a managed int32&, the result is -1.
                    return 1;
                }

                return -1;
            }

            // Pointed types must be equal.
            ITypeSignatureInternal elementType = (ITypeSignatureInternal) this.ElementType.GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance );
            // Both element types are naked with ForAssignmentDistance and compared under
            // RequiresEquality. Any nonzero result, including a positive distance to a base type,
            // becomes -1, so a pointer never converts to a pointer over a base of its element.
            return elementType.GetAssignmentDistance( basePointer.ElementType.GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance ),
                                                      genericMap, options | IsAssignableToOptions.RequiresEquality, genericConstraintCollector,
                                                      out derivedGenericMap ) == 0
                ? 0
                : -1;
        }

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            // The ContextMask bits are cleared before the element's name is written, so those
            // options are not passed down to it.
            this.ElementType.WriteReflectionName( stringBuilder, options & ~ReflectionNameOptions.ContextMask, mapper );

            if ( !this.IsManaged )
            {
                stringBuilder.Append( '*' );
            }
            else if ( ( options & ReflectionNameOptions.XmlDoc ) != 0 )
            {
                // In XML documentation ids a by-reference type ends in '@', for example
                // System.Int32@. Otherwise it ends in '&'.
                stringBuilder.Append( '@' );
            }
            else
            {
                stringBuilder.Append( '&' );
            }
        }

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            // A ByRef or Pointer byte, chosen by IsManaged, is written before the element type's
            // encoding.
            bufferWriter.WriteByte( (byte) ( this.IsManaged ? CorElementType.ByRef : CorElementType.Pointer ) );
            WriteType( this.ElementType, bufferWriter, moduleWriter );
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            this.InternalElementType.WriteILReference( writer, genericMap, options );
            // Gives the IL forms int32& or int32*.
            writer.WriteSymbol( this.IsManaged ? '&' : '*' );
        }
    }
}
