namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A module element that can be duplicated. See the <see cref="Clone"/> method.
    /// </summary>
    public interface ICloneableModuleElement : IModuleElement
    {
        /// <summary>
        /// Creates a new object of identical type and value as the current object.
        /// Unlike <see cref="Translate(ModuleDeclaration)"/>, the method never returns
        /// the original object.
        /// </summary>
        /// <param name="targetModule">The module where the object should be cloned.</param>
        /// <returns>A new instance of the object.</returns>
        ICloneableModuleElement Clone( ModuleDeclaration targetModule );
    }
}
