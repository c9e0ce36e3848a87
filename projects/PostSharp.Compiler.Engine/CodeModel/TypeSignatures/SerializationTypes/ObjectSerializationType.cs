/*
 * Handles System.Object slots in custom attribute data, where each value is a SerializedValue that
 * carries its own serialization type, or null. Writing emits the Boxed marker as the slot's type,
 * then, for each value, the inner type followed by the inner value. Reading reverses this through
 * ReadType. A null is written as a null string, and a null read from any intrinsic type collapses
 * back to null. Most value operations unwrap the SerializedValue and pass its value to the inner
 * type; only EmitLoadValue adds something of its own, a box instruction for value types.
 */
using System;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.SerializationTypes
{
    /// <summary>
    /// Values of type <c>System.Object</c>: each value carries its own type, so the value is a <see cref="SerializedValue"/>
    /// (or <c>null</c>), written as a boxed value (its type, then its value).
    /// </summary>
    internal sealed class ObjectSerializationType : SerializationType
    {
        public ObjectSerializationType( ModuleDeclaration module ) : base( module )
        {
        }

        /// <summary>
        /// Reported as the Object intrinsic signature of this instance's module.
        /// </summary>
        public override ITypeSignature TypeSignature => IntrinsicTypeSignature.GetInstance( IntrinsicType.Object, this.Module );

        internal override CorElementType CorElementType => CorElementType.Boxed;

        internal override object ToRuntimeValue( object value, SerializedValueBindingOptions bindingOptions )
            => ((SerializedValue) value)?.GetRuntimeValue( bindingOptions );

        internal override object FromRuntimeValueImpl( object value )
        {
            if ( value == null )
            {
                return null;
            }

            // A System.Type instance is mapped to the Type declaration itself, because its own
            // GetType() is a runtime-internal subclass of Type.
            ITypeSignature type = value is Type
                ? this.Module.FindType( typeof(Type), BindingOptions.Default )
                : this.Module.FindType( value.GetType(), BindingOptions.Default );

            // The runtime value's own type decides how it is converted, so int 5 is handled by the
            // Int32 serialization type.
            return GetSerializationType( type ).FromRuntimeValue( value );
        }

        public override SerializedValue GetDefaultSerializedValue() => new SerializedValue( this, null );

        public override void ValidateValue( object value )
        {
            // Raw primitives are rejected: even an int must arrive wrapped in a SerializedValue.
            if ( value != null && !( value is SerializedValue ) )
            {
                throw new ArgumentException( "A boxed value must be a SerializedValue.", nameof(value) );
            }
        }

        /// <summary>
        /// Every runtime value is accepted, since FromRuntimeValueImpl finds a serialization type
        /// for whatever it is given.
        /// </summary>
        public override void ValidateRuntimeValue( object value )
        {
        }

        internal override bool TryParseValue( string str, out object value )
        {
            // Text gives no type: it is taken as a string.
            value = new SerializedValue( GetSerializationType( IntrinsicTypeSignature.GetInstance( IntrinsicType.String, this.Module ) ), str );
            return true;
        }

        internal override bool AreValuesEqual( object value1, object value2 )
            => value1 == null || value2 == null ? value1 == value2 : ((SerializedValue) value1).IsEquivalentTo( (SerializedValue) value2 );

        internal override int GetValueHashCode( object value ) => ((SerializedValue) value)?.GetCanonicalHashCode() ?? 0;

        internal override bool ContainsMetadataTokenValue( object value )
            => value is SerializedValue boxed && boxed.Type.ContainsMetadataTokenValue( boxed.Value );

        /// <summary>
        /// Reads the type of the value (FieldOrPropType), then the value; a null reference is a null string.
        /// </summary>
        internal override object ReadValue( ref BufferReader buffer )
        {
            // ReadType consumes the type marker (and any type name), leaving the buffer at the
            // inner value.
            SerializationType type = ReadType( this.Module, ref buffer );
            object value = type.ReadValue( ref buffer );

            // A null string read here is the encoding WriteValue uses for a null object, so it
            // becomes null. A boxed null string SerializedValue therefore reads back as plain
            // null.
            if ( value == null && type is IntrinsicSerializationType )
            {
                return null;
            }

            return new SerializedValue( type, value );
        }

        internal override void WriteType( BufferWriter writer, ReflectionNameOptions options ) => writer.WriteByte( (byte) CorElementType.Boxed );

        internal override void WriteValue( object value, BufferWriter writer, MetadataDeclarationMapping mapping )
        {
            if ( value == null )
            {
                // A null object is written as a null string.
                writer.WriteByte( (byte) CorElementType.String );
                writer.WriteByte( 0xFF );
                return;
            }

            SerializedValue boxed = (SerializedValue) value;
            // The inner type is written before the inner value so that ReadValue can select the
            // reader.
            boxed.Type.WriteType( writer, ReflectionNameOptions.SerializedValueOptions );
            boxed.Type.WriteValue( boxed.Value, writer, mapping );
        }

        internal override void WriteILType( ILWriter writer ) => writer.WriteKeyword( "object" );

        internal override void WriteILValue( object value, ILWriter writer, WriteSerializedValueMode mode )
        {
            if ( value == null )
            {
                writer.WriteKeyword( "nullref" );
                return;
            }

            SerializedValue boxed = (SerializedValue) value;
            if ( ( mode & WriteSerializedValueMode.ArrayElementValue ) == 0 )
            {
                writer.WriteKeyword( "object" );
                writer.WriteSymbol( '(' );
            }

            // The inner value is always written in attribute-parameter mode, so it keeps its own
            // type wrapper inside object(...).
            boxed.Type.WriteILValue( boxed.Value, writer, WriteSerializedValueMode.AttributeParameterValue );

            if ( ( mode & WriteSerializedValueMode.ArrayElementValue ) == 0 )
            {
                writer.WriteSymbol( ')' );
            }
        }

        /// <summary>
        /// Loads the inner value and boxes it if it is a value type.
        /// </summary>
        internal override void EmitLoadValue( object value, BaseInstructionWriter writer )
        {
            if ( value == null )
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
                return;
            }

            SerializedValue boxed = (SerializedValue) value;
            // The inner value is loaded first; the box instruction, if any, then wraps what is on
            // the stack.
            boxed.Type.EmitLoadValue( boxed.Value, writer );

            // The inner type is translated into this module before it is used as the box operand.
            ITypeSignature type = boxed.Type.TypeSignature.TranslateType( this.Module );
            // A null inner value (ldnull) is never boxed. If the value-type check does not return
            // true, including when it returns null, no box is emitted.
            if ( boxed.Value != null && type.IsValueTypeSafe() == true )
            {
                writer.EmitInstructionType( OpCodeNumber.Box, type );
            }
        }

        public override SerializationType Translate( ModuleDeclaration module ) => module == this.Module ? this : new ObjectSerializationType( module );

        /// <summary>
        /// Every instance hashes the same, which agrees with Equals treating all
        /// ObjectSerializationType instances as equal whatever their module.
        /// </summary>
        public override int GetCanonicalHashCode() => (int) CorElementType.Boxed;

        internal override bool Equals( SerializationType other ) => other is ObjectSerializationType;
    }
}
