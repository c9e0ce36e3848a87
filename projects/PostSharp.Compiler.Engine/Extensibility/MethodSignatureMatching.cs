using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The test that 100's MethodExtensions.FindOverride makes (declared in no part): whether a method or signature
    /// matches another that refers to it. Held out with the type signatures by Extensibility.props.
    /// </summary>
    public static class MethodSignatureMatching
    {
        /// <summary>
        /// Two methods match when they have the same name and resolve to the same definition (a method and a reference
        /// to it, seen from any module); signatures match when their calling convention, generic parameter count, return
        /// and parameter types are equal.
        /// </summary>
        public static bool DefinitionMatchesReference( this IMethodSignature definition, IMethodSignature reference, BindingOptions bindingOptions )
        {
            if ( definition is IMethod definitionMethod && reference is IMethod referenceMethod )
            {
                if ( definitionMethod.Name != referenceMethod.Name )
                    return false;

                MethodDefDeclaration left = definitionMethod.GetMethodDefinition( BindingOptions.DontThrowException );
                MethodDefDeclaration right = referenceMethod.GetMethodDefinition( BindingOptions.DontThrowException );
                if ( left != null && right != null )
                    return left == right;
            }

            return MethodSignature.Equals( definition, reference, bindingOptions );
        }
    }
}
