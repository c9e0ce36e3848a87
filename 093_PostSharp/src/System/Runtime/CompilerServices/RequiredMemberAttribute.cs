using System.Diagnostics.CodeAnalysis;
// Note: not in the System.Diagnostics.CodeAnalysis namespace so that file-local copies can be included in lang-version preview builds
namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// This attribute is part of the language/runtime handshake for required members:
	/// Language sets this attribute, runtime is aware of it. 
	///
	/// If a runtime is unaware of the required members code gen attribute:
	/// 1) The 'required' modifier will be treated as an 'obsolete' (Error that cannot be suppressed).
	/// 2) The SetsRequiredMembers attribute will be treated as an 'obsolete' (Warning) suppressed on constructors.
	///
	/// Use the next attribute to opt into this handshake:
	/// <see cref="CompilerFeatureRequiredAttribute"/>
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property, Inherited = false, AllowMultiple = false), ExcludeFromCodeCoverage]
	internal sealed class RequiredMemberAttribute : Attribute
	{
		public RequiredMemberAttribute()
		{
		}
	}
}
