/*
 * Declares the attribute stating that a value is non-null on exit, even when its type allows null.
 */
namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false), ExcludeFromCodeCoverage]
	internal sealed class NotNullAttribute : Attribute
	{
		public NotNullAttribute()
		{
		}
	}
}
