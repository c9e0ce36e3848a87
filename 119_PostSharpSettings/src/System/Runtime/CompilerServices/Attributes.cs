/*
 * Declares internal copies of compiler-recognized attributes for interpolated-string handlers,
 * module initializers and required members, so the compiler can find them by full name in this
 * assembly.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false ), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class InterpolatedStringHandlerAttribute : Attribute
{
    public InterpolatedStringHandlerAttribute() { }
}

[AttributeUsage( AttributeTargets.Method, Inherited = false ), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class ModuleInitializerAttribute : Attribute
{
    /// <summary>
    /// Marks a method that runs when the module is first loaded.
    /// </summary>
    public ModuleInitializerAttribute() { }
}

[AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false ), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class RequiredMemberAttribute : Attribute
{
    public RequiredMemberAttribute() { }
}
