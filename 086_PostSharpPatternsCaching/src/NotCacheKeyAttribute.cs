using System;

namespace PostSharp.Patterns.Caching;

/// <summary>
/// Indicates that an argument of a method should not be considered as part of the caching key when
/// deciding whether the <see cref="T:PostSharp.Patterns.Caching.CacheAttribute" /> or <see cref="N:PostSharp.Patterns.Caching.ValueAdapters" /> can
/// return a previously cached value for the method. This attribute is most useful for methods
/// decorated with <see cref="T:PostSharp.Patterns.Caching.CacheKeyDimensionsAttribute" />.
/// </summary>
/// <example>
/// <code>
/// [Cache(), CacheKeyDimensions("userId")]
/// public List&lt;CreditCard> GetCreditCards( int userId, [NotCacheKey] ILogger logger );
/// </code>
/// </example>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class NotCacheKeyAttribute : Attribute
{
}
