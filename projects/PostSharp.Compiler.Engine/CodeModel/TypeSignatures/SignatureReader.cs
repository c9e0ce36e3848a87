/*
 * Decodes ECMA-335 signature blobs into the code model's type and method signatures. The public
 * entry points either check the header kind (field, local variables, method specification) or read
 * the raw calling-convention byte. They then pass the same BlobReader by reference into ReadType,
 * which dispatches on the element-type code and recurses for wrapped types. Because every nested
 * read advances that one reader, the order of reads must follow the blob layout exactly.
 * Token-coded types resolve through module.GetDeclaration, and any `valuetype` or `class` marker
 * in the signature is pushed onto the resolved declaration. Malformed blobs raise
 * BadImageFormatException.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using PostSharp.Sdk.Binary.Metadata;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// Decodes the signature blobs of a module (ECMA-335 II.23.2) into type signatures and method signatures. Types
    /// named by token (TypeDefOrRefOrSpecEncoded) are the module's declarations (<see cref="ModuleDeclaration.GetDeclaration"/>),
    /// so the declarations of the TypeDef, TypeRef and TypeSpec tables must exist before signatures are read.
    /// </summary>
    public static class SignatureReader
    {
        /// <summary>
        /// Reads one type (the blob of a TypeSpec, or a type inside another signature).
        /// </summary>
        public static ITypeSignature ReadTypeSignature( ModuleDeclaration module, ref BlobReader reader )
            => ReadType( module, ref reader, reader.ReadCompressedInteger() );

        /// <summary>
        /// Reads the blob of a TypeSpec.
        /// </summary>
        public static ITypeSignature ReadTypeSpecSignature( ModuleDeclaration module, BlobReader reader ) => ReadTypeSignature( module, ref reader );

        /// <summary>
        /// Reads a field signature (<c>FIELD CustomMod* Type</c>) and returns the field type.
        /// </summary>
        public static ITypeSignature ReadFieldSignature( ModuleDeclaration module, BlobReader reader )
        {
            SignatureHeader header = reader.ReadSignatureHeader();
            if ( header.Kind != SignatureKind.Field )
            {
                // Rejects blobs whose header byte is not FIELD, for example a method signature
                // passed here by mistake.
                throw new BadImageFormatException( $"Expected a field signature, found {header.Kind}." );
            }

            // Leading custom modifiers are not skipped: ReadType turns each CMOD_REQD/CMOD_OPT
            // into a CustomModifierTypeSignature wrapping the field type.
            return ReadTypeSignature( module, ref reader );
        }

        /// <summary>
        /// Reads a method signature (MethodDef, MemberRef, StandAloneSig or method pointer) or a property signature
        /// (whose calling convention keeps its <see cref="CallingConvention.Property"/> kind). The variable parameters of
        /// a <c>vararg</c> call site (after the sentinel) go to <see cref="MethodSignature.VariableParameterTypes"/>.
        /// </summary>
        public static MethodSignature ReadMethodSignature( ModuleDeclaration module, BlobReader reader ) => ReadMethodSignature( module, ref reader );

        /// <summary>
        /// By-reference overload, so a method pointer nested in a type signature leaves the outer
        /// reader positioned after the nested method signature.
        /// </summary>
        public static MethodSignature ReadMethodSignature( ModuleDeclaration module, ref BlobReader reader )
        {
            // Reads the raw byte instead of a SignatureHeader so that property and other kinds
            // pass through unchanged.
            CallingConvention callingConvention = (CallingConvention) reader.ReadByte();

            int genericParameterCount = 0;
            if ( ( callingConvention & CallingConvention.Generic ) != 0 )
            {
                // The generic parameter count is present only when the Generic flag is set, and it
                // comes before the parameter count.
                genericParameterCount = reader.ReadCompressedInteger();
            }

            // The count covers fixed and variable parameters but not the sentinel marker itself.
            int parameterCount = reader.ReadCompressedInteger();
            // The return type precedes the parameters in the blob.
            ITypeSignature returnType = ReadTypeSignature( module, ref reader );

            List<ITypeSignature> parameterTypes = new List<ITypeSignature>( parameterCount );
            List<ITypeSignature> variableParameterTypes = null;

            for ( int i = 0; i < parameterCount; i++ )
            {
                // Reads the element code directly so that a sentinel can be recognised before
                // dispatching to ReadType.
                int code = reader.ReadCompressedInteger();
                if ( code == (int) CorElementType.Sentinel )
                {
                    // Sized for the remaining parameters: with a count of 3 and the sentinel
                    // before the second, i is 1 and the capacity is 2. From here on, the
                    // null-coalescing add sends every following type to this list. The loop index
                    // does not advance for the sentinel, because the real type code is read in its
                    // place.
                    variableParameterTypes = new List<ITypeSignature>( parameterCount - i );
                    code = reader.ReadCompressedInteger();
                }

                ITypeSignature type = ReadType( module, ref reader, code );
                ( variableParameterTypes ?? parameterTypes ).Add( type );
            }

            // The Generic flag is cleared from the calling convention, and the generic parameter
            // count is carried as its own argument.
            return new MethodSignature( module, callingConvention & ~CallingConvention.Generic, returnType, parameterTypes, genericParameterCount,
                                        variableParameterTypes );
        }

        /// <summary>
        /// Reads a local variable signature (<c>LOCAL_SIG Count Type*</c>, types possibly pinned or by reference).
        /// </summary>
        public static IList<ITypeSignature> ReadLocalVariableSignature( ModuleDeclaration module, BlobReader reader )
        {
            SignatureHeader header = reader.ReadSignatureHeader();
            if ( header.Kind != SignatureKind.LocalVariables )
            {
                throw new BadImageFormatException( $"Expected a local variable signature, found {header.Kind}." );
            }

            // Each local is a full type, so pinned (PINNED) and by-reference (BYREF) locals come
            // back as wrapping signatures.
            return ReadTypeList( module, ref reader );
        }

        /// <summary>
        /// Reads the generic arguments of a MethodSpec (<c>GENRICINST Count Type*</c>).
        /// </summary>
        public static IList<ITypeSignature> ReadMethodSpecSignature( ModuleDeclaration module, BlobReader reader )
        {
            SignatureHeader header = reader.ReadSignatureHeader();
            if ( header.Kind != SignatureKind.MethodSpecification )
            {
                throw new BadImageFormatException( $"Expected a method specification signature, found {header.Kind}." );
            }

            // The generic arguments use the same count-then-types layout as local variables.
            return ReadTypeList( module, ref reader );
        }

        private static IList<ITypeSignature> ReadTypeList( ModuleDeclaration module, ref BlobReader reader )
        {
            // A count of zero yields an empty array rather than null.
            int count = reader.ReadCompressedInteger();
            ITypeSignature[] types = new ITypeSignature[count];
            for ( int i = 0; i < count; i++ )
            {
                types[i] = ReadTypeSignature( module, ref reader );
            }

            return types;
        }

        private static ITypeSignature ReadType( ModuleDeclaration module, ref BlobReader reader, int code )
        {
            CorElementType elementType = (CorElementType) code;

            switch ( elementType )
            {
                case CorElementType.Void:
                case CorElementType.Boolean:
                case CorElementType.Char:
                case CorElementType.SByte:
                case CorElementType.Byte:
                case CorElementType.Int16:
                case CorElementType.UInt16:
                case CorElementType.Int32:
                case CorElementType.UInt32:
                case CorElementType.Int64:
                case CorElementType.UInt64:
                case CorElementType.Single:
                case CorElementType.Double:
                case CorElementType.String:
                case CorElementType.IntPtr:
                case CorElementType.UIntPtr:
                case CorElementType.Object:
                case CorElementType.TypedByRef:
                    // Primitive codes map to intrinsic signatures obtained through GetInstance
                    // instead of being constructed here.
                    return IntrinsicTypeSignature.GetInstance( IntrinsicTypeSignature.MapCorElementTypeToIntrinsicType( elementType ), module );

                case CorElementType.Pointer:
                    // The unmanaged pointer and the managed reference share one class; the boolean
                    // tells them apart.
                    return new PointerTypeSignature( ReadTypeSignature( module, ref reader ), false );

                case CorElementType.ByRef:
                    return new PointerTypeSignature( ReadTypeSignature( module, ref reader ), true );

                case CorElementType.Pinned:
                    return new PinnedTypeSignature( ReadTypeSignature( module, ref reader ) );

                case CorElementType.ValueTypeWithToken:
                case CorElementType.ClassWithToken:
                    // Passes true for VALUETYPE and false for CLASS, so the resolved declaration
                    // learns its kind from the signature.
                    return ReadTypeDefOrRef( module, ref reader, elementType == CorElementType.ValueTypeWithToken );

                case CorElementType.GenericTypeParameter:
                    // Only the position is encoded, so the parameter is identified by index and
                    // kind, not by a declaration.
                    return GenericParameterTypeSignature.GetInstance( module, reader.ReadCompressedInteger(), GenericParameterKind.Type );

                case CorElementType.GenericMethodParameter:
                    return GenericParameterTypeSignature.GetInstance( module, reader.ReadCompressedInteger(), GenericParameterKind.Method );

                case CorElementType.SzArray:
                    // SZARRAY is a single-dimension, zero-based vector and carries no shape.
                    return new ArrayTypeSignature( ReadTypeSignature( module, ref reader ) );

                case CorElementType.Array:
                    return ReadArray( module, ref reader );

                case CorElementType.GenericInstance:
                {
                    // GENERICINST is followed by a CLASS or VALUETYPE byte, then the definition
                    // token, then the argument count and the arguments.
                    int kind = reader.ReadCompressedInteger();
                    if ( kind != (int) CorElementType.ClassWithToken && kind != (int) CorElementType.ValueTypeWithToken )
                    {
                        throw new BadImageFormatException( $"Invalid generic instance kind 0x{kind:x}." );
                    }

                    ITypeSignature definition = ReadTypeDefOrRef( module, ref reader, kind == (int) CorElementType.ValueTypeWithToken );
                    // A TypeSpec token resolves to a non-named signature and is rejected here.
                    if ( !( definition is INamedType namedDefinition ) )
                    {
                        throw new BadImageFormatException( "The definition of a generic instance is no named type." );
                    }

                    IList<ITypeSignature> arguments = ReadTypeList( module, ref reader );
                    return new GenericTypeInstanceTypeSignature( namedDefinition, arguments );
                }

                case CorElementType.MethodPointer:
                    // Recursing through the by-reference overload keeps this reader positioned
                    // after the nested method signature.
                    return new MethodPointerTypeSignature( ReadMethodSignature( module, ref reader ) );

                case CorElementType.CustomModifierRequired:
                case CorElementType.CustomModifierOptional:
                {
                    // Passes null because a modifier's token carries no value-type marker; the
                    // modifier comes before the type it modifies.
                    ITypeSignature modifierType = ReadTypeDefOrRef( module, ref reader, null );
                    ITypeSignature modifiedType = ReadTypeSignature( module, ref reader );
                    return CustomModifierTypeSignature.Create( new CustomModifier( elementType == CorElementType.CustomModifierRequired, modifierType ),
                                                               modifiedType );
                }

                default:
                    // Also reached by a sentinel that appears outside a method parameter list,
                    // since Sentinel has no case here.
                    throw new BadImageFormatException( $"Unexpected element type 0x{code:x} in a signature." );
            }
        }

        private static ITypeSignature ReadArray( ModuleDeclaration module, ref BlobReader reader )
        {
            ITypeSignature elementType = ReadTypeSignature( module, ref reader );
            // The array shape follows the element type: rank, number of sizes, sizes, number of
            // lower bounds, lower bounds.
            int rank = reader.ReadCompressedInteger();

            int sizeCount = reader.ReadCompressedInteger();
            int[] sizes = new int[sizeCount];
            for ( int i = 0; i < sizeCount; i++ )
            {
                sizes[i] = reader.ReadCompressedInteger();
            }

            int lowerBoundCount = reader.ReadCompressedInteger();
            int[] lowerBounds = new int[lowerBoundCount];
            for ( int i = 0; i < lowerBoundCount; i++ )
            {
                // Lower bounds use signed compression because they may be negative; sizes are
                // unsigned.
                lowerBounds[i] = reader.ReadCompressedSignedInteger();
            }

            ArrayDimension[] dimensions = new ArrayDimension[rank];
            for ( int i = 0; i < rank; i++ )
            {
                // Dimensions without a listed bound or size get null. Example: rank 2, one size of
                // 3 and no lower bounds gives (null, 3) and (null, null).
                dimensions[i] = new ArrayDimension( i < lowerBoundCount ? lowerBounds[i] : null, i < sizeCount ? sizes[i] : null );
            }

            return new ArrayTypeSignature( elementType, dimensions );
        }

        /// <summary>
        /// Reads a TypeDefOrRefOrSpecEncoded token and gets its declaration; tells a reference whether it is a value type
        /// when the signature says so (<c>valuetype</c> or <c>class</c>).
        /// </summary>
        private static ITypeSignature ReadTypeDefOrRef( ModuleDeclaration module, ref BlobReader reader, bool? isValueType )
        {
            // Decodes the TypeDefOrRefOrSpecEncoded coded index into a TypeDef, TypeRef or
            // TypeSpec handle.
            EntityHandle handle = reader.ReadTypeHandle();
            if ( handle.IsNil )
            {
                throw new BadImageFormatException( "Invalid type token in a signature." );
            }

            // Converts the handle into the module's own token type so the declaration can be
            // looked up.
            MetadataToken token = new MetadataToken( (uint) MetadataTokens.GetToken( handle ) );
            if ( !( module.GetDeclaration( token ) is ITypeSignature type ) )
            {
                throw new BadImageFormatException( $"The type token {token} of a signature has no declaration in the module." );
            }

            // Only internal signatures accept the flag; for TypeSignature subclasses the base
            // SetIsValueType does nothing unless it is overridden.
            if ( isValueType.HasValue && type is ITypeSignatureInternal internalType )
            {
                internalType.SetIsValueType( isValueType.Value );
            }

            return type;
        }
    }
}
