/*
 * Holds SymEvolution records for a parent element, using the shared default list factory and no
 * lazy loading, so DoLazyLoading throws and content arrives only through Add. The two Add
 * overloads build a record from a source declaration and a kind, optionally set its target, append
 * it, and return it to the caller for further changes.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymEvolutionCollection : ElementCollection<SymEvolution>
    {
        private static readonly ICollectionFactory<SymEvolution> factory
            = ListFactory<SymEvolution>.Default;

        internal SymEvolutionCollection(Element parent, string role) : base(parent, role) { }

        internal override ICollectionFactory<SymEvolution> GetCollectionFactory()
        {
            return factory;
        }

        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind )
        {
            SymEvolution symEvolution = new SymEvolution(source, kind);
            this.Add(symEvolution);
            return symEvolution;
        }

        public SymEvolution Add(MetadataDeclaration source, SymEvolutionKind kind, MetadataDeclaration target)
        {
            SymEvolution symEvolution = new SymEvolution(source, kind);
            // The target is set before the record is appended, so it is already present when the
            // collection receives it.
            symEvolution.SetTarget(target);
            this.Add(symEvolution);
            return symEvolution;
        }

        protected override bool IsLazyLoadingSupported => false;

        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
