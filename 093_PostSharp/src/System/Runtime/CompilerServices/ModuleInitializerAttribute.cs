/*
 * Declares the attribute marking a method that the runtime runs as its module's initializer.
 */
using System.Diagnostics.CodeAnalysis;
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false), ExcludeFromCodeCoverage]
	internal sealed class ModuleInitializerAttribute : Attribute
	{
		public ModuleInitializerAttribute()
			: base()
		{
		}
	}
}
