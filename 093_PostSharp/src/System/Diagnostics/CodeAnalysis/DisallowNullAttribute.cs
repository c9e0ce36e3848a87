/*
 * Declares the attribute that tells nullable analysis null input is rejected, even for nullable
 * types.
 */
namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
	internal sealed class DisallowNullAttribute : Attribute
	{
		public DisallowNullAttribute()
		{
		}
	}
}
