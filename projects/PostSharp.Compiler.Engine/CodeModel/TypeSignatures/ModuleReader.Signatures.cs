using System.Collections.Generic;
using System.Reflection.Metadata;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    // The call points of the module reader into the signature reader (signature, constant and custom-attribute blobs)
    // and into the method-body reader.
    public sealed partial class ModuleReader
    {
        private ITypeSignature ReadFieldSignature( BlobHandle blob ) => SignatureReader.ReadFieldSignature( this.module, this.metadata.GetBlobReader( blob ) );

        private ITypeSignature ReadTypeSpecSignature( BlobHandle blob ) => SignatureReader.ReadTypeSpecSignature( this.module, this.metadata.GetBlobReader( blob ) );

        private MethodSignature ReadMethodSignature( BlobHandle blob ) => SignatureReader.ReadMethodSignature( this.module, this.metadata.GetBlobReader( blob ) );

        private IList<ITypeSignature> ReadMethodSpecArguments( BlobHandle blob )
            => SignatureReader.ReadMethodSpecSignature( this.module, this.metadata.GetBlobReader( blob ) );

        private IList<ITypeSignature> ReadLocalVariableTypes( BlobHandle blob )
            => SignatureReader.ReadLocalVariableSignature( this.module, this.metadata.GetBlobReader( blob ) );

        private SerializedValue ReadConstantValue( ConstantTypeCode typeCode, BlobReader reader )
            => SerializationReader.ReadConstant( this.module, (byte) typeCode, reader );

        /// <summary>
        /// Decodes the value blob of a custom attribute into its arguments.
        /// </summary>
        internal unsafe void DecodeCustomAttribute( CustomAttributeDeclaration attribute, MemberValuePairCollection constructorArguments,
                                                    MemberValuePairCollection namedArguments )
        {
            byte[] blob = attribute.Blob;
            fixed ( byte* bytes = blob )
            {
                SerializationReader.ReadCustomAttribute( attribute.Constructor, new BlobReader( bytes, blob.Length ), constructorArguments, namedArguments );
            }
        }

        /// <summary>
        /// Reads the body of a method (called when the body is first asked for).
        /// </summary>
        internal MethodBodyDeclaration ReadMethodBody( MethodDefDeclaration method )
        {
            byte[] bytes = this.GetMethodBodyBytes( method, out int offset );
            return MethodBodyReader.ReadMethodBody( method, bytes, offset, this );
        }
    }
}
