#pragma warning disable 436
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that the attributed type or member is read-only.
    /// </summary>
    [global::System.AttributeUsageAttribute(global::System.AttributeTargets.Class | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    sealed class IsReadOnlyAttribute : global::System.Attribute
    {
    }
}
