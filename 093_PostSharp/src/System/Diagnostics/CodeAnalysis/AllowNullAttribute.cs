/*
 * Declares the attribute that nullable analysis reads to allow null input on non-nullable members.
 */
namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
	internal sealed class AllowNullAttribute : Attribute
	{
		public AllowNullAttribute()
		{
		}
	}
}
