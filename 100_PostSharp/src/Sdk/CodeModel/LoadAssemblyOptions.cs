using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Options applicable when loading an assembly.
    /// </summary>
    /// <seealso cref="IDomain.LoadAssembly(IAssemblyName,LoadAssemblyOptions)"/>
    [Flags]
    public enum LoadAssemblyOptions

    {
        /// <summary>
        /// The whole assembly is imported.
        /// </summary>
        None = 0,

        /// <summary>
        /// Indicates that all references are imported recursively. Note that
        /// a referenced assembly may have been loaded in weak mode according
        /// to <see cref="MetadataOnly"/>.
        /// </summary>
        LazyLoading = 0x0001,

        /// <summary>
        /// An independent bit that combines with LazyLoading, giving 3 when both are set. The
        /// LazyLoading summary refers to it for weakly loaded references.
        /// </summary>
        MetadataOnly = 0x0002,
    }
}
