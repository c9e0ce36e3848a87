/*
 * Holds the SymAnnotation children of a parent element under a given role, storing them through
 * the shared default ListFactory instance. Lazy loading is disabled and DoLazyLoading throws, so
 * annotations exist only once they are added explicitly.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymAnnotationCollection : ElementCollection<SymAnnotation>
    {
        private static readonly ICollectionFactory<SymAnnotation> factory
            = ListFactory<SymAnnotation>.Default;

        internal SymAnnotationCollection(Element parent, string role) : base(parent, role) { }

        internal override ICollectionFactory<SymAnnotation> GetCollectionFactory()
        {
            return factory;
        }

        protected override bool IsLazyLoadingSupported => false;

        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
