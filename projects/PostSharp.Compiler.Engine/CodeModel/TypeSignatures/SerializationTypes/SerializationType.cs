using System;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Type of a value that metadata stores serialized: custom attribute arguments (ECMA-335 II.23.3) and constants
    /// (II.22.9). Each kind of type knows how to read, write, compare, load (IL) and convert its values; a
    /// <see cref="SerializedValue"/> pairs a value with its type.
    /// </summary>
    public abstract class SerializationType
    {
        internal SerializationType( ModuleDeclaration module )
        {
            this.Module = module;
        }

        public ModuleDeclaration Module { get; }

        /// <summary>
        /// Gets the type of the values.
        /// </summary>
        public abstract ITypeSignature TypeSignature { get; }

        /// <summary>
        /// Gets the element type that names the type in a blob (for an enumeration, the one of its underlying type).
        /// </summary>
        internal abstract CorElementType CorElementType { get; }

        #region Values

        internal abstract object ToRuntimeValue( object value, SerializedValueBindingOptions bindingOptions );

        internal abstract object FromRuntimeValueImpl( object value );

        /// <summary>
        /// Gets the serialized form of a runtime value (an <c>int</c>, a <c>System.Type</c>, an array …).
        /// </summary>
        public SerializedValue FromRuntimeValue( object value )
        {
            this.ValidateRuntimeValue( value );
            return new SerializedValue( this, this.FromRuntimeValueImpl( value ) );
        }

        public abstract SerializedValue GetDefaultSerializedValue();

        /// <summary>
        /// Throws <see cref="ArgumentException"/> if <paramref name="value"/> is no serialized value of this type.
        /// </summary>
        public abstract void ValidateValue( object value );

        /// <summary>
        /// Throws <see cref="ArgumentException"/> if <paramref name="value"/> is no runtime value of this type.
        /// </summary>
        public abstract void ValidateRuntimeValue( object value );

        internal abstract bool TryParseValue( string str, out object value );

        internal abstract bool AreValuesEqual( object value1, object value2 );

        internal abstract int GetValueHashCode( object value );

        /// <summary>
        /// Gets whether the value holds a metadata token (whose serialization depends on the module being written).
        /// </summary>
        internal virtual bool ContainsMetadataTokenValue( object value ) => false;

        #endregion

        #region Reading and writing

        /// <summary>
        /// Reads a value of this type from a custom attribute blob.
        /// </summary>
        internal abstract object ReadValue( ref BufferReader buffer );

        /// <summary>
        /// Writes the type as a custom attribute blob names it (FieldOrPropType).
        /// </summary>
        internal abstract void WriteType( BufferWriter writer, ReflectionNameOptions options );

        /// <summary>
        /// Writes a value as a custom attribute blob holds it.
        /// </summary>
        internal abstract void WriteValue( object value, BufferWriter writer, MetadataDeclarationMapping mapping );

        internal abstract void WriteILValue( object value, ILWriter writer, WriteSerializedValueMode mode );

        internal abstract void WriteILType( ILWriter writer );

        /// <summary>
        /// Emits the instructions that load a value on the stack.
        /// </summary>
        internal abstract void EmitLoadValue( object value, BaseInstructionWriter writer );

        #endregion

        #region Identity

        public abstract SerializationType Translate( ModuleDeclaration module );

        public abstract int GetCanonicalHashCode();

        internal abstract bool Equals( SerializationType other );

        public sealed override bool Equals( object obj ) => obj is SerializationType other && this.Equals( other );

        public sealed override int GetHashCode() => this.GetCanonicalHashCode();

        public override string ToString() => this.TypeSignature.ToString();

        #endregion

        #region Factories

        /// <summary>
        /// Gets the serialization type of values of <paramref name="type"/>: an intrinsic, an enumeration, <c>System.Type</c>,
        /// <c>System.Object</c> (boxed values) or a vector of those. Throws <see cref="ArgumentException"/> for any other type.
        /// </summary>
        public static SerializationType GetSerializationType( ITypeSignature type )
        {
            if ( type == null )
            {
                throw new ArgumentNullException( nameof(type) );
            }

            ModuleDeclaration module = type.Module;
            ITypeSignature nakedType = type.GetNakedType( TypeNakingOptions.IgnoreModifiers );

            switch ( nakedType )
            {
                case IntrinsicTypeSignature intrinsic:
                    return GetIntrinsicType( intrinsic );

                case ArrayTypeSignature array when array.IsSzArray:
                    return new ArraySerializationType( GetSerializationType( array.ElementType ) );

                case INamedType namedType:
                {
                    string name = namedType.GetReflectionName();
                    if ( name == "System.Type" )
                    {
                        return new TypeSerializationType( module );
                    }

                    if ( IntrinsicTypeSignature.TryConvertTypeNameToIntrinsicType( name, out IntrinsicType intrinsicType ) )
                    {
                        return GetIntrinsicType( IntrinsicTypeSignature.GetInstance( intrinsicType, module ) );
                    }

                    IntrinsicTypeSignature underlyingType = GetEnumUnderlyingType( namedType );
                    if ( underlyingType != null )
                    {
                        return new EnumerationSerializationType( namedType, underlyingType );
                    }

                    break;
                }
            }

            throw new ArgumentException( $"The type '{type}' cannot be serialized in metadata.", nameof(type) );
        }

        /// <summary>
        /// Gets the type of a constant (the default value of a field or parameter) of <paramref name="type"/>: intrinsics,
        /// enumerations (by their underlying type) and, for reference types, the null reference.
        /// </summary>
        public static SerializationType GetConstantType( ITypeSignature type )
        {
            ITypeSignature nakedType = type.GetNakedType( TypeNakingOptions.IgnoreModifiers );

            if ( nakedType is IntrinsicTypeSignature intrinsic && intrinsic.IntrinsicType != IntrinsicType.Object )
            {
                return GetIntrinsicType( intrinsic );
            }

            if ( nakedType is INamedType namedType )
            {
                IntrinsicTypeSignature underlyingType = GetEnumUnderlyingType( namedType );
                if ( underlyingType != null )
                {
                    return GetIntrinsicType( underlyingType );
                }
            }

            if ( nakedType.IsValueTypeSafe() != true )
            {
                return NullReferenceSerializationType.GetInstance( type.Module );
            }

            throw new ArgumentException( $"The type '{type}' cannot have a constant value.", nameof(type) );
        }

        private static SerializationType GetIntrinsicType( IntrinsicTypeSignature intrinsic )
        {
            switch ( intrinsic.IntrinsicType )
            {
                case IntrinsicType.Object:
                    return new ObjectSerializationType( intrinsic.Module );

                case IntrinsicType.Boolean:
                case IntrinsicType.Char:
                case IntrinsicType.SByte:
                case IntrinsicType.Byte:
                case IntrinsicType.Int16:
                case IntrinsicType.UInt16:
                case IntrinsicType.Int32:
                case IntrinsicType.UInt32:
                case IntrinsicType.Int64:
                case IntrinsicType.UInt64:
                case IntrinsicType.Single:
                case IntrinsicType.Double:
                case IntrinsicType.String:
                    return new IntrinsicSerializationType( intrinsic );

                default:
                    throw new ArgumentException( $"The type '{intrinsic}' cannot be serialized in metadata." );
            }
        }

        /// <summary>
        /// Gets the underlying type of an enumeration (a type whose base type is <c>System.Enum</c>), or <c>null</c>.
        /// </summary>
        internal static IntrinsicTypeSignature GetEnumUnderlyingType( INamedType type )
        {
            TypeDefDeclaration typeDefinition = type.GetTypeDefinition();
            if ( typeDefinition?.BaseType == null || typeDefinition.BaseType.GetReflectionName() != "System.Enum" )
            {
                return null;
            }

            IntrinsicTypeSignature underlyingType = EnumHelper.GetUnderlyingType( typeDefinition, true );
            return (IntrinsicTypeSignature) underlyingType.TranslateType( type.Module );
        }

        /// <summary>
        /// Reads a type as a custom attribute blob names it (FieldOrPropType: an element type, <c>0x50</c> for
        /// <c>System.Type</c>, <c>0x51</c> for a boxed value, <c>0x55</c> and a type name for an enumeration, <c>0x1d</c>
        /// and an element type for a vector).
        /// </summary>
        internal static SerializationType ReadType( ModuleDeclaration module, ref BufferReader buffer )
        {
            CorElementType elementType = (CorElementType) buffer.ReadByte();

            switch ( elementType )
            {
                case CorElementType.SystemType:
                    return new TypeSerializationType( module );

                case CorElementType.Boxed:
                case CorElementType.Object:
                    return new ObjectSerializationType( module );

                case CorElementType.SzArray:
                    return new ArraySerializationType( ReadType( module, ref buffer ) );

                case CorElementType.Enum:
                {
                    string typeName = SerializationStrings.ReadSerString( ref buffer );
                    ITypeSignature type = module.FindType( typeName, BindingOptions.Default );
                    if ( !( type is INamedType namedType ) || GetEnumUnderlyingType( namedType ) is not IntrinsicTypeSignature underlyingType )
                    {
                        throw new BadImageFormatException( $"The type '{typeName}' named in a custom attribute is no enumeration." );
                    }

                    return new EnumerationSerializationType( namedType, underlyingType );
                }

                default:
                    return GetIntrinsicType( IntrinsicTypeSignature.GetInstance( IntrinsicTypeSignature.MapCorElementTypeToIntrinsicType( elementType ), module ) );
            }
        }

        #endregion
    }
}
