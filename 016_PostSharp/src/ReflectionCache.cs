/*
 * Caches reflection lookups in two levels. A BindingKey, built from the binding options and
 * optionally a generic map and type fragments, selects a ReflectionCacheEntry, whose Index maps
 * each requested item to its bound result. On a miss the supplied delegate runs once and its
 * result is stored, null included, so a failed lookup is not retried. The IgnoreCache option skips
 * both levels and calls the delegate directly.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;


internal class ReflectionCache
{
	private readonly Dictionary<BindingKey, ReflectionCacheEntry> caches = new Dictionary<BindingKey, ReflectionCacheEntry>();

	private T GetObjectWithCache<T>( object item, BindingKey key, BindingResolver<T> bindDelegate)
	{
		ReflectionCacheEntry cache = this.GetReflectionCache( key );
		object result;
		if ( ! cache.Index.TryGetValue( item, out result ) )
		{
			// The delegate gets the fragments and options back from the key, and those options no
			// longer include DontThrowException.
			result = bindDelegate( key.GetTypeArguments(), key.GetMethodArguments(), key.GetBindingOptions() );
			cache.Index.Add( item, result );
		}

		return (T) result;
	}

	ReflectionCacheEntry GetReflectionCache( BindingKey key )
	{
		ReflectionCacheEntry cache;
		if ( ! this.caches.TryGetValue ( key, out cache ) )
		{
			cache = new ReflectionCacheEntry( key, this );
			this.caches.Add( key, cache );		
		}

		return cache;
	}


	public T GetReflectionObject<T> ( object item, GenericMap genericMap, Type[] implementationTypeFragments, Type[] signatureTypeFragments, BindingOptions bindingFlags, BindingResolver<T> bindDelegate )
		where T:class
	{
		// This path skips the null check below, so it returns null without throwing whatever
		// DontThrowException says.
		if ( ( bindingFlags & BindingOptions.IgnoreCache ) != 0 )
		{
			return bindDelegate( implementationTypeFragments, signatureTypeFragments, bindingFlags );
		}
		else
		{
			BindingKey key = new BindingKey( GetEquivalentBindingFlags( bindingFlags ), genericMap, implementationTypeFragments, signatureTypeFragments );

			T returnValue = this.GetObjectWithCache<T>( item, key, bindDelegate );			
			
			// Example: if the delegate returns null and the options lack DontThrowException, this
			// call throws BindingException. Every later call for the same item and key throws too,
			// because the null stays cached.
			if ( returnValue == null && (bindingFlags & BindingOptions.DontThrowException) == 0)
				throw new BindingException( string.Format( "Cannot get the reflection object for '{0}'.", item ) );

			return returnValue;
		}

	}

	private static BindingOptions GetEquivalentBindingFlags( BindingOptions bindingFlags )
	{
		// We remove DontThrowException from the cache key because it has no effect.
		return bindingFlags & ~BindingOptions.DontThrowException;

	}


	public T GetReflectionObject<T> ( object item, BindingOptions bindingFlags, BindingFactory2<T> bindDelegate )
		where T:class
	{
		if ( ( bindingFlags & BindingOptions.IgnoreCache ) != 0 )
		{
			return bindDelegate( bindingFlags );
		}
		else
		{

			BindingKey key = new BindingKey( GetEquivalentBindingFlags( bindingFlags ) );

			ReflectionCacheEntry cache;
			cache = this.GetReflectionCache(key);

			object returnValue;
			if ( ! cache.Index.TryGetValue( item, out returnValue ) )
			{
				returnValue = bindDelegate( bindingFlags );
				cache.Index.Add( item, returnValue );
			}

			if ( returnValue == null && (bindingFlags & BindingOptions.DontThrowException) == 0)
				throw new BindingException( string.Format( "Cannot get the reflection object for '{0}'.", item ) );

			return (T) returnValue;
		}

	}
}
