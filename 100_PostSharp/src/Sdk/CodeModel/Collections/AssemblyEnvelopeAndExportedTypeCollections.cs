/*
 * Two sealed collection types for the code model. Assembly envelopes are only added directly, so
 * asking them to lazy-load throws. Exported type declarations are filled on first demand by the
 * owning module's exported-type provider. They keep no emit ordering even though their base class
 * orders them by token.
 */
namespace PostSharp.Sdk.CodeModel.Collections
{
    using System;
    using PostSharp.Collections;
    using System.Diagnostics;
    using PostSharp.Sdk.CodeModel.Helpers;
    using PostSharp.Sdk.CodeModel;
    /// <summary>
    /// Represents a collection of <see cref="AssemblyEnvelope"/> instances.
    /// </summary>
    [DebuggerDisplay("{GetType().Name}, Count={Count}")]
    public sealed class AssemblyEnvelopeCollection : NonUniquelyNamedElementCollection<AssemblyEnvelope>
    {
        internal AssemblyEnvelopeCollection(Element parent, string role)
            : base(parent, role, true)
        {
        }

        protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }

        /// <summary>
        /// Not reached in normal use, because IsLazyLoadingSupported returns false for this
        /// collection.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Represents a collection of <see cref="ExportedTypeDeclaration"/> instances.
    /// </summary>
    public sealed class ExportedTypeDeclarationCollection : UniquelyNamedTokenOrderedDeclarationCollection<ExportedTypeDeclaration>
    {
        internal ExportedTypeDeclarationCollection(Declaration parent, string role)
            : base(parent, role)
        {
        }

        /// <summary>
        /// Exported types are token ordered by the base class, but this override turns off ordering
        /// when emitting.
        /// </summary>
        protected override bool RequiresEmitOrdering
        {
            get { return false; }
        }

        protected override bool IsLazyLoadingSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Loading is delegated to the module's provider, which imports the exported types and is
        /// expected to fill this collection.
        /// </summary>
        protected override void DoLazyLoading()
        {
            this.Owner.Module.ExportedTypeDeclarationProvider.ImportExportedTypes();
        }
    }
}
