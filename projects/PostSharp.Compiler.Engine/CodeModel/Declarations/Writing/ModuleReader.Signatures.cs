using System.Collections.Generic;
using System.Reflection.Metadata;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    // The module reader's calls into the signature classes (they replace Pending/ModuleReader.Pending.cs when the
    // signatures and the writer join the build).
    public sealed partial class ModuleReader
    {
        private ITypeSignature ReadFieldSignature( BlobHandle blob ) => SignatureReader.ReadFieldSignature( this.module, this.metadata.GetBlobReader( blob ) );

        private ITypeSignature ReadTypeSpecSignature( BlobHandle blob ) => SignatureReader.ReadTypeSpecSignature( this.module, this.metadata.GetBlobReader( blob ) );

        /// <summary>
        /// Reads a method (or property) signature; the types of a variable argument list follow the fixed parameters, as a
        /// call site passes them.
        /// </summary>
        private MethodSignatureParts ReadMethodSignature( BlobHandle blob )
        {
            MethodSignature signature = SignatureReader.ReadMethodSignature( this.module, this.metadata.GetBlobReader( blob ) );
            List<ITypeSignature> parameterTypes = new List<ITypeSignature>( signature.ParameterTypes );
            parameterTypes.AddRange( signature.VariableParameterTypes );
            return new MethodSignatureParts( signature.CallingConvention, signature.ReturnType, parameterTypes, signature.GenericParameterCount );
        }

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
            if ( attribute.Blob == null || attribute.Constructor == null )
                return;

            fixed ( byte* bytes = attribute.Blob )
            {
                SerializationReader.ReadCustomAttribute( attribute.Constructor, new BlobReader( bytes, attribute.Blob.Length ), constructorArguments, namedArguments );
            }
        }
    }
}
