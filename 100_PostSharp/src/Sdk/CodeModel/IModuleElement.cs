using PostSharp.Constraints;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A child of <see cref="IModule"/>.
    /// </summary>
    [InternalImplement]
    public interface IModuleElement
    {
        /// <summary>
        /// Gets a general identifier of the module in which the current <see cref="IElement"/>
        /// has been declared or resolved.
        /// </summary>
        ModuleDeclaration Module { get; }

        /// <summary>
        /// Gets the assembly in which the current element is declared.
        /// </summary>
        IAssembly DeclaringAssembly { get; }

        /// <summary>
        /// Creates new <see cref="IModuleElement"/> similar or identical to
        /// the current element.
        /// </summary>
        /// <param name="targetModule">A module where the element should be created and which
        /// can differ from the current <see cref="ModuleDeclaration"/>.</param>
        /// <returns>An <see cref="IModuleElement"/>.</returns>
        IModuleElement Translate( ModuleDeclaration targetModule );
    }
}
