namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// An element of reflection model.
    /// </summary>
    public interface ICloneableModuleElement : IModuleElement
    {
        /// <summary>
        /// Clones the current <see cref="IModuleElement"/> and adds it to a new <see cref="ModuleDeclaration"/>.
        /// </summary>
        /// <param name="targetModule">Target <see cref="ModuleDeclaration"/>.</param>
        ICloneableModuleElement Clone( ModuleDeclaration targetModule );
    }
}
