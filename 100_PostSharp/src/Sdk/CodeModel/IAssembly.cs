using System.Reflection;
using PostSharp.Constraints;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// This is the reference-level view of an assembly, and AssemblyDeclaration gives the
    /// declaration-level view of the same assembly. Both Get methods default to
    /// BindingOptions.Default, which may throw BindingException.
    /// </summary>
    [InternalImplement]
    public interface IAssembly : IAssemblyName, ITaggable, IElement
    {
        /// <summary>
        /// Gets the corresponding <see cref="Assembly"/>.
        /// </summary>
        /// <returns>A <see cref="Assembly"/> object.</returns>
        Assembly GetSystemAssembly(BindingOptions options = BindingOptions.Default);

        /// <summary>
        /// Gets the <see cref="AssemblyEnvelope"/> corresponding to the current <see cref="IAssembly"/>.
        /// </summary>
        /// <param name="bindingOptions">Binding options.</param>
        /// <returns>The <see cref="AssemblyEnvelope"/> corresponding to the current <see cref="IAssembly"/>.</returns>
        AssemblyEnvelope GetAssemblyEnvelope( BindingOptions bindingOptions = BindingOptions.Default );

        IAssemblyDeclaration AssemblyDeclaration { get; }

    }
}
