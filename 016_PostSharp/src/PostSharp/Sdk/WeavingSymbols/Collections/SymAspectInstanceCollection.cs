using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// A type-strong collection of <see cref="SymAspectInstance"/> instances.
    /// </summary>
    public sealed class SymAspectInstanceCollection : ElementCollection<SymAspectInstance>
    {
        /// <summary>
        /// One shared list factory serves all instances, so aspect instances are kept in a list
        /// rather than a keyed index.
        /// </summary>
        private static readonly ICollectionFactory<SymAspectInstance> DefaultCollectionFactory = ListFactory<SymAspectInstance>.Default;

        internal SymAspectInstanceCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        internal override ICollectionFactory<SymAspectInstance> GetCollectionFactory()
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
                // Aspect instances are only ever added explicitly. DoLazyLoading throws because
                // lazy loading is off.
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
