/*
 * Handles enumeration values in custom attribute data by wrapping an IntrinsicSerializationType
 * for the underlying primitive, which the constructor builds. Reading, writing, validating and
 * emitting values are all passed to that inner object, so a stored value is the bare primitive and
 * not an Enum instance. The enumeration itself matters only where type identity counts: the Enum
 * marker and reflection name written by WriteType, the enum keyword in IL, conversion to a runtime
 * enum in ToRuntimeValue, name lookup in TryParseValue, and equality and hashing.
 */
using System;
using System.Globalization;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.SerializationTypes
{
    /// <summary>
    /// Values of an enumeration; the value is a primitive of the underlying type.
    /// </summary>
    internal sealed class EnumerationSerializationType : SerializationType
    {
        private readonly INamedType type;
        /// <summary>
        /// Inner handler for the underlying primitive; every value-level operation below is passed
        /// to it.
        /// </summary>
        private readonly IntrinsicSerializationType underlyingType;

        public EnumerationSerializationType( INamedType type, IntrinsicTypeSignature underlyingType ) : base( type.Module )
        {
            this.type = type;
            this.underlyingType = new IntrinsicSerializationType( underlyingType );
        }

        public override ITypeSignature TypeSignature => this.type;

        /// <summary>
        /// Reports the primitive's element type, while WriteType still writes the Enum marker
        /// followed by the enumeration's name.
        /// </summary>
        internal override CorElementType CorElementType => this.underlyingType.CorElementType;

        internal override object ToRuntimeValue( object value, SerializedValueBindingOptions bindingOptions )
        {
            // If the enumeration can't be loaded as a System.Type, or loads as something that is
            // not an enum, the primitive is returned unchanged instead of an enum value.
            Type runtimeType = this.type.GetSystemType( null, null, BindingOptions.DontThrowException );
            return runtimeType != null && runtimeType.IsEnum ? Enum.ToObject( runtimeType, value ) : value;
        }

        internal override object FromRuntimeValueImpl( object value ) => this.underlyingType.FromRuntimeValueImpl( value );

        /// <summary>
        /// Takes the primitive's default, such as 0 for an Int32 underlying type, and tags it with
        /// this enumeration type instead of the primitive one.
        /// </summary>
        public override SerializedValue GetDefaultSerializedValue()
            => new SerializedValue( this, this.underlyingType.GetDefaultSerializedValue().Value );

        public override void ValidateValue( object value ) => this.underlyingType.ValidateValue( value );

        public override void ValidateRuntimeValue( object value )
        {
            // Enum instances are accepted without a check; any other value must meet the
            // primitive's rule, which is IConvertible.
            if ( !( value is Enum ) )
            {
                this.underlyingType.ValidateRuntimeValue( value );
            }
        }

        /// <summary>
        /// Parses a number or the names of enumeration members (separated by <c>|</c> or <c>,</c>).
        /// </summary>
        internal override bool TryParseValue( string str, out object value )
        {
            // A plain number is tried first, so "3" with an Int32 underlying type gives 3 and no
            // names are looked up.
            if ( this.underlyingType.TryParseValue( str, out value ) )
            {
                return true;
            }

            // Names can only be resolved against a loaded type definition; if there is none,
            // parsing fails.
            TypeDefDeclaration typeDefinition = this.type.GetTypeDefinition( BindingOptions.DontThrowException );
            if ( typeDefinition == null )
            {
                return false;
            }

            ulong bits = 0;
            // With A = 1 and B = 4, "A | B" or "A,B" OR together to 5. Every trimmed part must
            // name a field that has a literal value, or the whole parse fails with a null value.
            foreach ( string part in str.Split( '|', ',' ) )
            {
                string name = part.Trim();
                FieldDefDeclaration field = typeDefinition.Fields.GetByName( name );
                if ( field?.LiteralValue == null )
                {
                    value = null;
                    return false;
                }

                // The literal is widened to a signed 64-bit value and then reinterpreted, so a
                // negative member sets all its high bits in the accumulator.
                bits |= unchecked( (ulong) Convert.ToInt64( field.LiteralValue.Value, CultureInfo.InvariantCulture ) );
            }

            // The accumulated bits are converted back to the underlying primitive, for example 5L
            // becomes int 5, so the result passes the inner ValidateValue, which needs the exact
            // type.
            value = Convert.ChangeType( unchecked( (long) bits ), IntrinsicTypeSignature.GetSystemType( ((IntrinsicTypeSignature) this.underlyingType.TypeSignature).IntrinsicType ),
                                        CultureInfo.InvariantCulture );
            return true;
        }

        internal override bool AreValuesEqual( object value1, object value2 ) => Equals( value1, value2 );

        internal override int GetValueHashCode( object value ) => value?.GetHashCode() ?? 0;

        internal override bool ContainsMetadataTokenValue( object value ) => false;

        internal override object ReadValue( ref BufferReader buffer ) => this.underlyingType.ReadValue( ref buffer );

        internal override void WriteType( BufferWriter writer, ReflectionNameOptions options )
        {
            // ECMA-335 FieldOrPropType form for an enum: the Enum marker byte, then the
            // enumeration's reflection name as a SerString.
            writer.WriteByte( (byte) CorElementType.Enum );
            SerializationStrings.WriteSerString( writer, this.type.GetReflectionName( options ) );
        }

        internal override void WriteValue( object value, BufferWriter writer, MetadataDeclarationMapping mapping )
            => this.underlyingType.WriteValue( value, writer, mapping );

        internal override void WriteILType( ILWriter writer )
        {
            writer.WriteKeyword( "enum" );
            ((ITypeSignatureInternal) this.type).WriteILReference( writer, GenericMap.Empty, WriteTypeReferenceOptions.WriteTypeKind );
        }

        internal override void WriteILValue( object value, ILWriter writer, WriteSerializedValueMode mode )
            => this.underlyingType.WriteILValue( value, writer, mode );

        /// <summary>
        /// Uses the same primitive load as a plain number, since an enum constant loads onto the
        /// stack as its underlying value.
        /// </summary>
        internal override void EmitLoadValue( object value, BaseInstructionWriter writer ) => IntrinsicSerializationType.EmitLoadPrimitive( value, writer );

        /// <summary>
        /// When moving to another module, both the enumeration and the underlying intrinsic
        /// signature are re-resolved in the target module.
        /// </summary>
        public override SerializationType Translate( ModuleDeclaration module )
            => module == this.Module
                ? this
                : new EnumerationSerializationType( (INamedType) this.type.TranslateType( module ),
                                                   IntrinsicTypeSignature.GetInstance( ((IntrinsicTypeSignature) this.underlyingType.TypeSignature).IntrinsicType, module ) );

        public override int GetCanonicalHashCode() => this.type.GetCanonicalHashCode();

        /// <summary>
        /// Only the enumeration types are compared; the underlying types are not.
        /// </summary>
        internal override bool Equals( SerializationType other )
            => other is EnumerationSerializationType enumeration && TypeSignatures.TypeSignature.TypeEquals( this.type, enumeration.type, BindingOptions.Default );
    }
}
