using PostSharp.Constraints;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents an assembly at the declaration level (<see cref="ModuleDeclaration"/>), as oppposed to the
    /// reference level (<see cref="IModule"/>).
    /// </summary>
    [InternalImplement]
    public interface IAssemblyDeclaration : IMetadataDeclaration, IAssemblyName, IWriteReflectionName
    {
        /// <summary>
        /// Translates the current <see cref="IAssemblyDeclaration"/> to a <paramref name="targetModule"/>.
        /// Of course this method will succeed only if the <paramref name="targetModule"/> if weakly
        /// typed. This operation is necessary when reattaching an orphan tree to a module.
        /// </summary>
        /// <param name="targetModule">The module to which to translate the current <see cref="IAssemblyDeclaration"/>.</param>
        /// <returns>A <see cref="IAssemblyDeclaration"/> (attached to <paramref name="targetModule"/>) that identifies the same assembly.</returns>
        IAssemblyDeclaration TranslateAssembly( ModuleDeclaration targetModule );
    }
}
