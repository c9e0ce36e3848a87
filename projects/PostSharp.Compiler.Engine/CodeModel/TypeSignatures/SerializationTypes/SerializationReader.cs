using System;
using System.Reflection.Metadata;
using System.Text;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.SerializationTypes
{
    /// <summary>
    /// Decodes the values that metadata stores serialized: the arguments of a custom attribute (ECMA-335 II.23.3) and
    /// constants (II.22.9).
    /// </summary>
    public static class SerializationReader
    {
        /// <summary>
        /// Decodes a custom attribute blob: the fixed arguments (typed by the parameters of <paramref name="constructor"/>,
        /// bound by its generic context) go to <paramref name="constructorArguments"/>, the named fields and properties
        /// to <paramref name="namedArguments"/>.
        /// </summary>
        public static unsafe void ReadCustomAttribute( IMethod constructor, BlobReader blob, MemberValuePairCollection constructorArguments,
                                                       MemberValuePairCollection namedArguments )
        {
            ModuleDeclaration module = constructor.Module;
            BufferReader buffer = new BufferReader( blob.CurrentPointer, blob.RemainingBytes );

            if ( buffer.ReadUInt16() != 1 )
            {
                throw new BadImageFormatException( "Invalid custom attribute prolog." );
            }

            GenericMap genericContext = constructor.GetGenericContext();

            for ( int i = 0; i < constructor.ParameterCount; i++ )
            {
                ITypeSignature parameterType = constructor.GetParameterType( i ).MapGenericArguments( genericContext );
                SerializationType type = SerializationType.GetSerializationType( parameterType );
                constructorArguments.Add( new MemberValuePair( MemberKind.Parameter, i, null, new SerializedValue( type, type.ReadValue( ref buffer ) ) ) );
            }

            int namedCount = buffer.ReadUInt16();
            for ( int i = 0; i < namedCount; i++ )
            {
                MemberKind memberKind;
                switch ( (CorElementType) buffer.ReadByte() )
                {
                    case CorElementType.Field:
                        memberKind = MemberKind.Field;
                        break;

                    case CorElementType.Property:
                        memberKind = MemberKind.Property;
                        break;

                    default:
                        throw new BadImageFormatException( "Invalid named argument in a custom attribute." );
                }

                SerializationType type = SerializationType.ReadType( module, ref buffer );
                string name = SerializationStrings.ReadSerString( ref buffer );
                namedArguments.Add( new MemberValuePair( memberKind, i, name, new SerializedValue( type, type.ReadValue( ref buffer ) ) ) );
            }
        }

        /// <summary>
        /// Decodes a constant of the Constant table: its element type (<paramref name="elementType"/>) and its value
        /// blob. A string is UTF-16 without prefix; a class constant is the null reference.
        /// </summary>
        public static unsafe SerializedValue ReadConstant( ModuleDeclaration module, byte elementType, BlobReader blob )
        {
            CorElementType corElementType = (CorElementType) elementType;

            if ( corElementType == CorElementType.Class )
            {
                return new SerializedValue( NullReferenceSerializationType.GetInstance( module ), null );
            }

            IntrinsicTypeSignature type = IntrinsicTypeSignature.GetInstance( IntrinsicTypeSignature.MapCorElementTypeToIntrinsicType( corElementType ), module );
            SerializationType serializationType = SerializationType.GetSerializationType( type );

            if ( corElementType == CorElementType.String )
            {
                // A null string constant has a nil blob, an empty one a blob of length 0.
                string value = blob.Length == 0 ? string.Empty : Encoding.Unicode.GetString( blob.CurrentPointer, blob.RemainingBytes );
                return new SerializedValue( serializationType, value );
            }

            BufferReader buffer = new BufferReader( blob.CurrentPointer, blob.RemainingBytes );
            return new SerializedValue( serializationType, serializationType.ReadValue( ref buffer ) );
        }
    }
}
