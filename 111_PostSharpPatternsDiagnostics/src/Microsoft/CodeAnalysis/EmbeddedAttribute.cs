#pragma warning disable 436
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that the attributed type is to be embedded in consuming assemblies.
    /// </summary>
    [global::System.AttributeUsageAttribute(global::System.AttributeTargets.Class | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
