/*
 * Shared helpers for named type definitions and references: they build reflection-style names, map
 * metadata access flags to Visibility, and derive the runtime name that lookups and hashing use.
 * WriteReflectionName recurses through the declaring type. GetRuntimeName calls the type's own
 * WriteReflectionName with no options. GetSystemType and GetCanonicalHashCode both depend on that
 * runtime name, so changing the name format changes reflection lookups and hash codes together.
 */
using System;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// What type definitions and type references share as named types: reflection names, visibility, equality by name.
    /// </summary>
    internal static class NamedTypeHelper
    {
        /// <summary>
        /// Writes <c>Ns.Outer+Inner</c> (<c>Ns.Outer.Inner</c> in the XML documentation form); generic type definitions keep the arity
        /// suffix of their metadata name.
        /// </summary>
        public static void WriteReflectionName( INamedMetadataDeclaration type, INamedMetadataDeclaration declaringType, StringBuilder builder,
                                                ReflectionNameOptions options, NameMapper mapper )
        {
            // The declaring type writes itself first, recursing outward, so for Inner nested in
            // Ns.Outer the text becomes Ns.Outer, then the separator, then Inner.
            if ( declaringType != null )
            {
                ((IWriteReflectionName) declaringType).WriteReflectionName( builder, options, mapper );
                // '+' is the nested-type separator that Assembly.GetType expects; the XmlDoc form
                // uses '.' instead.
                builder.Append( (options & ReflectionNameOptions.XmlDoc) != 0 ? '.' : '+' );
            }

            // A null mapper falls back to NameMapper.Default.
            builder.Append( (mapper ?? NameMapper.Default).GetName( type, options ) );
        }

        public static Visibility GetVisibility( TypeAttributes attributes )
        {
            // Masking keeps only the visibility bits; NotPublic (top level) and NestedAssembly
            // both reach the default branch and map to Assembly.
            switch ( attributes & TypeAttributes.VisibilityMask )
            {
                case TypeAttributes.Public:
                case TypeAttributes.NestedPublic:
                    return Visibility.Public;
                case TypeAttributes.NestedFamily:
                    return Visibility.Family;
                case TypeAttributes.NestedFamORAssem:
                    return Visibility.FamilyOrAssembly;
                case TypeAttributes.NestedFamANDAssem:
                    return Visibility.FamilyAndAssembly;
                case TypeAttributes.NestedPrivate:
                    return Visibility.Private;
                default:
                    return Visibility.Assembly;
            }
        }

        public static Visibility GetVisibility( MethodAttributes attributes )
        {
            // Private and PrivateScope (value 0) both reach the default branch and map to Private.
            switch ( attributes & MethodAttributes.MemberAccessMask )
            {
                case MethodAttributes.Public:
                    return Visibility.Public;
                case MethodAttributes.Family:
                    return Visibility.Family;
                case MethodAttributes.FamORAssem:
                    return Visibility.FamilyOrAssembly;
                case MethodAttributes.FamANDAssem:
                    return Visibility.FamilyAndAssembly;
                case MethodAttributes.Assembly:
                    return Visibility.Assembly;
                default:
                    return Visibility.Private;
            }
        }

        /// <summary>
        /// Field access bits have the same three-bit layout and values as method access bits, so
        /// the masked value is cast and handled by the method overload.
        /// </summary>
        public static Visibility GetVisibility( FieldAttributes attributes ) => GetVisibility( (MethodAttributes) (int) (attributes & FieldAttributes.FieldAccessMask) );

        /// <summary>
        /// Gets the reflection type of a named type: the type of that name in the reflection assembly of the type's
        /// assembly.
        /// </summary>
        public static Type GetSystemType( INamedType type, IAssembly assembly, BindingOptions bindingOptions )
        {
            // With no assembly, systemAssembly stays null and the lookup yields null.
            Assembly systemAssembly = assembly?.GetSystemAssembly( bindingOptions );
            string name = GetRuntimeName( type );
            // Passing false makes GetType return null instead of throwing when the name is not
            // found.
            Type result = systemAssembly?.GetType( name, false );
            // A missing type throws only when the caller did not ask for DontThrowException;
            // otherwise null is returned.
            if ( result == null && (bindingOptions & BindingOptions.DontThrowException) == 0 )
                throw new BindingException( string.Format( "Cannot get the reflection type of '{0}'.", name ) );

            return result;
        }

        public static string GetRuntimeName( INamedType type )
        {
            StringBuilder builder = new StringBuilder();
            // None leaves out the assembly name and uses '+' for nesting, e.g. Ns.Outer+Inner, the
            // form Assembly.GetType takes.
            type.WriteReflectionName( builder, ReflectionNameOptions.None, NameMapper.Default );
            return builder.ToString();
        }

        /// <summary>
        /// Hashing the runtime name ordinally gives the same code to a type definition and a type
        /// reference that carry the same name.
        /// </summary>
        public static int GetCanonicalHashCode( INamedType type ) => StringComparer.Ordinal.GetHashCode( GetRuntimeName( type ) );
    }
}
