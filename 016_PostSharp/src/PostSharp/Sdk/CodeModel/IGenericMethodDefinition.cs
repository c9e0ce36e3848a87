using PostSharp.Sdk.CodeModel.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a generic method declaration.
    /// </summary>
    public interface IGenericMethodDefinition : IMethod, IGenericDefinition
    {
        /// <summary>
        /// Gets the generic instanciation of a generic method definition using
        /// a collection of type arguments..
        /// </summary>
        /// <param name="genericArguments"></param>
        IMethod GetGenericInstance( IList<ITypeSignature> genericArguments, BindingOptions bindingOptions );

        /// <summary>
        /// Builds the instance from a GenericMap instead of an explicit argument list, and takes no
        /// BindingOptions.
        /// </summary>
        IMethod GetGenericInstance( GenericMap genericMap );
    }
}
