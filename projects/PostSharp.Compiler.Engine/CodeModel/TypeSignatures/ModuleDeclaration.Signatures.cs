using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    partial class ModuleDeclaration
    {
        /// <summary>
        /// The intrinsic signatures of the module, by <see cref="IntrinsicType"/> (<see cref="IntrinsicTypeSignature.GetInstance"/>).
        /// </summary>
        internal readonly IntrinsicTypeSignature[] IntrinsicTypeSignatures = new IntrinsicTypeSignature[(int) IntrinsicType.Token + 1];

        /// <summary>
        /// The references to generic type parameters of the module, by ordinal (<see cref="GenericParameterTypeSignature.GetInstance"/>).
        /// </summary>
        internal readonly List<GenericParameterTypeSignature> GenericTypeParameterSignatures = new List<GenericParameterTypeSignature>();

        /// <summary>
        /// The references to generic method parameters of the module, by ordinal.
        /// </summary>
        internal readonly List<GenericParameterTypeSignature> GenericMethodParameterSignatures = new List<GenericParameterTypeSignature>();
    }
}
