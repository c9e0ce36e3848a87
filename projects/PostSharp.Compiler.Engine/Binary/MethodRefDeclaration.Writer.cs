using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A method reference is a generic method definition as seen from this module (the generic method of its method
    /// specifications, which the module writer writes as the specifications' method).
    /// </summary>
    public sealed partial class MethodRefDeclaration : IGenericMethodDefinition
    {
        /// <summary>
        /// Gets or sets, for the reference of a call site with a variable argument list, the index of its first variable
        /// parameter in <c>ParameterTypes</c> (where the module writer writes the sentinel); <c>-1</c> otherwise.
        /// </summary>
        internal int VariableParametersStart { get; set; } = -1;

        public IGenericParameter GetGenericParameter( int ordinal ) => this.Module.Cache.GetGenericParameter( ordinal, GenericParameterKind.Method );

        public IMethod GetGenericInstance( IList<ITypeSignature> genericArguments, BindingOptions bindingOptions )
            => DeclarationSignatures.GetMethodSpecification( this, genericArguments, bindingOptions );

        public IMethod GetGenericInstance( GenericMap genericMap )
            => DeclarationSignatures.GetMethodSpecification( this, genericMap.GetGenericMethodParameters(), BindingOptions.Default );
    }
}
