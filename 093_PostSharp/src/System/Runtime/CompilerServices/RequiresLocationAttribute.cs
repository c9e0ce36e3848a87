/*
 * Declares the compiler's attribute for ref readonly parameters, hidden from editor completion by
 * EditorBrowsableState.Never.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal sealed class RequiresLocationAttribute : Attribute
	{
		public RequiresLocationAttribute()
		{
		}
	}
}
