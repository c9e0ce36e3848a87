using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;

namespace PostSharp.Sdk.CodeModel
{
    // What the method-body reader asks the module reader while it decodes IL: the declarations behind the tokens of the
    // operands, the user strings, and the local variables of a local-variable signature.
    public sealed partial class ModuleReader
    {
        /// <summary>
        /// Gets the declaration of a token of an IL operand (type, method, field or standalone signature).
        /// </summary>
        public object ResolveToken( MetadataToken token, MethodDefDeclaration method ) => this.module.GetDeclaration( token );

        /// <summary>
        /// Gets the declaration of a token (the portable-PDB reader resolves the parents of its rows with it).
        /// </summary>
        public object ResolveToken( MetadataToken token ) => this.module.GetDeclaration( token );

        /// <summary>
        /// Reads a TypeDefOrRefOrSpecEncoded coded index (ECMA-335 II.23.2.8) from a blob and gets its type; tells a
        /// reference whether it is a value type when the blob says so, as the signature reader does.
        /// </summary>
        internal ITypeSignature ReadTypeDefOrRefEncoded( ref PostSharp.Sdk.Buffers.BufferReader reader, bool? isValueType = null )
        {
            uint codedIndex = PostSharp.Sdk.Buffers.BufferReaderCompressedExtensions.ReadCompressedUInt32( ref reader );
            TokenType tokenType;
            switch ( codedIndex & 3 )
            {
                case 0:
                    tokenType = TokenType.TypeDef;
                    break;

                case 1:
                    tokenType = TokenType.TypeRef;
                    break;

                default:
                    tokenType = TokenType.TypeSpec;
                    break;
            }

            MetadataToken token = MetadataToken.CreateFromValue( tokenType, codedIndex >> 2 );
            if ( !( this.module.GetDeclaration( token ) is ITypeSignature type ) )
                throw new System.BadImageFormatException( $"The type token {token} of a blob has no declaration in the module." );

            if ( isValueType.HasValue && type is ITypeSignatureInternal internalType )
                internalType.SetIsValueType( isValueType.Value );

            return type;
        }

        /// <summary>
        /// Gets the string of a user-string token (<c>ldstr</c>).
        /// </summary>
        public string ResolveUserString( MetadataToken token ) => this.metadata.GetUserString( MetadataTokens.UserStringHandle( token.GetRowId() ) );

        /// <summary>
        /// Gets the types of the local variables of a local-variable signature (none for the null token).
        /// </summary>
        public IList<ITypeSignature> ResolveLocalVariableTypes( MetadataToken localVariableSignatureToken, MethodDefDeclaration method )
        {
            if ( localVariableSignatureToken.IsNull )
                return new ITypeSignature[0];

            StandaloneSignature signature = this.metadata.GetStandaloneSignature( MetadataTokens.StandaloneSignatureHandle( localVariableSignatureToken.GetRowId() ) );
            return this.ReadLocalVariableTypes( signature.Signature );
        }

        /// <summary>
        /// Gets the bytes of the file and the position of a method's body in them (its RVA mapped to the file).
        /// </summary>
        internal byte[] GetMethodBodyBytes( MethodDefDeclaration method, out int offset )
        {
            offset = this.GetFileOffset( method.BodyRva );
            return this.image;
        }
    }
}
