using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a type that has a name and can contain nested types.
    /// </summary>
    public interface INamedType : IType
    {
        /// <summary>
        /// Gets the collection of types nested in the current type.
        /// </summary>
        INamedTypeCollection NestedTypes { get; }
    }
}
