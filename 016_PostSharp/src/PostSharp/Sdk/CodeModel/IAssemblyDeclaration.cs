using PostSharp.Constraints;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents an AssemblyDeclaration.
    /// </summary>
    [InternalImplement]
    public interface IAssemblyDeclaration : IAssemblyName, IMetadataDeclaration, IWriteReflectionName
    {
        /// <summary>
        /// Translate the assembly in another module.
        /// </summary>
        /// <param name="targetModule">A module instance into which the assembly 
        /// must be translated</param>
        /// <returns>An equivalent assembly reference that can be used in the
        /// target module.</returns>
        new IAssemblyDeclaration TranslateAssembly(ModuleDeclaration targetModule);
    }
}
