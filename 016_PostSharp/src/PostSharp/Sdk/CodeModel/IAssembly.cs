using PostSharp.Constraints;
using PostSharp.Reflection;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a CLR assembly. There is no strict relationship between the
    /// notion of assembly and the notion of <see cref="ModuleDeclaration"/>.
    /// An assembly can contain either 0 or 1 <see cref="ModuleDeclaration"/>, but a 
    /// <see cref="ModuleDeclaration"/> can be related to 0..n assemblies.
    /// </summary>
    [InternalImplement]
    public interface IAssembly : IAssemblyName, ITaggable
    {
        /// <summary>
        /// Gets the current <see cref="Assembly"/> instance, or a valid fallback.
        /// </summary>
        /// <returns>Returns the currently loaded <see cref="Assembly"/> or a fallback assembly instance.</returns>
        Assembly GetSystemAssembly();

        /// <summary>
        /// Gets the current <see cref="Assembly"/> instance, or a valid fallback.
        /// </summary>
        /// <param name="options">Binding options</param>
        /// <returns>Returns the currently loaded <see cref="Assembly"/> or a fallback assembly instance.</returns>
        Assembly GetSystemAssembly(BindingOptions options);

        /// <summary>
        /// Gets the low-level <see cref="AssemblyEnvelope"/> representing the current assembly.
        /// </summary>
        /// <returns>The assembly envelope.</returns>
        AssemblyEnvelope GetAssemblyEnvelope();

        /// <summary>
        /// Gets the low-level <see cref="AssemblyEnvelope"/> representing the current assembly.
        /// </summary>
        /// <param name="bindingOptions">Binding options</param>
        /// <returns>The assembly envelope.</returns>
        AssemblyEnvelope GetAssemblyEnvelope(BindingOptions bindingOptions);

        /// <summary>
        /// Gets the declaration of the current assembly, if any. If this method is used
        /// in compile-time, the current representation of the assembly reflects the latest
        /// modifications applied to the assembly.
        /// </summary>
        IAssemblyDeclaration AssemblyDeclaration { get; }
    }
}
