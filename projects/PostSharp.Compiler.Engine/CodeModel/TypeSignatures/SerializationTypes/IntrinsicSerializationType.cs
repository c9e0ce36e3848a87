/*
 * Handles primitive and string values in custom attribute data, where a value is the boxed
 * primitive itself, or null for a string. Each switch on the intrinsic kind keeps the byte format
 * in step: ReadValue and WriteValue handle the same kinds in the same order and throw on any other
 * kind. Conversion in, strict and loose validation, text parsing, IL text and instruction emission
 * all go through the System.Type that maps to the intrinsic kind. EmitLoadPrimitive is static so
 * that EnumerationSerializationType can emit its values the same way.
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
    /// Values of a primitive type or of <c>string</c>; the value is the primitive itself (<c>int</c>, <c>bool</c>, <c>string</c> …).
    /// </summary>
    internal sealed class IntrinsicSerializationType : SerializationType
    {
        private readonly IntrinsicTypeSignature type;

        public IntrinsicSerializationType( IntrinsicTypeSignature type ) : base( type.Module )
        {
            this.type = type;
        }

        public IntrinsicType IntrinsicType => this.type.IntrinsicType;

        public override ITypeSignature TypeSignature => this.type;

        /// <summary>
        /// The single byte that WriteType writes, derived from the intrinsic kind.
        /// </summary>
        internal override CorElementType CorElementType => IntrinsicTypeSignature.MapIntrinsicTypeToCorElementType( this.type.IntrinsicType );

        private Type RuntimeType => IntrinsicTypeSignature.GetSystemType( this.type.IntrinsicType );

        internal override object ToRuntimeValue( object value, SerializedValueBindingOptions bindingOptions ) => value;

        internal override object FromRuntimeValueImpl( object value )
        {
            // Null and values that already have the exact runtime type are returned as they are.
            if ( value == null || value.GetType() == this.RuntimeType )
            {
                return value;
            }

            // An enumeration or another primitive converts to this type.
            if ( value is Enum )
            {
                // An enum is first reduced to its underlying primitive, for example a value 2 over
                // Int32 becomes int 2, because Convert.ChangeType works on IConvertible
                // primitives.
                value = Convert.ChangeType( value, Enum.GetUnderlyingType( value.GetType() ), CultureInfo.InvariantCulture );
            }

            // Widens or narrows with checked conversion: int 2 becomes 2L for Int64, but 300 into
            // Byte throws OverflowException.
            return Convert.ChangeType( value, this.RuntimeType, CultureInfo.InvariantCulture );
        }

        public override SerializedValue GetDefaultSerializedValue()
            => new SerializedValue( this, this.type.IntrinsicType == IntrinsicType.String ? null : Activator.CreateInstance( this.RuntimeType ) );

        public override void ValidateValue( object value )
        {
            // Strict rule: the value's type must be exactly the runtime type, so int 5 is rejected
            // for Int64. Null is allowed only for String. WriteValue depends on this because it
            // unboxes with exact casts.
            if ( value == null ? this.type.IntrinsicType != IntrinsicType.String : value.GetType() != this.RuntimeType )
            {
                throw new ArgumentException( $"A value of type {this.RuntimeType} was expected, not '{value ?? "null"}'.", nameof(value) );
            }
        }

        public override void ValidateRuntimeValue( object value )
        {
            // Loose rule for runtime values: anything IConvertible passes, since
            // FromRuntimeValueImpl will convert it. Null is still allowed only for String.
            if ( value == null ? this.type.IntrinsicType != IntrinsicType.String : !( value is IConvertible ) )
            {
                throw new ArgumentException( $"A value convertible to {this.RuntimeType} was expected, not '{value ?? "null"}'.", nameof(value) );
            }
        }

        internal override bool TryParseValue( string str, out object value )
        {
            // Text is already a string, so it is kept as it is, with no trimming or unquoting.
            if ( this.type.IntrinsicType == IntrinsicType.String )
            {
                value = str;
                return true;
            }

            try
            {
                // Parsing is culture-invariant, so "1.5" gives 1.5 for Double whatever the current
                // culture.
                value = Convert.ChangeType( str, this.RuntimeType, CultureInfo.InvariantCulture );
                return true;
            }
            catch ( Exception e ) when ( e is FormatException || e is OverflowException || e is InvalidCastException )
            {
                value = null;
                return false;
            }
        }

        internal override bool AreValuesEqual( object value1, object value2 ) => Equals( value1, value2 );

        internal override int GetValueHashCode( object value ) => value?.GetHashCode() ?? 0;

        internal override bool ContainsMetadataTokenValue( object value ) => false;

        internal override object ReadValue( ref BufferReader buffer )
        {
            switch ( this.type.IntrinsicType )
            {
                // Booleans take one byte and any nonzero byte reads as true.
                case IntrinsicType.Boolean: return buffer.ReadByte() != 0;
                case IntrinsicType.Char: return buffer.ReadChar();
                case IntrinsicType.SByte: return buffer.ReadSByte();
                case IntrinsicType.Byte: return buffer.ReadByte();
                case IntrinsicType.Int16: return buffer.ReadInt16();
                case IntrinsicType.UInt16: return buffer.ReadUInt16();
                case IntrinsicType.Int32: return buffer.ReadInt32();
                case IntrinsicType.UInt32: return buffer.ReadUInt32();
                case IntrinsicType.Int64: return buffer.ReadInt64();
                case IntrinsicType.UInt64: return buffer.ReadUInt64();
                case IntrinsicType.Single: return buffer.ReadSingle();
                case IntrinsicType.Double: return buffer.ReadDouble();
                case IntrinsicType.String: return SerializationStrings.ReadSerString( ref buffer );
                // Object and the other intrinsic kinds not listed have no fixed-size form here.
                default: throw new InvalidOperationException();
            }
        }

        internal override void WriteType( BufferWriter writer, ReflectionNameOptions options ) => writer.WriteByte( (byte) this.CorElementType );

        internal override void WriteValue( object value, BufferWriter writer, MetadataDeclarationMapping mapping )
        {
            switch ( this.type.IntrinsicType )
            {
                // Each cast must match the boxed type exactly, or unboxing throws
                // InvalidCastException.
                case IntrinsicType.Boolean: writer.WriteByte( (bool) value ? (byte) 1 : (byte) 0 ); break;
                case IntrinsicType.Char: writer.WriteChar( (char) value ); break;
                case IntrinsicType.SByte: writer.WriteSByte( (sbyte) value ); break;
                case IntrinsicType.Byte: writer.WriteByte( (byte) value ); break;
                case IntrinsicType.Int16: writer.WriteInt16( (short) value ); break;
                case IntrinsicType.UInt16: writer.WriteUInt16( (ushort) value ); break;
                case IntrinsicType.Int32: writer.WriteInt32( (int) value ); break;
                case IntrinsicType.UInt32: writer.WriteUInt32( (uint) value ); break;
                case IntrinsicType.Int64: writer.WriteInt64( (long) value ); break;
                case IntrinsicType.UInt64: writer.WriteUInt64( (ulong) value ); break;
                case IntrinsicType.Single: writer.WriteSingle( (float) value ); break;
                case IntrinsicType.Double: writer.WriteDouble( (double) value ); break;
                case IntrinsicType.String: SerializationStrings.WriteSerString( writer, (string) value ); break;
                default: throw new InvalidOperationException();
            }
        }

        internal override void WriteILType( ILWriter writer ) => ((ITypeSignatureInternal) this.type).WriteILReference( writer, GenericMap.Empty, WriteTypeReferenceOptions.None );

        internal override void WriteILValue( object value, ILWriter writer, WriteSerializedValueMode mode )
        {
            // Outside array-element mode the value is wrapped as the type's IL reference followed
            // by the value in parentheses. Array elements get the bare value.
            if ( ( mode & WriteSerializedValueMode.ArrayElementValue ) == 0 )
            {
                this.WriteILType( writer );
                writer.WriteSymbol( '(' );
            }

            switch ( value )
            {
                case null:
                    writer.WriteKeyword( "nullref" );
                    break;
                case string s:
                    writer.WriteRaw( SerializationStrings.QuoteIL( s ) );
                    break;
                case bool b:
                    writer.WriteKeyword( b ? "true" : "false" );
                    break;
                case char c:
                    // A char is written as its numeric code, so 'A' is written as 65.
                    writer.WriteInteger( c, IntegerFormat.Decimal );
                    break;
                case float f:
                    // The "R" format gives a round-trippable text for floating-point values.
                    writer.WriteRaw( f.ToString( "R", CultureInfo.InvariantCulture ) );
                    break;
                case double d:
                    writer.WriteRaw( d.ToString( "R", CultureInfo.InvariantCulture ) );
                    break;
                case ulong u:
                    // ulong is handled on its own because values above long.MaxValue would
                    // overflow the Int64 conversion in the default case.
                    writer.WriteRaw( u.ToString( CultureInfo.InvariantCulture ) );
                    break;
                default:
                    // The remaining integer kinds all fit in a long, so they go through one
                    // decimal path.
                    writer.WriteInteger( Convert.ToInt64( value, CultureInfo.InvariantCulture ), IntegerFormat.Decimal );
                    break;
            }

            if ( ( mode & WriteSerializedValueMode.ArrayElementValue ) == 0 )
            {
                writer.WriteSymbol( ')' );
            }
        }

        internal override void EmitLoadValue( object value, BaseInstructionWriter writer ) => EmitLoadPrimitive( value, writer );

        /// <summary>
        /// Emits the load of a primitive value or string (<c>ldc.*</c>, <c>ldstr</c>, <c>ldnull</c>).
        /// </summary>
        internal static void EmitLoadPrimitive( object value, BaseInstructionWriter writer )
        {
            switch ( value )
            {
                case null:
                    writer.EmitInstruction( OpCodeNumber.Ldnull );
                    break;
                case string s:
                    writer.EmitInstructionString( OpCodeNumber.Ldstr, s );
                    break;
                case bool b:
                    // Booleans load as the 32-bit integers 1 and 0.
                    writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, b ? 1 : 0 );
                    break;
                case long l:
                    writer.EmitInstructionInt64( OpCodeNumber.Ldc_I8, l );
                    break;
                case ulong u:
                    // The bit pattern is kept rather than the numeric value: ulong.MaxValue loads
                    // as -1.
                    writer.EmitInstructionInt64( OpCodeNumber.Ldc_I8, unchecked( (long) u ) );
                    break;
                case float f:
                    writer.EmitInstructionSingle( OpCodeNumber.Ldc_R4, f );
                    break;
                case double d:
                    writer.EmitInstructionDouble( OpCodeNumber.Ldc_R8, d );
                    break;
                case uint ui:
                    // Same reinterpretation for uint: 4294967295 loads as -1.
                    writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, unchecked( (int) ui ) );
                    break;
                default:
                    // Smaller integers and char fit in 32 bits, and Convert.ToInt32 widens them;
                    // 'A' loads as 65.
                    writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, Convert.ToInt32( value, CultureInfo.InvariantCulture ) );
                    break;
            }
        }

        public override SerializationType Translate( ModuleDeclaration module )
            => module == this.Module ? this : new IntrinsicSerializationType( IntrinsicTypeSignature.GetInstance( this.type.IntrinsicType, module ) );

        /// <summary>
        /// The intrinsic kind's number is the hash, which agrees with Equals because Equals
        /// compares only the kind and ignores the module.
        /// </summary>
        public override int GetCanonicalHashCode() => (int) this.type.IntrinsicType;

        internal override bool Equals( SerializationType other )
            => other is IntrinsicSerializationType intrinsic && intrinsic.type.IntrinsicType == this.type.IntrinsicType;
    }
}
