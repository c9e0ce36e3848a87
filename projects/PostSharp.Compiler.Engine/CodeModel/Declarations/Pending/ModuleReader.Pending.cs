using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    // PENDING (sig): the module reader's calls into the signature reader while the signature classes are out of the
    // build. This local adapter decodes only the signatures made of named types (through the decoder of
    // System.Reflection.Metadata) and leaves constants and attribute values undecoded; the method-body call is the real
    // one. TypeSignatures/ModuleReader.Signatures.cs holds them over the signature classes and takes the place of this
    // file when the signatures join (see TypeSignatures/TypeSignatures.props).
    public sealed partial class ModuleReader
    {
        /// <summary>
        /// The parts of a decoded method signature.
        /// </summary>
        internal readonly struct MethodSignatureParts
        {
            public MethodSignatureParts( CallingConvention callingConvention, ITypeSignature returnType, IList<ITypeSignature> parameterTypes,
                                         int genericParameterCount )
            {
                this.CallingConvention = callingConvention;
                this.ReturnType = returnType;
                this.ParameterTypes = parameterTypes;
                this.GenericParameterCount = genericParameterCount;
            }

            public CallingConvention CallingConvention { get; }

            public ITypeSignature ReturnType { get; }

            public IList<ITypeSignature> ParameterTypes { get; }

            public int GenericParameterCount { get; }
        }

        /// <summary>
        /// Reads the body of a method (called when the body is first asked for).
        /// </summary>
        internal MethodBodyDeclaration ReadMethodBody( MethodDefDeclaration method )
            => Binary.MethodBodyReader.ReadMethodBody( method, this.GetMethodBodyBytes( method, out int offset ), offset, this );

        private NamedTypeProvider typeProvider;

        private NamedTypeProvider TypeProvider => this.typeProvider ??= new NamedTypeProvider( this.module );

        private ITypeSignature ReadFieldSignature( BlobHandle blob )
        {
            BlobReader reader = this.metadata.GetBlobReader( blob );
            return new SignatureDecoder<ITypeSignature, object>( this.TypeProvider, this.metadata, null ).DecodeFieldSignature( ref reader );
        }

        private ITypeSignature ReadTypeSpecSignature( BlobHandle blob )
        {
            BlobReader reader = this.metadata.GetBlobReader( blob );
            return new SignatureDecoder<ITypeSignature, object>( this.TypeProvider, this.metadata, null ).DecodeType( ref reader );
        }

        private MethodSignatureParts ReadMethodSignature( BlobHandle blob )
        {
            BlobReader reader = this.metadata.GetBlobReader( blob );
            SignatureHeader header = reader.ReadSignatureHeader();
            reader.Reset();
            MethodSignature<ITypeSignature> signature = new SignatureDecoder<ITypeSignature, object>( this.TypeProvider, this.metadata, null ).DecodeMethodSignature( ref reader );
            return new MethodSignatureParts( (CallingConvention) header.RawValue, signature.ReturnType, signature.ParameterTypes, signature.GenericParameterCount );
        }

        private IList<ITypeSignature> ReadMethodSpecArguments( BlobHandle blob )
        {
            BlobReader reader = this.metadata.GetBlobReader( blob );
            return new SignatureDecoder<ITypeSignature, object>( this.TypeProvider, this.metadata, null ).DecodeMethodSpecificationSignature( ref reader );
        }

        private IList<ITypeSignature> ReadLocalVariableTypes( BlobHandle blob )
        {
            BlobReader reader = this.metadata.GetBlobReader( blob );
            return new SignatureDecoder<ITypeSignature, object>( this.TypeProvider, this.metadata, null ).DecodeLocalSignature( ref reader );
        }

        private SerializedValue ReadConstantValue( ConstantTypeCode typeCode, BlobReader reader ) => null;

        /// <summary>
        /// Decodes the value blob of a custom attribute into its arguments.
        /// </summary>
        internal void DecodeCustomAttribute( CustomAttributeDeclaration attribute, MemberValuePairCollection constructorArguments,
                                             MemberValuePairCollection namedArguments )
        {
        }

        /// <summary>
        /// Named and primitive types only: the primitive types become references to the core library.
        /// </summary>
        private sealed class NamedTypeProvider : ISignatureTypeProvider<ITypeSignature, object>
        {
            private readonly ModuleDeclaration module;

            public NamedTypeProvider( ModuleDeclaration module )
            {
                this.module = module;
            }

            public ITypeSignature GetPrimitiveType( PrimitiveTypeCode typeCode )
            {
                string name = typeCode switch
                {
                    PrimitiveTypeCode.Void => "System.Void",
                    PrimitiveTypeCode.Boolean => "System.Boolean",
                    PrimitiveTypeCode.Char => "System.Char",
                    PrimitiveTypeCode.SByte => "System.SByte",
                    PrimitiveTypeCode.Byte => "System.Byte",
                    PrimitiveTypeCode.Int16 => "System.Int16",
                    PrimitiveTypeCode.UInt16 => "System.UInt16",
                    PrimitiveTypeCode.Int32 => "System.Int32",
                    PrimitiveTypeCode.UInt32 => "System.UInt32",
                    PrimitiveTypeCode.Int64 => "System.Int64",
                    PrimitiveTypeCode.UInt64 => "System.UInt64",
                    PrimitiveTypeCode.Single => "System.Single",
                    PrimitiveTypeCode.Double => "System.Double",
                    PrimitiveTypeCode.String => "System.String",
                    PrimitiveTypeCode.TypedReference => "System.TypedReference",
                    PrimitiveTypeCode.IntPtr => "System.IntPtr",
                    PrimitiveTypeCode.UIntPtr => "System.UIntPtr",
                    _ => "System.Object"
                };

                return this.module.FindCoreType( name );
            }

            public ITypeSignature GetTypeFromDefinition( MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind )
                => this.module.GetDeclaration( new MetadataToken( (uint) System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken( handle ) ) ) as ITypeSignature;

            public ITypeSignature GetTypeFromReference( MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind )
                => this.module.GetDeclaration( new MetadataToken( (uint) System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken( handle ) ) ) as ITypeSignature;

            public ITypeSignature GetTypeFromSpecification( MetadataReader reader, object genericContext, TypeSpecificationHandle handle, byte rawTypeKind )
                => this.module.GetDeclaration( new MetadataToken( (uint) System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken( handle ) ) ) as ITypeSignature;

            // Constructed types wait for the signature classes.
            public ITypeSignature GetSZArrayType( ITypeSignature elementType ) => null;

            public ITypeSignature GetArrayType( ITypeSignature elementType, ArrayShape shape ) => null;

            public ITypeSignature GetByReferenceType( ITypeSignature elementType ) => null;

            public ITypeSignature GetPointerType( ITypeSignature elementType ) => null;

            public ITypeSignature GetPinnedType( ITypeSignature elementType ) => null;

            public ITypeSignature GetGenericInstantiation( ITypeSignature genericType, ImmutableArray<ITypeSignature> typeArguments ) => null;

            public ITypeSignature GetGenericTypeParameter( object genericContext, int index ) => null;

            public ITypeSignature GetGenericMethodParameter( object genericContext, int index ) => null;

            public ITypeSignature GetModifiedType( ITypeSignature modifier, ITypeSignature unmodifiedType, bool isRequired ) => unmodifiedType;

            public ITypeSignature GetFunctionPointerType( MethodSignature<ITypeSignature> signature ) => null;
        }
    }
}
