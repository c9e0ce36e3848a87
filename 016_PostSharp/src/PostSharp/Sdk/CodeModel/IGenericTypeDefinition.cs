using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Denotes a generic type declaration (a type with parameters).
    /// </summary>
    public interface IGenericTypeDefinition : IGenericDefinition, INamedType
    {
        /// <summary>
        /// Gets a generic instance of a generic definition.
        /// </summary>
        /// <param name="genericMap">Map of the generic arguments.</param>
        IType GetGenericInstance(GenericMap genericMap);
    }
}
