/*
 * A generic named type that can be instantiated from a generic map.
 */
namespace PostSharp.Sdk.CodeModel
{
    public interface IGenericTypeDefinition : IGenericDefinition, INamedType
    {
        IType GetGenericInstance( GenericMap genericMap );
    }
}
