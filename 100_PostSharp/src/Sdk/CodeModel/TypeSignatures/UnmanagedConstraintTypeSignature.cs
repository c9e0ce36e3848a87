/*
 * Wraps a type that carries the unmanaged-constraint custom modifier; it overrides nothing, so it
 * behaves exactly like CustomModifierTypeSignature.
 */
using PostSharp.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    internal sealed class UnmanagedConstraintTypeSignature : CustomModifierTypeSignature
    {
        internal UnmanagedConstraintTypeSignature(CustomModifier customModifier, ITypeSignature innerType)
            : base(customModifier, innerType)
        {

        }

    }
}
