/*
 * Handles values of type System.Type in custom attribute arguments: the serialized value is an
 * ITypeSignature or null, and the runtime value is a System.Type or null. Blobs carry the type as
 * a SerString holding its reflection name, which ReadValue resolves back through the module's
 * FindType. IL text wraps the reference in type(...), and emitted code loads it with ldtoken and
 * Type.GetTypeFromHandle. All instances compare equal and share one hash, so the module only
 * matters for resolving names and translating.
 */
using System;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.SerializationTypes
{
    /// <summary>
    /// Values of type <c>System.Type</c>; the value is an <see cref="ITypeSignature"/> of the module (or <c>null</c>),
    /// written as an assembly-qualified name.
    /// </summary>
    internal sealed class TypeSerializationType : SerializationType
    {
        public TypeSerializationType( ModuleDeclaration module ) : base( module )
        {
        }

        /// <summary>
        /// Gets the serialization type of <c>System.Type</c> values in a module.
        /// </summary>
        public static TypeSerializationType GetInstance( ModuleDeclaration module ) => new TypeSerializationType( module );

        /// <summary>
        /// Looked up again on each access through FindType with default binding, not stored.
        /// </summary>
        public override ITypeSignature TypeSignature => this.Module.FindType( typeof(Type), BindingOptions.Default );

        internal override CorElementType CorElementType => CorElementType.SystemType;

        internal override object ToRuntimeValue( object value, SerializedValueBindingOptions bindingOptions )
            => ((ITypeSignature) value)?.GetSystemType( null, null );

        /// <summary>
        /// FromRuntimeValue calls ValidateRuntimeValue first, so the cast only sees a System.Type
        /// here.
        /// </summary>
        internal override object FromRuntimeValueImpl( object value ) => value == null ? null : this.Module.FindType( (Type) value, BindingOptions.Default );

        public override SerializedValue GetDefaultSerializedValue() => new SerializedValue( this, null );

        public override void ValidateValue( object value )
        {
            // Null passes as a valid serialized value and stands for a null type argument.
            if ( value != null && !( value is ITypeSignature ) )
            {
                throw new ArgumentException( "A type signature was expected.", nameof(value) );
            }
        }

        public override void ValidateRuntimeValue( object value )
        {
            if ( value != null && !( value is Type ) )
            {
                throw new ArgumentException( "A System.Type was expected.", nameof(value) );
            }
        }

        internal override bool TryParseValue( string str, out object value )
        {
            // DontThrowException makes an unknown name return false instead of throwing.
            value = this.Module.FindType( str, BindingOptions.DontThrowException );
            return value != null;
        }

        /// <summary>
        /// TypeSignature is qualified with its namespace because this class's own TypeSignature
        /// property would otherwise hide the type.
        /// </summary>
        internal override bool AreValuesEqual( object value1, object value2 )
            => TypeSignatures.TypeSignature.TypeEquals( (ITypeSignature) value1, (ITypeSignature) value2, BindingOptions.Default );

        /// <summary>
        /// A null value hashes to 0.
        /// </summary>
        internal override int GetValueHashCode( object value ) => ((ITypeSignature) value)?.GetCanonicalHashCode() ?? 0;

        /// <summary>
        /// Returns false even though the value is a type, because WriteValue stores the type as a
        /// name string and not as a token.
        /// </summary>
        internal override bool ContainsMetadataTokenValue( object value ) => false;

        internal override object ReadValue( ref BufferReader buffer )
        {
            // A null name from ReadSerString stands for a null type and skips the lookup.
            string typeName = SerializationStrings.ReadSerString( ref buffer );
            return typeName == null ? null : this.Module.FindType( typeName, BindingOptions.Default );
        }

        /// <summary>
        /// The element type byte alone names this type; unlike an enumeration, no type name follows
        /// it.
        /// </summary>
        internal override void WriteType( BufferWriter writer, ReflectionNameOptions options ) => writer.WriteByte( (byte) CorElementType.SystemType );

        /// <summary>
        /// Writes the name in the form that ReadValue later passes to FindType; a null value writes
        /// a null SerString.
        /// </summary>
        internal override void WriteValue( object value, BufferWriter writer, MetadataDeclarationMapping mapping )
            => SerializationStrings.WriteSerString( writer, ((ITypeSignature) value)?.GetReflectionName( ReflectionNameOptions.SerializedValueOptions ) );

        internal override void WriteILType( ILWriter writer ) => writer.WriteKeyword( "type" );

        internal override void WriteILValue( object value, ILWriter writer, WriteSerializedValueMode mode )
        {
            // Inside an array the array writes the element type once, so elements omit the
            // wrapper: a null value alone prints type(nullref), while as an element it prints
            // nullref.
            if ( ( mode & WriteSerializedValueMode.ArrayElementValue ) == 0 )
            {
                this.WriteILType( writer );
                writer.WriteSymbol( '(' );
            }

            if ( value == null )
            {
                writer.WriteKeyword( "nullref" );
            }
            else
            {
                ((ITypeSignatureInternal) value).WriteILReference( writer, GenericMap.Empty, WriteTypeReferenceOptions.SerializedTypeReference );
            }

            if ( ( mode & WriteSerializedValueMode.ArrayElementValue ) == 0 )
            {
                writer.WriteSymbol( ')' );
            }
        }

        /// <summary>
        /// Emits <c>ldtoken T; call Type.GetTypeFromHandle</c>, or <c>ldnull</c>.
        /// </summary>
        internal override void EmitLoadValue( object value, BaseInstructionWriter writer )
        {
            if ( value == null )
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
                return;
            }

            // The value is translated into this module first, so that the ldtoken operand belongs
            // to the module being written.
            writer.EmitInstructionType( OpCodeNumber.Ldtoken, ((ITypeSignature) value).TranslateType( this.Module ) );
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.Module.Cache.TypeGetTypeFromHandle() );
        }

        public override SerializationType Translate( ModuleDeclaration module ) => module == this.Module ? this : new TypeSerializationType( module );

        /// <summary>
        /// A constant hash matches Equals, which treats every instance as equal regardless of
        /// module.
        /// </summary>
        public override int GetCanonicalHashCode() => (int) CorElementType.SystemType;

        internal override bool Equals( SerializationType other ) => other is TypeSerializationType;
    }
}
