/*
 * Handles vector-typed values for custom attribute and constant serialization. A serialized value
 * is an object[] that holds each element in the element serialization type's own form, or null.
 * Each operation walks that array and hands every element to ElementType. The class converts to
 * and from runtime arrays, parses comma-separated text, and compares and hashes element by
 * element. It also reads and writes the count-prefixed binary form, writes IL assembler text, and
 * emits IL that rebuilds the array at run time.
 */
using System;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.SerializationTypes
{
    /// <summary>
    /// Values of a vector (<c>T[]</c>); the value is an <c>object[]</c> of element values, or <c>null</c>.
    /// </summary>
    internal sealed class ArraySerializationType : SerializationType
    {
        public ArraySerializationType( SerializationType elementType ) : base( elementType.Module )
        {
            this.ElementType = elementType;
        }

        public SerializationType ElementType { get; }

        /// <summary>
        /// A new ArrayTypeSignature is built from the element's signature on each access.
        /// </summary>
        public override ITypeSignature TypeSignature => new ArrayTypeSignature( this.ElementType.TypeSignature );

        internal override CorElementType CorElementType => CorElementType.SzArray;

        internal override object ToRuntimeValue( object value, SerializedValueBindingOptions bindingOptions )
        {
            if ( value == null )
            {
                return null;
            }

            object[] values = (object[]) value;
            // If the element signature cannot be resolved (DontThrowException), the runtime
            // element type falls back to object, so the result is then an object[] holding the
            // converted elements.
            Type elementType = this.ElementType.TypeSignature.GetSystemType( null, null, BindingOptions.DontThrowException ) ?? typeof(object);
            Array array = Array.CreateInstance( elementType, values.Length );
            for ( int i = 0; i < values.Length; i++ )
            {
                // Each element is converted by the element type, so nested vectors become nested
                // runtime arrays.
                array.SetValue( this.ElementType.ToRuntimeValue( values[i], bindingOptions ), i );
            }

            return array;
        }

        internal override object FromRuntimeValueImpl( object value )
        {
            if ( value == null )
            {
                return null;
            }

            Array array = (Array) value;
            object[] values = new object[array.Length];
            for ( int i = 0; i < values.Length; i++ )
            {
                object element = array.GetValue( i );
                // Each element is checked before it is converted, so an element of the wrong kind
                // throws from the element type's validation instead of being stored.
                this.ElementType.ValidateRuntimeValue( element );
                values[i] = this.ElementType.FromRuntimeValueImpl( element );
            }

            return values;
        }

        /// <summary>
        /// The default is a null array, not an empty one.
        /// </summary>
        public override SerializedValue GetDefaultSerializedValue() => new SerializedValue( this, null );

        public override void ValidateValue( object value )
        {
            if ( value == null )
            {
                return;
            }

            // The serialized form must be an object[], whereas ValidateRuntimeValue accepts any
            // Array.
            if ( !( value is object[] values ) )
            {
                throw new ArgumentException( "An object[] of element values was expected.", nameof(value) );
            }

            foreach ( object element in values )
            {
                this.ElementType.ValidateValue( element );
            }
        }

        public override void ValidateRuntimeValue( object value )
        {
            if ( value != null && !( value is Array ) )
            {
                throw new ArgumentException( "An array was expected.", nameof(value) );
            }
        }

        internal override bool TryParseValue( string str, out object value )
        {
            // An empty string gives an empty array rather than one empty element. Otherwise each
            // comma-separated part is trimmed and parsed, so "1, 2,3" with int32 elements gives
            // three values. One part that fails makes the whole parse fail, with value set to
            // null.
            string[] parts = str.Length == 0 ? new string[0] : str.Split( ',' );
            object[] values = new object[parts.Length];
            for ( int i = 0; i < parts.Length; i++ )
            {
                if ( !this.ElementType.TryParseValue( parts[i].Trim(), out values[i] ) )
                {
                    value = null;
                    return false;
                }
            }

            value = values;
            return true;
        }

        internal override bool AreValuesEqual( object value1, object value2 )
        {
            if ( value1 == null || value2 == null )
            {
                // Two nulls are equal; a null and a non-null array never are.
                return value1 == value2;
            }

            object[] values1 = (object[]) value1;
            object[] values2 = (object[]) value2;
            if ( values1.Length != values2.Length )
            {
                return false;
            }

            for ( int i = 0; i < values1.Length; i++ )
            {
                if ( !this.ElementType.AreValuesEqual( values1[i], values2[i] ) )
                {
                    return false;
                }
            }

            return true;
        }

        internal override int GetValueHashCode( object value )
        {
            if ( value == null )
            {
                return 0;
            }

            // The hash starts at 0x1d and folds in each element's hash in order; a null array
            // hashes to 0.
            int hashCode = 0x1d;
            foreach ( object element in (object[]) value )
            {
                hashCode = TypeSignatures.TypeSignature.CombineHashCodes( hashCode, this.ElementType.GetValueHashCode( element ) );
            }

            return hashCode;
        }

        internal override bool ContainsMetadataTokenValue( object value )
        {
            // Stops at the first element that holds a metadata token value; null and empty arrays
            // give false.
            if ( value != null )
            {
                foreach ( object element in (object[]) value )
                {
                    if ( this.ElementType.ContainsMetadataTokenValue( element ) )
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads a count (<c>-1</c> for <c>null</c>) and the elements.
        /// </summary>
        internal override object ReadValue( ref BufferReader buffer )
        {
            // A count of -1 marks a null array and 0 an empty one; this matches what WriteValue
            // writes.
            int count = buffer.ReadInt32();
            if ( count == -1 )
            {
                return null;
            }

            object[] values = new object[count];
            for ( int i = 0; i < count; i++ )
            {
                values[i] = this.ElementType.ReadValue( ref buffer );
            }

            return values;
        }

        internal override void WriteType( BufferWriter writer, ReflectionNameOptions options )
        {
            // The SzArray byte comes before the element type, so string[] is written as SZARRAY
            // followed by the string type.
            writer.WriteByte( (byte) CorElementType.SzArray );
            this.ElementType.WriteType( writer, options );
        }

        internal override void WriteValue( object value, BufferWriter writer, MetadataDeclarationMapping mapping )
        {
            if ( value == null )
            {
                // Null is written as the count -1, which ReadValue turns back into null.
                writer.WriteInt32( -1 );
                return;
            }

            object[] values = (object[]) value;
            writer.WriteInt32( values.Length );
            foreach ( object element in values )
            {
                this.ElementType.WriteValue( element, writer, mapping );
            }
        }

        internal override void WriteILType( ILWriter writer )
        {
            this.ElementType.WriteILType( writer );
            writer.WriteSymbol( '[' );
            writer.WriteSymbol( ']' );
        }

        internal override void WriteILValue( object value, ILWriter writer, WriteSerializedValueMode mode )
        {
            if ( value == null )
            {
                // A null array is written in IL as nullref.
                writer.WriteKeyword( "nullref" );
                return;
            }

            // Writes the element type, then the count in brackets, then the element values inside
            // parentheses, separated by spaces.
            object[] values = (object[]) value;
            this.ElementType.WriteILType( writer );
            writer.WriteSymbol( '[' );
            writer.WriteInteger( values.Length, IntegerFormat.Decimal );
            writer.WriteSymbol( ']' );
            writer.WriteSymbol( '(' );
            for ( int i = 0; i < values.Length; i++ )
            {
                if ( i > 0 )
                {
                    writer.WriteRaw( " " );
                }

                // ArrayElementValue mode lets the element type pick the form it uses for values
                // inside an array.
                this.ElementType.WriteILValue( values[i], writer, WriteSerializedValueMode.ArrayElementValue );
            }

            writer.WriteSymbol( ')' );
        }

        /// <summary>
        /// Emits <c>newarr</c> and, for each element, <c>dup; ldc.i4 index; (load element); stelem</c>.
        /// </summary>
        internal override void EmitLoadValue( object value, BaseInstructionWriter writer )
        {
            if ( value == null )
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
                return;
            }

            object[] values = (object[]) value;
            ITypeSignature elementType = this.ElementType.TypeSignature;

            // On the stack, ldc.i4 count and newarr leave the array. Each pass then does dup,
            // pushes the index and the value, and stelem uses up three items. After the loop
            // exactly one array reference is left.
            writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, values.Length );
            writer.EmitInstructionType( OpCodeNumber.Newarr, elementType );

            for ( int i = 0; i < values.Length; i++ )
            {
                writer.EmitInstruction( OpCodeNumber.Dup );
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, i );
                this.ElementType.EmitLoadValue( values[i], writer );

                // A value-type element needs the typed stelem; any other element is stored with
                // stelem.ref.
                if ( elementType.IsValueTypeSafe() == true )
                {
                    writer.EmitInstructionType( OpCodeNumber.Stelem, elementType );
                }
                else
                {
                    writer.EmitInstruction( OpCodeNumber.Stelem_Ref );
                }
            }
        }

        /// <summary>
        /// Returns this same instance when it already belongs to the target module; otherwise it
        /// rebuilds around the translated element.
        /// </summary>
        public override SerializationType Translate( ModuleDeclaration module )
            => module == this.Module ? this : new ArraySerializationType( this.ElementType.Translate( module ) );

        public override int GetCanonicalHashCode() => TypeSignatures.TypeSignature.CombineHashCodes( 0x1d, this.ElementType.GetCanonicalHashCode() );

        /// <summary>
        /// Equality depends only on the element serialization types.
        /// </summary>
        internal override bool Equals( SerializationType other )
            => other is ArraySerializationType array && array.ElementType.Equals( this.ElementType );
    }
}
