/*
 * Declares a data-free attribute, applied at most once per method, property, field, parameter or
 * delegate.
 */
using System;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
internal sealed class MarkerAttribute : Attribute
{
	public MarkerAttribute()
	{
	}
}
