using PostSharp.Constraints;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// An element of reflection model.
    /// </summary>
    [InternalImplement]
    public interface IModuleElement
    {
        /// <summary>
        /// Gets a <see cref="ModuleDeclaration"/> object representing the module
        /// to which the current element belongs.
        /// </summary>
        ModuleDeclaration Module { get; }

        /// <summary>
        /// Gets an <see cref="IAssembly"/> object representing
        /// the assembly to which the current element belongs.
        /// </summary>
        IAssembly DeclaringAssembly { get; }

        /// <summary>
        /// Translates the declaration into a given module.
        /// </summary>
        /// <param name="targetModule">Target module.</param>
        /// <returns>Equivalent declaration in the target module.</returns>
        IModuleElement Translate( ModuleDeclaration targetModule );
    }
}
