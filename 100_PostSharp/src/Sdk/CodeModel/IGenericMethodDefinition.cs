/*
 * A generic method definition that lists its method specifications. It builds a generic instance
 * either from an explicit argument list with binding options or from a generic map.
 */
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface IGenericMethodDefinition : IMethod, IGenericDefinition
    {
        MethodSpecDeclarationCollection MethodSpecs { get; }

        /// <summary>
        /// Gets a generic-instance of the current method.
        /// </summary>
        IMethod GetGenericInstance( IList<ITypeSignature> genericArguments, BindingOptions bindingOptions );

        IMethod GetGenericInstance( GenericMap genericMap );
    }
}
