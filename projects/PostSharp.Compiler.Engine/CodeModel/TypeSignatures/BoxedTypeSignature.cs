/*
 * Wraps a value type signature as its boxed form. Translation and generic mapping rebuild the
 * wrapper only when the element changes. Reflection type and reflection name come straight from
 * the element. Equality needs another boxed signature with an equal element. Assignment distance
 * compares boxed to boxed directly; any other target is delegated to the element with boxing
 * allowed. In a binary blob it writes only the Boxed marker byte, while IL text writes
 * boxed(element).
 */
using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// A value type in its boxed form (a reference to an object holding the value).
    /// </summary>
    public sealed class BoxedTypeSignature : TypeSignature
    {
        public BoxedTypeSignature( ITypeSignature elementType ) : base( elementType )
        {
        }

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.Boxed;

        private ITypeSignature With( ITypeSignature elementType )
            => ReferenceEquals( elementType, this.ElementType ) ? this : new BoxedTypeSignature( elementType );

        public override ITypeSignature TranslateType( ModuleDeclaration targetModule ) => this.With( this.ElementType.TranslateType( targetModule ) );

        public override ITypeSignature MapGenericArguments( GenericMap genericMap ) => this.With( this.ElementType.MapGenericArguments( genericMap ) );

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.ElementType.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );

        /// <summary>
        /// A boxed value is an object reference, never a value type.
        /// </summary>
        public override bool? IsValueTypeSafe() => false;

        internal override bool Equals( ITypeSignature reference, BindingOptions options )
            => reference is BoxedTypeSignature other && TypeEquals( this.ElementType, other.ElementType, options );

        public override int GetCanonicalHashCode() => CombineHashCodes( this.ElementType.GetCanonicalHashCode(), 0x51 );

        /// <summary>
        /// A boxed value goes wherever its value type goes with boxing (its interfaces, <c>System.ValueType</c>,
        /// <c>System.Object</c>).
        /// </summary>
        internal override int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                     GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            if ( baseType is BoxedTypeSignature other )
            {
                derivedGenericMap = genericMap;
                // Boxed to boxed matches only with equal element types, giving 0 or -1, whatever
                // options the caller passed.
                return TypeEquals( this.ElementType, other.ElementType, BindingOptions.Default ) ? 0 : -1;
            }

            // NoAutoBoxing is cleared because the value is already boxed. An option passed down
            // from an array's element check therefore does not block the element's boxing
            // conversions.
            return this.InternalElementType.GetAssignmentDistance( baseType, genericMap, options & ~IsAssignableToOptions.NoAutoBoxing,
                                                                   genericConstraintCollector, out derivedGenericMap );
        }

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
            => this.ElementType.WriteReflectionName( stringBuilder, options, mapper );

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            // Custom attribute blobs name a boxed value by its element type (II.23.3).
            bufferWriter.WriteByte( (byte) CorElementType.Boxed );
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            // In IL text the element is wrapped as boxed(element).
            writer.WriteKeyword( "boxed" );
            writer.WriteSymbol( '(' );
            this.InternalElementType.WriteILReference( writer, genericMap, options );
            writer.WriteSymbol( ')' );
        }
    }
}
