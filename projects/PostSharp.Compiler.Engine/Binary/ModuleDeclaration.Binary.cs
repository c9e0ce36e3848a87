using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The module's unmanaged (Win32) resources, which 100's PE writer writes into the resource section.
    /// </summary>
    public sealed partial class ModuleDeclaration
    {
        private List<UnmanagedResource> unmanagedResources;

        /// <summary>
        /// Gets the unmanaged resources of the module: those of the image it was read from (read when first asked
        /// for), to which resources may be added or from which they may be removed.
        /// </summary>
        public List<UnmanagedResource> UnmanagedResources
            => this.unmanagedResources ??= this.ModuleReader != null
                                               ? this.ModuleReader.PeReader.ReadUnmanagedResources()
                                               : new List<UnmanagedResource>();
    }
}
