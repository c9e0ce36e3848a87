using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Keeps the nullable annotations of the C# compiler when members of an aspect are introduced into a target type
    /// (written from 100's introduction transformations). The compiler writes <c>[Nullable]</c> (a flag, or one flag per
    /// type in a signature: 0 oblivious, 1 not annotated, 2 annotated) on a member and <c>[NullableContext]</c> (the flag of
    /// the members inside that have no <c>[Nullable]</c>) on types and methods; both attribute types are emitted by the
    /// compiler into each assembly that uses them, so an attribute is rebuilt on the target module's own type, and is not
    /// written at all where the target module has none (a module compiled without nullable annotations).
    /// </summary>
    public static class NullableAttributeHelper
    {
        private const string nullableAttributeTypeName = "System.Runtime.CompilerServices.NullableAttribute";
        private const string nullableContextAttributeTypeName = "System.Runtime.CompilerServices.NullableContextAttribute";

        /// <summary>
        /// Determines whether the module of a type was compiled without nullable annotations (it declares no
        /// <c>NullableAttribute</c>).
        /// </summary>
        public static bool IsInNullObliviousContext( this TypeDefDeclaration type ) => type.Module.FindTypeDefinition( nullableAttributeTypeName ) == null;

        /// <summary>
        /// Gives an introduced method the nullable context of the method it was made from (its own, or the one of the
        /// types that declare it), where it differs from the context of its new declaring type.
        /// </summary>
        public static void CopyNullableContext( GenericMethodReference sourceMethod, MethodDefDeclaration targetMethod )
        {
            byte? sourceFlag = GetContextFlag( sourceMethod.Method );
            if ( sourceFlag == null || sourceFlag == (GetContextFlag( targetMethod.DeclaringType ) ?? 0) ||
                 targetMethod.CustomAttributes.GetOneByType( nullableContextAttributeTypeName ) != null )
                return;

            AddFlagAttribute( targetMethod, nullableContextAttributeTypeName, sourceFlag.Value );
        }

        /// <summary>
        /// Gives an introduced property or event the nullability of the one it was made from: its own <c>[Nullable]</c>, or
        /// else the nullable context of the types that declare it, written as a <c>[Nullable]</c> of the new member where it
        /// differs from the context of its new declaring type.
        /// </summary>
        public static void CopyNullableContextAsNullable( MethodGroupDeclaration source, MethodGroupDeclaration target )
        {
            if ( target.DeclaringType == null || target.DeclaringType.IsInNullObliviousContext() ||
                 target.CustomAttributes.GetOneByType( nullableAttributeTypeName ) != null )
                return;

            CustomAttributeDeclaration ownAttribute = source.CustomAttributes.GetOneByType( nullableAttributeTypeName );
            if ( ownAttribute != null )
            {
                CustomAttributeDeclaration copy = CopyPrecisely( ownAttribute, target.DeclaringType );
                if ( copy != null )
                    target.CustomAttributes.Add( copy );

                return;
            }

            byte? sourceFlag = GetContextFlag( source.DeclaringType );
            if ( sourceFlag == null || sourceFlag == (GetContextFlag( target.DeclaringType ) ?? 0) )
                return;

            AddFlagAttribute( target, nullableAttributeTypeName, sourceFlag.Value );
        }

        /// <summary>
        /// Makes a <c>[Nullable]</c> of the module of <paramref name="target"/> with the same flags as
        /// <paramref name="attribute"/>; <c>null</c> when that module has no <c>NullableAttribute</c> of this form.
        /// </summary>
        public static CustomAttributeDeclaration CopyPrecisely( CustomAttributeDeclaration attribute, TypeDefDeclaration target )
        {
            if ( attribute.ConstructorArguments.Count != 1 )
                return null;

            ModuleDeclaration module = target.Module;
            IMethod constructor = FindConstructor( module, nullableAttributeTypeName, attribute.Constructor.GetParameterType( 0 ).TranslateType( module ) );
            if ( constructor == null )
                return null;

            CustomAttributeDeclaration copy = new CustomAttributeDeclaration( constructor );
            copy.ConstructorArguments.Add( attribute.ConstructorArguments[0].Clone( module ) );
            return copy;
        }

        private static void AddFlagAttribute( MetadataDeclaration target, string attributeTypeName, byte flag )
        {
            ModuleDeclaration module = target.Module;
            ITypeSignature byteType = module.Cache.GetIntrinsic( IntrinsicType.Byte );
            IMethod constructor = FindConstructor( module, attributeTypeName, byteType );
            if ( constructor == null )
                return;

            CustomAttributeDeclaration attribute = new CustomAttributeDeclaration( constructor );
            attribute.ConstructorArguments.Add( new MemberValuePair( MemberKind.Parameter, 0, null, SerializedValue.GetValue( byteType, flag ) ) );
            target.CustomAttributes.Add( attribute );
        }

        // The flag of the [NullableContext] of the declaration or of the nearest type declaring it.
        private static byte? GetContextFlag( MetadataDeclaration declaration )
        {
            for ( MetadataDeclaration cursor = declaration; cursor != null; cursor = (cursor as IMember)?.DeclaringType as TypeDefDeclaration )
            {
                CustomAttributeDeclaration context = cursor.CustomAttributes.GetOneByType( nullableContextAttributeTypeName );
                if ( context != null && context.ConstructorArguments.Count == 1 && context.ConstructorArguments[0].Value?.Value is byte flag )
                    return flag;
            }

            return null;
        }

        private static IMethod FindConstructor( ModuleDeclaration module, string typeName, ITypeSignature parameterType )
        {
            TypeDefDeclaration type = module.FindTypeDefinition( typeName );
            if ( type == null )
                return null;

            foreach ( MethodDefDeclaration constructor in type.Methods.GetByName( ".ctor" ) )
            {
                if ( constructor.Parameters.Count == 1 && MemberLookup.TypeMatches( constructor.Parameters[0].ParameterType, parameterType ) )
                    return constructor;
            }

            return null;
        }
    }
}
