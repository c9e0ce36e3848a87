using PostSharp.Sdk.Binary;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Options passed to Equals, such as IgnoreProcessorArchitecture, can make assemblies that
    /// differ only in processor architecture compare equal.
    /// </summary>
    internal interface IAssemblyInternal : IAssembly
    {
        void WriteILReference( ILWriter writer );

        /// <summary>
        /// Determine if two assemblies are equal, taking into account the equality options
        /// in <see cref="System.Collections.Generic.IEqualityComparer{T}"/>.
        /// </summary>
        /// <param name="assembly">Another assembly.</param>
        /// <param name="options">Options controling the type comparison.</param>
        /// <returns></returns>
        bool Equals( IAssembly assembly, BindingOptions options );
    }
}
