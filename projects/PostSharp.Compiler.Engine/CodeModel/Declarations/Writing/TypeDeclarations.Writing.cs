using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

// The type declarations are type signatures that the writer writes and the signature classes compare and assign
// (ITypeSignatureInternal names the module writer: held out with it).
namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class TypeDefDeclaration : ITypeSignatureInternal
    {
        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
            => moduleWriter.WriteTypeDeclarationSignature( this, bufferWriter, true );

        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
            => NamedTypeWriting.WriteILReference( writer, this, this.IsValueType, null, options );

        // A definition knows whether it is a value type.
        void ITypeSignatureInternal.SetIsValueType( bool isValueType )
        {
        }

        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options ) => NamedTypeWriting.Equals( this, reference );

        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;
            if ( NamedTypeWriting.Equals( this, baseType ) )
                return 0;

            return TypeSignature.GetInheritanceDistance( this, this.GetGenericContext(), baseType, genericMap, options, genericConstraintCollector,
                                                         out derivedGenericMap );
        }
    }

    public sealed partial class TypeRefDeclaration : ITypeSignatureInternal
    {
        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
            => moduleWriter.WriteTypeDeclarationSignature( this, bufferWriter, true );

        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
            => NamedTypeWriting.WriteILReference( writer, this, this.IsValueTypeSafe() == true, this.GetScopeName(), options );

        // A reference learns from the signatures that name it whether it is a value type.
        void ITypeSignatureInternal.SetIsValueType( bool isValueType ) => this.IsValueTypeHint = isValueType;

        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options ) => NamedTypeWriting.Equals( this, reference );

        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;
            if ( NamedTypeWriting.Equals( this, baseType ) )
                return 0;

            TypeDefDeclaration definition = this.GetTypeDefinition( BindingOptions.DontThrowException );
            return definition == null
                ? -1
                : ((ITypeSignatureInternal) definition).GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector, out derivedGenericMap );
        }

        /// <summary>
        /// Gets the IL name of the assembly or module the (outermost) reference is scoped by (<c>[Assembly]</c> or
        /// <c>[.module Name]</c>), or <c>null</c> for the current module.
        /// </summary>
        private string GetScopeName()
        {
            TypeRefDeclaration outermost = this;
            while ( outermost.DeclaringType != null )
                outermost = outermost.DeclaringType;

            switch ( outermost.ResolutionScope )
            {
                case AssemblyRefDeclaration assembly:
                    return "[" + NamedTypeWriting.Quote( assembly.Name ) + "]";
                case ModuleRefDeclaration module:
                    return "[.module " + NamedTypeWriting.Quote( module.Name ) + "]";
                default:
                    return null;
            }
        }
    }

    public sealed partial class TypeSpecDeclaration : ITypeSignatureInternal
    {
        private ITypeSignatureInternal InternalSignature => (ITypeSignatureInternal) this.Signature;

        // A signature names the specification through its own form (a TypeSpec token is no type of a signature).
        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter ) => this.InternalSignature.Write( bufferWriter, moduleWriter );

        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
            => this.InternalSignature.WriteILReference( writer, genericMap, options );

        void ITypeSignatureInternal.SetIsValueType( bool isValueType ) => this.InternalSignature.SetIsValueType( isValueType );

        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options ) => TypeSignature.TypeEquals( this.Signature, reference, options );

        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
            => this.InternalSignature.GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector, out derivedGenericMap );
    }

    /// <summary>
    /// Names and equality shared by type definitions and references.
    /// </summary>
    internal static class NamedTypeWriting
    {
        /// <summary>
        /// A named type equals another that stands for the same type: itself, a specification of it, or the same type
        /// seen from another module.
        /// </summary>
        public static bool Equals( ITypeSignature type, ITypeSignature reference )
        {
            if ( reference is TypeSpecDeclaration spec )
                reference = spec.Signature;

            return MemberLookup.TypeMatches( type, reference );
        }

        /// <summary>
        /// Writes <c>class [Scope]Ns.Outer/Inner</c> (or <c>valuetype</c>; the keyword only with
        /// <see cref="WriteTypeReferenceOptions.WriteTypeKind"/>, the scope not in a serialized reference).
        /// </summary>
        public static void WriteILReference( ILWriter writer, INamedType type, bool isValueType, string scope, WriteTypeReferenceOptions options )
        {
            if ( (options & WriteTypeReferenceOptions.WriteTypeKind) != 0 )
                writer.WriteKeyword( isValueType ? "valuetype" : "class" );

            System.Text.StringBuilder name = new System.Text.StringBuilder();
            if ( scope != null && (options & WriteTypeReferenceOptions.SerializedTypeReference) == 0 )
                name.Append( scope );

            AppendName( name, type );
            writer.WriteRaw( name.ToString() );
        }

        private static void AppendName( System.Text.StringBuilder name, INamedType type )
        {
            INamedType declaringType = type.DeclaringType as INamedType;
            string typeName = type.Name;
            if ( declaringType != null )
            {
                AppendName( name, declaringType );
                name.Append( '/' );
                typeName = typeName.Substring( typeName.LastIndexOf( '+' ) + 1 );
            }

            name.Append( Quote( typeName ) );
        }

        /// <summary>
        /// Quotes a dotted name whose parts are not plain identifiers (<c>'&lt;Module&gt;'</c>).
        /// </summary>
        public static string Quote( string dottedName )
        {
            foreach ( char c in dottedName )
            {
                if ( !(char.IsLetterOrDigit( c ) || c == '_' || c == '.' || c == '`' || c == '$' || c == '@' || c == '?') )
                    return "'" + dottedName.Replace( "\\", "\\\\" ).Replace( "'", "\\'" ) + "'";
            }

            return dottedName;
        }
    }
}
