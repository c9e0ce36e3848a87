using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Kind and Ordinal together identify a parameter. Ordinal 0 of a type and ordinal 0 of one of
    /// its methods are different parameters.
    /// </summary>
    public interface IGenericParameter : ITypeSignature, IVisitable<ITypeSignature>
    {
        /// <summary>
        /// Gets the kind of the constructed type, i.e. <see cref="GenericParameterKind.Type"/> if it is a
        /// declaration of a parameter of a generic type, i.e. <see cref="GenericParameterKind.Method"/> if
        /// it is a declaration of a generic parameter of a generic method.
        /// </summary>
        GenericParameterKind Kind { get; }

        /// <summary>
        /// Gets the ordinal of the type declared.
        /// </summary>
        int Ordinal { get; }

        GenericParameterTypeSignature GetReference();
    }
}
