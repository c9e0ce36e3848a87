/*
 * Declares the attribute telling the compiler that a constructor sets all required members itself.
 */
namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Constructor, Inherited = false, AllowMultiple = false), ExcludeFromCodeCoverage]
	internal sealed class SetsRequiredMembersAttribute : Attribute
	{
		public SetsRequiredMembersAttribute()
		{
		}
	}
}
