/*
 * Declares the attribute that lets a method, property or ref parameter return references escaping
 * their normal scope.
 */
namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter, Inherited = false, AllowMultiple = false), ExcludeFromCodeCoverage]
	internal sealed class UnscopedRefAttribute : Attribute
	{
		public UnscopedRefAttribute()
		{
		}
	}
}
