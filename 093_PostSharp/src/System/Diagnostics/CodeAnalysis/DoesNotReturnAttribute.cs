/*
 * Declares the attribute that tells nullable analysis a method does not return normally.
 */
namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false), ExcludeFromCodeCoverage]
	internal sealed class DoesNotReturnAttribute : Attribute
	{
		public DoesNotReturnAttribute()
		{
		}
	}
}
