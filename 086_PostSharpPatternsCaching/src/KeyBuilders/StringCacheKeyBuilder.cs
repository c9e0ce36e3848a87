/*
 * Turns a method call or a single object into a text cache key. BuildMethodKey writes the
 * declaring type, a dot, the method name and a parenthesized list. That list holds the instance
 * (for non-static methods) followed by the arguments, and each entry goes through AppendArgument,
 * which wraps AppendObject output in braces. AppendObject writes the object's type, its hash code
 * and, for convertible values, its invariant-culture text, each after a tilde.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using PostSharp.Patterns.Caching.API;

namespace PostSharp.Patterns.Caching.KeyBuilders
{
    public sealed class StringCacheKeyBuilder : CacheKeyBuilder
    {
        /// <summary>
        /// For static Ns.Foo.Bar called with 5, the key is "Ns.Foo.Bar({System.Int32~5~5})".
        /// </summary>
        public override string BuildMethodKey( MethodInfo method, IEnumerable<object> arguments, object instance = null )
        {
            StringBuilder cacheKeyBuilder = new StringBuilder();
            
            AppendType( cacheKeyBuilder, method.DeclaringType );
            
            bool addComma = false;
            cacheKeyBuilder.Append( '.' );
            cacheKeyBuilder.Append( method.Name );
            cacheKeyBuilder.Append( '(' );

            // The instance takes the first slot, so one call on two instances yields different
            // keys when their hash codes differ.
            if ( !method.IsStatic )
                AppendArgument( cacheKeyBuilder, instance, ref addComma );

            foreach ( object argument in arguments )
                AppendArgument( cacheKeyBuilder, argument, ref addComma );

            cacheKeyBuilder.Append( ')' );

            return cacheKeyBuilder.ToString();
        }

        public override string BuildObjectKey( object o )
        {
            StringBuilder cacheKeyBuilder = new StringBuilder();
            AppendObject( cacheKeyBuilder, o );
            return cacheKeyBuilder.ToString();
        }

        /// <summary>
        /// addComma is passed by ref so its state carries across the instance call and every
        /// argument call.
        /// </summary>
        private static void AppendArgument( StringBuilder cacheKeyBuilder, object o, ref bool addComma )
        {
            // No comma separator for the first argument.
            if ( addComma )
                cacheKeyBuilder.Append( ", " );
            else
                addComma = true;

            if ( o == null )
            {
                // Null is written bare, without braces, because it has no type or hash code to
                // record.
                cacheKeyBuilder.Append( "null" );
                return;
            }

            cacheKeyBuilder.Append( '{' );
            AppendObject( cacheKeyBuilder, o );
            cacheKeyBuilder.Append( '}' );
        }

        private static void AppendType( StringBuilder cacheKeyBuilder, Type type )
        {
            cacheKeyBuilder.Append( type.FullName );

            if ( type.IsGenericType )
            {
                Type[] genericArguments = type.GetGenericArguments();
                AppendGenericArguments( cacheKeyBuilder, genericArguments );
            }
        }

        private static void AppendObject( StringBuilder cacheKeyBuilder, object o )
        {
            AppendType( cacheKeyBuilder, o.GetType() );
            cacheKeyBuilder.Append( '~' );
            // Keys stay equal across calls only if the object's GetHashCode returns the same value
            // each time.
            cacheKeyBuilder.Append( o.GetHashCode() );
            // Distinct values can share a hash code, so values that convert to a string add it.
            if ( o is IConvertible )
                cacheKeyBuilder.Append( '~' ).Append( Convert.ToString( o, CultureInfo.InvariantCulture ) );
        }

        private static void AppendGenericArguments( StringBuilder cacheKeyBuilder, Type[] genericArguments )
        {
            cacheKeyBuilder.Append( '<' );

            for ( int i = 0 ; i < genericArguments.Length ; i++ )
            {
                // Generic arguments are joined by a comma without a space, unlike method
                // arguments.
                if ( i > 0 )
                    cacheKeyBuilder.Append( ',' );

                AppendType( cacheKeyBuilder, genericArguments[i] );
            }

            cacheKeyBuilder.Append( '>' );
        }

    }
}
