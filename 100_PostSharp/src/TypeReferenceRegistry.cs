/*
 * Caches the results of binding delegates in two levels. The outer level is keyed by a CacheKey,
 * built from the binding options with NoFileAccess removed and, for one overload, the execution
 * contexts and target framework. The inner level is keyed by the caller's object. Null results are
 * cached too, so a failed lookup isn't retried until Clear runs. A null result throws unless
 * DontThrowException is set, and IgnoreCache skips both the cache and that check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PostSharp.Sdk.CodeModel;

/// <summary>
/// Keeps a map between type references and the <see cref="Object"/> that are either target of the references, or
/// referenced by this object.
/// </summary>
internal class TypeReferenceRegistry
{
    private readonly Dictionary<CacheKey, CacheEntry> cache = new Dictionary<CacheKey, CacheEntry>();

    internal void Clear()
    {
        this.cache.Clear();
    }

    private T BindReference<T>( object key, CacheKey index, BindingDelegate<T> target )
        where T : class
    {
        // Gets or creates the entry for this key, then runs the delegate only on a miss, keeping
        // its result, null included.
        CacheEntry entry = this.GetCacheEntry( index );

        object cookie;
        if ( !entry.Cache.TryGetValue( key, out cookie ) )
        {
        	cookie = target( index.ModuleExecutionContexts, index.TargetFramework, index.BindingOptions );
            entry.Cache.Add( key, cookie );
        }

        return (T) cookie;
    }

    private CacheEntry GetCacheEntry( CacheKey index )
    {
        CacheEntry value;

        if ( !this.cache.TryGetValue( index, out value ) )
        {
            // The entry is created lazily and is given this registry along with its key.
            value = new CacheEntry( index, this );
            this.cache.Add( index, value );
        }

        return value;
    }

    public T BindReference<T>( 
		object key, Type[] moduleExecutionContexts, Type[] targetFramework, BindingOptions bindingOptions, BindingDelegate<T> target )
        where T : class
    {
        if ( ( bindingOptions & BindingOptions.IgnoreCache ) != 0 )
        {
            // With IgnoreCache the delegate's result is returned as is, and a null result doesn't
            // throw.
            return target( moduleExecutionContexts, targetFramework, bindingOptions );
        }

        // For example, NoFileAccess|DontThrowException gives the same key as DontThrowException
        // alone, so the two requests share one entry.
        CacheKey index = new CacheKey( GetBindingOptions( bindingOptions ), moduleExecutionContexts, targetFramework );

        T value = BindReference<T>( key, index, target );

        // A null result, whether fresh or cached, throws unless DontThrowException is set.
        if ( value == null && ((bindingOptions & BindingOptions.DontThrowException ) == 0 ) )
        {
            throw new BindingException( 
				string.Format( CultureInfo.InvariantCulture, "Cannot get the reflection object for '{0}'.", key ) );
        }

        return value;
    }

    private static BindingOptions GetBindingOptions( BindingOptions bindingOptions )
    {
        return bindingOptions & ~BindingOptions.NoFileAccess;
    }

    public T BindReference<T>( object key, BindingOptions bindingOptions, CustomBindingDelegate<T> target )
        where T : class
    {
        if ( ( bindingOptions & BindingOptions.IgnoreCache ) != 0 )
        {
            return target( bindingOptions );
        }

        // This overload's key holds only the options, so all its callers with the same options
        // share one inner map.
        CacheEntry entry = this.GetCacheEntry( new CacheKey( GetBindingOptions( bindingOptions ) ) );

        object cookie;
        if ( !entry.Cache.TryGetValue( key, out cookie ) )
        {
            cookie = target( bindingOptions );
            entry.Cache.Add( key, cookie );
        }

	    if ( cookie == null && ( ( bindingOptions & BindingOptions.DontThrowException ) == 0 ) )
		{
			throw new BindingException(
				string.Format( CultureInfo.InvariantCulture, "Cannot get the reflection object for '{0}'.", key ) );
		}

		return (T)cookie;
    }
}
