/*
 * A generic definition that also exposes its generic parameter declarations as a collection.
 */
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface IGenericDefinitionDefinition : IGenericDefinition
    {
        GenericParameterDeclarationCollection GenericParameters { get; }

    }
}
