using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// A type-strong collection of <see cref="SymAnnotation"/> instances.
    /// </summary>
    public sealed class SymAnnotationCollection : ElementCollection<SymAnnotation>
    {
        /// <summary>
        /// Every instance shares this one static factory. The collection is list-backed, unlike the
        /// keyed index used for aspect classes.
        /// </summary>
        private static readonly ICollectionFactory<SymAnnotation> DefaultCollectionFactory = ListFactory<SymAnnotation>.Default;

        internal SymAnnotationCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        internal override ICollectionFactory<SymAnnotation> GetCollectionFactory()
        {
            return DefaultCollectionFactory;
        }

        #region LazyLoading

        /// <summary>
        /// Gets a value indicating whether the lazy loading is active on this collection.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            get
            {
                // Annotations are added explicitly. With lazy loading off, DoLazyLoading throws if
                // it is called.
                return false;
            }
        }

        /// <summary>
        /// If all collection elements are not loaded, it ensures that they are.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
        #endregion
    }

}
