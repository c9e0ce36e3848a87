/*
 * Declares the compiler-recognized attributes for nullable flow analysis and required members as
 * internal types in their standard namespace, so these annotations can be used within this
 * assembly. They carry no behavior of their own and are excluded from code coverage.
 */
namespace System.Diagnostics.CodeAnalysis;

[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false ), ExcludeFromCodeCoverage]
internal sealed class AllowNullAttribute : Attribute
{
    public AllowNullAttribute() { }
}

[AttributeUsage( AttributeTargets.Method, Inherited = false ), ExcludeFromCodeCoverage]
internal sealed class DoesNotReturnAttribute : Attribute
{
    public DoesNotReturnAttribute() { }
}

[AttributeUsage( AttributeTargets.Parameter, Inherited = false ), ExcludeFromCodeCoverage]
internal sealed class MaybeNullWhenAttribute : Attribute
{
    /// <summary>
    /// The stored value is the method return value under which the annotated parameter may be null.
    /// </summary>
    public MaybeNullWhenAttribute( bool returnValue ) => ReturnValue = returnValue;
    public bool ReturnValue { get; }
}

[AttributeUsage( AttributeTargets.Parameter, Inherited = false ), ExcludeFromCodeCoverage]
internal sealed class NotNullWhenAttribute : Attribute
{
    /// <summary>
    /// The stored value is the method return value under which the annotated parameter is known to
    /// be non-null.
    /// </summary>
    public NotNullWhenAttribute( bool returnValue ) => ReturnValue = returnValue;
    public bool ReturnValue { get; }
}

[AttributeUsage( AttributeTargets.Constructor, AllowMultiple = false, Inherited = false ), ExcludeFromCodeCoverage]
internal sealed class SetsRequiredMembersAttribute : Attribute
{
    public SetsRequiredMembersAttribute() { }
}
