/*
 * Declares the attribute stating that a return value, field, property or parameter may be null
 * despite its type.
 */
namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
	internal sealed class MaybeNullAttribute : Attribute
	{
		public MaybeNullAttribute()
		{
		}
	}
}
