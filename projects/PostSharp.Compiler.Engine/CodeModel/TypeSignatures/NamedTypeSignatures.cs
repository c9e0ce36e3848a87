using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// What type definitions and type references do as type signatures: their binary and IL forms, their equality with
    /// the signature classes and their assignment distance.
    /// </summary>
    internal static class NamedTypeSignatures
    {
        /// <summary>
        /// Writes a named type into a signature: a type of the core library that has an element type of its own
        /// (<c>System.Int32</c>, <c>System.String</c>, <c>System.Object</c> …) is written as that element type, any other
        /// as <c>CLASS</c> or <c>VALUETYPE</c> followed by its TypeDefOrRef token.
        /// </summary>
        public static void Write( INamedType type, BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            if ( TryGetIntrinsicType( type, out IntrinsicType intrinsicType ) )
            {
                bufferWriter.WriteByte( (byte) IntrinsicTypeSignature.MapIntrinsicTypeToCorElementType( intrinsicType ) );
            }
            else
            {
                moduleWriter.WriteTypeDeclarationSignature( type, bufferWriter, true );
            }
        }

        /// <summary>
        /// Determines whether a named type is a type of the core library that a signature names by an element type.
        /// </summary>
        public static bool TryGetIntrinsicType( INamedType type, out IntrinsicType intrinsicType )
        {
            intrinsicType = default;

            switch ( type )
            {
                case TypeDefDeclaration typeDef when typeDef.DeclaringType == null && typeDef.Module != null && typeDef.Module.IsMscorlib:
                case TypeRefDeclaration typeRef when typeRef.ResolutionScope is AssemblyRefDeclaration assemblyRef && IsCoreLibrary( assemblyRef ):
                    return IntrinsicTypeSignature.TryConvertTypeNameToIntrinsicType( type.Name, out intrinsicType );

                default:
                    return false;
            }
        }

        private static bool IsCoreLibrary( AssemblyRefDeclaration assemblyRef )
            => assemblyRef.Name is "mscorlib" or "System.Runtime" or "netstandard" or "System.Private.CoreLib" ||
               assemblyRef.TypeRefs.GetByName( "System.Object" ) != null;

        /// <summary>
        /// Writes a named type in IL assembler notation: <c>[Assembly]Namespace.Type/Nested</c>, preceded by <c>class</c> or
        /// <c>valuetype</c> when the options ask for the kind.
        /// </summary>
        public static void WriteILReference( INamedType type, ILWriter writer, WriteTypeReferenceOptions options )
        {
            if ( ( options & WriteTypeReferenceOptions.WriteTypeKind ) != 0 )
            {
                writer.WriteKeyword( type.IsValueTypeSafe() == true ? "valuetype" : "class" );
            }

            List<INamedType> path = new List<INamedType>();
            for ( INamedType current = type; current != null; current = current.DeclaringType as INamedType )
            {
                path.Insert( 0, current );
            }

            string scope = null;
            if ( ( options & WriteTypeReferenceOptions.SerializedTypeReference ) == 0 && path[0] is TypeRefDeclaration outerRef )
            {
                switch ( outerRef.ResolutionScope )
                {
                    case AssemblyRefDeclaration assemblyRef:
                        scope = "[" + QuoteIdentifier( assemblyRef.Name ) + "]";
                        break;

                    case ModuleRefDeclaration moduleRef:
                        scope = "[.module " + QuoteIdentifier( moduleRef.Name ) + "]";
                        break;
                }
            }

            // A nested type is named by its simple name after its declaring type's.
            List<string> names = path.ConvertAll( t => QuoteIdentifier( t == path[0] ? t.Name : t.Name.Substring( t.Name.LastIndexOf( '+' ) + 1 ) ) );
            writer.WriteKeyword( scope + string.Join( "/", names ) );
        }

        /// <summary>
        /// Puts a name between single quotes unless it is a dotted name of plain identifiers.
        /// </summary>
        public static string QuoteIdentifier( string name )
        {
            bool plain = name.Length > 0 && !char.IsDigit( name[0] );
            foreach ( char c in name )
            {
                if ( !( char.IsLetterOrDigit( c ) || c == '_' || c == '$' || c == '@' || c == '`' || c == '?' || c == '.' ) )
                {
                    plain = false;
                    break;
                }
            }

            return plain ? name : "'" + name.Replace( "\\", "\\\\" ).Replace( "'", "\\'" ) + "'";
        }

        /// <summary>
        /// Compares a named type with any type signature: a signature class (intrinsic, generic instance …) decides by its
        /// own rule, a type specification by its signature, a declaration by the named types' equality (the same type
        /// seen from two modules matches by its qualified name).
        /// </summary>
        public static bool Equals( ITypeSignature type, ITypeSignature reference, BindingOptions options )
        {
            if ( ReferenceEquals( type, reference ) )
            {
                return true;
            }

            if ( reference is TypeSpecDeclaration typeSpec )
            {
                reference = typeSpec.Signature;
            }

            if ( reference == null )
            {
                return false;
            }

            if ( reference is TypeSignature signature )
            {
                return signature.Equals( type, options );
            }

            return MemberLookup.TypeMatches( type, reference );
        }

        /// <summary>
        /// Distance from a named type to <paramref name="baseType"/>: 0 when equal, else one more than the distance of its
        /// base type or of one of its interfaces (through the <paramref name="definition"/>); an interface goes to
        /// <c>System.Object</c> in one step. -1 when not assignable.
        /// </summary>
        public static int GetAssignmentDistance( INamedType type, TypeDefDeclaration definition, ITypeSignature baseType, GenericMap genericMap,
                                                 IsAssignableToOptions options, GenericConstraintCollector genericConstraintCollector,
                                                 out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;

            if ( Equals( type, baseType, BindingOptions.Default ) || TypeSignature.TryConstrainGenericParameter( type, baseType, genericConstraintCollector ) )
            {
                return 0;
            }

            if ( ( options & IsAssignableToOptions.RequiresEquality ) != 0 || definition == null )
            {
                return -1;
            }

            if ( ( options & IsAssignableToOptions.NoAutoBoxing ) != 0 && definition.IsValueType && baseType.IsValueTypeSafe() == false )
            {
                return -1;
            }

            int distance = TypeSignature.GetInheritanceDistance( definition, definition.GetGenericContext(), baseType, genericMap, options,
                                                                 genericConstraintCollector, out derivedGenericMap );

            if ( distance < 0 && ( definition.Attributes & TypeAttributes.Interface ) != 0 && baseType.GetReflectionName() == "System.Object" )
            {
                return 1;
            }

            return distance;
        }
    }
}
