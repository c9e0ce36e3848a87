namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A module, i.e a DLL or EXE.
    /// </summary>
    public interface IModule
    {
        /// <summary>
        /// Name of the module, for instance "MyModule.dll".
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The assembly to which this module belongs.
        /// </summary>
        IAssembly Assembly { get; }


    }
}
