/*
 * Represents a type wrapped in one required or optional custom modifier, held as a TypeSignature
 * whose element type is the modified type. Create first asks WellKnownCustomModifiers for a
 * specialised instance and otherwise builds this base class. With reuses the current instance when
 * nothing changes, so translating or mapping an unaffected signature allocates nothing. Queries
 * such as system type, value-typeness, size, sealedness and reflection name pass straight through
 * to the element type. Equality, hashing, assignment, binary writing and IL writing all take the
 * modifier into account.
 */
using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// A type with a custom modifier (<c>modreq</c> or <c>modopt</c>). The modifiers the engine knows
    /// (<c>IsVolatile</c>, <c>InAttribute</c>, <c>UnmanagedType</c>) get their own subclasses through <see cref="Create"/>.
    /// </summary>
    public class CustomModifierTypeSignature : TypeSignature
    {
        internal CustomModifierTypeSignature( CustomModifier customModifier, ITypeSignature elementType ) : base( elementType )
        {
            // A modifier without a type is rejected up front, because equality, hashing and both
            // writers dereference CustomModifier.Type.
            if ( customModifier.Type == null )
            {
                throw new ArgumentNullException( nameof(customModifier) );
            }

            this.CustomModifier = customModifier;
        }

        /// <summary>
        /// Creates the signature of <paramref name="elementType"/> modified by <paramref name="customModifier"/>.
        /// </summary>
        public static CustomModifierTypeSignature Create( CustomModifier customModifier, ITypeSignature elementType )
        {
            // Known modifiers get their specialised subclass, so callers never build those as
            // plain instances.
            if ( WellKnownCustomModifiers.TryGetTypeSignature( customModifier, elementType, out CustomModifierTypeSignature typeSignature ) )
            {
                return typeSignature;
            }

            return new CustomModifierTypeSignature( customModifier, elementType );
        }

        public CustomModifier CustomModifier { get; }

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.CustomModifier;

        private ITypeSignature With( CustomModifier customModifier, ITypeSignature elementType )
        {
            // The element is compared by reference and the modifier with ==. If both are
            // unchanged, the same object is returned: mapping a signature whose element has no
            // generic parameters gives back this instance.
            if ( ReferenceEquals( elementType, this.ElementType ) && customModifier == this.CustomModifier )
            {
                return this;
            }

            return Create( customModifier, elementType );
        }

        /// <summary>
        /// Translation moves both the modifier type and the element into the target module. Generic
        /// mapping below leaves the modifier as it is.
        /// </summary>
        public override ITypeSignature TranslateType( ModuleDeclaration targetModule )
            => this.With( this.CustomModifier.Translate( targetModule ), this.ElementType.TranslateType( targetModule ) );

        public override ITypeSignature MapGenericArguments( GenericMap genericMap )
            => this.With( this.CustomModifier, this.ElementType.MapGenericArguments( genericMap ) );

        /// <summary>
        /// With IgnoreCustomModifiers the recursion strips this and any nested modifiers. Without
        /// it the modifier is kept.
        /// </summary>
        internal override ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default )
            => ( options & TypeNakingOptions.IgnoreCustomModifiers ) != 0 ? this.ElementType.GetNakedType( options ) : this;

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.ElementType.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );

        public override bool? IsValueTypeSafe() => this.ElementType.IsValueTypeSafe();

        public override bool IsSealed => this.ElementType.IsSealed;

        public override int? GetValueSize() => this.ElementType.GetValueSize();

        internal override void SetIsValueType( bool isValueType ) => this.InternalElementType.SetIsValueType( isValueType );

        internal override bool Equals( ITypeSignature reference, BindingOptions options )
        {
            if ( !( reference is CustomModifierTypeSignature other ) )
            {
                return false;
            }

            // Equality checks Required, but the hash does not include it. A modreq and a modopt of
            // the same type therefore share a hash and are told apart only here.
            return other.CustomModifier.Required == this.CustomModifier.Required &&
                   TypeEquals( this.CustomModifier.Type, other.CustomModifier.Type, options ) &&
                   TypeEquals( this.ElementType, other.ElementType, options );
        }

        public override int GetCanonicalHashCode()
            => CombineHashCodes( this.ElementType.GetCanonicalHashCode(), this.CustomModifier.Type.GetCanonicalHashCode() );

        internal override int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                     GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            // An identical modified type is at distance 0, with the incoming map passed through
            // unchanged.
            if ( baseType is CustomModifierTypeSignature other && this.Equals( other, BindingOptions.Default ) )
            {
                derivedGenericMap = genericMap;
                return 0;
            }

            // Otherwise the modifiers are stripped from the base type and the element's own
            // distance is used. For example, a modified int checked against int compares int with
            // int.
            return this.InternalElementType.GetAssignmentDistance( baseType.GetNakedType( TypeNakingOptions.IgnoreCustomModifiers ), genericMap,
                                                                   options, genericConstraintCollector, out derivedGenericMap );
        }

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
            => this.ElementType.WriteReflectionName( stringBuilder, options, mapper );

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            // The binary layout is the modifier code byte, then the modifier type, then the
            // element signature. The cast requires the modifier type to be an IType.
            bufferWriter.WriteByte( (byte) ( this.CustomModifier.Required ? CorElementType.CustomModifierRequired : CorElementType.CustomModifierOptional ) );
            moduleWriter.WriteTypeDeclarationSignature( (IType) this.CustomModifier.Type, bufferWriter, false );
            WriteType( this.ElementType, bufferWriter, moduleWriter );
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            // IL syntax puts the modifier after the type it modifies, as in int32 modreq(T).
            this.InternalElementType.WriteILReference( writer, genericMap, options );
            writer.WriteKeyword( this.CustomModifier.Required ? "modreq" : "modopt" );
            writer.WriteSymbol( '(' );
            ((ITypeSignatureInternal) this.CustomModifier.Type).WriteILReference( writer, genericMap, WriteTypeReferenceOptions.None );
            writer.WriteSymbol( ')' );
        }
    }
}
