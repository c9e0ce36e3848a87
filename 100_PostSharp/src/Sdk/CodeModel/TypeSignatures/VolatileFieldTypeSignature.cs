/*
 * Wraps a type that carries the volatile custom modifier. Only naking for assignment distance
 * skips the wrapper and continues on the inner type. Any other options, including method signature
 * matching, use the base class behavior.
 */
using PostSharp.CodeModel;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    internal sealed class VolatileFieldTypeSignature : CustomModifierTypeSignature
    {
        internal VolatileFieldTypeSignature(CustomModifier customModifier, ITypeSignature innerType)
            : base(customModifier, innerType)
        {
           
        }

        internal override ITypeSignature GetNakedType( TypeNakingOptions options )
        {
            if ((options & TypeNakingOptions.ForAssignmentDistance) != 0)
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
