/*
 * Memoizes reflection objects in a two-level dictionary. The first level maps a context key, made
 * of the binding options and generic arguments, to a ReflectionBindingContext. That context's
 * Objects dictionary maps each declaration to the object its factory produced. IgnoreCache skips
 * both lookup and storage. Failed, null results are cached like any other and throw unless
 * DontThrowException is set.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Binding
{
#pragma warning disable CA1822 // Mark members as static
    internal class ReflectionBindingCache
    {
        private readonly Dictionary<ReflectionBindingContextKey, ReflectionBindingContext> contexts =
            new Dictionary<ReflectionBindingContextKey, ReflectionBindingContext>();

        /// <summary>
        /// Drops every context at once, so each declaration is rebuilt by its factory on next
        /// request.
        /// </summary>
        internal void Compact()
        {
            this.contexts.Clear();
        }

        /// <summary>
        /// The factory runs only on a miss; its result is stored even when null, so a failed
        /// binding is not retried until Compact.
        /// </summary>
        private T GetObject<T>( object declaration, ReflectionBindingContextKey contextKey, GetGenericReflectionObjectDelegate<T> createObjectFunc )
        {
            ReflectionBindingContext context = this.GetContext( contextKey );

            object? result;

            if ( !context.Objects.TryGetValue( declaration, out result ) )
            {
                result = createObjectFunc( contextKey.GenericTypeArguments, contextKey.GenericMethodArguments, contextKey.BindingOptions );
                context.Objects.Add( declaration, result );
            }

            return (T) result;
        }

        private ReflectionBindingContext GetContext( ReflectionBindingContextKey contextKey )
        {
            ReflectionBindingContext? result;
            if ( !this.contexts.TryGetValue( contextKey, out result ) )
            {
                result = new ReflectionBindingContext( contextKey, this );
                this.contexts.Add( contextKey, result );
            }

            return result;
        }

        public T GetObject<T>( object declaration, Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions options,
                             GetGenericReflectionObjectDelegate<T> createObjectFunc )
            where T : class
        {
            // Bypassed calls neither read nor fill the cache.
            if ( ( options & BindingOptions.IgnoreCache ) != 0 )
            {
                return createObjectFunc( genericTypeArguments, genericMethodArguments, options );
            }

            ReflectionBindingContextKey contextKey = new ReflectionBindingContextKey( MaskBindingOptions( options ), genericTypeArguments, genericMethodArguments );

            T result = this.GetObject( declaration, contextKey, createObjectFunc );

            // The check runs on cached results too, so a remembered null throws again on each
            // request without DontThrowException.
            if ( result == null && ( options & BindingOptions.DontThrowException ) == 0 )
            {
                throw new BindingException( string.Format( CultureInfo.InvariantCulture, "Cannot get the reflection object for '{0}'.", declaration ) );
            }

            return result;
        }

        /// <summary>
        /// Removes IgnoreCache from the options used in context keys.
        /// </summary>
        private static BindingOptions MaskBindingOptions( BindingOptions options )
        {
            return options & ~BindingOptions.IgnoreCache;
        }

        public T GetObject<T>( object key, BindingOptions options, GetReflectionObjectDelegate<T> createObjectFunc )
            where T : class
        {
            if ( ( options & BindingOptions.IgnoreCache ) != 0 )
            {
                return createObjectFunc( options );
            }

            ReflectionBindingContext context = this.GetContext( new ReflectionBindingContextKey( MaskBindingOptions( options ) ) );
            object? result;

            if ( !context.Objects.TryGetValue( key, out result ) )
            {
                result = createObjectFunc( options );

                context.Objects.Add( key, result );
            }

            if ( result == null && ( options & BindingOptions.DontThrowException ) == 0 )
            {
                throw new BindingException( string.Format( CultureInfo.InvariantCulture, "Cannot get the reflection object for '{0}'.", key ) );
            }

            return (T) result;
        }
    }
}
