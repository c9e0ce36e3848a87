using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A declaration or a reflection object that the code model cannot bind.
    /// </summary>
    [Serializable]
    public class BindingException : Exception
    {
        public BindingException()
        {
        }

        public BindingException( string message ) : base( message )
        {
        }

        public BindingException( string message, Exception innerException ) : base( message, innerException )
        {
        }
    }

    /// <summary>
    /// Matching of members by name and signature, shared by the member collections and the lookups of the module.
    /// </summary>
    internal static class MemberLookup
    {
        public static bool TypeMatches( ITypeSignature a, ITypeSignature b )
        {
            if ( ReferenceEquals( a, b ) )
                return true;
            if ( a == null || b == null )
                return false;
            if ( a.Equals( b ) || b.Equals( a ) )
                return true;

            // An intrinsic (int, string…) and the core library's type seen as a definition or a reference.
            if ( (a.TypeSignatureElementKind == TypeSignatureElementKind.Intrinsic && IsNamed( b )) ||
                 (b.TypeSignatureElementKind == TypeSignatureElementKind.Intrinsic && IsNamed( a )) )
                return string.Equals( a.GetReflectionName(), b.GetReflectionName(), StringComparison.Ordinal );

            // The same type seen from two modules (a definition and a reference to it).
            return IsNamed( a ) && IsNamed( b ) && string.Equals( GetQualifiedName( a ), GetQualifiedName( b ), StringComparison.Ordinal );
        }

        private static bool IsNamed( ITypeSignature type ) => type.TypeSignatureElementKind is TypeSignatureElementKind.TypeDef or TypeSignatureElementKind.TypeRef;

        /// <summary>
        /// Name of a named type with the simple name of its assembly (<c>Ns.Outer+Inner, Assembly</c>).
        /// </summary>
        public static string GetQualifiedName( ITypeSignature type )
        {
            StringBuilder builder = new StringBuilder();
            type.WriteReflectionName( builder, ReflectionNameOptions.None );
            if ( type is INamedType namedType && namedType.DeclaringAssembly != null )
                builder.Append( ", " ).Append( namedType.DeclaringAssembly.Name );
            return builder.ToString();
        }

        public static bool SignatureMatches( IMethodSignature method, IMethodSignature signature, BindingOptions options = BindingOptions.Default )
        {
            if ( ReferenceEquals( method, signature ) )
                return true;

            if ( method.ParameterCount != signature.ParameterCount || method.GenericParameterCount != signature.GenericParameterCount )
                return false;

            if ( (options & BindingOptions.RespectCallingConvention) != 0 && method.CallingConvention != signature.CallingConvention )
                return false;

            for ( int i = 0; i < method.ParameterCount; i++ )
            {
                if ( !TypeMatches( method.GetParameterType( i ), signature.GetParameterType( i ) ) )
                    return false;
            }

            return (options & BindingOptions.IgnoreReturnType) != 0 || TypeMatches( method.ReturnType, signature.ReturnType );
        }

        public static IMethod FindMethod<T>( IEnumerable<T> candidates, IMethodSignature signature, BindingOptions options, string name, object owner )
            where T : IMethod
        {
            foreach ( T candidate in candidates )
            {
                if ( signature == null || SignatureMatches( candidate, signature, options ) )
                    return candidate;
            }

            return NotFound<IMethod>( options, "method", name, owner );
        }

        public static T NotFound<T>( BindingOptions options, string kind, string name, object owner ) where T : class
        {
            if ( (options & (BindingOptions.DontThrowException | BindingOptions.OnlyExisting)) != 0 )
                return null;

            throw new BindingException( string.Format( CultureInfo.InvariantCulture, "Cannot find the {0} '{1}' in '{2}'.", kind, name, owner ) );
        }
    }
}
