/*
 * Declares the attribute that marks a class or struct as a custom handler the compiler builds
 * interpolated strings into.
 */
using System.Diagnostics.CodeAnalysis;
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false), ExcludeFromCodeCoverage]
	internal sealed class InterpolatedStringHandlerAttribute : Attribute
	{
		public InterpolatedStringHandlerAttribute()
		{
		}
	}
}
