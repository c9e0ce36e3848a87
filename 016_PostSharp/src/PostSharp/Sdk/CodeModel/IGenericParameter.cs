using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Defines a generic argument of a generic type definition or method definition.
    /// </summary>
    /// <remarks>
    /// An <see cref="IGenericParameter"/> element is always wrapped by a <see cref="ITypeSignature"/>
    /// object in order to be a <see cref="GenericParameterTypeSignature"/> or a <see cref="GenericParameterMethodSignature"/>.
    /// </remarks>
    public interface IGenericParameter : ITypeSignature, IModuleElement
    {
        /// <summary>
        /// Gets the <see cref="GenericParameterKind"/>, i.e. whether this generic parameter
        /// belongs to a generic type or to a generic method.
        /// </summary>
        GenericParameterKind Kind { get; }

        /// <summary>
        /// Gets the ordinal of the <see cref="GenericParameter"/> in its declaring
        /// element.
        /// </summary>
        int Ordinal { get; }

        /// <summary>
        /// Gets a <see cref="GenericParameterTypeSignature"/> or a <see cref="GenericParameterMethodSignature"/>
        /// that is a reference to the current element.
        /// </summary>
        GenericParameterTypeSignature GetReference();
    }
}
