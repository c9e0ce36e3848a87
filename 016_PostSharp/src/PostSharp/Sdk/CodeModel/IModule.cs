namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Defines common members of <see cref="ModuleDeclaration"/> and <see cref="ModuleReference"/>.
    /// </summary>
    public interface IModule
    {
        /// <summary>
        /// Gets the name of the module.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the assembly to which the current module belongs.
        /// </summary>
        IAssembly Assembly { get; }
    }
}
