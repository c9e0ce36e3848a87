/*
 * Wraps a type that carries the In custom modifier. When naking a type for assignment distance or
 * for method signature matching, this wrapper is skipped and naking continues on the inner type;
 * other options fall back to the base class behavior.
 */
using PostSharp.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    internal sealed class InParameterTypeSignature : CustomModifierTypeSignature
    {
        internal InParameterTypeSignature(CustomModifier customModifier, ITypeSignature innerType)
            : base(customModifier, innerType)
        {

        }

        internal override ITypeSignature GetNakedType( TypeNakingOptions options )
        {
            if ((options & (TypeNakingOptions.ForAssignmentDistance | TypeNakingOptions.ForMethodSignatureMatching)) != 0)
            {
                return ElementType.GetNakedType( options );
            }
            else
            {
                return base.GetNakedType( options );
            }
        }
    }
}
