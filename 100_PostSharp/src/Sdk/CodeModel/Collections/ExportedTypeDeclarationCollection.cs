/*
 * Keeps a module's exported type declarations, unique by name and in token order, and also offers
 * them as a read-only collection of ITypeDeclaration. On first lazy access it asks the owning
 * module's exported-type provider to import them, which requires the owner to be an
 * IModuleElement. Emit ordering is switched off.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Represents a collection of the types exported by a module.
    /// </summary>
    public sealed class ExportedTypeDeclarationCollection : UniquelyNamedTokenOrderedDeclarationCollection<ExportedTypeDeclaration>, IReadOnlyCollection<ITypeDeclaration>, IEnumerable<ITypeDeclaration>, IEnumerable
    {
        internal ExportedTypeDeclarationCollection(Declaration parent, string role)
            : base(parent, role) { }

        protected override bool RequiresEmitOrdering => false;

        protected override bool IsLazyLoadingSupported => true;

        protected override void DoLazyLoading()
        {
            ((IModuleElement) this.Owner).Module.ExportedTypeDeclarationProvider.ImportExportedTypes();
        }

        IEnumerator<ITypeDeclaration> IEnumerable<ITypeDeclaration>.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
