using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Internal operations on type signatures: writing IL text, writing binary signatures, and
    /// equality that depends on options. Equals with BindingOptions such as
    /// IgnoreProcessorArchitecture or RequireEquality can disagree with plain IEquatable equality,
    /// so pass the options the caller needs.
    /// </summary>
    internal interface ITypeSignatureInternal : ITypeSignature
    {
        /// <summary>
        /// Writes the IL representation of the reference to the target <see cref="ILWriter"/>.
        /// </summary>
        /// <param name="writer">The <see cref="ILWriter"/> to which the IL code is written.</param>
        /// <param name="options"> </param>
        void WriteILReference(ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options);

        /// <summary>
        /// Writes down the binary representation of the current
        /// <see cref="ITypeSignature"/>.
        /// </summary>
        /// <param name="bufferWriter">A buffer to which the signature has to be written.</param>
        /// <param name="moduleWriter">The module writer into which the signature has to be written.
        /// May be <c>null</c> if the method signature will not be added the assembly.
        /// The <see cref="ModuleWriter.ValidationContext"/> property is
        /// used to determine what kind of validation should be performed for this object.</param>
        void Write(BufferWriter bufferWriter, ModuleWriter moduleWriter);


        /// <summary>
        /// Supplies the value-type status from outside when the signature alone cannot tell.
        /// IsValueTypeSafe returns null in that case.
        /// </summary>
        void SetIsValueType(bool isValueType);

        /// <summary>
        /// Determine if two types are equal, taking into account the equality options
        /// in <see cref="System.Collections.Generic.IEqualityComparer{T}"/>.
        /// </summary>
        /// <param name="reference">The other type reference.</param>
        /// <param name="options">The equality options, a combination of <see cref="BindingOptions"/>.</param>
        /// <returns></returns>
        bool Equals(ITypeSignature reference, BindingOptions options);


        /// <summary>
        /// Determines the distance that separates a derived type from the current (base) type.
        /// </summary>
        int GetAssignmentDistance(ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap);
    }
}
